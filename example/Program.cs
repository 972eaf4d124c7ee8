// The host's part: loads the mod as the loader does and starts the game.
using Il2CppContent;
using MelonLoader;
using SwarmKit.Marathon;

Loader.LoadMod(typeof(MarathonMod).Assembly);
GameHost.Boot();
Loader.Frame();
Loader.Shutdown();
