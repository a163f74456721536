// Stand-in for the Unity engine's player loop, Time, Input and Debug. The host example and the tests
// drive the frames through EngineLoop.Step; nothing happens between frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
    }

    public static class Debug
    {
        /// <summary>
        /// Unity only writes the exception to its log; here it is also kept in EngineLoop.Errors
        /// until Reset clears it.
        /// </summary>
        public static void LogException(Exception e) { EngineLoop.Errors.Add(e); Console.Error.WriteLine(e); }
    }

    // The frame loop: Start once before a behaviour's first Update, then Update and LateUpdate on every
    // active, enabled MonoBehaviour in creation order; Destroy and scene loads take effect at the end of a frame.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly HashSet<KeyCode> pressNext = new HashSet<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        // Exceptions thrown by behaviours: the engine logs them and goes on.
        public static readonly List<Exception> Errors = new List<Exception>();

        // Holds the key down for the next frame only.
        public static void PressKey(KeyCode k) { pressNext.Add(k); }

        /// <summary>
        /// Sends only Start, Update and LateUpdate, so FixedUpdate never runs, unlike Unity, which
        /// calls it at fixedDeltaTime steps. Time.deltaTime is dt times timeScale with no upper
        /// limit, where Unity caps it at maximumDeltaTime.
        /// </summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Input.down.Clear();
            Input.down.UnionWith(pressNext);
            pressNext.Clear();
            MonoBehaviour[] now = behaviours.ToArray();
            foreach (MonoBehaviour b in now)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in now) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (MonoBehaviour b in now) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            while (pendingDestroy.Count > 0)
            {
                Object[] list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in list) DestroyNow(o);
            }
            SceneManager.FinishLoad();
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        // Destroys every object that DontDestroyOnLoad does not keep: a fresh scene for a test.
        public static void Reset()
        {
            DestroyScene();
            pendingDestroy.Clear();
            pressNext.Clear();
            Input.down.Clear();
            Errors.Clear();
        }

        // Destroys every root object that DontDestroyOnLoad does not keep, with its children.
        internal static void DestroyScene()
        {
            foreach (GameObject g in objects.ToArray()) if (g.transform.parent == null && !g.keep) DestroyNow(g);
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m;
            Type t = b.GetType();
            if (!messages.TryGetValue((t, message), out m))
            {
                for (Type k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, message)] = m;
            }
            if (m == null) return;
            // The return value is dropped, so an IEnumerator Start runs none of its body here,
            // where Unity starts it as a coroutine.
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour m)
            {
                behaviours.Add(m);
                if (c.gameObject.activeInHierarchy) Wake(m);
            }
        }

        private static void Wake(MonoBehaviour m)
        {
            if (!m.awoken) { m.awoken = true; Send(m, "Awake"); }
            if (m.enabled && !m.destroyed) Send(m, "OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool nowActive)
        {
            foreach (Transform t in g.transform.Walk())
                foreach (Component c in t.gameObject.components.ToArray())
                    if (c is MonoBehaviour m && !m.destroyed && t.gameObject.activeInHierarchy == nowActive)
                    {
                        if (nowActive) Wake(m);
                        else if (m.enabled) Send(m, "OnDisable");
                    }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform c in g.transform.children.ToArray()) DestroyNow(c.gameObject);
                foreach (Component c in g.components.ToArray()) Gone(c);
                g.destroyed = true;
                if (g.transform.parent != null) g.transform.parent.children.Remove(g.transform);
                objects.Remove(g);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                Gone(c);
                c.gameObject.components.Remove(c);
            }
            else o.destroyed = true;
        }

        private static void Gone(Component c)
        {
            if (c is MonoBehaviour m)
            {
                if (m.isActiveAndEnabled) Send(m, "OnDisable");
                if (m.awoken) Send(m, "OnDestroy");
                behaviours.Remove(m);
            }
            c.destroyed = true;
        }
    }
}
