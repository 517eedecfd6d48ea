// Stand-in for the Unity engine (UnityEngine), the host of the launcher's scripts: not Unity, only the members
// that the scripts, the example and the tests call, and PlayerLoop, a frame loop on one thread in place of the player.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal bool Awoken, Started;

        /// <summary>
        /// Coroutines here run through PlayerLoop whatever the object's state, unlike Unity, which
        /// won't start one on an inactive object and stops them when it is deactivated.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(routine);

        internal void AwakeOnce()
        {
            if (!Awoken)
            {
                Awoken = true;
                Call("Awake");
            }
        }

        // Unity calls the messages Awake, Start and Update by name, whatever their access.
        internal void Call(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    // A message declared as IEnumerator is invoked but its result dropped, so its
                    // body never runs, unlike Unity, which runs such a Start as a coroutine.
                    PlayerLoop.Guard(() => method.Invoke(this, null));
                    return;
                }
            }
        }
    }

    public class GameObject
    {
        private readonly List<Component> _components = new List<Component>();

        public string name;
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// No Transform component is added, unlike Unity, where every GameObject has one.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                PlayerLoop.Behaviours.Add(behaviour);
                if (activeSelf) behaviour.AwakeOnce();
            }
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// No hierarchy and no OnEnable or OnDisable here: activating only wakes components not yet
        /// awoken, and deactivating just clears the flag.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
            {
                foreach (MonoBehaviour behaviour in _components.OfType<MonoBehaviour>().ToList()) behaviour.AwakeOnce();
            }
        }
    }

    /// <summary>The player's frame loop: the thread that calls Start runs the frames and is the main thread.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly ConcurrentQueue<(SendOrPostCallback, object)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
        private static DateTime _lastFrame;

        internal static Thread MainThread;

        /// <summary>The main thread's context: what is posted to it runs at the start of the next frame.</summary>
        public static SynchronizationContext Context { get; } = new FrameContext();

        public static void Start(string productName)
        {
            Application.productName = productName;
            Behaviours.Clear();
            _coroutines.Clear();
            _posted.Clear();
            PlayerPrefs.Reload();
            MainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        public static void RunFrame()
        {
            if (Application.targetFrameRate > 0)
            {
                TimeSpan wait = _lastFrame.AddSeconds(1.0 / Application.targetFrameRate) - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
            _lastFrame = DateTime.UtcNow;

            List<Coroutine> running = _coroutines.ToList();
            for (int count = _posted.Count; count > 0 && _posted.TryDequeue(out var posted); count--)
            {
                Guard(() => posted.Item1(posted.Item2));
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToList())
            {
                if (!behaviour.Awoken || !behaviour.gameObject.activeSelf) continue;
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    behaviour.Call("Start");
                }
                behaviour.Call("Update");
            }
            running.ForEach(coroutine => coroutine.Step());
            _coroutines.RemoveAll(coroutine => coroutine.Done);
            Input.Held.Clear();
        }

        /// <summary>Runs frames until the condition holds; false when it still doesn't after the given seconds.</summary>
        public static bool RunUntil(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                RunFrame();
            }
            return true;
        }

        internal static Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            _coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e is TargetInvocationException ? e.InnerException : e);
            }
        }

        private class FrameContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));
        }
    }

    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        private readonly Task _work;

        internal AsyncOperation(Task work)
        {
            _work = work;
        }

        public bool isDone => _work.IsCompleted;
    }

    public class AssetBundleRequest : AsyncOperation
    {
        internal AssetBundleRequest(Task work) : base(work) { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _routines = new Stack<IEnumerator>();
        private object _waitingFor;

        internal bool Done;

        internal Coroutine(IEnumerator routine)
        {
            _routines.Push(routine);
        }

        // One step a frame: yield null waits a frame, an AsyncOperation or a Coroutine until it is done,
        // a nested IEnumerator (a CustomYieldInstruction too) runs in place.
        internal void Step()
        {
            if (Done || _waitingFor is AsyncOperation { isDone: false } || _waitingFor is Coroutine { Done: false }) return;
            try
            {
                while (_routines.Count > 0)
                {
                    IEnumerator routine = _routines.Peek();
                    if (!routine.MoveNext())
                    {
                        _routines.Pop();
                    }
                    else if (routine.Current is IEnumerator nested)
                    {
                        _routines.Push(nested);
                    }
                    else
                    {
                        _waitingFor = routine.Current;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            Done = true;
        }
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
        public static string productName { get; internal set; }
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), productName + "_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// A folder created under dataPath, unlike Unity, whose persistentDataPath is a per-user
        /// location outside the player's data folder.
        /// </summary>
        public static string persistentDataPath => Directory.CreateDirectory(Path.Combine(dataPath, "PersistentData")).FullName;

        public static event Action<string, string, LogType> logMessageReceived;

        /// <summary>Stands in for the browser: prints the address.</summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);

        internal static void Log(object message, LogType type)
        {
            Console.Error.WriteLine($"[{type}] {message}");
            // The stack trace argument is always empty here, unlike Unity, which passes one.
            logMessageReceived?.Invoke(message?.ToString(), string.Empty, type);
        }
    }

    /// <summary>
    /// Only two members, so Log is 1 here, while Unity's LogType also has Assert, Warning and
    /// Exception and gives Log the value 3.
    /// </summary>
    public enum LogType { Error, Log }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message, LogType.Log);
        public static void LogError(object message) => Application.Log(message, LogType.Error);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values stay in memory until Save writes them to a JSON file; Unity also saves
        /// PlayerPrefs on quit, which this stub never does.
        /// </summary>
        private static Dictionary<string, string> _values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, string> Values => _values ??= File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        internal static void Reload() => _values = null;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetInt(string key, int value) => Values[key] = value.ToString();
        public static void SetString(string key, string value) => Values[key] = value;
        public static string GetString(string key) => Values.TryGetValue(key, out string value) ? value : string.Empty;
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values));
    }

    public enum KeyCode { L = 108, LeftShift = 304, LeftControl = 306 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>Stand-in only: holds the keys down until the end of the current frame.</summary>
        public static void Hold(params KeyCode[] keys) => Held.UnionWith(keys);
    }

    public static class QualitySettings
    {
        private static int _level = 3;

        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int index) => _level = index;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => Fields.Add(new KeyValuePair<string, string>(fieldName, value));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
    }
}
