// Stand-in for UnityEngine's Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject: components, lifecycle messages, destruction and fake-null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        private static int nextId;
        [NonSerialized] internal int id = NextId();
        [NonSerialized] internal bool destroyed, dying;
        [NonSerialized] internal string objName;
        public HideFlags hideFlags;
        internal static int NextId() => ++nextId;

        public string name
        {
            get => this is Component c ? c.go?.objName : objName;
            set { if (this is Component c) { if (c.go != null) c.go.objName = value; } else objName = value; }
        }
        public int GetInstanceID() => id;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().Name})";
        public override bool Equals(object o) => o is Object x ? this == x : o is null && destroyed;
        public override int GetHashCode() => id;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            // Outside Engine.Frame, a zero-delay Destroy acts at once, like DestroyImmediate. In
            // Unity, Destroy waits until after the current Update loop.
            if (t <= 0f && !Engine.inFrame) DestroyImmediate(obj);
            else Engine.pendingDestroy.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) c.Remove();
            else obj.destroyed = true;
        }
        /// <summary>
        /// This does nothing, as the stub has no scenes. Unity moves the object's root into a scene
        /// that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T t && (c is not Behaviour b || b.enabled)) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneObject(original, parent, false, position, rotation);
    }

    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool liveActive;
        private bool activeSelfValue = true;
        /// <summary>
        /// Any int is accepted here, while Unity only allows layers 0 to 31 and reports an error
        /// otherwise.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when a tag not defined in the
        /// tag manager is set.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; internal set; }

        public GameObject(string name, params Type[] components)
        {
            objName = name;
            transform = new Transform { go = this };
            this.components.Add(transform);
            Engine.objects.Add(this);
            liveActive = true;
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, Type transformType, bool active)
        {
            objName = name;
            activeSelfValue = active;
            transform = (Transform)Activator.CreateInstance(transformType, true);
            transform.go = this;
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (destroyed || activeSelfValue == value) return;
            activeSelfValue = value;
            Refresh();
        }
        internal void Refresh()
        {
            bool now = activeInHierarchy;
            if (now != liveActive)
            {
                liveActive = now;
                foreach (Component c in components.ToArray())
                    if (!c.destroyed && c.go == this && liveActive == now) { if (now) c.Activate(); else c.Deactivate(); }
            }
            foreach (Transform child in transform.children.ToArray()) child.go.Refresh();
        }
        internal void Kill()
        {
            if (destroyed || dying) return;
            dying = true;
            activeSelfValue = false;
            Refresh();
            foreach (Transform child in transform.children.ToArray()) child.go.Kill();
            foreach (Component c in components.ToArray()) { c.Kill(); c.destroyed = true; }
            transform.Detach();
            destroyed = true;
            Engine.objects.Remove(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform t)
            {
                transform.ReplaceWith(t);
                return t;
            }
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.Register(mb);
            if (liveActive) c.Activate();
            return c;
        }
        public T GetComponent<T>()
        {
            foreach (Component c in components) if (!c.destroyed && c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (!c.destroyed && c is T t) list.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.go, list, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.go.activeInHierarchy)
                    foreach (Component c in t.go.components) if (!c.destroyed && c is T x) list.Add(x);
            return list.ToArray();
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        internal virtual void Activate() { }
        internal virtual void Deactivate() { }
        internal virtual void Kill() { }
        internal void Remove()
        {
            // Destroying a Transform silently does nothing here. Unity refuses it as well, but
            // logs an error.
            if (this is Transform || destroyed || dying || go.dying) return;
            dying = true;
            if (go.liveActive) Deactivate();
            Kill();
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        private bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { if (enabledValue != value) { enabledValue = value; EnabledChanged(); } }
        }
        public bool isActiveAndEnabled => enabledValue && go != null && go.liveActive && !destroyed;
        internal virtual void EnabledChanged() { }
    }

    public partial class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        [NonSerialized] internal bool awoken, enableSent, started;

        internal void Send(string message)
        {
            Type type = GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type b = type; b != null && b != typeof(MonoBehaviour) && m == null; b = b.BaseType)
                    m = b.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                // Any message method that returns IEnumerator is run as a coroutine here. Unity
                // refuses this for Update, FixedUpdate and LateUpdate.
                if (m.Invoke(this, null) is IEnumerator routine) StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal override void Activate()
        {
            if (!awoken) { awoken = true; Send("Awake"); }
            if (Enabled()) { enableSent = true; Send("OnEnable"); }
        }
        private bool Enabled() => enabled && !enableSent && !destroyed && go.liveActive;
        internal override void Deactivate()
        {
            if (enableSent) { enableSent = false; Send("OnDisable"); }
            StopAllCoroutines();
        }
        internal override void EnabledChanged()
        {
            if (!awoken || go == null || !go.liveActive) return;
            if (Enabled()) { enableSent = true; Send("OnEnable"); }
            else if (!enabled && enableSent) { enableSent = false; Send("OnDisable"); }
        }
        internal override void Kill()
        {
            if (enableSent) { enableSent = false; Send("OnDisable"); }
            StopAllCoroutines();
            if (awoken) Send("OnDestroy");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A coroutine is started even on an inactive object, which Unity refuses with a logged
            // error.
            var co = new Coroutine(this, routine);
            Engine.coroutines.Add(co);
            co.Step(false);
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in Engine.coroutines) if (co.owner == this && co.root == routine) co.done = true;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in Engine.coroutines) if (co.owner == this) co.done = true;
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.objName = "";
            // Only a parameterless Awake is invoked here. Unity's CreateInstance also sends
            // OnEnable to the new ScriptableObject.
            MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            awake?.Invoke(so, null);
            return so;
        }
    }

    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
}
