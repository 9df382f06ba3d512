/*
 * Builds the popups and shared helpers for a boost overview window: a colour picker for groups, a
 * rename dialog for entities, and integer config sliders with backup, restore and save of the
 * mod's config.json. Both popups are absolutely positioned children added to Body.RootElement;
 * they write through BoostGroupStore or BoostRenameStore and then refresh the visible label or
 * swatch. The colour picker is also tracked in _colorPickerPopup and closed through
 * CloseColorPickerPopup. Config changes are written to the JSON file by regex edits of each
 * entry's "default" number and then pushed into BoostPPMod.StaticConfig so they take effect in
 * memory as well.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Mafi;
using Mafi.Core.Prototypes;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Core.Mods;
using UnityEngine;
using UnityEngine.UIElements;
using UiLabel   = Mafi.Unity.UiToolkit.Library.Label;
using Slider    = Mafi.Unity.UiToolkit.Library.Slider;
using Column    = Mafi.Unity.UiToolkit.Library.Column;
using TextField = UnityEngine.UIElements.TextField;

namespace BoostPP {
    public partial class BoostOverviewWindow : Window {
        // Color-picker popup for group rows.
        private void ShowColorPickerPopup(int groupId, Mafi.Unity.UiToolkit.Library.Label groupSwatch, VisualElement anchor) {
            // A group id that the store no longer knows opens nothing; CloseColorPickerPopup runs
            // before _colorPickerPopup is reassigned, so a previously shown picker is handled
            // before the field points at the new one.
            var group = BoostGroupStore.GetGroup(groupId);
            if (group == null) return;
            CloseColorPickerPopup();
            _colorPickerPopup = new VisualElement();
            var po = _colorPickerPopup;
            po.style.position = Position.Absolute;
            // The anchor's world rectangle is converted into coordinates relative to the body
            // root, because the popup is absolutely positioned inside that root; the popup's top
            // edge sits 4px below the anchor's bottom edge.
            var ar = anchor.worldBound;
            var body = Body.RootElement.worldBound;
            po.style.left = ar.x - body.x;
            po.style.top = ar.yMax - body.y + 4;
            po.style.backgroundColor = new StyleColor(new Color(0.10980392f, 0.12941177f, 0.15294118f, 0.97f));
            var borderC = new StyleColor(new Color(0.3529412f, 0.37254903f, 0.4117647f));
            po.style.borderTopColor = po.style.borderBottomColor = po.style.borderLeftColor = po.style.borderRightColor = borderC;
            po.style.borderTopWidth = po.style.borderBottomWidth = po.style.borderLeftWidth = po.style.borderRightWidth = 1;
            po.style.borderTopLeftRadius = po.style.borderTopRightRadius = po.style.borderBottomLeftRadius = po.style.borderBottomRightRadius = 5;
            po.style.paddingTop = po.style.paddingBottom = po.style.paddingLeft = po.style.paddingRight = 10;
            // Title
            var title = new UnityEngine.UIElements.Label(ModTranslation.Get("Choose group color"));
            title.style.color = new StyleColor(new Color(0.8627451f, 0.88235295f, 0.9019608f));
            title.style.fontSize = 13;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.marginBottom = 8;
            po.Add(title);
            // Color grid: 6 columns x N rows with 34px swatches
            const int cols = 6;
            int swatchSize = 34;
            // Ceiling division gives the row count: with the 18 entries of GROUP_COLORS, (18 + 5)
            // / 6 = 3 full rows.
            int rows = (GROUP_COLORS.Length + cols - 1) / cols;
            for (int r = 0; r < rows; r++) {
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.marginBottom = 4;
                for (int c = 0; c < cols; c++) {
                    int idx = r * cols + c;
                    // Stops the last row early when the palette length is not a multiple of six.
                    if (idx >= GROUP_COLORS.Length) break;
                    int captureIdx = idx;
                    Color color = GROUP_COLORS[captureIdx];
                    var sw = new VisualElement();
                    sw.style.width = swatchSize;
                    sw.style.height = swatchSize;
                    sw.style.backgroundColor = new StyleColor(color);
                    sw.style.borderTopLeftRadius = sw.style.borderTopRightRadius = sw.style.borderBottomLeftRadius = sw.style.borderBottomRightRadius = 4;
                    sw.style.marginRight = 4;
                    // The swatch matching the group's current ColorIndex starts highlighted.
                    SetSwatchBorder(sw, group.ColorIndex == captureIdx);
                    sw.RegisterCallback<MouseOverEvent>(_ => SetSwatchBorder(sw, true));
                    sw.RegisterCallback<MouseOutEvent>(_ => {
                        // The group is fetched again on mouse-out rather than using the captured
                        // one, so the highlight matches the stored colour at that moment, and a
                        // group deleted meanwhile simply loses its highlight.
                        var g2 = BoostGroupStore.GetGroup(groupId);
                        SetSwatchBorder(sw, g2 != null && g2.ColorIndex == captureIdx);
                    });
                    sw.RegisterCallback<ClickEvent>(_ => {
                        // The new index is stored first, then the row's swatch is recoloured
                        // directly so it changes at once, the popup is closed, and RefreshGroups
                        // redraws the group list.
                        BoostGroupStore.SetColor(groupId, captureIdx);
                        groupSwatch.RootElement.style.backgroundColor = new StyleColor(GROUP_COLORS[captureIdx]);
                        CloseColorPickerPopup();
                        RefreshGroups();
                    });
                    row.Add(sw);
                }
                po.Add(row);
            }
            // Close button
            var closeRow = new VisualElement();
            closeRow.style.flexDirection = FlexDirection.Row;
            closeRow.style.justifyContent = Justify.FlexEnd;
            closeRow.style.marginTop = 6;
            var closeBtn = new UnityEngine.UIElements.Label("✕  Close");
            closeBtn.style.color = new StyleColor(new Color(0.6666667f, 0.6862745f, 0.7254902f));
            closeBtn.style.fontSize = 12;
            closeBtn.RegisterCallback<ClickEvent>(_ => CloseColorPickerPopup());
            closeRow.Add(closeBtn);
            po.Add(closeRow);
            // The popup is attached to the body root last, after all rows and the close button are
            // built.
            Body.RootElement.Add(po);
        }

        /// <summary>
        /// Opens a fixed-position rename dialog for one entity; includeIdInLabel decides whether
        /// the refreshed label shows the "(#id)" suffix.
        /// </summary>
        private void ShowRenamePopup(int entityId, string originalName, UiLabel nameLabel, bool includeIdInLabel = true) {
            var popup = new Column();
            popup.RootElement.style.position = Position.Absolute;
            popup.RootElement.style.left = 200;
            popup.RootElement.style.top = 200;
            popup.RootElement.style.backgroundColor = new StyleColor(new Color(0.11764706f, 0.13725491f, 0.15686275f, 0.9411765f));
            popup.RootElement.style.borderTopWidth = popup.RootElement.style.borderBottomWidth = popup.RootElement.style.borderLeftWidth = popup.RootElement.style.borderRightWidth = 1;
            popup.RootElement.style.borderTopColor = popup.RootElement.style.borderBottomColor = popup.RootElement.style.borderLeftColor = popup.RootElement.style.borderRightColor = new StyleColor(new Color(0.39215687f, 0.39215687f, 0.39215687f));
            popup.RootElement.style.paddingTop = popup.RootElement.style.paddingBottom = 8;
            popup.RootElement.style.paddingLeft = popup.RootElement.style.paddingRight = 12;
            popup.RootElement.style.width = 320;

            var popTitle = new UiLabel(Loc(ModTranslation.GetFmt("Rename: {0} (#{1})", originalName, entityId)))
                .Color(COLOR_NAME)
                .FontSize(14);
            popup.Add(popTitle);

            var field = new TextField();
            field.style.width = 290;
            field.style.minHeight = 26;
            field.style.fontSize = 14;
            field.style.marginTop = 6;
            // The field is prefilled with the raw stored rename from
            // BoostRenameStore.GetRawRename, set without notification so no change event fires.
            field.SetValueWithoutNotify(BoostRenameStore.GetRawRename(entityId));
            // The helper callbacks are registered on the text field itself, before the Enter
            // handler further down.
            field.RegisterCallback<KeyDownEvent>(BoostKeyEventHelpers.StopKeyDown, TrickleDown.NoTrickleDown);
            field.RegisterCallback<KeyUpEvent>(BoostKeyEventHelpers.StopKeyUp, TrickleDown.NoTrickleDown);
            popup.RootElement.Add(field);

            var hint = new UiLabel(Loc("Leave empty to use original name.")).Color(COLOR_STATS).FontSize(12);
            hint.RootElement.style.marginTop = 4;
            popup.Add(hint);

            var btnRow = new Row(new Px(8f));
            btnRow.RootElement.style.marginTop = 8;

            // Shared by the Enter key and the Save button: the typed text is stored, the display
            // name is read back with originalName as the fallback, the label is rewritten, the
            // dialog is removed and _groupsDirty marks the group list for rebuilding.
            Action doSave = () => {
                BoostRenameStore.SetName(entityId, field.value);
                string newName = BoostRenameStore.GetDisplayName(entityId, originalName);
                // With the id, "Drill" for entity 42 becomes "  Drill (#42)"; without it, just "
                // Drill". The two leading spaces are part of the label text.
                nameLabel.Value(includeIdInLabel ? Loc(ModTranslation.GetFmt("  {0} (#{1})", newName, entityId)) : Loc("  " + newName));
                Body.RootElement.Remove(popup.RootElement);
                _groupsDirty = true;
            };

            // Return and the keypad Enter both save; PreventDefault and StopPropagation keep the
            // key from acting further once saving has started.
            field.RegisterCallback<KeyDownEvent>(evt => {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) {
                    evt.PreventDefault();
                    evt.StopPropagation();
                    doSave();
                }
            });

            var save = new ButtonText(Mafi.Unity.UiToolkit.Library.Button.General, Loc("Save"), () => doSave())
                .Width(new Px(80f));
            // Cancel only removes the dialog, so nothing is written to BoostRenameStore.
            var cancel = new ButtonText(Mafi.Unity.UiToolkit.Library.Button.General, Loc("Cancel"), () =>
                Body.RootElement.Remove(popup.RootElement)).Width(new Px(80f));
            btnRow.Add(save);
            btnRow.Add(cancel);
            popup.Add(btnRow);

            Body.RootElement.Add(popup.RootElement);
            // Focus is requested after the dialog is attached to the body root, so typing goes
            // straight into the field.
            field.Focus();
        }

        // --- STATICS: colors, layout, text helpers, config mgmt ---
        private static readonly Color ROW_SELECTED = new Color(0.15686275f, 0.39215687f, 0.23529412f, 0.78431374f);
        private static readonly Color STAT_WORKING  = new Color(0.27450982f, 0.7058824f, 0.37254903f);
        private static readonly Color STAT_MISSING  = new Color(0.9098039f, 0.5882353f, 0.27450982f);
        private static readonly Color STAT_OUTPUT   = new Color(0.37254903f, 0.5882353f, 0.8235294f);
        private static readonly Color STAT_CANNOT   = new Color(0.78431374f, 0.27450982f, 0.23529412f);
        private static readonly ColorRgba COLOR_NAME  = new ColorRgba(255, 255, 255);
        private static readonly ColorRgba COLOR_STATS = new ColorRgba(166, 184, 166);
        private static readonly Color ROW_EVEN       = new Color(0.19607843f, 0.21568628f, 0.23529412f, 0.7058824f);
        private static readonly Color ROW_ODD        = new Color(0.25490198f, 0.28235295f, 0.30588236f, 0.7058824f);
        private static readonly Color HEADER_BG      = new Color(0.10980392f, 0.12941177f, 0.14901961f, 0.8627451f);
        private static readonly Color TAB_ACTIVE     = new Color(0.15686275f, 0.39215687f, 0.23529412f, 1f);
        private static readonly Color TAB_INACTIVE   = new Color(0.19607843f, 0.21568628f, 0.25490198f, 0.7058824f);
        private static readonly Px MEM_COL_TRI        = new Px(28f);
        private static readonly Px MEM_COL_NAME       = new Px(250f);
        private static readonly Px MEM_COL_COMMENT    = new Px(204f);
        private static readonly Px MEM_COL_TYPE       = new Px(110f);
        private static readonly Px MEM_COL_SPEED      = new Px(70f);
        private static readonly Px MEM_COL_BTN        = new Px(64f);
        private static readonly Px MEM_COL_GAP        = new Px(14f);

        /// <summary>
        /// Groups store an index into this 18-entry palette as ColorIndex, and the picker lays it
        /// out six swatches per row.
        /// </summary>
        private static readonly Color[] GROUP_COLORS = new Color[] {
            new Color(0.37254903f, 0.8117647f, 0.52156866f), new Color(0.9098039f, 0.627451f, 0.37254903f), new Color(0.37254903f, 0.62352943f, 0.8117647f),
            new Color(0.8117647f, 0.37254903f, 0.62352943f), new Color(0.8117647f, 0.78039217f, 0.37254903f), new Color(0.627451f, 0.50980395f, 0.8235294f),
            new Color(0.29411766f, 0.78431374f, 0.7254902f), new Color(0.8235294f, 0.3529412f, 0.3529412f), new Color(0.3529412f, 0.78431374f, 0.8627451f),
            new Color(0.64705884f, 0.8235294f, 0.33333334f), new Color(0.92156863f, 0.43137255f, 0.33333334f), new Color(0.37254903f, 0.37254903f, 0.84313726f),
            new Color(0.4117647f, 0.84313726f, 0.64705884f), new Color(0.92156863f, 0.7647059f, 0.25490198f), new Color(0.4509804f, 0.6862745f, 0.92156863f),
            new Color(0.7254902f, 0.60784316f, 0.88235295f), new Color(0.84313726f, 0.37254903f, 0.49019608f), new Color(0.84313726f, 0.84313726f, 0.8235294f)
        };

        // Member list sorting options
        private static readonly string[] s_memberSortNames = new string[] {
            "Sort: Default", "Sort: Speed", "Sort: Name (A-Ö)", "Sort: Type"
        };

        /// <summary>
        /// Cache of localised strings keyed by the translated text, shared by every window instance
        /// for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, Mafi.Localization.LocStrFormatted> s_locCache = new Dictionary<string, Mafi.Localization.LocStrFormatted>();
        /// <summary>
        /// Translates through ModTranslation first, then reuses a cached string for identical
        /// translated text; only on a cache miss is a new already-localised string created under a
        /// key "BS_" plus the next s_locCounter value. Calling Loc("Save") twice creates one entry,
        /// and two source strings that translate to the same text share one entry.
        /// </summary>
        private static Mafi.Localization.LocStrFormatted Loc(string text) {
            string translated = ModTranslation.Get(text);
            if (s_locCache.TryGetValue(translated, out var cached)) return cached;
            var result = Mafi.Localization.LocalizationManager.CreateAlreadyLocalizedStr("BS_" + (s_locCounter++).ToString(), translated).AsFormatted;
            s_locCache[translated] = result;
            return result;
        }

        /// <summary>
        /// Picks a colour band by inclusive upper bound: 50 falls in the first band, 120 in the
        /// third (101–150), and anything above 250, including very large values, in the last.
        /// </summary>
        private static Mafi.ColorRgba GetPctColor(int pct) {
            if (pct <= 50) return new Mafi.ColorRgba(100, 180, 255);   // very low
            if (pct <= 100) return new Mafi.ColorRgba(140, 210, 230);  // below base
            if (pct <= 150) return new Mafi.ColorRgba(200, 220, 120);  // normal
            if (pct <= 200) return new Mafi.ColorRgba(255, 200, 80);   // high
            if (pct <= 250) return new Mafi.ColorRgba(255, 140, 50);   // very high
            return new Mafi.ColorRgba(255, 70, 50);                    // extreme
        }
        /// <summary>
        /// Evaluated once at type initialisation, so a wide-language setting read then fixes the
        /// width at 330px instead of 230px for the session.
        /// </summary>
        private static readonly Px CONFIG_LABEL_WIDTH = new Px(ModTranslation.IsWideLanguage ? 330 : 230);

        /// <summary>
        /// Builds a slider from the getter's current value and records two things: the slider
        /// paired with its getter in _cfgSliders, and a reset action that calls onChange with the
        /// default before moving the slider to it.
        /// </summary>
        private Slider AddCfg(string label, int min, int max, int def, Func<int> current, Action<int> onChange) {
            var slider = MakeConfigSlider(label, min, max, current(), onChange);
            _cfgSliders.Add((slider, current));
            _cfgResetActions.Add(() => { onChange(def); slider.Value(def); });
            return slider;
        }

        /// <summary>
        /// The slider's own range is set to min..max, but the starting value is clamped first, so
        /// an out-of-range stored value shows as the nearest bound without calling onChange.
        /// </summary>
        private static Slider MakeConfigSlider(string label, int min, int max, int initialValue, Action<int> onChange) {
            int last = Mathf.Clamp(initialValue, min, max);
            Slider s = new Slider()
                .Range(min, max)
                .Label(Loc(label))
                .LabelWidth(CONFIG_LABEL_WIDTH)
                .ValueFormatter(Option<Func<Percent, Mafi.Localization.LocStrFormatted>>.Create(v => Loc(Mathf.RoundToInt(min + v.ToFloat() * (max - min)).ToString())));
            s.Value(last);
            s.RootElement.style.width = new StyleLength(new Length(100.0f, LengthUnit.Percent));
            // Changes are rounded and clamped to whole numbers, and onChange fires only when that
            // integer differs from the last one reported. With last = 10, a drag to 10.4 only
            // snaps the handle back to 10, while 10.6 becomes 11 and calls onChange(11).
            s.OnValueChanged((oldVal, newVal) => {
                int v = Mathf.Clamp(Mathf.RoundToInt(newVal), min, max);
                if (v == last) {
                    // The 0.001 tolerance means that if the snap to an exact integer raises the
                    // event again, that second call finds v equal to last and nothing left to
                    // snap, and returns.
                    if (Mathf.Abs(newVal - v) > 0.001f) s.Value(v);
                    return;
                }
                last = v;
                s.Value(v);
                onChange(v);
            });
            return s;
        }

        // --- Config management ---
        private static string BackupSettingsToFile() {
            // Copies config.json to settings-backup.json in the mod directory, overwriting any
            // earlier backup, and returns a status message for the UI instead of throwing.
            try {
                string src = Path.Combine(BoostPPMod.ModDir, "config.json");
                string dst = Path.Combine(BoostPPMod.ModDir, "settings-backup.json");
                // A missing config.json returns a message without creating any file.
                if (!File.Exists(src)) return "No config.json found.";
                File.Copy(src, dst, overwrite: true);
                return ModTranslation.GetFmt("Backed up to {0}", "settings-backup.json");
            } catch (Exception ex) {
                Debug.LogException(ex);
                return "Backup failed — see Player.log.";
            }
        }

        /// <summary>
        /// Copies the backup over config.json and then loads the restored defaults into the running
        /// config; the returned text is the message shown to the user.
        /// </summary>
        private static string RestoreSettingsFromFile() {
            try {
                string src = Path.Combine(BoostPPMod.ModDir, "settings-backup.json");
                string dst = Path.Combine(BoostPPMod.ModDir, "config.json");
                if (!File.Exists(src)) return "No backup found. Click Backup Settings first.";
                // The file copy is complete before the inner parsing step, so a failure there
                // still leaves the restored file on disk and returns the success message.
                File.Copy(src, dst, overwrite: true);
                // Update in-memory config from restored file
                try {
                    var config = BoostPPMod.StaticConfig;
                    if (config != null) {
                        string json = File.ReadAllText(dst);
                        // Each match captures a key made of letters, digits or underscores whose
                        // object, up to its first closing brace, contains an integer "default".
                        // For "Speed": {"default": 150} group 1 is Speed and group 2 is 150.
                        var rx = new Regex("\"([A-Za-z0-9_]+)\"\\s*:\\s*\\{[^}]*?\"default\"\\s*:\\s*(-?\\d+)[^}]*\\}");
                        foreach (Match m in rx.Matches(json)) {
                            string k = m.Groups[1].Value;
                            if (int.TryParse(m.Groups[2].Value, out int v)) {
                                string err = "";
                                // The error text from TrySetValue is not read, so a key the config
                                // rejects is skipped and the loop continues.
                                config.TrySetValue(k, v, out err);
                            }
                        }
                    }
                } catch (Exception ex) { if (BoostPPMod.DebugMode) Debug.LogException(ex); }
                // The message tells the user to reload a save for the restored values to apply.
                return "Restored. Save game → Main menu → Load save to apply.";
            } catch (Exception ex) {
                Debug.LogException(ex);
                return "Restore failed — see Player.log.";
            }
        }

        /// <summary>
        /// Rewrites the "default" number of each named entry in config.json, then applies the same
        /// values to the in-memory config.
        /// </summary>
        private static void SaveConfigToFile(Dictionary<string, int> values) {
            string path = Path.Combine(BoostPPMod.ModDir, "config.json");
            // If config.json does not exist the method returns at once, so neither the file nor
            // the in-memory config is changed.
            if (!File.Exists(path)) return;
            string json = File.ReadAllText(path);
            // Each key is regex-escaped and matched up to the first closing brace of its object,
            // and only the "default" number inside that match is replaced. With {"Speed":
            // {"default": 100, "min": 0}} and Speed = 150 the text becomes "default": 150. A key
            // that is absent from the file leaves the text unchanged.
            foreach (var kv in values) {
                // Match the whole config entry (from key to next key or end of that entry's object)
                json = Regex.Replace(json,
                    "\"" + Regex.Escape(kv.Key) + "\"\\s*:\\s*\\{[^}]+\\}",
                    m => Regex.Replace(m.Value, "\"default\"\\s*:\\s*-?\\d+", "\"default\": " + kv.Value.ToString()));
            }
            // A failed write is logged only in debug mode and does not stop the in-memory update
            // below.
            try { File.WriteAllText(path, json); } catch (Exception ex) { if (BoostPPMod.DebugMode) Debug.LogException(ex); }
            // Update in-memory config so changes take effect immediately (without waiting for next save-load)
            try {
                // The in-memory config is updated only when StaticConfig is non-null; errors from
                // TrySetValue are ignored key by key.
                var config = BoostPPMod.StaticConfig;
                if (config != null) {
                    foreach (var kv in values) {
                        string err = "";
                        config.TrySetValue(kv.Key, kv.Value, out err);
                    }
                }
            } catch (Exception ex) { if (BoostPPMod.DebugMode) Debug.LogException(ex); }
        }
    }
}
