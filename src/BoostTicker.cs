/*
 * Runs once per frame as a Unity component and drives the mod's timed work. It advances group
 * picking and the drag tool, and hands the "show members" highlight back to the selected group. It
 * retries pending boosts on a 3-second timer, runs a single cleanup and migration pass once level
 * time passes 20 seconds, and refreshes the overview window every half second. OnGUI draws a
 * centred banner while click or drag selection is active. Manager, Window and DragTool are public
 * fields assigned from outside.
 */
using System.Collections.Generic;
using Mafi.Core;
using Mafi.Core.Entities;
using UnityEngine;

namespace BoostPP;

public class BoostTicker : MonoBehaviour
{
    public BoostHudManager? Manager;
    public BoostOverviewWindow? Window;
    public BoostGroupDragTool? DragTool;

    private float _displayTimer;
    private float _retryTimer;
    private int _retryAttempts;
    private bool _cleanupDone;

    private void Update()
    {
        BoostGroupPickPatch.Tick();
        DragTool?.UpdateInput();

        // Follow a "show members" highlight to the inspected entity: once the inspector lands
        // on it, stop holding the selection highlight. Keyed on the inspected entity itself,
        // not the entity the mouse hovers.
        if (BoostHighlighter.JumpHoldId >= 0)
        {
            // Works in two phases. First it waits until the inspector shows the held entity, then
            // releases once the inspector moves to another entity. If the inspector never reaches
            // the held id, the hold stays. A JumpHoldId of -1 means no hold.
            int inspectedId = BoostHighlighter.CurrentInspectedEntityId();
            if (!BoostHighlighter.JumpConfirmed)
            {
                if (inspectedId == BoostHighlighter.JumpHoldId)
                    BoostHighlighter.JumpConfirmed = true;
            }
            else if (inspectedId != BoostHighlighter.JumpHoldId)
            {
                // Clearing the id and the confirmation together makes the next jump start again at
                // the waiting phase.
                BoostHighlighter.JumpHoldId = -1;
                BoostHighlighter.JumpConfirmed = false;
                var sel = BoostGroupStore.Selected;
                if (sel is not null && !sel.Locked)
                    BoostHighlighter.ShowGroup(sel); // restore the group highlight
            }
        }

        // Retry pending entries up to 5 times
        if (_retryAttempts < 5)
        {
            // Pending entries are retried at about 3, 6, 9, 12 and 15 seconds; after the fifth
            // attempt the timer stops advancing.
            _retryTimer += Time.deltaTime;
            if (_retryTimer >= 3f)
            {
                _retryTimer = 0f;
                _retryAttempts++;
                BoostManager.RetryPending();
            }
        }

        // After 20 seconds, run cleanup once to remove stale entries
        if (!_cleanupDone && Time.timeSinceLevelLoad > 20f)
        {
            // While Manager or its EntitiesManager is still null, this whole block is retried
            // every frame, because _cleanupDone is set only inside it.
            var entMgr = Manager?.EntitiesManager;
            if (entMgr is not null)
            {
                BoostManager.CleanupStale();
                TransportSpeedPatch.CleanupStale(entMgr);
                // A group member is kept only if the EntitiesManager can still resolve its id as
                // an entity.
                BoostGroupStore.CleanupStaleMembers(id =>
                    entMgr.TryGetEntity<IEntity>(new EntityId(id), out _));

                // One-time migration: hand every boosted entity id to the group store so
                // ungrouped ones can be given a group, once all stores are loaded.
                var ids = new HashSet<int>();
                // A HashSet merges ids found in more than one of the three boost sources, so
                // MigrateUngrouped sees each id once.
                foreach (var kv in BoostManager.BoostDict) ids.Add(kv.Key.Value);
                foreach (var kv in TransportSpeedPatch.Multipliers) ids.Add(kv.Key);
                foreach (var kv in ThroughputBoostPatch.Multipliers) ids.Add(kv.Key);
                BoostGroupStore.MigrateUngrouped(ids);
                _cleanupDone = true;
            }
        }

        if (Manager is null)
            return;

        // Leftover time past 0.5 seconds is dropped when the timer resets, so refreshes happen at
        // intervals of at least half a second.
        _displayTimer += Time.deltaTime;
        if (_displayTimer < 0.5f)
            return;

        _displayTimer = 0f;
        Manager.RefreshWindowNow();
    }

    private static GUIStyle? _hintStyle;
    private static Texture2D? _hintBg;

    private void OnGUI()
    {
        // One overlay banner for both group-selection modes (click and drag box).
        if (!BoostGroupPickPatch.PickModeActive && !(DragTool is not null && DragTool.IsActive))
            return;

        // The style and its 1x1 background texture are built once and kept in statics for all
        // later frames.
        if (_hintStyle is null)
        {
            _hintBg = new Texture2D(1, 1);
            _hintBg.SetPixel(0, 0, new Color(0.10f, 0.13f, 0.16f, 0.92f));
            _hintBg.Apply();
            _hintStyle = new GUIStyle
            {
                fontSize = 15,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
            };
            _hintStyle.normal.textColor = Color.white;
            _hintStyle.normal.background = _hintBg;
            _hintStyle.padding = new RectOffset(18, 18, 10, 10);
        }

        bool drag = DragTool is not null && DragTool.IsActive;
        // Drag mode takes precedence when both modes are active. drag is true only when DragTool
        // is non-null, which the ! relies on.
        int gid = drag ? DragTool!.GroupId : BoostGroupPickPatch.PickGroupId;
        var g = BoostGroupStore.GetGroup(gid);
        string msg;
        if (drag)
        {
            msg = g is not null
                ? ModTranslation.GetFmt("BOOST++ — drag-selecting entities for '{0}' — drag to add, Esc to finish", g.Name)
                : ModTranslation.Get("BOOST++ — drag-selecting entities — drag to add, Esc to finish");
        }
        else
        {
            msg = g is not null
                ? ModTranslation.GetFmt("BOOST++ — selecting entities for '{0}' — click to add, Esc to finish", g.Name)
                : ModTranslation.Get("BOOST++ — selecting entities — click to add, Esc to finish");
        }
        // Any pick feedback is appended after the mode text on the same line.
        string feedback = BoostGroupPickPatch.GetFeedback();
        if (feedback.Length > 0)
            msg += "      " + feedback;
        var content = new GUIContent(msg);
        var size = _hintStyle!.CalcSize(content);
        // Centres the banner horizontally at its measured width, at a fixed 54 pixels from the top
        // of the screen.
        float x = (UnityEngine.Screen.width - size.x) / 2f;
        float y = 54f;
        GUI.Label(new Rect(x, y, size.x, size.y), content, _hintStyle);
    }
}
