// Stand-in for a Unity UI Toolkit runtime panel: picking, input to UI events, and a plain layout pass.
// Written for this mod's stand-in host; it is not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        FocusController focusController { get; }
    }

    /// <summary>Stand-in only: a live panel covering the screen; the frame loop feeds it input, runs its
    /// scheduled items and lays it out.</summary>
    public sealed class RuntimePanel : IPanel
    {
        internal static readonly List<RuntimePanel> s_live = new List<RuntimePanel>();
        private readonly Dictionary<VisualElement, float> m_intrinsic = new Dictionary<VisualElement, float>();
        private readonly List<VisualElement> m_changed = new List<VisualElement>();
        private readonly VisualElement[] m_pressed = new VisualElement[3];
        private List<VisualElement> m_hoverChain = new List<VisualElement>();
        private Vector2 m_lastMouse = new Vector2(float.NaN, float.NaN);

        public RuntimePanel()
        {
            visualTree = new VisualElement { pickingMode = PickingMode.Ignore };
            focusController = new FocusController();
            visualTree.SetPanel(this);
            s_live.Add(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }

        /// <summary>The topmost shown element with picking mode Position under the point (panel coordinates).</summary>
        public VisualElement Pick(Vector2 point) => PickIn(visualTree, point);

        private static VisualElement PickIn(VisualElement e, Vector2 p)
        {
            if (!Shown(e)) return null;
            var kids = e.HierarchyChildren;
            for (int i = kids.Count - 1; i >= 0; i--)
                if (PickIn(kids[i], p) is VisualElement hit) return hit;
            return e.pickingMode == PickingMode.Position && e.worldBound.Contains(p) ? e : null;
        }

        // ---- input: the frame's mouse and keys become UI events ----
        internal void ProcessInput()
        {
            var pos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var hit = Pick(pos);
            var captured = MouseCaptureController.s_captured?.panel == this ? MouseCaptureController.s_captured : null;
            var target = captured ?? hit ?? visualTree;
            if (pos != m_lastMouse)
            {
                // Only mouse events are sent by this stub; Unity's UI Toolkit also dispatches
                // pointer events (PointerMoveEvent, PointerDownEvent, PointerUpEvent) alongside
                // these, and none are sent here.
                if (!float.IsNaN(m_lastMouse.x)) SendMouse(MouseMoveEvent.GetPooled(), target, pos, 0);
                m_lastMouse = pos;
            }
            UpdateHover(hit, pos);
            foreach (var (key, down) in Input.s_changes)
            {
                if (key >= KeyCode.Mouse0)
                {
                    int b = key - KeyCode.Mouse0;
                    if (down)
                    {
                        m_pressed[b] = hit;
                        SendMouse(MouseDownEvent.GetPooled(), target, pos, b);
                        // As Unity: a press focuses the nearest focusable element under the mouse, else blurs.
                        var f = hit;
                        while (f != null && !f.focusable) f = f.parent;
                        if (f != null) f.Focus(); else focusController.SwitchFocus(null);
                    }
                    else
                    {
                        SendMouse(MouseUpEvent.GetPooled(), target, pos, b);
                        if (hit != null && hit == m_pressed[b]) hit.SendEvent(ClickEvent.GetPooled());
                        m_pressed[b] = null;
                    }
                }
                else if (down) KeyTarget().SendEvent(KeyDownEvent.GetPooled(Input.CharOf(key), key));
                else KeyTarget().SendEvent(KeyUpEvent.GetPooled('\0', key));
            }
            foreach (char ch in Input.s_typed) KeyTarget().SendEvent(KeyDownEvent.GetPooled(ch, KeyCode.None));
        }

        private VisualElement KeyTarget() => focusController.m_focused ?? visualTree;

        private static int PressedButtons()
        {
            int bits = 0;
            for (int b = 0; b < 3; b++) if (Input.GetMouseButton(b)) bits |= 1 << b;
            return bits;
        }

        private static void SendMouse<T>(T e, VisualElement target, Vector2 pos, int button) where T : MouseEventBase<T>, new()
        {
            e.mousePosition = pos; e.button = button; e.pressedButtons = PressedButtons();
            target.SendEvent(e);
        }

        /// <summary>MouseOut/MouseOver to the old/new element under the mouse, MouseLeave/MouseEnter to each
        /// element the mouse left or entered (the element and its ancestors).</summary>
        private void UpdateHover(VisualElement hit, Vector2 pos)
        {
            var chain = new List<VisualElement>();
            for (var e = hit; e != null; e = e.parent) chain.Add(e);
            var old = m_hoverChain.Count > 0 ? m_hoverChain[0] : null;
            if (old != hit && old != null) SendMouse(MouseOutEvent.GetPooled(), old, pos, 0);
            foreach (var e in m_hoverChain) if (!chain.Contains(e)) SendMouse(MouseLeaveEvent.GetPooled(), e, pos, 0);
            if (old != hit && hit != null) SendMouse(MouseOverEvent.GetPooled(), hit, pos, 0);
            foreach (var e in chain) if (!m_hoverChain.Contains(e)) SendMouse(MouseEnterEvent.GetPooled(), e, pos, 0);
            m_hoverChain = chain;
        }

        // ---- layout: a plain flexbox pass over the tree, sized to the screen ----
        internal void Layout()
        {
            m_intrinsic.Clear();
            m_changed.Clear();
            Arrange(visualTree, 0f, 0f, Screen.width, Screen.height, Screen.height);
            foreach (var el in m_changed.ToArray()) el.SendEvent(GeometryChangedEvent.GetPooled());
        }

        /// <summary>A length in pixels (a percent of the basis), or the fallback when unset, auto or a percent of an unknown basis.</summary>
        private static float Len(StyleLength s, float basis, float fallback) =>
            !s.IsSet ? fallback : s.value.unit == LengthUnit.Pixel ? s.value.value : float.IsNaN(basis) ? fallback : basis * s.value.value / 100f;
        private static float Num(StyleFloat s, float fallback) => s.IsSet ? s.value : fallback;
        private static bool IsRow(VisualElement e) => e.style.flexDirection.Or(FlexDirection.Column) == FlexDirection.Row;
        private static bool Shown(VisualElement e) => e.style.display.Or(DisplayStyle.Flex) != DisplayStyle.None;
        private static bool Absolute(VisualElement e) => e.style.position.Or(Position.Relative) == Position.Absolute;
        private static float EdgeH(VisualElement e, float b) => Len(e.style.paddingLeft, b, 0) + Len(e.style.paddingRight, b, 0) + Num(e.style.borderLeftWidth, 0) + Num(e.style.borderRightWidth, 0);
        private static float EdgeV(VisualElement e, float b) => Len(e.style.paddingTop, b, 0) + Len(e.style.paddingBottom, b, 0) + Num(e.style.borderTopWidth, 0) + Num(e.style.borderBottomWidth, 0);
        /// <summary>
        /// Only minWidth bounds a width in this stub; maxWidth, which Unity's layout honours, is
        /// never read.
        /// </summary>
        private static float ClampW(VisualElement e, float w, float b) => Math.Max(Len(e.style.minWidth, b, 0), w);
        private static float ClampH(VisualElement e, float h, float b) => Math.Max(Len(e.style.minHeight, b, 0), Math.Min(h, Len(e.style.maxHeight, b, float.MaxValue)));

        private static float FontSize(VisualElement e)
        {
            for (; e != null; e = e.parent) if (e.style.fontSize.IsSet) return e.style.fontSize.value.value;
            return 14f;
        }

        /// <summary>The size of the element's text (a text field shows its placeholder while empty).</summary>
        private static Vector2 TextSize(VisualElement e)
        {
            string text = e is TextElement t ? t.text : e is TextField f ? (f.value.Length > 0 ? f.value : f.textEdition.placeholder) : null;
            return text == null ? default : GUIStyle.TextSize(text, FontSize(e));
        }

        /// <summary>The width an element takes for its content (its explicit pixel width when set).</summary>
        private float Intrinsic(VisualElement e)
        {
            if (m_intrinsic.TryGetValue(e, out float w)) return w;
            float sum = 0, max = 0;
            foreach (var c in e.HierarchyChildren)
            {
                if (!Shown(c) || Absolute(c)) continue;
                float cw = Intrinsic(c) + Len(c.style.marginLeft, float.NaN, 0) + Len(c.style.marginRight, float.NaN, 0);
                sum += cw; max = Math.Max(max, cw);
            }
            float content = Math.Max(TextSize(e).x, IsRow(e) ? sum : max);
            w = ClampW(e, Len(e.style.width, float.NaN, content + EdgeH(e, float.NaN)), float.NaN);
            m_intrinsic[e] = w;
            return w;
        }

        /// <summary>Places the element's border box at (x, y) with width w and lays out its children;
        /// returns its height (explicit, else its content's). Rows put children side by side (flexGrow shares
        /// the free width, flexShrink the missing one), columns stack them (stretched unless aligned).</summary>
        private float Arrange(VisualElement e, float x, float y, float w, float forcedH, float basisH)
        {
            var old = e.m_world;
            e.m_world = new Rect(x, y, w, 0f);
            float cx = x + Num(e.style.borderLeftWidth, 0) + Len(e.style.paddingLeft, w, 0);
            float cy = y + Num(e.style.borderTopWidth, 0) + Len(e.style.paddingTop, w, 0);
            float cw = Math.Max(0f, w - EdgeH(e, w));
            float h = float.IsNaN(forcedH) ? Len(e.style.height, basisH, float.NaN) : forcedH;
            if (!float.IsNaN(h)) h = ClampH(e, h, basisH);
            float innerH = float.IsNaN(h) ? float.NaN : Math.Max(0f, h - EdgeV(e, w));
            var flow = new List<VisualElement>();
            foreach (var c in e.HierarchyChildren)
                if (!Shown(c)) Collapse(c, cx, cy);
                else if (!Absolute(c)) flow.Add(c);
            float contentH = 0f;
            if (IsRow(e))
            {
                var widths = new float[flow.Count];
                float used = 0, grow = 0, shrink = 0;
                for (int i = 0; i < flow.Count; i++)
                {
                    var c = flow[i];
                    widths[i] = ClampW(c, Len(c.style.width, cw, Intrinsic(c)), cw);
                    used += widths[i] + Len(c.style.marginLeft, cw, 0) + Len(c.style.marginRight, cw, 0);
                    grow += Num(c.style.flexGrow, 0);
                    shrink += Num(c.style.flexShrink, 1) * widths[i];
                }
                float free = cw - used;
                for (int i = 0; i < flow.Count; i++)
                    if (free > 0 && grow > 0) widths[i] = ClampW(flow[i], widths[i] + free * Num(flow[i].style.flexGrow, 0) / grow, cw);
                    else if (free < 0 && shrink > 0) widths[i] = ClampW(flow[i], Math.Max(0f, widths[i] + free * Num(flow[i].style.flexShrink, 1) * widths[i] / shrink), cw);
                if (grow > 0 || free < 0) free = 0;
                var justify = e.style.justifyContent.Or(Justify.FlexStart);
                float px = cx + (justify == Justify.Center ? free / 2 : justify == Justify.FlexEnd ? free : 0);
                for (int i = 0; i < flow.Count; i++)
                {
                    var c = flow[i];
                    float ml = Len(c.style.marginLeft, cw, 0), mt = Len(c.style.marginTop, cw, 0), mb = Len(c.style.marginBottom, cw, 0);
                    float ch = Arrange(c, px + ml, cy + mt, widths[i], float.NaN, innerH);
                    px += ml + widths[i] + Len(c.style.marginRight, cw, 0);
                    contentH = Math.Max(contentH, mt + ch + mb);
                }
            }
            else
            {
                // A column stacks its children at their own heights; unlike Unity's flexbox
                // layout, flexGrow and flexShrink are not applied along the vertical axis in this
                // stub.
                float py = cy;
                foreach (var c in flow)
                {
                    float ml = Len(c.style.marginLeft, cw, 0), mr = Len(c.style.marginRight, cw, 0);
                    var align = c.style.alignSelf.Or(Align.Auto);
                    if (align == Align.Auto) align = e.style.alignItems.Or(Align.Stretch);
                    float room = cw - ml - mr;
                    float cwid = ClampW(c, c.style.width.IsSet ? Len(c.style.width, cw, Math.Min(Intrinsic(c), room)) : align == Align.Stretch ? room : Math.Min(Intrinsic(c), room), cw);
                    float left = align == Align.Center ? cx + (cw - cwid) / 2 : cx + ml;
                    py += Len(c.style.marginTop, cw, 0);
                    py += Arrange(c, left, py, cwid, float.NaN, innerH) + Len(c.style.marginBottom, cw, 0);
                }
                contentH = py - cy;
            }
            contentH = Math.Max(contentH, TextSize(e).y);
            if (float.IsNaN(h)) h = ClampH(e, contentH + EdgeV(e, w), basisH);
            foreach (var c in e.HierarchyChildren)
            {
                if (!Shown(c) || !Absolute(c)) continue;
                float pw = w - Num(e.style.borderLeftWidth, 0) - Num(e.style.borderRightWidth, 0);
                float aw = ClampW(c, Len(c.style.width, pw, Intrinsic(c)), pw);
                // Absolute children are placed only from left and top in this stub; Unity's layout
                // also resolves right and bottom offsets.
                float ax = Len(c.style.left, pw, float.NaN), ay = Len(c.style.top, h, float.NaN);
                ax = float.IsNaN(ax) ? cx : x + Num(e.style.borderLeftWidth, 0) + ax;
                ay = float.IsNaN(ay) ? cy : y + Num(e.style.borderTopWidth, 0) + ay;
                Arrange(c, ax, ay, aw, float.NaN, h);
            }
            Place(e, new Rect(x, y, w, h), old);
            return h;
        }

        /// <summary>A hidden element (display None) and its subtree take no room.</summary>
        private void Collapse(VisualElement e, float x, float y)
        {
            var old = e.m_world;
            foreach (var c in e.HierarchyChildren) Collapse(c, x, y);
            Place(e, new Rect(x, y, 0f, 0f), old);
        }

        private void Place(VisualElement e, Rect r, Rect old)
        {
            e.m_world = r;
            if (r != old) m_changed.Add(e);
        }
    }
}
