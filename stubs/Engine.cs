// Stand-in for the Unity engine (not the engine): only what MyIAPManager, example/ and the tests call.
// Its host plays the engine's loop with Engine.Step; the one scene is static.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { Escape }
    public struct Vector3 { public Vector3(float x, float y, float z) { } }
    /// <summary>
    /// identity here is the all-default struct, while Unity's Quaternion.identity is (0, 0, 0, 1).
    /// </summary>
    public struct Quaternion { public static Quaternion identity; }

    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time { public static float realtimeSinceStartup; }

    public static class Input
    {
        internal static KeyCode[] keysDown = { };
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    // Save writes the prefs to playerprefs.txt in the working directory, one key=value a line.
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> prefs = new();
        public static void SetString(string key, string value) => prefs[key] = value;
        public static string GetString(string key) => prefs.GetValueOrDefault(key, "");
        public static void Save() => System.IO.File.WriteAllLines("playerprefs.txt", prefs.Select(p => p.Key + "=" + p.Value));
    }

    public class Object
    {
        public string name;
        public bool keptOnLoad;

        /// <summary>
        /// Unlike Unity, which copies the original with its components and places it, this stub
        /// makes an empty object that only takes the name and ignores position and rotation.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            Console.WriteLine("[engine] shown " + copy.name);
            return copy;
        }

        public static void Destroy(GameObject obj)
        {
            // The object leaves the scene at once, whereas Unity delays destruction until the end
            // of the current frame.
            if (Engine.scene.Remove(obj))
            {
                Console.WriteLine("[engine] removed " + obj.name);
            }
        }

        public static void DontDestroyOnLoad(Object target) => target.keptOnLoad = true;
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
            Engine.scene.Add(this);
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var behaviour = new T { gameObject = this };
            Engine.behaviours.Add(behaviour);
            // Awake runs here as in Unity, but this stub never calls Start before the first
            // Update.
            Engine.Call(behaviour, "Awake");
            return behaviour;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject;

        public static void print(object message) => Debug.Log(message);

        public void StartCoroutine(string methodName)
        {
            var routine = new Engine.Coroutine { owner = this, name = methodName, body = (IEnumerator)Engine.Call(this, methodName) };
            Engine.coroutines.Add(routine);
            Engine.Resume(routine);
        }

        public void StopCoroutine(string methodName) => Engine.coroutines.RemoveAll(r => r.owner == this && r.name == methodName);
    }

    public static class Engine
    {
        internal class Coroutine
        {
            public MonoBehaviour owner;
            public string name;
            public IEnumerator body;
            public float wakeAt;
        }

        public static readonly List<GameObject> scene = new();
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Coroutine> coroutines = new();
        static readonly List<(float due, Action work)> mainThread = new();

        public static void NewScene()
        {
            scene.Clear();
            behaviours.Clear();
            coroutines.Clear();
            mainThread.Clear();
        }

        // Queues work for the main thread: a later frame runs it once the clock has passed the delay.
        public static void RunLater(float delay, Action work) => mainThread.Add((Time.realtimeSinceStartup + delay, work));

        // One frame: the clock moves on, the keys are down in this frame alone, Update, coroutines, queued work.
        public static void Step(float seconds, params KeyCode[] keysDown)
        {
            Time.realtimeSinceStartup += seconds;
            Input.keysDown = keysDown;
            foreach (var behaviour in behaviours.Where(b => scene.Contains(b.gameObject)).ToList())
            {
                Call(behaviour, "Update");
            }
            foreach (var routine in coroutines.Where(r => r.wakeAt <= Time.realtimeSinceStartup).ToList())
            {
                if (coroutines.Contains(routine))
                {
                    Resume(routine);
                }
            }
            var due = mainThread.FindAll(item => item.due <= Time.realtimeSinceStartup);
            mainThread.RemoveAll(due.Contains);
            due.ForEach(item => item.work());
            Input.keysDown = new KeyCode[0];
        }

        // Runs a coroutine to its next yield; it ends when its body ends, it is stopped or its object is destroyed.
        internal static void Resume(Coroutine routine)
        {
            if (!scene.Contains(routine.owner.gameObject) || !routine.body.MoveNext() || !coroutines.Contains(routine))
            {
                coroutines.Remove(routine);
                return;
            }
            // The wait is measured on realtimeSinceStartup, while Unity's WaitForSeconds uses
            // scaled game time.
            routine.wakeAt = Time.realtimeSinceStartup + ((routine.body.Current as WaitForSeconds)?.seconds ?? 0);
        }

        internal static object Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }
}

namespace UnityEngine.UI
{
}
