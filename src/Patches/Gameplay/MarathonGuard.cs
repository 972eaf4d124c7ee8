/*
 * Prefix on Player.OnFinalBossDefeated that decides, at each final boss death in a marathon stage,
 * whether the run ends now or is held. It logs the kill to the run report, reads the stage's
 * marathon timings, counts final bosses still alive and asks FinaleTracker how many Umbras are
 * pending. When the run is held, it opens a real-time window in SuppressEndUntil and stores the
 * boss in HeldBoss, which EndGameGuard and WinCinematicGuard read. On victory it clears both.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Instances.Entities.Enemies.Inheritors.Bosses;
using Il2CppContent.Scripts.Utils.Custom_EventArgs;
using SwarmKit.Marathon.Services;
using SwarmKit.Services;
using SwarmKit.WaveEditor.Services;
using UnityEngine;

namespace SwarmKit.Marathon.Patches.Gameplay;

/// <summary>
/// Mort d'un boss final pendant un marathon : victoire si le temps de
/// conclusion est atteint, qu'aucun autre boss final ne reste en vie et
/// qu'aucun Umbra n'est attendu. Sinon la fin de partie est retenue quelques
/// secondes (<see cref="EndGameGuard"/>, <see cref="WinCinematicGuard"/>) et
/// le boss est gardé pour lancer ses récompenses.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnFinalBossDefeated))]
internal static class MarathonGuard
{
    /// <summary>Jusqu'à quand (temps réel) la fin de partie est refusée.</summary>
    internal static float SuppressEndUntil;

    /// <summary>Boss final dont les récompenses restent à lancer.</summary>
    internal static FinalBoss? HeldBoss;

    /// <summary>
    /// Sets both the length of the hold window and how long a recorded death keeps a boss out of
    /// the count of survivors.
    /// </summary>
    internal const float SuppressSeconds = 20f;

    /// <summary>
    /// Maps the native pointer of each dead final boss to the real time of its death. Nothing in
    /// this class removes entries.
    /// </summary>
    private static readonly Dictionary<nint, float> RecentDeaths = new();

    private static void Prefix(DeathEventArgs deathEventArgs)
    {
        try
        {
            // The name is read from any dying EnemyTem before the marathon check, so the report
            // records the kill even on stages without marathon settings.
            var tem = deathEventArgs.Enemy is { } dead
                      && dead.TryCast<EnemyTem>() is { } dyingTem
                      && dyingTem.Tem is { } t
                ? t.temEnum.ToString()
                : null;
            RunReport.BossKilled(tem, Game.ElapsedTime);

            var data = MarathonState.Marathon(WaveOverrideService.StateOf(Game.CurrentStage));
            // Stages without a finaleTime return here and leave the game's normal ending
            // untouched.
            if (data?.FinaleTime is not { } finaleTime)
            {
                return;
            }
            // For example, finaleTime 3600 with no conclusionTime means victory is possible from
            // 3600 s on.
            var conclusionTime = data.ConclusionTime ?? finaleTime;

            Enemy? dying = deathEventArgs.Enemy;
            var boss = dying?.TryCast<FinalBoss>();
            if (dying == null || boss == null)
            {
                return;
            }
            var elapsed = Game.ElapsedTime;
            var real = Time.realtimeSinceStartup;
            // The death is stamped before the count. Bosses that died within the last 20 s may
            // still be found in the scene, and the stamp keeps them from being counted as alive.
            RecentDeaths[dying.Pointer] = real;

            var others = UnityEngine.Object.FindObjectsOfType<FinalBoss>().Count(
                b => b.Pointer != dying.Pointer
                     && !(RecentDeaths.TryGetValue(b.Pointer, out var diedAt)
                          && real - diedAt < SuppressSeconds));

            // A Galios death never gives victory and forces pending to 0, so the Umbra check is
            // skipped for it.
            var galios = FinaleTracker.IsBaseGalios(boss.Tem?.temEnum.ToString());
            if (galios)
            {
                FinaleTracker.GaliosDied();
            }
            var pending = galios ? 0 : FinaleTracker.Pending();

            // For example, at 3700 s with conclusionTime 3600, no other boss alive and nothing
            // pending, the run is won; at 3500 s it is held.
            var victory = elapsed >= conclusionTime && others == 0 && !galios && pending == 0;
            if (victory)
            {
                RunReport.Victory();
                SuppressEndUntil = 0f;
                HeldBoss = null;
            }
            else
            {
                // Each death that does not win restarts the 20 s window from now.
                SuppressEndUntil = Time.realtimeSinceStartup + SuppressSeconds;
                HeldBoss = boss;
            }
            SwarmKitLog.Info(
                $"Marathon : boss final tombé à {elapsed:0}s (conclusion dès {conclusionTime}s, {others} autre(s) en vie, {pending} Umbra attendu(s)) → "
                + (victory ? "victoire" : "partie maintenue"));
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("MarathonGuard", e);
        }
    }
}
