// Stand-in for Unity UI Toolkit's events and their dispatch (trickle down, target, bubble up).
// Written for this mod's stand-in host; it is not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public interface IEventHandler { }

    public abstract class EventBase
    {
        public IEventHandler target { get; set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        public void PreventDefault() => isDefaultPrevented = true;

        /// <summary>Trickle-down callbacks from the root to the target, all callbacks at the target, then
        /// bubble-up callbacks through the parents; StopPropagation ends it after the current element.
        /// Unless prevented, the target's default action runs last.</summary>
        internal static void Dispatch(EventBase e)
        {
            var target = (VisualElement)e.target;
            var path = new List<VisualElement>();
            for (var el = target.parent; el != null; el = el.parent) path.Add(el);
            if (e.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                    path[i].Invoke(e, true);
            if (!e.isPropagationStopped)
            {
                target.Invoke(e, true);
                target.Invoke(e, false);
            }
            if (e.bubbles)
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++)
                    path[i].Invoke(e, false);
            if (!e.isDefaultPrevented) target.ExecuteDefaultActionInternal(e);
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        /// <summary>Panel coordinates, top-left origin.</summary>
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public int pressedButtons { get; set; }
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }
    public sealed class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }
    public sealed class MouseOverEvent : MouseEventBase<MouseOverEvent> { }
    public sealed class MouseOutEvent : MouseEventBase<MouseOutEvent> { }
    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent> { public MouseEnterEvent() { bubbles = false; } }
    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent> { public MouseLeaveEvent() { bubbles = false; } }

    public sealed class ClickEvent : EventBase<ClickEvent> { }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        internal static T GetPooled(char c, KeyCode keyCode)
        {
            var e = GetPooled();
            e.character = c; e.keyCode = keyCode;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; set; }
    }

    public sealed class FocusInEvent : EventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() { bubbles = false; tricklesDown = false; }
    }

    /// <summary>Holds an element's callbacks; the base of everything that receives events.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private readonly List<(Type type, Delegate cb, bool trickle, Action<EventBase> call)> m_callbacks = new List<(Type, Delegate, bool, Action<EventBase>)>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            if (m_callbacks.Exists(c => c.type == typeof(TEventType) && c.cb.Equals(callback) && c.trickle == trickle)) return;
            m_callbacks.Add((typeof(TEventType), callback, trickle, e => callback((TEventType)e)));
        }

        /// <summary>What the element itself does with an event once the callbacks ran and none prevented it.</summary>
        protected virtual void ExecuteDefaultAction(EventBase evt) { }
        internal void ExecuteDefaultActionInternal(EventBase e) => ExecuteDefaultAction(e);

        internal void Invoke(EventBase e, bool trickle)
        {
            foreach (var c in m_callbacks.ToArray())
                // As Unity: a throwing callback is logged and the dispatch goes on.
                if (c.type == e.GetType() && c.trickle == trickle)
                    try { c.call(e); } catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}
