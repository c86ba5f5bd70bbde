// Stand-in for the Unity engine: a plain replacement that lets the game's scripts run without Unity.
// It keeps objects, components and scenes in memory and draws nothing; Engine.Frame is the frame
// step that the player calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// The engine's frame loop: scene loads, Start calls, coroutines and destruction.
    /// </summary>
    public static class Engine
    {
        public static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();
        public static string Scene { get; private set; }

        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Unstarted = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> Coroutines = new List<(MonoBehaviour, IEnumerator)>();
        internal static readonly List<GameObject> Destroyed = new List<GameObject>();
        private static AsyncOperation _loading;

        public static bool IsBusy
        {
            get { return _loading != null || Unstarted.Count > 0 || Coroutines.Count > 0 || Destroyed.Count > 0; }
        }

        /// <summary>
        /// Drops every object, kept ones too, and asks for the first scene.
        /// </summary>
        public static void Boot(string scene)
        {
            Live.Clear();
            Unstarted.Clear();
            Coroutines.Clear();
            Destroyed.Clear();
            Load(scene);
        }

        internal static AsyncOperation Load(string scene)
        {
            _loading = new AsyncOperation { scene = scene };
            return _loading;
        }

        /// <summary>
        /// Only Start is called here, on the frame after the component is added. No Awake, OnEnable
        /// or Update ever runs, unlike Unity.
        /// </summary>
        public static void Frame()
        {
            if (_loading != null)
            {
                var loading = _loading;
                _loading = null;
                Live.RemoveAll(go => !go.transform.root.gameObject.kept);
                Scene = loading.scene;
                Scenes[Scene]();
                loading.isDone = true;
            }

            var starting = Unstarted.ToArray();
            Unstarted.Clear();
            foreach (var behaviour in starting.Where(b => Live.Contains(b.gameObject)))
            {
                // A Start that returns IEnumerator is invoked, but the returned routine is dropped
                // rather than run as a coroutine as Unity would do.
                var start = behaviour.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (start != null)
                {
                    start.Invoke(behaviour, null);
                }
            }

            foreach (var coroutine in Coroutines.ToArray())
            {
                // Every routine advances one step per frame, whatever it yields, and keeps running
                // on inactive objects. Unity waits on WaitForSeconds and stops coroutines on
                // deactivation.
                if (!Live.Contains(coroutine.owner.gameObject) || !coroutine.routine.MoveNext())
                {
                    Coroutines.Remove(coroutine);
                }
            }

            foreach (var go in Destroyed)
            {
                go.transform.SetParent(null);
                Live.RemoveAll(o => o.transform.IsChildOf(go.transform));
            }
            Destroyed.Clear();
        }
    }

    public class Object
    {
        public string name;

        /// <summary>
        /// Copies the whole tree under original, with its components, below parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            ((RectTransform)copy.transform).sizeDelta = ((RectTransform)original.transform).sizeDelta;
            copy.transform.SetParent(parent);
            foreach (var component in original.components.Skip(1))
            {
                component.CloneTo(copy);
            }
            foreach (var child in original.transform.children)
            {
                Instantiate(child.gameObject, copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// The object goes at the end of the frame.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            Engine.Destroyed.Add(obj);
        }

        public static void DontDestroyOnLoad(GameObject target)
        {
            target.kept = true;
        }

        public static T FindObjectOfType<T>()
        {
            // Inactive objects are found too, whereas Unity's FindObjectOfType skips them.
            return Engine.Live.SelectMany(go => go.components).OfType<T>().FirstOrDefault();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;

        public bool activeSelf { get; private set; } = true;

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Add(new RectTransform());
            Engine.Live.Add(this);
            foreach (var type in components)
            {
                Add((Component)Activator.CreateInstance(type));
            }
        }

        internal Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Unstarted.Add(behaviour);
            }
            return component;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)Add(new T());
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        /// <summary>
        /// Inactive children are included, unlike Unity's default.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            return transform.Tree().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        }

        /// <summary>
        /// Only the flag changes here. No OnEnable or OnDisable runs, and searches still see the
        /// object.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }

        /// <summary>
        /// The copy gets its own UnityEvents, with no listeners.
        /// </summary>
        internal void CloneTo(GameObject copy)
        {
            // Field values are copied shallowly, and references into the original tree are not
            // redirected to the copy, unlike Unity's Instantiate.
            var clone = (Component)MemberwiseClone();
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(clone) is UnityEventBase e)
                    {
                        field.SetValue(clone, Activator.CreateInstance(e.GetType()));
                    }
                }
            }
            copy.Add(clone);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Transform root
        {
            get { return parent == null ? this : parent.root; }
        }

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public bool IsChildOf(Transform p)
        {
            return this == p || (parent != null && parent.IsChildOf(p));
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToList().GetEnumerator();
        }

        internal IEnumerable<Transform> Tree()
        {
            return new[] { this }.Concat(children.SelectMany(c => c.Tree()));
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Runs the routine up to its first yield at once, then a step each frame while the object lives.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                Engine.Coroutines.Add((this, routine));
            }
        }
    }

    public class AsyncOperation
    {
        internal string scene;
        public bool isDone { get; internal set; }
    }

    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
        }
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public enum TextAnchor
    {
        MiddleLeft,
        MiddleCenter,
    }

    public class Animator : Component
    {
        private readonly Dictionary<string, int> _integers = new Dictionary<string, int>();

        public int GetInteger(string name)
        {
            return _integers.TryGetValue(name, out var value) ? value : 0;
        }

        public void SetInteger(string name, int value)
        {
            _integers[name] = value;
        }
    }

    public class Canvas : Component
    {
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Reads the size from a PNG's header; anything else is refused.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            var signature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature))
            {
                return false;
            }
            // Only the size is read, from the PNG header, and no pixels are loaded. JPEG data is
            // refused here, whereas Unity loads it.
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Fields that the JSON lacks stay null.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            try
            {
                var t = JsonConvert.DeserializeObject<T>(json);
                if (t != null)
                {
                    return t;
                }
            }
            catch (JsonException)
            {
            }
            throw new ArgumentException("JSON parse error: not a " + typeof(T).Name);
        }

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Application
    {
        public static event Action quitting;

        public static string persistentDataPath
        {
            // The system temp folder here, rather than Unity's folder for the application.
            get { return System.IO.Path.GetTempPath(); }
        }

        /// <summary>
        /// Only raises quitting. The process keeps running, unlike Unity, where the application
        /// closes.
        /// </summary>
        public static void Quit()
        {
            quitting?.Invoke();
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier
        {
            get { return Environment.MachineName; }
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        public static int sleepTimeout;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private UnityAction _calls;

        public void AddListener(UnityAction call)
        {
            _calls += call;
        }

        public void Invoke()
        {
            _calls?.Invoke();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private UnityAction<T0> _calls;

        public void AddListener(UnityAction<T0> call)
        {
            _calls += call;
        }

        public void Invoke(T0 arg0)
        {
            _calls?.Invoke(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text;
        public TextAnchor alignment;
    }

    public class Image : Component
    {
        public Sprite overrideSprite;
    }

    public class Selectable : Component
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Toggle : Selectable
    {
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        private bool _isOn;

        /// <summary>
        /// Switching the toggle tells onValueChanged its new state.
        /// </summary>
        public bool isOn
        {
            get { return _isOn; }
            set
            {
                if (_isOn != value)
                {
                    _isOn = value;
                    onValueChanged.Invoke(value);
                }
            }
        }
    }

    public class InputField : Component
    {
        public string text = "";
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string sceneName)
        {
            Engine.Load(sceneName);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            return Engine.Load(sceneName);
        }
    }
}
