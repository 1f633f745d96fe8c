// The engine stand-in (Unity is not to be had here): the frame loop, coroutines, time, random,
// input and scenes, with only the members the plugins and the stand-in game call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Not Unity's API: the stand-in game calls RunFrame once a frame. Each frame moves the clock on
    /// by FrameSeconds, then delivers Start, Update, coroutine steps and due Destroys in that order.
    /// </summary>
    public static class StandInEngine
    {
        public const float FrameSeconds = 0.02f;
        internal static double now;
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, double>> destroys = new List<KeyValuePair<Object, double>>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        /// <summary>The key is down during the next frame only.</summary>
        public static void PressKey(KeyCode key) => keysDown.Add(key);

        public static void RunFrame()
        {
            now += FrameSeconds;
            MonoBehaviour[] behaviours = Object.FindObjectsOfType(typeof(MonoBehaviour)).Cast<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in behaviours.Where(b => !b.started))
            {
                b.started = true;
                b.Send("Start");
            }
            foreach (MonoBehaviour b in behaviours) if (b != null) b.Send("Update");
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.owner == null || (c.Ready && !c.Advance())) coroutines.Remove(c);
            }
            keysDown.Clear();
            foreach (var d in destroys.Where(d => d.Value <= now).ToArray())
            {
                destroys.Remove(d);
                d.Key.DestroyNow();
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            if (c.Advance()) coroutines.Add(c);
            return c;
        }

        // 0 seconds is the end of the current frame.
        internal static void ScheduleDestroy(Object obj, float seconds) => destroys.Add(new KeyValuePair<Object, double>(obj, now + seconds));
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private double resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Ready => routine.Current is AsyncOperation op ? op.isDone : StandInEngine.now >= resumeAt;

        // Runs to the next yield; false once the routine has ended (or thrown, which is printed).
        internal bool Advance()
        {
            try
            {
                if (!routine.MoveNext()) return false;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return false;
            }
            resumeAt = StandInEngine.now + (routine.Current is WaitForSecondsRealtime w ? w.seconds : 0);
            return true;
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Time
    {
        public static float unscaledTime => (float)StandInEngine.now;
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();

        // 0 to 1, both ends included.
        public static float value => rng.Next(0x1000001) / (float)0x1000000;

        // The upper bound is left out.
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => StandInEngine.keysDown.Contains(key);
    }

    public enum KeyCode
    {
        None = 0,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        // A Single load destroys every object not marked DontDestroyOnLoad and makes the new scene
        // active; the stand-in game then fills it.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Scene scene = new Scene { name = sceneName };
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject g in GameObject.live.Where(g => g.transform.parent == null && !g.keepOnLoad).ToArray()) g.DestroyNow();
                active = scene;
            }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
