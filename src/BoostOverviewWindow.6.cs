/*
 * Builds the member table of a boost group in the overview window and applies group-wide speed
 * changes. Each member id is resolved by asking the entity manager for each known type in turn:
 * belts and pipes (Transport), buildings, and throughput entities (sorters, lifts, mini zippers).
 * The matching category decides where the speed percent is read and written: TransportSpeedPatch,
 * ThroughputBoostPatch or BoostManager. GetSortedMemberIds orders rows by the persisted
 * BoostGroupStore.MemberSortMode. The member filter flags limit which categories ApplyGroupBoost
 * and ResetGroup touch, and changes end with RefreshGroupDetail so the view is redrawn.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Prototypes;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Button = Mafi.Unity.UiToolkit.Library.Button;

namespace BoostPP
{
    // ------------------------------------------------------------------ //
    //  Boost++ Overview Window
    // ------------------------------------------------------------------ //

    public partial class BoostOverviewWindow : Window
    {
        /// <summary>
        /// Appends one table row for a member id. The row starts with fallback values (name "#id",
        /// type Building, 100 percent, not live) and overwrites them only if the id resolves to an
        /// entity. An id that resolves to nothing, or whose lookup throws, is shown as Removed,
        /// with a dash for speed and no comment, jump or rename controls. Every row adds the same
        /// sequence of column cells, so cells line up across rows.
        /// </summary>
        private void AddMemberRow(Column container, BoostGroup g, int entityId, int index)
        {
            Row memberRow = new Row(null, null, null);
            ApplyMemberTableRowLayout(memberRow);
            memberRow.RootElement.style.minHeight = new StyleLength(38f);
            // Even indices get ROW_EVEN and odd ones ROW_ODD; index 3, for example, uses ROW_ODD.
            memberRow.RootElement.style.backgroundColor = new StyleColor(
                index % 2 == 0 ? ROW_EVEN : ROW_ODD);

            string name = "#" + entityId;
            string eType = "Building";
            int pct = 100;
            bool isLive = false;

            bool isTransportMember = false;
            bool isThroughputMember = false;
            IEntity memberEntity = null;
            // Any exception during resolution is swallowed, keeping whatever values were set
            // before it, so one failing lookup shows as a removed or partly filled row instead of
            // aborting the table.
            try
            {
                Transport member;
                if (_entitiesManager.TryGetEntity<Transport>(new EntityId(entityId), out member))
                {
                    Proto.Str str = member.Prototype.Strings;
                    name = str.Name.ToString();
                    eType = "Belt/Pipe";
                    // The multiplier is stored as a factor: 1.5 becomes 150 percent, and 1.234
                    // rounds to 123.
                    pct = Mathf.RoundToInt(TransportSpeedPatch.GetMultiplier(member.Id) * 100f);
                    isLive = true;
                    isTransportMember = true;
                    memberEntity = member;
                }
                else
                {
                    // Buildings are tried in the same order as ResolveBuilding. Their percent is
                    // filled in after the try block from BoostManager.BoostDict.
                    OreSortingPlant osp;
                    Machine f;
                    OfficeBuilding so;
                    if (_entitiesManager.TryGetEntity<OreSortingPlant>(new EntityId(entityId), out osp))
                    {
                        name = osp.Prototype.Strings.Name.ToString();
                        isLive = true;
                        memberEntity = osp;
                    }
                    else if (_entitiesManager.TryGetEntity<Machine>(new EntityId(entityId), out f))
                    {
                        name = f.Prototype.Strings.Name.ToString();
                        isLive = true;
                        memberEntity = f;
                    }
                    else if (_entitiesManager.TryGetEntity<OfficeBuilding>(new EntityId(entityId), out so))
                    {
                        name = so.Prototype.Strings.Name.ToString();
                        isLive = true;
                        memberEntity = so;
                    }
                    else if (_entitiesManager.TryGetEntity<WasteSortingPlant>(new EntityId(entityId), out WasteSortingPlant ws))
                    {
                        name = ws.Prototype.Strings.Name.ToString();
                        isLive = true;
                        memberEntity = ws;
                    }
                    else if (TryResolveThroughput(new EntityId(entityId), out IEntity tpMember, out string tpName))
                    {
                        name = tpName;
                        eType = tpMember is Sorter ? "Sorter" : tpMember is Lift ? "Lift" : "Connector";
                        pct = Mathf.RoundToInt(ThroughputBoostPatch.GetMultiplier(tpMember.Id) * 100f);
                        isLive = true;
                        isThroughputMember = true;
                        memberEntity = tpMember;
                    }
                }
            }
            catch (Exception) { }

            // Non-transport buildings take their percent from BoostManager.BoostDict.
            if (isLive && !isTransportMember && !isThroughputMember)
            {
                // A building with no BoostDict entry keeps the default of 100.
                Percent fromDict;
                if (BoostManager.BoostDict.TryGetValue(new EntityId(entityId), out fromDict))
                    pct = fromDict.ToIntPercentRounded();
            }

            // These copies are captured by the callbacks below, so each field and button uses the
            // values from when this row was built. gid is -1 without a group and is read only when
            // g is non-null.
            int capturedId = entityId;
            int gid = g?.Id ?? -1;
            string capturedName = name;
            // Names from BoostRenameStore apply only to live members; removed ones keep the
            // fallback name.
            string shownName = isLive ? BoostRenameStore.GetDisplayName(entityId, name) : name;

            // Triangle column.
            Label seqIndicator = new Label(Loc(""));
            Row seqCell = MakeMemberTableCell(MEM_COL_TRI, false);
            seqCell.Add(seqIndicator);
            memberRow.Add(seqCell);

            // The display name comes before the id, so renamed entries still show their id.
            Label nameLabel = new Label(Loc(ModTranslation.GetFmt("  {0} (#{1})", shownName, entityId)));
            nameLabel.Color(isLive ? COLOR_NAME : COLOR_STATS);
            nameLabel.FontSize(14);
            ApplyMemberNameColumn(nameLabel);
            Row nameCell = MakeMemberTableCell(MEM_COL_NAME, false);
            nameCell.Add(nameLabel);
            memberRow.Add(nameCell);

            if (isLive)
            {
                Row commentCell = MakeMemberTableCell(MEM_COL_COMMENT, false);
                TextField commentField = new TextField();
                commentField.style.flexGrow    = 1f;
                commentField.style.flexShrink  = 0f;
                commentField.style.width       = new Length(100f, LengthUnit.Pixel);
                commentField.style.minHeight   = new StyleLength(26f);
                commentField.style.fontSize    = new StyleLength(13f);
                StyleInputField(commentField);
                commentField.SetValueWithoutNotify(BoostCommentStore.GetComment(capturedId));
                // Each change is written straight to BoostCommentStore, keyed by entity id.
                commentField.RegisterCallback<ChangeEvent<string>>(e =>
                {
                    BoostCommentStore.SetComment(capturedId, e.newValue);
                });
                // _commentFocused records whether the comment box holds focus; focus out clears
                // it.
                commentField.RegisterCallback<FocusInEvent>(e => { _commentFocused = true; });
                commentField.RegisterCallback<FocusOutEvent>(e => { _commentFocused = false; });
                // Key events stop at the field, so typing here does not reach other handlers. Key
                // down uses the variant that prevents Enter.
                commentField.RegisterCallback<KeyDownEvent>(BoostKeyEventHelpers.StopKeyDownPreventEnter, TrickleDown.NoTrickleDown);
                commentField.RegisterCallback<KeyUpEvent>(BoostKeyEventHelpers.StopKeyUp, TrickleDown.NoTrickleDown);
                commentCell.RootElement.Add(commentField);
                memberRow.Add(commentCell);
            }
            else
            {
                // Keep column widths identical even when the comment box is not rendered.
                memberRow.Add(MakeMemberTableCell(MEM_COL_COMMENT, false));
            }

            Label typeLabel = new Label(Loc(isLive ? eType : "Removed"));
            typeLabel.Color(COLOR_STATS);
            typeLabel.FontSize(13);
            ApplyMemberColumnLabel(typeLabel, true);
            Row typeCell = MakeMemberTableCell(MEM_COL_TYPE, true);
            typeCell.Add(typeLabel);
            memberRow.Add(typeCell);

            Row speedCell = MakeMemberTableCell(MEM_COL_SPEED, true);
            if (isLive)
            {
                // Copied for the focus-out closure.
                bool capturedIsTransport = isTransportMember;
                TextField pctField = new TextField();
                pctField.style.width = new Length(100f, LengthUnit.Pixel);
                pctField.style.minHeight = new StyleLength(26f);
                pctField.style.fontSize = new StyleLength(15f);
                ColorRgba pctCol = GetPctColor(pct);
                // GetPctColor gives 0-255 channels; dividing by 255 maps them to Unity's 0-1
                // range, so 255 becomes 1.0.
                pctField.style.color = new StyleColor(new Color(pctCol.R/255f, pctCol.G/255f, pctCol.B/255f));
                pctField.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
                StyleInputField(pctField);
                pctField.SetValueWithoutNotify(pct.ToString());
                pctField.RegisterCallback<FocusInEvent>(e => { _speedFocused = true; });
                // The typed value is applied only when the field loses focus, and _groupsDirty is
                // set after the apply.
                pctField.RegisterCallback<FocusOutEvent>(e =>
                {
                    _speedFocused = false;
                    ApplyMemberSpeedField(capturedId, pctField, capturedIsTransport);
                    _groupsDirty = true;
                });
                // Enter key presses go through CommitOnEnter, while key up is stopped at the
                // field.
                pctField.RegisterCallback<KeyDownEvent>(BoostKeyEventHelpers.CommitOnEnter, TrickleDown.NoTrickleDown);
                pctField.RegisterCallback<KeyUpEvent>(BoostKeyEventHelpers.StopKeyUp, TrickleDown.NoTrickleDown);
                speedCell.RootElement.Add(pctField);
            }
            else
            {
                Label pctLabel = new Label(Loc("—"));
                pctLabel.Color(COLOR_STATS);
                pctLabel.FontSize(15);
                ApplyMemberColumnLabel(pctLabel, true);
                speedCell.Add(pctLabel);
            }
            memberRow.Add(speedCell);

            // Jump and rename buttons.
            if (isLive && memberEntity != null)
            {
                IEntity jumpEntity = memberEntity;
                // Jump puts a hold on the id, highlights only this member in yellow, then asks the
                // HUD to inspect the entity captured when the row was built.
                ButtonText jumpBtn = new ButtonText(Button.General, Loc("→"), () => 
                { 
                    BoostHighlighter.SetJumpHold(capturedId);
                    BoostHighlighter.HighlightOnly(capturedId, BoostHighlighter.PickYellow);
                    _hudManager.TryInspectEntity(jumpEntity); 
                });
                jumpBtn.Width(new Px(44f));
                jumpBtn.RootElement.style.height = 30f;
                jumpBtn.Tooltip(Loc("Jump camera to this building."));
                memberRow.Add(MemberButtonCell(jumpBtn, true));

                // Rename gets the resolved prototype name and this row's label, so the popup can
                // update the shown text.
                ButtonText renameBtn = new ButtonText(Button.General, Loc("R"), () =>
                {
                    ShowRenamePopup(capturedId, capturedName, nameLabel, true);
                });
                renameBtn.Width(new Px(44f));
                renameBtn.RootElement.style.height = 30f;
                renameBtn.Tooltip(Loc("Rename this entry for display in the manager."));
                memberRow.Add(MemberButtonCell(renameBtn, true));
            }
            else
            {
                // Keep all columns aligned when buttons are not applicable (e.g., removed entity).
                memberRow.Add(MakeMemberTableCell(new Px(MEM_COL_BTN.Pixels * 2f + MEM_COL_GAP.Pixels * 2f), true));
            }

            // With a group, the member is removed from that group in the store. Without one, the
            // boost is removed from the entity itself. Either way the detail view is then
            // refreshed.
            ButtonText removeBtn = new ButtonText(Button.General, Loc("X"), () =>
            {
                if (g != null) BoostGroupStore.RemoveMember(gid, capturedId);
                else           RemoveBoostFromEntity(capturedId);
                RefreshGroupDetail();
            });
            removeBtn.Width(new Px(44f));
            removeBtn.RootElement.style.height = 30f;
            removeBtn.Tooltip(Loc("Remove this member from the group."));
            memberRow.Add(MemberButtonCell(removeBtn, true));

            container.Add(memberRow);
        }


        /// <summary>
        /// Returns the first building type that matches the id: ore sorting plant, machine, office,
        /// then waste sorting plant. Returns null if none match. Transports and throughput entities
        /// are not covered, so callers check those first.
        /// </summary>
        private Mafi.Core.Entities.Static.IStaticEntity ResolveBuilding(EntityId eid)
        {
            OreSortingPlant osp;
            if (_entitiesManager.TryGetEntity<OreSortingPlant>(eid, out osp)) return osp;
            Machine f;
            if (_entitiesManager.TryGetEntity<Machine>(eid, out f)) return f;
            OfficeBuilding so;
            if (_entitiesManager.TryGetEntity<OfficeBuilding>(eid, out so)) return so;
            WasteSortingPlant ws;
            if (_entitiesManager.TryGetEntity<WasteSortingPlant>(eid, out ws)) return ws;
            return null;
        }


        /// <summary>
        /// Tries Sorter, then Lift, then MiniZipper, and returns the first hit with its prototype
        /// name. On a miss, ent is null, name is empty and the result is false.
        /// </summary>
        private bool TryResolveThroughput(EntityId eid, out IEntity ent, out string name)
        {
            Sorter sort;
            if (_entitiesManager.TryGetEntity<Sorter>(eid, out sort))
            {
                ent = sort;
                Proto.Str sz = sort.Prototype.Strings;
                name = sz.Name.ToString();
                return true;
            }
            Lift lift;
            if (_entitiesManager.TryGetEntity<Lift>(eid, out lift))
            {
                ent = lift;
                Proto.Str sz2 = lift.Prototype.Strings;
                name = sz2.Name.ToString();
                return true;
            }
            MiniZipper mini;
            if (_entitiesManager.TryGetEntity<MiniZipper>(eid, out mini))
            {
                ent = mini;
                Proto.Str sz3 = mini.Prototype.Strings;
                name = sz3.Name.ToString();
                return true;
            }
            ent = null;
            name = "";
            return false;
        }

        /// <summary>
        /// Produces the keys for GetSortedMemberIds: display name with renames applied, speed
        /// percent, and a type priority. Priorities are buildings 0, belts 1, pipes 2, mini zippers
        /// 3, lifts 4 and sorters 5. Ids that resolve to nothing, or throw, get ("#id", 100, 99),
        /// so they sort after all live types.
        /// </summary>
        private (string name, int speed, int priority) GetMemberSortData(int id)
        {
            EntityId eid = new EntityId(id);
            try
            {
                Transport t;
                if (_entitiesManager.TryGetEntity<Transport>(eid, out t))
                {
                    // Pipe versus belt depends on whether the prototype id contains "pipe",
                    // ignoring case.
                    bool isPipe = t.Prototype.Id.Value.IndexOf("pipe", StringComparison.OrdinalIgnoreCase) >= 0;
                    int pct = Mathf.RoundToInt(TransportSpeedPatch.GetMultiplier(t.Id) * 100f);
                    Proto.Str str = t.Prototype.Strings;
                    return (BoostRenameStore.GetDisplayName(id, str.Name.ToString()), pct, isPipe ? 2 : 1);
                }

                IEntity thr;
                string thrName;
                if (TryResolveThroughput(eid, out thr, out thrName))
                {
                    int pct2 = Mathf.RoundToInt(ThroughputBoostPatch.GetMultiplier(thr.Id) * 100f);
                    int pri = thr is Mafi.Core.Factory.Zippers.MiniZipper ? 3
                            : thr is Mafi.Core.Factory.Lifts.Lift ? 4 : 5;
                    return (BoostRenameStore.GetDisplayName(id, thrName), pct2, pri);
                }

                string displayName = null;
                OreSortingPlant osp;
                if (_entitiesManager.TryGetEntity<OreSortingPlant>(eid, out osp))
                { Proto.Str sz = osp.Prototype.Strings; displayName = sz.Name.ToString(); }
                else
                {
                    Machine f;
                    if (_entitiesManager.TryGetEntity<Machine>(eid, out f))
                    { Proto.Str sz = f.Prototype.Strings; displayName = sz.Name.ToString(); }
                    else
                    {
                        OfficeBuilding so;
                        if (_entitiesManager.TryGetEntity<OfficeBuilding>(eid, out so))
                        { Proto.Str sz = so.Prototype.Strings; displayName = sz.Name.ToString(); }
                        else
                        {
                            WasteSortingPlant ws;
                            if (_entitiesManager.TryGetEntity<WasteSortingPlant>(eid, out ws))
                            { Proto.Str sz = ws.Prototype.Strings; displayName = sz.Name.ToString(); }
                        }
                    }
                }
                // displayName stays null when no building type matched, and then the fallback
                // tuple is returned.
                if (displayName != null)
                {
                    int pct = 100;
                    Percent fromDict;
                    if (BoostManager.BoostDict.TryGetValue(eid, out fromDict)) pct = fromDict.ToIntPercentRounded();
                    return (BoostRenameStore.GetDisplayName(id, displayName), pct, 0);
                }
            }
            catch (Exception) { }
            return ("#" + id, 100, 99);
        }

        /// <summary>
        /// Returns a new list and leaves the input order alone. Mode 0 sorts by raw id, ascending.
        /// Other modes compute the sort keys once per distinct id, so the comparators never query
        /// entities again; duplicate ids share one cache entry.
        /// </summary>
        private List<int> GetSortedMemberIds(IEnumerable<int> ids)
        {
            List<int> sorted = new List<int>(ids);
            int mode = BoostGroupStore.MemberSortMode;
            if (mode == 0) { sorted.Sort(); return sorted; }

            Dictionary<int, (string name, int speed, int priority)> cache = new Dictionary<int, (string name, int speed, int priority)>();
            foreach (int id in sorted)
                if (!cache.ContainsKey(id)) cache[id] = GetMemberSortData(id);

            // A mode outside 1 to 3 leaves the copy in input order.
            switch (mode)
            {
                // Speed descending, ties broken by name: 200 sorts before 150, and two entries at
                // 150 are ordered alphabetically.
                case 1:
                    sorted.Sort((a, b) =>
                    {
                        int c = cache[b].speed.CompareTo(cache[a].speed);
                        return c != 0 ? c : string.Compare(cache[a].name, cache[b].name, StringComparison.OrdinalIgnoreCase);
                    });
                    break;
                case 2:
                    // Name only, using a case-insensitive ordinal comparison.
                    sorted.Sort((a, b) => string.Compare(cache[a].name, cache[b].name, StringComparison.OrdinalIgnoreCase));
                    break;
                // Type priority ascending, then name, so buildings come first and unresolved ids
                // last.
                case 3:
                    sorted.Sort((a, b) =>
                    {
                        int c = cache[a].priority.CompareTo(cache[b].priority);
                        return c != 0 ? c : string.Compare(cache[a].name, cache[b].name, StringComparison.OrdinalIgnoreCase);
                    });
                    break;
            }
            return sorted;
        }

        private Row MakeMemberSortRow()
        {
            Row sortRow = new Row(new Px(8f));
            sortRow.AlignItemsCenter();

            // The label shows the current mode. A click advances the mode and wraps to 0 after the
            // last name; with four names, 3 goes to 0. The detail view is then refreshed so it
            // picks up the new order.
            ButtonText sortBtn = new ButtonText(Button.General, Loc(s_memberSortNames[BoostGroupStore.MemberSortMode]), () => 
            {
                BoostGroupStore.MemberSortMode = (BoostGroupStore.MemberSortMode + 1) % s_memberSortNames.Length;
                RefreshGroupDetail();
            });
            sortBtn.Width(new Px(200f));
            sortBtn.Tooltip(Loc("Click to change member order: default, by speed, by name (A-Ö), or by type."));
            sortRow.Add(sortBtn);
            return sortRow;
        }

        /// <summary>
        /// True when at least one category filter is on.
        /// </summary>
        private bool AnyMemberFilterActive()
        {
            return _filterBuildings || _filterBelts || _filterPipes
                || _filterConnectors || _filterLifts || _filterSorters;
        }

        /// <summary>
        /// With no filter on, everything passes; otherwise only checked categories pass. If only
        /// pipes are checked, a belt is skipped and a pipe passes.
        /// </summary>
        private bool TransportPassesFilter(Transport t)
        {
            if (!AnyMemberFilterActive()) return true;
            bool isPipe = t.Prototype.Id.Value.IndexOf("pipe", StringComparison.OrdinalIgnoreCase) >= 0;
            return isPipe ? _filterPipes : _filterBelts;
        }

        /// <summary>
        /// Buildings pass when no filter is on or when the buildings filter is on.
        /// </summary>
        private bool BuildingPassesFilter()
        {
            return !AnyMemberFilterActive() || _filterBuildings;
        }

        /// <summary>
        /// Once any filter is on, a throughput entity of a type other than these three fails.
        /// </summary>
        private bool ThroughputPassesFilter(IEntity ent)
        {
            if (!AnyMemberFilterActive()) return true;
            if (ent is MiniZipper) return _filterConnectors;
            if (ent is Lift) return _filterLifts;
            if (ent is Sorter) return _filterSorters;
            return false;
        }

        /// <summary>
        /// Returns without changes if raw does not parse as an integer. Each member is matched as a
        /// transport, then a throughput entity, then a building, and skipped if its category fails
        /// the filter. The target is clamped to at least 100, so "50" becomes 100, and anything
        /// over the cap becomes the cap. Transports and throughput entities use
        /// BoostPPMod.MaxBoostPercent; buildings use their own GetMaxBoostForEntity cap.
        /// </summary>
        private void ApplyGroupBoost(BoostGroup g, string raw)
        {
            int val;
            if (!int.TryParse(raw, out val)) return;

            // Both patches are batched across the whole loop. The catch swallows member errors, so
            // EndBatch still runs afterwards, in reverse order of BeginBatch.
            TransportSpeedPatch.BeginBatch();
            ThroughputBoostPatch.BeginBatch();
            try
            {
                foreach (int memberId in g.Members)
                {
                    EntityId eid = new EntityId(memberId);
                    Transport t;
                    if (_entitiesManager.TryGetEntity<Transport>(eid, out t))
                    {
                        if (!TransportPassesFilter(t)) continue;
                        int clamped = Mathf.Clamp(val, 100, BoostPPMod.MaxBoostPercent);
                        // The percent becomes a factor here; 250 becomes 2.5.
                        TransportSpeedPatch.SetMultiplier(t, clamped / 100f);
                    }
                    else
                    {
                        IEntity thr;
                        string thrName;
                        if (TryResolveThroughput(eid, out thr, out thrName))
                        {
                            if (!ThroughputPassesFilter(thr)) continue;
                            int clamped = Mathf.Clamp(val, 100, BoostPPMod.MaxBoostPercent);
                            ThroughputBoostPatch.SetMultiplier(thr, clamped / 100f);
                        }
                        else
                        {
                            if (!BuildingPassesFilter()) continue;
                            Mafi.Core.Entities.Static.IStaticEntity building = ResolveBuilding(eid);
                            if (building != null)
                            {
                                int entityCap = BoostPPMod.GetMaxBoostForEntity(building);
                                int clamped = Mathf.Clamp(val, 100, entityCap);
                                string msg;
                                // Buildings go through BoostManager with the clamped value as a
                                // Percent.
                                BoostManager.TrySetBoostRate(building, clamped.Percent(), out msg);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            ThroughputBoostPatch.EndBatch();
            TransportSpeedPatch.EndBatch();
            // The refresh comes after both batches close, so the table reads the updated values.
            RefreshGroupDetail();
        }

        /// <summary>
        /// Walks the members with the same order and filters as ApplyGroupBoost, but sets each
        /// passing member back to the neutral rate. That is factor 1.0 for transports and
        /// throughput entities and 100 percent for buildings.
        /// </summary>
        private void ResetGroup(BoostGroup g)
        {
            TransportSpeedPatch.BeginBatch();
            ThroughputBoostPatch.BeginBatch();
            try
            {
                foreach (int memberId in g.Members)
                {
                    EntityId eid = new EntityId(memberId);
                    Transport t;
                    if (_entitiesManager.TryGetEntity<Transport>(eid, out t))
                    {
                        if (!TransportPassesFilter(t)) continue;
                        TransportSpeedPatch.SetMultiplier(t, 1.0f);
                    }
                    else
                    {
                        IEntity thr;
                        string thrName;
                        if (TryResolveThroughput(eid, out thr, out thrName))
                        {
                            if (!ThroughputPassesFilter(thr)) continue;
                            ThroughputBoostPatch.SetMultiplier(thr, 1.0f);
                        }
                        else
                        {
                            if (!BuildingPassesFilter()) continue;
                            Mafi.Core.Entities.Static.IStaticEntity building = ResolveBuilding(eid);
                            if (building != null)
                            {
                                string msg;
                                BoostManager.TrySetBoostRate(building, 100.Percent(), out msg);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            // As in ApplyGroupBoost, the batches end after the catch swallows any member error,
            // before the refresh.
            ThroughputBoostPatch.EndBatch();
            TransportSpeedPatch.EndBatch();
            RefreshGroupDetail();
        }
    }
}
