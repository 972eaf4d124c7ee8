/*
 * Harmony prefix that logs the cinematic type of every CinematicService.PlayCinematic call.
 * Because it returns void, the original method always runs afterwards.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Data_Management.Cinematics;
using Il2CppContent.Scripts.Zenject.Services.Cinematic.Scripts;
using SwarmKit.Services;
using SwarmKit.Waves.Models;

namespace SwarmKit.Marathon.Patches.Gameplay;

/// <summary>
/// Trace chaque appel à PlayCinematic dans le journal.
/// </summary>
[HarmonyPatch(typeof(CinematicService), nameof(CinematicService.PlayCinematic))]
internal static class PlayCinematicTrace
{
    private static void Prefix(CinematicSo.CinematicType cinematic) =>
        SwarmKitLog.Info($"PlayCinematic({cinematic}) appelée.");
}
