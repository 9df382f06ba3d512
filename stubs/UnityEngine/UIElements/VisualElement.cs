// Stand-in for Unity UI Toolkit's element tree, focus, scheduler and the few built-in controls the mod uses.
// Written for this mod's stand-in host; it is not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public abstract FocusController focusController { get; }
        public abstract void Focus();
        public abstract void Blur();
    }

    public class VisualElement : Focusable, IResolvedStyle, IVisualElementScheduler
    {
        private readonly List<VisualElement> m_children = new List<VisualElement>();
        private IPanel m_panel;
        internal Rect m_world, m_layout;

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public IResolvedStyle resolvedStyle => this;
        /// <summary>Set by the panel's layout pass: in panel coordinates (top-left origin) and relative to the parent.</summary>
        public Rect worldBound => m_world;
        public Rect layout => m_layout;
        public IPanel panel => m_panel;
        public VisualElement parent { get; private set; }
        public virtual VisualElement contentContainer => this;
        public IVisualElementScheduler schedule => this;
        public override FocusController focusController => m_panel?.focusController;

        float IResolvedStyle.width => m_world.width;
        float IResolvedStyle.height => m_world.height;
        float IResolvedStyle.left => m_layout.x;
        float IResolvedStyle.top => m_layout.y;
        DisplayStyle IResolvedStyle.display => style.display.Or(DisplayStyle.Flex);

        // ---- the tree (logical children live in contentContainer) ----
        public int childCount => contentContainer.m_children.Count;
        public VisualElement this[int index] => contentContainer.m_children[index];
        public IEnumerable<VisualElement> Children() => contentContainer.m_children.ToArray();
        public int IndexOf(VisualElement element) => contentContainer.m_children.IndexOf(element);
        public void Add(VisualElement child) => Insert(childCount, child);
        public void Insert(int index, VisualElement child)
        {
            var host = contentContainer;
            if (host != this) host.Insert(index, child); else HierarchyInsert(index, child);
        }
        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child.parent == this && m_children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            m_children.Insert(index, child);
            child.parent = this;
            child.SetPanel(m_panel);
        }
        public void Remove(VisualElement child)
        {
            if (child?.parent != contentContainer) throw new ArgumentException("This VisualElement is not my child");
            child.RemoveFromHierarchy();
        }
        public void RemoveAt(int index) => Remove(this[index]);
        public void Clear() { foreach (var c in Children()) c.RemoveFromHierarchy(); }
        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent.m_children.Remove(this);
            parent = null;
            SetPanel(null);
        }
        /// <summary>True when this element is an ancestor of the child.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child?.parent; e != null; e = e.parent) if (e == this) return true;
            return false;
        }
        internal List<VisualElement> HierarchyChildren => m_children;

        internal void SetPanel(IPanel p)
        {
            if (m_panel == p) return;
            if (p == null && m_panel?.focusController.focusedElement == this) m_panel.focusController.m_focused = null;
            if (p == null && MouseCaptureController.s_captured == this) MouseCaptureController.s_captured = null;
            m_panel = p;
            foreach (var c in m_children) c.SetPanel(p);
        }

        // ---- events and focus ----
        /// <summary>As Unity: only an element on a panel receives events.</summary>
        public override void SendEvent(EventBase e)
        {
            if (e == null || m_panel == null) return;
            e.target ??= this;
            EventBase.Dispatch(e);
        }

        /// <summary>Shown when neither it nor an ancestor has display None.</summary>
        internal bool IsDisplayed()
        {
            for (var e = this; e != null; e = e.parent) if (e.style.display.Or(DisplayStyle.Flex) == DisplayStyle.None) return false;
            return true;
        }

        public override void Focus()
        {
            if (m_panel != null && focusable && IsDisplayed()) m_panel.focusController.SwitchFocus(this);
        }

        public override void Blur()
        {
            if (m_panel != null && m_panel.focusController.focusedElement == this) m_panel.focusController.SwitchFocus(null);
        }

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent) => new ScheduledItem(this, timerUpdateEvent);

        public override string ToString() => GetType().Name + (name != null ? " " + name : "");
    }

    public class FocusController
    {
        internal VisualElement m_focused;
        public Focusable focusedElement => m_focused;

        /// <summary>FocusOut to the old element, then FocusIn to the new one.</summary>
        internal void SwitchFocus(VisualElement to)
        {
            var old = m_focused;
            if (old == to) return;
            if (old != null) { var e = FocusOutEvent.GetPooled(); e.relatedTarget = to; old.SendEvent(e); }
            m_focused = to;
            if (to != null) { var e = FocusInEvent.GetPooled(); e.relatedTarget = old; to.SendEvent(e); }
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public class TextField : VisualElement
    {
        private sealed class Edition : ITextEdition
        {
            public string placeholder { get; set; } = "";
        }
        private string m_value = "";
        private bool m_allSelected;

        public TextField() { focusable = true; }
        public ITextEdition textEdition { get; } = new Edition();
        public string text => m_value;

        /// <summary>Setting a different value sends a ChangeEvent&lt;string&gt;.</summary>
        public string value
        {
            get => m_value;
            set
            {
                string prev = m_value;
                SetValueWithoutNotify(value);
                if (prev != m_value) SendEvent(ChangeEvent<string>.GetPooled(prev, m_value));
            }
        }

        public void SetValueWithoutNotify(string newValue) => m_value = newValue ?? "";

        /// <summary>Selects the whole text: the next typed character replaces it.</summary>
        public void SelectAll() => m_allSelected = true;

        /// <summary>Typing: a printable character is inserted at the end (or replaces the selection), Backspace deletes.</summary>
        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is FocusOutEvent) m_allSelected = false;
            if (!(evt is KeyDownEvent k)) return;
            string baseText = m_allSelected ? "" : m_value;
            if (k.character == '\b') value = m_allSelected || baseText.Length == 0 ? "" : baseText.Substring(0, baseText.Length - 1);
            else if (k.character >= ' ') value = baseText + k.character;
            else return;
            m_allSelected = false;
        }
    }

    /// <summary>ScrollView > contentViewport > contentContainer; added children go to the content container.</summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement m_content;
        public ScrollView()
        {
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            m_content = new VisualElement { name = "unity-content-container" };
            HierarchyInsert(0, contentViewport);
            contentViewport.HierarchyInsert(0, m_content);
        }
        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => m_content ?? this;
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        IVisualElementScheduledItem Every(long intervalMs);
    }

    /// <summary>A scheduled action; it runs by the clock (Time.time in ms) while its element is on a panel.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> s_items = new List<ScheduledItem>();
        private static long Now => (long)(Time.time * 1000f);
        private readonly Action m_action;
        private long m_next, m_interval;

        public ScheduledItem(VisualElement element, Action action) { this.element = element; m_action = action; Resume(); }
        public VisualElement element { get; }
        public bool isActive => s_items.Contains(this);
        public void Resume() { m_next = Now; if (!isActive) s_items.Add(this); }
        public void Pause() => s_items.Remove(this);
        public IVisualElementScheduledItem Every(long intervalMs) { m_interval = intervalMs; return this; }

        /// <summary>Runs the due items once; a one-shot item ends after running, a repeating one is due again after its interval.</summary>
        internal static void Run()
        {
            long now = Now;
            foreach (var item in s_items.ToArray())
            {
                if (item.element.panel == null || now < item.m_next || !item.isActive) continue;
                if (item.m_interval > 0) item.m_next = now + item.m_interval; else item.Pause();
                try { item.m_action(); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>While an element holds the mouse, the panel sends it every mouse event.</summary>
    public static class MouseCaptureController
    {
        internal static VisualElement s_captured;
        public static bool HasMouseCapture(this IEventHandler handler) => s_captured == handler;
        public static void CaptureMouse(this IEventHandler handler) { if (handler is VisualElement v && v.panel != null) s_captured = v; }
        public static void ReleaseMouse(this IEventHandler handler) { if (s_captured == handler) s_captured = null; }
    }

    public static class UQueryExtensions
    {
        /// <summary>The first element of type T (this one included, then depth first) with the name, if given.</summary>
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name)) return t;
            foreach (var c in e.HierarchyChildren)
                if (c.Q<T>(name) is T found) return found;
            return null;
        }
    }
}
