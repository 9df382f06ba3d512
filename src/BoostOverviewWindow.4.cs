/*
 * Clears the group-detail container and rebuilds it from scratch for the current selection. The
 * result is either the ungrouped view, a hint when no group is selected, or the selected group's
 * header, add controls, filters, bulk-apply row, stats, sortable member table and member rows.
 * Controls that only change view state (filter toggles, the member header) flip a window field and
 * call this method again, so the pane is recreated rather than patched. Store changes go through
 * BoostGroupStore keyed by the captured group id. A scroll-width re-measure is scheduled once the
 * member rows are in place.
 */
using System;
using Mafi;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Color = Mafi.Unity.UiToolkit.Library.Color;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Button = Mafi.Unity.UiToolkit.Library.Button;
using Column = Mafi.Unity.UiToolkit.Library.Column;
using TextField = UnityEngine.UIElements.TextField;

namespace BoostPP
{
    public partial class BoostOverviewWindow : Window
    {
        /// <summary>
        /// There are three early exits: the ungrouped view, no selection, and a collapsed member
        /// list. Anything already added to the container stays, and the final scroll re-measure
        /// runs only when the member list is expanded.
        /// </summary>
        private void RefreshGroupDetail()
        {
            // Clearing first is what lets the toggle delegates below call this method repeatedly.
            // Without it, every refresh would append another full copy of the pane.
            _groupDetailContainer.Clear();

            // Ungrouped entities view is handled separately.
            if (_showUngrouped)
            {
                // Keep a jump highlight alive; only clear when no jump is being held.
                if (BoostHighlighter.JumpHoldId < 0)
                    BoostHighlighter.ClearAll();
                // The ungrouped builder fills the container that was just cleared, so nothing from
                // a previous group view survives.
                RefreshUngroupedDetail();
                return;
            }

            // A null selection is a normal state, not an error, and gets its own hint instead of
            // controls.
            BoostGroup g = BoostGroupStore.Selected;
            if (g == null)
            {
                // This uses the same hold check as the ungrouped branch, so a pending jump
                // highlight is not wiped merely because nothing is selected.
                if (BoostHighlighter.JumpHoldId < 0)
                    BoostHighlighter.ClearAll();
                var hint = new Label(Loc("No group selected. Click \"+ New Group\" to make one."));
                hint.Color(COLOR_STATS);
                hint.FontSize(14);
                hint.RootElement.style.marginTop = 20;
                hint.RootElement.style.marginLeft = 8;
                _groupDetailContainer.Add(hint);
                return;
            }

            // Callbacks address the store by this id rather than by position. A rename or colour
            // change therefore targets the right group even after the list order changes.
            int gid = g.Id;

            // Name + rename
            Row nameRow = new Row(10);
            nameRow.AlignItemsCenter();
            // A single-space label serves as a colour block. Its background comes from the group's
            // ColorIndex, and the same element is handed to the colour picker together with the
            // id.
            Label swatch = new Label(Loc(" "));
            swatch.Width(20);
            swatch.RootElement.style.height = 20;
            swatch.RootElement.style.backgroundColor = new StyleColor(GroupColor(g.ColorIndex));
            nameRow.Add(swatch);
            // Group title is a plain TextField; the name is committed when the field loses focus.
            // Key events are stopped so typing doesn't trigger game shortcuts.
            TextField nameField = new TextField();
            nameField.style.width = 290;
            nameField.style.minHeight = 28;
            nameField.style.fontSize = 14;
            StyleInputField(nameField);
            // Setting the value without notification keeps the rebuild from raising a ChangeEvent.
            nameField.SetValueWithoutNotify(g.Name);
            nameField.RegisterCallback<KeyDownEvent>(BoostKeyEventHelpers.CommitOnEnter);
            nameField.RegisterCallback<KeyUpEvent>(BoostKeyEventHelpers.StopKeyUp);
            nameField.RegisterCallback<FocusInEvent>(evt =>
            {
                _commentFocused = true;
            });
            // The rename is committed on every focus loss, even if the text did not change. This
            // only flags the group list dirty instead of rebuilding it here.
            nameField.RegisterCallback<FocusOutEvent>(evt =>
            {
                _commentFocused = false;
                BoostGroupStore.RenameGroup(gid, nameField.value);
                _groupsDirty = true;
            });
            nameRow.RootElement.Add(nameField);
            // The caption reflects the lock state at build time. The delegate reads g.Locked again
            // at click time, stores its negation, then rebuilds the group list.
            ButtonText lockBtn = new ButtonText(Button.General, Loc(g.Locked ? "Locked" : "Unlocked"),
                delegate { BoostGroupStore.SetLocked(gid, !g.Locked); RefreshGroups(); });
            lockBtn.Width(110);
            lockBtn.Tooltip(Loc("Locked groups can't have entities added. Lock a finished group."));
            nameRow.Add(lockBtn);
            // Color-picker popup, anchored to the color button.
            Label capturedSwatch = swatch;
            // The colour delegate needs the button's own element, which exists only after the
            // constructor returns. It is assigned just below, and the null check covers a click
            // before that assignment.
            VisualElement capturedBtnEl = null;
            ButtonText colorBtn = new ButtonText(Button.General, Loc("Color"),
                delegate { if (capturedBtnEl != null) ShowColorPickerPopup(gid, capturedSwatch, capturedBtnEl); });
            capturedBtnEl = colorBtn.RootElement;
            colorBtn.Width(78);
            nameRow.Add(colorBtn);
            ButtonText deleteBtn = new ButtonText(Button.General, Loc("Delete Group"),
                delegate { BoostGroupStore.DeleteGroup(gid); RefreshGroups(); });
            deleteBtn.Width(130);
            nameRow.Add(deleteBtn);
            // The name row is added whether or not the group is locked, so rename, colour and
            // delete stay available on locked groups.
            _groupDetailContainer.Add(nameRow);

            // Entity selection controls
            if (g.Locked)
            {
                // In a locked group the highlight is cleared, unless a jump is being held, instead
                // of the members being shown.
                if (BoostHighlighter.JumpHoldId < 0)
                    BoostHighlighter.ClearAll();
                var lockedLbl = new Label(Loc("This group is LOCKED — unlock it to add entities."));
                lockedLbl.Color(new Mafi.ColorRgba(255, 150, 90, 255));
                lockedLbl.FontSize(13);
                _groupDetailContainer.Add(lockedLbl);
            }
            else
            {
                // The world highlight for this group appears only when it is unlocked, alongside
                // the controls that add entities to it.
                BoostHighlighter.ShowGroup(g);
                // "Click to select" + "Drag to select".
                Row addRow = new Row(10);
                addRow.AlignItemsCenter();
                // Pick and drag modes receive the id, not the group object, so whichever group is
                // selected later does not affect which group receives the entities.
                ButtonText pickBtn = new ButtonText(Button.General, Loc("Click to select"),
                    delegate { _hudManager.EnterPickMode(gid); });
                pickBtn.Width(170);
                pickBtn.Tooltip(Loc("Close the window and click entities in the world to add them to this group."));
                ButtonText dragBtn = new ButtonText(Button.General, Loc("Drag to select"),
                    delegate { _hudManager.EnterDragMode(gid); });
                dragBtn.Width(170);
                dragBtn.Tooltip(Loc("Close the window and drag a rectangle in the world to add all matching entities to this group."));
                Label closeHint = new Label(Loc("Closes this window — click entities to add them, Esc to finish."));
                closeHint.Color(COLOR_STATS);
                closeHint.FontSize(13);
                addRow.Add(pickBtn);
                addRow.Add(dragBtn);
                addRow.Add(closeHint);
                _groupDetailContainer.Add(addRow);
            }

            // Entity-class filter toggles; each toggle rebuilds the detail view.
            Row filterRow = new Row(8);
            filterRow.AlignItemsCenter();
            Label filterLbl = new Label(Loc("Apply to:"));
            filterLbl.Color(COLOR_NAME);
            filterLbl.FontSize(14);
            filterLbl.Width(80);
            filterRow.Add(filterLbl);
            // Each filter button is built from the current flag. Because the flags are window
            // fields, they survive the rebuild triggered by the toggle.
            filterRow.Add(MakeFilterButton(Loc("Buildings"), _filterBuildings,
                delegate { _filterBuildings = !_filterBuildings; RefreshGroupDetail(); }));
            filterRow.Add(MakeFilterButton(Loc("Belts"), _filterBelts,
                delegate { _filterBelts = !_filterBelts; RefreshGroupDetail(); }));
            filterRow.Add(MakeFilterButton(Loc("Pipes"), _filterPipes,
                delegate { _filterPipes = !_filterPipes; RefreshGroupDetail(); }));
            filterRow.Add(MakeFilterButton(Loc("Connectors"), _filterConnectors,
                delegate { _filterConnectors = !_filterConnectors; RefreshGroupDetail(); }));
            filterRow.Add(MakeFilterButton(Loc("Lifts"), _filterLifts,
                delegate { _filterLifts = !_filterLifts; RefreshGroupDetail(); }));
            filterRow.Add(MakeFilterButton(Loc("Sorters"), _filterSorters,
                delegate { _filterSorters = !_filterSorters; RefreshGroupDetail(); }));
            _groupDetailContainer.Add(filterRow);

            // Apply boost to whole group + reset group
            Row applyGroupRow = new Row(10);
            applyGroupRow.AlignItemsCenter();
            Label agl = new Label(Loc("Set all members to %:"));
            agl.Color(COLOR_NAME);
            agl.FontSize(14);
            agl.Width(215);
            // The typed value is mirrored into _groupApplyValue on every change. This is what
            // keeps partially typed text across rebuilds caused by other controls.
            TextField valueField = new TextField();
            valueField.style.width = 70;
            valueField.style.minHeight = 26;
            valueField.style.fontSize = 14;
            StyleInputField(valueField);
            valueField.SetValueWithoutNotify(_groupApplyValue);
            // Unlike the name field, which commits on Enter, this field suppresses Enter. The
            // value is applied only through the button.
            valueField.RegisterCallback<KeyDownEvent>(BoostKeyEventHelpers.StopKeyDownPreventEnter);
            valueField.RegisterCallback<KeyUpEvent>(BoostKeyEventHelpers.StopKeyUp);
            valueField.RegisterCallback<ChangeEvent<string>>(evt => { _groupApplyValue = evt.newValue; });
            // Both text fields share the _commentFocused flag while they hold focus.
            valueField.RegisterCallback<FocusInEvent>(evt =>
            {
                _commentFocused = true;
            });
            valueField.RegisterCallback<FocusOutEvent>(evt =>
            {
                _commentFocused = false;
            });
            applyGroupRow.Add(agl);
            applyGroupRow.RootElement.Add(valueField);
            // The button reads the field's text at click time and passes it unparsed to
            // ApplyGroupBoost. A value such as "150" is handed over as the string "150".
            ButtonText applyGroupBtn = new ButtonText(Button.General, Loc("Apply to group"),
                delegate { ApplyGroupBoost(g, valueField.value); });
            applyGroupBtn.Width(150);
            applyGroupBtn.Tooltip(Loc("Apply the boost to every member of this group at once."));
            applyGroupRow.Add(applyGroupBtn);
            // Reset is independent of the typed value and leaves _groupApplyValue untouched.
            ButtonText resetGroupBtn = new ButtonText(Button.General, Loc("Reset group to 100%"),
                delegate { ResetGroup(g); });
            resetGroupBtn.Width(185);
            applyGroupRow.Add(resetGroupBtn);
            _groupDetailContainer.Add(applyGroupRow);

            // Statistics panel above the member list.
            AddGroupStatsPanel(g);

            // The sort controls sit above the header, so changing the sort affects only the order
            // of the rows below.
            _groupDetailContainer.Add(MakeMemberSortRow());
            // Members header — one aligned table row; clicking it toggles expand/collapse.
            Row memHeaderRow = new Row();
            ApplyMemberTableRowLayout(memHeaderRow);
            memHeaderRow.RootElement.style.backgroundColor = new StyleColor(HEADER_BG);
            memHeaderRow.Height(30);
            // The whole header row is the click target. It flips the expanded flag and rebuilds
            // the entire pane, header included.
            memHeaderRow.RootElement.RegisterCallback<ClickEvent>(evt =>
            {
                _membersExpanded = !_membersExpanded;
                RefreshGroupDetail();
            });
            // The triangle glyph shows the state the list is in now, not the state a click would
            // produce.
            Label memHeaderLbl = new Label(Loc(_membersExpanded ? "  ▼" : "  ▶"));
            memHeaderLbl.Color(COLOR_NAME);
            memHeaderLbl.FontSize(13);
            VisualElement memHeaderTriCell = MakeMemberTableCell(MEM_COL_TRI, false);
            memHeaderTriCell.Add(memHeaderLbl);
            // The count is the full membership size, independent of the class filters above.
            Label memHeaderTitle = new Label(Loc(ModTranslation.GetFmt("  Members ({0})", new object[] { g.Members.Count })));
            memHeaderTitle.Color(COLOR_NAME);
            memHeaderTitle.FontSize(13);
            ApplyMemberNameColumn(memHeaderTitle);
            memHeaderTitle.Tooltip(Loc("Click this header to collapse or expand the member list."));
            VisualElement memHeaderNameCell = MakeMemberTableCell(MEM_COL_NAME, false);
            memHeaderNameCell.Add(memHeaderTitle);
            Label memHeaderCommentLbl = new Label(Loc("Comment"));
            memHeaderCommentLbl.Color(COLOR_NAME);
            memHeaderCommentLbl.FontSize(13);
            // The boolean given to the label matches the one given to its cell. Header cells use
            // the same column constants as member rows so the columns line up.
            ApplyMemberColumnLabel(memHeaderCommentLbl, false);
            VisualElement memHeaderCommentCell = MakeMemberTableCell(MEM_COL_COMMENT, false);
            memHeaderCommentCell.Add(memHeaderCommentLbl);
            Label memHeaderTypeLbl = new Label(Loc("Type"));
            memHeaderTypeLbl.Color(COLOR_NAME);
            memHeaderTypeLbl.FontSize(13);
            ApplyMemberColumnLabel(memHeaderTypeLbl, true);
            VisualElement memHeaderTypeCell = MakeMemberTableCell(MEM_COL_TYPE, true);
            memHeaderTypeCell.Add(memHeaderTypeLbl);
            Label memHeaderSpeedLbl = new Label(Loc("Speed"));
            memHeaderSpeedLbl.Color(COLOR_NAME);
            memHeaderSpeedLbl.FontSize(13);
            ApplyMemberColumnLabel(memHeaderSpeedLbl, true);
            VisualElement memHeaderSpeedCell = MakeMemberTableCell(MEM_COL_SPEED, true);
            memHeaderSpeedCell.Add(memHeaderSpeedLbl);
            Label memHeaderCameraLbl = new Label(Loc("Camera"));
            memHeaderCameraLbl.Color(COLOR_NAME);
            memHeaderCameraLbl.FontSize(13);
            ApplyMemberColumnLabel(memHeaderCameraLbl, true);
            // Camera, Rename and Remove all use the shared button-column width.
            VisualElement memHeaderCameraCell = MakeMemberTableCell(MEM_COL_BTN, true);
            memHeaderCameraCell.Add(memHeaderCameraLbl);
            Label memHeaderRenameLbl = new Label(Loc("Rename"));
            memHeaderRenameLbl.Color(COLOR_NAME);
            memHeaderRenameLbl.FontSize(13);
            ApplyMemberColumnLabel(memHeaderRenameLbl, true);
            VisualElement memHeaderRenameCell = MakeMemberTableCell(MEM_COL_BTN, true);
            memHeaderRenameCell.Add(memHeaderRenameLbl);
            Label memHeaderRemoveLbl = new Label(Loc("Remove"));
            memHeaderRemoveLbl.Color(COLOR_NAME);
            memHeaderRemoveLbl.FontSize(13);
            ApplyMemberColumnLabel(memHeaderRemoveLbl, true);
            VisualElement memHeaderRemoveCell = MakeMemberTableCell(MEM_COL_BTN, true);
            memHeaderRemoveCell.Add(memHeaderRemoveLbl);
            // The order of these adds fixes the left-to-right column order of the header.
            memHeaderRow.Add(memHeaderTriCell);
            memHeaderRow.Add(memHeaderNameCell);
            memHeaderRow.Add(memHeaderCommentCell);
            memHeaderRow.Add(memHeaderTypeCell);
            memHeaderRow.Add(memHeaderSpeedCell);
            memHeaderRow.Add(memHeaderCameraCell);
            memHeaderRow.Add(memHeaderRenameCell);
            memHeaderRow.Add(memHeaderRemoveCell);
            _groupDetailContainer.Add(memHeaderRow);
            // When the list is collapsed, neither the member rows nor the scheduled scroll
            // re-measure are created.
            if (!_membersExpanded) return;

            // Member list — full width, stretched.
            Column memList = new Column(2);
            // Full percentage width plus stretch lets the list span the container regardless of
            // the header rows' sizing.
            memList.RootElement.style.width = new StyleLength(new Length(100, LengthUnit.Percent));
            memList.RootElement.style.alignSelf = Align.Stretch;
            _groupDetailContainer.Add(memList);

            // This is a zero-based running index passed to each row. For example, the third member
            // in sorted order receives 2.
            int row = 0;
            // Rows follow the order returned by GetSortedMemberIds, not the storage order of
            // g.Members.
            foreach (int entityId in GetSortedMemberIds(g.Members))
            {
                AddMemberRow(memList, g, entityId, row++);
            }
            // With no members, the loop above adds nothing, and this placeholder goes inside the
            // list below the header.
            if (g.Members.Count == 0)
            {
                var emptyM = new Label(Loc("No members yet. Use 'Select entities' to add them."));
                emptyM.Color(COLOR_STATS);
                emptyM.FontSize(14);
                emptyM.RootElement.style.marginTop = 10;
                memList.Add(emptyM);
            }

            // Re-measure scroll content now that the member list has been added.
            _groupDetailScroll.Schedule.Execute(() => { SyncScrollContentWidth(_groupDetailScroll); });
        }
    }
}
