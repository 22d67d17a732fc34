// Stand-in for the Unity engine's Transform and RectTransform (UnityEngine.dll); not the real engine.
using System.Collections;
namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal virtual void TakeOver(Transform old)
        {
            m_parent = old.m_parent; m_localPosition = old.m_localPosition; m_localRotation = old.m_localRotation; m_localScale = old.m_localScale;
            m_children.AddRange(old.m_children);
            foreach (var c in m_children) c.m_parent = this;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
        }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        /// <summary>
        /// A transform with no parent reports index 0 here. Unity gives its position among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // Root transforms are left unmoved in this stub. Unity reorders them among the scene's
            // root objects.
            if (m_parent == null) return;
            var l = m_parent.m_children; l.Remove(this); l.Insert(Mathf.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.m_parent) if (t == parent) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = part == ".." ? t.m_parent : t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent || (p != null && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale; var wr = rotation;
            var wasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Lifecycle.Refresh(gameObject);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(localPosition, m_localRotation, m_localScale); return m_parent != null ? m_parent.localToWorldMatrix * m : m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = Quaternion.Normalize(m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value);
        }
        /// <summary>
        /// Scales are multiplied component by component, so rotated parents are ignored. Unity's
        /// lossy scale also reflects rotation and skew in the parent chain.
        /// </summary>
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }
        Vector2 m_anchorMin = new(0.5f, 0.5f), m_anchorMax = new(0.5f, 0.5f), m_pivot = new(0.5f, 0.5f), m_sizeDelta = new(100f, 100f), m_anchoredPosition;

        internal override void TakeOver(Transform old)
        {
            base.TakeOver(old);
            m_anchoredPosition = (Vector2)old.m_localPosition - AnchorReference();
        }
        Rect ParentRect() => m_parent is RectTransform p ? p.rect : default;
        Vector2 AnchorReference()
        {
            var pr = ParentRect();
            var t = new Vector2(Mathf.LerpUnclamped(m_anchorMin.x, m_anchorMax.x, m_pivot.x), Mathf.LerpUnclamped(m_anchorMin.y, m_anchorMax.y, m_pivot.y));
            return pr.position + Vector2.Scale(pr.size, t);
        }
        bool IsScreenRoot() { var c = gameObject.GetComponent<Canvas>(); return m_parent is not RectTransform && c != null && c.renderMode != RenderMode.WorldSpace; }
        public override Vector3 localPosition
        {
            get { if (IsScreenRoot()) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); var p = AnchorReference() + m_anchoredPosition; return new Vector3(p.x, p.y, m_localPosition.z); }
            set { m_localPosition = value; m_anchoredPosition = (Vector2)value - AnchorReference(); }
        }
        /// <summary>
        /// This keeps the local position fixed by recomputing the anchored position, and the
        /// anchorMax setter does the same. When anchors are set from a script, Unity keeps
        /// anchoredPosition instead, so the rectangle moves with its anchors.
        /// </summary>
        public Vector2 anchorMin { get => m_anchorMin; set { var lp = localPosition; m_anchorMin = value; m_anchoredPosition = (Vector2)lp - AnchorReference(); } }
        public Vector2 anchorMax { get => m_anchorMax; set { var lp = localPosition; m_anchorMax = value; m_anchoredPosition = (Vector2)lp - AnchorReference(); } }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set { var d = value - offsetMin; m_sizeDelta -= d; m_anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot); }
        }
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set { var d = value - offsetMax; m_sizeDelta += d; m_anchoredPosition += Vector2.Scale(d, m_pivot); }
        }
        public Rect rect
        {
            get
            {
                var size = IsScreenRoot() ? new Vector2(Screen.width, Screen.height) / Mathf.Max(gameObject.GetComponent<Canvas>().scaleFactor, 1e-6f) : Vector2.Scale(ParentRect().size, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-Vector2.Scale(m_pivot, size), size);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var i = (int)axis; var s = m_sizeDelta;
            s[i] = size - ParentRect().size[i] * (m_anchorMax[i] - m_anchorMin[i]);
            m_sizeDelta = s;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            var i = edge is Edge.Top or Edge.Bottom ? 1 : 0; var end = edge is Edge.Top or Edge.Right;
            Vector2 amin = m_anchorMin, amax = m_anchorMax, sd = m_sizeDelta, ap = m_anchoredPosition;
            amin[i] = amax[i] = end ? 1f : 0f; sd[i] = size;
            ap[i] = end ? -inset - size * (1f - m_pivot[i]) : inset + size * m_pivot[i];
            m_anchorMin = amin; m_anchorMax = amax; m_sizeDelta = sd; m_anchoredPosition = ap;
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            var m = localToWorldMatrix;
            for (var i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
        }
    }
}
