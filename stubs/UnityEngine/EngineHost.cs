// Part of the stand-in of the Unity engine: the host's entry points (not Unity API), the frame loop, messages, coroutines, scene-less field filling.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame;
        internal double until;
        internal bool done;

        internal Coroutine(MonoBehaviour owner) => this.owner = owner;
    }

    // waits while keepWaiting is true (WWW derives from it)
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public static class EngineHost
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // exceptions thrown by scripts (messages, coroutines): logged and recorded, the frame goes on
        public static readonly List<Exception> Errors = new List<Exception>();
        public static bool QuitRequested { get; internal set; }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>(), allFields = new Dictionary<Type, FieldInfo[]>(), unsaved = new Dictionary<Type, FieldInfo[]>();
        static readonly List<Component> toWake = new List<Component>();
        static int filling;
        static Action loader;
        static string dataFolder;
        static int frameCount;
        static double time;
        internal static bool reloadRequested, mouseDown, mouseUp, mouseUpNext;
        internal static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>(), keysNext = new HashSet<KeyCode>();
        internal static Vector3 mousePosition;

        // PlayerPrefs and Application.persistentDataPath: env PROGRAM_DATA_DIR, default <home>/.program-data
        internal static string DataFolder
        {
            get
            {
                if (dataFolder == null)
                {
                    string dir = Environment.GetEnvironmentVariable("PROGRAM_DATA_DIR");
                    dataFolder = string.IsNullOrEmpty(dir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".program-data") : dir;
                }
                Directory.CreateDirectory(dataFolder);
                return dataFolder;
            }
        }

        public static void LoadScene(Action _loader)
        {
            loader = _loader;
            _loader();
        }

        static void Frame()
        {
            WWW.WaitForPending(Time.deltaTime);
            frameCount++;
            time += Time.deltaTime;
            keysUp.UnionWith(keysNext);
            keysNext.Clear();
            mouseUp     = mouseUpNext;
            mouseUpNext = false;
            // Frame sends only Start and Update here; Unity's frame also sends LateUpdate to
            // enabled behaviours after Update.
            foreach (var b in behaviours.ToArray())
                if (Live(b) && !b.started)
                {
                    b.started = true;
                    Message(b, "Start");
                }
            foreach (var b in behaviours.ToArray())
                if (b.started && Live(b))
                    Message(b, "Update");
            Resume(false);
            foreach (var o in pendingDestroy.ToArray())
                DestroyNow(o);
            pendingDestroy.Clear();
            Resume(true);
            Sweep();
            keysUp.Clear();
            mouseUp = false;
            if (reloadRequested)
            {
                reloadRequested = false;
                DestroyAll();
                loader?.Invoke();
            }
        }

        public static void RunFrames(int _n)
        {
            for (int i = 0; i < _n; i++)
                Frame();
        }

        public static bool RunUntil(Func<bool> _cond, int _max_frames = 3000)
        {
            for (int i = 0; i < _max_frames && !_cond(); i++)
                Frame();
            return _cond();
        }

        public static void RunSeconds(float _seconds) => RunFrames((int)Math.Ceiling(_seconds / Time.deltaTime - 1e-4));

        // frames paced to real time until Application.Quit()
        public static void Run()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double next = 0;
            while (!QuitRequested)
            {
                Frame();
                next += Time.deltaTime;
                double ahead = next - clock.Elapsed.TotalSeconds;
                if (ahead > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
        }

        public static void Reset()
        {
            DestroyAll();
            pendingDestroy.Clear();
            Errors.Clear();
            keysUp.Clear();
            keysNext.Clear();
            mouseDown = mouseUp = mouseUpNext = reloadRequested = QuitRequested = false;
            mousePosition = Vector3.zero;
            frameCount    = 0;
            time          = 0;
            loader        = null;
            dataFolder    = null;
            PlayerPrefs.ResetCache();
        }

        public static void KeyUp(KeyCode _key) => keysNext.Add(_key);

        public static void Tap(GameObject _go) => EventSystems.TapDispatcher.Tap(_go);

        public static void SetMouse(bool _button, Vector3 _position)
        {
            mouseUpNext  |= mouseDown && !_button;
            mouseDown     = _button;
            mousePosition = _position;
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogError(e);
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        // Awake, OnEnable, Start, Update: private methods too, as Unity finds them
        internal static void Message(Object target, string name)
        {
            if (!(target is MonoBehaviour || target is ScriptableObject))
                return;
            Type type = target.GetType();
            if (!messages.TryGetValue((type, name), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    method = t.GetMethod(name, Declared, null, Type.EmptyTypes, null);
                messages[(type, name)] = method;
            }
            try
            {
                if (method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null) is IEnumerator routine)
                    ((MonoBehaviour)target).StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        // the component's object is active in the scene: Awake once, then OnEnable
        internal static void Wake(Component c)
        {
            bool first = !c.awoken;
            c.awoken = true;
            if (first)
                Message(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy)
                Message(c, "OnEnable");
        }

        static List<GameObject> Tree(GameObject root, List<GameObject> list = null)
        {
            list ??= new List<GameObject>();
            list.Add(root);
            foreach (var t in root.transform.children)
                Tree(t.gameObject, list);
            return list;
        }

        // objects that become active in hierarchy wake up; coroutines of objects that become inactive stop
        internal static void ChangeActivation(GameObject root, Action change)
        {
            // Unlike Unity, an object that becomes inactive here gets no OnDisable message; only
            // its coroutines stop, through Sweep.
            var tree = Tree(root);
            var was  = new HashSet<GameObject>(tree.Where(g => g.activeInHierarchy), ReferenceEqualityComparer.Instance);
            change();
            if (!root.inScene)
                return;
            foreach (var g in tree)
                if (!g.destroyed && g.activeInHierarchy && !was.Contains(g))
                    foreach (var c in g.components.ToArray())
                        Wake(c);
            if (was.Any(g => !g.activeInHierarchy))
                Sweep();
        }

        internal static Object FindObjectOfType(Type type)
        {
            foreach (var g in objects)
                if (!g.destroyed && g.activeInHierarchy)
                {
                    if (type.IsInstanceOfType(g))
                        return g;
                    foreach (var c in g.components)
                        if (type.IsInstanceOfType(c))
                            return c;
                }
            return null;
        }

        static void DestroyNow(Object o)
        {
            // Unlike Unity, the destroyed components get no OnDisable or OnDestroy message.
            if (o.destroyed || o is Transform)
                return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray())
                    DestroyNow(child.gameObject);
                foreach (var c in g.components)
                    c.destroyed = true;
                g.transform.parentT?.children.Remove(g.transform);
            }
            else if (o is Component c)
                c.gameObject.components.Remove(c);
            o.destroyed = true;
        }

        static void DestroyAll()
        {
            foreach (var g in objects)
            {
                g.destroyed = true;
                foreach (var c in g.components)
                    c.destroyed = true;
            }
            Sweep();
        }

        static void Sweep()
        {
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            foreach (var c in coroutines)
                c.done |= Dead(c);
            coroutines.RemoveAll(c => c.done);
        }

        // ---- coroutines ----

        static bool Dead(Coroutine c) => c.owner.destroyed || !c.owner.gameObject.inScene || !c.owner.gameObject.activeInHierarchy;

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner);
            if (Dead(c))
            {
                Report(new InvalidOperationException("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"));
                return null;
            }
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        // runs the routine to its next wait; a yielded IEnumerator (a CustomYieldInstruction too) runs nested
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.stack.Count == 0)
                {
                    c.done = true;
                    return;
                }
                var routine = c.stack.Peek();
                bool more;
                try
                {
                    more = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Report(e);
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    continue;
                }
                if (routine.Current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.wait  = routine.Current;
                c.frame = frameCount;
                if (c.wait is WaitForSeconds w)
                    c.until = time + w.seconds;
                return;
            }
        }

        static bool Ready(Coroutine c) => c.wait switch
        {
            WaitForEndOfFrame => false,
            Coroutine other => other.done,
            WaitForSeconds => c.frame < frameCount && time + 1e-6 >= c.until,
            _ => c.frame < frameCount,
        };

        static void Resume(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                c.done |= Dead(c);
                if (!c.done && (endOfFrame ? c.wait is WaitForEndOfFrame : Ready(c)))
                    Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // ---- Instantiate: a deep copy whose references into the original point at the copies ----

        internal static GameObject Clone(GameObject original)
        {
            var map    = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copies = new List<Component>();
            var root   = Copy(original, null, map, copies);
            root.name  = original.name + "(Clone)";
            foreach (var c in copies)
                Remap(c, map);
            foreach (var g in Tree(root))
                if (g.activeInHierarchy)
                    foreach (var c in g.components.ToArray())
                        Wake(c);
            return root;
        }

        static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> map, List<Component> copies)
        {
            var t = (Transform)src.transform.ShallowCopy();
            t.children = new List<Transform>();
            t.parentT  = parent;
            t.awoken   = false;
            var g      = new GameObject(src.name, t, true) { active = src.active };
            parent?.children.Add(t);
            map[src]           = g;
            map[src.transform] = t;
            foreach (var c in src.components.Skip(1))
            {
                var k = (Component)c.ShallowCopy();
                k.owner  = g;
                k.awoken = false;
                if (IsProject(c.GetType()))
                    ResetUnsaved(k);
                if (k is MonoBehaviour mb)
                {
                    mb.started = false;
                    behaviours.Add(mb);
                }
                g.components.Add(k);
                map[c] = k;
                copies.Add(k);
            }
            foreach (var child in src.transform.children)
                Copy(child.gameObject, t, map, copies);
            return g;
        }

        // as Unity: a copy keeps the serialized fields; the others get the values of a new instance
        static void ResetUnsaved(Component k)
        {
            Type type = k.GetType();
            if (!unsaved.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; IsProject(t); t = t.BaseType)
                    list.AddRange(t.GetFields(Declared).Where(f => !Saved(f) || typeof(Delegate).IsAssignableFrom(f.FieldType) || !(JsonUtility.UnityRules.Storable(f.FieldType) || typeof(Object).IsAssignableFrom(Element(f.FieldType)))));
                unsaved[type] = fields = list.ToArray();
            }
            if (fields.Length == 0)
                return;
            object fresh = Activator.CreateInstance(type, true);
            foreach (var f in fields)
                f.SetValue(k, f.GetValue(fresh));
        }

        static Type Element(Type t) => t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : t;

        static bool Saved(FieldInfo f) => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute));

        static object Mapped(object v, Dictionary<Object, Object> map) => v is Object o && map.TryGetValue(o, out var n) ? n : v;

        // every field of the component's classes; arrays and lists are copied, not shared
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            Type type = c.GetType();
            if (!allFields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                    list.AddRange(t.GetFields(Declared));
                allFields[type] = fields = list.ToArray();
            }
            foreach (var f in fields)
            {
                object v = f.GetValue(c);
                if (v is Array a && a.Rank == 1)
                {
                    var b = (Array)a.Clone();
                    for (int i = 0; i < b.Length; i++)
                        b.SetValue(Mapped(b.GetValue(i), map), i);
                    f.SetValue(c, b);
                }
                else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var b = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l)
                        b.Add(Mapped(e, map));
                    f.SetValue(c, b);
                }
                else if (v is Object)
                    f.SetValue(c, Mapped(v, map));
            }
        }

        // ---- AddComponent: unset serialized fields are filled as loading a scene would ----

        static Transform Parent(Component host, string name) =>
            name != "RootGO" && host.GetType().GetField("RootGO")?.GetValue(host) is GameObject root && root != null ? root.transform : host.transform;

        static bool IsEngine(Type t) => t.Assembly == typeof(Object).Assembly;

        static bool IsProject(Type t)
        {
            string n = t.Assembly.GetName().Name;
            return !IsEngine(t) && t.Assembly != typeof(object).Assembly && !n.StartsWith("System") && !n.StartsWith("Microsoft") && !n.StartsWith("Newtonsoft");
        }

        static bool Creatable(Type t) => !t.IsAbstract && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null;

        // as a scene loads: every component that the fields bring is wired before the first Awake (in the order of adding)
        internal static void Added(Component c)
        {
            toWake.Add(c);
            filling++;
            try
            {
                // Unity's AddComponent calls Awake on the new component before it returns and
                // creates nothing for its fields; here null serialized fields get blanks first,
                // and while one Added call runs inside another, Awake and OnEnable wait until the
                // outermost one ends.
                Fill(c, c, 0);
            }
            finally
            {
                filling--;
            }
            if (filling > 0)
                return;
            var added = toWake.ToArray();
            toWake.Clear();
            foreach (var k in added)
                if (!k.destroyed && k.gameObject.inScene && k.gameObject.activeInHierarchy)
                    Wake(k);
        }

        static void Fill(object target, Component host, int depth)
        {
            Type type = target.GetType();
            if (!serialized.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; IsProject(t); t = t.BaseType)
                    list.AddRange(t.GetFields(Declared).Where(Saved));
                serialized[type] = fields = list.OrderBy(f => f.Name != "RootGO").ToArray();
            }
            foreach (var f in fields)
                if (f.GetValue(target) == null && Blank(f.FieldType, f.Name, host, depth) is object v)
                    f.SetValue(target, v);
        }

        static object Blank(Type t, string name, Component host, int depth)
        {
            if (t == typeof(string))
                return "";
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                var e = t.GetElementType();
                // Unity never fills an array field by itself; here an array of an engine Object
                // type gets 16 elements, each made by BlankObject under the name field_0 to
                // field_15, and any other array is empty.
                var a = Array.CreateInstance(e, IsEngine(e) && typeof(Object).IsAssignableFrom(e) ? 16 : 0);
                for (int i = 0; i < a.Length; i++)
                    a.SetValue(BlankObject(e, name + "_" + i, host), i);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return Activator.CreateInstance(t);
            if (typeof(Object).IsAssignableFrom(t))
                return BlankObject(t, name, host);
            if (t.IsClass && depth < 8 && IsProject(t) && t.IsDefined(typeof(SerializableAttribute), false) && Creatable(t))
            {
                object o = Activator.CreateInstance(t, true);
                Fill(o, host, depth + 1);
                return o;
            }
            return null;
        }

        // an object or engine component: a new child named after the field (a screen's parts under its RootGO, where it has one);
        // a project component: the scene's one, else added here
        static Object BlankObject(Type t, string name, Component host)
        {
            // Unity leaves an unset GameObject or component field null; here an engine type brings
            // a new child object named after the field, and a project component is the scene's
            // first instance, else one added to the host.
            if (t == typeof(GameObject))
                return Parent(host, name).NewChild(name).gameObject;
            if (typeof(Component).IsAssignableFrom(t) && !t.IsAbstract)
                return IsEngine(t) ? Parent(host, name).NewChild(name).gameObject.GetOrAdd(t) : FindObjectOfType(t) ?? host.gameObject.GetOrAdd(t);
            if (!IsEngine(t) || t == typeof(Object) || !Creatable(t) || typeof(Component).IsAssignableFrom(t))
                return null;
            var blank = (Object)Activator.CreateInstance(t, true);
            blank.name = name;
            return blank;
        }
    }
}
