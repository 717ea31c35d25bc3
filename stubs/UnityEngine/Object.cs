/* Stand-in for the Unity engine: the object model (Object, GameObject, Component, Behaviour,
   MonoBehaviour, ScriptableObject), coroutine yield types and Debug. The frame loop that sends the
   messages lives in HostLoop.cs. */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of every engine object; a destroyed object compares equal to null and converts to false.</summary>
    public class Object
    {
        static int lastId;
        int id;
        string objectName = "";
        internal bool destroyed;

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => Holder.objectName;
            set => Holder.objectName = value;
        }

        Object Holder => this is Component c && (object)c.go != null ? c.go : this;

        /// <summary>
        /// An ID is given on the first call here, so IDs follow the order of first calls; Unity
        /// numbers an object when it is created.
        /// </summary>
        public int GetInstanceID() => id != 0 ? id : id = ++lastId;

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (ReferenceEquals(x, null))
            {
                return !y;
            }
            return ReferenceEquals(y, null) && !x;
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => GetInstanceID();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static Object Instantiate(Object original) => HostLoop.Clone(original, null, false, null, default);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            HostLoop.Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);

        /// <summary>Destroys at the end of the frame, or <paramref name="t"/> seconds later.</summary>
        public static void Destroy(Object obj, float t = 0f) => HostLoop.Destroy(obj, t);

        /// <summary>Keeps the object's root through HostLoop.Reset.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // A child object keeps its whole root hierarchy here, without the warning Unity logs
            // for objects that are not roots.
            Transform t = (target as GameObject)?.transform ?? (target as Component)?.transform;
            if ((object)t != null)
            {
                t.root.go.kept = true;
            }
        }

        /// <summary>The live GameObjects active in the hierarchy, and their components, of that type.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in HostLoop.objects)
            {
                if (go.activeInHierarchy)
                {
                    if (go is T match)
                    {
                        found.Add(match);
                    }
                    foreach (Component c in go.components)
                    {
                        if (c is T component)
                        {
                            found.Add(component);
                        }
                    }
                }
            }
            return found.ToArray();
        }
    }

    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32
    }

    /// <summary>Marks a private field that Instantiate copies.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>Adds the named components first when the component is added with AddComponent.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] types;

        public RequireComponent(Type requiredComponent) => types = new[] { requiredComponent };
    }

    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject creating;
        internal readonly List<Component> components = new List<Component>();
        internal bool activeFlag = true, kept;

        public GameObject(string name)
        {
            this.name = name;
            HostLoop.objects.Add(this);
            transform = (Transform)Attach(typeof(Transform));
        }

        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when a tag that is not defined
        /// in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => activeFlag && ((object)transform.parentRef == null || transform.parentRef.go.activeInHierarchy);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (activeFlag == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            activeFlag = value;
            HostLoop.Changed(this, was);
        }

        internal Component Attach(Type type)
        {
            GameObject previous = creating;
            creating = this;
            try
            {
                var component = (Component)Activator.CreateInstance(type, true);
                components.Add(component);
                return component;
            }
            finally
            {
                creating = previous;
            }
        }

        /// <summary>A GameObject with a mesh named after the type (no vertices), a MeshRenderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Every type but Sphere gets a BoxCollider here, while Unity gives capsules and
            // cylinders a CapsuleCollider and planes and quads a MeshCollider.
            go.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : typeof(BoxCollider));
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type type in require.types)
                {
                    if (GetComponent(type) == null)
                    {
                        AddComponent(type);
                    }
                }
            }
            Component component = Attach(componentType);
            if (component is Behaviour behaviour && activeInHierarchy)
            {
                HostLoop.Enter(behaviour);
            }
            return component;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            Collect(found, false, false);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                Collect(found, includeInactive, true);
            }
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive, bool children)
        {
            foreach (Component c in components)
            {
                if (c is T match)
                {
                    found.Add(match);
                }
            }
            if (children)
            {
                foreach (Transform child in transform.children)
                {
                    if (includeInactive || child.go.activeFlag)
                    {
                        child.go.Collect(found, includeInactive, true);
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public Component()
        {
            go = GameObject.creating;
        }

        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>A component that can be enabled; its messages are sent by HostLoop.</summary>
    public class Behaviour : Component
    {
        internal bool enabledFlag = true, awoken, live, started, listed;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value)
                {
                    return;
                }
                enabledFlag = value;
                if (!destroyed && (object)go != null && go.activeInHierarchy)
                {
                    if (value)
                    {
                        HostLoop.Enter(this);
                    }
                    else
                    {
                        HostLoop.Leave(this);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => enabledFlag && (object)go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> routines;

        public Coroutine StartCoroutine(IEnumerator routine) => HostLoop.StartCoroutine(this, routine);

        public void StopAllCoroutines()
        {
            routines?.ForEach(c => c.done = true);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var created = (ScriptableObject)Activator.CreateInstance(type, true);
            HostLoop.Send(created, HostLoop.Awake);
            HostLoop.Send(created, HostLoop.OnEnable);
            return created;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>A running coroutine: a stack of nested enumerators and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator first;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal double until;
        internal int frame;
        internal Coroutine waitFor;
        internal bool done;
    }

    public static class Debug
    {
        /// <summary>
        /// A null message is passed on as a null string here, where Unity logs the text Null.
        /// </summary>
        public static void LogError(object message) => Application.Report(message?.ToString(), LogType.Error);
        public static void LogException(Exception exception) => Application.Report(exception.ToString(), LogType.Exception);
    }
}
