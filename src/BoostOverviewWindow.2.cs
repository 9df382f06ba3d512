/*
 * Builds the whole Boost Manager window in its constructor. The window holds a tab bar, a header
 * row shared by two tabs, scroll areas for the Mass Select list, the Settings form and the
 * two-pane Groups layout, and below them the Mass Select button row, a stats label and a Close
 * button. The Settings form seeds one local int per config value from BoostPPMod and gives each
 * local's setter to AddCfg. The Save Settings lambda reads those same captured locals when
 * clicked, so the file receives whatever the sliders last wrote. Tab numbers 2, 3 and 4 stand for
 * Groups, Mass Select and Settings, and the constructor ends on SwitchTab(2).
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;

namespace BoostPP {
    /// <summary>
    /// Boost Manager with three tabs:
    ///   Groups      — group buildings, belts and pipes and boost the whole block at once.
    ///   Mass Select — batch-select buildings and reset their boost rates, with a sort
    ///                 button and select / deselect / reset buttons.
    ///   Settings    — edit config values (max boost %, worker / energy / maintenance /
    ///                 computing / focus output scaling, ore sorter capacity and sorting
    ///                 speed bonus, belt/pipe energy), with Save Settings, Reset all to
    ///                 Default, and Backup / Restore Settings buttons.
    /// </summary>
    public partial class BoostOverviewWindow : Window {
        // ---------- tab state ----------
        private int                                                           _activeTab        = 2;
        /// <summary>
        /// Each entry pairs a slider with a function returning an int. The constructor below never
        /// adds to or reads this list directly.
        /// </summary>
        private readonly List<(Slider slider, Func<int> defaultFn)>           _cfgSliders       = [];
        /// <summary>
        /// The Reset all to Default button runs these actions one after another, in list order. The
        /// constructor never adds to this list directly, and an empty list makes that button do
        /// nothing.
        /// </summary>
        private readonly List<Action>                                         _cfgResetActions  = [];
        // ---------- Groups tab state ----------
        private bool                                                          _membersExpanded  = true;
        /// <summary>
        /// The value is kept as text, not as a number, and starts at "150". Nothing in this
        /// constructor reads or parses it.
        /// </summary>
        private string                                                        _groupApplyValue  = "150";
        /// <summary>
        /// Because this is a HashSet, adding the same key twice still leaves one entry, and
        /// removing an absent key does nothing.
        /// </summary>
        private readonly HashSet<string>                                      _selectedKeys     = [];
        /// <summary>
        /// Each tuple keeps a text field, its percent label, an entry index and the isCap flag
        /// together, so code holding a tuple does not have to look the field or label up again.
        /// </summary>
        private readonly List<(int entryIdx, TextField field, Label pctLabel, bool isCap)>
                                                                              _pendingFields    = [];
        /// <summary>
        /// This holds indices as a set, so marking the same index twice counts only once.
        /// </summary>
        private readonly HashSet<int>                                         _dirtyFields      = [];
        /// <summary>
        /// Each row is stored with its string key and an entry index. Being a list, it keeps
        /// insertion order and allows duplicate keys.
        /// </summary>
        private readonly List<(string key, Row row, int entryIdx)>            _settingsRows        = [];
        /// <summary>
        /// The cache is keyed by string, so storing under an existing key through the indexer
        /// replaces the old tuple instead of adding a second one.
        /// </summary>
        private readonly Dictionary<string, (int pct, Row row, Label pctLbl)>  _cachedSettings  = [];

        // ---------------- ctor ----------------
        public BoostOverviewWindow(BoostHudManager hudManager, EntitiesManager entitiesManager)
            : base(Loc("Boost Manager")) {
            // The constructor keeps the HUD manager for the Close button at the end, whose handler
            // calls ToggleWindow on it.
            _hudManager      = hudManager;
            // The entities manager is only stored here. This constructor does not use it further.
            _entitiesManager = entitiesManager;

            // This is registered first, so the colour picker popup gets closed whenever the window
            // starts closing, whatever path triggered the close.
            OnCloseStart    += (_) => CloseColorPickerPopup();

            // The window has a fixed size of 1000 by 770 px. The column widths and scroll caps
            // below use the same pixel units.
            WindowSize(new Px(1000f), new Px(770f));

            // rootPanel stacks its children in the order they are added: tab bar, shared header,
            // Groups body, Mass Select scroll, Settings scroll, button row and stats label.
            var rootPanel = new Panel();
            // A 4 px gap separates each of those stacked parts.
            rootPanel.BodyGap(new Px(4f));

            // ---------- Tab bar ----------
            var tabBar = new Row(new Px(4f));
            // Each tab button captures a fixed tab number: 2 for Groups, 3 for Mass Select and 4
            // for Settings. These are the values SwitchTab receives, and _activeTab also starts at
            // 2.
            _tabGroups = new ButtonText(Button.General, Loc("Groups"),
                new Action(() => SwitchTab(2))).Width(new Px(170f))
                .Tooltip(Loc("Group buildings, belts & pipes and boost the whole block at once."));
            _tabSettings = new ButtonText(Button.General, Loc("Mass Select"),
                new Action(() => SwitchTab(3))).Width(new Px(170f))
                .Tooltip(Loc("Select and reset boost rates for multiple buildings at once."));
            _tabConfig = new ButtonText(Button.General, Loc("Settings"),
                new Action(() => SwitchTab(4))).Width(new Px(170f))
                .Tooltip(Loc("Edit config settings. Full routine: Save Settings → Save game → Main menu → Load save."));
            // The buttons appear left to right in the order added here, which differs from the
            // numeric order only in name, not in value: Groups, Mass Select, Settings.
            tabBar.Add(_tabGroups);
            tabBar.Add(_tabSettings);
            tabBar.Add(_tabConfig);
            rootPanel.Add(tabBar);

            // ---------- Shared header row (Mass Select + Groups tabs) ----------
            _settingsHeaderRow = new Row();
            // HEADER_BG is also used for the Groups list header and the detail title, so all
            // header strips share one colour.
            _settingsHeaderRow.RootElement.style.backgroundColor = new StyleColor(HEADER_BG);
            // A 26 px height keeps the strip thin. AlignItemsCenter on the next line centres the
            // 14 pt labels vertically within it.
            _settingsHeaderRow.Height(new Px(26f));
            _settingsHeaderRow.AlignItemsCenter();
            // Setting the width to 100% makes the background span the full row even though the six
            // fixed label widths add up to only 713 px (220+200+100+65+64+64).
            _settingsHeaderRow.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));

            // The leading spaces in "  Name" and "  Comment" indent the text from the row edge,
            // since these labels get no padding of their own.
            var nameHeader = new Label(Loc("  Name"));
            nameHeader.Width(new Px(220f));
            nameHeader.FontSize(14);
            nameHeader.Color(COLOR_NAME);
            nameHeader.Tooltip(Loc("Building name. Click rows to select for batch reset."));

            var commentHeader = new Label(Loc("  Comment"));
            commentHeader.Width(new Px(200f));
            commentHeader.FontSize(14);
            commentHeader.Color(COLOR_NAME);
            commentHeader.Tooltip(Loc("Your saved notes for this building."));

            var typeHeader = new Label(Loc("Type"));
            typeHeader.Width(new Px(100f));
            typeHeader.FontSize(14);
            typeHeader.Color(COLOR_NAME);
            typeHeader.Tooltip(Loc("Whether it is a Building or Belt/Pipe."));

            var speedHeader = new Label(Loc("Speed"));
            speedHeader.Width(new Px(65f));
            speedHeader.FontSize(14);
            speedHeader.Color(COLOR_NAME);
            speedHeader.Tooltip(Loc("Current boost speed percentage."));

            var cameraHeader = new Label(Loc("Camera"));
            cameraHeader.Width(new Px(64f));
            cameraHeader.FontSize(14);
            cameraHeader.Color(COLOR_NAME);
            cameraHeader.Tooltip(Loc("Jump camera to this building."));
            // Only the Camera and Rename headers set centred text. The other four keep the label's
            // default alignment.
            cameraHeader.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);

            var renameHeader = new Label(Loc("Rename"));
            renameHeader.Width(new Px(64f));
            renameHeader.FontSize(14);
            renameHeader.Color(COLOR_NAME);
            renameHeader.Tooltip(Loc("Rename this entry for display in the manager."));
            // This uses the same centring as the Camera header, so both narrow 64 px headers line
            // up the same way.
            renameHeader.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);

            // The headers are added left to right in the column order Name, Comment, Type, Speed,
            // Camera, Rename.
            _settingsHeaderRow.Add(nameHeader);
            _settingsHeaderRow.Add(commentHeader);
            _settingsHeaderRow.Add(typeHeader);
            _settingsHeaderRow.Add(speedHeader);
            _settingsHeaderRow.Add(cameraHeader);
            _settingsHeaderRow.Add(renameHeader);
            // The header belongs to rootPanel rather than to either tab's scroll column, so it
            // stays fixed above the rows instead of scrolling away with them.
            rootPanel.Add(_settingsHeaderRow);

            // ---------- Settings: data rows ----------
            _settingsContainer = new Column(new Px(1f));
            // The Mass Select rows sit in a scroll column capped at 530 px. When there are more
            // rows than fit, the area scrolls instead of growing the window.
            _scrollSettings = new ScrollColumn();
            _scrollSettings.MaxHeight(new Px(530f));
            // _settingsContainer is the child of this scroll column, so rows added to the
            // container scroll together.
            _scrollSettings.Add(_settingsContainer);

            // ---------- Config container ----------
            _configContainer = new Column(new Px(1f));
            _scrollConfig = new ScrollColumn();
            _scrollConfig.Add(_configContainer);
            // The Settings form has its own scroll column with a separate cap of 820 px,
            // independent of the Mass Select cap.
            _scrollConfig.MaxHeight(new Px(820f));

            // --- Warning banner ---
            var warnLabel = new Label(Loc("1. CLICK SAVE SETTINGS BELOW\n2. SAVE GAME → MAIN MENU → LOAD SAVE"));
            // The banner is styled by hand: 13 pt bold red text on a dark red background.
            warnLabel.FontSize(13);
            warnLabel.Color(new ColorRgba(255, 70, 70, 255));
            warnLabel.RootElement.style.unityFontStyleAndWeight = FontStyle.Bold;
            warnLabel.RootElement.style.unityTextAlign    = TextAnchor.MiddleCenter;
            warnLabel.RootElement.style.backgroundColor  = new StyleColor(new Color(0.22f, 0f, 0f, 0.90f));
            // These chained assignments give all four borders the same colour in one statement,
            // because each assignment returns the assigned value.
            warnLabel.RootElement.style.borderTopColor   =
            warnLabel.RootElement.style.borderBottomColor =
            warnLabel.RootElement.style.borderLeftColor  =
            warnLabel.RootElement.style.borderRightColor = new StyleColor(new Color(0.8f, 0f, 0f, 1f));
            // The same chaining sets all four border widths to 1 px.
            warnLabel.RootElement.style.borderTopWidth   =
            warnLabel.RootElement.style.borderBottomWidth =
            warnLabel.RootElement.style.borderLeftWidth  =
            warnLabel.RootElement.style.borderRightWidth = 1f;
            // Vertical padding plus a 10 px bottom margin separate the banner from the MACHINES
            // heading below it.
            warnLabel.RootElement.style.paddingTop    = 7f;
            warnLabel.RootElement.style.paddingBottom = 7f;
            warnLabel.RootElement.style.marginBottom  = 10f;
            // The banner is added first, so the restart reminder sits at the top of the form,
            // above every slider.
            _configContainer.Add(warnLabel);

            // ---------- MACHINES SECTION ----------
            var machLabel = new Label(Loc("MACHINES"));
            // The section headings (MACHINES, SPECIAL BUILDINGS, BELTS & PIPES) share this gold
            // colour and bottom rule. Subsection titles use a blue-grey colour without a rule.
            machLabel.FontSize(14);
            machLabel.Color(new ColorRgba(232, 213, 160, 255));
            machLabel.RootElement.style.unityFontStyleAndWeight = FontStyle.Bold;
            machLabel.RootElement.style.borderBottomColor = new StyleColor(new Color(0.4f, 0.4f, 0.4f, 1f));
            machLabel.RootElement.style.borderBottomWidth = 1f;
            machLabel.RootElement.style.paddingBottom     = 4f;
            machLabel.RootElement.style.marginBottom      = 6f;
            _configContainer.Add(machLabel);

            // Each local starts from the live BoostPPMod value and is captured by reference by
            // both its AddCfg setter and the Save lambda. For example, if MaxBoostPercent is 200
            // and the slider writes 300, Save sends 300 under "maxBoostPercent". If the slider is
            // never touched, 200 is sent back unchanged.
            int cfgMaxBoost  = BoostPPMod.MaxBoostPercent;
            int cfgWorker    = BoostPPMod.WorkerScaling;
            int cfgEnergy    = BoostPPMod.EnergyScaling;
            int cfgMaint     = BoostPPMod.MaintenanceScaling;
            int cfgComp      = BoostPPMod.ComputingScaling;

            // Every AddCfg call gets a label, three ints, a getter lambda and a setter lambda. The
            // getter reads the BoostPPMod property each time it runs, not the local copy, so it
            // sees the value that was loaded, not the unsaved edit.
            _configContainer.Add(AddCfg("Max Boost %", 100, 1000, 260, () => BoostPPMod.MaxBoostPercent,      v => cfgMaxBoost = v));
            _configContainer.Add(AddCfg("Worker Cost Scaling %", 0, 400, 285, () => BoostPPMod.WorkerScaling, v => cfgWorker   = v));
            _configContainer.Add(AddCfg("Energy Cost Scaling %", 0, 400, 330, () => BoostPPMod.EnergyScaling, v => cfgEnergy   = v));
            _configContainer.Add(AddCfg("Maintenance Cost Scaling %", 0, 400, 300, () => BoostPPMod.MaintenanceScaling, v => cfgMaint    = v));
            _configContainer.Add(AddCfg("Computing Cost Scaling %", 0, 400, 185, () => BoostPPMod.ComputingScaling, v => cfgComp    = v));

            // ---------- SPECIAL BUILDINGS ----------
            var specLabel = new Label(Loc("SPECIAL BUILDINGS"));
            specLabel.FontSize(14);
            specLabel.Color(new ColorRgba(232, 213, 160, 255));
            specLabel.RootElement.style.unityFontStyleAndWeight = FontStyle.Bold;
            specLabel.RootElement.style.borderBottomColor = new StyleColor(new Color(0.4f, 0.4f, 0.4f, 1f));
            specLabel.RootElement.style.borderBottomWidth = 1f;
            specLabel.RootElement.style.paddingBottom     = 4f;
            // Only the section headings after the first get a 10 px top margin. MACHINES directly
            // follows the banner, whose own bottom margin already spaces it.
            specLabel.RootElement.style.marginTop         = 10f;
            specLabel.RootElement.style.marginBottom      = 6f;
            _configContainer.Add(specLabel);

            // Offices
            var officeLabel = new Label(Loc("Offices"));
            officeLabel.FontSize(14);
            officeLabel.Color(new ColorRgba(144, 174, 192, 255));
            officeLabel.RootElement.style.unityFontStyleAndWeight = FontStyle.Bold;
            officeLabel.RootElement.style.marginBottom = 4f;
            _configContainer.Add(officeLabel);

            // The office values get their own locals, so office edits are saved under the office
            // keys without touching the machine values above.
            int cfgOffMaxBoost = BoostPPMod.OfficeMaxBoostPercent;
            int cfgOffWorker   = BoostPPMod.OfficeWorkerScaling;
            int cfgOffEnergy   = BoostPPMod.OfficeEnergyScaling;
            int cfgOffMaint    = BoostPPMod.OfficeMaintenanceScaling;
            int cfgOffComp     = BoostPPMod.OfficeComputingScaling;
            int cfgOffFocus    = BoostPPMod.OfficeFocusScaling;

            _configContainer.Add(AddCfg("Max Boost %", 100, 1000, 260, () => BoostPPMod.OfficeMaxBoostPercent,      v => cfgOffMaxBoost = v));
            _configContainer.Add(AddCfg("Worker Cost Scaling %", 0, 400, 220, () => BoostPPMod.OfficeWorkerScaling, v => cfgOffWorker   = v));
            _configContainer.Add(AddCfg("Energy Cost Scaling %", 0, 400, 260, () => BoostPPMod.OfficeEnergyScaling, v => cfgOffEnergy   = v));
            _configContainer.Add(AddCfg("Maintenance Cost Scaling %", 0, 400, 200, () => BoostPPMod.OfficeMaintenanceScaling, v => cfgOffMaint    = v));
            _configContainer.Add(AddCfg("Computing Cost Scaling %", 0, 400, 80, () => BoostPPMod.OfficeComputingScaling, v => cfgOffComp     = v));
            // The office block has six rows, one more than MACHINES. The extra row is Focus Output
            // Scaling, saved as "officeFocusScaling".
            _configContainer.Add(AddCfg("Focus Output Scaling %", 0, 400, 120, () => BoostPPMod.OfficeFocusScaling, v => cfgOffFocus    = v));

            // Ore Sorters
            var oreLabel = new Label(Loc("Ore Sorters"));
            oreLabel.FontSize(14);
            oreLabel.Color(new ColorRgba(144, 174, 192, 255));
            oreLabel.RootElement.style.unityFontStyleAndWeight = FontStyle.Bold;
            oreLabel.RootElement.style.marginTop      = 8f;
            oreLabel.RootElement.style.marginBottom    = 4f;
            _configContainer.Add(oreLabel);

            // The ore sorter block has seven locals: the usual four, plus two capacity multipliers
            // and one sorting speed bonus.
            int cfgOreMaxBoost       = BoostPPMod.OreSorterMaxBoostPercent;
            int cfgOreWorker         = BoostPPMod.OreSorterWorkerScaling;
            int cfgOreEnergy         = BoostPPMod.OreSorterEnergyScaling;
            int cfgOreMaint          = BoostPPMod.OreSorterMaintenanceScaling;
            int cfgOreCapMultT1      = BoostPPMod.OreSorterCapacityMultiplierT1;
            int cfgOreCapMultT2      = BoostPPMod.OreSorterCapacityMultiplierT2;
            int cfgOreSortingSpeed   = BoostPPMod.OreSorterSortingSpeedBonus;

            _configContainer.Add(AddCfg("Max Boost %", 100, 1000, 260, () => BoostPPMod.OreSorterMaxBoostPercent,      v => cfgOreMaxBoost = v));
            _configContainer.Add(AddCfg("Worker Cost Scaling %", 0, 400, 285, () => BoostPPMod.OreSorterWorkerScaling, v => cfgOreWorker   = v));
            _configContainer.Add(AddCfg("Energy Cost Scaling %", 0, 400, 330, () => BoostPPMod.OreSorterEnergyScaling, v => cfgOreEnergy = v));
            _configContainer.Add(AddCfg("Maintenance Cost Scaling %", 0, 400, 300, () => BoostPPMod.OreSorterMaintenanceScaling, v => cfgOreMaint    = v));
            _configContainer.Add(AddCfg("Capacity Multiplier T1 (small) %", 100, 500, 100, () => BoostPPMod.OreSorterCapacityMultiplierT1, v => cfgOreCapMultT1 = v));
            _configContainer.Add(AddCfg("Capacity Multiplier T2 (large) %", 100, 500, 100, () => BoostPPMod.OreSorterCapacityMultiplierT2, v => cfgOreCapMultT2 = v));
            // A single slider sets the sorting speed bonus for both sorter sizes, because it
            // writes one local saved under one key.
            _configContainer.Add(AddCfg("T1 Small and T2 Large sorting speed bonus %", 50, 150, 50, () => BoostPPMod.OreSorterSortingSpeedBonus, v => cfgOreSortingSpeed = v));

            // ---------- Waste Sorting ----------
            var wasteTitle = new Label(Loc("Waste Sorting"));
            wasteTitle.FontSize(14);
            wasteTitle.Color(new ColorRgba(144, 174, 192, 255));
            wasteTitle.RootElement.style.unityFontStyleAndWeight = FontStyle.Bold;
            wasteTitle.RootElement.style.marginTop      = 8f;
            wasteTitle.RootElement.style.marginBottom    = 4f;
            _configContainer.Add(wasteTitle);

            // The waste sorting block has four locals, matching the four rows below. Computing and
            // focus scaling are absent here.
            int cfgWasteMaxBoost      = BoostPPMod.WasteMaxBoostPercent;
            int cfgWasteWorker        = BoostPPMod.WasteWorkerScaling;
            int cfgWasteEnergy       = BoostPPMod.WasteEnergyScaling;
            int cfgWasteMaint        = BoostPPMod.WasteMaintenanceScaling;

            _configContainer.Add(AddCfg("Max Boost %", 100, 1000, 260, () => BoostPPMod.WasteMaxBoostPercent,      v => cfgWasteMaxBoost    = v));
            _configContainer.Add(AddCfg("Worker Cost Scaling %", 0, 400, 285, () => BoostPPMod.WasteWorkerScaling, v => cfgWasteWorker   = v));
            _configContainer.Add(AddCfg("Energy Cost Scaling %", 0, 400, 330, () => BoostPPMod.WasteEnergyScaling, v => cfgWasteEnergy  = v));
            _configContainer.Add(AddCfg("Maintenance Cost Scaling %", 0, 400, 300, () => BoostPPMod.WasteMaintenanceScaling, v => cfgWasteMaint    = v));

            // ---------- BELTS & PIPES ----------
            var beltLabel = new Label(Loc("BELTS & PIPES"));
            beltLabel.FontSize(14);
            beltLabel.Color(new ColorRgba(232, 213, 160, 255));
            beltLabel.RootElement.style.unityFontStyleAndWeight = FontStyle.Bold;
            beltLabel.RootElement.style.borderBottomColor = new StyleColor(new Color(0.4f, 0.4f, 0.4f, 1f));
            beltLabel.RootElement.style.borderBottomWidth = 1f;
            beltLabel.RootElement.style.paddingBottom     = 4f;
            beltLabel.RootElement.style.marginTop         = 10f;
            beltLabel.RootElement.style.marginBottom      = 6f;
            _configContainer.Add(beltLabel);

            // Belts and pipes have only one setting, saved as "transportEnergyScaling".
            int cfgTransportEnergy = BoostPPMod.TransportEnergyScaling;

            _configContainer.Add(AddCfg("Energy Cost Scaling %", 0, 400, 385, () => BoostPPMod.TransportEnergyScaling,   v => cfgTransportEnergy   = v));

            // ---------- SAVE & RESET BUTTON ROW ----------
            var saveRow = new Row();
            // Centred justification keeps the Save and Reset buttons together in the middle of the
            // form.
            saveRow.RootElement.style.justifyContent = Justify.Center;
            saveRow.RootElement.style.marginTop      = 14f;

            // The dictionary is built inside the lambda, so each click makes a fresh copy from the
            // locals' current values. Its 23 keys match the 23 AddCfg rows one to one, so every
            // slider's value reaches exactly one key.
            var save = new ButtonText(Button.General, Loc("SAVE SETTINGS"), new Action(() =>
                SaveConfigToFile(new Dictionary<string, int> {
                    ["maxBoostPercent"]         = cfgMaxBoost,
                    ["workerScaling"]           = cfgWorker,
                    ["energyScaling"]           = cfgEnergy,
                    ["maintenanceScaling"]      = cfgMaint,
                    ["computingScaling"]        = cfgComp,
                    ["transportEnergyScaling"]  = cfgTransportEnergy,
                    ["officeMaxBoostPercent"]   = cfgOffMaxBoost,
                    ["officeWorkerScaling"]     = cfgOffWorker,
                    ["officeEnergyScaling"]     = cfgOffEnergy,
                    ["officeMaintenanceScaling"]= cfgOffMaint,
                    ["officeComputingScaling"]  = cfgOffComp,
                    ["officeFocusScaling"]      = cfgOffFocus,
                    ["oreSorterMaxBoostPercent"]= cfgOreMaxBoost,
                    ["oreSorterWorkerScaling"]  = cfgOreWorker,
                    ["oreSorterEnergyScaling"]  = cfgOreEnergy,
                    ["oreSorterMaintenanceScaling"] = cfgOreMaint,
                    ["oreSorterCapacityMultiplierT1"]   = cfgOreCapMultT1,
                    ["oreSorterCapacityMultiplierT2"]   = cfgOreCapMultT2,
                    ["oreSorterSortingSpeedBonus"] = cfgOreSortingSpeed,
                    ["wasteMaxBoostPercent"]    = cfgWasteMaxBoost,
                    ["wasteWorkerScaling"]      = cfgWasteWorker,
                    ["wasteEnergyScaling"]      = cfgWasteEnergy,
                    ["wasteMaintenanceScaling"] = cfgWasteMaint,
                })
            )).Width(new Px(180f));

            // This lambda calls nothing but the reset actions. The saved file changes only on a
            // later Save Settings click.
            var defBtn = new ButtonText(Button.General, Loc("Reset all to Default"), new Action(() => {
                foreach (var fn in _cfgResetActions) fn();
            })).Width(new Px(180f));
            defBtn.RootElement.style.marginLeft = 10f;
            defBtn.Tooltip(Loc("Resets every setting above to its default value. Remember to click Save Settings afterwards to keep the changes."));

            saveRow.Add(save);
            saveRow.Add(defBtn);
            _configContainer.Add(saveRow);

            // ---------- BACKUP / RESTORE ROW ----------
            var presetRow = new Row();
            presetRow.RootElement.style.justifyContent = Justify.Center;
            presetRow.RootElement.style.marginTop      = 8f;

            // The status label starts empty and is shared by both buttons below. Each click
            // replaces its text with the string returned by backup or restore, so only the latest
            // outcome shows.
            var presetStatus = new Label(LocStrFormatted.Empty);
            presetStatus.Color(new ColorRgba(180, 180, 180, 255));
            presetStatus.RootElement.style.unityFontStyleAndWeight = FontStyle.Italic;
            presetStatus.RootElement.style.marginTop = 4f;
            presetStatus.RootElement.style.unityTextAlign = TextAnchor.MiddleCenter;

            var backupBtn = new ButtonText(Button.General, Loc("Backup Settings"), new Action(() => {
                // The returned status string is wrapped with Loc before display, just like the
                // other label text in this window.
                var status = BackupSettingsToFile();
                presetStatus.Value(Loc(status));
            })).Width(new Px(180f));
            backupBtn.Tooltip(Loc("Save a copy of every Settings tab value to a backup file. The backup persists across games — use Restore Settings to reapply it later (for example in a new save)."));
            presetRow.Add(backupBtn);

            var restoreBtn = new ButtonText(Button.General, Loc("Restore Settings"), new Action(() => {
                // RestoreSettingsFromFile is a separate method and has no access to the cfg locals
                // above. Those locals change only through their slider setters, so Save Settings
                // sends whatever the setters last wrote.
                var status = RestoreSettingsFromFile();
                presetStatus.Value(Loc(status));
            })).Width(new Px(180f));
            restoreBtn.RootElement.style.marginLeft = 10f;
            restoreBtn.Tooltip(Loc("Replace current settings with the last backup. Use Save game → Main menu → Load save afterwards for the restored values to take effect."));
            presetRow.Add(restoreBtn);

            // The status label is added after the button row, so the message appears beneath both
            // buttons.
            _configContainer.Add(presetRow);
            _configContainer.Add(presetStatus);

            // ---------- GROUPS PANEL ----------
            _groupsRoot = new Column(new Px(4f));
            // At 100% width with flexGrow 1, the Groups body fills the window's width and any
            // spare height in rootPanel.
            _groupsRoot.RootElement.style.width    = new StyleLength(new Length(100f, LengthUnit.Percent));
            _groupsRoot.RootElement.style.flexGrow  = 1f;

            // The two panes sit side by side with a 10 px gap. AlignItemsStart stops the shorter
            // pane from stretching to the taller one's height.
            var overviewRow = new Row(new Px(10f));
            overviewRow.AlignItemsStart();
            overviewRow.RootElement.style.width   = new StyleLength(new Length(100f, LengthUnit.Percent));
            overviewRow.RootElement.style.flexGrow = 1f;

            // ---- LEFT: group management panel (fixed width, never squeezed) ----
            var leftPane = new Column(new Px(4f));
            // A fixed 280 px width with flexShrink 0 means that when space runs short, the right
            // pane does all the shrinking.
            leftPane.RootElement.style.width      = new StyleLength(280f);
            leftPane.RootElement.style.flexShrink = 0f;

            var GroupHeaderRow = new Row();
            GroupHeaderRow.AlignItemsCenter();
            GroupHeaderRow.RootElement.style.backgroundColor = new StyleColor(HEADER_BG);
            // The 40 px height leaves room for the 32 px New Group button set further down.
            GroupHeaderRow.Height(new Px(40f));

            // The label is kept in a field rather than a local, so code outside the constructor
            // can reach it after construction.
            _groupCountLabel = new Label(Loc("Groups"));
            _groupCountLabel.Color(COLOR_NAME);
            _groupCountLabel.FontSize(14);
            _groupCountLabel.Width(new Px(150f));
            _groupCountLabel.RootElement.style.marginLeft = 8f;

            // RefreshGroups runs right after CreateGroup, so the list is rebuilt from the store's
            // new state within the same click.
            var newGroupBtn = new ButtonText(Button.General, Loc("+ New Group"), new Action(() => {
                BoostGroupStore.CreateGroup();
                RefreshGroups();
            })).Width(new Px(120f));
            newGroupBtn.RootElement.style.height = 32f;
            newGroupBtn.Tooltip(Loc("Create a new empty group."));

            GroupHeaderRow.Add(_groupCountLabel);
            GroupHeaderRow.Add(newGroupBtn);

            _groupListContainer = new Column(new Px(2f));

            _scrollGroupList = new ScrollColumn();
            // The group list scrolls once it passes 800 px.
            _scrollGroupList.MaxHeight(new Px(800f));
            _scrollGroupList.Add(_groupListContainer);

            leftPane.Add(GroupHeaderRow);
            leftPane.Add(_scrollGroupList);

            // ---- RIGHT: group detail panel (title stacked above content) ----
            var rightPane = new Column(new Px(4f));
            // The right pane grows to take what is left after the 280 px left pane and the 10 px
            // gap, and shrinks when the window is narrower.
            rightPane.RootElement.style.flexGrow   = 1f;
            rightPane.RootElement.style.flexShrink = 1f;
            // A minWidth of 0 lets the pane shrink below its content's width, which flexbox
            // otherwise refuses. Without it, wide detail rows could push the pane past the row's
            // edge.
            rightPane.RootElement.style.minWidth   = 0f;

            var detailTitleLbl = new Label(Loc("  Group details"));
            detailTitleLbl.Color(COLOR_NAME);
            detailTitleLbl.FontSize(14);
            detailTitleLbl.RootElement.style.backgroundColor = new StyleColor(HEADER_BG);
            detailTitleLbl.RootElement.style.height          = 30f;
            detailTitleLbl.RootElement.style.unityTextAlign  = new StyleEnum<TextAnchor>(TextAnchor.MiddleLeft);
            rightPane.Add(detailTitleLbl);

            // Detail sections are separated by 14 px. Stretch alignment makes each child as wide
            // as the padded container.
            _groupDetailContainer = new Column(new Px(14f));
            _groupDetailContainer.RootElement.style.width      = new StyleLength(new Length(100f, LengthUnit.Percent));
            _groupDetailContainer.RootElement.style.alignItems = Align.Stretch;
            _groupDetailContainer.RootElement.style.paddingLeft   = 12f;
            _groupDetailContainer.RootElement.style.paddingRight  = 12f;
            _groupDetailContainer.RootElement.style.paddingTop    = 8f;
            _groupDetailContainer.RootElement.style.paddingBottom = 10f;

            var detailScroll = new ScrollColumn();
            // The scroll column is kept both in a field and in a local. The geometry callback
            // below captures the local.
            _groupDetailScroll = detailScroll;
            detailScroll.MaxHeight(new Px(800f));
            detailScroll.RootElement.style.flexGrow   = 1f;
            detailScroll.RootElement.style.width      = new StyleLength(new Length(100f, LengthUnit.Percent));
            detailScroll.RootElement.style.minWidth   = 0f;
            detailScroll.Add(_groupDetailContainer);
            // Whenever the panel size changes, sync the scroll content width.
            detailScroll.RootElement.RegisterCallback<GeometryChangedEvent>(_ => {
                // This runs on each geometry change of the scroll view, including its first
                // layout, so the content width follows the pane whenever the window or pane is
                // resized.
                SyncScrollContentWidth(detailScroll); });
            rightPane.Add(detailScroll);

            overviewRow.Add(leftPane);
            overviewRow.Add(rightPane);

            _groupsRoot.Add(overviewRow);

            // Track whether the mouse is over the Groups panel.
            _groupsRoot.RootElement.RegisterCallback<MouseEnterEvent>(evt => _mouseOverGroups = true);
            // Only these two callbacks write _mouseOverGroups in this constructor, so the last
            // enter or leave event received decides its value.
            _groupsRoot.RootElement.RegisterCallback<MouseLeaveEvent>(evt => _mouseOverGroups = false);

            // ---------- Tab contents ----------
            rootPanel.Add(_groupsRoot);
            // All three tab bodies are added at once, in this order. Nothing here hides any of
            // them before the final SwitchTab call.
            rootPanel.Add(_scrollSettings);
            rootPanel.Add(_scrollConfig);

            // ---------- Settings: bottom buttons ----------
            _settingsButtonRow = new Row(new Px(8f));
            _settingsButtonRow.RootElement.style.marginTop = 4f;

            _settingsSortBtn = new ButtonText(Button.General,
                Loc(s_memberSortNames[BoostGroupStore.SettingsSortMode]), () => {
                    // This advances the sort mode and wraps it with modulo. With four names, for
                    // example, mode 3 becomes (3+1)%4 = 0. The mode is read from and written to
                    // BoostGroupStore, not this window, and the initial label above uses the
                    // stored mode.
                    BoostGroupStore.SettingsSortMode =
                        (BoostGroupStore.SettingsSortMode + 1) % s_memberSortNames.Length;
                    ((Mafi.Unity.UiToolkit.Component.IComponentWithText)_settingsSortBtn)
                        .SetValue(Loc(s_memberSortNames[BoostGroupStore.SettingsSortMode]));
                    // The button text is updated first through the IComponentWithText cast, then
                    // RefreshSettings rebuilds the list in the new order.
                    RefreshSettings();
                });
            _settingsSortBtn.Width(new Px(200f));
            _settingsSortBtn.Tooltip(Loc("Click to change order: default, by speed, by name (A-Ö), or by type."));

            // The select, deselect and reset buttons wrap their methods in lambdas, so each method
            // is called at click time, not during construction.
            var settingsSelectAllBtn = new ButtonText(Button.General, Loc("Select All"), () => SelectAll());
            settingsSelectAllBtn.Width(new Px(120f));
            settingsSelectAllBtn.Tooltip(Loc("Select all buildings in the list."));

            var settingsDeselectAllBtn = new ButtonText(Button.General, Loc("Deselect All"), () => DeselectAll());
            settingsDeselectAllBtn.Width(new Px(165f));
            settingsDeselectAllBtn.Tooltip(Loc("Deselect all buildings in the list."));

            var settingsResetBtn = new ButtonText(Button.General, Loc("Reset Selected"), () => ResetSelected());
            settingsResetBtn.Width(new Px(175f));
            settingsResetBtn.Tooltip(Loc("Reset all selected buildings back to 100% speed."));

            _settingsButtonRow.Add(_settingsSortBtn);
            _settingsButtonRow.Add(settingsSelectAllBtn);
            _settingsButtonRow.Add(settingsDeselectAllBtn);
            _settingsButtonRow.Add(settingsResetBtn);

            // The Mass Select button row is added after all three tab bodies, so it sits below
            // whichever body is shown.
            rootPanel.Add(_settingsButtonRow);

            // The stats label starts with empty text and is kept in a field, so other code can
            // fill it in later.
            _statsLabel = new Label(Loc(""));
            _statsLabel.Color(COLOR_STATS);
            rootPanel.Add(_statsLabel);

            Body.Add(rootPanel);
            // The Close button is added to Body beside rootPanel, not inside it. Its handler calls
            // ToggleWindow on the HUD manager instead of closing the window directly.
            Body.Add(new ButtonText(Button.General, Loc("Close"), new Action(() => _hudManager.ToggleWindow())));

            // Calling SwitchTab(2) matches _activeTab's starting value, so the window opens on the
            // Groups tab.
            SwitchTab(2);
        }
    }
}
