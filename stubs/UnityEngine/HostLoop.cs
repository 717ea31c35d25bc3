/* Stand-in for the Unity engine: the player loop. Sends the messages found by name, runs coroutines
   and destroys, clones objects for Instantiate, and holds the host's controls (Step, Reset, SetKey). */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    // host's: the frame loop and world registry; Unity has no public form for it.
    public static class HostLoop
    {
        internal const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4, LateUpdate = 5, OnGUI = 6,
            OnDisable = 7, OnDestroy = 8;
        const double Eps = 1e-5;
        static readonly string[] Names = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, List<KeyValuePair<FieldInfo, bool>>> fields = new Dictionary<Type, List<KeyValuePair<FieldInfo, bool>>>();
        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
        static readonly object Skip = new object();
        internal static readonly HashSet<GameObject> objects = new HashSet<GameObject>();
        static readonly List<Behaviour> live = new List<Behaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Object> pending = new List<Object>();
        static readonly List<KeyValuePair<double, Object>> timed = new List<KeyValuePair<double, Object>>();
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>(), lastKeys = new HashSet<KeyCode>();
        internal static double now, real;

        // host's: runs frames (time, Start, FixedUpdate, coroutines, Update, LateUpdate, OnGUI, destroys).
        public static void Step(int frames = 1)
        {
            for (int f = 0; f < frames; f++)
            {
                // Each Step adds exactly one fixedDeltaTime to the clock, so FixedUpdate runs once
                // per frame here. Unity runs FixedUpdate zero or more times per rendered frame,
                // depending on how much time has passed.
                now += Time.fixedDeltaTime;
                real += Time.fixedDeltaTime;
                Time.frameCount++;
                int count = live.Count;
                for (int i = 0; i < count; i++)
                {
                    Behaviour b = live[i];
                    if (b.live && !b.started && !b.destroyed)
                    {
                        b.started = true;
                        Send(b, Start);
                    }
                }
                Run(FixedUpdate);
                // Coroutines resume here, after FixedUpdate and before Update. In Unity, a
                // coroutine waiting on null or WaitForSeconds resumes after Update and before
                // LateUpdate.
                RunCoroutines();
                Run(Update);
                Run(LateUpdate);
                GUI.Drawn.Clear();
                // OnGUI is sent once per frame here, whereas Unity sends it several times per
                // frame, once for each GUI event such as layout and repaint.
                Run(OnGUI);
                Drain();
                List<KeyValuePair<double, Object>> due = timed.FindAll(t => t.Key <= now + Eps);
                timed.RemoveAll(t => t.Key <= now + Eps);
                due.ForEach(t => DestroyNow(t.Value));
                Drain();
                lastKeys.Clear();
                lastKeys.UnionWith(keys);
                live.RemoveAll(b => !(b.listed = b.live && !b.destroyed));
                routines.RemoveAll(Finished);
            }
        }

        // host's: destroys every GameObject (but those kept with DontDestroyOnLoad, as a scene change does),
        // clears keys, GUI and audio records, sets the time to 0.
        public static void Reset()
        {
            foreach (GameObject go in new List<GameObject>(objects))
            {
                if ((object)go.transform.parentRef == null && !go.kept)
                {
                    DestroyNow(go);
                }
            }
            Drain();
            live.RemoveAll(b => !(b.listed = b.live && !b.destroyed));
            routines.RemoveAll(c => (c.done |= c.owner.destroyed) && Finished(c));
            timed.Clear();
            keys.Clear();
            lastKeys.Clear();
            GUI.Drawn.Clear();
            AudioSource.Played.Clear();
            now = real = 0;
            Time.frameCount = 0;
            Time.fixedDeltaTime = 0.02f;
        }

        // host's: holds or releases a key for Input.GetKey/GetKeyDown/GetKeyUp.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
            {
                keys.Add(key);
            }
            else
            {
                keys.Remove(key);
            }
        }

        static void Run(int message)
        {
            int count = live.Count;
            for (int i = 0; i < count; i++)
            {
                Behaviour b = live[i];
                if (b.live && b.started && !b.destroyed)
                {
                    Send(b, message);
                }
            }
        }

        static MethodInfo[] MessagesOf(Type type)
        {
            if (!messages.TryGetValue(type, out MethodInfo[] found))
            {
                found = new MethodInfo[Names.Length];
                for (int i = 0; i < Names.Length; i++)
                {
                    for (Type t = type; found[i] == null && t != null && t != typeof(Behaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    {
                        found[i] = t.GetMethod(Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                    }
                }
                messages[type] = found;
            }
            return found;
        }

        /// <summary>Sends a message; an exception is logged as Unity does, and an IEnumerator result runs as a coroutine.</summary>
        internal static void Send(Object target, int message)
        {
            MethodInfo method = MessagesOf(target.GetType())[message];
            if (method == null)
            {
                return;
            }
            try
            {
                if (method.Invoke(target, null) is IEnumerator routine && target is MonoBehaviour owner)
                {
                    StartCoroutine(owner, routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Enter(Behaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, Awake);
            }
            if (b.enabledFlag && !b.live && !b.destroyed && b.go.activeInHierarchy)
            {
                b.live = true;
                MethodInfo[] m = MessagesOf(b.GetType());
                if (!b.listed && (m[Start] ?? m[FixedUpdate] ?? m[Update] ?? m[LateUpdate] ?? m[OnGUI]) != null)
                {
                    b.listed = true;
                    live.Add(b);
                }
                Send(b, OnEnable);
            }
        }

        internal static void Leave(Behaviour b)
        {
            if (b.live)
            {
                b.live = false;
                Send(b, OnDisable);
            }
        }

        /// <summary>Sends the activation messages after a GameObject's active-in-hierarchy state may have changed.</summary>
        internal static void Changed(GameObject go, bool was)
        {
            bool active = go.activeInHierarchy;
            if (active && !was)
            {
                Activate(go);
            }
            else if (was && !active)
            {
                Deactivate(go);
            }
        }

        static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is Behaviour b && !b.destroyed && go.activeInHierarchy)
                {
                    Enter(b);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.go.activeFlag && go.activeInHierarchy)
                {
                    Activate(child.go);
                }
            }
        }

        static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is Behaviour b)
                {
                    Leave(b);
                }
                if (c is MonoBehaviour mb)
                {
                    mb.StopAllCoroutines();
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.go.activeFlag)
                {
                    Deactivate(child.go);
                }
            }
        }

        internal static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed)
            {
                return;
            }
            if (t > 0f)
            {
                timed.Add(new KeyValuePair<double, Object>(now + t, obj));
            }
            else
            {
                pending.Add(obj);
            }
        }

        static void Drain()
        {
            while (pending.Count > 0)
            {
                Object[] batch = pending.ToArray();
                pending.Clear();
                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy)
                {
                    Deactivate(go);
                }
                Kill(go);
                go.transform.parentRef?.children.Remove(go.transform);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b)
                {
                    Leave(b);
                    (b as MonoBehaviour)?.StopAllCoroutines();
                    if (b.awoken)
                    {
                        Send(b, OnDestroy);
                    }
                }
                c.destroyed = true;
                c.go?.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        static void Kill(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is Behaviour b && b.awoken && !b.destroyed)
                {
                    (b as MonoBehaviour)?.StopAllCoroutines();
                    Send(b, OnDestroy);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                Kill(child.go);
            }
            go.components.ForEach(c => c.destroyed = true);
            go.destroyed = true;
            objects.Remove(go);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, first = routine };
            c.stack.Push(routine);
            (owner.routines ??= new List<Coroutine>()).Add(c);
            routines.Add(c);
            Advance(c);
            return c;
        }

        static void RunCoroutines()
        {
            int count = routines.Count;
            for (int i = 0; i < count; i++)
            {
                Coroutine c = routines[i];
                if (c.done || c.owner.destroyed || !c.owner.go.activeInHierarchy)
                {
                    c.done = true;
                }
                else if (c.frame != Time.frameCount && (c.waitFor != null ? c.waitFor.done : c.until <= now + Eps))
                {
                    Advance(c);
                }
            }
        }

        static void Advance(Coroutine c)
        {
            c.until = 0;
            c.waitFor = null;
            c.frame = Time.frameCount;
            while (!c.done && c.stack.Count > 0)
            {
                IEnumerator e = c.stack.Peek();
                try
                {
                    if (!e.MoveNext())
                    {
                        c.stack.Pop();
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    break;
                }
                object y = e.Current;
                if (y is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                if (y is Coroutine other && !other.done)
                {
                    c.waitFor = other;
                }
                else if (y is WaitForSeconds wait)
                {
                    c.until = now + wait.seconds;
                }
                // Here, any other yielded value, including null, just waits until a later frame.
                // Unity's other yield instructions, such as WaitForFixedUpdate or
                // WaitForEndOfFrame, resume at their own points in the frame.
                return;
            }
            c.done = true;
        }

        static bool Finished(Coroutine c) => c.done && (c.owner.routines.Remove(c) || true);

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion rotation)
        {
            if (ReferenceEquals(original, null))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.go;
            if ((object)source == null)
            {
                return CloneAsset(original);
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component c && !(c is Transform))
                {
                    CopyFields(c, pair.Value, map);
                }
            }
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform, from = source.transform;
            Vector3 at = position ?? from.position;
            Quaternion turn = position.HasValue ? rotation : from.rotation;
            t.SetParent(parent, false);
            if (position.HasValue || (object)parent == null || worldSpace)
            {
                t.SetPositionAndRotation(at, turn);
            }
            copy.SetActive(source.activeFlag);
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.activeFlag = false;
            map[source] = go;
            map[source.transform] = go.transform;
            Transform from = source.transform;
            go.transform.SetLocalPositionAndRotation(from.localPosition, from.localRotation);
            go.transform.localScale = from.localScale;
            foreach (Component c in source.components)
            {
                if (!(c is Transform))
                {
                    Component made = go.Attach(c.GetType());
                    if (c is Behaviour b)
                    {
                        ((Behaviour)made).enabledFlag = b.enabledFlag;
                    }
                    map[c] = made;
                }
            }
            foreach (Transform child in from.children)
            {
                GameObject made = CloneTree(child.go, map);
                made.transform.SetParent(go.transform, false);
                made.activeFlag = child.go.activeFlag;
            }
            return go;
        }

        static Object CloneAsset(Object original)
        {
            Type type = original.GetType();
            var made = (Object)New(type);
            CopyFields(original, made, new Dictionary<Object, Object> { [original] = made });
            made.name = original.name + "(Clone)";
            if (made is ScriptableObject)
            {
                Send(made, Awake);
                Send(made, OnEnable);
            }
            return made;
        }

        static object New(Type type) =>
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : FormatterServices.GetUninitializedObject(type);

        static bool IsEngine(Type type) => type.Assembly == typeof(Object).Assembly && (type.Namespace ?? "").StartsWith("UnityEngine");

        /// <summary>The fields Instantiate copies: every field of engine types, public and [SerializeField] ones of others.</summary>
        static List<KeyValuePair<FieldInfo, bool>> FieldsOf(Type type)
        {
            if (!fields.TryGetValue(type, out List<KeyValuePair<FieldInfo, bool>> found))
            {
                found = new List<KeyValuePair<FieldInfo, bool>>();
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                    && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    bool full = IsEngine(t);
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (full || (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))))
                        {
                            found.Add(new KeyValuePair<FieldInfo, bool>(f, full));
                        }
                    }
                }
                fields[type] = found;
            }
            return found;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (KeyValuePair<FieldInfo, bool> f in FieldsOf(from.GetType()))
            {
                object value = Copy(f.Key.GetValue(from), map, 0, f.Value);
                if (value != Skip)
                {
                    f.Key.SetValue(to, value);
                }
            }
        }

        static bool Plain(Type type)
        {
            if (!plain.TryGetValue(type, out bool p))
            {
                plain[type] = true;
                p = type.IsPrimitive || type.IsEnum || type.IsPointer;
                if (!p && type.IsValueType)
                {
                    p = Array.TrueForAll(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), f => Plain(f.FieldType));
                }
                plain[type] = p;
            }
            return p;
        }

        static bool Custom(Type type) => IsEngine(type)
            || (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System") && !typeof(Delegate).IsAssignableFrom(type));

        /// <summary>
        /// Any value type passes this test, so a public struct field is copied even when its type
        /// lacks [Serializable]. Unity copies a custom struct only when it is marked
        /// [Serializable].
        /// </summary>
        static bool Serializable(Type type) => type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || Custom(type)
            || (type.IsArray && Serializable(type.GetElementType()))
            || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && Serializable(type.GetGenericArguments()[0]));

        /// <summary>Copies a field value: references into the cloned hierarchy point at the clones; Skip when not copied.</summary>
        static object Copy(object value, Dictionary<Object, Object> map, int depth, bool full)
        {
            if (value == null)
            {
                // A null field stays null in the copy. Unity's serializer has no null for a
                // [Serializable] custom class, so the clone would get a new default instance.
                return null;
            }
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object clone) ? clone : obj;
            }
            Type type = value.GetType();
            if (value is string || Plain(type))
            {
                return value;
            }
            if (depth > 10 || !(full || Serializable(type)))
            {
                return full ? value : Skip;
            }
            if (value is Array array && array.Rank == 1)
            {
                Array made = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object item = Copy(array.GetValue(i), map, depth + 1, full);
                    made.SetValue(item == Skip ? array.GetValue(i) : item, i);
                }
                return made;
            }
            if (type.IsValueType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object item = Copy(f.GetValue(value), map, depth + 1, full);
                    if (item != Skip)
                    {
                        f.SetValue(value, item);
                    }
                }
                return value;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var made = (IList)Activator.CreateInstance(type);
                foreach (object x in list)
                {
                    object item = Copy(x, map, depth + 1, full);
                    made.Add(item == Skip ? x : item);
                }
                return made;
            }
            if (full && value is IDictionary dictionary)
            {
                var made = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry e in dictionary)
                {
                    object item = Copy(e.Value, map, depth + 1, true);
                    made[e.Key] = item == Skip ? e.Value : item;
                }
                return made;
            }
            if (Custom(type))
            {
                object made = New(type);
                foreach (KeyValuePair<FieldInfo, bool> f in FieldsOf(type))
                {
                    object item = Copy(f.Key.GetValue(value), map, depth + 1, f.Value);
                    if (item != Skip)
                    {
                        f.Key.SetValue(made, item);
                    }
                }
                return made;
            }
            return full ? value : Skip;
        }
    }
}
