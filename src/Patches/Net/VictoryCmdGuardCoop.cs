/*
 * Three Harmony prefixes cover the co-op victory paths: the victory command, the final boss's
 * victory menu and the victory RPC. Each one skips the original method while
 * MarathonGuardCoop.Refuse reports that the end is held, and Refuse logs the refusal under the
 * given name.
 */
using HarmonyLib;
using Il2CppMirror;
using Il2CppMultiplayer.Scripts.Gameplay;
using Il2CppMultiplayer.Scripts.Instances.Enemies;

namespace SwarmKit.Marathon.Patches.Net;

/// <summary>
/// Les gardes de la conclusion en coopération : la victoire et son menu sont refusés tant que
/// <see cref="MarathonGuardCoop"/> retient la fin.
/// </summary>
[HarmonyPatch(typeof(GameSystemCoop), nameof(GameSystemCoop.CmdGameVictory))]
internal static class VictoryCmdGuardCoop
{
    private static bool Prefix() => !MarathonGuardCoop.Refuse("CmdGameVictory");
}

[HarmonyPatch(typeof(FinalBossCoop), nameof(FinalBossCoop.DisplayVictoryMenu))]
internal static class VictoryMenuGuardCoop
{
    private static bool Prefix() => !MarathonGuardCoop.Refuse("menu de victoire");
}

[HarmonyPatch(typeof(GameSystemCoop), nameof(GameSystemCoop.RpcGameVictory))]
internal static class VictoryRpcGuardCoop
{
    private static bool Prefix() => !MarathonGuardCoop.Refuse("RpcGameVictory");
}
