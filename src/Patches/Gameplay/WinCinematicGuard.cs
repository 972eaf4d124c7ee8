/*
 * Prefix on CinematicService.TriggerCinematic that skips the HistoryGameWin cinematic while
 * MarathonGuard's real-time window is open and spawns the held final boss's rewards in its place.
 * Other cinematics pass through, as does the win cinematic once the window has closed. Every
 * request is logged. Rewards are spawned at most once per held boss, because the reference is
 * cleared before it is used.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Data_Management.Cinematics;
using Il2CppContent.Scripts.Instances.Entities.Enemies.Inheritors.Bosses;
using Il2CppContent.Scripts.Zenject.Services.Cinematic.Scripts;
using MelonLoader;
using SwarmKit.Marathon.Models;
using SwarmKit.Services;
using SwarmKit.Waves.Models;
using UnityEngine;

namespace SwarmKit.Marathon.Patches.Gameplay;

/// <summary>
/// Bloque la cinématique de victoire tant que <see cref="MarathonGuard"/>
/// retient la fin de partie, et lance à sa place les récompenses du boss
/// final retenu.
/// </summary>
[HarmonyPatch(typeof(CinematicService), nameof(CinematicService.TriggerCinematic))]
internal static class WinCinematicGuard
{
    /// <summary>
    /// Spawn des récompenses quand la cinématique de victoire est refusée
    /// (activé par défaut).
    /// </summary>
    [ModOptionGroup("Partie")]
    internal static MelonPreferences_Entry<bool>? SpawnRewards;

    /// <summary>
    /// Lance les récompenses du boss final via la référence capturée à sa
    /// mort par <see cref="MarathonGuard"/> — libérée dès l'appel, pour ne
    /// les lancer qu'une fois.
    /// </summary>
    private static void SpawnHeldRewards()
    {
        try
        {
            // A missing option entry counts as enabled. The coop call runs whenever the option is
            // on, even if no boss is held here.
            if (SpawnRewards?.Value ?? true)
            {
                Net.MarathonGuardCoop.SpawnHeldRewards();
            }
            var boss = MarathonGuard.HeldBoss;
            // The reference is cleared before both the null check and the option check. A refused
            // cinematic with rewards disabled therefore still drops the boss.
            MarathonGuard.HeldBoss = null;
            if (boss == null)
            {
                return;
            }
            if (SpawnRewards?.Value == false)
            {
                SwarmKitLog.Info("Marathon : récompenses du boss final désactivées.");
                return;
            }
            // SpawnBossRewards runs as a coroutine on the boss itself.
            boss.StartCoroutine(boss.SpawnBossRewards());
            SwarmKitLog.Info("Marathon : récompenses du boss final lancées.");
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("Récompenses du boss final", e);
        }
    }

    private static bool Prefix(CinematicSo.CinematicType cinematic)
    {
        try
        {
            // Only the win cinematic is held. Several refusals within one window spawn rewards
            // only for the first, since HeldBoss is null afterwards.
            var held = cinematic == CinematicSo.CinematicType.HistoryGameWin
                && Time.realtimeSinceStartup < MarathonGuard.SuppressEndUntil;
            SwarmKitLog.Info($"Cinématique {cinematic} demandée" +
                             (held ? " → refusée (marathon)." : "."));
            if (held)
            {
                SpawnHeldRewards();
            }
            // Returning false skips TriggerCinematic.
            return !held;
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("WinCinematicGuard", e);
            return true;
        }
    }
}
