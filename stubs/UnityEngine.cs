// Stand-in for the Unity engine (UnityEngine): objects, GameObject/Component/Transform hierarchy, MonoBehaviour messages and a tiny frame loop (StubEngine) - not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the UnityEngine object model so game code can run outside the engine. Object keeps
    /// an id and a destroyed flag that makes == null true, GameObject owns a component list and a
    /// Transform tree, and MonoBehaviour messages, coroutines and Invoke calls are driven by
    /// StubEngine. A driver calls StubEngine.Step(dt) once per frame. Each Step advances the static
    /// Time fields and runs Start, the fixed steps, Update, due Invokes and coroutine steps,
    /// LateUpdate, OnGUI and end-of-frame work, then performs queued destroys. Components wake
    /// (Awake then OnEnable) when added to or reactivated in an active hierarchy, and sleep
    /// (OnDisable, coroutines stopped) when deactivated or destroyed. Instantiate copies a
    /// GameObject tree with its fields, remapping references that point inside the copied tree.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World = 0, Self = 1 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }

    public class Object
    {
        static int nextId = 1;
        [NonSerialized] public int stubId = nextId++;
        [NonSerialized] public bool stubDestroyed;
        [NonSerialized] public string stubName = "";
        public HideFlags hideFlags;
        public virtual string name { get => stubName; set => stubName = value ?? ""; }
        public int GetInstanceID() => stubId;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override int GetHashCode() => stubId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && stubDestroyed;
        public static bool IsAlive(Object o) => !(o is null) && !o.stubDestroyed;
        public static bool operator ==(Object a, Object b) { bool an = !IsAlive(a), bn = !IsAlive(b); if (an && bn) return true; if (an || bn) return false; return ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (IsAlive(obj)) StubEngine.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (IsAlive(obj)) StubEngine.DestroyNow(obj); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);
        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub, whereas Unity moves the object to a scene
        /// that survives scene loads; objects here last until they are destroyed or
        /// StubEngine.Reset runs.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public virtual void StubOnDestroyed() { stubDestroyed = true; }

        public virtual Object StubCloneObject() => (Object)MemberwiseClone();
        public static T Instantiate<T>(T original) where T : Object => (T)StubEngine.Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)StubEngine.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)StubEngine.Clone(original, parent, false, default, default, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)StubEngine.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)StubEngine.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => StubEngine.Clone(original, null, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => StubEngine.Clone(original, parent, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => StubEngine.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => StubEngine.Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => StubEngine.FindAll<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => StubEngine.FindAll<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => StubEngine.FindAll<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => StubEngine.FindAll<T>(includeInactive).ToArray();
        public static Object FindObjectOfType(Type t) => StubEngine.FindAll(t, false).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type t) => StubEngine.FindAll(t, false).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inc, FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>(inc == FindObjectsInactive.Include);
    }

    public class GameObject : Object
    {
        [NonSerialized] public List<Component> stubComponents = new List<Component>();
        [NonSerialized] public Transform stubTransform;
        [NonSerialized] public bool stubActiveSelf = true;
        public int layer;
        public string tag = "Untagged";
        public bool isStatic;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { stubName = name ?? ""; stubTransform = new Transform(); AttachNew(stubTransform); StubEngine.Register(this); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        public Transform transform => stubTransform;
        public GameObject gameObject => this;
        public bool activeSelf => stubActiveSelf;
        public bool activeInHierarchy => !stubDestroyed && stubActiveSelf && (stubTransform.stubParent == null || stubTransform.stubParent.gameObject.activeInHierarchy);
        public Scene scene => default;
        public void SetActive(bool value)
        {
            if (stubActiveSelf == value) return;
            bool was = activeInHierarchy; stubActiveSelf = value; bool now = activeInHierarchy;
            if (was != now) StubEngine.HierarchyActiveChanged(this, now);
        }
        public bool CompareTag(string t) => tag == t;
        void AttachNew(Component c) { c.stubGameObject = this; stubComponents.Add(c); }
        public Component AddComponent(Type t)
        {
            if (t == typeof(Transform)) return stubTransform;
            var c = (Component)Activator.CreateInstance(t, true);
            if (c is Transform tr)
            {
                var old = stubTransform; tr.stubLocalPosition = old.stubLocalPosition; tr.stubLocalRotation = old.stubLocalRotation; tr.stubLocalScale = old.stubLocalScale;
                tr.stubChildren = old.stubChildren; foreach (var ch in tr.stubChildren) ch.stubParent = tr;
                tr.stubParent = old.stubParent; if (old.stubParent != null) { int i = old.stubParent.stubChildren.IndexOf(old); old.stubParent.stubChildren[i] = tr; }
                stubComponents.Remove(old); old.stubDestroyed = true; stubTransform = tr; c.stubGameObject = this; stubComponents.Insert(0, tr);
                return c;
            }
            AttachNew(c);
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 }) if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            StubEngine.ComponentAdded(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) { foreach (var c in stubComponents) if (!c.stubDestroyed && t.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() { foreach (var c in stubComponents) if (!c.stubDestroyed && c is T x) return x; return default; }
        public Component GetComponent(string type) { foreach (var c in stubComponents) if (!c.stubDestroyed && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public bool TryGetComponent(Type t, out Component component) { component = GetComponent(t); return component != null; }
        public T[] GetComponents<T>() => stubComponents.Where(c => !c.stubDestroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type t) => stubComponents.Where(c => !c.stubDestroyed && t.IsInstanceOfType(c)).ToArray();
        public IEnumerable<GameObject> StubSelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in stubTransform.stubChildren.ToArray()) foreach (var g in ch.gameObject.StubSelfAndDescendants(includeInactive)) yield return g;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var g in StubSelfAndDescendants(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public Component GetComponentInChildren(Type t) => GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive) { foreach (var g in StubSelfAndDescendants(includeInactive)) { var c = g.GetComponent(t); if (c != null) return c; } return null; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => StubSelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => StubSelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(t)).ToArray();
        public IEnumerable<GameObject> StubSelfAndAncestors(bool includeInactive)
        {
            for (var tr = stubTransform; tr != null; tr = tr.stubParent) if (includeInactive || tr.gameObject.activeInHierarchy) yield return tr.gameObject;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { foreach (var g in StubSelfAndAncestors(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public Component GetComponentInParent(Type t) { foreach (var g in StubSelfAndAncestors(false)) { var c = g.GetComponent(t); if (c != null) return c; } return null; }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => StubSelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }
        /// <summary>
        /// The options argument is ignored, so a missing receiver is silently skipped, whereas
        /// Unity with RequireReceiver logs an error; an exception from the receiver is rethrown to
        /// the caller here rather than logged as Unity does.
        /// </summary>
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => StubEngine.SendMessage(this, method, value);
        public void SendMessage(string method, SendMessageOptions options) => StubEngine.SendMessage(this, method, null);
        public void BroadcastMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { foreach (var g in StubSelfAndDescendants(false)) StubEngine.SendMessage(g, method, value); }
        public static GameObject Find(string name) => StubEngine.GameObjects.FirstOrDefault(g => g.activeInHierarchy && (g.name == name || name.Contains("/") && g.StubPath().EndsWith(name)));
        public static GameObject FindWithTag(string tag) => StubEngine.GameObjects.FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => StubEngine.GameObjects.Where(g => g.activeInHierarchy && g.tag == tag).ToArray();
        public string StubPath() => stubTransform.stubParent == null ? name : stubTransform.stubParent.gameObject.StubPath() + "/" + name;
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.StubPrimitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }
    }

    /// <summary>
    /// Every GameObject reports this same Scene: name is always "main", IsValid is always true and
    /// buildIndex is always 0, unlike Unity, where these describe the scene the object belongs to.
    /// </summary>
    public struct Scene { public string name => "main"; public bool IsValid() => true; public int buildIndex => 0; }

    public partial class Component : Object
    {
        [NonSerialized] public GameObject stubGameObject;
        [NonSerialized] public bool stubAwoken, stubStarted, stubEnabledCalled;
        public GameObject gameObject => stubGameObject;
        public Transform transform => stubGameObject?.transform;
        public override string name { get => stubGameObject != null ? stubGameObject.name : stubName; set { if (stubGameObject != null) stubGameObject.name = value; else stubName = value; } }
        public string tag { get => stubGameObject.tag; set => stubGameObject.tag = value; }
        public bool CompareTag(string t) => stubGameObject.tag == t;
        public Component GetComponent(Type t) => stubGameObject.GetComponent(t);
        public T GetComponent<T>() => stubGameObject.GetComponent<T>();
        public Component GetComponent(string t) => stubGameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T component) => stubGameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => stubGameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => stubGameObject.GetComponents(results);
        public Component[] GetComponents(Type t) => stubGameObject.GetComponents(t);
        public T GetComponentInChildren<T>() => stubGameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => stubGameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => stubGameObject.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => stubGameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => stubGameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => stubGameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => stubGameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => stubGameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => stubGameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => stubGameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => stubGameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => stubGameObject.GetComponentInParent(t);
        public T[] GetComponentsInParent<T>() => stubGameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => stubGameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => stubGameObject.SendMessage(method, value, options);
        public void BroadcastMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => stubGameObject.BroadcastMessage(method, value, options);
    }

    public class Behaviour : Component
    {
        [NonSerialized] public bool stubEnabled = true;
        public bool enabled
        {
            get => stubEnabled;
            set { if (stubEnabled == value) return; stubEnabled = value; StubEngine.EnabledChanged(this); }
        }
        public bool isActiveAndEnabled => stubEnabled && stubGameObject != null && stubGameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public class Coroutine : YieldInstruction
    {
        public MonoBehaviour stubOwner; public Stack<IEnumerator> stubStack = new Stack<IEnumerator>(); public IEnumerator stubRoutine;
        public float stubWaitUntil = -1f; public bool stubWaitRealtime; public bool stubDone; public Coroutine stubWaitFor; public bool stubFixed, stubEndOfFrame;
    }
    public class WaitForSeconds : YieldInstruction { public float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime; float until;
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] public List<Coroutine> stubCoroutines = new List<Coroutine>();
        [NonSerialized] public List<(string method, float at, float repeat)> stubInvokes = new List<(string, float, float)>();
        public bool useGUILayout = true;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var c = new Coroutine { stubOwner = this, stubRoutine = routine }; c.stubStack.Push(routine);
            stubCoroutines.Add(c); StubEngine.StepCoroutine(c, true); return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)StubEngine.FindMethod(GetType(), methodName)?.Invoke(this, null));
        public Coroutine StartCoroutine(string methodName, object value) => StartCoroutine((IEnumerator)StubEngine.FindMethod(GetType(), methodName, 1)?.Invoke(this, new[] { value }));
        public void StopCoroutine(Coroutine c) { if (c == null) return; c.stubDone = true; stubCoroutines.Remove(c); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in stubCoroutines.Where(c => c.stubRoutine == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in stubCoroutines.ToList()) StopCoroutine(c); }
        public void Invoke(string methodName, float time) => stubInvokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => stubInvokes.Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => stubInvokes.Clear();
        public void CancelInvoke(string methodName) => stubInvokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking() => stubInvokes.Count > 0;
        public bool IsInvoking(string methodName) => stubInvokes.Any(i => i.method == methodName);
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] public Transform stubParent;
        [NonSerialized] public List<Transform> stubChildren = new List<Transform>();
        public Vector3 stubLocalPosition; public Quaternion stubLocalRotation = Quaternion.identity; public Vector3 stubLocalScale = Vector3.one;
        public bool hasChanged;
        public Vector3 localPosition { get => stubLocalPosition; set { stubLocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => stubLocalRotation; set { stubLocalRotation = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => stubLocalScale; set { stubLocalScale = value; hasChanged = true; } }
        public Vector3 position
        {
            get => stubParent == null ? stubLocalPosition : stubParent.localToWorldMatrix.MultiplyPoint3x4(stubLocalPosition);
            set => localPosition = stubParent == null ? value : stubParent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => stubParent == null ? stubLocalRotation : stubParent.rotation * stubLocalRotation;
            set => localRotation = stubParent == null ? value : Quaternion.Inverse(stubParent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => stubParent == null ? stubLocalScale : Vector3.Scale(stubParent.lossyScale, stubLocalScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(stubLocalPosition, stubLocalRotation, stubLocalScale); return stubParent == null ? m : stubParent.localToWorldMatrix * m; } }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Transform parent { get => stubParent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.stubParent != null) t = t.stubParent; return t; } }
        public int childCount => stubChildren.Count;
        public Transform GetChild(int index) => stubChildren[index];
        public IEnumerator GetEnumerator() => stubChildren.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            stubParent?.stubChildren.Remove(this);
            stubParent = p; p?.stubChildren.Add(this);
            if (worldPositionStays)
            {
                rotation = rot; position = pos;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                stubLocalScale = new Vector3(ps.x != 0 ? scale.x / ps.x : scale.x, ps.y != 0 ? scale.y / ps.y : scale.y, ps.z != 0 ? scale.z / ps.z : scale.z);
            }
            hasChanged = true;
            bool nowActive = gameObject.activeInHierarchy; if (wasActive != nowActive) StubEngine.HierarchyActiveChanged(gameObject, nowActive);
        }
        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { rotation = rot; position = pos; }
        public void SetLocalPositionAndRotation(Vector3 pos, Quaternion rot) { localRotation = rot; localPosition = pos; }
        public void GetPositionAndRotation(out Vector3 pos, out Quaternion rot) { pos = position; rot = rotation; }
        public void GetLocalPositionAndRotation(out Vector3 pos, out Quaternion rot) { pos = localPosition; rot = localRotation; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { var next = t.stubChildren.FirstOrDefault(c => c.name == part); if (next == null) return null; t = next; }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.stubParent) if (t == p) return true; return false; }
        public int GetSiblingIndex() => stubParent == null ? 0 : stubParent.stubChildren.IndexOf(this);
        public void SetSiblingIndex(int i) { if (stubParent == null) return; var l = stubParent.stubChildren; l.Remove(this); l.Insert(Mathf.Clamp(i, 0, l.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in stubChildren.ToList()) c.SetParent(null, true); }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 1E-12f) rotation = Quaternion.LookRotation(d, worldUp); }
        public void Rotate(Vector3 euler, Space space = Space.Self) { var q = Quaternion.Euler(euler); if (space == Space.Self) localRotation = localRotation * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z, Space space = Space.Self) => Rotate(new Vector3(x, y, z), space);
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self) { if (space == Space.Self) localRotation = localRotation * Quaternion.AngleAxis(angle, axis); else rotation = Quaternion.AngleAxis(angle, axis) * rotation; }
        public void RotateAround(Vector3 point, Vector3 axis, float angle) { var q = Quaternion.AngleAxis(angle, axis); position = point + q * (position - point); rotation = q * rotation; }
        public void Translate(Vector3 t, Space space = Space.Self) { position += space == Space.Self ? TransformDirection(t) : t; }
        public void Translate(float x, float y, float z, Space space = Space.Self) => Translate(new Vector3(x, y, z), space);
        public void Translate(Vector3 t, Transform relativeTo) { position += relativeTo != null ? relativeTo.TransformDirection(t) : t; }
    }

    public static class Time
    {
        /// <summary>
        /// These are plain writable fields, advanced only by StubEngine.Step and zeroed by
        /// StubEngine.Reset; realtimeSinceStartup grows by the dt passed to Step instead of
        /// following the wall clock as in Unity, so WaitForSecondsRealtime also runs on simulated
        /// time.
        /// </summary>
        public static float time, deltaTime = 0.02f, fixedTime, unscaledTime, unscaledDeltaTime = 0.02f, realtimeSinceStartup, timeSinceLevelLoad;
        public static float fixedDeltaTime = 0.02f, fixedUnscaledDeltaTime = 0.02f, timeScale = 1f, maximumDeltaTime = 0.3333333f, smoothDeltaTime = 0.02f;
        public static double timeAsDouble => time;
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static int frameCount;
        public static bool inFixedTimeStep;
    }

    public static class Debug
    {
        public static readonly List<(LogType type, string message)> Logged = new List<(LogType, string)>();
        public static bool Echo;
        /// <summary>
        /// Always false here, whereas Unity reports true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        /// <summary>
        /// Messages collect in Debug.Logged and print to the console only when Echo is set; the
        /// context argument of every overload is ignored, and Application.logMessageReceived is
        /// never raised here, unlike Unity, which raises it for each logged message.
        /// </summary>
        static void Add(LogType t, object m) { var s = m?.ToString() ?? "Null"; Logged.Add((t, s)); if (Echo) Console.WriteLine("[" + t + "] " + s); }
        public static void Log(object message) => Add(LogType.Log, message);
        public static void Log(object message, Object context) => Add(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Add(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Add(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Add(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Add(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Add(LogType.Error, message);
        public static void LogError(object message, Object context) => Add(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Add(LogType.Error, string.Format(format, args));
        public static void LogException(Exception e) => Add(LogType.Exception, e);
        public static void LogException(Exception e, Object context) => Add(LogType.Exception, e);
        public static void Assert(bool condition) { if (!condition) Add(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Add(LogType.Assert, message); }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 a, Vector3 dir) { }
        public static void DrawRay(Vector3 a, Vector3 dir, Color c, float d = 0f, bool depthTest = true) { }
    }

    public static class Application
    {
        public static bool isPlaying = true, isBatchMode = true, isFocused = true, runInBackground = true;
        /// <summary>
        /// isEditor and platform are fixed, so the stub always reports a Linux player outside the
        /// editor; version, product name and the data paths are constant strings rather than values
        /// from a build.
        /// </summary>
        public static bool isEditor => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version = "0.0.0", unityVersion = "stub", productName = "Valheim", dataPath = "/tmp/stub/data", persistentDataPath = "/tmp/stub/persistent", streamingAssetsPath = "/tmp/stub/streaming";
        public static int targetFrameRate = -1;
        public static event Action quitting;
        public static event Action<string, string, LogType> logMessageReceived;
        /// <summary>
        /// Quit only raises quitting and returns, whereas Unity also shuts the player down; code
        /// after the call and later Steps keep running normally.
        /// </summary>
        public static void Quit() { quitting?.Invoke(); }
    }

    public static class Resources
    {
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StubEngine.FindAll<T>(true).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type t) => StubEngine.FindAll(t, true).ToArray();
        /// <summary>
        /// Load looks only in the Assets dictionary, which test code or GetBuiltinResource fills,
        /// instead of reading Resources folders as Unity does; an unknown path, or an asset of
        /// another type, gives null.
        /// </summary>
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var o) ? o as T : null;
        public static Object Load(string path) => Assets.TryGetValue(path, out var o) ? o : null;
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (Assets.TryGetValue(path, out var o) && o is T t) return t;
            object r = null;
            if (typeof(T) == typeof(Mesh)) r = Mesh.StubPrimitive(path.StartsWith("Sphere", StringComparison.OrdinalIgnoreCase) ? PrimitiveType.Sphere : path.StartsWith("Cylinder", StringComparison.OrdinalIgnoreCase) ? PrimitiveType.Cylinder : path.StartsWith("Capsule", StringComparison.OrdinalIgnoreCase) ? PrimitiveType.Capsule : path.StartsWith("Quad", StringComparison.OrdinalIgnoreCase) ? PrimitiveType.Quad : path.StartsWith("Plane", StringComparison.OrdinalIgnoreCase) ? PrimitiveType.Plane : PrimitiveType.Cube);
            else if (typeof(T) == typeof(Font)) r = new Font(path);
            else if (typeof(T) == typeof(Shader)) r = Shader.Find(path);
            else r = Activator.CreateInstance(typeof(T), true);
            var res = (T)r; res.name = path; Assets[path] = res; return res;
        }
        /// <summary>
        /// Does nothing and returns void, whereas Unity starts unloading unreferenced assets and
        /// returns an AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }

    public struct LayerMask
    {
        public int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        public static readonly string[] Names = new string[32];
        static LayerMask()
        {
            // Layer names come from this fixed table, not from the project's tag and layer
            // settings as in Unity, so editing it changes every NameToLayer, LayerToName and
            // GetMask result.
            string[] n = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
                "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "smoke", "" };
            Array.Copy(n, Names, 32);
        }
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : "";
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var s in layerNames) { int l = NameToLayer(s); if (l >= 0) m |= 1 << l; } return m; }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public Type m_Type0, m_Type1, m_Type2; public RequireComponent(Type t) { m_Type0 = t; } public RequireComponent(Type t, Type t2) { m_Type0 = t; m_Type1 = t2; } public RequireComponent(Type t, Type t2, Type t3) { m_Type0 = t; m_Type1 = t2; m_Type2 = t3; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menu) { } public AddComponentMenu(string menu, int order) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int min, int max) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { public RuntimeInitializeOnLoadMethodAttribute() { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string name) { } }

    // The frame loop: a driver calls StubEngine.Step(dt) once per frame.
    public static class StubEngine
    {
        public static readonly List<GameObject> GameObjects = new List<GameObject>();
        public static bool InFrame;
        public static float FixedAccumulator;
        public static readonly List<(Object obj, float at)> PendingDestroys = new List<(Object, float)>();
        public static event Action<float> BeforeUpdate, AfterLateUpdate;
        enum Msg { Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy, Count }
        static readonly Dictionary<Type, MethodInfo[]> messageCache = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();

        public static void Register(GameObject go) { GameObjects.Add(go); }
        public static void Reset()
        {
            foreach (var g in GameObjects.ToList()) { g.stubDestroyed = true; foreach (var c in g.stubComponents) c.stubDestroyed = true; }
            GameObjects.Clear(); PendingDestroys.Clear(); FixedAccumulator = 0f;
            Time.time = Time.fixedTime = Time.unscaledTime = Time.realtimeSinceStartup = Time.timeSinceLevelLoad = 0f; Time.frameCount = 0;
            InputSystem.InputStub.ReleaseAll();
        }
        public static MethodInfo FindMethod(Type t, string name, int paramCount = 0)
        {
            for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
            {
                var m = bt.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == paramCount && !x.IsGenericMethodDefinition);
                if (m != null) return m;
            }
            return null;
        }
        static MethodInfo Message(Component c, Msg m)
        {
            var t = c.GetType();
            if (!messageCache.TryGetValue(t, out var arr))
            {
                arr = new MethodInfo[(int)Msg.Count];
                if (typeof(MonoBehaviour).IsAssignableFrom(t)) for (int i = 0; i < arr.Length; i++) arr[i] = FindMethod(t, ((Msg)i).ToString());
                messageCache[t] = arr;
            }
            return arr[(int)m];
        }
        static int Order(Component c)
        {
            var t = c.GetType();
            if (!orderCache.TryGetValue(t, out int o)) { o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0; orderCache[t] = o; }
            return o;
        }
        static void Call(Component c, Msg m)
        {
            var mi = Message(c, m); if (mi == null) return;
            try { mi.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); if (RethrowExceptions) throw e.InnerException ?? e; }
        }
        /// <summary>
        /// When true, an exception thrown from an engine message or a coroutine is logged and then
        /// rethrown out of Step, which abandons the rest of that frame; Unity instead logs it and
        /// goes on with the next script. Setting it to false gives that behaviour for messages and
        /// coroutines only, because Invoke and SendMessage rethrow either way.
        /// </summary>
        public static bool RethrowExceptions = true;
        public static void SendMessage(GameObject go, string method, object value)
        {
            foreach (var c in go.stubComponents.OfType<MonoBehaviour>().ToList())
            {
                var mi = FindMethod(c.GetType(), method, value == null ? 0 : 1) ?? FindMethod(c.GetType(), method, value == null ? 1 : 0);
                if (mi == null) continue;
                try { mi.Invoke(c, mi.GetParameters().Length == 0 ? null : new[] { value }); } catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            }
        }
        static bool Enabled(Component c) => !(c is Behaviour b) || b.stubEnabled;
        public static void ComponentAdded(Component c)
        {
            if (!c.stubGameObject.activeInHierarchy) return;
            Wake(c);
        }
        static void Wake(Component c)
        {
            if (c.stubDestroyed) return;
            if (!c.stubAwoken) { c.stubAwoken = true; Call(c, Msg.Awake); }
            if (!c.stubDestroyed && Enabled(c) && !c.stubEnabledCalled && c.stubGameObject.activeInHierarchy) { c.stubEnabledCalled = true; Call(c, Msg.OnEnable); }
        }
        static void Sleep(Component c)
        {
            if (c.stubEnabledCalled) { c.stubEnabledCalled = false; Call(c, Msg.OnDisable); }
            if (c is MonoBehaviour mb) { foreach (var co in mb.stubCoroutines) co.stubDone = true; mb.stubCoroutines.Clear(); }
        }
        public static void HierarchyActiveChanged(GameObject go, bool active)
        {
            var objs = go.StubSelfAndDescendants(true).Where(g => g.activeInHierarchy == active).ToList();
            foreach (var g in objs) foreach (var c in g.stubComponents.ToList()) { if (active) Wake(c); else Sleep(c); }
        }
        public static void EnabledChanged(Behaviour b)
        {
            if (b.stubGameObject == null || !b.stubGameObject.activeInHierarchy) return;
            if (b.stubEnabled) Wake(b); else Sleep(b);
        }
        public static void QueueDestroy(Object o, float t) { if (!PendingDestroys.Any(p => ReferenceEquals(p.obj, o))) PendingDestroys.Add((o, Time.time + t)); }
        public static void DestroyNow(Object o)
        {
            if (!Object.IsAlive(o)) return;
            if (o is GameObject go)
            {
                foreach (var ch in go.transform.stubChildren.ToList()) DestroyNow(ch.gameObject);
                foreach (var c in go.stubComponents.ToList()) { if (c.stubAwoken) { Sleep(c); Call(c, Msg.OnDestroy); } c.StubOnDestroyed(); }
                go.transform.stubParent?.stubChildren.Remove(go.transform);
                go.StubOnDestroyed(); GameObjects.Remove(go);
            }
            else if (o is Transform tr) DestroyNow(tr.gameObject);
            else if (o is Component c)
            {
                if (c.stubAwoken) { Sleep(c); Call(c, Msg.OnDestroy); }
                c.stubGameObject?.stubComponents.Remove(c); c.StubOnDestroyed();
            }
            else o.StubOnDestroyed();
        }
        static List<Component> Live()
        {
            var l = new List<Component>();
            foreach (var g in GameObjects.ToList()) if (!g.stubDestroyed && g.activeInHierarchy) foreach (var c in g.stubComponents) if (!c.stubDestroyed && Enabled(c) && c.stubAwoken) l.Add(c);
            return l.Select((c, i) => (c, i)).OrderBy(x => Order(x.c)).ThenBy(x => x.i).Select(x => x.c).ToList();
        }
        static bool Running(Component c) => !c.stubDestroyed && c.stubGameObject != null && c.stubGameObject.activeInHierarchy && Enabled(c);
        public static void Step(float dt)
        {
            InFrame = true;
            try
            {
                // smoothDeltaTime is simply set equal to deltaTime on each frame, unlike Unity,
                // which smooths it over recent frames.
                Time.frameCount++; Time.unscaledDeltaTime = dt; Time.deltaTime = Mathf.Min(dt, Time.maximumDeltaTime) * Time.timeScale; Time.smoothDeltaTime = Time.deltaTime;
                Time.time += Time.deltaTime; Time.unscaledTime += dt; Time.realtimeSinceStartup += dt; Time.timeSinceLevelLoad += Time.deltaTime;
                foreach (var c in Live()) if (!c.stubStarted && Running(c)) { c.stubStarted = true; Call(c, Msg.Start); }
                FixedAccumulator += Time.deltaTime; int n = 0; float fdt = Time.fixedDeltaTime;
                while (FixedAccumulator >= fdt - 1E-6f && n < 10)
                {
                    FixedAccumulator -= fdt; n++; Time.fixedTime += fdt; Time.inFixedTimeStep = true; float keep = Time.deltaTime; Time.deltaTime = fdt;
                    foreach (var c in Live()) if (c.stubStarted && Running(c)) Call(c, Msg.FixedUpdate);
                    Physics.StubSimulate(fdt);
                    foreach (var c in Live()) if (c is MonoBehaviour mb) foreach (var co in mb.stubCoroutines.ToList()) if (co.stubFixed) { co.stubFixed = false; StepCoroutine(co, false); }
                    Time.deltaTime = keep; Time.inFixedTimeStep = false;
                }
                if (FixedAccumulator < 0f) FixedAccumulator = 0f;
                InputSystem.InputStub.BeginFrame();
                BeforeUpdate?.Invoke(Time.deltaTime);
                var live = Live();
                foreach (var c in live) if (c.stubStarted && Running(c)) Call(c, Msg.Update);
                foreach (var c in live) if (c is MonoBehaviour mb && Running(c))
                {
                    foreach (var inv in mb.stubInvokes.ToList())
                        if (inv.at <= Time.time && mb.stubInvokes.Remove(inv))
                        {
                            if (inv.repeat > 0f) mb.stubInvokes.Add((inv.method, inv.at + inv.repeat, inv.repeat));
                            var mi = FindMethod(mb.GetType(), inv.method);
                            if (mi != null) { try { mi.Invoke(mb, null); } catch (TargetInvocationException e) { throw e.InnerException ?? e; } }
                        }
                    foreach (var co in mb.stubCoroutines.ToList()) if (!co.stubFixed && !co.stubEndOfFrame) StepCoroutine(co, false);
                }
                foreach (var c in live) if (c.stubStarted && Running(c)) Call(c, Msg.LateUpdate);
                foreach (var c in live) if (c.stubStarted && Running(c)) Call(c, Msg.OnGUI);
                foreach (var cam in Camera.allCamerasList.ToList()) if (cam && cam.isActiveAndEnabled) Camera.StubPreCull(cam);
                foreach (var c in Live()) if (c is MonoBehaviour mb) foreach (var co in mb.stubCoroutines.ToList()) if (co.stubEndOfFrame) { co.stubEndOfFrame = false; StepCoroutine(co, false); }
                AfterLateUpdate?.Invoke(Time.deltaTime);
                foreach (var ps in FindAll<ParticleSystem>(false).ToList()) ps.StubAdvance(Time.deltaTime);
                foreach (var tr in FindAll<TrailRenderer>(false).ToList()) tr.StubAdvance();
                foreach (var p in PendingDestroys.ToList()) if (p.at <= Time.time + 1E-6f) { PendingDestroys.Remove(p); DestroyNow(p.obj); }
            }
            finally { InFrame = false; }
        }
        public static void Run(float seconds, float dt = 0.02f) { int n = Mathf.Max(1, Mathf.RoundToInt(seconds / dt)); for (int i = 0; i < n; i++) Step(dt); }

        public static void StepCoroutine(Coroutine co, bool first)
        {
            if (co.stubDone) return;
            if (!first)
            {
                if (co.stubWaitFor != null && !co.stubWaitFor.stubDone) return;
                co.stubWaitFor = null;
                if (co.stubWaitUntil >= 0f && Time.time < co.stubWaitUntil - 1E-6f) return;
                co.stubWaitUntil = -1f;
            }
            while (co.stubStack.Count > 0)
            {
                var top = co.stubStack.Peek(); bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { co.stubDone = true; co.stubOwner.stubCoroutines.Remove(co); Debug.LogException(e); if (RethrowExceptions) throw; return; }
                if (!more) { co.stubStack.Pop(); if (top is CustomYieldInstruction) return; continue; }
                if (top is CustomYieldInstruction) return;
                var y = top.Current;
                switch (y)
                {
                    case WaitForSeconds w: co.stubWaitUntil = Time.time + w.m_Seconds; return;
                    case WaitForFixedUpdate _: co.stubFixed = true; return;
                    case WaitForEndOfFrame _: co.stubEndOfFrame = true; return;
                    case Coroutine other: co.stubWaitFor = other; return;
                    case IEnumerator nested: co.stubStack.Push(nested); if (nested is CustomYieldInstruction cy) { if (cy.keepWaiting) return; co.stubStack.Pop(); } continue;
                    default: return;
                }
            }
            co.stubDone = true; co.stubOwner.stubCoroutines.Remove(co);
        }

        public static IEnumerable<Object> FindAll(Type t, bool includeInactive)
        {
            foreach (var g in GameObjects.ToList())
            {
                if (g.stubDestroyed || !includeInactive && !g.activeInHierarchy) continue;
                if (t.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.stubComponents.ToList()) if (!c.stubDestroyed && t.IsInstanceOfType(c) && (includeInactive || Enabled(c) || !(c is Behaviour))) yield return c;
            }
            if (includeInactive) foreach (var a in Resources.Assets.Values) if (a && t.IsInstanceOfType(a)) yield return a;
        }
        public static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>();

        public static Object Clone(Object original, Transform parent, bool place, Vector3 pos, Quaternion rot, bool worldStays = false)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return CloneRoot(g, parent, place, pos, rot, worldStays);
            if (original is Component c)
            {
                var root = CloneRoot(c.gameObject, parent, place, pos, rot, worldStays, out var map);
                return map[c];
            }
            var o = original.StubCloneObject(); o.stubId = NextId(); o.name = original.name + "(Clone)"; return o;
        }
        static int idCounter = 1 << 24;
        static int NextId() => ++idCounter;
        static GameObject CloneRoot(GameObject g, Transform parent, bool place, Vector3 pos, Quaternion rot, bool worldStays) => CloneRoot(g, parent, place, pos, rot, worldStays, out _);
        static GameObject CloneRoot(GameObject g, Transform parent, bool place, Vector3 pos, Quaternion rot, bool worldStays, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(g, map);
            foreach (var kv in map) if (kv.Value is Component cc) CopyFields((Component)kv.Key, cc, map);
            copy.name = g.name + "(Clone)";
            if (place) { copy.transform.SetParent(parent, false); copy.transform.SetPositionAndRotation(pos, rot); }
            else if (parent != null)
            {
                if (worldStays) { copy.transform.SetParent(parent, true); }
                else copy.transform.SetParent(parent, false);
            }
            if (copy.activeInHierarchy) foreach (var x in copy.StubSelfAndDescendants(false).ToList()) foreach (var c in x.stubComponents.ToList()) Wake(c);
            return copy;
        }
        static GameObject CloneTree(GameObject g, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(g.name) { layer = g.layer, tag = g.tag, hideFlags = g.hideFlags, isStatic = g.isStatic };
            copy.stubActiveSelf = g.stubActiveSelf; map[g] = copy;
            foreach (var c in g.stubComponents)
            {
                if (c.stubDestroyed) continue;
                Component nc;
                if (c is Transform && !(c is RectTransform)) nc = copy.transform;
                else if (c is Transform) { nc = copy.AddComponent(c.GetType()); }
                else { nc = (Component)Activator.CreateInstance(c.GetType(), true); nc.stubGameObject = copy; copy.stubComponents.Add(nc); }
                map[c] = nc;
                if (c is Transform t) { var nt = (Transform)nc; nt.stubLocalPosition = t.stubLocalPosition; nt.stubLocalRotation = t.stubLocalRotation; nt.stubLocalScale = t.stubLocalScale; }
            }
            foreach (var ch in g.transform.stubChildren)
            {
                var cc = CloneTree(ch.gameObject, map);
                cc.transform.stubParent = copy.transform; copy.transform.stubChildren.Add(cc.transform);
            }
            return copy;
        }
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var bt = t; bt != null && bt != typeof(Component) && bt != typeof(Object); bt = bt.BaseType)
                foreach (var fi in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (fi.IsNotSerialized || fi.IsInitOnly) continue;
                    bool engine = fi.DeclaringType.Assembly == typeof(Object).Assembly;
                    if (engine || fi.IsPublic || fi.IsDefined(typeof(SerializeField), false)) list.Add(fi);
                }
            return fieldCache[t] = list.ToArray();
        }
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Transform) return;
            foreach (var fi in Fields(src.GetType())) fi.SetValue(dst, CopyValue(fi.GetValue(src), map));
            if (src is Behaviour sb) ((Behaviour)dst).stubEnabled = sb.stubEnabled;
            src.StubAfterClone(dst);
        }
        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    {
                        var et = a.GetType().GetElementType(); var na = Array.CreateInstance(et, a.Length);
                        for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i); return na;
                    }
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType()); foreach (var e in l) nl.Add(CopyValue(e, map)); return nl;
                    }
                // Unity copies [Serializable] plain classes by value: the clone gets its own instance.
                case object _ when v.GetType().IsClass && v.GetType().IsSerializable && v.GetType().Assembly != typeof(object).Assembly && !(v is Delegate):
                    {
                        var t = v.GetType(); var n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                        foreach (var fi in Fields(t)) fi.SetValue(n, CopyValue(fi.GetValue(v), map));
                        return n;
                    }
                default: return v;
            }
        }
    }

    public partial class Component { }
}
