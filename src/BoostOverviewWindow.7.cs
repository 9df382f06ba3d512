/*
 * Builds the synthetic "Ungrouped" view of the boost window and acts on the boosted entities that
 * belong to no group. GetUngroupedEntityIds gathers ids from the three boost sources and drops any
 * id that is in a group. RefreshUngroupedDetail uses that list to build the panel, whose buttons
 * call ApplyUngroupedBoost or ResetUngrouped. Each id is resolved as a transport, then as a
 * throughput entity, then as a building, and gets the matching kind of boost. The filter flags,
 * _groupApplyValue and _membersExpanded are window state that the callbacks toggle and then
 * rebuild through RefreshGroupDetail. ApplyMemberSpeedField and RemoveBoostFromEntity do the same
 * resolution for a single member row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;

namespace BoostPP {

	public partial class BoostOverviewWindow : Window {

		/// <summary>
		/// Boosted entities not assigned to any group: the union of the game's
		/// BoostDict, TransportSpeedPatch.Multipliers and
		/// ThroughputBoostPatch.Multipliers minus any id that is in a group.
		/// </summary>
		private List<int> GetUngroupedEntityIds() {
			// The grouped ids are collected first so that each of the three passes below can skip
			// them with one set lookup.
			HashSet<int> inGroups = new HashSet<int>();
			foreach (BoostGroup g in BoostGroupStore.Groups) {
				foreach (int id in g.Members) { inGroups.Add(id); }
			}
			// The seen set keeps an id that appears in several sources from being listed twice.
			// The list keeps first-seen order: BoostDict entries first, then transport, then
			// throughput. For example, id 7 found in both BoostDict and TransportSpeedPatch
			// appears once, at its BoostDict position.
			HashSet<int> seen = new HashSet<int>();
			List<int> ids = new List<int>();
			foreach (KeyValuePair<EntityId, Percent> kv in BoostManager.BoostDict) {
				int id = kv.Key.Value;
				if (!inGroups.Contains(id) && seen.Add(id)) { ids.Add(id); }
			}
			foreach (KeyValuePair<int, float> kv in TransportSpeedPatch.Multipliers) {
				int id = kv.Key;
				if (!inGroups.Contains(id) && seen.Add(id)) { ids.Add(id); }
			}
			foreach (KeyValuePair<int, float> kv in ThroughputBoostPatch.Multipliers) {
				int id = kv.Key;
				if (!inGroups.Contains(id) && seen.Add(id)) { ids.Add(id); }
			}
			return ids;
		}

		/// <summary>Apply a single member's speed edit immediately (type-aware).</summary>
		private void ApplyMemberSpeedField(int entityId, TextField field, bool isTransport) {
			// Input that is not an integer is ignored, and the field keeps the text as typed.
			if (!int.TryParse(field.value, out int pct)) { return; }
			EntityId eid = new EntityId(entityId);
			// The first kind that matches wins and returns, in the order transport, throughput
			// entity, building, so an id gets only one kind of boost.
			if (_entitiesManager.TryGetEntity(eid, out Transport transport)) {
				// Transports and throughput entities clamp to the global
				// BoostPPMod.MaxBoostPercent, while buildings use a per-entity maximum. Values
				// under 100 are raised to 100, so this path never slows anything. For example, 40
				// becomes 100 and multiplier 1.0, and 250 becomes 2.5 if the cap allows it.
				pct = Mathf.Clamp(pct, 100, BoostPPMod.MaxBoostPercent);
				TransportSpeedPatch.SetMultiplier(transport, pct / 100f);
				return;
			}
			if (TryResolveThroughput(eid, out IEntity tp, out _)) {
				pct = Mathf.Clamp(pct, 100, BoostPPMod.MaxBoostPercent);
				ThroughputBoostPatch.SetMultiplier(tp, pct / 100f);
				return;
			}
			// A null result means the id resolved to nothing usable, and the edit is dropped.
			IStaticEntity entity = ResolveBuilding(eid);
			if (entity == null) { return; }
			int maxB = BoostPPMod.GetMaxBoostForEntity(entity);
			pct = Mathf.Clamp(pct, 100, maxB);
			// The out value and the bool result of TrySetBoostRate are not inspected here.
			BoostManager.TrySetBoostRate(entity, pct.Percent(), out _);
		}

		/// <summary>Remove a single member's boost (back to 100%) immediately.</summary>
		private void RemoveBoostFromEntity(int entityId) {
			// This uses the same resolution order as ApplyMemberSpeedField, with the neutral
			// values of multiplier 1 and 100%.
			EntityId eid = new EntityId(entityId);
			if (_entitiesManager.TryGetEntity(eid, out Transport transport)) {
				TransportSpeedPatch.SetMultiplier(transport, 1f);
				return;
			}
			if (TryResolveThroughput(eid, out IEntity tp, out _)) {
				ThroughputBoostPatch.SetMultiplier(tp, 1f);
				return;
			}
			IStaticEntity entity = ResolveBuilding(eid);
			if (entity != null) { BoostManager.TrySetBoostRate(entity, 100.Percent(), out _); }
		}

		/// <summary>Apply a % to all ungrouped boosted entities at once (type-aware).</summary>
		private void ApplyUngroupedBoost(string raw) {
			if (!int.TryParse(raw, out int pct)) { return; }
			// The id list is taken once, before any change, and the loop works on that snapshot.
			List<int> ids = GetUngroupedEntityIds();
			// Both batches are opened before the loop and closed after it in reverse order. The
			// calls sit outside the try, so they still close after an exception. An exception ends
			// the loop at that id, so the remaining ids are left untouched.
			TransportSpeedPatch.BeginBatch();
			ThroughputBoostPatch.BeginBatch();
			try {
				foreach (int id in ids) {
					EntityId eid = new EntityId(id);
					if (_entitiesManager.TryGetEntity(eid, out Transport transport)) {
						// A transport that fails the filter still takes the continue, so it never
						// falls through to the building path.
						if (TransportPassesFilter(transport)) {
							int transportPct = Mathf.Clamp(pct, 100, BoostPPMod.MaxBoostPercent);
							TransportSpeedPatch.SetMultiplier(transport, transportPct / 100f);
						}
						continue;
					}
					// The filter check mirrors the transport branch for throughput entities.
					if (TryResolveThroughput(eid, out IEntity tp, out _)) {
						if (ThroughputPassesFilter(tp)) {
							int throughputPct = Mathf.Clamp(pct, 100, BoostPPMod.MaxBoostPercent);
							ThroughputBoostPatch.SetMultiplier(tp, throughputPct / 100f);
						}
						continue;
					}
					// BuildingPassesFilter takes no entity, so one toggle decides for every id
					// that is neither a transport nor a throughput entity.
					if (!BuildingPassesFilter()) { continue; }
					IStaticEntity entity = ResolveBuilding(eid);
					if (entity == null) { continue; }
					int maxB = BoostPPMod.GetMaxBoostForEntity(entity);
					// The clamp uses the per-building maximum. For example, input 50 becomes 100,
					// and input above maxB becomes maxB.
					int applied = Mathf.Clamp(pct, 100, maxB);
					BoostManager.TrySetBoostRate(entity, applied.Percent(), out _);
				}
			} catch (Exception) { }
			ThroughputBoostPatch.EndBatch();
			TransportSpeedPatch.EndBatch();
			// The panel is rebuilt so that the member list shows the new speeds.
			RefreshGroupDetail();
		}

		/// <summary>Reset all ungrouped boosted entities back to 100%.</summary>
		private void ResetUngrouped() {
			// This follows ApplyUngroupedBoost step for step, with the same filters and batching
			// but fixed neutral values.
			List<int> ids = GetUngroupedEntityIds();
			TransportSpeedPatch.BeginBatch();
			ThroughputBoostPatch.BeginBatch();
			try {
				foreach (int id in ids) {
					EntityId eid = new EntityId(id);
					if (_entitiesManager.TryGetEntity(eid, out Transport transport)) {
						if (TransportPassesFilter(transport)) { TransportSpeedPatch.SetMultiplier(transport, 1f); }
						continue;
					}
					if (TryResolveThroughput(eid, out IEntity tp, out _)) {
						if (ThroughputPassesFilter(tp)) { ThroughputBoostPatch.SetMultiplier(tp, 1f); }
						continue;
					}
					if (!BuildingPassesFilter()) { continue; }
					IStaticEntity entity = ResolveBuilding(eid);
					if (entity != null) { BoostManager.TrySetBoostRate(entity, 100.Percent(), out _); }
				}
			} catch (Exception) { }
			ThroughputBoostPatch.EndBatch();
			TransportSpeedPatch.EndBatch();
			RefreshGroupDetail();
		}

		/// <summary>
		/// Detail panel content for the synthetic "Ungrouped" row: a filter row,
		/// an apply/reset row, the member sort row, a table header with an
		/// expand triangle, and the member table behind it. No group
		/// name/comment is editable.
		/// </summary>
		private void RefreshUngroupedDetail() {
			// This one list is computed per refresh and feeds the title count, the header count
			// and the member rows.
			List<int> ungroupedIds = GetUngroupedEntityIds();

			Row titleRow = new Row(10f.Px());
			titleRow.AlignItemsCenter();
			Label titleLabel = new Label(Loc(ModTranslation.GetFmt("Ungrouped boosted entities ({0})", ungroupedIds.Count)));
			titleLabel.Color(COLOR_NAME);
			titleLabel.FontSize(15);
			titleRow.Add(titleLabel);
			_groupDetailContainer.Add(titleRow);

			// With no ungrouped ids, only the title and this message are shown, with no filters,
			// buttons or table.
			if (ungroupedIds.Count == 0) {
				Label emptyLabel = new Label(Loc("All boosted entities are assigned to groups."));
				emptyLabel.Color(COLOR_STATS);
				emptyLabel.FontSize(14);
				emptyLabel.RootElement.style.marginTop = 10f;
				_groupDetailContainer.Add(emptyLabel);
				return;
			}

			// Entity type filter
			Row typeRow = new Row(8f.Px());
			typeRow.AlignItemsCenter();
			Label typeLabel = new Label(Loc("Apply to:"));
			typeLabel.Color(COLOR_NAME);
			typeLabel.FontSize(14);
			typeLabel.Width(80f.Px());
			typeRow.Add(typeLabel);
			// Each button flips a shared filter flag and rebuilds the whole panel so its state is
			// redrawn. The flags are read by ApplyUngroupedBoost and ResetUngrouped when those
			// buttons are clicked.
			typeRow.Add(MakeFilterButton(Loc("Buildings"), _filterBuildings, () => { _filterBuildings = !_filterBuildings; RefreshGroupDetail(); }));
			typeRow.Add(MakeFilterButton(Loc("Belts"), _filterBelts, () => { _filterBelts = !_filterBelts; RefreshGroupDetail(); }));
			typeRow.Add(MakeFilterButton(Loc("Pipes"), _filterPipes, () => { _filterPipes = !_filterPipes; RefreshGroupDetail(); }));
			typeRow.Add(MakeFilterButton(Loc("Connectors"), _filterConnectors, () => { _filterConnectors = !_filterConnectors; RefreshGroupDetail(); }));
			typeRow.Add(MakeFilterButton(Loc("Lifts"), _filterLifts, () => { _filterLifts = !_filterLifts; RefreshGroupDetail(); }));
			typeRow.Add(MakeFilterButton(Loc("Sorters"), _filterSorters, () => { _filterSorters = !_filterSorters; RefreshGroupDetail(); }));
			_groupDetailContainer.Add(typeRow);

			// Apply % to all ungrouped boosted entities
			Row applyRow = new Row(10f.Px());
			applyRow.AlignItemsCenter();
			Label applyLabel = new Label(Loc("Set all to %:"));
			applyLabel.Color(COLOR_NAME);
			applyLabel.FontSize(14);
			applyLabel.Width(215f.Px());
			TextField valueField = new TextField();
			valueField.style.width = new StyleLength(70f);
			valueField.style.minHeight = new StyleLength(26f);
			valueField.style.fontSize = 14f;
			StyleInputField(valueField);
			// Rebuilding creates a new field, so the typed value is restored from
			// _groupApplyValue, which the ChangeEvent handler below keeps current.
			valueField.SetValueWithoutNotify(_groupApplyValue);
			valueField.RegisterCallback<KeyDownEvent>(BoostKeyEventHelpers.StopKeyDownPreventEnter, TrickleDown.NoTrickleDown);
			valueField.RegisterCallback<KeyUpEvent>(BoostKeyEventHelpers.StopKeyUp, TrickleDown.NoTrickleDown);
			valueField.RegisterCallback<ChangeEvent<string>>((evt) => { _groupApplyValue = evt.newValue; }, TrickleDown.NoTrickleDown);
			// The window-wide _commentFocused flag is set while this field has focus, even though
			// it is not a comment field.
			valueField.RegisterCallback<FocusInEvent>((evt) => { _commentFocused = true; }, TrickleDown.NoTrickleDown);
			valueField.RegisterCallback<FocusOutEvent>((evt) => { _commentFocused = false; }, TrickleDown.NoTrickleDown);
			applyRow.Add(applyLabel);
			applyRow.RootElement.Add(valueField);
			// The lambda reads valueField.value when clicked, not the value at build time.
			ButtonText applyBtn = new ButtonText(Button.General, Loc("Apply to ungrouped"), () => ApplyUngroupedBoost(valueField.value));
			applyBtn.Width(165f.Px());
			applyBtn.Tooltip(Loc("Apply the boost to all ungrouped boosted entities at once."));
			applyRow.Add(applyBtn);
			ButtonText resetBtn = new ButtonText(Button.General, Loc("Reset all to 100%"), () => ResetUngrouped());
			resetBtn.Width(185f.Px());
			applyRow.Add(resetBtn);
			_groupDetailContainer.Add(applyRow);

			// Member sort row
			_groupDetailContainer.Add(MakeMemberSortRow());

			// Table header: expand triangle / Name / Comment / Type / Speed /
			// Camera / Rename / Remove boost
			Row header = new Row(null, null, null);
			ApplyMemberTableRowLayout(header);
			header.RootElement.style.backgroundColor = new StyleColor(HEADER_BG);
			header.Height(30f.Px());
			// The whole header row toggles _membersExpanded on click and rebuilds the panel.
			header.RootElement.RegisterCallback<ClickEvent>((_) => {
				_membersExpanded = !_membersExpanded;
				RefreshGroupDetail();
			}, TrickleDown.NoTrickleDown);

			// The triangle shows ▼ when expanded and ▶ when collapsed.
			Label triLabel = new Label(Loc(_membersExpanded ? "  ▼" : "  ▶"));
			triLabel.Color(COLOR_NAME);
			triLabel.FontSize(13);
			Row triCell = MakeMemberTableCell(MEM_COL_TRI);
			triCell.Add(triLabel);

			Label memCountLabel = new Label(Loc(ModTranslation.GetFmt("  Members ({0})", ungroupedIds.Count)));
			memCountLabel.Color(COLOR_NAME);
			memCountLabel.FontSize(13);
			ApplyMemberNameColumn(memCountLabel);
			memCountLabel.Tooltip(Loc("Click this header to collapse or expand the member list."));
			Row nameCell = MakeMemberTableCell(MEM_COL_NAME);
			nameCell.Add(memCountLabel);

			Label commentLabel = new Label(Loc("Comment"));
			commentLabel.Color(COLOR_NAME);
			commentLabel.FontSize(13);
			ApplyMemberColumnLabel(commentLabel, center: false);
			Row commentCell = MakeMemberTableCell(MEM_COL_COMMENT);
			commentCell.Add(commentLabel);

			Label typeLabel2 = new Label(Loc("Type"));
			typeLabel2.Color(COLOR_NAME);
			typeLabel2.FontSize(13);
			ApplyMemberColumnLabel(typeLabel2, center: true);
			// Columns after Comment are built with gapBefore, and the three button columns share
			// MEM_COL_BTN widths.
			Row typeCell = MakeMemberTableCell(MEM_COL_TYPE, gapBefore: true);
			typeCell.Add(typeLabel2);

			Label speedLabel = new Label(Loc("Speed"));
			speedLabel.Color(COLOR_NAME);
			speedLabel.FontSize(13);
			ApplyMemberColumnLabel(speedLabel, center: true);
			Row speedCell = MakeMemberTableCell(MEM_COL_SPEED, gapBefore: true);
			speedCell.Add(speedLabel);

			Label camLabel = new Label(Loc("Camera"));
			camLabel.Color(COLOR_NAME);
			camLabel.FontSize(13);
			ApplyMemberColumnLabel(camLabel, center: true);
			Row camCell = MakeMemberTableCell(MEM_COL_BTN, gapBefore: true);
			camCell.Add(camLabel);

			Label renameLabel = new Label(Loc("Rename"));
			renameLabel.Color(COLOR_NAME);
			renameLabel.FontSize(13);
			ApplyMemberColumnLabel(renameLabel, center: true);
			Row renCell = MakeMemberTableCell(MEM_COL_BTN, gapBefore: true);
			renCell.Add(renameLabel);

			Label removeLabel = new Label(Loc("Remove boost"));
			removeLabel.Color(COLOR_NAME);
			removeLabel.FontSize(13);
			ApplyMemberColumnLabel(removeLabel, center: true);
			Row removeCell = MakeMemberTableCell(MEM_COL_BTN, gapBefore: true);
			removeCell.Add(removeLabel);

			header.Add(triCell);
			header.Add(nameCell);
			header.Add(commentCell);
			header.Add(typeCell);
			header.Add(speedCell);
			header.Add(camCell);
			header.Add(renCell);
			header.Add(removeCell);
			_groupDetailContainer.Add(header);

			// When collapsed, the header and its member count stay but no rows are built.
			if (!_membersExpanded) { return; }

			// Member rows
			Column body = new Column(2f.Px());
			body.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
			body.RootElement.style.alignSelf = Align.Stretch;
			_groupDetailContainer.Add(body);
			int memIdx = 0;
			// GetSortedMemberIds orders the ids by the sort row above. A null g marks the rows as
			// ungrouped, and memIdx counts rows in display order.
			foreach (int memberId in GetSortedMemberIds(ungroupedIds)) {
				AddMemberRow(body, g: null, memberId, memIdx++);
			}
			// The width sync is queued on the scroll view's scheduler rather than run now, after
			// all rows have been added.
			_groupDetailScroll.Schedule.Execute(() => SyncScrollContentWidth(_groupDetailScroll));
		}
	}
}
