// The stand-in engine loop, written for this project: the host's part that Unity plays for a
// real build. It starts a scene, sends the messages Unity sends (Awake, OnEnable, Start,
// FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit) in Unity's
// order, steps the rigid bodies, and carries out Destroy at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object target, float at)> pendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> executionOrder = new Dictionary<Type, int>();
        static readonly Dictionary<Assembly, List<MethodInfo>> initializers = new Dictionary<Assembly, List<MethodInfo>>();
        static MonoBehaviour[] ordered;

        internal static bool BuildingPrefab;

        /// <summary>Set by <see cref="Application.Quit(int)"/>; the loop has ended.</summary>
        public static bool HasQuit { get; private set; }
        public static int ExitCode { get; private set; }
        static bool quitPending;

        /// <summary>
        /// Clears the scene and the clock, then calls every [RuntimeInitializeOnLoadMethod] so
        /// the game's statics start fresh, as entering play does.
        /// </summary>
        public static void StartScene()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.transform.parent == null) DestroyNow(go);
            }
            objects.Clear();
            behaviours.Clear();
            ordered = null;
            pendingDestroys.Clear();
            Physics.ResetScene();
            Time.Reset();
            HasQuit = false;
            quitPending = false;
            ExitCode = 0;
            foreach (MethodInfo method in Initializers()) method.Invoke(null, null);
        }

        /// <summary>
        /// Builds a prefab: the objects made inside <paramref name="build"/> are kept out of the
        /// scene until <see cref="Object.Instantiate{T}(T)"/> copies them in.
        /// </summary>
        public static GameObject MakePrefab(Func<GameObject> build)
        {
            bool before = BuildingPrefab;
            BuildingPrefab = true;
            try { return build(); }
            finally { BuildingPrefab = before; }
        }

        /// <summary>Runs frames of <paramref name="frame"/> seconds until <paramref name="seconds"/> have passed.</summary>
        public static void Run(float seconds, float frame = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-5f && !HasQuit; t += frame) Frame(frame);
        }

        /// <summary>Runs frames until the condition holds or the time runs out; true if it held.</summary>
        public static bool RunUntil(Func<bool> condition, float seconds, float frame = 1f / 60f)
        {
            for (float t = 0f; t < seconds && !HasQuit; t += frame)
            {
                if (condition()) return true;
                Frame(frame);
            }
            return condition();
        }

        /// <summary>One frame: the fixed steps that fit, Update, LateUpdate, OnGUI, then destruction.</summary>
        public static void Frame(float deltaTime)
        {
            if (HasQuit) return;
            Time.BeginFrame(deltaTime);
            float frameTime = Time.time, frameDelta = Time.deltaTime;
            while (Time.fixedTime + Time.fixedDeltaTime <= frameTime + 1e-5f)
            {
                Time.BeginFixedStep();
                StartPending();
                Broadcast("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                Time.EndFixedStep(frameDelta);
            }
            StartPending();
            Broadcast("Update");
            Broadcast("LateUpdate");
            GUI.BeginFrame();
            // OnGUI is sent once per frame here in one GUI pass, whereas Unity calls it several
            // times a frame, once for each GUI event such as layout, repaint and input.
            Broadcast("OnGUI");
            GUI.EndFrame();
            ProcessDestroys();
            if (quitPending) FinishQuit();
        }

        internal static void RequestQuit(int exitCode)
        {
            ExitCode = exitCode;
            quitPending = true;
        }

        static void FinishQuit()
        {
            quitPending = false;
            foreach (MonoBehaviour mb in Ordered()) Send(mb, "OnApplicationQuit");
            foreach (GameObject go in objects.ToArray())
            {
                if (go.transform.parent == null) DestroyNow(go);
            }
            HasQuit = true;
        }

        internal static void Register(GameObject go)
        {
            if (!go.isPrefab) objects.Add(go);
        }

        internal static IEnumerable<Component> SceneComponents()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.destroyed) yield return c;
                }
            }
        }

        internal static void ComponentAdded(Component component)
        {
            if (component.gameObject.isPrefab) return;
            Physics.ComponentAdded(component);
            if (component is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                ordered = null;
                Refresh(mb);
            }
        }

        /// <summary>Puts a copied object into the scene and wakes its components, as Instantiate does.</summary>
        internal static void Adopt(GameObject go)
        {
            objects.Add(go);
            foreach (Component c in go.components)
            {
                Physics.ComponentAdded(c);
                if (c is MonoBehaviour mb) behaviours.Add(mb);
            }
            ordered = null;
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb) Refresh(mb);
            }
        }

        internal static void ActivityChanged(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb) Refresh(mb);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) ActivityChanged(child.gameObject, active);
            }
        }

        internal static void EnabledChanged(Behaviour behaviour, bool value)
        {
            if (behaviour is MonoBehaviour mb) Refresh(mb);
        }

        /// <summary>Sends Awake once the object is active, then OnEnable or OnDisable to match.</summary>
        static void Refresh(MonoBehaviour mb)
        {
            if (mb.destroyed || mb.gameObject.isPrefab) return;
            bool active = mb.gameObject.activeInHierarchy;
            if (active && !mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
                active = mb.gameObject.activeInHierarchy;
            }
            bool want = active && mb.enabled && !mb.destroyed;
            if (want && !mb.enableSent)
            {
                mb.enableSent = true;
                Send(mb, "OnEnable");
            }
            else if (!want && mb.enableSent)
            {
                mb.enableSent = false;
                Send(mb, "OnDisable");
            }
        }

        internal static void QueueDestroy(Object target, float delay)
        {
            pendingDestroys.Add((target, delay > 0f ? Time.time + delay : float.NegativeInfinity));
        }

        static void ProcessDestroys()
        {
            for (int pass = 0; pass < 8 && pendingDestroys.Count > 0; pass++)
            {
                var due = pendingDestroys.Where(p => p.at <= Time.time).ToList();
                if (due.Count == 0) return;
                pendingDestroys.RemoveAll(p => p.at <= Time.time);
                foreach (var (target, _) in due) DestroyNow(target);
            }
        }

        static void DestroyNow(Object target)
        {
            if (target == null) return;
            switch (target)
            {
                case GameObject go:
                    var all = new List<GameObject>();
                    Collect(go, all);
                    foreach (GameObject g in all)
                    {
                        foreach (Component c in g.components)
                        {
                            if (c is MonoBehaviour mb && mb.enableSent)
                            {
                                mb.enableSent = false;
                                Send(mb, "OnDisable");
                            }
                        }
                    }
                    foreach (GameObject g in all)
                    {
                        foreach (Component c in g.components.ToArray()) Finish(c);
                        g.destroyed = true;
                        objects.Remove(g);
                    }
                    go.transform.parent?.children.Remove(go.transform);
                    break;
                // Unity refuses to destroy a Transform and logs an error telling the caller to
                // destroy the game object instead; this stub ignores the request silently.
                case Transform _:
                    break;
                case Component component:
                    if (component is MonoBehaviour behaviour && behaviour.enableSent)
                    {
                        behaviour.enableSent = false;
                        Send(behaviour, "OnDisable");
                    }
                    Finish(component);
                    component.gameObject.components.Remove(component);
                    break;
                default:
                    target.destroyed = true;
                    break;
            }
        }

        static void Finish(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken) Send(mb, "OnDestroy");
                behaviours.Remove(mb);
                ordered = null;
            }
            Physics.ComponentRemoved(c);
            c.destroyed = true;
        }

        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, all);
        }

        static void StartPending()
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (mb.started || mb.destroyed || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                Send(mb, "Start");
            }
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) Send(mb, message);
            }
        }

        /// <summary>
        /// Unity promises no order between scripts that share one execution order, so this
        /// tie-break is the stub's own.
        /// </summary>
        static MonoBehaviour[] Ordered()
        {
            // A stable sort, so components of one order keep the order they were added in.
            return ordered ??= behaviours.Select((mb, i) => (mb, i)).OrderBy(p => OrderOf(p.mb.GetType()))
                .ThenBy(p => p.i).Select(p => p.mb).ToArray();
        }

        static int OrderOf(Type type)
        {
            if (!executionOrder.TryGetValue(type, out int order))
            {
                var attribute = type.GetCustomAttribute<DefaultExecutionOrder>(true);
                order = attribute != null ? attribute.order : 0;
                executionOrder[type] = order;
            }
            return order;
        }

        internal static void Send(MonoBehaviour mb, string message, object argument = null)
        {
            MethodInfo method = Message(mb.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(mb, method.GetParameters().Length == 0 ? null : new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(mb.GetType().Name + "." + message + ": " + e.InnerException);
            }
        }

        static MethodInfo Message(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo method)) return method;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly);
            }
            messages[(type, message)] = method;
            return method;
        }

        /// <summary>The [RuntimeInitializeOnLoadMethod] methods of every game assembly, loading those not yet loaded.</summary>
        static IEnumerable<MethodInfo> Initializers()
        {
            string stubs = typeof(Engine).Assembly.GetName().Name;
            var seen = new HashSet<string>();
            var pending = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic));
            var result = new List<MethodInfo>();
            while (pending.Count > 0)
            {
                Assembly assembly = pending.Dequeue();
                if (!seen.Add(assembly.FullName)) continue;
                AssemblyName[] references = assembly.GetReferencedAssemblies();
                // The game's assemblies, and the stand-ins themselves: entering play resets every static.
                if (assembly != typeof(Engine).Assembly && !references.Any(a => a.Name == stubs)) continue;
                foreach (AssemblyName reference in references)
                {
                    try { pending.Enqueue(Assembly.Load(reference)); }
                    catch (Exception) { }
                }
                if (!initializers.TryGetValue(assembly, out List<MethodInfo> methods))
                {
                    methods = new List<MethodInfo>();
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type type in types)
                    {
                        foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) methods.Add(method);
                        }
                    }
                    initializers[assembly] = methods;
                }
                result.AddRange(methods);
            }
            return result;
        }
    }
}
