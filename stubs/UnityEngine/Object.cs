// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and
// Transform. Objects live in one plain scene; Instantiate copies a hierarchy (references inside it point
// at the copies), MonoBehaviour messages (Awake, Start, Update, LateUpdate, OnDestroy) are sent by
// reflection, and Frames.Run plays one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextId = 1;
        internal static readonly HashSet<Object> s_live = new HashSet<Object>();
        // Unity's main thread, the one that made the first object: Unity's objects answer on it only
        internal static readonly System.Threading.Thread s_main = System.Threading.Thread.CurrentThread;
        private int m_id;
        private string m_name = "";
        internal bool m_destroyed;

        public Object() { m_id = s_nextId++; s_live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && m_destroyed);
        public override int GetHashCode() => m_id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        /// <summary>
        /// Destroy removes the object at once in this stub, unlike Unity, which destroys it at the
        /// end of the current frame; the second overload also ignores its delay t.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void Destroy(Object o, float t) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (o is null || o.m_destroyed) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c && !(c is Transform)) c.Detach();
            else if (!(o is Component)) { o.m_destroyed = true; s_live.Remove(o); }
        }
        internal void Forget() { m_destroyed = true; s_live.Remove(this); }
        /// <summary>
        /// Does nothing in this stub, where objects live in one plain scene, while Unity moves the
        /// object to a scene that outlives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, null, null, parent);
        /// <summary>
        /// worldStays is ignored here and the copy always keeps its local position under parent,
        /// unlike Unity, which keeps the original's world position when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldStays) where T : Object => (T)Copy(original, null, null, parent);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => (T)Copy(original, pos, rot, null);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent) where T : Object => (T)Copy(original, pos, rot, parent);
        public static Object Instantiate(Object original) => Copy(original, null, null, null);

        private static Object Copy(Object original, Vector3? pos, Quaternion? rot, Transform parent)
        {
            if (original is GameObject go) return GameObject.Clone(go, pos, rot, parent);
            if (original is Component c) return GameObject.Clone(c.gameObject, pos, rot, parent).GetComponent(c.GetType());
            Object copy = (Object)original.MemberwiseClone();
            copy.m_id = s_nextId++;
            copy.m_name = original.m_name + "(Clone)";
            s_live.Add(copy);
            copy.Cloned(original);
            return copy;
        }

        /// <summary>Lets an asset (a mesh, a texture) take its own copies of what it holds.</summary>
        protected virtual void Cloned(Object original) { }

        internal void NewIdentity() { m_id = s_nextId++; m_destroyed = false; s_live.Add(this); }

        /// <summary>
        /// The sort mode is ignored in this stub and results are never sorted, unlike Unity, which
        /// sorts them by instance id when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object
            => typeof(Component).IsAssignableFrom(typeof(T))
                ? GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray()
                : s_live.OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            m_components.Add(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform { m_go = this } : new Transform { m_go = this });
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal IEnumerable<Component> Components => m_components.ToArray();

        /// <summary>
        /// Only Awake is sent on activation in this stub, where Unity also sends OnEnable and
        /// OnDisable as objects turn on and off.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            if (activeInHierarchy) Wake(this);
        }

        internal static void Wake(GameObject go)
        {
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(false)) b.Awaken();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t)) return transform;
            Component c = (Component)Activator.CreateInstance(t, true);
            c.m_go = this;
            m_components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Awaken();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => m_components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.m_destroyed);
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => c.GetType().Name == type);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null && !(c is Object o && !o); }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> list) { list.Clear(); list.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inactive) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public Component GetComponentInChildren(Type t, bool inactive) => GetComponentsInChildren<Component>(inactive).FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive)
        {
            List<T> found = new List<T>();
            Collect(this, inactive, found);
            return found.ToArray();
        }
        public void GetComponentsInChildren<T>(bool inactive, List<T> list) { list.Clear(); list.AddRange(GetComponentsInChildren<T>(inactive)); }
        public void GetComponentsInChildren<T>(List<T> list) => GetComponentsInChildren(false, list);
        private static void Collect<T>(GameObject go, bool inactive, List<T> found)
        {
            if (!inactive && !go.activeSelf) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.m_children.ToArray()) Collect(child.gameObject, inactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        /// <summary>
        /// inactive is ignored in this stub and inactive parents are searched too, unlike Unity,
        /// which with false skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>(bool inactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name) => s_all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        /// <summary>
        /// The mesh here is empty and only named, and Cylinder, Plane and Quad get a BoxCollider,
        /// unlike Unity, which gives real meshes, a CapsuleCollider for Cylinder and a MeshCollider
        /// for Plane and Quad.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal void Kill()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Kill();
            foreach (Component c in m_components.ToArray()) if (!(c is Transform)) c.Detach();
            transform.SetParent(null);
            transform.Forget();
            s_all.Remove(this);
            Forget();
        }

        internal static GameObject Clone(GameObject original, Vector3? pos, Quaternion? rot, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (Object o in map.Values)
                if (o is Component c) Remap(c, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            if (pos.HasValue) copy.transform.position = pos.Value;
            if (rot.HasValue) copy.transform.rotation = rot.Value;
            if (copy.activeInHierarchy) Wake(copy);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = original.layer, tag = original.tag, m_active = original.m_active };
            map[original] = copy;
            Transform t = copy.transform, o = original.transform;
            t.m_localPosition = o.m_localPosition; t.m_localRotation = o.m_localRotation; t.m_localScale = o.m_localScale;
            map[o] = t;
            foreach (Component c in original.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component cc = c.CopyFor(copy);
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in o.m_children)
            {
                GameObject cg = CopyTree(child.gameObject, map);
                cg.transform.m_parent = t;
                t.m_children.Add(cg.transform);
            }
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object u && map.TryGetValue(u, out Object m)) f.SetValue(c, m);
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        Array na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is Object e && map.TryGetValue(e, out Object me)) na.SetValue(me, i);
                        f.SetValue(c, na);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        IList nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out Object me) ? me : e);
                        f.SetValue(c, nl);
                    }
                }
            }
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => System.Threading.Thread.CurrentThread == s_main ? m_go.transform
            : throw new InvalidOperationException("get_transform can only be called from the main thread.");
        public override string name { get => m_go != null ? m_go.name : base.name; set { if (m_go != null) m_go.name = value; else base.name = value; } }
        public string tag { get => m_go.tag; set => m_go.tag = value; }
        public bool CompareTag(string t) => m_go.tag == t;
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type t) => m_go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => m_go.TryGetComponent(out c);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) => m_go.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) => m_go.GetComponentsInChildren<T>(inactive);
        public void GetComponentsInChildren<T>(bool inactive, List<T> list) => m_go.GetComponentsInChildren(inactive, list);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool inactive) => m_go.GetComponentInParent<T>(inactive);

        internal virtual Component CopyFor(GameObject go)
        {
            Component c = (Component)MemberwiseClone();
            c.NewIdentity();
            c.m_go = go;
            if (c is MonoBehaviour b) { b.m_awake = false; b.m_started = false; }
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(c, Own(f.GetValue(c)));
            return c;
        }

        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>As Instantiate does, a copy's plain serializable data (and arrays and lists of data) are its own; objects stay referenced.</summary>
        private static object Own(object v)
        {
            if (v == null || v is Object || v is string) return v;
            Type t = v.GetType();
            if (v is Array a && !typeof(Object).IsAssignableFrom(t.GetElementType()))
            {
                Array na = (Array)a.Clone();
                for (int i = 0; i < na.Length; i++) na.SetValue(Own(na.GetValue(i)), i);
                return na;
            }
            if (v is IList l && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && !typeof(Object).IsAssignableFrom(t.GetGenericArguments()[0]))
            {
                IList nl = (IList)Activator.CreateInstance(t);
                foreach (object e in l) nl.Add(Own(e));
                return nl;
            }
            if (!t.IsClass || !t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == typeof(object).Assembly) return v;
            object copy = s_memberwiseClone.Invoke(v, null);
            for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Own(f.GetValue(copy)));
            return copy;
        }

        internal void Detach()
        {
            if (m_destroyed) return;
            if (this is MonoBehaviour b && b.m_awake) b.Send("OnDestroy");
            m_go?.m_components.Remove(this);
            Forget();
            Removed();
        }

        internal virtual void Removed() { }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends nothing in this stub, unlike Unity, which sends OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake, m_started;
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Awaken()
        {
            if (m_awake || m_destroyed) return;
            m_awake = true;
            Send("Awake");
        }

        internal void Send(string message)
        {
            Type t = GetType();
            if (!s_messages.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(t, message)] = m;
            }
            m?.Invoke(this, null);
        }

        /// <summary>
        /// The method runs at once in this stub and delay is ignored, unlike Unity, which calls it
        /// after delay seconds.
        /// </summary>
        public void Invoke(string method, float delay) => Send(method);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal override Component CopyFor(GameObject go) => throw new InvalidOperationException();

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int i) => m_children[i];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        public Transform Find(string n)
        {
            string[] parts = n.Split('/');
            Transform t = this;
            foreach (string p in parts)
            {
                t = t.m_children.FirstOrDefault(c => c.name == p);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (p != null && gameObject.activeInHierarchy) GameObject.Wake(gameObject);
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => Matrix4x4.Inverse(position, rotation, lossyScale);
    }

    /// <summary>Plays frames: the time step, then Start, FixedUpdate, Update and LateUpdate on every live behaviour.</summary>
    public static class Frames
    {
        /// <summary>
        /// FixedUpdate runs exactly once per Run here, whatever fixedDeltaTime is, unlike Unity,
        /// which runs it zero or more times per frame; DefaultExecutionOrder is not consulted
        /// either, so behaviours go in GameObject creation order.
        /// </summary>
        public static void Run(float dt)
        {
            Time.Step(dt);
            MonoBehaviour[] all = GameObject.s_all.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToArray();
            foreach (MonoBehaviour b in all)
                if (b.isActiveAndEnabled && !b.m_started) { b.m_started = true; b.Send("Start"); }
            foreach (MonoBehaviour b in all) if (b.isActiveAndEnabled) b.Send("FixedUpdate");
            foreach (MonoBehaviour b in all) if (b.isActiveAndEnabled) b.Send("Update");
            foreach (MonoBehaviour b in all) if (b.isActiveAndEnabled) b.Send("LateUpdate");
        }
    }
}
