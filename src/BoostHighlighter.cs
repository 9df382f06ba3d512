/*
 * Drives the game's entity highlight overlay for the boost tools. s_highlights maps each entity id
 * to the key the renderer returned, so an entity carries at most one highlight from here and can
 * be removed by id later. Renderer and Entities are assigned from outside, and while a needed one
 * is null the highlighting calls do nothing. ShowGroup updates the overlay by difference for one
 * group, ShowAllGroups rebuilds it for every group, and HighlightOnly leaves a single entity lit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Unity.Entities;

namespace BoostPP
{
    public static class BoostHighlighter
    {
        // Semi-transparent so the entity stays visible.
        public static readonly ColorRgba PickYellow = new ColorRgba(255, 226, 20, 210);

        // Pastel group colors (R, G, B, A).
        private static readonly ColorRgba[] GroupColors = new[]
        {
            new ColorRgba(95, 207, 133, 165),  // green
            new ColorRgba(232, 160, 95, 165),  // amber
            new ColorRgba(95, 159, 207, 165),  // blue
            new ColorRgba(207, 95, 159, 165),  // magenta
            new ColorRgba(207, 199, 95, 165),  // yellow
            new ColorRgba(160, 130, 210, 165), // purple
            new ColorRgba(75, 200, 185, 165),  // teal
            new ColorRgba(210, 90, 90, 165),   // red
            new ColorRgba(90, 200, 220, 165),  // cyan
            new ColorRgba(165, 210, 85, 165),  // lime
            new ColorRgba(235, 110, 85, 165),  // coral
            new ColorRgba(95, 95, 215, 165),   // indigo
            new ColorRgba(105, 215, 165, 165), // mint
            new ColorRgba(235, 195, 65, 165),  // gold
            new ColorRgba(115, 175, 235, 165), // sky blue
            new ColorRgba(185, 155, 225, 165), // lavender
            new ColorRgba(215, 95, 125, 165),  // rose
            new ColorRgba(215, 215, 210, 165), // light grey
        };

        /// <summary>
        /// Entity id to the key AddHighlight returned, which RemoveHighlight needs later.
        /// </summary>
        private static readonly Dictionary<int, ulong> s_highlights = new Dictionary<int, ulong>();
        /// <summary>
        /// The group and color the current overlay was built for; ShowGroup rebuilds from scratch
        /// when either differs, and ClearAll resets both to -1 so the next ShowGroup always
        /// rebuilds.
        /// </summary>
        private static int s_shownGroupId = -1;
        private static int s_shownColorIndex = -1;
        public static EntitiesRenderingManager Renderer;
        public static EntitiesManager Entities;
        /// <summary>
        /// While this is 0 or more, ShowGroup leaves the overlay alone; SetJumpHold sets it and
        /// resets JumpConfirmed.
        /// </summary>
        public static int JumpHoldId = -1;
        public static bool JumpConfirmed;

        public static object InspectorsManagerObj; // InspectorsManager instance
        private static MethodInfo s_getActiveEntity;

        public static void SetJumpHold(int id)
        {
            JumpHoldId = id;
            JumpConfirmed = false;
        }

        /// <summary>
        /// Looks up GetFirstActiveEntityOrNull by reflection once and caches it; a failed lookup is
        /// tried again on the next call. Returns -1 without a manager, without an inspected entity,
        /// or on any error.
        /// </summary>
        public static int CurrentInspectedEntityId()
        {
            try
            {
                if (InspectorsManagerObj == null) return -1;
                if (s_getActiveEntity == null)
                    s_getActiveEntity = InspectorsManagerObj.GetType().GetMethod(
                        "GetFirstActiveEntityOrNull", BindingFlags.Instance | BindingFlags.Public);
                if (s_getActiveEntity == null) return -1;
                object entObj = s_getActiveEntity.Invoke(InspectorsManagerObj, null);
                IEntity ent = entObj as IEntity;
                return ent != null ? ent.Id.Value : -1;
            }
            catch (Exception) { return -1; }
        }

        public static ColorRgba GroupColor(int colorIndex)
        {
            // The double modulo keeps negative indexes in range: -1 gives 17 and 18 gives 0.
            return GroupColors[((colorIndex % GroupColors.Length) + GroupColors.Length) % GroupColors.Length];
        }

        /// <summary>
        /// An earlier highlight for the same id is removed first, so changing an entity's color
        /// replaces it rather than stacking two. Failures are swallowed.
        /// </summary>
        public static void HighlightEntity(int entityId, IRenderedEntity entity, ColorRgba color)
        {
            if (Renderer == null) return;
            try
            {
                ulong oldKey;
                if (s_highlights.TryGetValue(entityId, out oldKey))
                    Renderer.RemoveHighlight(oldKey);
                ulong key = Renderer.AddHighlight(entity, color);
                s_highlights[entityId] = key;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// ClearAll also forgets which group was shown, so a following ShowGroup rebuilds its whole
        /// overlay.
        /// </summary>
        public static void HighlightOnly(int entityId, ColorRgba color)
        {
            ClearAll();
            IRenderedEntity r = Resolve(entityId);
            if (r != null) HighlightEntity(entityId, r, color);
        }

        /// <summary>
        /// The entry is dropped even when Renderer is null, so the map keeps no id this class was
        /// asked to remove.
        /// </summary>
        public static void RemoveOne(int entityId)
        {
            ulong key;
            if (s_highlights.TryGetValue(entityId, out key))
            {
                if (Renderer != null)
                {
                    try { Renderer.RemoveHighlight(key); } catch (Exception) { }
                }
                s_highlights.Remove(entityId);
            }
        }

        /// <summary>
        /// The map is cleared even without a Renderer.
        /// </summary>
        public static void ClearAll()
        {
            s_shownGroupId = -1;
            s_shownColorIndex = -1;
            if (Renderer != null)
            {
                foreach (KeyValuePair<int, ulong> kv in s_highlights)
                {
                    try { Renderer.RemoveHighlight(kv.Value); } catch (Exception) { }
                }
            }
            s_highlights.Clear();
        }

        /// <summary>Desired state: highlight exactly group members (group color).</summary>
        public static void ShowGroup(BoostGroup g)
        {
            if (Renderer == null || Entities == null) return;
            if (JumpHoldId >= 0) return; // yellow pick in progress

            // A change of group or of its color clears everything first, so colors from the
            // previous overlay are not mixed in.
            if (g.Id != s_shownGroupId || g.ColorIndex != s_shownColorIndex)
            {
                ClearAll();
                s_shownGroupId = g.Id;
                s_shownColorIndex = g.ColorIndex;
            }

            ColorRgba color = GroupColor(g.ColorIndex);

            // remove entities no longer member
            var remove = new List<int>();
            foreach (var kv in s_highlights)
            {
                if (!g.Members.Contains(kv.Key)) remove.Add(kv.Key);
            }
            foreach (int id in remove)
            {
                try { Renderer.RemoveHighlight(s_highlights[id]); } catch (Exception) { }
                s_highlights.Remove(id);
            }

            // add missing members
            foreach (int id in g.Members)
            {
                // Ids already in the map are kept as they are, whatever color they got, so a
                // member highlighted yellow elsewhere stays yellow until a clear; ids that no
                // longer resolve to an entity get no highlight.
                if (s_highlights.ContainsKey(id)) continue;
                IRenderedEntity r = Resolve(id);
                if (r != null) HighlightEntity(id, r, color);
            }
        }

        /// <summary>Show all groups + pick-yellow members.</summary>
        public static void ShowAllGroups(int pickGroupId)
        {
            // Starts from an empty overlay each time; an entity listed in two groups ends up with
            // the later group's color because HighlightEntity replaces.
            ClearAll();
            if (Renderer == null || Entities == null) return;
            foreach (BoostGroup g in BoostGroupStore.Groups)
            {
                ColorRgba color = g.Id == pickGroupId ? PickYellow : GroupColor(g.ColorIndex);
                foreach (int id in g.Members)
                {
                    IRenderedEntity r = Resolve(id);
                    if (r != null) HighlightEntity(id, r, color);
                }
            }
        }

        /// <summary>
        /// Tries the boostable types in a fixed order and returns the first hit; an id of any other
        /// type, or one that no longer exists, gives null.
        /// </summary>
        private static IRenderedEntity Resolve(int id)
        {
            if (Entities == null) return null;
            EntityId eid = new EntityId(id);
            try
            {
                Transport transport; if (Entities.TryGetEntity<Transport>(eid, out transport)) return transport;
                Machine machine; if (Entities.TryGetEntity<Machine>(eid, out machine)) return machine;
                OfficeBuilding office; if (Entities.TryGetEntity<OfficeBuilding>(eid, out office)) return office;
                OreSortingPlant ore; if (Entities.TryGetEntity<OreSortingPlant>(eid, out ore)) return ore;
                WasteSortingPlant waste; if (Entities.TryGetEntity<WasteSortingPlant>(eid, out waste)) return waste;
                Sorter srt; if (Entities.TryGetEntity<Sorter>(eid, out srt)) return srt;
                Lift lf; if (Entities.TryGetEntity<Lift>(eid, out lf)) return lf;
                MiniZipper mz; if (Entities.TryGetEntity<MiniZipper>(eid, out mz)) return mz;
            }
            catch (Exception) { }
            return null;
        }
    }
}
