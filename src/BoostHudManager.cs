/*
 * Adds a toggle button to the HUD that opens and closes the boost overview window, and drives the
 * pick and drag modes used to edit boost groups. It also locates, by reflection, an entity
 * inspector and a camera pan method so that listed entities can be inspected and jumped to. The
 * constructor must run first; LateInitInspector must then be given a resolver before the inspect
 * and pan calls do anything. The flags _windowOpen, _escRegistered and _pickEscRegistered track
 * what is currently registered with the escape manager, and every open or close path updates them.
 * The static Instance lets the nested escape handler and other code reach the live manager.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Unity;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace BoostPP
{
    /// <summary>
    /// Handles Escape for the overview window. Pick and drag modes use the separate nested handler,
    /// so each can be registered and removed on its own.
    /// </summary>
    public class BoostHudManager : IRootEscapeHandler
    {
        /// <summary>
        /// Set in the constructor, so the most recently constructed manager is the one that static
        /// callers see.
        /// </summary>
        public static BoostHudManager Instance { get; private set; }

        private readonly EntitiesManager _entitiesManager;
        private readonly HudController _hudController;
        private readonly UiRoot _uiRoot;
        private readonly IRootEscapeManager _escapeManager;
        private BoostOverviewWindow _window;
        /// <summary>
        /// Tracks whether this manager believes the window is open; it is set by the open paths
        /// here and cleared by every close path, including OnCloseStart.
        /// </summary>
        private bool _windowOpen;
        /// <summary>
        /// These two flags keep each handler from being added twice or removed when it isn't
        /// registered.
        /// </summary>
        private bool _escRegistered;
        private bool _pickEscRegistered;
        /// <summary>
        /// Frame in which the window was last opened; OnEscape ignores an Escape arriving in that
        /// same frame.
        /// </summary>
        private int _openFrame;
        /// <summary>
        /// These reflection targets stay null until LateInitInspector finds them, and every caller
        /// checks for null first.
        /// </summary>
        private MethodInfo _inspectMethod;
        private object _inspectorController;
        private object _cameraController;
        private MethodInfo _panToMethod;
        private readonly PickModeEscapeHandler _pickEsc = new PickModeEscapeHandler();
        private BoostGroupDragTool _dragTool;

        public EntitiesManager EntitiesManager => _entitiesManager;
        public BoostGroupDragTool DragTool => _dragTool;

        public BoostHudManager(EntitiesManager entitiesManager, HudController hudController, UiRoot uiRoot, IRootEscapeManager escapeManager)
        {
            Instance = this;
            _entitiesManager = entitiesManager;
            _hudController = hudController;
            _uiRoot = uiRoot;
            _escapeManager = escapeManager;

            // The ticker, the drag rectangle renderer and the coroutine below all live on this
            // GameObject, which is kept across scene loads.
            var go = new UnityEngine.GameObject("BoostPP_Ticker");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var ticker = go.AddComponent<BoostTicker>();
            ticker.Manager = this;

            var renderer = go.AddComponent<BoostDragRectRenderer>();

            _dragTool = new BoostGroupDragTool(_entitiesManager, renderer);
            // Runs when the drag tool exits. It drops the pick-mode escape handler that
            // EnterDragMode registered and resets highlights to show only the selected group,
            // unless that group is locked.
            _dragTool.OnExit = () =>
            {
                if (_pickEscRegistered)
                {
                    _escapeManager.ClearRootEscapeHandler(_pickEsc);
                    _pickEscRegistered = false;
                }
                BoostHighlighter.ClearAll();
                var sel = BoostGroupStore.Selected;
                if (sel != null && !sel.Locked)
                {
                    BoostHighlighter.ShowGroup(sel);
                }
            };

            ticker.DragTool = _dragTool;

            _window = new BoostOverviewWindow(this, _entitiesManager);
            _window.EnablePinning();

            // Fires however the window closes, so the flags and the escape registration are reset
            // even when the window's own close control is used. Highlights are kept while pick
            // mode is active because pick mode draws its own.
            _window.OnCloseStart += (win) =>
            {
                _windowOpen = false;
                if (_escRegistered)
                {
                    _escapeManager.ClearRootEscapeHandler(this);
                    _escRegistered = false;
                }
                BoostHighlighter.JumpHoldId = -1;
                if (!BoostGroupPickPatch.PickModeActive)
                {
                    BoostHighlighter.ClearAll();
                }
            };

            ticker.Window = _window;

            // The coroutine runs on the ticker component because this class is not a MonoBehaviour
            // and cannot start one itself.
            ticker.StartCoroutine(AddHudButtonDeferred());
        }

        /// <summary>
        /// Runs two search passes over the UI assembly for a resolvable type with a one-parameter
        /// entity method. The first match becomes the inspector target. Every exception is
        /// swallowed, so on failure the fields just stay null.
        /// </summary>
        public void LateInitInspector(DependencyResolver resolver)
        {
            try
            {
                Assembly asm = typeof(PanelWithHeader).Assembly;
                const BindingFlags FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

                bool found = false;
                foreach (Type t in asm.GetTypes())
                {
                    // First pass: concrete types whose name contains "Inspector", skipping
                    // MachineInspector.
                    if (t.IsAbstract || t.IsInterface) continue;
                    if (!t.Name.Contains("Inspector")) continue;
                    if (t.Name == "MachineInspector") continue;
                    foreach (MethodInfo m in t.GetMethods(FLAGS))
                    {
                        ParameterInfo[] ps = m.GetParameters();
                        if (ps.Length != 1) continue;
                        // Accepts a parameter typed as IEntity, as IStaticEntity or as any type
                        // implementing them. If a later call passes an entity of the wrong type,
                        // Invoke throws and the callers swallow the error.
                        if (typeof(IEntity).IsAssignableFrom(ps[0].ParameterType) ||
                            typeof(IStaticEntity).IsAssignableFrom(ps[0].ParameterType))
                        {
                            try
                            {
                                // A type counts only if the resolver can supply an instance. If it
                                // can't, the loop moves on to the type's next method and then to
                                // the next type.
                                Option<object> opt = resolver.TryResolve(t);
                                if (opt.HasValue)
                                {
                                    _inspectorController = opt.Value;
                                    _inspectMethod = m;
                                    found = true;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    if (found) break;
                }

                // Fallback pass: any concrete type, but the method name must contain "Inspect" or
                // "Select".
                if (!found)
                {
                    foreach (Type t in asm.GetTypes())
                    {
                        if (t.IsAbstract || t.IsInterface) continue;
                        foreach (MethodInfo m in t.GetMethods(FLAGS))
                        {
                            if (!(m.Name.Contains("Inspect") || m.Name.Contains("Select"))) continue;
                            ParameterInfo[] ps = m.GetParameters();
                            if (ps.Length != 1) continue;
                            if (typeof(IEntity).IsAssignableFrom(ps[0].ParameterType) ||
                                typeof(IStaticEntity).IsAssignableFrom(ps[0].ParameterType))
                            {
                                try
                                {
                                    Option<object> opt = resolver.TryResolve(t);
                                    if (opt.HasValue)
                                    {
                                        _inspectorController = opt.Value;
                                        _inspectMethod = m;
                                        found = true;
                                        break;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        if (found) break;
                    }
                }

                // Looked up by full name. If PanTo is overloaded, GetMethod throws
                // AmbiguousMatchException and the outer catch leaves the camera fields null.
                Type camT = asm.GetType("Mafi.Unity.Camera.CameraController");
                if (camT != null)
                {
                    try
                    {
                        Option<object> camOpt = resolver.TryResolve(camT);
                        if (camOpt.HasValue)
                        {
                            _cameraController = camOpt.Value;
                            _panToMethod = camT.GetMethod("PanTo", BindingFlags.Public | BindingFlags.Instance);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void RefreshWindowNow()
        {
            if (_windowOpen && _window != null)
            {
                _window.RefreshDisplay();
            }
        }

        /// <summary>
        /// Pick mode is always ended first, so toggling never leaves pick mode active. On close,
        /// pending changes are applied before Close, as on every close path in this class.
        /// </summary>
        public void ToggleWindow()
        {
            if (_window == null) return;
            if (BoostGroupPickPatch.PickModeActive)
            {
                ExitPickMode();
            }
            if (_windowOpen)
            {
                _window.ApplyAllPending();
                _window.Close();
                _windowOpen = false;
            }
            else
            {
                _window.Open(_uiRoot);
                _window.SwitchToFirstTab();
                WindowHelper.MakeDraggable(_window);
                _windowOpen = true;
                // Records the frame so that the same Escape press that may have triggered this
                // toggle cannot close the window immediately.
                _openFrame = UnityEngine.Time.frameCount;
                _escapeManager.AddRootEscapeHandler(this);
                _escRegistered = true;
            }
        }

        /// <summary>
        /// Closes the window, marks pick mode active with the target group id, highlights the
        /// groups and registers the shared pick escape handler once.
        /// </summary>
        public void EnterPickMode(int groupId)
        {
            if (_window == null) return;
            if (_windowOpen)
            {
                _window.ApplyAllPending();
                _window.Close();
                _windowOpen = false;
            }
            BoostGroupPickPatch.PickGroupId = groupId;
            BoostGroupPickPatch.PickModeActive = true;
            BoostHighlighter.ShowAllGroups(groupId);
            if (!_pickEscRegistered)
            {
                _escapeManager.AddRootEscapeHandler(_pickEsc);
                _pickEscRegistered = true;
            }
        }

        public void ExitPickMode()
        {
            BoostGroupPickPatch.PickModeActive = false;
            BoostHighlighter.ClearAll();
            if (_pickEscRegistered)
            {
                _escapeManager.ClearRootEscapeHandler(_pickEsc);
                _pickEscRegistered = false;
            }
        }

        /// <summary>
        /// Same as EnterPickMode except that it leaves the pick flag unset and hands control to the
        /// drag tool. The tool's OnExit removes the escape handler again.
        /// </summary>
        public void EnterDragMode(int groupId)
        {
            if (_window == null || _dragTool == null) return;
            if (_windowOpen)
            {
                _window.ApplyAllPending();
                _window.Close();
                _windowOpen = false;
            }
            BoostHighlighter.ShowAllGroups(groupId);
            if (!_pickEscRegistered)
            {
                _escapeManager.AddRootEscapeHandler(_pickEsc);
                _pickEscRegistered = true;
            }
            _dragTool.Activate(groupId);
        }

        public void EndPickAndOpenGroups()
        {
            // The id must be read before ExitPickMode runs. A negative id leaves the current
            // selection unchanged.
            int savedId = BoostGroupPickPatch.PickGroupId;
            ExitPickMode();
            if (_window == null) return;
            if (savedId >= 0)
            {
                BoostGroupStore.SetSelected(savedId);
            }
            // Opens without SwitchToFirstTab because the Groups tab is selected right after.
            if (!_windowOpen)
            {
                _window.Open(_uiRoot);
                WindowHelper.MakeDraggable(_window);
                _windowOpen = true;
                _openFrame = UnityEngine.Time.frameCount;
                _escapeManager.AddRootEscapeHandler(this);
                _escRegistered = true;
            }
            _window.OpenGroupsTab();
        }

        /// <summary>
        /// Shared by pick mode and drag mode. An active drag takes precedence: it is deactivated
        /// and the window reopens on the Groups tab with the dragged group selected. Otherwise pick
        /// mode is ended the same way. It returns false only when neither mode is active, so the
        /// Escape passes on.
        /// </summary>
        private sealed class PickModeEscapeHandler : IRootEscapeHandler
        {
            public bool OnEscape()
            {
                if (BoostHudManager.Instance?._dragTool != null && BoostHudManager.Instance._dragTool.IsActive)
                {
                    int savedId = BoostHudManager.Instance._dragTool.GroupId;
                    BoostHudManager.Instance._dragTool.Deactivate();
                    if (BoostHudManager.Instance._window != null)
                    {
                        if (savedId >= 0)
                        {
                            BoostGroupStore.SetSelected(savedId);
                        }
                        if (!BoostHudManager.Instance._windowOpen)
                        {
                            BoostHudManager.Instance._window.Open(BoostHudManager.Instance._uiRoot);
                            WindowHelper.MakeDraggable(BoostHudManager.Instance._window);
                            BoostHudManager.Instance._windowOpen = true;
                            BoostHudManager.Instance._openFrame = UnityEngine.Time.frameCount;
                            BoostHudManager.Instance._escapeManager.AddRootEscapeHandler(BoostHudManager.Instance);
                            BoostHudManager.Instance._escRegistered = true;
                        }
                        BoostHudManager.Instance._window.OpenGroupsTab();
                    }
                    return true;
                }
                if (!BoostGroupPickPatch.PickModeActive) return false;
                BoostHudManager.Instance?.EndPickAndOpenGroups();
                return true;
            }
        }

        /// <summary>
        /// Always unregisters itself first. Example: the window opens at frame 100; Escape at frame
        /// 100 returns false and leaves the window open, while Escape at frame 101 applies pending
        /// changes and closes it, unless it is pinned.
        /// </summary>
        public bool OnEscape()
        {
            if (_escRegistered)
            {
                _escapeManager.ClearRootEscapeHandler(this);
                _escRegistered = false;
            }
            // A pinned window stays open and consumes the press. Re-registration is queued on the
            // window's scheduler so that it happens after this call returns rather than during it.
            if (_windowOpen && _window != null && _window.IsPinned && UnityEngine.Time.frameCount > _openFrame)
            {
                _window.Schedule.Execute(() =>
                {
                    if (!_escRegistered && _windowOpen)
                    {
                        _escapeManager.AddRootEscapeHandler(this);
                        _escRegistered = true;
                    }
                });
                return true;
            }
            if (_windowOpen && UnityEngine.Time.frameCount > _openFrame)
            {
                _window?.ApplyAllPending();
                _window?.Close();
                _windowOpen = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inspects only and does not move the camera; any failure of the reflected call is
        /// silently ignored.
        /// </summary>
        public void TryOpenInspector(IEntity entity)
        {
            if (_inspectorController == null || _inspectMethod == null) return;
            try
            {
                _inspectMethod.Invoke(_inspectorController, new object[] { entity });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Inspects where possible, then pans the camera for static entities even if inspection was
        /// unavailable or failed.
        /// </summary>
        public void TryInspectEntity(IEntity entity)
        {
            if (_inspectorController != null && _inspectMethod != null)
            {
                try
                {
                    _inspectMethod.Invoke(_inspectorController, new object[] { entity });
                }
                catch (Exception)
                {
                }
            }
            if (entity is StaticEntity se)
            {
                TryNavigateCameraTo(se);
            }
        }

        private void TryNavigateCameraTo(StaticEntity entity)
        {
            if (_cameraController == null || _panToMethod == null) return;
            try
            {
                // The height is dropped. Example: a center tile at (12, 40, 3) pans to (12, 40).
                Tile3i pos = entity.CenterTile;
                _panToMethod.Invoke(_cameraController, new object[] { new Tile2f(new RelTile1f(pos.X), new RelTile1f(pos.Y)) });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Waits 2.5 seconds before editing the HUD, then inserts the toggle button into the
        /// calendar controls. If any lookup fails, it silently adds nothing.
        /// </summary>
        private IEnumerator AddHudButtonDeferred()
        {
            yield return new UnityEngine.WaitForSeconds(2.5f);
            try
            {
                // Reads a private field by name, so if that field is absent the coroutine simply
                // ends.
                FieldInfo finfo = typeof(HudController).GetField("m_calendarControls",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (finfo == null)
                {
                    yield break;
                }
                UiComponent controls = finfo.GetValue(_hudController) as UiComponent;
                if (controls == null)
                {
                    yield break;
                }

                UiComponent best = null;
                int bestCount = 0;
                FindNodeWithMostChildren(controls, ref best, ref bestCount, 0);
                // Requires a container with at least three children; smaller trees are not treated
                // as the button row.
                if (best == null || bestCount < 3)
                {
                    yield break;
                }

                string iconPath = "Assets/Base/Terrain/Surfaces/Decals/Alphabet/B.png";
                var glowBtn = new ButtonIconGlow(iconPath, new Action(ToggleWindow));
                // Inserts just before the last child. Example: with 5 children the button goes at
                // index 4, ahead of the former last child.
                int insertAt = best.ChildrenCount - 1;
                if (insertAt < 0) insertAt = 0;
                best.InsertAt(insertAt, glowBtn, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Searches the tree depth-first, stopping below depth 10, which covers the root plus ten
        /// levels. Because the comparison is strict, the earliest node in pre-order wins a tie, and
        /// a node with no children is never chosen.
        /// </summary>
        private static void FindNodeWithMostChildren(UiComponent node, ref UiComponent best, ref int bestCount, int depth)
        {
            if (depth > 10) return;

            int count = node.ChildrenCount;
            if (count > bestCount)
            {
                best = node;
                bestCount = count;
            }

            foreach (UiComponent child in node.AllChildren)
            {
                FindNodeWithMostChildren(child, ref best, ref bestCount, depth + 1);
            }
        }
    }
}
