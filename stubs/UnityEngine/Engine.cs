// Stand-in for the Unity engine: the frame loop and script lifecycle (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy, Invoke, Destroy).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        // Exceptions thrown by script callbacks (printed and kept; the frame goes on).
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal static GameObject s_constructingFor;
        private static readonly List<MonoBehaviour> s_scripts = new List<MonoBehaviour>();
        private static readonly List<Object> s_destroys = new List<Object>();
        private static readonly List<Invocation> s_invokes = new List<Invocation>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        private sealed class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
        }

        // One frame of dt seconds: Start, FixedUpdate, Update, due Invokes, LateUpdate, then the end-of-frame Destroys.
        public static void Frame(float dt)
        {
            // Any dt is taken as it is; Unity caps deltaTime, and the rise of Time.time in one
            // frame, at Time.maximumDeltaTime.
            Time.deltaTime = dt;
            Time.time += dt;
            s_scripts.RemoveAll(s => s.m_destroyed);
            MonoBehaviour[] scripts = s_scripts.ToArray();
            RunStarts(scripts);
            // FixedUpdate runs exactly once per frame here, whatever dt is; Unity runs it zero or
            // more times per frame, once for each fixed time step that has elapsed.
            foreach (MonoBehaviour s in scripts) if (Ready(s)) Call(s, "FixedUpdate");
            scripts = s_scripts.ToArray();
            RunStarts(scripts);
            foreach (MonoBehaviour s in scripts) if (Ready(s)) Call(s, "Update");
            RunInvokes();
            foreach (MonoBehaviour s in scripts) if (Ready(s)) Call(s, "LateUpdate");
            RunDestroys();
        }

        // A prefab asset: the object and everything below it is not in the scene (no Awake, Update, raycast hits;
        // not listed by FindObjectsByType), though GetComponent(s)InChildren still finds its parts.
        public static GameObject NewPrefab(string name)
        {
            var go = new GameObject(name);
            go.m_prefabAsset = true;
            return go;
        }

        private static bool Ready(MonoBehaviour s) => !s.m_destroyed && s.m_started && s.isActiveAndEnabled;

        private static void RunStarts(MonoBehaviour[] scripts)
        {
            foreach (MonoBehaviour s in scripts)
                if (!s.m_destroyed && !s.m_started && s.m_awoken && s.isActiveAndEnabled)
                {
                    s.m_started = true;
                    Call(s, "Start");
                }
        }

        private static void RunInvokes()
        {
            foreach (Invocation i in s_invokes.OrderBy(i => i.Due).ToArray())
            {
                if (!s_invokes.Contains(i) || i.Due > Time.time) continue;
                s_invokes.Remove(i);
                if (!i.Target.m_destroyed) Call(i.Target, i.Method);
            }
        }

        private static void RunDestroys()
        {
            foreach (Object target in s_destroys.ToArray())
            {
                s_destroys.Remove(target);
                if (target) target.DestroyNow();
            }
        }

        internal static void ScheduleDestroy(Object target) => s_destroys.Add(target);

        internal static void AddInvoke(MonoBehaviour target, string method, float delay) =>
            s_invokes.Add(new Invocation { Target = target, Method = method, Due = Time.time + delay });
        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            s_invokes.RemoveAll(i => i.Target == target && (method == null || i.Method == method));

        internal static Component Construct(Type type, GameObject owner)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("Not a component type: " + type);
            GameObject previous = s_constructingFor;
            s_constructingFor = owner;
            Component component;
            try { component = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { s_constructingFor = previous; }
            component.m_gameObject = owner;
            if (component is MonoBehaviour script) s_scripts.Add(script);
            return component;
        }

        // AddComponent on an object active in the hierarchy: Awake, then OnEnable.
        internal static void Added(Component component)
        {
            if (component is MonoBehaviour script && component.gameObject.activeInHierarchy) Activate(script);
        }

        private static void Activate(MonoBehaviour s)
        {
            if (!s.m_awoken)
            {
                s.m_awoken = true;
                Call(s, "Awake");
            }
            if (!s.m_destroyed && s.m_enabled && !s.m_enabledCalled && s.gameObject.activeInHierarchy)
            {
                s.m_enabledCalled = true;
                Call(s, "OnEnable");
            }
        }
        private static void Deactivate(MonoBehaviour s)
        {
            if (!s.m_enabledCalled) return;
            s.m_enabledCalled = false;
            Call(s, "OnDisable");
        }

        internal static void EnabledChanged(MonoBehaviour s)
        {
            if (!s.gameObject.activeInHierarchy) return;
            if (s.m_enabled) Activate(s);
            else Deactivate(s);
        }

        // The object's activeInHierarchy may have changed (SetActive, SetParent): run the callbacks.
        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now != wasActive) Walk(go, now);
        }
        private static void Walk(GameObject go, bool activate)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (c.m_destroyed || !(c is MonoBehaviour s)) continue;
                if (activate) { if (go.activeInHierarchy) Activate(s); }
                else Deactivate(s);
            }
            foreach (Transform child in go.transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf && !child.gameObject.m_destroyed) Walk(child.gameObject, activate);
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroyed) return;
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (GameObject g in all)
                foreach (MonoBehaviour s in g.m_components.OfType<MonoBehaviour>().ToArray())
                    if (!s.m_destroyed) Deactivate(s);
            foreach (GameObject g in all)
                foreach (MonoBehaviour s in g.m_components.OfType<MonoBehaviour>().ToArray())
                    if (!s.m_destroyed && s.m_awoken) Call(s, "OnDestroy");
            if (go.m_destroyed) return;
            go.transform.m_parent?.m_children.Remove(go.transform);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components)
                {
                    if (c is MonoBehaviour s) CancelInvoke(s, null);
                    c.MarkDestroyed();
                }
                g.MarkDestroyed();
            }
        }
        private static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.transform.m_children) Collect(child.gameObject, all);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is Transform)
            {
                System.Console.Error.WriteLine("[Error] Destroying the transform component is not allowed; destroy the GameObject instead.");
                return;
            }
            if (c is MonoBehaviour s)
            {
                Deactivate(s);
                if (s.m_awoken) Call(s, "OnDestroy");
                CancelInvoke(s, null);
            }
            c.gameObject?.m_components.Remove(c);
            c.MarkDestroyed();
        }

        // Calls a parameterless callback by name (any access level, declared in the class or a base class).
        internal static void Call(Object target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return;
            // A callback declared as IEnumerator only gets its iterator created here, so none of
            // its body runs; Unity runs Start written that way as a coroutine.
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e, target, method); }
        }
        internal static void Report(Exception e, Object target, string method)
        {
            Exceptions.Add(e);
            System.Console.Error.WriteLine($"[Exception] in {target.GetType().Name}.{method} ({target.name}): {e}");
        }
        private static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            return s_methods[(type, name)] = found;
        }
    }
}
