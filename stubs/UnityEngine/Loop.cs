// Stand-in for the Unity engine's player loop, coroutines, timing and cloning (UnityEngine.dll); not the real engine.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
namespace UnityEngine
{
    // The stand-in's own frame driver (not a Unity API): the host and the tests call RunFrame to advance the engine.
    public static class StandInLoop
    {
        internal sealed class Invocation
        {
            public readonly string method; public float at; public readonly float rate;
            public Invocation(string method, float at, float rate) { this.method = method; this.at = at; this.rate = rate; }
        }
        internal static readonly List<MonoBehaviour> s_behaviours = new();
        internal static readonly List<Object> s_pending = new();
        static readonly List<(Object obj, float at)> s_timed = new();
        internal static int s_phase;
        internal static bool InFrame => s_phase != 0;
        internal static void Schedule(Object o, float t) => s_timed.Add((o, Time.time + t));

        public static void RunFrame(float deltaTime)
        {
            s_phase = 1;
            try
            {
                Time.Advance(deltaTime);
                var list = s_behaviours.Where(b => !b.m_destroyed).OrderBy(Order).ToArray();
                foreach (var b in list) if (b.m_on && !b.m_destroyed && !b.m_started) { b.m_started = true; Lifecycle.Call(b, "Start"); }
                // RunFrame calls Start, Update and LateUpdate but no FixedUpdate; Unity runs
                // FixedUpdate at fixedDeltaTime steps before Update.
                foreach (var b in list) if (b.m_on && !b.m_destroyed && b.m_started) Lifecycle.Call(b, "Update");
                ParticleSystem.Tick(Time.deltaTime);
                foreach (var b in list) RunInvokes(b);
                foreach (var b in list) StepRoutines(b, false);
                foreach (var b in list) if (b.m_on && !b.m_destroyed && b.m_started) Lifecycle.Call(b, "LateUpdate");
                s_phase = 2;
                foreach (var b in list) StepRoutines(b, true);
                foreach (var (o, at) in s_timed.ToArray()) if (at <= Time.time) { s_timed.Remove((o, at)); Object.DestroyNow(o); }
                while (s_pending.Count > 0) { var p = s_pending.ToArray(); s_pending.Clear(); foreach (var o in p) Object.DestroyNow(o); }
                Input.EndFrame();
            }
            finally { s_phase = 0; }
            s_behaviours.RemoveAll(b => b.m_destroyed);
            Object.s_all.RemoveAll(o => o.m_destroyed);
        }

        public static void Reset()
        {
            foreach (var o in Object.s_all.ToArray()) if (o is GameObject g && g && g.transform.m_parent == null) Object.DestroyNow(g);
            foreach (var o in Object.s_all) o.m_destroyed = true;
            Object.s_all.Clear(); s_behaviours.Clear(); s_pending.Clear(); s_timed.Clear();
            Input.ResetState();
        }

        static readonly Dictionary<Type, int> s_order = new();
        static int Order(MonoBehaviour b) { var t = b.GetType(); if (!s_order.TryGetValue(t, out var o)) s_order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0; return o; }

        static void RunInvokes(MonoBehaviour b)
        {
            if (b.m_invokes.Count == 0 || b.m_destroyed || !b.gameObject.activeInHierarchy) return;
            foreach (var inv in b.m_invokes.ToArray())
            {
                if (inv.at > Time.time || b.m_destroyed) continue;
                if (inv.rate < 0f) b.m_invokes.Remove(inv); else inv.at += Mathf.Max(inv.rate, 0.00001f);
                // A method name that is not found is skipped silently, because Lifecycle.Call does
                // nothing when Find returns null; Unity logs an error that the method couldn't be
                // called.
                Lifecycle.Call(b, inv.method);
            }
        }

        static void StepRoutines(MonoBehaviour b, bool endOfFrame)
        {
            if (b.m_routines.Count == 0) return;
            foreach (var co in b.m_routines.ToArray())
                if (!co.m_done && !b.m_destroyed && co.Ready(endOfFrame)) co.Step();
        }
    }

