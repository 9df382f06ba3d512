/*
 * Adds a "Boost++" panel to several building inspectors through Harmony. The panel has a draggable
 * bar running from 100% to a per-type maximum, a percentage label that can be clicked to type a
 * value, a Default button and a per-entity comment box. TryApply finds each inspector type by
 * name, stores its reflection handles in s_targets, and patches its constructor to build the panel
 * and an Activate/OnActivated method to resync it. Widgets for each inspector instance live in
 * s_states. RefreshPanel reads the stored boost back from the entity, UpdateBarVisual redraws, and
 * ApplyBoost writes changes to one of three setters depending on the inspector kind.
 */
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiStatic;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using ProgressBar = Mafi.Unity.Ui.Library.ProgressBar;
using Button = Mafi.Unity.UiToolkit.Library.Button;
using TextField = UnityEngine.UIElements.TextField;

namespace BoostPP
{
    /// <summary>
    /// All state is static and shared by every patched inspector. Harmony postfixes receive only
    /// the inspector instance, so these dictionaries are the link between them and the UI
    /// callbacks.
    /// </summary>
    public static class BoostInspectorPatch
    {
        /// <summary>
        /// Keyed by the inspector type's simple Name, which is how CtorPostfix, RefreshPanel and
        /// RefreshAllForEntity find an entry. Filled by TryApply.
        /// </summary>
        private static readonly Dictionary<string, InspectorTarget> s_targets = new Dictionary<string, InspectorTarget>();

        /// <summary>
        /// Keyed by inspector instance reference and filled at the end of AddBoostPanel.
        /// RefreshPanel does nothing for an inspector that has no entry here.
        /// </summary>
        private static readonly Dictionary<object, InspectorState> s_states = new Dictionary<object, InspectorState>();

        private static readonly Color BAR_BG = new Color(0.08f, 0.10f, 0.12f, 0.95f);

        /// <summary>
        /// Keyed by the string ModTranslation.Get returns, so each distinct text creates only one
        /// localized string. UpdateBarVisual calls Loc on every redraw with texts such as "137%",
        /// and this cache keeps that from creating new strings each time.
        /// </summary>
        private static readonly Dictionary<string, Mafi.Localization.LocStrFormatted> s_locCache
            = new Dictionary<string, Mafi.Localization.LocStrFormatted>();

        /// <summary>
        /// Incremented on each cache miss, so keys run BPP_INS_0, BPP_INS_1, and so on, and never
        /// repeat within a session.
        /// </summary>
        private static int s_locCounter = 0;

        /// <summary>
        /// Label colours for the low, middle and high ends of the range; LerpZoneColor blends
        /// between them by position.
        /// </summary>
        private static readonly Color COLOR_GREEN  = new Color(0.20f, 0.75f, 0.35f, 1.0f);
        private static readonly Color COLOR_ORANGE = new Color(0.90f, 0.65f, 0.15f, 1.0f);
        private static readonly Color COLOR_RED    = new Color(0.85f, 0.25f, 0.20f, 1.0f);

        /// <summary>
        /// Top and bottom colours of the bar's vertical gradient fill for each zone, blended the
        /// same way as the label colours.
        /// </summary>
        private static readonly Color FILL_GREEN_TOP  = new Color(0.28f, 0.72f, 0.38f, 1.0f);
        private static readonly Color FILL_GREEN_BOT  = new Color(0.12f, 0.42f, 0.20f, 1.0f);
        private static readonly Color FILL_ORANGE_TOP = new Color(0.95f, 0.72f, 0.20f, 1.0f);
        private static readonly Color FILL_ORANGE_BOT = new Color(0.55f, 0.38f, 0.08f, 1.0f);
        private static readonly Color FILL_RED_TOP    = new Color(0.90f, 0.30f, 0.25f, 1.0f);
        private static readonly Color FILL_RED_BOT    = new Color(0.50f, 0.12f, 0.10f, 1.0f);

        /// <summary>
        /// Applied only to the handle's top border, giving it a coloured highlight that follows the
        /// zone.
        /// </summary>
        private static readonly Color HANDLE_GREEN  = new Color(0.30f, 0.75f, 0.40f, 1.0f);
        private static readonly Color HANDLE_ORANGE = new Color(0.90f, 0.65f, 0.15f, 1.0f);
        private static readonly Color HANDLE_RED    = new Color(0.85f, 0.25f, 0.20f, 1.0f);

        /// <summary>
        /// Reflection handles resolved once per inspector type. The three flags come from distinct
        /// names, so at most one of them is true, and ApplyBoost and RefreshPanel branch on them in
        /// the same order.
        /// </summary>
        private class InspectorTarget
        {
            public System.Type InspectorType;
            public string InspectorName;
            public PropertyInfo EntityProp;
            public MethodInfo AddPanelMethod;
            public bool IsTransport;
            public bool IsOreSorter;
            public bool IsThroughput;
        }

        /// <summary>
        /// Per-instance widgets and slider state. CurrentPct is clamped to 100..maxPct when it is
        /// set from the UI, but RefreshPanel copies the stored value without clamping.
        /// </summary>
        private class InspectorState
        {
            public ProgressBar Bar;
            public Label PctLabel;
            public UiComponent Handle;
            public TextField CommentField;
            public TextField DirectInputField;
            public object ThroughputTile;
            public MethodInfo ThroughputValueFn;
            public object Inspector;
            public InspectorTarget Target;
            public Label SortingBoostLabel;
            public Label InventoryBoostLabel;
            public int CurrentPct = 100;
            public bool IsDragging;
            public bool IsTransport;
            public bool IsThroughput;
            /// <summary>
            /// Compared with the inspected entity's id on each watcher tick; a mismatch makes the
            /// watcher call RefreshPanel, so the panel resyncs when the same inspector is reused
            /// for another entity.
            /// </summary>
            public int LastEntityId = -1;
            /// <summary>
            /// Set when UpdateBarVisual ran before the bar had a layout width; the watcher redraws
            /// again once the width is known.
            /// </summary>
            public bool NeedsHandleReposition;
        }

