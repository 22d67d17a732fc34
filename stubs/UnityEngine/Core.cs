// Stand-in for the Unity engine's core object model (UnityEngine.dll); not the real engine.
using System.Collections;
using System.Reflection;
namespace UnityEngine
{
    public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_nextId;
        internal static readonly List<Object> s_all = new();
        internal bool m_destroyed, m_pendingDestroy;
        int m_id = --s_nextId;
        string m_name = "";
        public Object() { s_all.Add(this); }
        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override string ToString() => $"{name} ({GetType().FullName})";
        static bool Alive(Object o) => (object)o != null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => (object)a == b || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            // Outside a StandInLoop.RunFrame call the object is destroyed at once; Unity always
            // defers Destroy until after the current Update loop.
            if (t > 0f) StandInLoop.Schedule(obj, t);
            else if (StandInLoop.InFrame) { if (!obj.m_pendingDestroy) { obj.m_pendingDestroy = true; StandInLoop.s_pending.Add(obj); } }
            else DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                case Transform t: if (t.gameObject) Debug.LogError("Can't destroy Transform component of '" + t.name + "'."); return;
                case Component c: c.DestroyComponent(); break;
                default: obj.OnDestroyed(); obj.m_destroyed = true; break;
            }
        }
        internal virtual void OnDestroyed() { }
        /// <summary>
        /// Does nothing here; Unity moves the object's root into a separate scene that survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        internal virtual Object CloneAsset() => Cloner.CloneAsset(this);
        internal object MemberwiseCloneObject() { var o = (Object)MemberwiseClone(); o.m_destroyed = o.m_pendingDestroy = false; o.m_id = --s_nextId; s_all.Add(o); return o; }

        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            foreach (var o in s_all.ToArray())
            {
                if (!Alive(o) || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive && o is Component c && (!c.gameObject || !c.gameObject.activeInHierarchy)) continue;
                if (!includeInactive && o is GameObject g && !g.activeInHierarchy) continue;
                yield return o;
            }
        }
        public static T FindObjectOfType<T>() where T : Object => (T)Live(typeof(T), false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object => Live(typeof(T), includeInactive).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        public int layer;
        /// <summary>
        /// Any string is accepted here; Unity throws when a tag that is not defined in the tag
        /// manager is assigned.
        /// </summary>
        public string tag = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            m_transform = (Transform)Activator.CreateInstance(tt, true);
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && !m_destroyed && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy) Lifecycle.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_transform)) return null;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.m_gameObject = this;
                nt.TakeOver(m_transform);
                m_components[m_components.IndexOf(m_transform)] = nt;
                m_transform.m_destroyed = true;
                m_transform = nt;
                return nt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            Lifecycle.Added(c);
            return c;
        }
        internal void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (component is not Object o || o); }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (var t = m_transform; t != null; t = t.m_parent) if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.GetComponents<T>());
            return r.ToArray();
        }
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var c in m_transform.m_children.ToArray()) foreach (var g in c.gameObject.Walk(includeInactive)) yield return g;
        }

        internal void DestroyGameObject()
        {
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyGameObject();
            if (activeInHierarchy)
                foreach (var c in m_components.ToArray()) if (c is Behaviour b) Lifecycle.Disable(b);
            foreach (var c in m_components.ToArray()) if (c is MonoBehaviour mb && mb.m_awoken) Lifecycle.Call(mb, "OnDestroy");
            foreach (var c in m_components) c.m_destroyed = true;
            m_transform.m_parent?.m_children.Remove(m_transform);
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public override string name { get => m_gameObject?.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public bool CompareTag(string t) => m_gameObject.tag == t;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        internal void DestroyComponent()
        {
            if (this is Behaviour b) Lifecycle.Disable(b);
            if (this is MonoBehaviour mb && mb.m_awoken) Lifecycle.Call(mb, "OnDestroy");
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (m_gameObject != null) Lifecycle.RefreshOne(this); }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && !m_destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_on, m_started;
        internal readonly List<Coroutine> m_routines = new();
        internal readonly List<StandInLoop.Invocation> m_invokes = new();
        public MonoBehaviour() { StandInLoop.s_behaviours.Add(this); }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            // The coroutine starts even when the GameObject is inactive; Unity logs an error in
            // that case, returns null and does not run the routine.
            var co = new Coroutine(this, routine);
            m_routines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Stop(); m_routines.Remove(routine); } }
        public void Invoke(string methodName, float time) => m_invokes.Add(new(methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => m_invokes.Add(new(methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => m_invokes.Clear();
        public void StopAllCoroutines() { foreach (var c in m_routines.ToArray()) c.Stop(); m_routines.Clear(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Call(so, "Awake"); Lifecycle.Call(so, "OnEnable");
            return so;
        }
        internal override void OnDestroyed() { Lifecycle.Call(this, "OnDisable"); Lifecycle.Call(this, "OnDestroy"); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
}
