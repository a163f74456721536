// Stand-in for the Unity engine's object model: Object (a destroyed object compares equal to null),
// GameObject with its hierarchy and components, Component, Behaviour, MonoBehaviour and Transform.
// No rendering and no simulation; EngineLoop drives the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        private string objName = "";
        public virtual string name { get { return objName; } set { objName = value; } }
        public HideFlags hideFlags;

        private static int lastId;
        private int id = NewId();
        private static int NewId() => System.Threading.Interlocked.Increment(ref lastId);
        public int GetInstanceID() => id;
        // A copy is a new object, with an id of its own.
        internal Object ShallowCopy() { Object k = (Object)MemberwiseClone(); k.id = NewId(); return k; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// Compares references only, so a destroyed object's Equals(null) is false here, where
        /// Unity's Equals uses the same null rule as ==.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Destroyed at the end of the frame, as the engine does.
        public static void Destroy(Object o) { if (!(o is null)) EngineLoop.pendingDestroy.Add(o); }
        public static void DestroyImmediate(Object o) { if (!(o is null)) EngineLoop.DestroyNow(o); }
        /// <summary>
        /// Marks the root of whatever hierarchy the object is in, so passing a child keeps its
        /// whole tree. Unity only accepts root objects and ignores a child with a warning.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            if (g != null) g.transform.root.gameObject.keep = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            // The copy's root keeps the source name here, where Unity appends "(Clone)" to it.
            GameObject copy = GameObject.Clone(src, parent, worldPositionStays);
            if (original is GameObject) return (T)(Object)copy;
            int index = Array.IndexOf(src.components.ToArray(), original);
            return (T)(Object)copy.components[index];
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject g in EngineLoop.objects)
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                if (typeof(T) == typeof(GameObject)) { found.Add((T)(Object)g); continue; }
                foreach (Component c in g.components)
                    if (c is T t && !c.destroyed && (!(c is Behaviour b) || b.enabled)) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        private bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types != null && types.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            EngineLoop.objects.Add(this);
            foreach (Type t in types ?? new Type[0]) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) EngineLoop.ActiveChanged(this, !was);
        }
        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// A tag that is not defined gives an empty array here, while Unity throws for it.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string t) =>
            EngineLoop.objects.Where(g => !g.destroyed && g.activeInHierarchy && g.tag == t).ToArray();
        /// <summary>
        /// Matches the whole name only, so "a/b" finds just an object literally named that. Unity's
        /// Find follows slash-separated paths through the hierarchy.
        /// </summary>
        public static GameObject Find(string n) =>
            EngineLoop.objects.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == n);

        private void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            Component c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            EngineLoop.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform c in t.children.ToArray()) Collect(c, inactive, list);
        }
        /// <summary>
        /// Every ancestor is checked whether active or not, while Unity's GetComponentInParent by
        /// default looks only on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        // A deep copy: the same components with their fields, and copies of the children.
        internal static GameObject Clone(GameObject src, Transform parent, bool worldPositionStays)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(src, map);
            foreach (Transform t in copy.transform.Walk())
                foreach (Component c in t.gameObject.components) Remap(c, map);
            copy.transform.SetParent(parent, worldPositionStays);
            copy.AwakeTree();
            return copy;
        }
        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject g = new GameObject(src.name) { layer = src.layer, tag = src.tag, active = src.active };
            g.components.Clear();
            map[src] = g;
            foreach (Component c in src.components)
            {
                if (c.destroyed) continue;
                Component k = (Component)c.ShallowCopy();
                k.destroyed = false;
                if (k is Transform t) { t.children = new List<Transform>(); t.parentT = null; g.transform = t; }
                if (k is MonoBehaviour m) m.started = m.awoken = false;
                g.components.Add(k);
                k.gameObject = g;
                map[c] = k;
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.parentT = g.transform;
                g.transform.children.Add(cc.transform);
            }
            return g;
        }
        // Fields that point inside the copied tree point at the copies, as the engine does.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out Object n)) f.SetValue(c, n);
        }
        private void AwakeTree()
        {
            foreach (Transform t in transform.Walk())
                foreach (Component c in t.gameObject.components.ToArray()) EngineLoop.Added(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject != null ? gameObject.name : base.name; } set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled
        {
            get { return on; }
            set { if (on == value) return; on = value; if (gameObject != null && gameObject.activeInHierarchy && this is MonoBehaviour m) EngineLoop.Send(m, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => on && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    // Awake, OnEnable, Start, Update, LateUpdate, OnDisable and OnDestroy are found by name and called by EngineLoop.
    public class MonoBehaviour : Behaviour
    {
        internal bool started, awoken;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Mathf.Clamp(i, 0, parentT.children.Count), this);
        }
        /// <summary>
        /// Looks only at direct children by exact name, where Unity's Find also takes
        /// slash-separated paths such as "a/b" to reach deeper children.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        internal IEnumerable<Transform> Walk() { yield return this; foreach (Transform c in children.ToArray()) foreach (Transform d in c.Walk()) yield return d; }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / NonZero(ps.x), scale.y / NonZero(ps.y), scale.z / NonZero(ps.z));
            }
            if (was != gameObject.activeInHierarchy) EngineLoop.ActiveChanged(gameObject, !was);
        }
        private static float NonZero(float v) => Mathf.Abs(v) < 1e-9f ? 1f : v;

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT == null ? local : parentT.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            Vector3 local = parentT == null ? w : parentT.InverseTransformPoint(w);
            Vector3 v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(v.x / NonZero(localScale.x), v.y / NonZero(localScale.y), v.z / NonZero(localScale.z));
        }
    }
}
