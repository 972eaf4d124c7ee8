/*
 * Stand-in for UnityEngine's static services: Time (advanced by the loader stand-in's frames),
 * Input (a key pressed by the host for one frame), Application, Random, and SceneManagement, whose
 * LoadScene replaces the scene's objects and raises the scene events that the loader passes on.
 */
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float realSeconds)
        {
            realtimeSinceStartup += realSeconds;
            deltaTime = realSeconds * timeScale;
            time += deltaTime;
        }
    }

    public enum KeyCode
    {
        None = 0,
        F8 = 289,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>Host call: the key goes down during the next frame.</summary>
        public static void PressKey(KeyCode key) => Down.Add(key);

        internal static void EndFrame() => Down.Clear();
    }

    public static class Application
    {
        public static string version => "1.0.0";
    }

    public static class Random
    {
        private static readonly System.Random Source = new();

        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single,
    }

    public static class SceneManager
    {
        private static Scene _active;
        private static int _loaded;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Unloads the active scene (its objects are destroyed) and makes the new one active.</summary>
        public static void LoadScene(string sceneName)
        {
            if (_active.name != null)
            {
                foreach (Object o in Object.Live.Where(o => !o.KeepOnLoad && o is GameObject).ToList()) Object.Destroy(o);
                sceneUnloaded?.Invoke(_active);
            }
            _active = new Scene { name = sceneName, buildIndex = _loaded++ };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>The game's on/off switch: a toggle that can be set without firing its action.</summary>
    public class ToggleSwitch : MonoBehaviour
    {
        public bool Toggle { get; private set; }

        public void ToggleSilently(bool value) => Toggle = value;
    }
}
