// Stand-in for Unity's objects, components, coroutines, time and the engine's frame loop.
// Written for this mod's stand-in host; it is not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        internal bool m_destroyed;
        /// <summary>Keeps the object alive when another scene loads. The stand-in engine has one scene and
        /// never loads another, so every object already lives on: nothing to record.</summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) { go.m_destroyed = true; GameObject.s_all.Remove(go); foreach (var c in go.m_components) c.m_destroyed = true; }
            else if (obj is Component c) { c.m_destroyed = true; c.gameObject.m_components.Remove(c); }
        }
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        public Transform transform { get; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            s_all.Add(this);
        }
        /// <summary>Creates the component, ties it to this object and runs its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            c.name = name;
            m_components.Add(c);
            EngineLoop.CallMessage(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => this as Transform ?? gameObject.transform;
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class MonoBehaviour : Component
    {
        internal bool m_started;
        /// <summary>Runs the routine up to its first yield at once; the frame loop moves it on.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            EngineLoop.s_coroutines.Add(co);
            co.Advance();
            return co;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly IEnumerator m_routine;
        private float m_resumeAt;
        internal bool m_done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; }

        /// <summary>Moves the routine on when its wait is over: WaitForSeconds by Time.time, anything else
        /// (the mod yields nothing else) for one frame.</summary>
        internal void Advance()
        {
            if (Time.time < m_resumeAt) return;
            if (!m_routine.MoveNext()) m_done = true;
            else if (m_routine.Current is WaitForSeconds w) m_resumeAt = Time.time + w.m_seconds;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }

    /// <summary>Stand-in only: the host's frame loop of the engine.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        /// <summary>One frame: time, input, UI input events, Update, OnGUI, coroutines, UI scheduler, UI layout.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.timeSinceLevelLoad += deltaTime;
            Input.BeginFrame();
            foreach (var p in RuntimePanel.s_live.ToArray()) p.ProcessInput();
            Input.s_typed.Clear();
            foreach (var b in LiveBehaviours())
            {
                if (!b.m_started) { b.m_started = true; CallMessage(b, "Start"); }
                CallMessage(b, "Update");
            }
            GUI.Drawn.Clear();
            foreach (var b in LiveBehaviours()) CallMessage(b, "OnGUI");
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_owner.m_destroyed) { s_coroutines.Remove(co); continue; }
                try { co.Advance(); }
                catch (Exception e) { Debug.LogException(e); co.m_done = true; }
                if (co.m_done) s_coroutines.Remove(co);
            }
            ScheduledItem.Run();
            foreach (var p in RuntimePanel.s_live.ToArray()) p.Layout();
        }

        /// <summary>Back to a fresh engine: no objects, panels, scheduled items, input or time.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.s_all.ToArray()) Object.Destroy(go);
            s_coroutines.Clear();
            RuntimePanel.s_live.Clear();
            ScheduledItem.s_items.Clear();
            MouseCaptureController.s_captured = null;
            Input.Reset();
            GUI.Drawn.Clear();
            Time.deltaTime = Time.time = Time.timeSinceLevelLoad = 0f;
            Time.frameCount = 0;
            Camera.s_main = null;
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.s_all.ToArray())
                    foreach (var c in go.m_components)
                        if (c is MonoBehaviour b && !b.m_destroyed) list.Add(b);
            return list;
        }

        /// <summary>Calls a message method (Awake, Start, Update, OnGUI) found by name, private or public;
        /// an exception is logged and the frame goes on, as in Unity.</summary>
        internal static void CallMessage(Component c, string method)
        {
            MethodInfo m = null;
            for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m == null || c.m_destroyed) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
