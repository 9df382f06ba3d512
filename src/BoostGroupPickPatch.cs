/*
 * Adds a click-to-toggle mode for group membership. While PickModeActive is set, a Harmony prefix
 * keeps the game's inspector from opening, and Tick, called each frame, turns a left click on a
 * boostable entity into adding it to or removing it from group PickGroupId. Short feedback texts
 * are kept for 2.5 seconds and read back through GetFeedback.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Buildings.Offices;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Waste;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui;
using UnityEngine;

namespace BoostPP
{
    public static class BoostGroupPickPatch
    {
        /// <summary>
        /// While true, Tick routes left clicks to TryPickAndAdd and the prefix blocks the
        /// inspector.
        /// </summary>
        public static bool PickModeActive;
        public static int PickGroupId = -1;
        public static CursorPickingManager Picker;

        private static float s_feedbackUntil;
        private static string s_feedback = "";

        /// <summary>
        /// Looks up the public instance method TryActivate by reflection; if it is not found or
        /// patching throws, the inspector is left unpatched.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo tryActivate = typeof(InspectorsManager).GetMethod(
                    "TryActivate", BindingFlags.Public | BindingFlags.Instance);
                if (tryActivate != null)
                {
                    harmony.Patch(tryActivate,
                        prefix: new HarmonyMethod(typeof(BoostGroupPickPatch).GetMethod(
                            "TryActivatePrefix", BindingFlags.Public | BindingFlags.Static)));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so the inspector stays
        /// closed while pick mode is on.
        /// </summary>
        public static bool TryActivatePrefix()
        {
            return !PickModeActive;
        }

        public static void Tick()
        {
            if (!PickModeActive) return;
            if (Input.GetMouseButtonDown(0)) TryPickAndAdd();
        }

        /// <summary>
        /// Clicking a member removes it and its highlight; clicking a non-member adds it, which
        /// AddMember also takes out of any other group, and highlights it yellow. Nothing happens
        /// without a Picker, a hit or a valid group.
        /// </summary>
        private static void TryPickAndAdd()
        {
            if (Picker == null) return;
            try
            {
                IRenderedEntity ent;
                bool ok = Picker.TryPickEntity(out ent);
                if (!ok || ent == null) return;
                if (!IsBoostable(ent))
                {
                    SetFeedback(ModTranslation.Get("Not a boostable entity"));
                    return;
                }
                BoostGroup g = BoostGroupStore.GetGroup(PickGroupId);
                if (g == null) return;
                int id = ent.Id.Value;

                if (g.Members.Contains(id))
                {
                    BoostGroupStore.RemoveMember(g.Id, id);
                    BoostHighlighter.RemoveOne(id);
                    SetFeedback(ModTranslation.GetFmt("Removed from {0}", g.Name));
                }
                else
                {
                    BoostGroupStore.AddMember(g.Id, id);
                    BoostHighlighter.HighlightEntity(id, ent, BoostHighlighter.PickYellow);
                    SetFeedback(ModTranslation.GetFmt("Added to {0}", g.Name));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The drag tool uses this too, so both tools accept the same eight entity types.
        /// </summary>
        public static bool IsBoostable(object entity)
        {
            return entity is Machine || entity is OfficeBuilding
                || entity is OreSortingPlant || entity is WasteSortingPlant
                || entity is Transport || entity is Sorter || entity is Lift
                || entity is MiniZipper;
        }

        private static void SetFeedback(string msg)
        {
            s_feedback = msg;
            // Time.timeSinceLevelLoad is used, so a message set at 10.0 s shows until 12.5 s.
            s_feedbackUntil = Time.timeSinceLevelLoad + 2.5f;
        }

        public static string GetFeedback()
        {
            return Time.timeSinceLevelLoad < s_feedbackUntil ? s_feedback : "";
        }
    }
}
