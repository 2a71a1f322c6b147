// Stand-in for Unity's object model: Object (null-equality after Destroy, Instantiate), GameObject, Component,
// Behaviour, MonoBehaviour, ScriptableObject and Transform (hierarchy with local/world transforms).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using N = System.Numerics;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public partial class Object
    {
        static int s_nextId;
        internal int m_id = Interlocked.Increment(ref s_nextId);
        internal bool m_destroyed;
        string m_name = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string v) => m_name = v;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_id;

        // Destroy acts at the end of the frame, as in Unity: at the next pump of the main thread (at once without one).
        public static void Destroy(Object obj) { if (MainThread.IsInstalled) MainThread.Defer(() => DestroyImmediate(obj)); else DestroyImmediate(obj); }
        /// <summary>
        /// This stub ignores the delay and removes the object at the next pump. Unity waits t
        /// seconds before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here. Unity refuses to destroy an asset unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsNull(obj)) obj.DestroyCore();
        }
        internal virtual void DestroyCore() => m_destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                // MemberwiseClone copies members shallowly, so a list or array field is shared
                // with the original. Unity copies serialized fields into new storage.
                var copy = (Object)original.MemberwiseClone();
                copy.m_id = Interlocked.Increment(ref s_nextId);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            int scene = parent is null ? StandInScene.ActiveHandle : parent.gameObject.m_scene;
            var go = CloneTree(srcGo, scene, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component sc && !(sc is Transform))
                    Serialization.CopyFields(sc, (Component)pair.Value, map);
            go.name = srcGo.name + "(Clone)";
            var st = srcGo.transform; var t = go.transform;
            if (parent is null || worldStays)
            {
                t.localScale = st.localScale;
                t.position = pos ?? st.position;
                t.rotation = rot ?? st.rotation;
                if (!(parent is null)) t.SetParent(parent, true);
            }
            else t.SetParent(parent, false);
            if (go.activeInHierarchy) GameObject.AwakeTree(go);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, int scene, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, scene) { m_active = src.m_active, tag = src.tag, hideFlags = src.hideFlags };
            map[src] = go;
            var st = src.transform;
            go.transform.m_pos = st.m_pos; go.transform.m_rot = st.m_rot; go.transform.m_scale = st.m_scale;
            map[st] = go.transform;
            foreach (var c in src.m_components)
            {
                if (c is Transform) continue;
                var nc = go.AddNoAwake(c.GetType());
                nc.m_enabled = c.m_enabled;
                map[c] = nc;
            }
            foreach (var child in st.m_children.ToArray())
                CloneTree(child.gameObject, scene, map).transform.SetParent(go.transform, false);
            return go;
        }
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal int m_scene;
        readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, StandInScene.ActiveHandle) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, int scene)
        {
            this.name = name;
            m_scene = scene;
            m_transform = new Transform { m_gameObject = this };
            m_components.Add(m_transform);
            lock (s_all) s_all.Add(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public Scene scene => new Scene(m_scene);
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (m_transform.m_parent is null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            if (activeInHierarchy) AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = AddNoAwake(componentType);
            if (activeInHierarchy) c.RunAwake();
            return c;
        }
        internal Component AddNoAwake(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        // Awake runs once, when the component's object is first active in the hierarchy (as in Unity).
        internal static void AwakeTree(GameObject go)
        {
            if (!go.m_active) return;
            foreach (var c in go.m_components.ToArray()) c.RunAwake();
            foreach (var ch in go.m_transform.m_children.ToArray()) AwakeTree(ch.gameObject);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.m_components.OfType<T>());
                foreach (var ch in g.m_transform.m_children) Walk(ch.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }

        internal override void DestroyCore()
        {
            if (m_destroyed) return;
            foreach (var ch in m_transform.m_children.ToArray()) ch.gameObject.DestroyCore();
            foreach (var c in m_components.ToArray()) c.DestroyComponent();
            m_transform.m_parent?.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            m_destroyed = true;
            lock (s_all) s_all.Remove(this);
        }

        internal void SetSceneRecursive(int scene)
        {
            m_scene = scene;
            foreach (var ch in m_transform.m_children) ch.gameObject.SetSceneRecursive(scene);
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_enabled = true;
        internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        internal override string GetName() => m_gameObject?.name;
        internal override void SetName(string v) => m_gameObject.name = v;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void RunAwake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            // This stub sends only Awake. It never sends OnEnable, Start or OnDisable, which Unity
            // sends to enabled behaviours as they activate, start and deactivate.
            if (this is MonoBehaviour) Message("Awake");
        }

        // Calls a declared message method (any access level) the way the engine does, logging what it throws.
        internal void Message(string method)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                return;
            }
        }

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            // Unity sends OnDisable before OnDestroy to an enabled behaviour on an active object.
            // This stub sends only OnDestroy.
            if (m_awoken && this is MonoBehaviour) Message("OnDestroy");
            m_destroyed = true;
        }

        internal override void DestroyCore()
        {
            if (this is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            m_gameObject.m_components.Remove(this);
            DestroyComponent();
        }
    }

    public partial class Behaviour : Component
    {
        /// <summary>
        /// Setting the flag here sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get => m_enabled; set => m_enabled = value; }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            var m = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // Unity also sends OnEnable to a newly created ScriptableObject. This stub sends only
            // Awake.
            if (m != null && m.DeclaringType != typeof(ScriptableObject)) m.Invoke(so, null);
            return so;
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 m_pos;
        internal Quaternion m_rot = Quaternion.identity;
        internal Vector3 m_scale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => m_pos; set => m_pos = value; }
        public Quaternion localRotation { get => m_rot; set => m_rot = value; }
        public Vector3 localScale { get => m_scale; set => m_scale = value; }
        public Vector3 localEulerAngles { get => m_rot.eulerAngles; set => m_rot = Quaternion.Euler(value); }

        internal N.Matrix4x4 LocalMatrix =>
            N.Matrix4x4.CreateScale(m_scale.N) * N.Matrix4x4.CreateFromQuaternion(m_rot.N) * N.Matrix4x4.CreateTranslation(m_pos.N);
        internal N.Matrix4x4 WorldMatrix => m_parent is null ? LocalMatrix : LocalMatrix * m_parent.WorldMatrix;

        public Vector3 position
        {
            get => Vector3.From(WorldMatrix.Translation);
            set => m_pos = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_rot : m_parent.rotation * m_rot;
            set => m_rot = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get
            {
                var s = m_parent is null ? Vector3.one : m_parent.lossyScale;
                return new Vector3(s.x * m_scale.x, s.y * m_scale.y, s.z * m_scale.z);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 p) => Vector3.From(N.Vector3.Transform(p.N, WorldMatrix));
        public Vector3 InverseTransformPoint(Vector3 p) =>
            Vector3.From(N.Vector3.Transform(p.N, N.Matrix4x4.Invert(WorldMatrix, out var inv) ? inv : N.Matrix4x4.Identity));

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent is null ? this : m_parent.root;
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is { m_destroyed: true }) p = null;
            if (ReferenceEquals(p, m_parent)) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (!(p is null)) gameObject.SetSceneRecursive(p.gameObject.m_scene);
            if (worldPositionStays)
            {
                var ps = p is null ? Vector3.one : p.lossyScale;
                m_scale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                rotation = wr;
                position = wp;
            }
            if (gameObject.activeInHierarchy) GameObject.AwakeTree(gameObject);
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;

        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public Transform Find(string n)
        {
            var cur = this;
            foreach (var part in n.Split('/'))
            {
                cur = cur.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (cur is null) return null;
            }
            return cur;
        }
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }
}
