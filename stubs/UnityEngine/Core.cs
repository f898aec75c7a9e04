// Stand-in for the Unity engine (UnityEngine.dll, not on this machine): objects, hierarchy and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        string objName = "";
        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => o is object && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return a.destroyed;
            if (an) return b.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        internal Object CloneRaw() { var c = (Object)MemberwiseClone(); c.id = ++nextId; c.destroyed = false; return c; }
        internal virtual void OnCloned() { }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj is object && !obj.destroyed) EngineLoop.destroys.Add((obj, EngineLoop.time + Math.Max(0f, t))); }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// Here a child object, or a component on one, sends its whole root hierarchy to the kept
        /// scene. Unity accepts only root objects and logs a warning for anything else.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.sceneHandle = SceneManager.dontDestroyHandle;
        }
        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)EngineLoop.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineLoop.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, true, position, rotation);
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => EngineLoop.AllObjects(type, false).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal int sceneHandle = SceneManager.activeHandle;
        /// <summary>
        /// This stub accepts any layer number and any tag string. Unity keeps layers within 0 to 31
        /// and throws when a tag is not defined in the project's tag list.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            EngineLoop.gameObjects.Add(this);
            EngineLoop.Attach(this, components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(bool bare) { }
        public Transform transform => (Transform)components[0];
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (activeSelfFlag == value) return; activeSelfFlag = value; EngineLoop.Refresh(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            if (typeof(Transform).IsAssignableFrom(type)) return type.IsInstanceOfType(transform) ? null : transform.ReplaceWith(type);
            var c = EngineLoop.Attach(this, type);
            EngineLoop.RefreshComponent(c);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => EngineLoop.Descendants(this, includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (var t = transform; t != null; t = t.parentT) if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.components.OfType<T>());
            return r.ToArray();
        }
        /// <summary>
        /// This stub resolves a path only from a root object, so a name with a leading slash finds
        /// nothing. In Unity a path such as "Arm/Hand" matches at any depth, and a leading slash
        /// means the first part must be a root.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in EngineLoop.gameObjects.ToArray())
                if (go.transform.parentT == null && go.activeInHierarchy)
                {
                    if (go.name == name) return go;
                    int i = name.IndexOf('/');
                    if (i > 0 && go.name == name.Substring(0, i)) { var t = go.transform.Find(name.Substring(i + 1)); if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                }
            foreach (var go in EngineLoop.gameObjects.ToArray()) if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
    }

    public class Component : Object
    {
        internal static GameObject pendingOwner;
        internal GameObject owner = pendingOwner;
        internal bool awoken, live;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        internal virtual bool enabledSelf => true;
        internal virtual void SetLive(bool on) { }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        public bool enabled { get => enabledFlag; set { if (enabledFlag == value) return; enabledFlag = value; EngineLoop.RefreshComponent(this); } }
        public bool isActiveAndEnabled => live;
        internal override bool enabledSelf => enabledFlag;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal List<Coroutine> routines = new List<Coroutine>();
        internal override void OnCloned() { started = false; routines = new List<Coroutine>(); }
        internal override void SetLive(bool on) => EngineLoop.Call(this, on ? "OnEnable" : "OnDisable");
        public Coroutine StartCoroutine(IEnumerator routine) => Begin(routine);
        internal Coroutine Begin(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            routines.Add(c);
            EngineLoop.routines.Add(c);
            EngineLoop.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in routines) if (c.stack.Count > 0 && c.stack[0] == routine) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        Vector3 lpos, lscale = Vector3.one;
        Quaternion lrot = Quaternion.identity;
        internal override void OnCloned() { parentT = null; children = new List<Transform>(); }
        public Vector3 localPosition { get => lpos; set => lpos = value; }
        public Quaternion localRotation { get => lrot; set => lrot = value; }
        public Vector3 localScale { get => lscale; set => lscale = value; }
        public Vector3 position { get => parentT == null ? lpos : parentT.TransformPoint(lpos); set => lpos = parentT == null ? value : parentT.InverseTransformPoint(value); }
        public Quaternion rotation { get => parentT == null ? lrot : parentT.rotation * lrot; set => lrot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parentT == null ? lscale : Vector3.Scale(parentT.lossyScale, lscale);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, while Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public Vector3 TransformPoint(Vector3 p) { var l = lpos + lrot * Vector3.Scale(lscale, p); return parentT == null ? l : parentT.TransformPoint(l); }
        public Vector3 InverseTransformPoint(Vector3 p) { var l = parentT == null ? p : parentT.InverseTransformPoint(p); return Div(Quaternion.Inverse(lrot) * (l - lpos), lscale); }
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        public void Rotate(float x, float y, float z) => lrot = lrot * Quaternion.Euler(x, y, z);
        /// <summary>
        /// Parenting a transform to one of its own descendants is not refused here. Unity rejects
        /// it with an error. This stub also sends no OnTransformParentChanged or
        /// OnTransformChildrenChanged messages, which Unity does.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            int scene = root.owner.sceneHandle;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (p == null) owner.sceneHandle = scene;
            if (worldPositionStays) { position = wp; rotation = wr; lscale = p == null ? ws : Div(ws, p.lossyScale); }
            EngineLoop.Refresh(owner);
        }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.owner.name == part); if (t == null) return null; }
            return t;
        }
        internal Transform ReplaceWith(Type type)
        {
            var t = (Transform)EngineLoop.Attach(owner, type);
            t.parentT = parentT; t.children = children; t.lpos = lpos; t.lrot = lrot; t.lscale = lscale;
            if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = t;
            foreach (var c in children) c.parentT = t;
            destroyed = true;
            return t;
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly List<IEnumerator> stack = new List<IEnumerator>();
        internal bool done;
        internal int kind, readyFrame; // kind: 0 next frame, 1 seconds, 2 fixed, 3 end of frame, 4 other coroutine, 5 realtime seconds
        internal double until;
        internal Coroutine waitOn;
        internal Coroutine(MonoBehaviour o, IEnumerator e) { owner = o; stack.Add(e); }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until;
        public WaitForSecondsRealtime(float time) { until = EngineLoop.realtime + time; }
        public override bool keepWaiting => EngineLoop.realtime < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }

    public static class Time
    {
        public static float time => (float)EngineLoop.time;
        public static float deltaTime => EngineLoop.deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)EngineLoop.fixedTime;
        public static float unscaledDeltaTime => EngineLoop.unscaledDeltaTime;
        /// <summary>
        /// Both unscaled clocks move only by the dt given to EngineLoop.Frame. In Unity,
        /// realtimeSinceStartup reads the real clock and changes within a frame.
        /// </summary>
        public static float unscaledTime => (float)EngineLoop.realtime;
        public static float realtimeSinceStartup => (float)EngineLoop.realtime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => EngineLoop.frameCount;
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    /// <summary>
    /// Only one required type is taken. Unity's attribute also has constructors for two or three
    /// types, filling m_Type1 and m_Type2.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    /// <summary>Stand-in only: the host drives the engine through Frame(dt); Reset clears every object and the clocks.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<(Object obj, double at)> destroys = new List<(Object, double)>();
        internal static double time, fixedTime, realtime;
        internal static float deltaTime, unscaledDeltaTime;
        internal static int frameCount;
        static bool sorted;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        /// <summary>Clears all objects, scenes and clocks (between tests).</summary>
        public static void Reset()
        {
            foreach (var go in gameObjects.ToArray()) go.destroyed = true;
            foreach (var mb in behaviours) mb.destroyed = true;
            gameObjects.Clear(); behaviours.Clear(); routines.Clear(); destroys.Clear();
            Physics2D.colliders.Clear(); Physics2D.bodies.Clear(); Physics2D.contacts.Clear();
            time = fixedTime = realtime = 0; deltaTime = unscaledDeltaTime = 0; frameCount = 0;
            Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f;
            SceneManager.ResetScenes();
        }

        /// <summary>Runs one frame of dt seconds: scene load, Start, FixedUpdate and physics steps, Update, coroutines, LateUpdate, end of frame, destroys.</summary>
        public static void Frame(float dt)
        {
            SceneManager.ProcessPending();
            frameCount++;
            unscaledDeltaTime = dt; realtime += dt;
            float scaled = dt * Time.timeScale;
            double frameTime = time + scaled;
            time = frameTime; deltaTime = scaled;
            StartPass();
            float fdt = Time.fixedDeltaTime;
            // Every due fixed step runs, however large dt is, and deltaTime is never capped. Unity
            // limits both with Time.maximumDeltaTime, which this stub does not have.
            while (fdt > 0 && fixedTime + fdt <= frameTime + 1e-6)
            {
                fixedTime += fdt; time = fixedTime; deltaTime = fdt;
                Phase("FixedUpdate");
                Physics2D.Step(fdt);
                Resume(2);
                StartPass();
            }
            time = frameTime; deltaTime = scaled;
            StartPass();
            Phase("Update");
            Resume(0);
            StartPass();
            Phase("LateUpdate");
            Resume(3);
            foreach (var d in destroys.ToArray()) if (d.at <= time) { destroys.Remove(d); DestroyNow(d.obj); }
            routines.RemoveAll(c => c.done);
        }

        static void Phase(string name)
        {
            if (!sorted) { sorted = true; var s = behaviours.OrderBy(b => Order(b.GetType())).ToList(); behaviours.Clear(); behaviours.AddRange(s); }
            foreach (var mb in behaviours.Where(b => b.live && b.started).ToArray()) if (mb.live) Call(mb, name);
        }
        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int o)) orders[t] = o = (t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order).GetValueOrDefault();
            return o;
        }
        static void StartPass()
        {
            foreach (var mb in behaviours.Where(b => b.live && !b.started).ToArray())
                if (mb.live && !mb.started) { mb.started = true; if (Call(mb, "Start") is IEnumerator e) mb.Begin(e); }
        }

        static MethodInfo Method(Type type, string name, int argc)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc);
            return methods[(type, name)] = m;
        }
        /// <summary>Calls a lifecycle or message method found by name (private ones too), as Unity does; exceptions are logged.</summary>
        internal static object Call(MonoBehaviour mb, string name, object arg = null)
        {
            var m = Method(mb.GetType(), name, arg == null ? 0 : 1);
            if (m == null || mb.destroyed) return null;
            try { return m.Invoke(mb, arg == null ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static Component Attach(GameObject go, Type type)
        {
            Component.pendingOwner = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Component.pendingOwner = null; }
            c.owner = go;
            if (c is Transform t && go.components.Count > 0) { go.components[0] = t; }
            else go.components.Add(c);
            if (c is MonoBehaviour mb) { behaviours.Add(mb); sorted = false; }
            return c;
        }

        internal static IEnumerable<GameObject> Descendants(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            yield return go;
            foreach (var t in go.transform.children.ToArray()) foreach (var g in Descendants(t.owner, includeInactive)) yield return g;
        }

        internal static IEnumerable<Object> AllObjects(Type type, bool includeInactive)
        {
            foreach (var go in gameObjects.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components.ToArray()) if (type.IsInstanceOfType(c)) yield return c;
            }
        }

        /// <summary>Awake, OnEnable and OnDisable for go and its children after a change of active state or parent.</summary>
        internal static void Refresh(GameObject go)
        {
            foreach (var c in go.components.ToArray()) RefreshComponent(c);
            foreach (var t in go.transform.children.ToArray()) Refresh(t.owner);
        }
        internal static void RefreshComponent(Component c)
        {
            if (c.destroyed) return;
            var go = c.owner;
            bool active = go.activeInHierarchy;
            if (active && !c.awoken) { c.awoken = true; if (c is MonoBehaviour m) Call(m, "Awake"); }
            bool want = go.activeInHierarchy && c.enabledSelf && !c.destroyed;
            if (want != c.live) { c.live = want; c.SetLive(want); }
            if (!go.activeInHierarchy && c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        /// <summary>
        /// A Transform passed here is marked destroyed while its GameObject stays and keeps it in
        /// its component list. Unity refuses to destroy a Transform and logs an error.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var t in go.transform.children.ToArray()) DestroyNow(t.owner);
                foreach (var c in go.components.ToArray()) if (c.live) { c.live = false; c.SetLive(false); }
                foreach (var c in go.components.ToArray()) DestroyComponent(c);
                go.transform.parentT?.children.Remove(go.transform);
                go.destroyed = true;
                gameObjects.Remove(go);
            }
            else if (obj is Component c) { if (c.live) { c.live = false; c.SetLive(false); } DestroyComponent(c); if (!(c is Transform)) c.owner.components.Remove(c); }
            else obj.destroyed = true;
        }
        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.awoken) Call(mb, "OnDestroy"); behaviours.Remove(mb); }
            c.destroyed = true;
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // A copy of any object that is not a GameObject or Component is a shallow memberwise
            // one, so collections stay shared with the original. Unity copies the serialized data
            // into the new object.
            if (src == null) { var o = original.CloneRaw(); o.name = original.name + "(Clone)"; o.OnCloned(); return o; }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(src, map);
            root.name = src.name + "(Clone)";
            Transform rt = root.transform, st = src.transform;
            if (parent != null) { rt.parentT = parent; parent.children.Add(rt); }
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null || worldStays) { rt.position = st.position; rt.rotation = st.rotation; }
            // Only fields typed as a single Object are redirected to their copies in the new
            // hierarchy. Unity also remaps such references inside serialized arrays and lists.
            foreach (var c in map.Values.OfType<Component>())
                foreach (var f in Fields(c.GetType()))
                    if (f.GetValue(c) is Object v && map.TryGetValue(v, out var nv)) f.SetValue(c, nv);
            Refresh(root);
            return original is Component oc ? map[oc] : root;
        }
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(true) { name = src.name, layer = src.layer, tag = src.tag, activeSelfFlag = src.activeSelfFlag, hideFlags = src.hideFlags };
            gameObjects.Add(go);
            map[src] = go;
            foreach (var c in src.components.ToArray())
            {
                // Every instance field is copied, private and [NonSerialized] ones included, and
                // reference-type values such as lists stay shared with the source component.
                // Unity's Instantiate copies only serialized fields.
                var n = (Component)c.CloneRaw();
                n.owner = go; n.awoken = n.live = false;
                if (n is MonoBehaviour mb) { behaviours.Add(mb); sorted = false; }
                n.OnCloned();
                go.components.Add(n);
                map[c] = n;
            }
            foreach (var ct in src.transform.children.ToArray())
            {
                var child = CloneTree(ct.owner, map);
                child.transform.parentT = go.transform; go.transform.children.Add(child.transform);
            }
            return go;
        }
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && !f.IsInitOnly) yield return f;
        }

        /// <summary>Runs a coroutine until it yields; records what it waits for.</summary>
        internal static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.owner.destroyed) { c.done = true; return; }
                var top = c.stack[c.stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more)
                {
                    c.stack.RemoveAt(c.stack.Count - 1);
                    if (c.stack.Count > 0) continue;
                    c.done = true;
                    foreach (var w in routines.ToArray()) if (!w.done && w.kind == 4 && w.waitOn == c) Step(w);
                    return;
                }
                object y = top.Current;
                c.readyFrame = frameCount + 1;
                switch (y)
                {
                    case IEnumerator e: c.stack.Add(e); continue;
                    case WaitForSeconds w: c.kind = 1; c.until = time + w.seconds; return;
                    case WaitForFixedUpdate _: c.kind = 2; return;
                    case WaitForEndOfFrame _: c.kind = 3; return;
                    case Coroutine o: c.kind = 4; c.waitOn = o; return;
                    default: c.kind = 0; return;
                }
            }
        }
        static void Resume(int phase)
        {
            foreach (var c in routines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                bool go = phase == 2 ? c.kind == 2
                    : phase == 3 ? c.kind == 3
                    : c.kind == 0 ? frameCount >= c.readyFrame
                    : c.kind == 1 ? time >= c.until && frameCount >= c.readyFrame
                    : c.kind == 4 && (c.waitOn == null || c.waitOn.done);
                if (go) Step(c);
            }
        }
    }

    /// <summary>
    /// These messages go only to the console streams, so nothing else receives them. Unity also
    /// writes them to its log and raises its log-message events.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
