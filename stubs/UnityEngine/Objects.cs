// Stand-in for the Unity engine: the object model (objects, game objects, components, transforms,
// behaviours and their lifecycle). It draws nothing; the scene lives in plain lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane }

    /// <summary>Base of engine objects: a destroyed object compares equal to null and is false.</summary>
    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        string objName = "";

        public virtual string name { get { return objName; } set { objName = value; } }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        /// <summary>
        /// Only reference identity counts here, so a destroyed object's Equals(null) is false,
        /// unlike Unity, where Equals treats a destroyed object as null just as == does.
        /// </summary>
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        /// <summary>Destroys at the end of the frame: a game object with its children and components.</summary>
        public static void Destroy(Object obj) { if (!IsNull(obj)) Scene.QueueDestroy(obj); }

        /// <summary>A copy of a game object (with children and components) or of a component's object, under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Scene.Clone(go, parent);
            if (original is Component c)
            {
                GameObject copy = Scene.Clone(c.gameObject, parent);
                int idx = c.gameObject.components.IndexOf(c);
                return (T)(Object)copy.components[idx];
            }
            Object o = (Object)original.MemberwiseClone();
            o.id = ++nextId;
            return (T)o;
        }

        /// <summary>Every live component (or game object) of type T whose object is active.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored. Results come in scene list order, each game object before its
            // components, unlike Unity, which sorts by instance ID when asked.
            List<T> found = new List<T>();
            foreach (GameObject g in Scene.objects)
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                if (g is T tg) found.Add(tg);
                foreach (Component c in g.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        internal Object CloneShallow()
        {
            Object o = (Object)MemberwiseClone();
            o.id = ++nextId;
            return o;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return active; } }
        internal bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Scene.objects.Add(this);
        }

        /// <summary>
        /// Only the flag changes, and no OnEnable or OnDisable is called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        /// <summary>Constructs the component and, for a behaviour, calls its Awake at once.</summary>
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Scene.Attach(this, c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null)
                Scene.Attach(this, new ParticleSystemRenderer());
            // Awake runs even when the game object is inactive, unlike Unity, which waits until
            // the object is first activated.
            if (c is MonoBehaviour mb) Scene.Awake(mb);
            return c;
        }

        /// <summary>The first live component assignable to T, or null.</summary>
        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return default(T);
        }

        /// <summary>The first active object with that name, or null.</summary>
        public static GameObject Find(string name)
        {
            // The name must match exactly; unlike Unity, a name holding slashes is not read as a
            // path through the hierarchy.
            foreach (GameObject g in Scene.objects)
                if (!g.destroyed && g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        /// <summary>A primitive with a small real mesh, a MeshRenderer and a MeshCollider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject g = new GameObject(type.ToString());
            Mesh m = Primitives.Get(type);
            g.AddComponent<MeshFilter>().sharedMesh = m;
            g.AddComponent<MeshRenderer>();
            // Every primitive gets a MeshCollider, unlike Unity, which gives a sphere a
            // SphereCollider, a capsule or cylinder a CapsuleCollider and a cube a BoxCollider.
            g.AddComponent<MeshCollider>().sharedMesh = m;
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        /// <summary>Components of type T on this object and all its descendants (active ones unless includeInactive).</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(transform, includeInactive, result);
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (t.destroyed || (!includeInactive && !t.gameObject.activeInHierarchy)) return;
            foreach (Component c in t.gameObject.components) if (c is T x && !c.destroyed) result.Add(x);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, result);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        internal bool isActiveAndEnabled { get { return enabled && !destroyed && gameObject.activeInHierarchy; } }
    }

    /// <summary>Base of game scripts; Awake, Start, Update, LateUpdate, OnGUI and OnDestroy are found by reflection.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    /// <summary>Position, rotation and scale in a parent/child tree.</summary>
    public class Transform : Component, IEnumerable
    {
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;
        Transform par;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get { return lp; } set { lp = value; } }
        public Quaternion localRotation { get { return lr; } set { lr = value; } }
        public Vector3 localScale { get { return ls; } set { ls = value; } }

        public Transform parent { get { return par; } set { SetParent(value, true); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        IEnumerator IEnumerable.GetEnumerator() { return new List<Transform>(children).GetEnumerator(); }

        public Vector3 position
        {
            get { return par == null ? lp : par.localToWorldMatrix.MultiplyPoint3x4(lp); }
            set { lp = par == null ? value : par.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return par == null ? lr : par.rotation * lr; }
            set { lr = par == null ? value : Quaternion.Inverse(par.rotation) * value; }
        }
        internal Vector3 lossyScale
        {
            get
            {
                if (par == null) return ls;
                Vector3 p = par.lossyScale;
                return new Vector3(p.x * ls.x, p.y * ls.y, p.z * ls.z);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(lp, lr, ls);
                return par == null ? m : par.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        /// <summary>Moves under p; with worldPositionStays the world position, rotation and scale are kept.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position, wl = lossyScale;
            Quaternion wr = rotation;
            if (par != null) par.children.Remove(this);
            par = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                if (p == null) ls = wl;
                else
                {
                    Vector3 s = p.lossyScale;
                    ls = new Vector3(s.x != 0f ? wl.x / s.x : 0f, s.y != 0f ? wl.y / s.y : 0f, s.z != 0f ? wl.z / s.z : 0f);
                }
            }
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion q)
        {
            rotation = q;
            position = p;
        }

        internal void Detach()
        {
            if (par != null) par.children.Remove(this);
            par = null;
        }
    }

    /// <summary>The scene: every live game object, the behaviours, and the pending destroys.</summary>
    internal static class Scene
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Camera> cameras = new List<Camera>();
        internal static readonly List<MeshCollider> colliders = new List<MeshCollider>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        internal static readonly List<Exception> exceptions = new List<Exception>();

        internal static void Attach(GameObject g, Component c)
        {
            c.gameObject = g;
            g.components.Add(c);
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (c is Camera cam) cameras.Add(cam);
            if (c is MeshCollider mc) colliders.Add(mc);
        }

        static MethodInfo Find(Type t, string name)
        {
            string key = t.FullName + ":" + name;
            if (methods.TryGetValue(key, out MethodInfo m)) return m;
            for (Type k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[key] = m;
            return m;
        }

        internal static bool Has(MonoBehaviour mb, string name) { return Find(mb.GetType(), name) != null; }

        /// <summary>Calls a lifecycle method if the script has one; an exception is logged and kept, as the engine does.</summary>
        internal static void Call(MonoBehaviour mb, string name)
        {
            MethodInfo m = Find(mb.GetType(), name);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e)
            {
                exceptions.Add(e.InnerException);
                Debug.LogException(e.InnerException);
            }
        }

        internal static void Awake(MonoBehaviour mb) { Call(mb, "Awake"); }

        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }

        /// <summary>Carries out the destroys queued during the frame (and any they queue).</summary>
        internal static void FlushDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] list = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in list) DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            // Destroying a Transform here destroys its whole game object, unlike Unity, which
            // refuses to destroy a Transform and logs an error.
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in g.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                g.transform.Detach();
                g.transform.destroyed = true;
                g.destroyed = true;
                objects.Remove(g);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb) { Call(mb, "OnDestroy"); behaviours.Remove(mb); }
                if (c is Camera cam) cameras.Remove(cam);
                if (c is MeshCollider mc) colliders.Remove(mc);
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        /// <summary>Copies a game object tree; the copies' behaviours get Awake.</summary>
        internal static GameObject Clone(GameObject src, Transform parent)
        {
            List<MonoBehaviour> awake = new List<MonoBehaviour>();
            GameObject copy = CloneTree(src, parent, awake);
            copy.name = src.name + "(Clone)";
            // Awake runs on copies even when the copy is inactive, unlike Unity.
            foreach (MonoBehaviour mb in awake) Awake(mb);
            return copy;
        }

        static GameObject CloneTree(GameObject src, Transform parent, List<MonoBehaviour> awake)
        {
            GameObject g = new GameObject(src.name);
            g.tag = src.tag;
            g.SetActive(src.activeSelf);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                // The copy is shallow: fields that point at other objects in the source tree still
                // point at the originals, unlike Unity, which remaps such references to the
                // matching copies.
                Component k = (Component)c.CloneShallow();
                if (k is MonoBehaviour mb) { mb.started = false; awake.Add(mb); }
                if (k is ParticleSystem ps) ps.CopyModules();
                Attach(g, k);
            }
            foreach (Transform child in src.transform.children.ToArray()) CloneTree(child.gameObject, g.transform, awake);
            return g;
        }

        /// <summary>Destroys everything at once (no OnDestroy calls wait for a frame).</summary>
        internal static void Clear()
        {
            foreach (GameObject g in objects.ToArray())
                if (!g.destroyed && g.transform.parent == null) QueueDestroy(g);
            FlushDestroys();
            objects.Clear();
            behaviours.Clear();
            cameras.Clear();
            colliders.Clear();
            exceptions.Clear();
        }
    }
}
