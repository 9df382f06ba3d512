/*
 * Drives tab switching, sorting, pending boost edits and periodic refresh for the overview window,
 * and rebuilds the Groups list. SwitchTab maps tab numbers 2, 3 and 4 to the Groups, Settings and
 * Config panels, then rebuilds through RefreshGroups or RefreshSettings. RefreshDisplay is the
 * periodic entry point: it rebuilds Groups only when nothing is being edited and the mouse is
 * elsewhere, and it patches Settings rows in place through TryQuickUpdateSettings and
 * ReadPctForKey. ApplyAllPending writes clamped percentages for edited fields to transports or
 * buildings. State shared across these methods includes _activeTab, _pendingFields, _dirtyFields,
 * _cachedSettings and _showUngrouped.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Button = Mafi.Unity.UiToolkit.Library.Button;

namespace BoostPP {

    /// <summary>
    /// Boost++ overview window with a Groups tab, a Settings tab and a Config tab.
    /// </summary>
    public partial class BoostOverviewWindow : Window {

        /// <summary>
        /// Sorts the list in place using BoostGroupStore.SettingsSortMode and the caller's key
        /// selectors. For example, in mode 1 rows at 150% and 200% come out 200% first, and rows
        /// with equal percentages are ordered by name, ignoring case. Any mode other than 1, 2 or 3
        /// falls to the ID order.
        /// </summary>
        private void ApplySort<T>(List<T> list, Func<T, string> getName, Func<T, int> getPct, Func<T, int> getId, Func<T, int> getTypeRank) {
            switch (BoostGroupStore.SettingsSortMode) {
            case 1: // Pct desc, name tiebreak
                list.Sort((a, b) => { int c = getPct(b).CompareTo(getPct(a)); return c != 0 ? c : string.Compare(getName(a), getName(b), StringComparison.OrdinalIgnoreCase); });
                break;
            case 2: // Name A-Z
                list.Sort((a, b) => { int c = string.Compare(getName(a), getName(b), StringComparison.OrdinalIgnoreCase); return c != 0 ? c : getPct(b).CompareTo(getPct(a)); });
                break;
            // Ranks come from getTypeRank, usually SettingsTypeRank, so every building sorts ahead
            // of every belt or pipe; names only break ties within one rank.
            case 3: // Type, type-rank then name
                list.Sort((a, b) => { int c = getTypeRank(a).CompareTo(getTypeRank(b)); return c != 0 ? c : string.Compare(getName(a), getName(b), StringComparison.OrdinalIgnoreCase); });
                break;
            default: // 0 = ID
                list.Sort((a, b) => getId(a).CompareTo(getId(b)));
                break;
            }
        }

        /// <summary>Sort rank for a type string.</summary>
        private static int SettingsTypeRank(string type) {
            // Matching is exact and case-sensitive, so "building" or a null type falls to the
            // default rank 5 and sorts after Sorter.
            switch (type) {
                case "Building":     return 0;
                case "Belt/Pipe":    return 1;
                case "Connector":    return 2;
                case "Lift":         return 3;
                case "Sorter":       return 4;
                default:             return 5;
            }
        }

        /// <summary>Switches to the Groups tab.</summary>
        public void SwitchToFirstTab() {
            // Clearing _pendingFields leaves ApplyAllPending nothing to apply until the Settings
            // rows are rebuilt and register their fields again.
            _activeTab = 2;
            _pendingFields.Clear();
            SwitchTab(2);
        }

        /// <summary>Open the window directly on the Groups tab.</summary>
        public void OpenGroupsTab() {
            // Unlike SwitchToFirstTab, this does not set _activeTab beforehand, but SwitchTab sets
            // it anyway, so both end in the same state.
            _pendingFields.Clear();
            SwitchTab(2);
        }

        private void SwitchTab(int tab) {
            // The popup is closed before anything else so it cannot stay open over a panel that is
            // about to be hidden.
            CloseColorPickerPopup();
            _activeTab = tab;
            BoostHighlighter.JumpHoldId = -1; // cancel jump highlight hold
            WindowSize(new Px(1250f), new Px(970f));

            // Only the panel whose number matches is shown, so a tab value outside 2 to 4 hides
            // all three panels. The header and button rows belong to the Settings tab alone.
            _groupsRoot.RootElement.style.display = tab == 2 ? DisplayStyle.Flex : DisplayStyle.None;
            _scrollSettings.RootElement.style.display = tab == 3 ? DisplayStyle.Flex : DisplayStyle.None;
            _scrollConfig.RootElement.style.display = tab == 4 ? DisplayStyle.Flex : DisplayStyle.None;
            _settingsHeaderRow.RootElement.style.display = tab == 3 ? DisplayStyle.Flex : DisplayStyle.None;
            _settingsButtonRow.RootElement.style.display = tab == 3 ? DisplayStyle.Flex : DisplayStyle.None;

            _tabGroups.RootElement.style.backgroundColor = new StyleColor(tab == 2 ? TAB_ACTIVE : TAB_INACTIVE);
            _tabSettings.RootElement.style.backgroundColor = new StyleColor(tab == 3 ? TAB_ACTIVE : TAB_INACTIVE);
            _tabConfig.RootElement.style.backgroundColor = new StyleColor(tab == 4 ? TAB_ACTIVE : TAB_INACTIVE);

            if (tab == 2) {
                _statsLabel.Value(Loc(ModTranslation.GetFmt("Groups: {0}", BoostGroupStore.Groups.Count)));
            } else if (tab == 3) {
                _statsLabel.Value(Loc(ModTranslation.GetFmt("{0} selected", _selectedKeys.Count)));
            } else if (tab == 4) {
                // Config tab — sync sliders to their current values.
                _statsLabel.Value(Loc("Edit config settings — requires save + reload to take effect"));
                // Each entry pairs a slider with a getter, so the sliders show the stored values
                // again whenever the Config tab is opened.
                foreach (var (slider, getValue) in _cfgSliders)
                {
                    int val = getValue();
                    slider.Value((float)val, false);
                }
            }

            // Highlights are cleared on every tab except Groups, whose rebuild is left to set
            // them.
            if (tab == 2) {
                RefreshGroups();
            } else {
                BoostHighlighter.ClearAll();
            }

            if (tab == 3) {
                if (_settingsSortBtn != null) {
                    ((IComponentWithText)_settingsSortBtn).SetValue(Loc(s_memberSortNames[BoostGroupStore.SettingsSortMode]));
                }
                RefreshSettings();
            }
        }

        public void ApplyAllPending() {
            // With no dirty ids there is nothing to write, so the loop is skipped entirely.
            if (_dirtyFields.Count == 0) return;
            foreach ((int id, TextField tf, Label _, bool isSpeed) in _pendingFields) {
                if (!_dirtyFields.Contains(id)) continue;
                // Fields whose text is not an integer are skipped silently, but their ids are
                // still cleared from _dirtyFields at the end.
                if (!int.TryParse(tf.value, out int pct)) continue;
                if (isSpeed) {
                    // Speed rows are clamped to 100 up to MaxBoostPercent and stored as a
                    // multiplier. For example, "250" with a maximum of 200 becomes 200 and then
                    // 2.0.
                    pct = Math.Max(100, Math.Min(BoostPPMod.MaxBoostPercent, pct));
                    if (_entitiesManager.TryGetEntity<Transport>(new EntityId(id), out Transport t)) {
                        TransportSpeedPatch.SetMultiplier(t, pct / 100f);
                    }
                } else {
                    IStaticEntity entity = null;
                    // The four building types are tried in this order, and the first match wins.
                    // An id that matches none of them is left unchanged.
                    if (_entitiesManager.TryGetEntity<Machine>(new EntityId(id), out Machine m)) entity = m;
                    else if (_entitiesManager.TryGetEntity<OreSortingPlant>(new EntityId(id), out OreSortingPlant o)) entity = o;
                    else if (_entitiesManager.TryGetEntity<OfficeBuilding>(new EntityId(id), out OfficeBuilding of)) entity = of;
                    else if (_entitiesManager.TryGetEntity<WasteSortingPlant>(new EntityId(id), out WasteSortingPlant w)) entity = w;
                    if (entity != null) {
                        int max = BoostPPMod.GetMaxBoostForEntity(entity);
                        // The clamp uses the per-entity maximum rather than the global one, and
                        // the result of TrySetBoostRate is discarded.
                        pct = Math.Max(100, Math.Min(max, pct));
                        BoostManager.TrySetBoostRate(entity, pct.Percent(), out _);
                    }
                }
            }
            // Every dirty id is cleared, including ids that failed to parse or matched no entity.
            _dirtyFields.Clear();
        }

        /// <summary>Refreshes the active tab's data.</summary>
        public void RefreshDisplay() {
            // Skip rebuild while user is editing the comment TextField or speed field — rebuild would
            // destroy the element and kick them out of focus mid-typing.
            if (_commentFocused || _speedFocused) {
                return;
            }
            // A dirty flag forces exactly one rebuild even while the mouse is over the panel, and
            // the flag is reset before rebuilding.
            if (_activeTab == 2) {
                if (_groupsDirty) {
                    _groupsDirty = false;
                    RefreshGroups();
                    return;
                }
                // No periodic rebuild while the mouse is over the groups panel.
                if (!_mouseOverGroups) {
                    RefreshGroups();
                }
            }
            else if (_activeTab == 3) {
                // The Settings tab is never rebuilt from here, only patched in place, and the
                // Config tab gets no periodic work.
                TryQuickUpdateSettings();
            }
        }

        /// <summary>Updates the pct value and color of each cached settings row in place.
        /// Returns false when nothing is cached.</summary>
        private bool TryQuickUpdateSettings() {
            if (_cachedSettings.Count == 0) return false;
            // The keys are copied because the loop writes back into _cachedSettings, and changing
            // a Dictionary while enumerating it throws.
            foreach (var key in new List<string>(_cachedSettings.Keys)) {
                if (_cachedSettings.TryGetValue(key, out var c)) {
                    int p = ReadPctForKey(key);
                    // A negative value means the read failed. Unchanged percentages are skipped,
                    // so labels are only touched when the value moves.
                    if (p >= 0 && p != c.pct) {
                        c.pctLbl.Value(Loc(string.Format("{0}%", p)));
                        c.pctLbl.Color(GetPctColor(p));
                        // The cached entry is a value tuple, so the updated percentage has to be
                        // stored back as a whole new entry.
                        _cachedSettings[key] = (p, c.row, c.pctLbl);
                    }
                }
            }
            _statsLabel.Value(Loc(ModTranslation.GetFmt("{0} selected", _selectedKeys.Count)));
            return true;
        }

        /// <summary>Fetch the current pct for a settings key. Returns -1 on failure.</summary>
        private int ReadPctForKey(string key) {
            // Keys are a two-character prefix followed by an integer id. For example, "t_42" gives
            // id 42, and a transport multiplier of 1.5 there reads as 150. A key of two characters
            // or fewer, or one with a non-numeric tail, yields -1.
            if (key.Length <= 2 || !int.TryParse(key.Substring(2), out int id)) return -1;
            var eid = new EntityId(id);
            if (key.StartsWith("t_")) return Mathf.RoundToInt(TransportSpeedPatch.GetMultiplier(eid) * 100f);
            if (key.StartsWith("h_")) return Mathf.RoundToInt(ThroughputBoostPatch.GetMultiplier(eid) * 100f);
            // Any prefix other than "t_" or "h_" is treated as a building boost.
            return BoostManager.GetBoostPercent(eid);
        }

        private static Color GroupColor(int i) {
            int n = GROUP_COLORS.Length;
            // The double modulo keeps negative indexes inside the array. With 8 colors, -1 gives
            // -1 % 8 = -1, then (-1 + 8) % 8 = 7.
            return GROUP_COLORS[((i % n) + n) % n];
        }

        private static void StyleInputField(TextField tf) {
            // This gives a dark fill, a 1 px light border, 3 px rounded corners and 6 by 2 px
            // padding, styled on the raw TextField.
            var s = tf.style;
            s.backgroundColor = new StyleColor(new Color(0.15f, 0.18f, 0.21f, 1f));
            s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = new StyleColor(new Color(0.52f, 0.56f, 0.60f, 1f));
            s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
            s.borderTopLeftRadius = s.borderTopRightRadius = s.borderBottomLeftRadius = s.borderBottomRightRadius = 3f;
            s.paddingLeft = s.paddingRight = 6f;
            s.paddingTop = s.paddingBottom = 2f;
        }

        /// <summary>
        /// Builds a fixed-width toggle-group filter button with its selected state and tooltip.
        /// </summary>
        private static ButtonText MakeFilterButton(LocStrFormatted label, bool on, System.Action onClick)
        {
            var btn = new ButtonText(Button.ToggleGroup, label, onClick);
            btn.Width(new Px(140f));
            btn.Selected(on);
            // Every filter button gets the same tooltip, which explains that selecting no types
            // means Apply and Reset affect all types.
            btn.Tooltip(Loc("Highlight the types Apply and Reset should affect. Highlight none to affect all."), true);
            return btn;
        }

        private void RefreshGroups() {
            // The whole list is rebuilt from scratch on each call, so no element from an earlier
            // build survives.
            _groupListContainer.Clear();
            var groups = BoostGroupStore.Groups;
            _groupCountLabel.Value(Loc(ModTranslation.GetFmt("Groups: {0}", groups.Count)));
            var sel = BoostGroupStore.Selected;

            // Ungrouped pseudo-group row — always first so it's easy to find. Click
            // switches the right panel into viewing only the ungrouped entities.
            var ungroupedEntities = GetUngroupedEntityIds();
            var ungroupedRow = new Row();
            ungroupedRow.AlignItemsCenter();
            ungroupedRow.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
            ungroupedRow.RootElement.style.minHeight = new StyleLength(44f);
            ungroupedRow.RootElement.style.backgroundColor = new StyleColor(_showUngrouped ? ROW_SELECTED : ROW_ODD);
            // Clicking the ungrouped row only sets the flag and rebuilds; the store's selected
            // group is left as it was.
            ungroupedRow.RootElement.RegisterCallback<ClickEvent>(evt => {
                BoostHighlighter.JumpHoldId = -1;
                _showUngrouped = true;
                RefreshGroups();
            });
            var ungroupedColorDot = new Label(Loc(" "));
            ungroupedColorDot.Width(new Px(14f));
            ungroupedColorDot.RootElement.style.height = 14f;
            ungroupedColorDot.RootElement.style.marginLeft = 6f;
            ungroupedColorDot.RootElement.style.marginRight = 4f;
            // Grey — visually signals "no group", doesn't clash with any named group's marker color.
            ungroupedColorDot.RootElement.style.backgroundColor = new StyleColor(new Color(110f / 255f, 110f / 255f, 110f / 255f, 1f));
            ungroupedRow.Add(ungroupedColorDot);
            var ungroupedLockCell = new Label(Loc(""));
            ungroupedLockCell.FontSize(12);
            ungroupedLockCell.Width(new Px(30f));
            ungroupedRow.Add(ungroupedLockCell);
            var ungroupedNameLabel = new Label(Loc("Ungrouped"));
            ungroupedNameLabel.Color(COLOR_NAME);
            ungroupedNameLabel.FontSize(14);
            ungroupedNameLabel.Width(new Px(150f));
            ungroupedRow.Add(ungroupedNameLabel);
            var ungroupedCountLabel = new Label(Loc(ModTranslation.GetFmt("({0})", ungroupedEntities.Count)));
            ungroupedCountLabel.Color(COLOR_STATS);
            ungroupedCountLabel.FontSize(13);
            ungroupedCountLabel.Width(new Px(50f));
            ungroupedRow.Add(ungroupedCountLabel);
            _groupListContainer.Add(ungroupedRow);

            for (int g = 0; g < groups.Count; g++) {
                var grp = groups[g];
                var row = new Row();
                row.AlignItemsCenter();
                row.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
                row.RootElement.style.minHeight = new StyleLength(44f);
                // A group row is highlighted only when the ungrouped view is off and the row's id
                // matches the store's selection. Otherwise rows alternate by index, with the first
                // group (g = 0) using ROW_EVEN.
                bool isSel = !_showUngrouped && sel != null && sel.Id == grp.Id;
                row.RootElement.style.backgroundColor = new StyleColor(isSel ? ROW_SELECTED : (g % 2 == 0 ? ROW_EVEN : ROW_ODD));
                // The lambda holds the plain id read at build time, so a click selects that group
                // through SetSelected.
                int capturedId = grp.Id;
                row.RootElement.RegisterCallback<ClickEvent>(evt => {
                    BoostHighlighter.JumpHoldId = -1; // cancel jump hold when user picks a different group
                    _showUngrouped = false;
                    BoostGroupStore.SetSelected(capturedId);
                    RefreshGroups();
                });

                // 14x14 color-marker swatch with tiny margins around it.
                var colorDot = new Label(Loc(" "));
                colorDot.Width(new Px(14f));
                colorDot.RootElement.style.height = 14f;
                colorDot.RootElement.style.marginLeft = 6f;
                colorDot.RootElement.style.marginRight = 4f;
                colorDot.RootElement.style.backgroundColor = new StyleColor(GroupColor(grp.ColorIndex));
                row.Add(colorDot);

                Label lockCell = new Label(Loc(grp.Locked ? "[L]" : ""));
                // Locked groups show "[L]" in orange, and unlocked groups show an empty cell of
                // the same width so the columns stay aligned.
                lockCell.Color(grp.Locked ? new ColorRgba(0xff, 0x96, 0x5a, 0xff) : COLOR_STATS);
                lockCell.FontSize(12);
                lockCell.Width(new Px(30f));
                row.Add(lockCell);

                Label nameLabel = new Label(Loc(grp.Name));
                nameLabel.Color(COLOR_NAME);
                nameLabel.FontSize(14);
                nameLabel.Width(new Px(150f));
                row.Add(nameLabel);

                // Count only — no type tag in the left panel.
                Label countLabel = new Label(Loc(ModTranslation.GetFmt("({0})", grp.Members.Count)));
                countLabel.Color(COLOR_STATS);
                countLabel.FontSize(13);
                countLabel.Width(new Px(50f));
                row.Add(countLabel);

                _groupListContainer.Add(row);
            }

            // The detail refresh runs after every list rebuild, so it sees the selection and
            // _showUngrouped values the click handlers have just set.
            RefreshGroupDetail();
        }
    }
}
