// Stand-in for Unity's player loop (Host, not Unity's: frames on a simulated clock, key presses),
// Time, Input, KeyCode, Application, Debug, coroutines and their yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        // Simulated seconds per frame; nothing waits for real.
        public static float FrameTime = 0.05f;
        public static bool QuitRequested;
        static readonly List<KeyCode> s_pressed = new List<KeyCode>();

        // The keys are held on the next frame and go down on it.
        public static void Press(params KeyCode[] keys) => s_pressed.AddRange(keys);

        public static void Step()
        {
            Time.Advance(FrameTime);
            Input.BeginFrame(s_pressed);
            s_pressed.Clear();
            SceneManager.ProcessQueue();
            MonoBehaviour.s_running.RemoveAll(b => b.m_destroyed);
            MonoBehaviour[] running = MonoBehaviour.s_running.ToArray();
            foreach (MonoBehaviour b in running)
            {
                if (b.m_started || !Runs(b)) continue;
                b.m_started = true;
                IEnumerator routine = b.Call(b.Msg.Start) as IEnumerator;
                if (routine != null && Runs(b)) b.StartCoroutine(routine);
            }
            // No FixedUpdate runs in this step, unlike Unity's loop, which calls it zero or more
            // times per frame on a fixed timestep before Update.
            foreach (MonoBehaviour b in running) if (b.m_started && Runs(b)) b.Call(b.Msg.Update);
            Coroutine.Tick(false);
            foreach (MonoBehaviour b in running) if (b.m_started && Runs(b)) b.Call(b.Msg.LateUpdate);
            // OnGUI is called once per frame here, whereas Unity calls it at least twice per
            // frame, once for each GUI event such as layout and repaint.
            foreach (MonoBehaviour b in running) if (b.m_started && Runs(b)) b.Call(b.Msg.OnGUI);
            Coroutine.Tick(true);
            Object.ProcessPendingDestroys();
            Input.EndFrame();
        }

        static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.enabled && b.gameObject.activeInHierarchy;

        public static void RunFor(float seconds)
        {
            double end = Time.s_real + seconds - 1e-4;
            while (Time.s_real < end && !QuitRequested) Step();
        }

        // Steps until done() holds (true) or maxSeconds of clock pass or the game quits (false).
        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            double end = Time.s_real + maxSeconds - 1e-4;
            while (!done())
            {
                if (QuitRequested || Time.s_real >= end) return false;
                Step();
            }
            return true;
        }
    }

    public static class Time
    {
        internal static double s_time, s_real;
        static float s_delta, s_unscaledDelta;
        static float s_scale = 1f;
        static int s_frame;

        internal static void Advance(float step)
        {
            s_frame++;
            s_unscaledDelta = step;
            s_delta = step * s_scale;
            s_time += s_delta;
            s_real += step;
        }

        public static float time => (float)s_time;
        public static float deltaTime => s_delta;
        public static float unscaledDeltaTime => s_unscaledDelta;
        public static float realtimeSinceStartup => (float)s_real;
        public static float timeScale { get => s_scale; set => s_scale = Math.Max(0f, value); }
        public static int frameCount => s_frame;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();

        internal static void BeginFrame(IEnumerable<KeyCode> keys)
        {
            s_held.Clear();
            s_held.UnionWith(keys);
        }

        internal static void EndFrame() => s_held.Clear();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        // A pressed key is down on the one frame it is held.
        public static bool GetKeyDown(KeyCode key) => s_held.Contains(key);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        // Set by the host: the game's <Game>_Data folder.
        public static string dataPath { get; set; } = "";
        /// <summary>
        /// Always true here, whereas Unity gives false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// The value is only stored, and nothing in this loop reads it.
        /// </summary>
        public static bool runInBackground { get; set; }

        /// <summary>
        /// This only sets the flag that RunFor and RunUntil stop on, and Step still runs if called
        /// directly, whereas Unity's Quit ends the player.
        /// </summary>
        public static void Quit() => Host.QuitRequested = true;

        internal static void Log(string message, string stack, LogType type)
        {
            Console.WriteLine(message);
            logMessageReceived?.Invoke(message, stack ?? "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(Text(message), null, LogType.Log);
        public static void LogWarning(object message) => Application.Log(Text(message), null, LogType.Warning);
        public static void LogError(object message) => Application.Log(Text(message), null, LogType.Error);

        public static void LogException(Exception exception)
        {
            Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception);
            if (exception.StackTrace != null) Console.WriteLine(exception.StackTrace);
        }


        // Runs a piece of game code; an exception is logged and the frame goes on.
        internal static void Safe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                LogException(e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e);
            }
        }

        static string Text(object message) => message == null ? "Null" : message.ToString();
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time) => waitTime = time;

        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.s_real < m_until - 1e-4;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset() => m_until = -1f;
    }

    // A running coroutine: a stack of nested enumerators and what its top waits for.
    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> s_all = new List<Coroutine>();
        static bool s_inEndOfFrame;

        readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        object m_wait;
        int m_frame;
        double m_until;

        Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            s_all.Add(c);
            c.Run();
            return c;
        }

        // Runs to the next yield that waits (nested enumerators run at once).
        void Run()
        {
            while (!m_done && m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_done = true;
                    break;
                }
                if (m_done) break;
                if (!moved)
                {
                    m_stack.Pop();
                    continue;
                }
                object y = top.Current;
                IEnumerator nested = y as IEnumerator;
                if (nested != null)
                {
                    m_stack.Push(nested);
                    continue;
                }
                m_wait = y;
                m_frame = Time.frameCount;
                WaitForSeconds ws = y as WaitForSeconds;
                if (ws != null) m_until = Time.s_time + ws.m_Seconds - 1e-5;
                if (y is WaitForEndOfFrame && s_inEndOfFrame) m_frame++;
                return;
            }
            m_done = true;
        }

        bool Ready(bool endOfFrame)
        {
            if (m_wait is WaitForEndOfFrame) return endOfFrame && Time.frameCount >= m_frame;
            if (endOfFrame || Time.frameCount <= m_frame) return false;
            if (m_wait is WaitForSeconds) return Time.s_time >= m_until;
            AsyncOperation op = m_wait as AsyncOperation;
            if (op != null) return op.isDone;
            Coroutine other = m_wait as Coroutine;
            if (other != null) return other.m_done;
            return true;
        }

        internal static void Tick(bool endOfFrame)
        {
            s_inEndOfFrame = endOfFrame;
            try
            {
                for (int i = 0; i < s_all.Count; i++)
                {
                    Coroutine c = s_all[i];
                    if (c.m_done) continue;
                    if (c.m_owner.m_destroyed || !c.m_owner.gameObject.activeInHierarchy) c.m_done = true;
                    else if (c.Ready(endOfFrame)) c.Run();
                }
            }
            finally
            {
                s_inEndOfFrame = false;
            }
            s_all.RemoveAll(c => c.m_done);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_all) if (c.m_owner == owner) c.m_done = true;
        }

        internal static void StopInactive()
        {
            foreach (Coroutine c in s_all)
            {
                if (c.m_owner.m_destroyed || !c.m_owner.gameObject.activeInHierarchy) c.m_done = true;
            }
        }
    }
}
