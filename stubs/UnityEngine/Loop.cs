/*
 * Stand-in for the engine, holding only what the plug-in calls: the frame loop and what it drives.
 * Engine.Step is the public frame step that the host of the stand-in calls once a frame. It sends
 * Start, FixedUpdate, Update and LateUpdate, resumes coroutines, runs delayed destroys and advances
 * Time. Also here: coroutines and yield instructions, Debug and Application (log event, Quit),
 * Input with key states the host sets, KeyCode, the clipboard, screenshots and SceneManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The frame loop of the stand-in. Whoever hosts the stand-in calls <see cref="Step"/> once a
    /// frame until <see cref="QuitRequested"/> turns true. Every message and coroutine step is
    /// guarded: an exception is logged through Debug like the engine does, and the loop goes on.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> delayedDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo?> messageCache =
            new Dictionary<KeyValuePair<Type, string>, MethodInfo?>();
        private static float fixedAccumulator;
        private static int fixedStepCount;

        /// <summary>True once Application.Quit was called; the host then stops calling Step.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>
        /// Runs one frame of <paramref name="deltaTime"/> unscaled seconds: delayed destroys, delivery
        /// of the network messages sent since the last step, Start, as many FixedUpdate steps as the
        /// scaled time allows (each followed by the WaitForFixedUpdate coroutines; Time.deltaTime is
        /// fixedDeltaTime meanwhile), Update, the waiting coroutines, LateUpdate and then the
        /// WaitForEndOfFrame coroutines. Time.realtimeSinceStartup follows the stepped time.
        /// </summary>
        public static void Step(float deltaTime)
        {
            if (deltaTime < 0f)
            {
                deltaTime = 0f;
            }
            Time.frameCountValue++;
            Time.unscaledDeltaTimeValue = deltaTime;
            Time.unscaledTimeValue += deltaTime;
            Time.realtimeValue += deltaTime;
            var scaled = deltaTime * Time.timeScale;
            Time.deltaTimeValue = scaled;
            Time.timeValue += scaled;

            RunDelayedDestroys();
            Networking.NetworkConnection.DeliverQueued();
            foreach (var mb in Live())
            {
                if (!mb.started && mb.enableSent)
                {
                    mb.started = true;
                    SendMessage(mb, "Start");
                }
            }

            fixedAccumulator += scaled;
            var fixedStep = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
            var steps = 0;
            var frameTime = Time.timeValue;
            var fixedTimeStart = frameTime - fixedAccumulator;
            while (fixedAccumulator >= fixedStep && steps < 10)
            {
                fixedAccumulator -= fixedStep;
                steps++;
                fixedStepCount++;
                Time.deltaTimeValue = fixedStep;
                Time.timeValue = fixedTimeStart + steps * fixedStep;
                Send("FixedUpdate");
                ResumeCoroutines(Coroutine.Wait.FixedUpdate);
            }
            if (fixedAccumulator >= fixedStep)
            {
                fixedAccumulator = 0f;
            }
            Time.deltaTimeValue = scaled;
            Time.timeValue = frameTime;

            Send("Update");
            ResumeCoroutines(Coroutine.Wait.Frame);
            Send("LateUpdate");
            ResumeCoroutines(Coroutine.Wait.EndOfFrame);
            Input.EndFrame();
        }

        private static IEnumerable<MonoBehaviour> Live()
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (mb && mb.enableSent)
                {
                    yield return mb;
                }
            }
        }

        private static void Send(string message)
        {
            foreach (var mb in Live())
            {
                if (mb.started)
                {
                    SendMessage(mb, message);
                }
            }
        }

        internal static void ScheduleDestroy(Object obj, float when) =>
            delayedDestroys.Add(new KeyValuePair<Object, float>(obj, when));

        private static void RunDelayedDestroys()
        {
            var due = delayedDestroys.FindAll(p => p.Value <= Time.timeValue);
            delayedDestroys.RemoveAll(p => p.Value <= Time.timeValue);
            foreach (var pair in due)
            {
                if (pair.Key)
                {
                    Guard(pair.Key.DestroyNow);
                }
            }
        }

        /// <summary>Calls the parameterless instance method of that name, public or not, if the object has one.</summary>
        internal static void SendMessage(Object target, string message)
        {
            var type = target.GetType();
            var key = new KeyValuePair<Type, string>(type, message);
            if (!messageCache.TryGetValue(key, out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                {
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == message && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition)
                        {
                            method = m;
                            break;
                        }
                    }
                }
                messageCache[key] = method;
            }
            if (method == null)
            {
                return;
            }
            try
            {
                var result = method.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Debug.LogException(e.InnerException);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Coroutine? which)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (ReferenceEquals(c.owner, owner) && (which == null || ReferenceEquals(c, which)))
                {
                    Finish(c);
                }
            }
        }

        private static void Finish(Coroutine c)
        {
            c.done = true;
            c.stack.Clear();
            coroutines.Remove(c);
        }

        private static void ResumeCoroutines(Coroutine.Wait phase)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done)
                {
                    continue;
                }
                if (!c.owner)
                {
                    Finish(c);
                    continue;
                }
                var ready = phase switch
                {
                    Coroutine.Wait.FixedUpdate => c.wait == Coroutine.Wait.FixedUpdate && c.since < fixedStepCount,
                    Coroutine.Wait.EndOfFrame => c.wait == Coroutine.Wait.EndOfFrame && c.since <= Time.frameCountValue,
                    _ => (c.wait == Coroutine.Wait.Frame && c.since < Time.frameCountValue)
                        || (c.wait == Coroutine.Wait.Seconds && c.until <= Time.timeValue)
                        || (c.wait == Coroutine.Wait.Other && (c.other == null || c.other.done)),
                };
                if (ready)
                {
                    Advance(c);
                }
            }
        }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        private static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.done)
                {
                    return;
                }
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        Finish(c);
                        return;
                    }
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        c.wait = Coroutine.Wait.Seconds;
                        c.until = Time.timeValue + w.seconds;
                        return;
                    case WaitForFixedUpdate _:
                        c.wait = Coroutine.Wait.FixedUpdate;
                        c.since = fixedStepCount;
                        return;
                    case WaitForEndOfFrame _:
                        c.wait = Coroutine.Wait.EndOfFrame;
                        c.since = Time.frameCountValue;
                        return;
                    case Coroutine other:
                        if (other.done)
                        {
                            continue;
                        }
                        c.wait = Coroutine.Wait.Other;
                        c.other = other;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    default:
                        c.wait = Coroutine.Wait.Frame;
                        c.since = Time.frameCountValue;
                        return;
                }
            }
        }
    }

    /// <summary>Game time, advanced by Engine.Step.</summary>
    public class Time
    {
        internal static float timeValue;
        internal static float deltaTimeValue;
        internal static float unscaledTimeValue;
        internal static float unscaledDeltaTimeValue;
        internal static float realtimeValue;
        internal static int frameCountValue;

        public static float time => timeValue;

        public static float deltaTime => deltaTimeValue;

        public static float unscaledTime => unscaledTimeValue;

        public static float unscaledDeltaTime => unscaledDeltaTimeValue;

        public static float realtimeSinceStartup => realtimeValue;

        public static int frameCount => frameCountValue;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>Base of the objects a coroutine yields to wait.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine, returned by StartCoroutine and usable as a yield to wait for its end.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            Frame,
            Seconds,
            FixedUpdate,
            EndOfFrame,
            Other,
        }

        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        internal int since;
        internal float until;
        internal Coroutine? other;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    /// <summary>Waits the given seconds of scaled game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>Resumes after the next FixedUpdate step.</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    /// <summary>Resumes at the end of the current frame, after LateUpdate.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>A yield whose coroutine waits while <see cref="keepWaiting"/> is true, checked once a frame.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null!;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    /// <summary>Waits the given seconds of unscaled time (Time.realtimeSinceStartup).</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float endTime = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (endTime < 0f)
                {
                    endTime = Time.realtimeSinceStartup + waitTime;
                }
                if (Time.realtimeSinceStartup < endTime)
                {
                    return true;
                }
                endTime = -1f;
                return false;
            }
        }
    }

    /// <summary>Waits until the predicate is true.</summary>
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    /// <summary>Kind of a log message.</summary>
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    /// <summary>Writes log messages to the console and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, "");

        public static void LogWarning(object message) => Write(LogType.Warning, message, "");

        public static void LogError(object message) => Write(LogType.Error, message, "");

        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");

        private static void Write(LogType type, object message, string stackTrace)
        {
            var text = message?.ToString() ?? "Null";
            var prefix = type == LogType.Log ? "" : "[" + type + "] ";
            Console.WriteLine(prefix + text);
            if (stackTrace.Length > 0)
            {
                Console.WriteLine(stackTrace);
            }
            Application.Raise(text, stackTrace, type);
        }
    }

    /// <summary>The running application: log event and quitting.</summary>
    public class Application
    {
        /// <summary>Handler of a log message.</summary>
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback? logMessageReceived;

        /// <summary>Whether the frame loop goes on while the window has no focus; only stored.</summary>
        public static bool runInBackground { get; set; }

        /// <summary>Asks the frame loop to end: sets Engine.QuitRequested.</summary>
        public static void Quit() => Engine.QuitRequested = true;

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            var handlers = logMessageReceived;
            if (handlers == null)
            {
                return;
            }
            foreach (LogCallback handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Exception] in a log handler: " + e);
                }
            }
        }
    }

    /// <summary>Keyboard state. The host presses and releases keys with <see cref="SetKey"/>.</summary>
    public sealed class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        /// <summary>Presses or releases a key. A press counts as GetKeyDown until the end of the next frame step.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key))
            {
                pressed.Add(key);
            }
            else if (!down)
            {
                held.Remove(key);
            }
        }

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        internal static void EndFrame()
        {
            pressed.Clear();
        }
    }

    /// <summary>Keys of the keyboard.</summary>
    public enum KeyCode
    {
        None,
        Backspace,
        Tab,
        Return,
        Escape,
        Space,
        Delete,
        Alpha0,
        Alpha1,
        Alpha2,
        Alpha3,
        Alpha4,
        Alpha5,
        Alpha6,
        Alpha7,
        Alpha8,
        Alpha9,
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        UpArrow,
        DownArrow,
        RightArrow,
        LeftArrow,
        Insert,
        Home,
        End,
        PageUp,
        PageDown,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
        BackQuote,
        LeftShift,
        RightShift,
        LeftControl,
        RightControl,
        LeftAlt,
        RightAlt,
        Mouse0,
        Mouse1,
        Mouse2,
    }

    /// <summary>Clipboard access.</summary>
    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>Screenshots; nothing renders, so the file written is a blank image.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            System.IO.File.WriteAllBytes(filename, new Texture2D(1, 1).EncodeToPNG());
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene, known by its name.</summary>
    public struct Scene
    {
        internal string? nameValue;

        public string name => nameValue ?? "";
    }

    /// <summary>Scene bookkeeping: only the active scene's name, which the host can set.</summary>
    public class SceneManager
    {
        private static Scene active;

        public static Scene GetActiveScene() => active;

        /// <summary>Makes the scene of that name the active one (no content is loaded).</summary>
        public static void LoadScene(string sceneName) => active = new Scene { nameValue = sceneName };
    }
}
