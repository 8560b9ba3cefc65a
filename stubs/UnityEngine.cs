// Stand-in for Unity's engine (UnityEngine): only what src/ uses, plain and holding state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, DontUnloadUnusedAsset, HideAndDontSave }

    public enum FindObjectsSortMode { None }

    public enum FindObjectsInactive { Include }

    public class Object
    {
        static int _nextId;
        int _id = ++_nextId;
        internal bool _destroyed;
        string _name = "";

        // A component's name is its GameObject's name.
        internal virtual Object NameHolder => this;
        public string name { get => NameHolder._name; set => NameHolder._name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Alive(Object o) => (object)o != null && !o._destroyed;

        // Unity-style null: a destroyed object equals null.
        public static bool operator ==(Object x, Object y)
        {
            bool ax = Alive(x), ay = Alive(y);
            if (!ax || !ay) return ax == ay;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => Alive(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;

        // Deferred to the end of the current frame (EngineLoop.Step), or t seconds later.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Alive(obj)) EngineLoop.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) GameObject.DestroyNow(go);
            else if (obj is Component c) Component.DestroyNow(c);
            else obj._destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go._keptAcrossLoads = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, (position, rotation));

        // Clones a GameObject hierarchy with its components (or a plain object), remapping fields that
        // point into the original hierarchy to their clones; Awake/OnEnable then run on active clones.
        static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3 position, Quaternion rotation)? place)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // A cloned plain object keeps the original's name unchanged here, whereas Unity
                // appends "(Clone)" to the name of any instantiated object.
                var copy = (Object)original.MemberwiseClone();
                copy._id = ++_nextId;
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c) RemapFields(c, map);
            var t = root.transform;
            if (parent != null) t.SetParent(parent, false, activate: false);
            if (place.HasValue)
            {
                t.position = place.Value.position;
                t.rotation = place.Value.rotation;
            }
            else if (parent == null)
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
            }
            GameObject.Register(root);
            GameObject.ActivateTree(root, null);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, withTransform: false);
            go._activeSelf = src._activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            foreach (var c in src._components)
            {
                // MemberwiseClone copies every field of the component, including private fields
                // that are not serialized, and any nested plain class instance ends up shared by
                // the original and the copy. Unity's Instantiate goes through serialization
                // instead: it copies only serialized fields and gives the clone its own copies of
                // nested serializable classes.
                var copy = (Component)c.MemberwiseClone();
                copy._id = ++_nextId;
                copy._destroyed = false;
                copy._gameObject = go;
                copy.ResetClone();
                if (copy is Transform tr) go._transform = tr;
                go._components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform._children)
            {
                var cgo = CloneTree(child.gameObject, map);
                cgo.transform._parent = go.transform;
                go.transform._children.Add(cgo.transform);
            }
            return go;
        }

        /// <summary>
        /// Only Object references are pointed at their clones, and only when held directly in a
        /// field, in an array field or in a List&lt;&gt; field; references nested deeper keep
        /// pointing into the original hierarchy. Unity remaps references wherever they sit in the
        /// serialized data.
        /// </summary>
        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != null && IsUserLevel(type); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(c);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                    }
                    else if (value is Array array && !f.FieldType.IsValueType)
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType &&
                             value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType(), list);
                        for (int i = 0; i < copy.Count; i++)
                            if (copy[i] is Object e && map.TryGetValue(e, out var m)) copy[i] = m;
                        f.SetValue(c, copy);
                    }
                }
            }
        }

        // The engine's own base classes keep their state themselves; only fields below them are remapped.
        static bool IsUserLevel(Type type) =>
            type != typeof(Object) && type != typeof(Component) && type != typeof(Behaviour) &&
            type != typeof(MonoBehaviour) && type != typeof(Transform) && type != typeof(object);

        public static T FindObjectOfType<T>() where T : Object => FindFirst<T>(false);
        public static T FindFirstObjectByType<T>() where T : Object => FindFirst<T>(false);
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        static T FindFirst<T>(bool includeInactive) where T : Object
        {
            var all = FindAll<T>(includeInactive);
            return all.Count > 0 ? all[0] : null;
        }

        // Searches the live scene objects (GameObjects and their components).
        static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (var go in GameObject.Live.ToArray())
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) result.Add(g);
                foreach (var c in go._components)
                    if (c is T t && !c._destroyed) result.Add(t);
            }
            return result;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _isAsset;
        internal bool _keptAcrossLoads;

        public int layer;
        public string tag = "Untagged";

        public GameObject(string name) : this(name, true) { Register(this); }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform)
            {
                _transform = new Transform { _gameObject = this };
                _components.Add(_transform);
            }
        }

        internal static void Register(GameObject go)
        {
            Live.Add(go);
            foreach (var child in go.transform._children) Register(child.gameObject);
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy =>
            !_destroyed && !_isAsset && _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = ActiveStates(this);
            _activeSelf = value;
            ActivateTree(this, before);
        }

        // Snapshot of activeInHierarchy over a subtree (pre-order).
        internal static List<(GameObject go, bool active)> ActiveStates(GameObject root)
        {
            var list = new List<(GameObject, bool)>();
            void Walk(GameObject g)
            {
                list.Add((g, g.activeInHierarchy));
                foreach (var child in g.transform._children.ToArray()) Walk(child.gameObject);
            }
            Walk(root);
            return list;
        }

        // Sends Awake/OnEnable or OnDisable to objects whose activeInHierarchy changed since `before`
        // (null: everything was inactive).
        internal static void ActivateTree(GameObject root, List<(GameObject go, bool active)> before)
        {
            before ??= ActiveStates(root).ConvertAll(s => (s.go, false));
            foreach (var (go, was) in before)
            {
                if (go._destroyed) continue;
                bool now = go.activeInHierarchy;
                if (was == now) continue;
                foreach (var c in go._components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || c._destroyed || !go._components.Contains(c)) continue;
                    if (now)
                    {
                        if (!go.activeInHierarchy) break;
                        mb.AwakeOnce();
                        if (mb.enabled && go.activeInHierarchy && !mb._destroyed) EngineLoop.Send(mb, "OnEnable");
                    }
                    else
                    {
                        if (mb.enabled && mb._awoken) EngineLoop.Send(mb, "OnDisable");
                        mb.StopAllCoroutines();
                    }
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(_transform)) return _transform;
                // A RectTransform (or other Transform kind) replaces the plain Transform in place.
                var old = _transform;
                var t = (Transform)Activator.CreateInstance(componentType, true);
                t._gameObject = this;
                t._localPosition = old._localPosition;
                t._localRotation = old._localRotation;
                t._localScale = old._localScale;
                t._parent = old._parent;
                t._children.AddRange(old._children);
                foreach (var child in t._children) child._parent = t;
                if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = t;
                _components[_components.IndexOf(old)] = t;
                old._destroyed = true;
                _transform = t;
                return t;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.AwakeOnce();
                if (mb.enabled && activeInHierarchy && !mb._destroyed) EngineLoop.Send(mb, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T t && !c._destroyed) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components)
                if (c is T t && !c._destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                foreach (var c in g._components)
                    if (c is T t && !c._destroyed) list.Add(t);
                foreach (var child in g.transform._children) Walk(child.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // Finds an active object by name (or a '/' path from a root object).
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
            foreach (var go in Live)
            {
                if (go._destroyed || !go.activeInHierarchy || go.name != parts[0]) continue;
                if (parts.Length == 1) return go;
                if (go.transform._parent != null) continue;
                var found = go.transform.Find(parts[1]);
                if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
            }
            return null;
        }

        // Removes the object and its children now: OnDisable (if active), then OnDestroy (if awoken).
        internal static void DestroyNow(GameObject root)
        {
            var states = ActiveStates(root);
            foreach (var (go, was) in states)
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb && !mb._destroyed)
                    {
                        if (was && mb.enabled) EngineLoop.Send(mb, "OnDisable");
                        mb.StopAllCoroutines();
                    }
            foreach (var (go, _) in states)
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb && !mb._destroyed && mb._awoken) EngineLoop.Send(mb, "OnDestroy");
            var t = root.transform;
            if (t._parent != null) t._parent._children.Remove(t);
            t._parent = null;
            foreach (var (go, _) in states)
            {
                foreach (var c in go._components) c._destroyed = true;
                go._destroyed = true;
                Live.Remove(go);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        internal override Object NameHolder => (object)_gameObject != null ? _gameObject : (Object)this;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public bool CompareTag(string tag) => _gameObject.tag == tag;

        // Clears per-instance engine state after a MemberwiseClone (Instantiate).
        internal virtual void ResetClone() { }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal static void DestroyNow(Component c)
        {
            if (c is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + c.name + "'.");
                return;
            }
            var go = c._gameObject;
            if (c is MonoBehaviour mb)
            {
                if (go.activeInHierarchy && mb.enabled && mb._awoken) EngineLoop.Send(mb, "OnDisable");
                mb.StopAllCoroutines();
                if (mb._awoken && !mb._destroyed) EngineLoop.Send(mb, "OnDestroy");
            }
            go._components.Remove(c);
            c._destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy && mb._awoken)
                    EngineLoop.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => !_destroyed && _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;

        internal override void ResetClone()
        {
            _awoken = false;
            _started = false;
        }

        internal void AwakeOnce()
        {
            if (_awoken) return;
            _awoken = true;
            EngineLoop.Send(this, "Awake");
        }

        // Runs at once up to the first yield, then once a frame (EngineLoop.Step).
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in EngineLoop.Coroutines)
                if (co.owner == this) co.done = true;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        int _resumeFrame;
        float _resumeTime;
        Coroutine _waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready
        {
            get
            {
                if (done) return false;
                if (_waitFor != null && !_waitFor.done) return false;
                return Time.frameCount >= _resumeFrame && Time.time >= _resumeTime;
            }
        }

        // Runs the routine up to its next wait; a yielded IEnumerator runs nested until done.
        internal void Advance()
        {
            _waitFor = null;
            while (!done)
            {
                if (stack.Count == 0) { done = true; return; }
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    done = true;
                    EngineLoop.Report(owner, "coroutine", e);
                    return;
                }
                if (!moved) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        _resumeTime = Time.time + wait.seconds;
                        _resumeFrame = Time.frameCount + 1;
                        return;
                    case Coroutine other:
                        if (other.done) continue;
                        _waitFor = other;
                        return;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    // null, or anything else yielded (a web request's operation is done at once): the next frame.
                    default:
                        _resumeFrame = Time.frameCount + 1;
                        return;
                }
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// These Time values have public setters so the host loop can drive them; in Unity, time,
        /// deltaTime, unscaledTime, unscaledDeltaTime and frameCount are read-only.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        /// <summary>
        /// timeScale stays 1 and fixedDeltaTime stays 0.02 because neither has a setter, unlike
        /// Unity, where scripts can assign both.
        /// </summary>
        public static float timeScale { get; } = 1f;
        public static float fixedDeltaTime { get; } = 0.02f;
        public static int frameCount { get; set; }
    }

    /// The stand-in's frame loop, driven by the host (example/tests). Not part of Unity.
    public static class EngineLoop
    {
        /// Exceptions thrown by behaviours (life-cycle messages and coroutines) since start.
        public static int Exceptions;

        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> PendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        static float _fixedTime;

        /// One frame: advance Time, Start for behaviours not yet started, FixedUpdate (at
        /// Time.fixedDeltaTime steps), Update, coroutines, LateUpdate, then deferred Destroys.
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;

            var behaviours = new List<MonoBehaviour>();
            foreach (var go in GameObject.Live)
                foreach (var c in go._components)
                    if (c is MonoBehaviour mb) behaviours.Add(mb);

            foreach (var mb in behaviours)
                if (mb.isActiveAndEnabled && !mb._started)
                {
                    mb._started = true;
                    if (Send(mb, "Start") is IEnumerator routine && mb.isActiveAndEnabled) mb.StartCoroutine(routine);
                }

            float frameDelta = Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && _fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                _fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (var mb in behaviours)
                    if (mb._started && mb.isActiveAndEnabled) Send(mb, "FixedUpdate");
            }
            Time.deltaTime = frameDelta;

            foreach (var mb in behaviours)
                if (mb._started && mb.isActiveAndEnabled) Send(mb, "Update");

            foreach (var co in Coroutines.ToArray())
                if (co.Ready && co.owner != null && co.owner.gameObject.activeInHierarchy) co.Advance();
            Coroutines.RemoveAll(co => co.done);

            foreach (var mb in behaviours)
                if (mb._started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");

            for (int guard = 0; guard < 100; guard++)
            {
                var due = PendingDestroys.FindAll(p => p.at <= Time.time);
                if (due.Count == 0) break;
                PendingDestroys.RemoveAll(p => p.at <= Time.time);
                foreach (var (obj, _) in due) Object.DestroyImmediate(obj);
            }
        }

        public static void Steps(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        /// Loads a new, empty scene: destroys every root object but those kept across scene loads
        /// (DontDestroyOnLoad) and those marked HideAndDontSave.
        public static void LoadScene()
        {
            foreach (var go in GameObject.Live.ToArray())
                if (go._transform._parent == null && !go._keptAcrossLoads && go.hideFlags != HideFlags.HideAndDontSave)
                    Object.DestroyImmediate(go);
        }

        /// Takes an object out of the scene as a prefab asset would be: it gets no messages and Find* doesn't
        /// see it, but Instantiate clones it into the scene. Returns the object.
        public static GameObject MakePrefab(GameObject prefab)
        {
            var before = GameObject.ActiveStates(prefab);
            prefab._isAsset = true;
            GameObject.ActivateTree(prefab, before);
            foreach (var (go, _) in before) GameObject.Live.Remove(go);
            return prefab;
        }

        internal static void ScheduleDestroy(Object obj, float at) => PendingDestroys.Add((obj, at));

        // Calls a life-cycle message (any access level, found on the concrete type or a base class).
        internal static object Send(MonoBehaviour target, string message)
        {
            var type = target.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return null;
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(target, message, e.InnerException ?? e); }
            return null;
        }

        // An exception in one behaviour is logged and counted; the others go on.
        internal static void Report(MonoBehaviour target, string where, Exception e)
        {
            Exceptions++;
            Debug.LogError($"{target?.GetType().FullName}.{where}: {e}");
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages are written to the process's standard output and error streams, while Unity
        /// sends them to its own log and Console window.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public override bool Equals(object other) => other is Vector2 v && x.Equals(v.x) && y.Equals(v.y);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static Vector2Int up => new Vector2Int(0, 1);
        public static Vector2Int down => new Vector2Int(0, -1);
        public static Vector2Int left => new Vector2Int(-1, 0);
        public static Vector2Int right => new Vector2Int(1, 0);
        public static Vector2Int operator +(Vector2Int a, Vector2Int b) => new Vector2Int(a.x + b.x, a.y + b.y);
        public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
        public bool Equals(Vector2Int other) => this == other;
        public override bool Equals(object other) => other is Vector2Int v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            var delta = target - current;
            float d = delta.magnitude;
            if (d <= maxDistanceDelta || d == 0f) return target;
            return current + delta / d * maxDistanceDelta;
        }
        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) =>
            vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Unity's order: Z, then X, then Y (degrees).
        public static Quaternion Euler(float x, float y, float z)
        {
            float hx = x * Mathf.Deg2Rad * 0.5f, hy = y * Mathf.Deg2Rad * 0.5f, hz = z * Mathf.Deg2Rad * 0.5f;
            var qx = new Quaternion((float)Math.Sin(hx), 0f, 0f, (float)Math.Cos(hx));
            var qy = new Quaternion(0f, (float)Math.Sin(hy), 0f, (float)Math.Cos(hy));
            var qz = new Quaternion(0f, 0f, (float)Math.Sin(hz), (float)Math.Cos(hz));
            return qy * qx * qz;
        }
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public Vector3 eulerAngles
        {
            get
            {
                float sinX = Mathf.Clamp(2f * (w * x - y * z), -1f, 1f);
                float ex = (float)Math.Asin(sinX);
                float ey = (float)Math.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                float ez = (float)Math.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                return new Vector3(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
            }
        }
        static float Wrap(float degrees) { degrees %= 360f; return degrees < 0f ? degrees + 360f : degrees; }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            // A zero forward vector returns identity silently here; Unity returns identity too but
            // also logs that the look rotation viewing vector is zero.
            if (f == Vector3.zero) return identity;
            var r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right, f);
            r = r.normalized;
            var u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        // Rotation whose matrix columns are r, u, f.
        static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Normalize(q);
        }

        public static Quaternion Normalize(Quaternion q)
        {
            float m = (float)Math.Sqrt(Dot(q, q));
            return m < 1e-6f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n < 1e-12f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 0.999999f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            if (d > 0.9995f)
                return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
            double theta = Math.Acos(d), sin = Math.Sin(theta);
            float wa = (float)(Math.Sin((1 - t) * theta) / sin), wb = (float)(Math.Sin(t * theta) / sin);
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            if (angle == 0f) return to;
            return SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public override bool Equals(object other) => other is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
        public override string ToString() => $"({x:F5}, {y:F5}, {z:F5}, {w:F5})";
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        internal override void ResetClone()
        {
            _parent = null;
            _children = new List<Transform>();
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        // Product of the scales up the parent chain (like Unity, ignoring skew).
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = _parent == null ? position : _parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Div(p.x, _localScale.x), Div(p.y, _localScale.y), Div(p.z, _localScale.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public void SetParent(Transform parent, bool worldPositionStays) => SetParent(parent, worldPositionStays, true);

        internal void SetParent(Transform parent, bool worldPositionStays, bool activate)
        {
            if ((object)parent == _parent) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Can't parent a transform to itself or to one of its children.");
                return;
            }
            var before = activate ? GameObject.ActiveStates(gameObject) : null;
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (activate) GameObject.ActivateTree(gameObject, before);
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        // Child by name, or a '/' path of names (inactive children included).
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in t._children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] values)
        {
            if (values.Length == 0) return 0f;
            float max = values[0];
            foreach (var v in values) if (v > max) max = v;
            return max;
        }
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>
        /// Math.Sign returns 0 when current equals target, but Unity's Mathf.Sign returns 1 there.
        /// The two differ only when maxDelta is negative: with current 2, target 2 and maxDelta -1,
        /// this returns 2 while Unity returns 1.
        /// </summary>
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1754944E-38f * 8f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S == 0f) return new Color(V, V, V);
            float h = (H - (float)Math.Floor(H)) * 6f;
            int i = (int)Math.Floor(h);
            float f = h - i, p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (i % 6)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }

        public static Color operator *(Color x, float f) => new Color(x.r * f, x.g * f, x.b * f, x.a * f);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        /// <summary>
        /// Unity's colorKeys and alphaKeys are properties that hand back copies. Here they are
        /// public fields, and SetKeys stores the caller's arrays as given, so later edits to those
        /// arrays change this gradient.
        /// </summary>
        public GradientColorKey[] colorKeys;
        public GradientAlphaKey[] alphaKeys;

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            SetMinMax(new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z)),
                      new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z)));
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        public void Expand(float amount) => extents += new Vector3(amount, amount, amount) * 0.5f;
        public void Expand(Vector3 amount) => extents += amount * 0.5f;

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(Mathf.Clamp(point.x, lo.x, hi.x), Mathf.Clamp(point.y, lo.y, hi.y), Mathf.Clamp(point.z, lo.z, hi.z));
        }

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct LayerMask
    {
        // Layer names by index: Unity's built-in ones; other names get the next free layer on first use.
        public static readonly string[] LayerNames = new string[32];
        static LayerMask()
        {
            LayerNames[0] = "Default";
            LayerNames[1] = "TransparentFX";
            LayerNames[2] = "Ignore Raycast";
            LayerNames[4] = "Water";
            LayerNames[5] = "UI";
        }

        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int index = Array.IndexOf(LayerNames, layerName);
            if (index >= 0) return index;
            // An unknown name is registered in the first free slot from 8 upward and that index is
            // returned. Unity returns -1 for a layer name that is not defined in the project, and
            // GetMask skips such names, whereas here they take a slot and set its bit.
            for (int i = 8; i < 32; i++)
                if (LayerNames[i] == null) { LayerNames[i] = layerName; return i; }
            return -1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? LayerNames[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Random
    {
        static readonly System.Random _random = new System.Random();

        public static float value => (float)_random.NextDouble();
        /// <summary>
        /// NextDouble never returns 1, so the result never reaches maxInclusive, unlike Unity's
        /// float Range, which can return the maximum.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = _random.NextDouble() * 2 * Math.PI, radius = Math.Sqrt(_random.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }
    }
}
