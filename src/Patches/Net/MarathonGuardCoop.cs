/*
 * Hooks the co-op final boss's death trigger to decide whether that death ends the run or the end
 * is held. A kill concludes only when the conclusion time has passed, no other final boss is
 * alive, the boss is not the base Galios and FinaleTracker expects no Umbra. Otherwise
 * MarathonGuard.SuppressEndUntil is pushed 20 real seconds ahead and the boss is kept in HeldBoss.
 * The victory guards call Refuse during that window, and SpawnHeldRewards later hands out the held
 * boss's rewards on the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Utils.TemEnumHandler;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppMirror;
using Il2CppMultiplayer.Scripts.Gameplay;
using Il2CppMultiplayer.Scripts.Instances.Enemies;
using SwarmKit.Marathon.Models;
using SwarmKit.Marathon.Patches.Gameplay;
using SwarmKit.Marathon.Services;
using SwarmKit.Services;
using SwarmKit.WaveEditor.Services;
using UnityEngine;

namespace SwarmKit.Marathon.Patches.Net;

/// <summary>
/// La tenue de la conclusion en coopération.
///
/// <para>La mort d'un boss final ne conclut la partie qu'une fois l'heure de conclusion passée,
/// sans autre boss final en vie ni Umbra attendu. Sinon la fin est retenue un moment et le boss
/// est gardé pour lancer ses récompenses.</para>
/// </summary>
[HarmonyPatch(typeof(FinalBossCoop), nameof(FinalBossCoop.OnDeathTrigger))]
internal static class MarathonGuardCoop
{
    private static readonly Dictionary<nint, float> RecentDeaths = new();

    /// <summary>
    /// Le boss final tombé sans conclure, dont les récompenses restent à lancer.
    /// </summary>
    internal static FinalBossCoop? HeldBoss;

    /// <summary>
    /// True while the hold window runs. It uses real time, which does not slow with the game's time
    /// scale.
    /// </summary>
    internal static bool Holding => Time.realtimeSinceStartup < MarathonGuard.SuppressEndUntil;

    private static void Prefix(FinalBossCoop __instance)
    {
        try
        {
            var tem = __instance.Tem?.temEnum.ToString();
            // Every final boss death is reported, marathon or not, before the marathon check.
            RunReport.BossKilled(tem, Game.ElapsedTime);

            var data = MarathonState.Marathon(WaveOverrideService.StateOf(Game.CurrentStage));
            // Outside a marathon, with no finale time, the game's own ending runs untouched.
            if (data?.FinaleTime is not { } finaleAt) return;
            // Without a separate conclusion time the finale time is used. With a finale at 1800 s
            // and no conclusion time, kills from 1800 s on can conclude.
            var concludeAt = data.ConclusionTime ?? finaleAt;

            var elapsed = Game.ElapsedTime;
            var real = Time.realtimeSinceStartup;

            RecentDeaths[__instance.Pointer] = real;

            // Counts the other final bosses in the scene that are not dead; the dying one is
            // excluded by its pointer.
            var others = UnityEngine.Object.FindObjectsOfType<FinalBossCoop>().Count(o =>
                o.Pointer != __instance.Pointer && !o.IsDead);
            var isBase = FinaleTracker.IsBaseGalios(tem);
            if (isBase) FinaleTracker.GaliosDied();
            // A base Galios death is recorded and never concludes, so no Umbra count is taken for
            // it.
            var umbraOwed = isBase ? 0 : FinaleTracker.Pending();

            // At 1850 s with conclusion at 1800 s, no other final boss alive and no Umbra pending,
            // the run is won. The same kill at 1700 s holds the end.
            var conclude = elapsed >= concludeAt && others == 0 && !isBase && umbraOwed == 0;
            if (conclude)
            {
                RunReport.Victory();
                // Zero closes the hold, so the victory calls that follow pass the guards.
                MarathonGuard.SuppressEndUntil = 0f;
                HeldBoss = null;
            }
            else
            {
                // Each held death restarts a 20-second window of real time, and a later held death
                // replaces the stored boss.
                MarathonGuard.SuppressEndUntil = real + MarathonGuard.SuppressSeconds;
                HeldBoss = __instance;
            }

            SwarmKitLog.Info(
                $"Marathon (coop) : boss final tombé à {elapsed:0}s (conclusion dès {concludeAt}s, " +
                $"{others} autre(s) en vie, {umbraOwed} Umbra attendu(s)) → " +
                (conclude ? "victoire" : "partie maintenue"));
        }
        catch (Exception ex)
        {
            SwarmKitLog.Error(nameof(MarathonGuardCoop), ex);
        }
    }

    /// <summary>Une fin déclenchée pendant la tenue, à ne pas transmettre au groupe.</summary>
    internal static bool Refuse(string what)
    {
        // Outside the window nothing is refused and the original call goes ahead.
        if (!Holding) return false;
        SwarmKitLog.Info($"Marathon (coop) : {what} refusé (boss final tombé sans conclure).");
        return true;
    }

    /// <summary>
    /// Lance, côté serveur, les récompenses du boss final retenu.
    /// </summary>
    internal static void SpawnHeldRewards()
    {
        var boss = HeldBoss;
        // Cleared first, so a held boss's rewards are attempted at most once, even if the call
        // throws.
        HeldBoss = null;

        // On a client with no active server, the held boss is dropped without rewards.
        if (boss is null || !NetworkServer.active) return;

        try
        {
            boss.ServerSpawnBossRewards();
            SwarmKitLog.Info("Marathon (coop) : récompenses du boss final lancées.");
        }
        catch (Exception ex)
        {
            SwarmKitLog.Error("Récompenses du boss final (coop)", ex);
        }
    }
}
