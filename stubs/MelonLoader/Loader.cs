/*
 * Stand-in for the MelonLoader host itself: loads a mod assembly as the loader does (the mod named
 * by [MelonInfo] is created, its Harmony patches applied, then it is initialized), passes on scene
 * events, pumps frames and shuts down. The example and the tests drive the game through it.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    public static class Loader
    {
        private static readonly List<MelonMod> Mods = new();

        internal static string ModName => Mods.Count > 0 ? Mods[0].Info.Name : "MelonLoader";

        public static MelonMod LoadMod(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{assembly.GetName().Name} : pas d'attribut MelonInfo.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new HarmonyLib.Harmony(assembly.FullName);
            mod.HarmonyInstance.PatchAll(assembly);
            if (Mods.Count == 0)
            {
                SceneManager.sceneLoaded += (scene, _) => Mods.ForEach(m => m.OnSceneWasLoaded(scene.buildIndex, scene.name));
                SceneManager.sceneUnloaded += scene => Mods.ForEach(m => m.OnSceneWasUnloaded(scene.buildIndex, scene.name));
            }
            Mods.Add(mod);
            mod.LoggerInstance.Msg($"{info.Name} v{info.Version} par {info.Author} chargé.");
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>One frame: game time, the game's behaviours and coroutines, then each mod.</summary>
        public static void Frame(float deltaTime = 1f / 30f)
        {
            Time.Advance(deltaTime);
            MonoBehaviour.UpdateAll();
            Mods.ForEach(m => m.OnUpdate());
            Input.EndFrame();
        }

        /// <summary>Frames for that many real seconds.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 30f)
        {
            for (float end = Time.realtimeSinceStartup + seconds; Time.realtimeSinceStartup < end;) Frame(deltaTime);
        }

        public static void Shutdown()
        {
            Mods.ForEach(m => m.OnDeinitializeMelon());
            MelonPreferences.Save();
        }
    }
}
