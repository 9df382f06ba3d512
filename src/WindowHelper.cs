using System.Runtime.CompilerServices;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace BoostPP;

/// <summary>
/// Lets the player move a window by dragging its header. Each window gets its handlers once,
/// however often MakeDraggable is called for it.
/// </summary>
public static class WindowHelper
{
    private sealed class DragState { public bool Dragging; public Vector2 StartMouse; public float StartLeft, StartTop; }

    private static readonly ConditionalWeakTable<Window, DragState> s_windows = new ConditionalWeakTable<Window, DragState>();

    public static void MakeDraggable(Window window)
    {
        if (s_windows.TryGetValue(window, out _)) return;
        var state = new DragState();
        s_windows.Add(window, state);
        VisualElement header = window.HeaderElement;
        VisualElement root = window.RootElement;

        header.RegisterCallback<MouseDownEvent>(evt => {
            if (evt.button != 0) return;
            state.Dragging = true;
            state.StartMouse = evt.mousePosition;
            state.StartLeft = root.style.left.value.value;
            state.StartTop = root.style.top.value.value;
            // With the mouse captured, moves and the release reach the header even off it.
            header.CaptureMouse();
        });
        header.RegisterCallback<MouseMoveEvent>(evt => {
            if (!state.Dragging) return;
            // A lost capture sends no MouseUpEvent; the left button being up ends the drag then.
            if ((evt.pressedButtons & 1) == 0) { state.Dragging = false; return; }
            // Moves by the mouse delta since the press, so the grab point stays under the cursor.
            Vector2 delta = evt.mousePosition - state.StartMouse;
            root.style.left = state.StartLeft + delta.x;
            root.style.top = state.StartTop + delta.y;
        });
        header.RegisterCallback<MouseUpEvent>(evt => {
            state.Dragging = false;
            header.ReleaseMouse();
        });
    }
}