    static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();
        internal static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0);
            return s_methods[(type, name)] = m;
        }
        internal static void Call(Object o, string name)
        {
            var m = Find(o.GetType(), name);
            try { m?.Invoke(o, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
        internal static void Added(Component c) { if (c is Behaviour b) RefreshOne(b); }
        internal static void Refresh(GameObject g)
        {
            foreach (var go in g.Walk(true).ToArray())
                foreach (var c in go.m_components.ToArray())
                    if (c is Behaviour b && !b.m_destroyed) RefreshOne(b);
        }
        internal static void RefreshOne(Behaviour b)
        {
            if (b is not MonoBehaviour mb) return;
            var active = !mb.m_destroyed && mb.gameObject.activeInHierarchy;
            if (active && !mb.m_awoken) { mb.m_awoken = true; Call(mb, "Awake"); if (mb.m_destroyed) return; }
            var on = active && mb.m_enabled && !mb.m_destroyed;
            if (on && !mb.m_on) { mb.m_on = true; Call(mb, "OnEnable"); }
            else if (!on && mb.m_on) { mb.m_on = false; Call(mb, "OnDisable"); }
            if (!active) mb.StopAllCoroutines();
        }
        internal static void Disable(Behaviour b)
        {
            if (b is MonoBehaviour mb) { if (mb.m_on) { mb.m_on = false; Call(mb, "OnDisable"); } mb.StopAllCoroutines(); mb.m_invokes.Clear(); }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_until) return true;
                m_until = -1f; return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new();
        object m_wait;
        int m_frame, m_phase;
        float m_resumeAt;
        internal bool m_done;
        internal Coroutine(MonoBehaviour owner, IEnumerator root) { m_owner = owner; m_root = root; m_stack.Push(root); }
        internal void Stop() { m_done = true; m_stack.Clear(); }
        internal void Step()
        {
            while (!m_done && m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (m_done) return;
                if (!moved) { m_stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested && cur is not CustomYieldInstruction) { m_stack.Push(nested); continue; }
                m_wait = cur; m_frame = Time.frameCount; m_phase = StandInLoop.s_phase;
                if (cur is WaitForSeconds w) m_resumeAt = Time.time + w.m_Seconds;
                return;
            }
            m_done = true; m_stack.Clear();
            m_owner.m_routines.Remove(this);
        }
        internal bool Ready(bool endOfFrame)
        {
            if (m_wait is WaitForEndOfFrame) return endOfFrame && (Time.frameCount > m_frame || m_phase == 1);
            if (endOfFrame) return false;
            switch (m_wait)
            {
                case Coroutine c: return c.m_done;
                case WaitForSeconds: return Time.frameCount > m_frame && Time.time >= m_resumeAt;
                case CustomYieldInstruction y: return !y.keepWaiting;
                default: return Time.frameCount > m_frame;
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every value here can be set from outside and moves only when RunFrame calls Advance, so
        /// realtimeSinceStartup follows the given frame times and not the wall clock; in Unity most
        /// of these are read-only and track real time.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt; realtimeSinceStartup += dt;
            // Unity also caps deltaTime at maximumDeltaTime; here a large step passes straight
            // through, so dt 2 with timeScale 1 moves time by 2.
            deltaTime = dt * timeScale; time += deltaTime;
        }
    }

    static class Cloner
    {
        static readonly object Skip = new();
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var a = original.CloneAsset(); a.name = original.name + "(Clone)";
                if (a is ScriptableObject) { Lifecycle.Call(a, "Awake"); Lifecycle.Call(a, "OnEnable"); }
                return a;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = Build(src, map);
            root.name = src.name + "(Clone)";
            foreach (var pair in map.ToArray()) if (pair.Key is Component c) CopyFields(c, pair.Value, map);
            var active = root.m_activeSelf; root.m_activeSelf = false;
            Transform st = src.transform, t = root.transform;
            if (pos.HasValue) { t.SetParent(parent, false); t.position = pos.Value; t.rotation = rot ?? Quaternion.identity; }
            else if (parent != null && !worldStays) t.SetParent(parent, false);
            else if (parent != null) { t.localPosition = st.position; t.localRotation = st.rotation; t.localScale = st.lossyScale; t.SetParent(parent, true); }
            root.m_activeSelf = active;
            if (root.activeInHierarchy) Lifecycle.Refresh(root);
            return original is Component oc ? (Object)map[oc] : root;
        }

        internal static Object CloneAsset(Object src)
        {
            Object n;
            try { n = (Object)Activator.CreateInstance(src.GetType(), true); } catch (MissingMethodException) { return (Object)src.MemberwiseCloneObject(); }
            n.hideFlags = src.hideFlags;
            CopyFields(src, n, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            return n;
        }

        static GameObject Build(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name, src.transform.GetType()) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, m_activeSelf = src.m_activeSelf };
            map[src] = g; map[src.transform] = g.transform;
            var t = g.transform;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(n);
                if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
                map[c] = n;
            }
            foreach (var child in src.transform.m_children)
            {
                var cg = Build(child.gameObject, map);
                cg.transform.m_parent = t; t.m_children.Add(cg.transform);
            }
            return g;
        }

        static bool IsEngine(Type t) { var n = t.Assembly.GetName().Name; return n.StartsWith("UnityEngine") || n.StartsWith("Unity."); }
        static bool IsBookkeeping(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour);

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            for (var t = src.GetType(); t != null && t != typeof(object) && !IsBookkeeping(t); t = t.BaseType)
            {
                var engine = IsEngine(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || (t == typeof(Transform) && f.FieldType.IsAssignableTo(typeof(IEnumerable<Transform>))) || f.Name == nameof(Transform.m_parent)) continue;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    var v = Copy(f.GetValue(src), map, depth, engine);
                    if (v != Skip) f.SetValue(dst, v);
                }
            }
        }

        static object Copy(object v, Dictionary<object, object> map, int depth, bool engine)
        {
            if (v == null || v is string) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (v is Delegate || depth > 8) return Skip;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array arr)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length); map[v] = na;
                for (var i = 0; i < arr.Length; i++) { var e = Copy(arr.GetValue(i), map, depth + 1, engine); na.SetValue(e == Skip ? null : e, i); }
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t); map[v] = nl;
                foreach (var e in (IList)v) { var c = Copy(e, map, depth + 1, engine); nl.Add(c == Skip ? null : c); }
                return nl;
            }
            if (engine && v is IDictionary dict && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var nd = (IDictionary)Activator.CreateInstance(t); map[v] = nd;
                foreach (DictionaryEntry e in dict) { var c = Copy(e.Value, map, depth + 1, engine); nd[Copy(e.Key, map, depth + 1, engine)] = c == Skip ? null : c; }
                return nd;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return t.IsValueType ? v : Skip;
            if (!t.IsValueType && !IsEngine(t) && !t.IsDefined(typeof(SerializableAttribute), false)) return Skip;
            if (t.IsValueType && t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => f.FieldType.IsValueType)) return v;
            object n;
            try { n = t.IsValueType ? v : Activator.CreateInstance(t, true); } catch { n = RuntimeHelpers.GetUninitializedObject(t); }
            if (!t.IsValueType) map[v] = n;
            CopyFields(v, n, map, depth + 1);
            return n;
        }
    }
}
