// Stand-in for the host game's UI (assembly Mafi.Unity), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Text;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit
{
    /// <summary>The screen's UI tree: a panel the size of the screen.</summary>
    public class UiRoot
    {
        public RuntimePanel Panel { get; } = new RuntimePanel();
        public VisualElement RootElement => Panel.visualTree;

        /// <summary>Stand-in only: whether a shown UI element is under the point (panel coordinates).</summary>
        public bool IsOverUi(Vector2 panelPosition) => Panel.Pick(panelPosition) != null;
    }
}

namespace Mafi.Unity.Ui.Hud
{
    using Mafi.Unity.UiToolkit;

    /// <summary>The HUD: at the top right, the toolbar beside the calendar (game-speed toggles).</summary>
    public class HudController
    {
        private readonly UiComponent m_calendarControls;

        public HudController(UiRoot uiRoot)
        {
            var toolbar = new Row(new Px(4));
            var buttons = new List<ButtonText>();
            foreach (string text in new[] { "||", ">", ">>", ">>>" })
            {
                ButtonText button = null;
                button = new ButtonText(Button.ToggleGroup, UiText.From(text), () =>
                {
                    foreach (ButtonText b in buttons) b.Selected(b == button);
                }).Width(48);
                buttons.Add(button);
                toolbar.Add(button);
            }
            buttons[1].Selected(true);
            toolbar.RootElement.style.position = Position.Absolute;
            toolbar.RootElement.style.left = Screen.width - 320f;
            toolbar.RootElement.style.top = 8f;
            toolbar.Width(300).Height(36);
            m_calendarControls = toolbar;
            uiRoot.RootElement.Add(toolbar.RootElement);
        }
    }
}

namespace Mafi.Unity.UiStatic
{
    public static class UiScaleHelper
    {
        /// <summary>The mouse in the UI's coordinates (those of worldBound: top-left origin).</summary>
        public static Vector2 MousePosition
            => new(UnityEngine.Input.mousePosition.x, Screen.height - UnityEngine.Input.mousePosition.y);
    }
}

namespace Mafi.Unity
{
    public interface IRootEscapeHandler
    {
        /// <summary>True when the Escape press was handled; false passes it to the next handler.</summary>
        bool OnEscape();
    }

    public interface IRootEscapeManager
    {
        void AddRootEscapeHandler(IRootEscapeHandler handler);
        void ClearRootEscapeHandler(IRootEscapeHandler handler);
    }

    /// <summary>
    /// A stack of Escape handlers. On an Escape press in a frame the top handler's OnEscape runs, then the
    /// next ones while they return false.
    /// </summary>
    public class RootEscapeManager : IRootEscapeManager
    {
        private readonly List<IRootEscapeHandler> m_stack = new();

        /// <summary>Stand-in only: the handlers, bottom first.</summary>
        public IReadOnlyList<IRootEscapeHandler> Handlers => m_stack;

        public RootEscapeManager()
        {
            FrameHook.Attach("RootEscapeManager", () =>
            {
                if (UnityEngine.Input.GetKeyDown(KeyCode.Escape)) HandleEscape();
            });
        }

        public void AddRootEscapeHandler(IRootEscapeHandler handler)
        {
            m_stack.Remove(handler);
            m_stack.Add(handler);
        }

        public void ClearRootEscapeHandler(IRootEscapeHandler handler)
        {
            int index = m_stack.LastIndexOf(handler);
            if (index < 0) return;
            if (index != m_stack.Count - 1) Log.Error("Clearing esc handlers out of order");
            m_stack.RemoveAt(index);
        }

        /// <summary>Runs the handlers from the top down until one returns true. Returns whether one did.</summary>
        public bool HandleEscape()
        {
            var handlers = new List<IRootEscapeHandler>(m_stack);
            for (int i = handlers.Count - 1; i >= 0; i--)
                if (handlers[i].OnEscape()) return true;
            return false;
        }
    }

    /// <summary>Stand-in only: runs an action every frame (Update) from a GameObject of its own.</summary>
    internal sealed class FrameHook : MonoBehaviour
    {
        private Action m_tick;

        internal static void Attach(string name, Action tick)
        {
            var go = new GameObject(name);
            go.AddComponent<FrameHook>().m_tick = tick;
        }

        private void Update() => m_tick?.Invoke();
    }

    /// <summary>Stand-in only: a text dump of a UI tree, one element a line.</summary>
    public static class UiDump
    {
        /// <summary>Each line: indentation by depth, the component type (or element type), its text in quotes, [hidden].</summary>
        public static string Dump(VisualElement root)
        {
            var sb = new StringBuilder();
            write(sb, root, 0, false);
            return sb.ToString();
        }

        private static void write(StringBuilder sb, VisualElement e, int depth, bool hiddenAbove)
        {
            bool hidden = hiddenAbove || e.resolvedStyle.display == DisplayStyle.None;
            UiComponent component = UiComponent.OfElement(e);
            string text = e is TextField field ? field.value : e is TextElement te ? te.text : component?.DumpText;
            sb.Append(' ', depth * 2).Append(component != null ? component.GetType().Name : e.GetType().Name);
            if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text).Append('"');
            if (hidden) sb.Append(" [hidden]");
            sb.AppendLine();
            foreach (VisualElement child in e.Children()) write(sb, child, depth + 1, hidden);
        }
    }
}
