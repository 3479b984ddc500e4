// Stand-in for the Unity engine (UnityEngine): only the members that src/ calls, behaving as their
// callers need, and the frame loop (PlayerLoop) that the start (Player) drives. See shared/DESIGN.md.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Searches every component added so far, including those on inactive GameObjects, unlike
        /// Unity, whose FindFirstObjectByType skips inactive objects by default.
        /// </summary>
        public static Object FindFirstObjectByType(Type type)
        {
            return PlayerLoop.Components.FirstOrDefault(c => type.IsInstanceOfType(c));
        }

        // There is one scene and it is never unloaded: every object stays.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new();

        public bool activeSelf { get; private set; } = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            PlayerLoop.Components.Add(component);
            if (activeSelf)
            {
                PlayerLoop.Enable(component);
            }
            return component;
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value)
            {
                return;
            }
            activeSelf = value;
            foreach (var component in components.ToArray())
            {
                if (value)
                {
                    PlayerLoop.Enable(component);
                }
                else
                {
                    PlayerLoop.Send(component, "OnDisable");
                }
            }
        }
    }

    public class Component : Object
    {
        internal bool awake;
        internal bool started;

        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            PlayerLoop.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Finish();
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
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

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;

        public bool isDone
        {
            get => done;
            internal set => done = value;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly IEnumerator routine;
        object waitFor;
        float resumeAt;

        internal bool done { get; private set; }

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        bool Ready()
        {
            switch (waitFor)
            {
                case WaitForSeconds _: return Time.time >= resumeAt;
                case CustomYieldInstruction instruction: return !instruction.keepWaiting;
                case Coroutine coroutine: return coroutine.done;
                case AsyncOperation operation: return operation.isDone;
                default: return true;
            }
        }

        internal void Step()
        {
            if (done || !Ready())
            {
                return;
            }
            try
            {
                if (routine.MoveNext())
                {
                    waitFor = routine.Current;
                    if (waitFor is WaitForSeconds wait)
                    {
                        resumeAt = Time.time + wait.seconds;
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Finish();
        }

        internal void Finish()
        {
            done = true;
            PlayerLoop.Coroutines.Remove(this);
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);

        public static void LogWarning(object message) => Write(LogType.Warning, message);

        public static void LogError(object message) => Write(LogType.Error, message);

        internal static void LogException(Exception exception) => Write(LogType.Exception, exception);

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            string stackTrace = type == LogType.Error || type == LogType.Exception ? Environment.StackTrace : "";
            Console.WriteLine($"[{type}] {text}");
            if (Thread.CurrentThread == PlayerLoop.MainThread)
            {
                Application.Raise(text, stackTrace, type);
            }
            else
            {
                PlayerLoop.Logs.Enqueue(() => Application.Raise(text, stackTrace, type));
            }
        }
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static bool runInBackground { get; set; }

        // UNITY_PERSISTENT_DATA_PATH points it elsewhere, so that each run and test can have its own.
        public static string persistentDataPath => Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config/unity3d/PRIVEDEX/PRIVEDEX UPDATE TOOL");

        public static string dataPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Player_Data");

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        /// <summary>
        /// Reads the informational version attribute of this stub's own assembly, unlike Unity,
        /// which returns the version set in the Player Settings.
        /// </summary>
        public static string version => typeof(Application).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

        public static NetworkReachability internetReachability => NetworkInterface.GetIsNetworkAvailable()
            ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;

        public static void Quit()
        {
            PlayerLoop.Quitting = true;
        }

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1024;

        public static int height { get; private set; } = 768;

        /// <summary>
        /// The fullscreen argument is ignored, unlike Unity, which also switches the window mode.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> keysDown = new();
        static readonly HashSet<int> mouseButtonsDown = new();

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);

        public static bool GetMouseButtonDown(int button) => mouseButtonsDown.Contains(button);

        // The start feeds a key or button for the coming frame.
        internal static void Press(KeyCode key) => keysDown.Add(key);

        internal static void PressMouseButton(int button) => mouseButtonsDown.Add(button);

        internal static void EndFrame()
        {
            keysDown.Clear();
            mouseButtonsDown.Clear();
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float time { get; private set; }

        public static float deltaTime { get; private set; }

        internal static void Tick()
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            deltaTime = now - time;
            time = now;
        }
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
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
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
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

        // Reads the size from a PNG's header, the only image format this project ships.
        public bool LoadImage(byte[] data)
        {
            // Only bytes 1 to 3 are checked and no pixels are read, unlike Unity, whose LoadImage
            // also accepts JPG data and decodes the image into the texture.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
            {
                return false;
            }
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
            // The rect and pivot are ignored, unlike Unity, where the rect picks the part of the
            // texture that the sprite shows.
            return new Sprite { texture = texture };
        }
    }

    // Hands on to Newtonsoft.Json.
    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also fills properties and dictionaries, which Unity's JsonUtility, working
        /// only on serializable fields, leaves unset.
        /// </summary>
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }

    // The engine's frame loop: the start runs Frame() until Quitting, then Quit().
    internal static class PlayerLoop
    {
        internal static readonly List<Component> Components = new();
        internal static readonly List<Coroutine> Coroutines = new();
        internal static readonly ConcurrentQueue<Action> Logs = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        internal static Thread MainThread = Thread.CurrentThread;
        internal static volatile bool Quitting;

        internal static void Enable(Component component)
        {
            if (!component.awake)
            {
                component.awake = true;
                Send(component, "Awake");
            }
            Send(component, "OnEnable");
        }

        // Calls a message method by name, private or not, the most derived one.
        internal static object Send(Component component, string message)
        {
            var key = (component.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = key.Item1; method == null && type != typeof(MonoBehaviour) && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            try
            {
                return method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        internal static void Frame()
        {
            Time.Tick();
            while (Logs.TryDequeue(out var log))
            {
                log();
            }
            var live = Components.Where(c => c.gameObject.activeSelf).ToArray();
            foreach (var component in live.Where(c => !c.started))
            {
                component.started = true;
                if (Send(component, "Start") is IEnumerator routine)
                {
                    ((MonoBehaviour)component).StartCoroutine(routine);
                }
            }
            foreach (var component in live)
            {
                Send(component, "Update");
            }
            // Coroutines started during this frame's Start or Update calls are already in the
            // list, so one that yields null steps again in the same frame, unlike Unity, where it
            // resumes on the next frame.
            foreach (var coroutine in Coroutines.ToArray())
            {
                coroutine.Step();
            }
            Input.EndFrame();
        }

        internal static void Quit()
        {
            // OnDisable goes to every component, even those on GameObjects that are already
            // inactive, unlike Unity, which sends it only to components still enabled.
            foreach (var message in new[] { "OnApplicationQuit", "OnDisable", "OnDestroy" })
            {
                foreach (var component in Components.ToArray())
                {
                    Send(component, message);
                }
            }
        }
    }
}