        /// <summary>
        /// UpdateBarVisual requests a texture for blended colours on every redraw. Keying by the
        /// colour pair lets a repeated pair reuse its texture instead of allocating a new one.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> s_gradientCache
            = new Dictionary<int, Texture2D>();

        // CtorPostfix must be manually registered – Harmony does not auto-discover
        // constructors annotated with [HarmonyPatch].
        public static void TryApply(Harmony harmony)
        {
            // Inspector types are searched only in the assembly that defines PanelWithHeader.
            var asm = typeof(PanelWithHeader).Assembly;

            string[] inspectorNames = { "MachineInspector", "OreSortingPlantInspector",
                                "OfficeBuildingInspector", "WasteSortingPlantInspector",
                                "TransportInspector", "MiniZipperInspector",
                                "LiftInspector", "SorterInspector" };

            foreach (string inspectorName in inspectorNames)
            {
                System.Type inspectorType = null;
                // Takes the first non-abstract type whose simple Name matches, whatever its
                // namespace.
                foreach (var t in asm.GetTypes())
                {
                    if (t.Name == inspectorName && !t.IsAbstract)
                    {
                        inspectorType = t;
                        break;
                    }
                }
                // Names absent from the assembly are skipped silently, so the patch works on
                // whatever subset exists.
                if (inspectorType == null) continue;

                var entityProp = FindEntityProperty(inspectorType);
                var addPanelMethod = FindAddPanelMethod(inspectorType);

                // Both handles are required: Entity is read on every sync and apply, and
                // AddPanelWithHeader is the only way the panel gets attached.
                if (entityProp == null || addPanelMethod == null) continue;

                bool isTransport = inspectorName == "TransportInspector";
                bool isOreSorter = inspectorName == "OreSortingPlantInspector";
                bool isThroughput = inspectorName == "MiniZipperInspector" ||
                                   inspectorName == "LiftInspector" ||
                                   inspectorName == "SorterInspector";

                var target = new InspectorTarget
                {
                    InspectorType = inspectorType,
                    InspectorName = inspectorName,
                    EntityProp = entityProp,
                    AddPanelMethod = addPanelMethod,
                    IsTransport = isTransport,
                    IsOreSorter = isOreSorter,
                    IsThroughput = isThroughput
                };

                // Registered before patching. If the constructor patch below throws, the entry
                // stays but no postfix runs, so no state is ever created for that type.
                s_targets[inspectorName] = target;

                // Only the first constructor reflection returns is patched; instances built
                // through another constructor get no panel.
                var ctors = inspectorType.GetConstructors(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (ctors.Length > 0)
                {
                    try
                    {
                        harmony.Patch(ctors[0], postfix: new HarmonyMethod(
                            typeof(BoostInspectorPatch), nameof(CtorPostfix)));
                    }
                    catch (System.Exception)
                    {
                        continue; // Skip this inspector; don't abort the whole patch run
                    }
                    // Collects the type and all its bases so Activate can be found on whichever
                    // class declares it, since the lookup below uses DeclaredOnly.
                    var hierarchy = new List<System.Type>();
                    for (var ct = inspectorType; ct != null; ct = ct.BaseType)
                    {
                        hierarchy.Add(ct);
                    }

                    // Only the first match gets the postfix, searching most-derived type first and
                    // Activate before OnActivated. A failed patch leaves the flag false, so the
                    // search goes on. A base-class method patched here also runs for unrelated
                    // subclasses; RefreshPanel then finds no state and returns.
                    bool patchedActivated = false;
                    foreach (var ct in hierarchy)
                    {
                        var names = new[] { "Activate", "OnActivated" };
                        foreach (var mName in names)
                        {
                            var mi = ct.GetMethod(mName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                                null, System.Type.EmptyTypes, null);
                            if (mi != null && !patchedActivated)
                            {
                                try
                                {
                                    harmony.Patch(mi, postfix: new HarmonyMethod(
                                        typeof(BoostInspectorPatch), nameof(ActivatedPostfix)));
                                    patchedActivated = true;
                                }
                                catch (System.Exception) { /* Skip */ }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the hierarchy and returns the first instance property named Entity, public or
        /// not; null if none exists.
        /// </summary>
        private static PropertyInfo FindEntityProperty(System.Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var prop = t.GetProperty("Entity",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null) return prop;
            }
            return null;
        }

        /// <summary>
        /// Matches only an AddPanelWithHeader overload taking exactly one UiComponent[] parameter,
        /// which is the shape AddBoostPanel invokes.
        /// </summary>
        private static MethodInfo FindAddPanelMethod(System.Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var method = t.GetMethod("AddPanelWithHeader",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(UiComponent[]) }, null);
                if (method != null) return method;
            }
            return null;
        }

        /// <summary>
        /// Runs after the patched constructor body. The name lookup and the exact-type check
        /// together make sure the panel is built only for the registered type itself, not for
        /// another type that shares its simple name.
        /// </summary>
        public static void CtorPostfix(object __instance)
        {
            var t = __instance.GetType();
            var typeName = t.Name;
            if (!s_targets.TryGetValue(typeName, out var target)) return;

            if (t != target.InspectorType) return;

            try
            {
                // AddBoostPanel registers state only as its last step, so an exception swallowed
                // here leaves the inspector with no s_states entry rather than a half-built one.
                AddBoostPanel(__instance, target);
            }
            catch (System.Exception)
            {
                // Silently ignore errors during panel creation
            }
        }

        /// <summary>
        /// Resyncs the panel each time a patched inspector is activated, because one inspector
        /// object can be shown for different entities over time.
        /// </summary>
        public static void ActivatedPostfix(object __instance)
        {
            try
            {
                RefreshPanel(__instance);
            }
            catch (System.Exception)
            {
                // Silently ignore errors during refresh
            }
        }

        /// <summary>
        /// Refreshes every tracked inspector whose current entity has the given id. Exceptions are
        /// swallowed per inspector so one failure does not stop the rest; RefreshPanel does not
        /// change s_states, so the enumeration stays valid.
        /// </summary>
        public static void RefreshAllForEntity(EntityId id)
        {
            foreach (var kvp in s_states)
            {
                var inspector = kvp.Key;
                var typeName = inspector.GetType().Name;
                if (s_targets.TryGetValue(typeName, out var target))
                {
                    try
                    {
                        var entity = target.EntityProp.GetValue(inspector) as IEntity;
                        if (entity != null && entity.Id == id)
                        {
                            RefreshPanel(inspector);
                        }
                    }
                    catch { /* ignore */ }
                }
            }
        }

        /// <summary>
        /// Returns an already-localized string for the text, creating and caching one under a
        /// generated key on first use of each distinct translated text.
        /// </summary>
        private static Mafi.Localization.LocStrFormatted Loc(string text)
        {
            string translated = ModTranslation.Get(text);
            if (s_locCache.TryGetValue(translated, out var cached))
            {
                return cached;
            }
            string key = "BPP_INS_" + (s_locCounter++);
            var result = Mafi.Localization.LocalizationManager
                .CreateAlreadyLocalizedStr(key, translated).AsFormatted;
            s_locCache[translated] = result;
            return result;
        }

        /// <summary>
        /// Builds the panel and wires every callback to one shared InspectorState. maxPct is read
        /// once here and captured by the drag, Enter and Default handlers, while the watcher and
        /// RefreshPanel query it again.
        /// </summary>
        private static void AddBoostPanel(object inspector, InspectorTarget target)
        {
            int maxPct = BoostPPMod.GetMaxBoostForEntityType(target.InspectorName);

            var row = new Row(null, null, null);
            row.Height(20.px());
            row.RootElement.style.flexGrow = 1f;
            row.RootElement.style.marginBottom = 2f;

            var bar = new ProgressBar();
            bar.Height(18.px());
            bar.RootElement.style.flexGrow = 1f;
            // The bar's value is the position within 100..maxPct, not the boost itself, so it
            // starts at 0 to match the initial 100%.
            bar.Value(0.Percent());

            // Fill color: applied to the inner m_bar element, and re-applied on every UpdateBarVisual
            var barField = typeof(ProgressBar).GetField("m_bar",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (barField != null)
            {
                // If the private m_bar field is missing, the bar keeps its default fill, and
                // UpdateBarVisual skips recolouring the same way.
                var innerBar = barField.GetValue(bar) as UiComponent;
                if (innerBar != null)
                {
                    innerBar.RootElement.style.backgroundImage =
                        new StyleBackground(CreateGradientTexture(
                            FILL_GREEN_TOP, FILL_GREEN_BOT));
                }
            }

            bar.RootElement.style.backgroundColor = new StyleColor(BAR_BG);

            // Starts at "100%" to match CurrentPct's initial value, until RefreshPanel loads the
            // stored boost.
            var pctLabel = new Label(Loc("100%"));
            pctLabel.Width(75.px());
            pctLabel.RootElement.style.marginLeft = new StyleLength(8f);
            pctLabel.FontSize(16);
            pctLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
            pctLabel.RootElement.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            pctLabel.RootElement.style.height = 24f;
            pctLabel.RootElement.style.backgroundColor = new StyleColor(new Color(0.04f, 0.06f, 0.08f, 0.95f));
            pctLabel.RootElement.style.borderTopWidth = pctLabel.RootElement.style.borderBottomWidth =
                pctLabel.RootElement.style.borderLeftWidth = pctLabel.RootElement.style.borderRightWidth = 1f;
            Color greenBorder = new Color(0.4f, 0.75f, 0.45f, 0.9f);
            pctLabel.RootElement.style.borderTopColor = pctLabel.RootElement.style.borderBottomColor =
                pctLabel.RootElement.style.borderLeftColor = pctLabel.RootElement.style.borderRightColor = greenBorder;
            pctLabel.RootElement.style.borderTopLeftRadius = pctLabel.RootElement.style.borderTopRightRadius =
                pctLabel.RootElement.style.borderBottomLeftRadius = pctLabel.RootElement.style.borderBottomRightRadius = 3f;
            pctLabel.Tooltip(Loc("Click to type an exact boost %."));

            // The text field and the label share pctContainer, and only one is displayed at a
            // time. The field stays hidden until the label is clicked.
            var directInput = new TextField();
            directInput.style.display = DisplayStyle.None;
            directInput.style.width = 75f;
            directInput.style.height = 24f;
            directInput.style.fontSize = 15f;
            directInput.style.backgroundColor = new StyleColor(new Color(0.04f, 0.06f, 0.08f, 0.95f));
            directInput.style.color = new StyleColor(Color.white);
            directInput.style.borderTopWidth = directInput.style.borderBottomWidth =
                directInput.style.borderLeftWidth = directInput.style.borderRightWidth = 1f;
            directInput.style.borderTopColor = directInput.style.borderBottomColor =
                directInput.style.borderLeftColor = directInput.style.borderRightColor = greenBorder;

            var pctContainer = new VisualElement();
            pctContainer.style.flexDirection = FlexDirection.Column;
            pctContainer.style.width = 75f;
            // The label's own left margin is cleared because the container now carries the
            // spacing, which the layout branches below set.
            pctLabel.RootElement.style.marginLeft = new StyleLength(0f);
            pctContainer.Add(pctLabel.RootElement);
            pctContainer.Add(directInput);

            // Absolutely positioned inside the bar: top -4 with height 26 on an 18px bar makes it
            // stick out by 4px above and below. Its left offset is set later by UpdateBarVisual.
            var handle = new UiComponent();
            handle.Width(18.px());
            handle.Height(26.px());
            handle.RootElement.style.position = Position.Absolute;
            handle.RootElement.style.top = new StyleLength(-4);
            handle.RootElement.style.left = new StyleLength(new Length(0, LengthUnit.Percent));
            handle.RootElement.style.backgroundColor = new StyleColor(new Color(0.28f, 0.30f, 0.34f, 1f));
            handle.RootElement.style.borderTopLeftRadius = 3f;
            handle.RootElement.style.borderTopRightRadius = 3f;
            handle.RootElement.style.borderBottomLeftRadius = 3f;
            handle.RootElement.style.borderBottomRightRadius = 3f;
            handle.RootElement.style.borderLeftWidth = 1f;
            handle.RootElement.style.borderRightWidth = 1f;
            handle.RootElement.style.borderTopWidth = 1f;
            handle.RootElement.style.borderBottomWidth = 1f;
            handle.RootElement.style.borderLeftColor = new StyleColor(new Color(0.40f, 0.42f, 0.46f, 1f));
            handle.RootElement.style.borderRightColor = new StyleColor(new Color(0.18f, 0.19f, 0.22f, 1f));
            handle.RootElement.style.borderTopColor = new StyleColor(new Color(0.45f, 0.47f, 0.52f, 1f));
            handle.RootElement.style.borderBottomColor = new StyleColor(new Color(0.12f, 0.13f, 0.15f, 1f));
            // Lets mouse presses pass through the handle to the bar's MouseDown handler, so
            // grabbing the handle also starts a drag.
            handle.RootElement.pickingMode = PickingMode.Ignore;
            bar.RootElement.Add(handle.RootElement);

            row.Add(bar);

            var state = new InspectorState
            {
                Bar = bar,
                PctLabel = pctLabel,
                Handle = handle,
                Inspector = inspector,
                Target = target,
                IsTransport = target.IsTransport,
                IsThroughput = target.IsThroughput,
                CurrentPct = 100
            };

            bar.RootElement.RegisterCallback<MouseDownEvent>(evt =>
            {
                state.IsDragging = true;
                // Moves the value to the pointer at once, so a plain click without dragging also
                // sets it.
                UpdateFromScreenMouse(bar, state, maxPct);

                // A poll every 3ms tracks the drag, because mouse-up may happen outside the bar
                // where no UI event arrives. The poll is removed once IsDragging becomes false on
                // release.
                bar.Schedule.Execute(() => CheckMouseHeld(bar, state, inspector, target, maxPct))
                    .Every(3).Until(() => !state.IsDragging);
            });

            // Swaps the label for the text field, prefilled with the current value and fully
            // selected so typing replaces it.
            pctLabel.RootElement.RegisterCallback<ClickEvent>(evt =>
            {
                pctLabel.RootElement.style.display = DisplayStyle.None;
                directInput.style.display = DisplayStyle.Flex;
                directInput.SetValueWithoutNotify(state.CurrentPct.ToString());
                directInput.Focus();
                directInput.SelectAll();
                evt.StopPropagation();
            });

            // Registered on the trickle-down phase, so it runs before the bubble-phase handlers
            // below that stop key events.
            directInput.RegisterCallback<KeyDownEvent>(evt =>
            {
                bool isEnter = evt.keyCode == KeyCode.Return ||
                              (int)evt.keyCode == 271 ||
                              evt.character == '\n' || evt.character == '\r';
                bool isEscape = evt.keyCode == KeyCode.Escape;

                if (isEnter)
                {
                    // Accepts input such as " 150% " by trimming spaces and a trailing percent
                    // sign. Text that does not parse changes nothing, but the field still closes.
                    string raw = directInput.value.Trim().TrimEnd('%');
                    if (int.TryParse(raw, out int val))
                    {
                        // Out-of-range input is clamped rather than rejected: with maxPct 300,
                        // typing 50 gives 100 and typing 9999 gives 300.
                        val = Mathf.Clamp(val, 100, maxPct);
                        state.CurrentPct = val;
                        UpdateBarVisual(state, maxPct);
                        ApplyBoost(val, inspector, target);
                    }
                    directInput.style.display = DisplayStyle.None;
                    pctLabel.RootElement.style.display = DisplayStyle.Flex;
                    evt.StopPropagation();
                }
                else if (isEscape)
                {
                    directInput.style.display = DisplayStyle.None;
                    pctLabel.RootElement.style.display = DisplayStyle.Flex;
                    evt.StopPropagation();
                }
            }, TrickleDown.TrickleDown);

            // Stop key events from reaching the game's hotkey handlers
            directInput.RegisterCallback<KeyDownEvent>(BoostKeyEventHelpers.StopKeyDown, TrickleDown.NoTrickleDown);
            directInput.RegisterCallback<KeyUpEvent>(BoostKeyEventHelpers.StopKeyUp, TrickleDown.NoTrickleDown);

            // Losing focus closes the field without applying it, so a typed value takes effect
            // only through Enter.
            directInput.RegisterCallback<FocusOutEvent>(evt =>
            {
                directInput.style.display = DisplayStyle.None;
                pctLabel.RootElement.style.display = DisplayStyle.Flex;
            });

            // Resets to 100% and applies it straight away, without waiting for any other input.
            var defaultBtn = new ButtonText(Button.General, Loc("Default"),
                () =>
                {
                    state.CurrentPct = 100;
                    UpdateBarVisual(state, maxPct);
                    ApplyBoost(100, inspector, target);
                });

            var commentBox = new TextField();
            commentBox.style.flexGrow = 1f;
            commentBox.style.height = new StyleLength(28f);
            commentBox.style.marginLeft = new StyleLength(4f);
            commentBox.style.paddingTop = new StyleLength(5f);
            commentBox.style.paddingBottom = new StyleLength(5f);
            commentBox.style.paddingLeft = new StyleLength(6f);
            commentBox.style.fontSize = new StyleLength(14f);
            commentBox.style.unityTextAlign =
                new StyleEnum<TextAnchor>(TextAnchor.MiddleLeft);
            commentBox.style.backgroundColor =
                new StyleColor(new Color(0f, 0f, 0f, 0.50f));
            commentBox.style.borderTopWidth = commentBox.style.borderBottomWidth =
                commentBox.style.borderLeftWidth = commentBox.style.borderRightWidth = 1f;
            commentBox.style.borderTopColor = commentBox.style.borderBottomColor =
                commentBox.style.borderLeftColor = commentBox.style.borderRightColor =
                    new StyleColor(new Color(0.5f, 0.5f, 0.5f, 0.5f));
            commentBox.textEdition.placeholder = ModTranslation.Get("Comment...");
            // Stop key events from reaching the game's hotkey handlers
            commentBox.RegisterCallback<KeyDownEvent>(BoostKeyEventHelpers.StopKeyDown, TrickleDown.NoTrickleDown);
            commentBox.RegisterCallback<KeyUpEvent>(BoostKeyEventHelpers.StopKeyUp, TrickleDown.NoTrickleDown);

            // The entity is read when the change happens, so the comment is stored for whichever
            // entity is being inspected at that moment. RefreshPanel sets the text without notify,
            // so loading a comment does not write it back.
            commentBox.RegisterCallback<ChangeEvent<string>>(evt =>
            {
                var entity = target.EntityProp.GetValue(inspector) as IEntity;
                if (entity != null)
                {
                    BoostCommentStore.SetComment(entity.Id.Value, evt.newValue);
                    BoostHudManager.Instance?.RefreshWindowNow();
                }
            });

            state.CommentField = commentBox;
            state.DirectInputField = directInput;

            var btnRow = new Row(4.px());
            btnRow.RootElement.style.alignItems = Align.Center;
            btnRow.RootElement.style.marginTop = 4f;
            btnRow.Add(defaultBtn);
            btnRow.RootElement.Add(commentBox);

            Label sortingBoostLabel = null;
            Label inventoryBoostLabel = null;

            // Ore sorters and transports place the percentage in a column with an extra label
            // under it. The button row's 83px right margin is 75px of column width plus 8px of
            // column margin, so the buttons end at the bar's right edge.
            if (target.IsOreSorter)
            {
                btnRow.RootElement.style.marginTop = 18f;

                sortingBoostLabel = new Label(Loc("Sorting boost: +0%"));
                sortingBoostLabel.FontSize(13);
                sortingBoostLabel.RootElement.style.color = new StyleColor(Color.white);
                sortingBoostLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.UpperCenter);
                sortingBoostLabel.Width(75.px());

                var pctBtnCol = new Column();
                pctBtnCol.Width(75.px());
                pctBtnCol.RootElement.style.marginLeft = 8f;
                pctBtnCol.RootElement.style.alignItems = Align.Center;
                pctBtnCol.RootElement.style.marginTop = 3f;

                pctContainer.style.marginLeft = 0f;

                pctBtnCol.RootElement.Add(pctContainer);
                sortingBoostLabel.RootElement.style.marginTop = 5f;
                pctBtnCol.Add(sortingBoostLabel);

                row.RootElement.Add(pctBtnCol.RootElement);
                btnRow.RootElement.style.marginRight = 83f;
            }
            else if (target.IsTransport)
            {
                btnRow.RootElement.style.marginTop = 18f;

                inventoryBoostLabel = new Label(Loc("+0% inventory"));
                inventoryBoostLabel.FontSize(13);
                inventoryBoostLabel.RootElement.style.color = new StyleColor(Color.white);
                inventoryBoostLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.UpperCenter);
                inventoryBoostLabel.Width(75.px());

                var pctBtnCol = new Column();
                pctBtnCol.Width(75.px());
                pctBtnCol.RootElement.style.marginLeft = 8f;
                pctBtnCol.RootElement.style.alignItems = Align.Center;
                pctBtnCol.RootElement.style.marginTop = 3f;

                pctContainer.style.marginLeft = 0f;

                pctBtnCol.RootElement.Add(pctContainer);
                inventoryBoostLabel.RootElement.style.marginTop = 5f;
                pctBtnCol.Add(inventoryBoostLabel);

                row.RootElement.Add(pctBtnCol.RootElement);
                btnRow.RootElement.style.marginRight = 83f;
            }
            else
            {
                // Other inspectors have no extra label, so the percentage container sits directly
                // at the end of the bar row.
                pctContainer.style.marginLeft = new StyleLength(8f);
                row.RootElement.Add(pctContainer);
            }

            // Calls the inspector's own AddPanelWithHeader with the bar row and the button row,
            // and casts the result so a title can be set.
            var panel = (PanelWithHeader)target.AddPanelMethod.Invoke(inspector, new object[] { new UiComponent[] { row, btnRow } });
            panel.Title(Loc("Boost++"));

            state.SortingBoostLabel = sortingBoostLabel;
            state.InventoryBoostLabel = inventoryBoostLabel;

            // The tile is looked for only on transport inspectors. When it is not found,
            // UpdateVanillaThroughputDisplay returns early.
            if (target.IsTransport)
            {
                var tile = FindThroughputTile(inspector);
                if (tile != null)
                {
                    state.ThroughputTile = tile;
                    state.ThroughputValueFn = FindTileValueMethod(tile);
                }
            }

            // State becomes visible to RefreshPanel and RefreshAllForEntity only here, after every
            // widget exists.
            s_states[inspector] = state;

            // Run a short periodic watcher to keep data fresh
            bar.Schedule.Execute(() =>
            {
                try
                {
                    // Retries handle placement once the bar has a real width, using a freshly read
                    // maximum.
                    if (state.NeedsHandleReposition && state.Bar.RootElement.resolvedStyle.width > 1f)
                    {
                        int maxPctLocal = BoostPPMod.GetMaxBoostForEntityType(target.InspectorName);
                        UpdateBarVisual(state, maxPctLocal);
                    }

                    var entity = target.EntityProp.GetValue(inspector) as IEntity;
                    if (entity != null)
                    {
                        if (state.IsTransport)
                        {
                            var transport = entity as Transport;
                            if (transport != null && BeltInventoryPatch.IsBelt(transport))
                            {
                                // Called on every tick while a belt is inspected, not just once.
                                BeltInventoryPatch.RegisterTrajectory(transport);
                            }
                        }

                        // If the inspected entity changed, instantly resync UI
                        int currentEntityId = entity.Id.Value;
                        // Catches the inspector switching to another entity without an Activate
                        // call, and loads that entity's stored boost and comment.
                        if (currentEntityId != state.LastEntityId)
                        {
                            state.LastEntityId = currentEntityId;
                            RefreshPanel(inspector);
                        }
                    }

                    // Rewritten on each tick only while boosted. At exactly 100% the game's own
                    // value is left untouched between redraws.
                    if (state.IsTransport && state.CurrentPct > 100)
                    {
                        // Keep updating in case products change while selected
                        UpdateVanillaThroughputDisplay(state);
                    }
                }
                catch { /* ignore */ }
            }).Every(5);
        }

        /// <summary>
        /// Polled while dragging. Movement only updates visuals and CurrentPct; the boost is
        /// applied to the entity once, when the mouse button is released.
        /// </summary>
        private static void CheckMouseHeld(ProgressBar bar, InspectorState state, object inspector, InspectorTarget target, int maxPct)
        {
            if (!state.IsDragging) return;

            if (UnityEngine.Input.GetKey(KeyCode.Mouse0))
            {
                UpdateFromScreenMouse(bar, state, maxPct);
            }
            else
            {
                state.IsDragging = false;
                ApplyBoost(state.CurrentPct, inspector, target);
            }
        }

        /// <summary>
        /// Maps the pointer's x offset across the bar onto 100..maxPct. For example, with maxPct
        /// 300, a 200px bar and the pointer 50px from the left edge, the sweep is 0.25 and the
        /// value is 100 + round(0.25 × 200) = 150.
        /// </summary>
        private static void UpdateFromScreenMouse(ProgressBar bar, InspectorState state, int maxPct)
        {
            float barWidth = bar.RootElement.resolvedStyle.width;
            // Before layout the width is 0; returning here avoids dividing by it and leaves the
            // value unchanged.
            if (barWidth <= 0f) return;

            Vector2 mouse = UiScaleHelper.MousePosition;

            bool worldBoundValid = bar.WorldBound.width > 0;
            // If the bar's world bounds are not known yet, the offset is taken as 0, which maps to
            // 100%.
            float mouseX = worldBoundValid ? mouse.x - bar.WorldBound.x : 0f;

            float barWidthSweep = Mathf.Clamp01(mouseX / barWidth);

            int rawPct = 100 + Mathf.RoundToInt(barWidthSweep * (maxPct - 100));
            rawPct = Mathf.Clamp(rawPct, 100, maxPct);

            state.CurrentPct = rawPct;
            UpdateBarVisual(state, maxPct);
        }

        /// <summary>
        /// Position of pct within 100..max as 0..1; for example pct 200 with max 300 gives 0.5. It
        /// is 0 when max does not exceed 100.
        /// </summary>
        private static float GetBlendT(int pct, int max)
        {
            if (max <= 100) return 0f;
            return Mathf.Clamp01((pct - 100f) / (max - 100f));
        }

        /// <summary>
        /// Two-stage blend: t 0 is green, 0.5 is orange and 1 is red, and t 0.25 lies halfway
        /// between green and orange.
        /// </summary>
        private static Color LerpZoneColor(Color green, Color orange, Color red, float t)
        {
            if (t <= 0.5f)
                return Color.Lerp(green, orange, t * 2f);
            else
                return Color.Lerp(orange, red, (t - 0.5f) * 2f);
        }

        private static void UpdateBarVisual(InspectorState state, int maxPct)
        {
            // Integer division truncates: CurrentPct 150 with maxPct 300 gives (50 × 100) / 200 =
            // 25% bar fill.
            int displayValue = maxPct > 100
                ? (state.CurrentPct - 100) * 100 / (maxPct - 100)
                : 0;
            state.Bar.Value(displayValue.Percent());
            state.PctLabel.Value(Loc($"{state.CurrentPct}%"));

            float t = GetBlendT(state.CurrentPct, maxPct);

            Color labelColor = LerpZoneColor(COLOR_GREEN, COLOR_ORANGE, COLOR_RED, t);
            state.PctLabel.RootElement.style.color = new StyleColor(labelColor);

            // The private field is looked up again on every redraw; if it is missing, only the
            // fill recolouring is skipped.
            var barField = typeof(ProgressBar).GetField("m_bar",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (barField != null)
            {
                var innerBarObj = barField.GetValue(state.Bar) as UiComponent;
                if (innerBarObj != null)
                {
                    Color fillTop = LerpZoneColor(FILL_GREEN_TOP, FILL_ORANGE_TOP, FILL_RED_TOP, t);
                    Color fillBot = LerpZoneColor(FILL_GREEN_BOT, FILL_ORANGE_BOT, FILL_RED_BOT, t);
                    innerBarObj.RootElement.style.backgroundImage =
                        new StyleBackground(CreateGradientTexture(fillTop, fillBot));
                }
            }

            if (state.Handle != null)
            {
                Color handleColor = LerpZoneColor(HANDLE_GREEN, HANDLE_ORANGE, HANDLE_RED, t);
                state.Handle.RootElement.style.borderTopColor = new StyleColor(handleColor);

                float barPct = displayValue / 100f;
                float barWidth = state.Bar.RootElement.resolvedStyle.width;
                if (barWidth > 1f)
                {
                    // The handle follows the fill: 25% of a 200px bar puts it at 50px. The clamp
                    // to width minus the 18px handle keeps it inside, so at 100% it sits at 182
                    // instead of 200.
                    float left = barPct * barWidth;
                    float clampLeft = Mathf.Clamp(left, 0f, barWidth - 18f);
                    state.Handle.RootElement.style.left = new StyleLength(clampLeft);
                    state.NeedsHandleReposition = false;
                }
                else
                {
                    // The bar has not been laid out yet, so the watcher will redraw once it has a
                    // width.
                    state.NeedsHandleReposition = true;
                }
            }

            // Update game's Throughput field normally
            UpdateVanillaThroughputDisplay(state);

            // Created only for ore sorters. Shows BoostManager's adjusted percentage minus 100
            // rather than the slider value itself.
            if (state.SortingBoostLabel != null)
            {
                int sortingBoost = BoostManager.GetOreSorterAdjustedPct(state.CurrentPct) - 100;
                state.SortingBoostLabel.Value(Loc(ModTranslation.GetFmt("Sorting boost: +{0}%", sortingBoost)));
            }

            // Created only for transport inspectors, and hidden when the transport is not a belt
            // according to BeltInventoryPatch.
            if (state.InventoryBoostLabel != null)
            {
                var entity = state.Target?.EntityProp.GetValue(state.Inspector) as IEntity;
                var transport = entity as Transport;
                if (transport != null && BeltInventoryPatch.IsBelt(transport))
                {
                    state.InventoryBoostLabel.RootElement.style.display = DisplayStyle.Flex;
                    int productSpacingWaypoints = transport.Prototype.ProductSpacingWaypoints;
                    int inventoryBonusPct = BeltInventoryPatch.GetActualBonusPct(state.CurrentPct, productSpacingWaypoints);
                    state.InventoryBoostLabel.Value(Loc(ModTranslation.GetFmt("+{0}% inventory", inventoryBonusPct)));
                }
                else
                {
                    state.InventoryBoostLabel.RootElement.style.display = DisplayStyle.None;
                }
            }
        }

        /// <summary>
        /// Overwrites the value on the game's throughput tile with the prototype's per-tick
        /// throughput scaled by the boost and by 600. For example, 0.5 per tick at 200% gives 0.5 ×
        /// 2 × 600 = 600. The result is truncated to an integer, and values of 1,000,000 or more
        /// are shown as "∞".
        /// </summary>
        private static void UpdateVanillaThroughputDisplay(InspectorState state)
        {
            if (state.ThroughputTile == null || state.ThroughputValueFn == null ||
                state.Inspector == null || state.Target == null)
                return;

            var transport = state.Target.EntityProp.GetValue(state.Inspector) as Transport;
            if (transport == null) return;

            // Calculate actual maximum achievable throughput
            double baseThroughput = transport.Prototype.ThroughputPerTick.Value.ToDouble() * (state.CurrentPct / 100.0) * 600.0;

            string throughputFormatted = baseThroughput >= 1000000 ? "∞" : ((int)baseThroughput).ToString();

            try
            {
                // The formatted number goes through Loc, so each distinct number string is cached
                // once.
                state.ThroughputValueFn.Invoke(state.ThroughputTile, new object[] { Loc(throughputFormatted) });
            }
            catch { }
        }

        /// <summary>
        /// Scans every reference-type field, from the concrete type up through its bases, for an
        /// object whose runtime type is named MaxThroughputInfo, either directly or inside an
        /// enumerable field. Strings are excluded from enumeration. The first match wins, and
        /// fields that throw on read are skipped.
        /// </summary>
        private static object FindThroughputTile(object inspector)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            for (var t = inspector.GetType(); t != null; t = t.BaseType)
            {
                var fields = t.GetFields(flags | BindingFlags.DeclaredOnly);
                foreach (var field in fields)
                {
                    if (field.FieldType.IsValueType) continue;
                    try
                    {
                        var val = field.GetValue(inspector);
                        if (val == null) continue;

                        if (val.GetType().Name == "MaxThroughputInfo")
                        {
                            return val;
                        }

                        if (val is System.Collections.IEnumerable ie && !(val is string))
                        {
                            foreach (var item in ie)
                            {
                                if (item?.GetType().Name == "MaxThroughputInfo")
                                {
                                    return item;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a one-parameter Value method whose parameter type name contains LocStr or
        /// Formatted, searching the tile's type first and then its bases. Null disables the
        /// throughput display update.
        /// </summary>
        private static MethodInfo FindTileValueMethod(object tile)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            for (var t = tile.GetType(); t != null; t = t.BaseType)
            {
                var methods = t.GetMethods(flags | BindingFlags.DeclaredOnly);
                foreach (var m in methods)
                {
                    if (m.Name == "Value" && m.GetParameters().Length == 1)
                    {
                        var paramType = m.GetParameters()[0].ParameterType;
                        if (paramType.Name.Contains("LocStr") || paramType.Name.Contains("Formatted"))
                        {
                            return m;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the boost to the entity. Transports and throughput entities take a multiplier
        /// (150% becomes 1.5), while other static entities go through BoostManager with the result
        /// ignored. An entity that fits none of these is left unchanged.
        /// </summary>
        private static void ApplyBoost(int pct, object inspector, InspectorTarget target)
        {
            var entity = target.EntityProp.GetValue(inspector) as IEntity;
            if (entity == null) return;

            if (target.IsTransport)
            {
                var transport = entity as Transport;
                if (transport != null)
                {
                    TransportSpeedPatch.SetMultiplier(transport, pct / 100f);
                }
            }
            else if (target.IsThroughput)
            {
                ThroughputBoostPatch.SetMultiplier(entity, pct / 100f);
            }
            else
            {
                var staticEntity = entity as IStaticEntity;
                if (staticEntity != null)
                {
                    BoostManager.TrySetBoostRate(staticEntity, pct.Percent(), out _);
                }
            }
        }

        /// <summary>
        /// Builds a 1×16 vertical gradient. Texture row 0 is the bottom, so y = 0 gets botColor and
        /// y = 15 (t = 15/15 = 1) gets topColor. Textures are cached under the combined colour
        /// hash.
        /// </summary>
        private static Texture2D CreateGradientTexture(Color topColor, Color botColor)
        {
            int key = topColor.GetHashCode() ^ (botColor.GetHashCode() << 16);
            if (s_gradientCache.TryGetValue(key, out var cached))
                return cached;

            int w = 1, h = 16;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Clamp keeps the stretched texture from wrapping the top colour into the bottom edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            Color midColor = Color.Lerp(botColor, topColor, 0.5f);
            for (int y = 0; y < h; y++)
            {
                float t = (float)y / (h - 1);
                Color c;
                if (t < 0.5f)
                    c = Color.Lerp(botColor, midColor, t * 2f);
                else
                    c = Color.Lerp(midColor, topColor, (t - 0.5f) * 2f);
                tex.SetPixel(0, y, c);
            }
            tex.Apply();
            s_gradientCache[key] = tex;
            return tex;
        }

        /// <summary>
        /// Resyncs a panel from stored data. It closes any open text edit and reads the stored
        /// boost, for example turning a multiplier of 1.25 into 125. It then redraws with the
        /// type's current maximum and reloads the comment without raising a change event.
        /// </summary>
        private static void RefreshPanel(object inspector)
        {
            if (!s_states.TryGetValue(inspector, out var state)) return;

            var typeName = inspector.GetType().Name;
            if (!s_targets.TryGetValue(typeName, out var target)) return;

            if (state.DirectInputField != null)
            {
                state.DirectInputField.style.display = DisplayStyle.None;
                state.PctLabel.RootElement.style.display = DisplayStyle.Flex;
            }

            var entity = target.EntityProp.GetValue(inspector) as IEntity;
            // Without an entity the edit field is still closed, but the value and comment keep
            // whatever they last showed.
            if (entity == null) return;

            int pct;
            if (state.IsTransport)
            {
                float mult = TransportSpeedPatch.GetMultiplier(entity.Id);
                pct = Mathf.RoundToInt(mult * 100f);
            }
            else if (state.IsThroughput)
            {
                float mult = ThroughputBoostPatch.GetMultiplier(entity.Id);
                pct = Mathf.RoundToInt(mult * 100f);
            }
            else
            {
                pct = BoostManager.GetBoostPercent(entity.Id);
            }
            state.CurrentPct = pct;
            // InspectorName is set for every target TryApply builds; the global maximum is a
            // fallback for a missing name.
            int maxPct = target.InspectorName != null
                ? BoostPPMod.GetMaxBoostForEntityType(target.InspectorName)
                : BoostPPMod.MaxBoostPercent;
            UpdateBarVisual(state, maxPct);

            // Restore comment text
            if (state.CommentField != null)
            {
                var comment = BoostCommentStore.GetComment(entity.Id.Value);
                state.CommentField.SetValueWithoutNotify(comment);
            }
        }
    }
}
