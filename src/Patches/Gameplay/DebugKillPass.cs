/*
 * Raises DebugWaveMode.InKill before Player.Kill runs and lowers it in a finalizer, which runs
 * even when Kill throws, so the counter stays balanced. Any exception is passed on unchanged.
 */
using System;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using HarmonyLib;

namespace SwarmKit.Marathon.Patches.Gameplay;

/// <summary>
/// Pose un compteur pendant chaque appel à <see cref="Player.Kill"/>.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Kill))]
internal static class DebugKillPass
{
    private static void Prefix() => DebugWaveMode.InKill++;
    private static Exception? Finalizer(Exception? __exception)
    {
        DebugWaveMode.InKill--;
        return __exception;
    }
}
