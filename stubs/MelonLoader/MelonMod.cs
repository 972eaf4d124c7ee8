/*
 * Stand-in for MelonLoader's mod base and attributes: the lifecycle calls that the loader makes
 * on a mod, its logger and the assembly attributes that name the mod and its game.
 */
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        /// <summary>
        /// The download link is dropped here, unlike MelonLoader, whose attribute keeps it as
        /// DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }

        public MelonGameAttribute(string developer = null, string name = null)
        {
            Developer = developer;
            Name = name;
        }
    }

    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string message) => Write(Loader.ModName, "", message);
        public static void Warning(string message) => Write(Loader.ModName, "[WARNING] ", message);
        public static void Error(string message) => Write(Loader.ModName, "[ERROR] ", message);

        private static void Write(string name, string level, string message) =>
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{name}] {level}{message}");

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string message) => Write(_name, "", message);
            public void Warning(string message) => Write(_name, "[WARNING] ", message);
            public void Error(string message) => Write(_name, "[ERROR] ", message);
        }
    }
}
