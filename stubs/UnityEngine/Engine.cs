// Stand-in for the Unity engine's player loop. Not part of Unity's API: the game stand-in
// (stubs/Game) drives it. It keeps every live object and asset, runs Awake when a component is
// added, then Start on the first frame, Update every frame, coroutines and, when a graphics device
// exists, OnGUI. Game time advances 1/60 s a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;

        private static readonly List<Object> s_objects = new List<Object>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> s_started = new HashSet<MonoBehaviour>();
        private static readonly List<Routine> s_routines = new List<Routine>();
        private static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static float Time { get; private set; }

        public static int FrameCount { get; private set; }

        /// <summary>No graphics device: SystemInfo.graphicsDeviceType is Null and OnGUI is never called.</summary>
        public static bool Headless { get; set; }

        public static bool QuitRequested { get; internal set; }

        public static bool HasCoroutines => s_routines.Count > 0;

        internal static GraphicsDeviceType DeviceType => Headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;

        internal static bool IsKeyDown(KeyCode key) => s_keysDown.Contains(key);

        internal static void Register(Object o)
        {
            s_objects.Add(o);
        }

        internal static IEnumerable<Object> Live => s_objects.Where(o => !o.m_destroyed);

        /// <summary>A GameObject outside any scene, as a prefab asset is.</summary>
        public static GameObject NewAsset(string name)
        {
            return new GameObject(name, 0);
        }

        /// <summary>GetKeyDown(key) is true during the next frame only.</summary>
        public static void PressKey(KeyCode key)
        {
            s_keysDown.Add(key);
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            s_behaviours.Add(mb);
            Send(mb, "Awake");
        }

        public static void Frame()
        {
            FrameCount++;
            Time += FrameSeconds;
            foreach (MonoBehaviour mb in s_behaviours.ToList())
            {
                if (mb.m_destroyed || !mb.enabled || !s_started.Add(mb)) continue;
                Send(mb, "Start");
            }
            foreach (MonoBehaviour mb in s_behaviours.ToList())
            {
                if (!mb.m_destroyed && mb.enabled) Send(mb, "Update");
            }
            foreach (Routine r in s_routines.ToList())
            {
                if (r.Owner == null || r.Done) { s_routines.Remove(r); continue; }
                if (Time + 1e-4f < r.WaitUntil) continue;
                r.Step();
                if (r.Done) s_routines.Remove(r);
            }
            if (!Headless)
            {
                GUI.BeginFrame();
                foreach (MonoBehaviour mb in s_behaviours.ToList())
                {
                    if (!mb.m_destroyed && mb.enabled) Send(mb, "OnGUI");
                }
                GUI.EndFrame();
            }
            s_keysDown.Clear();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Routine r = new Routine(owner, routine);
            // Unity runs a coroutine up to its first yield at once.
            r.Step();
            if (!r.Done) s_routines.Add(r);
            return new Coroutine();
        }

        internal static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList()) Destroy(child.m_gameObject);
                foreach (Component c in go.m_components.ToList()) Destroy(c);
                go.transform.SetParent(null);
            }
            else if (obj is MonoBehaviour mb)
            {
                Send(mb, "OnDestroy");
            }
            obj.m_destroyed = true;
            s_objects.Remove(obj);
            if (obj is MonoBehaviour b) { s_behaviours.Remove(b); s_started.Remove(b); }
        }

        /// <summary>What quitting does: every object of every scene and every asset is destroyed,
        /// so each MonoBehaviour gets OnDestroy. The engine is then empty for the next start.</summary>
        public static void Shutdown()
        {
            foreach (GameObject go in s_objects.OfType<GameObject>().Where(g => g.transform.m_parent == null).ToList()) Destroy(go);
            foreach (Object o in s_objects.ToList()) Destroy(o);
            s_routines.Clear();
            s_keysDown.Clear();
            GUI.Reset();
            Time = 0f;
            FrameCount = 0;
            QuitRequested = false;
        }

        private static void Send(MonoBehaviour mb, string message)
        {
            Type t = mb.GetType();
            if (!s_messages.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type k = t; m == null && k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                    m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(t, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private sealed class Routine
        {
            private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();

            public Routine(MonoBehaviour owner, IEnumerator routine)
            {
                Owner = owner;
                m_stack.Push(routine);
            }

            public MonoBehaviour Owner { get; }

            public float WaitUntil { get; private set; }

            public bool Done => m_stack.Count == 0;

            /// <summary>Runs to the next yield. null or any other value waits a frame, WaitForSeconds
            /// waits in game time, and a yielded IEnumerator runs nested to its end first.</summary>
            public void Step()
            {
                while (m_stack.Count > 0)
                {
                    IEnumerator top = m_stack.Peek();
                    bool more;
                    try { more = top.MoveNext(); }
                    catch (Exception e) { Debug.LogException(e); m_stack.Clear(); return; }
                    if (!more) { m_stack.Pop(); continue; }
                    object current = top.Current;
                    if (current is IEnumerator nested) { m_stack.Push(nested); continue; }
                    if (current is WaitForSeconds wait) WaitUntil = Time + wait.m_Seconds;
                    return;
                }
            }
        }
    }
}
