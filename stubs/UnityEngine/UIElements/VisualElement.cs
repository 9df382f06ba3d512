// Stand-in for Unity UI Toolkit's element tree, focus, scheduler and the few built-in controls the mod uses.
// Written for this mod's stand-in host; it is not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }
    }

    public class VisualElement : Focusable, IResolvedStyle, IVisualElementScheduler
    {
        private readonly List<VisualElement> m_children = new List<VisualElement>();
        private IPanel m_panel;
        internal Rect m_world;

        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public InlineStyle style { get; } = new InlineStyle();
        public IResolvedStyle resolvedStyle => this;
        /// <summary>Set by the panel's layout pass, in panel coordinates (top-left origin).</summary>
        public Rect worldBound => m_world;
        public IPanel panel => m_panel;
        public VisualElement parent { get; private set; }
        public virtual VisualElement contentContainer => this;
        public IVisualElementScheduler schedule => this;

        float IResolvedStyle.width => m_world.width;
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
        public void SendEvent(EventBase e)
        {
            if (e == null || m_panel == null) return;
            e.target ??= this;
            EventBase.Dispatch(e);
        }

        /// <summary>Shown when neither it nor an ancestor has display None.</summary>
        internal bool IsDisplayed()
        {
            for (var e = this; e != null; e = e.parent) if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        public void Focus()
        {
            if (m_panel != null && focusable && IsDisplayed()) m_panel.focusController.SwitchFocus(this);
        }

        public void Blur()
        {
            if (m_panel != null && m_panel.focusController.focusedElement == this) m_panel.focusController.SwitchFocus(null);
        }

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent) => new ScheduledItem(this, timerUpdateEvent);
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
            old?.SendEvent(FocusOutEvent.GetPooled());
            m_focused = to;
            to?.SendEvent(FocusInEvent.GetPooled());
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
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

        /// <summary>Setting a different value sends a ChangeEvent&lt;string&gt;.</summary>
        public string value
        {
            get => m_value;
            set
            {
                string prev = m_value;
                SetValueWithoutNotify(value);
                if (prev == m_value) return;
                var e = ChangeEvent<string>.GetPooled();
                e.newValue = m_value;
                SendEvent(e);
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
            contentViewport = new VisualElement();
            m_content = new VisualElement();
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
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    /// <summary>A scheduled action; it runs by the clock (Time.time in ms) while its element is on a panel.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> s_items = new List<ScheduledItem>();
        private static long Now => (long)(Time.time * 1000f);
        private readonly VisualElement m_element;
        private readonly Action m_action;
        private long m_next = Now, m_interval;
        private Func<bool> m_until;

        public ScheduledItem(VisualElement element, Action action) { m_element = element; m_action = action; s_items.Add(this); }
        public IVisualElementScheduledItem Every(long intervalMs) { m_interval = intervalMs; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { m_until = stopCondition; return this; }

        /// <summary>Runs the due items once; a one-shot item ends after running, a repeating one is due again after its interval until its stop condition holds.</summary>
        internal static void Run()
        {
            long now = Now;
            foreach (var item in s_items.ToArray())
            {
                if (item.m_until != null && item.m_until()) { s_items.Remove(item); continue; }
                if (item.m_element.panel == null || now < item.m_next) continue;
                if (item.m_interval > 0) item.m_next = now + item.m_interval; else s_items.Remove(item);
                try { item.m_action(); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>While an element holds the mouse, the panel sends it every mouse event.</summary>
    public static class MouseCaptureController
    {
        internal static VisualElement s_captured;
        public static void CaptureMouse(this IEventHandler handler) { if (handler is VisualElement v && v.panel != null) s_captured = v; }
        public static void ReleaseMouse(this IEventHandler handler) { if (s_captured == handler) s_captured = null; }
    }
}
