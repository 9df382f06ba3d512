/*
 * Holds the state of a game UI window with settings, config and groups tabs: the HUD and entity
 * managers it reads from, its containers and labels, six per-kind filter flags, and focus, hover
 * and dirty flags. It declares no methods of its own.
 */
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;

namespace BoostPP {
    // ReSharper disable once InconsistentNaming
    public partial class BoostOverviewWindow : Window {
        readonly BoostHudManager _hudManager;
        readonly EntitiesManager _entitiesManager;

        // ── Top-level tabs ──
        readonly Column _settingsContainer;
        readonly ScrollColumn _scrollSettings;
        readonly Label _statsLabel;
        readonly ButtonText _tabSettings, _tabGroups;
        readonly Row _settingsHeaderRow, _settingsButtonRow;
        /// <summary>
        /// Unlike the readonly fields, this button may be assigned after construction, and it can
        /// hold null.
        /// </summary>
        ButtonText? _settingsSortBtn;

        // ── Focus tracking ──
        bool _commentFocused;
        bool _mouseOverGroups;
        readonly ButtonText _tabConfig;
        readonly ScrollColumn _scrollConfig;
        readonly Column _configContainer;

        // ── Groups tab (two-pane: list + detail) ──
        readonly Column _groupsRoot;
        readonly Column _groupListContainer;
        readonly ScrollColumn _scrollGroupList;
        readonly Column _groupDetailContainer;
        readonly ScrollColumn _groupDetailScroll;
        readonly Label _groupCountLabel;

        // Filters: buildings, belts, pipes, connectors, lifts, sorters
        bool _filterBuildings, _filterBelts, _filterPipes, _filterConnectors, _filterLifts, _filterSorters;
        /// <summary>
        /// Being static, this counter is one value shared by every window instance rather than one
        /// per window.
        /// </summary>
        static int s_locCounter;

        bool _groupsDirty;
        bool _showUngrouped;
        bool _speedFocused;
        /// <summary>
        /// Nullable, so it can be null, and it is not readonly, so it can be set or cleared after
        /// construction.
        /// </summary>
        VisualElement? _colorPickerPopup;
    }
}
