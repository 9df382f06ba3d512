/*
 * Lets the player drag a rectangle on screen and adds each boostable static entity or transport
 * whose center tile falls inside it to one group. Activate picks the group, and UpdateInput must
 * then be called once per frame. A left press starts the drag, each mouse move recomputes the
 * matches into _matches and syncs yellow previews through BoostHighlighter, and the release hands
 * the matches to BoostGroupStore and reports the count through OnStatusChanged. Escape or a right
 * click ends the tool through Deactivate, which hides the rectangle, drops the previews and fires
 * OnExit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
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
using UnityEngine;

namespace BoostPP
{
    /// <summary>
    /// Drag-select tool for groups. Draws a selection rectangle via BoostDragRectRenderer.
    /// Highlights what will be added on release.
    /// </summary>
    public class BoostGroupDragTool
    {
        private readonly EntitiesManager _entitiesManager;
        private readonly BoostDragRectRenderer _rectRenderer;

        private bool _active;
        /// <summary>
        /// Set by Activate; ApplyMatches looks the group up by this id only at release time.
        /// </summary>
        private int _groupId = -1;

        /// <summary>
        /// Both corners are screen pixels with the origin at the top-left, the same convention
        /// IsInScreenRect converts projected points into.
        /// </summary>
        private Vector2 _dragStartScreen;
        private Vector2 _dragCurrentScreen;
        private bool _dragStarted;

        /// <summary>
        /// Entity ids this tool has previewed, so it can remove exactly those highlights and skip
        /// re-adding ones already shown while the mouse moves.
        /// </summary>
        private readonly Dictionary<int, IRenderedEntity> _highlighted
            = new Dictionary<int, IRenderedEntity>();

        /// <summary>
        /// Entities inside the current rectangle; rebuilt on every recompute and emptied by
        /// ApplyMatches.
        /// </summary>
        private readonly List<IRenderedEntity> _matches
            = new List<IRenderedEntity>();

        public System.Action OnExit;
        public System.Action<string> OnStatusChanged;

        public bool IsActive { get { return _active; } }
        public int GroupId { get { return _groupId; } }

        public BoostGroupDragTool(EntitiesManager entitiesManager,
                                  BoostDragRectRenderer rectRenderer)
        {
            _entitiesManager = entitiesManager;
            _rectRenderer = rectRenderer;
        }

        /// <summary>
        /// Re-arming drops any drag in progress and removes previews left from an earlier session.
        /// </summary>
        public void Activate(int groupId)
        {
            _groupId = groupId;
            _active = true;
            _dragStarted = false;
            ClearLocalHighlights();
        }

        /// <summary>
        /// OnExit fires only when the tool was active, so a second Deactivate call stays silent;
        /// the status text is cleared either way.
        /// </summary>
        public void Deactivate()
        {
            bool wasActive = _active;
            _active = false;
            _dragStarted = false;
            _rectRenderer.Hide();
            ClearLocalHighlights();
            if (OnStatusChanged != null) OnStatusChanged("");
            if (wasActive && OnExit != null) OnExit();
        }

        public void UpdateInput()
        {
            if (!_active) return;

            // Cancel is checked first, so a drag aborted with Escape or a right click adds nothing
            // to the group.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                Deactivate();
                return;
            }

            if (!_dragStarted)
            {
                if (Input.GetMouseButtonDown(0))
                {
                    // Input.mousePosition counts Y from the bottom; subtracting it from
                    // Screen.height flips it to a top-left origin, e.g. y 100 on a 1080-pixel
                    // screen becomes 980.
                    _dragStartScreen = new Vector2(
                        Input.mousePosition.x,
                        Screen.height - Input.mousePosition.y);
                    _dragCurrentScreen = _dragStartScreen;
                    _dragStarted = true;
                    _rectRenderer.Show();
                    // The first match pass runs on the press itself; because the start point is
                    // also stored as the current point, the block below sees no movement in this
                    // frame and does not recompute.
                    ComputeMatchesAndUpdateHighlights();
                }
            }
            if (_dragStarted)
            {
                if (Input.GetMouseButton(0))
                {
                    Vector2 now = new Vector2(
                        Input.mousePosition.x,
                        Screen.height - Input.mousePosition.y);
                    // Recomputing only on movement avoids scanning every entity each frame while
                    // the mouse is held still.
                    if (now != _dragCurrentScreen)
                    {
                        _dragCurrentScreen = now;
                        _rectRenderer.SetRect(_dragStartScreen, now);
                        ComputeMatchesAndUpdateHighlights();
                    }
                }

                // ApplyMatches reads _matches before ClearLocalHighlights removes the yellow
                // previews, and resetting _dragStarted lets the next press begin a new rectangle.
                if (Input.GetMouseButtonUp(0))
                {
                    _rectRenderer.Hide();
                    _dragStarted = false;
                    int added = ApplyMatches();
                    ClearLocalHighlights();
                    if (OnStatusChanged != null)
                        OnStatusChanged(BoostPP.ModTranslation.GetFmt("Added {0} to group", added));
                }
            }
        }

        // ---- matching entities in screen rect ----

        private void ComputeMatchesAndUpdateHighlights()
        {
            // Matches start empty on each pass, so moving the rectangle off an entity drops it
            // from both the matches and the previews.
            _matches.Clear();

            // Min and Max normalise the corners, so dragging in any direction, such as from
            // bottom-right to top-left, gives the same bounds.
            float minX = Mathf.Min(_dragStartScreen.x, _dragCurrentScreen.x);
            float maxX = Mathf.Max(_dragStartScreen.x, _dragCurrentScreen.x);
            float minY = Mathf.Min(_dragStartScreen.y, _dragCurrentScreen.y);
            float maxY = Mathf.Max(_dragStartScreen.y, _dragCurrentScreen.y);

            // Without a main camera nothing can be projected; the matches stay empty and every
            // preview is removed.
            Camera cam = Camera.main;
            if (cam == null)
            {
                SyncHighlights(null);
                return;
            }

            // seenIds serves as the wanted set for SyncHighlights and keeps an entity found by
            // both loops from being added twice.
            var seenIds = new HashSet<int>();
            try
            {
                // Boostable static entities
                var statics = _entitiesManager.GetAllEntitiesOfType<IStaticEntity>();
                foreach (var ent in statics)
                {
                    // Only the entity's center tile is tested, so a large building counts only
                    // when its center lies inside the rectangle.
                    if (!BoostGroupPickPatch.IsBoostable(ent)) continue;
                    IRenderedEntity rented = ent as IRenderedEntity;
                    if (rented == null) continue;

                    Tile3i tile = ent.CenterTile;
                    if (IsInScreenRect(tile, cam, minX, maxX, minY, maxY))
                    {
                        _matches.Add(rented);
                        seenIds.Add(rented.Id.Value);
                    }
                }

                // Transports not already matched
                var transports = _entitiesManager.GetAllEntitiesOfType<Transport>();
                foreach (var ent in transports)
                {
                    if (seenIds.Contains(ent.Id.Value)) continue;
                    IRenderedEntity rented = ent as IRenderedEntity;
                    if (rented == null) continue;

                    Tile3i tile = ent.CenterTile;
                    if (IsInScreenRect(tile, cam, minX, maxX, minY, maxY))
                    {
                        _matches.Add(rented);
                        seenIds.Add(rented.Id.Value);
                    }
                }
            }
            catch (Exception) { }

            // An exception during the scan is swallowed, and whatever matched before it is still
            // previewed.
            SyncHighlights(seenIds);
        }

        private static bool IsInScreenRect(Tile3i tile, Camera cam,
                                           float minX, float maxX, float minY, float maxY)
        {
            // Tile coordinates are multiplied by 2, and the tile's Z goes on Unity's vertical Y
            // axis while the tile's Y goes on Unity's Z.
            Vector3 world = new Vector3(tile.X * 2f, tile.Z * 2f, tile.Y * 2f);
            Vector3 sp = cam.WorldToScreenPoint(world);
            // A negative depth means the point is behind the camera, so it is rejected even if its
            // projected X and Y fall inside the rectangle.
            if (sp.z < 0f) return false;
            // WorldToScreenPoint also counts Y from the bottom, so it is flipped the same way as
            // the mouse position.
            float screenY = Screen.height - sp.y;
            return sp.x >= minX && sp.x <= maxX && screenY >= minY && screenY <= maxY;
        }

        /// <summary>
        /// Brings the previews in line with the match set by difference: ids no longer wanted are
        /// removed, new matches get a yellow highlight, and ones already shown are left as they
        /// are. A null set clears every preview.
        /// </summary>
        private void SyncHighlights(HashSet<int> wanted)
        {
            if (wanted == null)
            {
                ClearLocalHighlights();
                return;
            }

            // Remove old highlights not in wanted set
            var toRemove = new List<int>();
            // Removals are gathered first because the dictionary cannot be changed while its keys
            // are enumerated.
            foreach (int id in _highlighted.Keys)
            {
                if (!wanted.Contains(id)) toRemove.Add(id);
            }
            foreach (int id in toRemove)
            {
                BoostHighlighter.RemoveOne(id);
                _highlighted.Remove(id);
            }

            // Add highlights for new wanted entities
            foreach (IRenderedEntity rented in _matches)
            {
                int id = rented.Id.Value;
                if (!_highlighted.ContainsKey(id))
                {
                    BoostHighlighter.HighlightEntity(id, rented, BoostHighlighter.PickYellow);
                    _highlighted[id] = rented;
                }
            }
        }

        /// <summary>
        /// Removes each highlight this tool recorded through BoostHighlighter, then forgets the
        /// ids.
        /// </summary>
        private void ClearLocalHighlights()
        {
            foreach (int id in _highlighted.Keys)
            {
                BoostHighlighter.RemoveOne(id);
            }
            _highlighted.Clear();
        }

        /// <summary>
        /// Returns how many entities were new to the group: with 5 matches of which 2 are already
        /// members, 3 are added and 3 is returned. BoostGroupStore.AddMember also takes each added
        /// entity out of any other group. A missing group adds nothing and returns 0.
        /// </summary>
        private int ApplyMatches()
        {
            BoostGroup group = BoostGroupStore.GetGroup(_groupId);
            if (group == null) { _matches.Clear(); return 0; }

            int added = 0;
            foreach (IRenderedEntity rented in _matches)
            {
                int id = rented.Id.Value;
                if (group.Members.Contains(id)) continue;
                BoostGroupStore.AddMember(_groupId, id);
                added++;
            }
            _matches.Clear();
            return added;
        }
    }
}
