/*
 * Builds the settings list of the boost overview window, one selectable row per boosted entity.
 * RefreshSettings gathers boostable static entities and every transport into (name, percent, key,
 * type) tuples, each entity once, sorts them and hands each to AddSettingsRow. A key is a
 * two-character prefix ("t_", "h_" or "b_") plus the entity id. The prefix records which store
 * holds the boost and decides how the jump target is looked up. Rows go into _settingsRows and
 * _cachedSettings so the selection and reset methods can restyle them, while _selectedKeys is kept
 * across refreshes. ResetSelected removes boosts for the selected ids inside batches on both
 * transport and throughput patches.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Button = Mafi.Unity.UiToolkit.Library.Button;
using Label = Mafi.Unity.UiToolkit.Library.Label;

namespace BoostPP
{
  public partial class BoostOverviewWindow : Window
  {
    private void RefreshSettings()
    {
      // All three collections are emptied together so the cached rows always match the rows on
      // screen; otherwise rows from an earlier refresh would linger.
      _settingsContainer.Clear();
      _settingsRows.Clear();
      _cachedSettings.Clear();

      var items = new List<(string name, int pct, string key, string type)>();
      // Entity ids already added are tracked here, so an entity reached by both loops appears once
      // and the first loop's description is kept.
      var seen = new HashSet<int>();

      // An exception stops collecting, but whatever was gathered so far is still sorted and shown.
      try
      {
        foreach (IStaticEntity ent in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
        {
          if (!BoostGroupPickPatch.IsBoostable(ent)) continue;
          if (!seen.Add(ent.Id.Value)) continue;
          // Entities whose type matches no case in TryDescribeBoostable are dropped.
          if (TryDescribeBoostable(ent, out var desc)) items.Add(desc);
        }
        foreach (Transport t in _entitiesManager.GetAllEntitiesOfType<Transport>())
        {
          if (!seen.Add(t.Id.Value)) continue;
          // A multiplier of 1.5 becomes 150 after scaling by 100 and rounding.
          items.Add((t.Prototype.Strings.Name.ToString(), Mathf.RoundToInt(TransportSpeedPatch.GetMultiplier(t.Id) * 100), "t_" + t.Id.Value, "Belt/Pipe"));
        }
      }
      catch (Exception ex) { _ = ex; }

      // KeyId parses the key after its prefix and falls back to 0 if that fails. Names sort as
      // shown, renames included.
      static int KeyId(string key) => int.TryParse(key.Substring(2), out int v) ? v : 0;
      // Rows are sorted by ApplySort, which is given four keys: the display name, the percent, the
      // parsed id and the type rank.
      ApplySort(items, x => BoostRenameStore.GetDisplayName(KeyId(x.key), x.name), x => x.pct, x => KeyId(x.key), x => SettingsTypeRank(x.type));

      for (int i = 0; i < items.Count; i++)
        AddSettingsRow(i, items[i].name, items[i].pct, items[i].key, items[i].type);

      // The count covers every selected key, including keys whose rows are not in the current
      // list.
      _statsLabel.Value(Loc(ModTranslation.GetFmt("{0} selected", _selectedKeys.Count)));
    }

    /// <summary>
    /// The first matching case wins. "t_" reads the transport speed multiplier, "h_" the throughput
    /// multiplier (both scaled to percent), and "b_" takes BoostManager's percent as is. For
    /// example, a Sorter with id 42 and multiplier 2 gives ("…", 200, "h_42", "Sorter").
    /// </summary>
    private bool TryDescribeBoostable(IEntity ent, out (string name, int pct, string key, string type) desc)
    {
      int id = ent.Id.Value;
      switch (ent)
      {
        case Transport t:
          desc = (t.Prototype.Strings.Name.ToString(), Mathf.RoundToInt(TransportSpeedPatch.GetMultiplier(t.Id) * 100), "t_" + id, "Belt/Pipe");
          return true;
        case MiniZipper mz:
          desc = (mz.Prototype.Strings.Name.ToString(), Mathf.RoundToInt(ThroughputBoostPatch.GetMultiplier(mz.Id) * 100), "h_" + id, "Connector");
          return true;
        case Lift lt:
          desc = (lt.Prototype.Strings.Name.ToString(), Mathf.RoundToInt(ThroughputBoostPatch.GetMultiplier(lt.Id) * 100), "h_" + id, "Lift");
          return true;
        case Sorter st:
          desc = (st.Prototype.Strings.Name.ToString(), Mathf.RoundToInt(ThroughputBoostPatch.GetMultiplier(st.Id) * 100), "h_" + id, "Sorter");
          return true;
        case OreSortingPlant osp:
          desc = (osp.Prototype.Strings.Name.ToString(), BoostManager.GetBoostPercent(osp.Id), "b_" + id, "Building");
          return true;
        case OfficeBuilding ob:
          desc = (ob.Prototype.Strings.Name.ToString(), BoostManager.GetBoostPercent(ob.Id), "b_" + id, "Building");
          return true;
        case WasteSortingPlant wsp:
          desc = (wsp.Prototype.Strings.Name.ToString(), BoostManager.GetBoostPercent(wsp.Id), "b_" + id, "Building");
          return true;
        case Machine m:
          desc = (m.Prototype.Strings.Name.ToString(), BoostManager.GetBoostPercent(m.Id), "b_" + id, "Building");
          return true;
        default:
          desc = default;
          return false;
      }
    }

    private void AddSettingsRow(int index, string name, int pct, string key, string type)
    {
      var row = new Row();
      bool selected = _selectedKeys.Contains(key);
      // A selected row uses the selected colour; otherwise the index parity picks alternating
      // stripes.
      row.RootElement.style.backgroundColor = selected ? ROW_SELECTED : (index % 2 == 0 ? ROW_EVEN : ROW_ODD);
      row.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
      row.RootElement.style.alignItems = Align.Center;
      row.RootElement.style.minHeight = 30f;
      row.RootElement.style.cursor = new StyleCursor(default(UnityEngine.UIElements.Cursor));

      // These local copies are what the click handler closes over.
      var capturedKey = key;
      var capturedRow = row;
      var capturedIndex = index;
      // Clicking the row toggles its key in _selectedKeys, and deselecting puts back the stripe
      // colour from the row's index.
      row.RootElement.RegisterCallback<ClickEvent>(evt =>
      {
        if (_selectedKeys.Contains(capturedKey))
        {
          _selectedKeys.Remove(capturedKey);
          capturedRow.RootElement.style.backgroundColor = capturedIndex % 2 == 0 ? ROW_EVEN : ROW_ODD;
        }
        else
        {
          _selectedKeys.Add(capturedKey);
          capturedRow.RootElement.style.backgroundColor = ROW_SELECTED;
        }
        _statsLabel.Value(Loc(ModTranslation.GetFmt("{0} selected", _selectedKeys.Count)));
      }, 0);
      // The index is stored so DeselectAll and ResetSelected can restore the right stripe.
      _settingsRows.Add((key, row, index));

      int boostedId = 0;
      // "b_17" gives 17. A key of two characters or fewer, or a non-numeric tail, leaves the id at
      // 0.
      if (key.Length > 2) int.TryParse(key.Substring(2), out boostedId);

      string displayName = BoostRenameStore.GetDisplayName(boostedId, name);
      var nameLabel = new Label(Loc("  " + displayName));
      nameLabel.Color(COLOR_NAME);
      nameLabel.Width(new Px(220f));
      nameLabel.FontSize(14);
      row.Add(nameLabel);

      var commentLabel = new Label(Loc(BoostCommentStore.GetComment(boostedId)));
      commentLabel.Color(COLOR_NAME);
      commentLabel.Width(new Px(200f));
      commentLabel.FontSize(13);
      row.Add(commentLabel);

      var typeLabel = new Label(Loc(type));
      typeLabel.Color(COLOR_STATS);
      typeLabel.Width(new Px(100f));
      typeLabel.FontSize(13);
      row.Add(typeLabel);

      var pctLabel = new Label(Loc($"{pct}%"));
      pctLabel.Color(GetPctColor(pct));
      pctLabel.FontSize(14);
      pctLabel.Width(new Px(65f));
      row.Add(pctLabel);

      // The jump target is resolved by key prefix. If the lookup fails or throws, it stays null
      // and no jump button is added.
      IEntity jumpEnt = null;
      try
      {
        var entityId = new EntityId(boostedId);
        if (key.StartsWith("t_"))
        {
          if (_entitiesManager.TryGetEntity(entityId, out Transport tr)) jumpEnt = tr;
        }
        else if (key.StartsWith("h_"))
        {
          if (TryResolveThroughput(entityId, out var rent, out var ktype))
            jumpEnt = rent;
        }
        else
          jumpEnt = ResolveBuilding(entityId);
      }
      catch (Exception ex2) { _ = ex2; }

      // The column is added even when empty, so the rename column keeps its position in every row.
      var jumpCol = new Row();
      jumpCol.RootElement.style.width = 64f;
      jumpCol.RootElement.style.alignItems = Align.Center;
      jumpCol.RootElement.style.justifyContent = Justify.Center;
      if (jumpEnt != null)
      {
        int capJumpId = boostedId;
        IEntity capJumpEntity = jumpEnt;
        // The handler sets the jump hold for this id, highlights only it in yellow, then asks the
        // HUD to inspect the entity.
        var jumpBtn = new ButtonText(Button.General, Loc("→"), () =>
        {
          BoostHighlighter.SetJumpHold(capJumpId);
          BoostHighlighter.HighlightOnly(capJumpId, BoostHighlighter.PickYellow);
          _hudManager.TryInspectEntity(capJumpEntity);
        });
        jumpBtn.Width(new Px(44f));
        jumpBtn.RootElement.style.height = 26;
        jumpBtn.Tooltip(Loc("Jump camera to this building."), true, false, false);
        // Stopping propagation keeps a button click from also toggling the row's selection through
        // the row's own click handler.
        jumpBtn.RootElement.RegisterCallback<ClickEvent>(evt => { evt.StopPropagation(); });
        jumpCol.Add(jumpBtn);
      }
      row.Add(jumpCol);

      var renameCol = new Row();
      renameCol.RootElement.style.width = 64f;
      renameCol.RootElement.style.alignItems = Align.Center;
      renameCol.RootElement.style.justifyContent = Justify.Center;
      int capRenameId = boostedId;
      string capRenameName = name;
      Label capRenameLabel = nameLabel;
      var renameBtn = new ButtonText(Button.General, Loc("R"), () =>
      {
        // The popup is given the id, the unrenamed prototype name and this row's name label.
        ShowRenamePopup(capRenameId, capRenameName, capRenameLabel, false);
      });
      renameBtn.Width(new Px(44f));
      renameBtn.RootElement.style.height = 26;
      renameBtn.Tooltip(Loc("Rename this entry for display in the manager."), true, false, false);
      renameBtn.RootElement.RegisterCallback<ClickEvent>(evt => { evt.StopPropagation(); });
      renameCol.Add(renameBtn);
      row.Add(renameCol);
      // This stores, per key, the percent shown, the row and the label that displays the percent.
      _cachedSettings[key] = (pct, row, pctLabel);

      _settingsContainer.Add(row);
    }

    private void SelectAll()
    {
      // Only keys of the rows currently listed are added.
      foreach (var (key, row, _) in _settingsRows)
      {
        _selectedKeys.Add(key);
        row.RootElement.style.backgroundColor = ROW_SELECTED;
      }
      _statsLabel.Value(Loc(ModTranslation.GetFmt("{0} selected", _selectedKeys.Count)));
    }

    private void DeselectAll()
    {
      // Clearing drops every selected key, including keys not listed now.
      _selectedKeys.Clear();
      foreach (var (key, row, index) in _settingsRows)
      {
        row.RootElement.style.backgroundColor = index % 2 == 0 ? ROW_EVEN : ROW_ODD;
      }
      _statsLabel.Value(Loc(ModTranslation.GetFmt("{0} selected", _selectedKeys.Count)));
    }

    private void ResetSelected()
    {
      // Both batches are opened before any removal and closed afterwards in reverse order. Because
      // the catch swallows errors, they are closed even if a removal throws.
      TransportSpeedPatch.BeginBatch();
      ThroughputBoostPatch.BeginBatch();
      try
      {
        // The loop runs over a copy, so changes to _selectedKeys during removal cannot break
        // enumeration.
        var keys = new List<string>(_selectedKeys);
        foreach (string key in keys)
        {
          if (key.Length <= 2) continue;
          if (!int.TryParse(key.Substring(2), out int id)) continue;
          // Only the numeric id is passed on; the prefix is not used here.
          RemoveBoostFromEntity(id);
        }
      }
      catch (Exception ex3) { _ = ex3; }
      ThroughputBoostPatch.EndBatch();
      TransportSpeedPatch.EndBatch();

      _selectedKeys.Clear();
      foreach (var (key, row, index) in _settingsRows)
      {
        row.RootElement.style.backgroundColor = index % 2 == 0 ? ROW_EVEN : ROW_ODD;
      }

      // Refreshes the rows after the boosts are removed.
      TryQuickUpdateSettings();
    }

    private static void SetSwatchBorder(VisualElement el, bool on)
    {
      // When on, all four sides get a 2-pixel white border; when off, the border is zero width and
      // clear.
      float w = on ? 2f : 0f;
      el.style.borderLeftWidth = el.style.borderRightWidth = el.style.borderTopWidth = el.style.borderBottomWidth = w;
      var c = new StyleColor(on ? Color.white : Color.clear);
      el.style.borderLeftColor = el.style.borderRightColor = el.style.borderTopColor = el.style.borderBottomColor = c;
    }

    private void CloseColorPickerPopup()
    {
      // The popup is removed only if it is still attached. The reference is then cleared, so
      // repeated calls do nothing.
      if (_colorPickerPopup != null)
      {
        if (Body.RootElement.Contains(_colorPickerPopup))
          Body.RootElement.Remove(_colorPickerPopup);
        _colorPickerPopup = null;
      }
    }
  }
}
