// Stand-in for Unity's player loop and its small services: Time, Input, SceneManager, LayerMask
// and Debug. EngineLoop runs one frame at a time for the host (see HostDriver).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        internal static float frameTime, frameDelta;
        internal static bool inFixedStep;

        public static float time => inFixedStep ? fixedTime : frameTime;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        /// <summary>
        /// There is no time scale in this stub, so these simply repeat time and deltaTime; Unity's
        /// unscaled values ignore Time.timeScale.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _down = new HashSet<KeyCode>();

        internal static void Press(KeyCode key) => Pressed.Add(key);

        internal static void NextFrame()
        {
            _down = new HashSet<KeyCode>(Pressed);
            Pressed.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Player", "PhysGrabObject" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    internal static class EngineLoop
    {
        internal static readonly List<Object> PendingDestroys = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static float _fixedAccumulator;

        private static IEnumerable<MonoBehaviour> RunningScripts()
        {
            return GameObject.All.Where(go => go.activeInHierarchy).ToArray()
                .SelectMany(go => go.components.OfType<MonoBehaviour>().ToArray())
                .Where(mb => mb.enabled && mb.awoken && !mb.destroyed && mb.gameObject.activeInHierarchy);
        }

        private static void StartDue()
        {
            foreach (MonoBehaviour mb in RunningScripts().Where(mb => !mb.started).ToArray())
            {
                mb.started = true;
                mb.Send("Start");
            }
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour mb in RunningScripts().ToArray())
            {
                if (mb.started && mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) mb.Send(message);
            }
        }

        internal static void RunFrame(float seconds)
        {
            Input.NextFrame();
            Time.frameCount++;
            _fixedAccumulator += seconds;
            Time.inFixedStep = true;
            // A long frame runs every fixed step that fits, with no cap; Unity limits this
            // catch-up through Time.maximumDeltaTime.
            while (_fixedAccumulator >= Time.fixedDeltaTime - 1e-5f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                StartDue();
                Send("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.inFixedStep = false;
            Time.frameDelta = seconds;
            Time.frameTime += seconds;

            StartDue();
            // Only Update follows the fixed steps here, with no LateUpdate pass after it as Unity
            // has.
            Send("Update");
            foreach (GameObject go in GameObject.All.Where(go => go.activeInHierarchy).ToArray())
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.destroyed && (!(c is Behaviour b) || b.enabled)) c.EngineUpdate();
                }
            }
            foreach (Coroutine co in Coroutines.ToArray()) co.Step();
            Coroutines.RemoveAll(co => co.finished);

            foreach (Object o in PendingDestroys.ToArray()) Object.DestroyImmediate(o);
            PendingDestroys.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public static class SceneManager
    {
        internal static Scene active = new Scene("Main");

        public static Scene GetActiveScene() => active;

        // Every root object not kept by DontDestroyOnLoad goes with the old scene.
        public static void LoadScene(string sceneName)
        {
            // This runs at once, so the old objects are gone and the scene name has changed before
            // the call returns; Unity's LoadScene completes on the next frame.
            foreach (GameObject go in GameObject.All.Where(go => go.transform.parent == null && !go.dontDestroyOnLoad).ToArray()) Object.DestroyImmediate(go);
            active = new Scene(sceneName);
        }
    }
}
