// Stand-in for the Unity engine's core: objects, game objects, components, transforms, the
// player loop that the host drives, input, time and scenes. A plain replacement that does the
// work the plug-in and the game stand-in rely on, nothing more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model and frame loop in memory: every new Object joins a live list
    /// that finding, destroying, scene loading and the frame step all walk, and a destroyed object
    /// leaves it and compares equal to null. The host drives Engine.Step as the frame: it advances
    /// Time, makes the keys pressed since the last step this frame's input, sends Update to each
    /// active and enabled MonoBehaviour, steps the coroutines, then calls
    /// Canvas.ForceUpdateCanvases.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    /// <summary>Base of every engine object. A destroyed object compares equal to null, as in Unity.</summary>
    public class Object
    {
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        static int _nextId;
        readonly int _id = ++_nextId;
        string _name = "";
        internal bool Destroyed;

        public Object() { Live.Add(this); }

        public string name
        {
            get { return this is Component c ? c.gameObject.name : _name; }
            set { if (this is Component c) c.gameObject.name = value; else _name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }

        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.Destroyed; }
        public static bool operator ==(Object a, Object b) { return Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object u ? this == u : o == null && Destroyed; }
        public override int GetHashCode() { return _id; }
        public override string ToString() { return name; }

        /// <summary>Destroys at once; a game object takes its components and children with it.</summary>
        public static void Destroy(Object o)
        {
            // Unlike Unity, which destroys only after the current frame's Update loop, the object
            // compares equal to null as soon as this returns, and no OnDestroy message is sent.
            if (Dead(o)) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) Destroy(child.gameObject);
                go.transform.parent?.Children.Remove(go.transform);
                foreach (Component c in go.Components) { c.Destroyed = true; Live.Remove(c); }
            }
            else if (o is Component comp) comp.gameObject.Components.Remove(comp);
            o.Destroyed = true;
            Live.Remove(o);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.OwnScene = SceneManager.DontDestroy;
        }

        /// <summary>Objects of the type whose game object is active.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            return Live.Where(o => type.IsInstanceOfType(o) && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal Scene OwnScene = SceneManager.GetActiveScene();
        bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy { get { return _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only sets the flag; unlike Unity, no OnEnable or OnDisable message is sent.
        /// </summary>
        public void SetActive(bool value) { _active = value; }
        public Scene scene { get { return transform.root.gameObject.OwnScene; } }

        T Attach<T>(T c) where T : Component { c.gameObject = this; Components.Add(c); return c; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        /// <summary>Adds the component and calls its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            // Awake is sent even when the game object is inactive, unlike Unity, which waits until
            // it becomes active; this stub never sends OnEnable or Start.
            Engine.Send(c, "Awake");
            return c;
        }

        public Component GetComponent(Type type) { return Components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public T[] GetComponents<T>() { return Components.OfType<T>().ToArray(); }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (Component c in Components) if (c is T t && (includeInactive || activeInHierarchy)) found.Add(t);
            foreach (Transform child in transform.Children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && !Destroyed && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now, then one step a frame after the Updates.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.Start(this, routine); }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal int Frame;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        Vector3 _localPosition;
        internal Transform() { }

        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public virtual Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }

        public Transform parent { get { return _parent; } set { SetParent(value); } }
        public Transform root { get { return _parent == null ? this : _parent.root; } }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            Scene was = gameObject.scene;
            _parent?.Children.Remove(this);
            _parent = p;
            if (p != null) p.Children.Add(this);
            else gameObject.OwnScene = was;
            // Only the world position is kept; unlike Unity, rotation and scale keep their local
            // values, so the child's world rotation and scale change with the new parent.
            if (worldPositionStays) position = world;
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation { get { return _parent == null ? localRotation : _parent.rotation * localRotation; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Add(this);
        }
        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.Children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
        public IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }
    }

    /// <summary>Laid out as Unity does: the rect follows the parent's rect, the anchors, the
    /// size delta and the pivot; the local position is the pivot's place in the parent.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        Rect ParentRect { get { return parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f); } }
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        Vector2 AnchorPoint
        {
            get
            {
                Rect pr = ParentRect;
                return pr.position + Vector2.Scale(pr.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorPoint + anchoredPosition; return new Vector3(p.x, p.y, base.localPosition.z); }
            set { anchoredPosition = (Vector2)value - AnchorPoint; base.localPosition = new Vector3(0f, 0f, value.z); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        static readonly System.Random Rnd = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, unlike Unity's value, whose range includes 1.
        /// </summary>
        public static float value { get { return (float)Rnd.NextDouble(); } }
    }

    /// <summary>Keys and typed characters are the host's: what it presses before a frame is down
    /// during that one frame.</summary>
    public static class Input
    {
        static HashSet<KeyCode> _down = new HashSet<KeyCode>(), _pressed = new HashSet<KeyCode>();
        static string _typed = "", _typing = "";
        static bool _taken;

        public static bool GetKeyDown(KeyCode key) { return _down.Contains(key); }

        /// <summary>The characters typed during this frame ('\b' for a backspace), as a text field
        /// consumes them: the first to ask gets them.</summary>
        internal static string TakeTyped()
        {
            string t = _taken ? "" : _typed;
            _taken = true;
            return t;
        }

        /// <summary>Stand-in: the host presses a key, typing the character it gives, if any.</summary>
        public static void Press(KeyCode key, char typed = '\0')
        {
            if (key != KeyCode.None) _pressed.Add(key);
            if (typed != '\0') _typing += typed;
        }
        internal static void NextFrame()
        {
            _down = _pressed; _pressed = new HashSet<KeyCode>();
            _typed = _typing; _typing = ""; _taken = false;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();

        /// <summary>All objects of the type, inactive ones included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Live.Where(type.IsInstanceOfType).ToArray(); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Unlike Unity, which returns its built-in asset, the first call for a path makes a
            // blank object of the type, renamed on each call to the path up to its first dot.
            if (!Builtin.TryGetValue(path, out Object o) || o == null)
                Builtin[path] = o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = path.Split('.')[0];
            return (T)o;
        }
    }

    /// <summary>Stand-in for the engine's player loop, which the host drives one frame at a time.</summary>
    public static class Engine
    {
        static readonly List<Coroutine> Routines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame: time advances, the keys pressed since the last frame are down, each
        /// enabled MonoBehaviour of an active game object gets Update, the coroutines take a step,
        /// and the canvases rebuild the meshes of the graphics that changed.</summary>
        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Input.NextFrame();
            foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToList())
                if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (Coroutine c in Routines.ToList())
            {
                // Disabling a MonoBehaviour drops its coroutines here; Unity stops them only when
                // the game object is deactivated or the behaviour is destroyed.
                if (c.Owner == null || !c.Owner.isActiveAndEnabled) Routines.Remove(c);
                else if (c.Frame < Time.frameCount) Advance(c);
            }
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>The application quits: every MonoBehaviour gets OnApplicationQuit.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToList()) Send(b, "OnApplicationQuit");
        }

        /// <summary>Stand-in for a fresh start of the engine: every object is gone and a new empty
        /// scene is active. Time goes on.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
                Object.Destroy(go);
            Object.Live.Clear();
            Routines.Clear();
            SceneManager.LoadScene("Untitled");
        }

        /// <summary>Calls the message method (Awake, Update…) whatever its access, as Unity does.</summary>
        internal static void Send(Object target, string message)
        {
            var key = (target.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = target.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception: " + target.GetType().Name + "." + message + "] " + e.InnerException); }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner, Routine = routine, Frame = Time.frameCount };
            Routines.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            // The yielded value is ignored, so WaitForSeconds or a nested coroutine lasts one
            // frame, unlike Unity.
            if (!c.Routine.MoveNext()) Routines.Remove(c);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int Handle;
        internal string Name;
        public string name { get { return Name; } }
        public bool IsValid() { return Handle != 0; }
    }

    public static class SceneManager
    {
        internal static readonly Scene DontDestroy = new Scene { Handle = -1, Name = "DontDestroyOnLoad" };
        static int _next;
        static Scene _active = new Scene { Handle = ++_next, Name = "Untitled" };

        public static Scene GetActiveScene() { return _active; }

        /// <summary>Destroys the root objects of the active scene (not those kept by
        /// DontDestroyOnLoad) and makes a new scene of that name active.</summary>
        public static void LoadScene(string sceneName)
        {
            // Unlike Unity, the load happens at once rather than on the next frame, and any name
            // is accepted, with no check against the build's scenes.
            int old = _active.Handle;
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToList())
                if (go.transform.parent == null && go.OwnScene.Handle == old) Object.Destroy(go);
            _active = new Scene { Handle = ++_next, Name = sceneName };
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go.transform.root.gameObject.OwnScene = scene; }
    }
}
