// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and the frame loop.
// It does the engine's own work on a plain .NET process: a hierarchy of game objects, Awake/Update/OnDestroy
// messages found by name, Destroy at the end of the frame, Instantiate copying a whole hierarchy. Rendering,
// physics simulation and the editor are not rebuilt. Simulation is this stand-in's own call for the host program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        [NonSerialized] private readonly int _instanceId;
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] private string _name = string.Empty;

        public Object()
        {
            _instanceId = ++_nextInstanceId;
            Simulation.Register(this);
        }

        public virtual string name
        {
            get { return _name; }
            set { _name = value ?? string.Empty; }
        }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = ReferenceEquals(left, null) || left._destroyed;
            bool rightNull = ReferenceEquals(right, null) || right._destroyed;
            if (leftNull || rightNull)
            {
                return leftNull && rightNull;
            }

            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            // Equals is plain reference equality here, so a destroyed object's Equals(null) is
            // false, unlike Unity, whose Equals compares the way == does and counts a destroyed
            // object as equal to null.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        /// <summary>Takes effect at the end of the current frame, as in the engine.</summary>
        public static void Destroy(Object target)
        {
            if (!ReferenceEquals(target, null))
            {
                Simulation.ScheduleDestroy(target);
            }
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = Simulation.CloneHierarchy(RootOf(original));
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Simulation.AwakeHierarchy(copy);
            return Pick<T>(original, copy);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = RootOf(original);
            GameObject copy = Simulation.CloneHierarchy(source);
            if (worldPositionStays)
            {
                copy.transform.position = source.transform.position;
                copy.transform.rotation = source.transform.rotation;
            }
            copy.transform.SetParent(parent, worldPositionStays);
            Simulation.AwakeHierarchy(copy);
            return Pick<T>(original, copy);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Simulation.LiveObjects().OfType<T>().Where(o => Simulation.IsLiveInScene(o)).ToArray();
        }

        private static GameObject RootOf(Object original)
        {
            GameObject gameObject = original as GameObject;
            if (gameObject == null && original is Component)
            {
                gameObject = ((Component)original).gameObject;
            }
            if (gameObject == null)
            {
                // Unity can also instantiate other objects, such as materials or scriptable
                // objects, while this stub throws for anything that is not a game object or a
                // component.
                throw new ArgumentException("The stand-in instantiates game objects and components only.");
            }
            return gameObject;
        }

        private static T Pick<T>(T original, GameObject copy) where T : Object
        {
            if (original is GameObject) { return copy as T; }
            return copy.GetComponent(original.GetType()) as T;
        }
    }

    public enum PrimitiveType
    {
        Cube = 3
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> _components = new List<Component>();
        [NonSerialized] internal bool _isAsset;
        [NonSerialized] internal bool _activeSelf = true;
        public int layer;
        /// <summary>
        /// Any string is kept as the tag here, while Unity throws when a tag that is not defined in
        /// the project's tag list is assigned.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Transform transform = new Transform();
            transform._gameObject = this;
            _components.Add(transform);
        }

        public Transform transform
        {
            get { return (Transform)_components[0]; }
        }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = transform.parent;
                return !_destroyed && _activeSelf && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        public Scene scene
        {
            get { return transform.root.gameObject._isAsset ? default(Scene) : Simulation.ActiveScene; }
        }

        public void SetActive(bool value)
        {
            _activeSelf = value;
            if (value)
            {
                Simulation.AwakeHierarchy(this);
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = Mesh.CreateUnitCube();
            primitive.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                throw new ArgumentException("AddComponent needs a concrete Component type: " + componentType);
            }

            Component component = (Component)Activator.CreateInstance(componentType, true);
            component._gameObject = this;
            _components.Add(component);
            component.OnAttached();
            if (activeInHierarchy && scene.IsValid())
            {
                Simulation.SendAwake(component);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            return _components.FirstOrDefault(c => c != null && type.IsInstanceOfType(c));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return transform.GetComponentsInChildren(type, includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return transform.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;

        public GameObject gameObject
        {
            get { return _gameObject; }
        }

        public Transform transform
        {
            get { return _gameObject != null ? _gameObject.transform : null; }
        }

        public override string name
        {
            get { return _gameObject != null ? _gameObject.name : base.name; }
            set { if (_gameObject != null) { _gameObject.name = value; } else { base.name = value; } }
        }

        internal virtual void OnAttached()
        {
        }

        public T GetComponent<T>()
        {
            return _gameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return _gameObject.GetComponent(type);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(transform, type, includeInactive, found);
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        }

        public Component GetComponentInParent(Type type)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (!current.gameObject.activeInHierarchy) { continue; }
                Component found = current.gameObject.GetComponent(type);
                if (found != null) { return found; }
            }
            return null;
        }

        public T GetComponentInParent<T>()
        {
            return (T)(object)GetComponentInParent(typeof(T));
        }

        private static void Collect(Transform node, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) { return; }
            found.AddRange(node.gameObject._components.Where(c => c != null && !c._destroyed && type.IsInstanceOfType(c)));
            for (int i = 0; i < node.childCount; i++)
            {
                Collect(node.GetChild(i), type, includeInactive, found);
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            // Only the flag changes here, whereas in Unity switching it on an active object also
            // sends OnEnable or OnDisable.
            set { _enabled = value; }
        }
    }

    /// <summary>Awake, Update and OnDestroy are found by name, private or not, as the engine does.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken;
    }

    /// <summary>
    /// The stand-in's own frame loop, for the example and the tests: Frame runs Update on every active, enabled
    /// MonoBehaviour in the scene, then the destroys of that frame, then advances game time by FixedStep.
    /// </summary>
    public static class Simulation
    {
        public const float FixedStep = 0.02f;

        private static List<Object> _objects = new List<Object>();
        private static readonly List<Object> _pendingDestroy = new List<Object>();
        private static readonly HashSet<KeyCode> _keysPressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _keysDown = new HashSet<KeyCode>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> _messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static int _frame;

        internal static readonly Scene ActiveScene = new Scene { handle = 1 };

        internal static float GameTime
        {
            get { return _frame * FixedStep; }
        }

        internal static bool KeyDown(KeyCode key)
        {
            return _keysDown.Contains(key);
        }

        /// <summary>The key reads as pressed (Input.GetKeyDown) during the next frame.</summary>
        public static void PressKey(KeyCode key)
        {
            _keysPressed.Add(key);
        }

        public static void Frame()
        {
            _keysDown.Clear();
            _keysDown.UnionWith(_keysPressed);
            _keysPressed.Clear();

            MonoBehaviour[] behaviours = _objects.OfType<MonoBehaviour>().ToArray();
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour._awoken && behaviour.enabled && IsLiveInScene(behaviour))
                {
                    // Update is the only per-frame message, and Start, OnEnable and the other
                    // engine messages that Unity sends are never called by this stub.
                    Send(behaviour, "Update");
                }
            }

            FlushDestroys();
            _frame++;
        }

        /// <summary>Unloads the world: every object is destroyed (OnDestroy runs) and game time starts again at 0.</summary>
        public static void Reset()
        {
            foreach (GameObject root in _objects.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
            {
                ScheduleDestroy(root);
            }
            FlushDestroys();
            foreach (Object remaining in _objects)
            {
                remaining._destroyed = true;
            }
            _objects = new List<Object>();
            _keysPressed.Clear();
            _keysDown.Clear();
            _frame = 0;
            Resources.Clear();
            Random.Reseed();
        }

        internal static void Register(Object created)
        {
            _objects.Add(created);
        }

        internal static IEnumerable<Object> LiveObjects()
        {
            return _objects.Where(o => !o._destroyed);
        }

        internal static bool IsLiveInScene(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target is Component ? ((Component)target).gameObject : null);
            return !target._destroyed && gameObject != null && gameObject.activeInHierarchy && gameObject.scene.IsValid();
        }

        internal static void ScheduleDestroy(Object target)
        {
            if (!target._destroyed && !_pendingDestroy.Contains(target))
            {
                _pendingDestroy.Add(target);
            }
        }

        private static void FlushDestroys()
        {
            while (_pendingDestroy.Count > 0)
            {
                Object target = _pendingDestroy[0];
                _pendingDestroy.RemoveAt(0);
                if (target._destroyed) { continue; }

                GameObject gameObject = target as GameObject;
                if (gameObject != null)
                {
                    DestroyHierarchy(gameObject);
                    gameObject.transform.SetParent(null, false);
                }
                else if (target is Component && !(target is Transform))
                {
                    DestroyComponent((Component)target);
                    ((Component)target).gameObject._components.Remove((Component)target);
                }
                else
                {
                    // A Transform given to Destroy is only marked destroyed here and its game
                    // object stays, whereas Unity refuses to destroy a Transform and logs an
                    // error.
                    target._destroyed = true;
                }
            }
            _objects.RemoveAll(o => o._destroyed);
        }

        private static void DestroyHierarchy(GameObject gameObject)
        {
            for (int i = gameObject.transform.childCount - 1; i >= 0; i--)
            {
                DestroyHierarchy(gameObject.transform.GetChild(i).gameObject);
            }
            foreach (Component component in gameObject._components.ToArray())
            {
                DestroyComponent(component);
            }
            gameObject._destroyed = true;
        }

        private static void DestroyComponent(Component component)
        {
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null && behaviour._awoken)
            {
                Send(behaviour, "OnDestroy");
            }
            component._destroyed = true;
        }

        internal static void SendAwake(Component component)
        {
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null && !behaviour._awoken)
            {
                behaviour._awoken = true;
                Send(behaviour, "Awake");
            }
        }

        internal static void AwakeHierarchy(GameObject root)
        {
            if (!root.activeInHierarchy || !root.scene.IsValid()) { return; }
            foreach (Component component in root.GetComponentsInChildren(typeof(MonoBehaviour), false))
            {
                SendAwake(component);
            }
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), message);
            if (method == null) { return; }
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException error)
            {
                Console.WriteLine("[Exception] " + behaviour.GetType().Name + "." + message + ": " + error.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            Dictionary<string, MethodInfo> byName;
            if (!_messages.TryGetValue(type, out byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                _messages[type] = byName;
            }

            MethodInfo method;
            if (!byName.TryGetValue(message, out method))
            {
                for (Type current = type; current != null && method == null; current = current.BaseType)
                {
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                byName[message] = method;
            }
            return method;
        }

        /// <summary>
        /// Copies a game object with its children and components. Serialized fields (all but [NonSerialized]) are
        /// copied; a reference to an object inside the copied hierarchy points at its copy.
        /// </summary>
        internal static GameObject CloneHierarchy(GameObject source)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = CloneObject(source, copies);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in copies)
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, copies);
                }
            }
            return copy;
        }

        private static GameObject CloneObject(GameObject source, Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy._activeSelf = source.activeSelf;
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            foreach (Component component in source._components.Skip(1))
            {
                Component componentCopy = (Component)Activator.CreateInstance(component.GetType(), true);
                componentCopy._gameObject = copy;
                copy._components.Add(componentCopy);
                copies[component] = componentCopy;
            }
            for (int i = 0; i < source.transform.childCount; i++)
            {
                GameObject child = CloneObject(source.transform.GetChild(i).gameObject, copies);
                child.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> copies)
        {
            for (Type type = source.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every field not marked [NonSerialized] is copied, including private ones
                    // without [SerializeField], and readonly fields are skipped. Unity copies only
                    // the fields it serializes, so in its copies the other private fields start
                    // afresh.
                    if (field.IsNotSerialized || field.IsInitOnly) { continue; }
                    field.SetValue(target, Remap(field.GetValue(source), copies));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> copies)
        {
            Object reference = value as Object;
            Object copy;
            if (!ReferenceEquals(reference, null) && copies.TryGetValue(reference, out copy))
            {
                return copy;
            }

            // Only arrays with an Object element type are remapped, so a List of such references
            // keeps pointing at the originals, whereas Unity's copy remaps references inside lists
            // as well.
            Array array = value as Array;
            if (array != null && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                Array remapped = (Array)array.Clone();
                for (int i = 0; i < remapped.Length; i++)
                {
                    remapped.SetValue(Remap(remapped.GetValue(i), copies), i);
                }
                return remapped;
            }
            return value;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>(StringComparer.Ordinal);

        /// <summary>
        /// The stand-in's own call, for the host program: ships a game object as a prefab asset (outside the scene,
        /// never updated) that Resources.Load finds under the path.
        /// </summary>
        public static void AddPrefab(string path, GameObject prefab)
        {
            prefab._isAsset = true;
            _assets[path] = prefab;
        }

        public static Object Load(string path)
        {
            Object asset;
            return _assets.TryGetValue(path, out asset) && asset != null ? asset : null;
        }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path) as T;
        }

        /// <summary>Everything loaded: inactive objects and assets too.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Simulation.LiveObjects().Where(type.IsInstanceOfType).ToArray();
        }

        internal static void Clear()
        {
            _assets.Clear();
        }
    }

    public static class Time
    {
        public static float unscaledTime
        {
            // Counts frames times FixedStep, not real time since startup as in Unity, so after 50
            // calls to Frame it reads 1.
            get { return Simulation.GameTime; }
        }

        public static float deltaTime
        {
            // Always the fixed 0.02 here, whereas Unity reports the measured duration of the last
            // frame.
            get { return Simulation.FixedStep; }
        }
    }

    public enum KeyCode
    {
        F4 = 285
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            return Simulation.KeyDown(key);
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera in the scene whose object is tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                return Simulation.LiveObjects().OfType<Camera>()
                    .FirstOrDefault(c => c.enabled && Simulation.IsLiveInScene(c) && c.gameObject.tag == "MainCamera");
            }
        }
    }

    public static class Random
    {
        /// <summary>
        /// Seed 0 makes every run, and every run after Reset, give the same points, while Unity
        /// seeds its generator differently at each start.
        /// </summary>
        private static System.Random _random = new System.Random(0);

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 point = new Vector3((float)(_random.NextDouble() * 2 - 1), (float)(_random.NextDouble() * 2 - 1), (float)(_random.NextDouble() * 2 - 1));
                    if (point.sqrMagnitude <= 1f) { return point; }
                }
            }
        }

        internal static void Reseed()
        {
            _random = new System.Random(0);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;

        public bool IsValid()
        {
            return handle != 0;
        }

        public static bool operator ==(Scene left, Scene right)
        {
            return left.handle == right.handle;
        }

        public static bool operator !=(Scene left, Scene right)
        {
            return left.handle != right.handle;
        }

        public override bool Equals(object other)
        {
            return other is Scene && ((Scene)other).handle == handle;
        }

        public override int GetHashCode()
        {
            return handle;
        }
    }
}
