/*
 * Names the mod for the loader: the MarathonMod class that it creates, and the game it runs in.
 */
using System.Runtime.CompilerServices;
using MelonLoader;
using SwarmKit.Marathon;

[assembly: MelonInfo(typeof(MarathonMod), "SwarmKit.Marathon", "1.0.0", "SwarmKit")]
[assembly: MelonGame]
[assembly: InternalsVisibleTo("SwarmKit.Marathon.Tests")]
