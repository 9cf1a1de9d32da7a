// Stand-in for Unity's scene graph, component messages, coroutines, Time and Camera (plain: no engine here; Engine runs the frames).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        static int nextId;
        internal int instanceId = ++nextId;
        internal bool destroyed;
        string objName = "";

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return objName; }
        internal virtual void SetName(string value) { objName = value ?? ""; }

        public int GetInstanceID() { return instanceId; }

        public override int GetHashCode() { return instanceId; }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Same(this, (Object)other);
        }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static bool Alive(Object o) { return (object)o != null && !o.destroyed; }

        static bool Same(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return a.destroyed;
            if (aNull) return b.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) { return Same(a, b); }
        public static bool operator !=(Object a, Object b) { return !Same(a, b); }
        public static implicit operator bool(Object exists) { return Alive(exists); }

        // Mesh and Material override this for deep copies.
        internal virtual Object MakeCopy() { return (Object)MemberwiseClone(); }

        public static T Instantiate<T>(T original) where T : Object
        {
            if ((object)original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            // Unlike Unity, which clones a GameObject with its whole hierarchy, or a Component
            // together with its GameObject, this stub throws NotSupportedException for both. Only
            // assets are copied, through MakeCopy.
            if (original is GameObject || original is Component)
                throw new NotSupportedException("The Unity stand-in instantiates assets only (Mesh, Material), not GameObjects or Components.");
            var copy = original.MakeCopy();
            copy.instanceId = ++nextId;
            copy.destroyed = false;
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        static readonly List<Object> pendingDestroy = new List<Object>();

        // The object is gone at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || pendingDestroy.Contains(obj)) return;
            pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            pendingDestroy.Remove(obj);
            obj.DestroyNow();
        }

        internal static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                var o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (Alive(o)) o.DestroyNow();
            }
        }

        internal virtual void DestroyNow() { destroyed = true; }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in FindAll(typeof(T))) return (T)o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in FindAll(typeof(T))) found.Add((T)o);
            return found.ToArray();
        }

        // Components and GameObjects of active objects, enabled or not.
        static IEnumerable<Object> FindAll(Type type)
        {
            foreach (var g in GameObject.All.ToArray())
            {
                if (!Alive(g) || !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.components.ToArray())
                    if (Alive(c) && type.IsInstanceOfType(c)) yield return c;
            }
        }
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        readonly Transform ownTransform;
        bool active = true;

        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, and CompareTag is a plain string comparison. Unity instead
        /// throws when a tag is set that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            ownTransform = new Transform();
            ownTransform.owner = this;
            this.components.Add(ownTransform);
            All.Add(this);
            if (components != null) foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get { return ownTransform; } }
        public GameObject gameObject { get { return this; } }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get
            {
                for (var t = ownTransform; (object)t != null; t = t.parentT)
                    if (!t.owner.active) return false;
                return true;
            }
        }

        public bool CompareTag(string tag) { return this.tag == tag; }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Messages.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent: '" + type + "' is not a component type that can be added.");
            if (type == typeof(Transform)) return ownTransform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            Messages.Refresh(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (Alive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components)
                if (Alive(c) && c is T t) list.Add(t);
            return list.ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (var c in components)
                if (Alive(c) && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(ownTransform, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.owner.active) return;
            foreach (var c in t.owner.components)
                if (Alive(c) && c is T found) list.Add(found);
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, list);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            var all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (var t = ownTransform; (object)t != null; t = t.parentT)
            {
                if (!includeInactive && !t.owner.activeInHierarchy) continue;
                foreach (var c in t.owner.components)
                    if (Alive(c) && c is T found) list.Add(found);
            }
            return list.ToArray();
        }

        // An active object by name, or by a path "a/b" ("/a/b" from a root).
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            bool fromRoot = name.StartsWith("/");
            var parts = name.Trim('/').Split('/');
            foreach (var g in All.ToArray())
            {
                if (!Alive(g) || !g.activeInHierarchy) continue;
                var t = g.ownTransform;
                int i = parts.Length - 1;
                while (i >= 0 && (object)t != null && t.owner.name == parts[i]) { t = t.parentT; i--; }
                if (i < 0 && (!fromRoot || (object)t == null)) return g;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            ownTransform.SetParentRaw(null);
            DestroyTree(ownTransform);
        }

        static void DestroyTree(Transform t)
        {
            var g = t.owner;
            foreach (var c in g.components.ToArray()) c.Drop();
            g.destroyed = true;
            All.Remove(g);
            foreach (var child in t.children.ToArray()) DestroyTree(child);
        }
    }

    public partial class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return (object)owner != null ? owner.transform : null; } }

        // Stand-in only: a box in its own frame, as a box in the world.
        internal Bounds WorldBox(Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var p = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                b.Encapsulate(transform.TransformPoint(p));
            }
            return b;
        }

        internal override string GetName() { return (object)owner != null ? owner.name : base.GetName(); }
        internal override void SetName(string value) { if ((object)owner != null) owner.name = value; else base.SetName(value); }

        public string tag
        {
            get { return owner.tag; }
            set { owner.tag = value; }
        }

        public bool CompareTag(string tag) { return owner.CompareTag(tag); }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return owner.GetComponentInParent<T>(includeInactive); }
        public T[] GetComponentsInParent<T>() { return owner.GetComponentsInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return owner.GetComponentsInParent<T>(includeInactive); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform)
            {
                Console.Error.WriteLine("[Unity] Destroying the transform component is not permitted: " + name);
                return;
            }
            Drop();
        }

        // Leaves its GameObject: OnDisable and OnDestroy as Unity sends them.
        internal void Drop()
        {
            if (destroyed) return;
            destroyed = true;
            if (this is Behaviour b) Messages.Leave(b);
            if ((object)owner != null) owner.components.Remove(this);
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos = Vector3.zero;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }

        public Transform parent
        {
            get { return parentT; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p == (object)parentT) return;
            if ((object)p != null && p.IsChildOf(this))
            {
                Console.Error.WriteLine("[Unity] Cannot make '" + name + "' a child of its own child '" + p.name + "'.");
                return;
            }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = (object)p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            Messages.RefreshTree(owner);
        }

        internal void SetParentRaw(Transform p)
        {
            if ((object)parentT != null) parentT.children.Remove(this);
            parentT = p;
            if ((object)p != null) p.children.Add(this);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while ((object)t.parentT != null) t = t.parentT;
                return t;
            }
        }

        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index) { return children[index]; }

        // A direct child by name, or a path "a/b" of children; inactive ones too.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children)
                    if (c.name == part) { next = c; break; }
                if ((object)next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; (object)t != null; t = t.parentT)
                if ((object)t == (object)p) return true;
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++) yield return children[i];
        }

        public Vector3 position
        {
            get { return (object)parentT != null ? parentT.TransformPoint(localPos) : localPos; }
            set { localPos = (object)parentT != null ? parentT.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return (object)parentT != null ? parentT.rotation * localRot : localRot; }
            set { localRot = (object)parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value; }
        }

        // Its world scale along its own axes, as Unity approximates it.
        public Vector3 lossyScale
        {
            get
            {
                if ((object)parentT == null) return localScl;
                var r = rotation;
                return new Vector3(Vector3.Dot(r * Vector3.right, TransformVector(Vector3.right)), Vector3.Dot(r * Vector3.up, TransformVector(Vector3.up)), Vector3.Dot(r * Vector3.forward, TransformVector(Vector3.forward)));
            }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 localEulerAngles
        {
            get { return localRot.eulerAngles; }
            set { localRot = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localRot * Vector3.Scale(localScl, p) + localPos;
            return (object)parentT != null ? parentT.TransformPoint(v) : v;
        }

        public Vector3 TransformVector(Vector3 v)
        {
            var w = localRot * Vector3.Scale(localScl, v);
            return (object)parentT != null ? parentT.TransformVector(w) : w;
        }

        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = (object)parentT != null ? parentT.InverseTransformPoint(p) : p;
            return Unscale(Quaternion.Inverse(localRot) * (v - localPos));
        }

        // Divides by the scale: at a zero scale the answer is not a number.
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var w = (object)parentT != null ? parentT.InverseTransformVector(v) : v;
            return Unscale(Quaternion.Inverse(localRot) * w);
        }

        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

        Vector3 Unscale(Vector3 v) { return new Vector3(v.x / localScl.x, v.y / localScl.y, v.z / localScl.z); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var o = TransformPoint(Vector3.zero);
                return Columns(TransformVector(Vector3.right), TransformVector(Vector3.up), TransformVector(Vector3.forward), o);
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var o = InverseTransformPoint(Vector3.zero);
                return Columns(InverseTransformVector(Vector3.right), InverseTransformVector(Vector3.up), InverseTransformVector(Vector3.forward), o);
            }
        }

        static Matrix4x4 Columns(Vector3 x, Vector3 y, Vector3 z, Vector3 t)
        {
            return new Matrix4x4(new Vector4(x.x, x.y, x.z, 0f), new Vector4(y.x, y.y, y.z, 0f), new Vector4(z.x, z.y, z.z, 0f), new Vector4(t.x, t.y, t.z, 1f));
        }
    }

    public partial class Behaviour : Component
    {
        bool on = true;
        internal bool awoken, enableSent, started;

        public bool enabled
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                Messages.Refresh(this);
            }
        }

        public bool isActiveAndEnabled { get { return on && (object)owner != null && owner.activeInHierarchy; } }

        internal bool Live { get { return !destroyed && isActiveAndEnabled; } }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("StartCoroutine: the routine is null.");
            if (destroyed || !owner.activeInHierarchy)
            {
                Console.Error.WriteLine("[Unity] Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            Coroutine.Running.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in Coroutine.Running.ToArray())
                if (ReferenceEquals(co.owner, this) && co.root == routine) co.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (var co in Coroutine.Running.ToArray())
                if (ReferenceEquals(co.owner, this)) co.Stop();
        }
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        int resumeFrame;
        double resumeTime;
        Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            Running.Remove(this);
        }

        internal bool Due
        {
            get
            {
                if (done) return false;
                if (waitFor != null && !waitFor.done) return false;
                return Time.frameCount >= resumeFrame && Time.exactTime >= resumeTime - 1e-6;
            }
        }

        // Runs until the next yield that waits, or the end.
        internal void Step()
        {
            waitFor = null;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[Unity] Exception in a coroutine of " + owner + ": " + e);
                    Stop();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                resumeFrame = Time.frameCount + 1;
                resumeTime = 0;
                if (y is WaitForSeconds w) resumeTime = Time.exactTime + w.seconds;
                else if (y is Coroutine c) waitFor = c;
                return;
            }
        }
    }

    public partial class Time
    {
        internal static double exactTime;

        public static float time { get { return (float)exactTime; } }
        public static float unscaledTime { get; internal set; }
        // Stand-in: settable, the length of every frame Engine runs.
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This stub only stores timeScale. Engine.RunFrame advances Time.time, unscaledTime and
        /// the WaitForSeconds clock by deltaTime whatever timeScale holds, so a timeScale of 0 does
        /// not pause them. In Unity, time and deltaTime are scaled by timeScale and stop at 0.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;

        // The first enabled Camera tagged "MainCamera" on an active object.
        public static Camera main
        {
            get
            {
                foreach (var cam in FindObjectsOfType<Camera>())
                    if (cam.enabled && cam.tag == "MainCamera") return cam;
                return null;
            }
        }
    }

    // Stand-in only: runs the frames that Unity's player loop would.
    public static partial class Engine
    {
        public static void RunFrame()
        {
            Input.BeginFrame();
            Object.FlushDestroyed();
            Time.exactTime += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            Time.frameCount++;

            var live = Behaviours();
            foreach (var b in live)
                if (b.Live && !b.started) { b.started = true; Messages.Send(b, "Start"); }
            // FixedUpdate goes out exactly once per RunFrame here, whatever fixedDeltaTime holds.
            // Unity calls it as many times in a frame, possibly none, as whole fixedDeltaTime
            // steps fit into the elapsed time.
            foreach (var b in live) if (b.Live) Messages.Send(b, "FixedUpdate");
            foreach (var b in live) if (b.Live) Messages.Send(b, "Update");
            foreach (var co in Coroutine.Running.ToArray())
                if (co.Due) co.Step();
            foreach (var ps in Object.FindObjectsOfType<ParticleSystem>()) ps.Age(Time.deltaTime);
            foreach (var b in live) if (b.Live) Messages.Send(b, "LateUpdate");
            // The stub invokes this once per frame with Camera.main, which is null when there is
            // no such camera. Unity invokes onPreCull for each camera as it renders, passing that
            // camera.
            Camera.onPreCull?.Invoke(Camera.main);
            Object.FlushDestroyed();
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) RunFrame();
        }

        // Runs frames until that much game time has passed.
        public static void RunFor(float seconds)
        {
            double end = Time.exactTime + seconds - 1e-6;
            do RunFrame(); while (Time.exactTime < end);
        }

        static List<Behaviour> Behaviours()
        {
            var list = new List<Behaviour>();
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>()) if (b.enabled) list.Add(b);
            return list;
        }
    }

    // Unity's messages, found by reflection (any visibility, on the type or a base class) and cached per type.
    internal static class Messages
    {
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        static MethodInfo Find(Type type, string message)
        {
            if (!cache.TryGetValue(type, out var byName)) cache[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(message, out var m)) return m;
            for (var t = type; t != null && t.Assembly != typeof(Object).Assembly && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            byName[message] = m;
            return m;
        }

        internal static void Send(Behaviour b, string message)
        {
            var m = Find(b.GetType(), message);
            if (m == null) return;
            try
            {
                var result = m.Invoke(b, null);
                if (result is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("[Unity] Exception in " + message + " of " + b + ": " + (e.InnerException ?? e));
            }
        }

        // Brings one component's Awake / OnEnable / OnDisable up to date with its state.
        internal static void Refresh(Component c)
        {
            if (!(c is Behaviour b) || b.destroyed) return;
            bool active = b.owner.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            if (b.destroyed) return;
            bool live = b.Live;
            if (live && !b.enableSent)
            {
                b.enableSent = true;
                Send(b, "OnEnable");
            }
            else if (!live && b.enableSent)
            {
                b.enableSent = false;
                Send(b, "OnDisable");
            }
            if (!b.owner.activeInHierarchy && b is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal static void RefreshTree(GameObject g)
        {
            foreach (var c in g.components.ToArray()) Refresh(c);
            foreach (var child in g.transform.children.ToArray()) RefreshTree(child.gameObject);
        }

        internal static void Leave(Behaviour b)
        {
            if (b.enableSent) { b.enableSent = false; Send(b, "OnDisable"); }
            if (b is MonoBehaviour mb) mb.StopAllCoroutines();
            if (b.awoken) Send(b, "OnDestroy");
        }
    }
}
