// Stand-in for the engine's player loop (the engine is not available here). Stand-in only: the
// host drives frames with EngineLoop.Frame. Messages (Awake, Start, Update, LateUpdate,
// OnDestroy) are found by reflection and called through MethodInfo.Invoke, so Harmony patches on
// them take effect. Time and Application are here too.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static float DeltaTime = 1f / 60f;

        /// <summary>Raised at the very end of each frame (per-frame input edges are cleared here).</summary>
        public static event Action FrameEnded;

        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<Component> PendingStart = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame: pending Starts, Update, modsUpdate, LateUpdate, modsLateUpdate, the
        /// deferred Destroys, then Time advances and FrameEnded is raised.</summary>
        public static void Frame(Action modsUpdate, Action modsLateUpdate)
        {
            Time.deltaTime = DeltaTime;
            RunStarts();
            Step("Update");
            modsUpdate?.Invoke();
            Step("LateUpdate");
            modsLateUpdate?.Invoke();
            FlushDestroys();
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            Time.frameCount++;
            Input.EndFrame();
            FrameEnded?.Invoke();
        }

        private static void RunStarts()
        {
            // Starts may add components; those start in the same pass.
            for (int guard = 0; guard < 100; guard++)
            {
                bool any = false;
                foreach (Component c in PendingStart.ToArray())
                {
                    if (c._destroyed) { PendingStart.Remove(c); continue; }
                    if (c._started || !c._go.activeInHierarchy || (c is Behaviour b && !b.enabled)) continue;
                    c._started = true;
                    PendingStart.Remove(c);
                    Send(c, "Start");
                    any = true;
                }
                if (!any) return;
            }
        }

        private static void Step(string message)
        {
            foreach (Object o in Object.All.ToArray())
            {
                if (o is not Behaviour b || b._destroyed || !b._started || !b.enabled || !b._go.activeInHierarchy) continue;
                Send(b, message);
            }
        }

        private static void FlushDestroys()
        {
            Object[] due = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (Object o in due) Object.DestroyImmediate(o);
        }

        // Awake (once) for a component that is now active in the hierarchy.
        internal static void Awake(Component c)
        {
            if (c._awoken || c._destroyed) return;
            c._awoken = true;
            PendingStart.Add(c);
            Send(c, "Awake");
        }

        // Awake for every component of go and its descendants that is active in the hierarchy.
        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go._components.ToArray()) Awake(c);
            foreach (Transform t in go.transform._children.ToArray()) AwakeTree(t._go);
        }

        internal static void SendDestroy(Component c)
        {
            if (c._awoken && !c._destroyed) Send(c, "OnDestroy");
        }

        // Calls the message if the component's type (or a base below Component) declares it. An
        // exception is reported and does not stop the frame, as in the engine.
        private static void Send(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Unity] " + c.GetType().Name + "." + message + " threw: " + (e.InnerException ?? e));
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type k = type; k != null && k != typeof(Component) && m == null; k = k.BaseType)
                m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, Type.EmptyTypes, null);
            Messages[(type, message)] = m;
            return m;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>The running game's version; settable here (stand-in only).</summary>
        public static string version { get; set; } = "0.4.8";
    }
}
