/*
 * Polls the experience service on every Tick during a marathon run and logs each change of level,
 * of the level-up flag or of the blocker count. When level-ups stay refused with no menu open for
 * longer than a grace period, it forces them back on. The grace drops from four seconds to 0.3
 * while MarathonGuard.SuppressEndUntil is still ahead of real time. Reset should come before a new
 * run so the logging and the blocked timer start fresh.
 */
using System;
using SwarmKit.Marathon.Patches.Gameplay;
using SwarmKit.Services;
using SwarmKit.WaveEditor.Services;
using UnityEngine;

namespace SwarmKit.Marathon.Services;

/// <summary>
/// Débloque la montée de niveau quand elle reste bloquée sans menu ouvert pendant un marathon.
/// </summary>
internal static class MarathonXpGuard
{
    /// <summary>Durée tolérée de blocage avant de conclure qu'on y est.</summary>
    private const float GraceSeconds = 4f;

    /// <summary>
    /// Last values seen. Level -1 makes the first reading always count as a change and get logged.
    /// </summary>
    private static int _level = -1;
    private static int _blockers;
    private static bool _canLevelUp = true;
    /// <summary>
    /// Real time when the current block was first seen, or -1 when nothing is blocked.
    /// </summary>
    private static float _blockedSince = -1f;

    internal static void Reset() { _level = -1; _blockers = 0; _canLevelUp = true; _blockedSince = -1f; }

    /// <summary>
    /// Relève l'état de l'expérience et lève un blocage qui dure sans menu ouvert.
    /// </summary>
    internal static void Tick()
    {
        // Only stages whose marathon data has a finale time are watched.
        if (MarathonState.Marathon(WaveOverrideService.StateOf(Game.CurrentStage))?.FinaleTime is null) return;
        // The first ten seconds of game time are skipped.
        if (Game.ElapsedTime < 10f) return;

        var xp = Game.Resolve<Il2CppContent.Scripts.Zenject.Services.Experience.ExperienceService>();
        if (xp == null) return;

        try
        {
            var canLevelUp = xp.CanLevelUp;
            var blockers = xp._levelUpBlockers;
            var level = xp.Level;

            if (level != _level || canLevelUp != _canLevelUp || blockers != _blockers)
            {
                SwarmKitLog.Info(
                    $"Niveau {level} à {Game.ElapsedTime:0}s — niveaux possibles {canLevelUp}, blocages {blockers}.");
                _level = level;
                _canLevelUp = canLevelUp;
                _blockers = blockers;
            }

            // Counts as blocked when level-ups are refused or any blocker is counted, but only
            // while no menu is open; an open menu leaves the block alone.
            var blocked = (!canLevelUp || blockers > 0) && !AutoPick.AnyMenuOpen();
            var now = Time.realtimeSinceStartup;
            if (!blocked)
            {
                _blockedSince = -1f;
                return;
            }

            // The first blocked tick only starts the clock. For example, blocked at 100.0 s real
            // time, it is lifted on the first tick at or after 104.0 s, or at 100.3 s while the
            // end is held.
            if (_blockedSince < 0f) { _blockedSince = now; return; }

            // Pendant que la fin est retenue, on débloque presque aussitôt.
            var grace = now < MarathonGuard.SuppressEndUntil ? 0.3f : GraceSeconds;
            if (now - _blockedSince < grace) return;

            // Opens both fields and resets the timer, so a new block must wait a full grace period
            // again.
            xp.CanLevelUp = true;
            xp._levelUpBlockers = 0;
            _blockedSince = -1f;
            SwarmKitLog.Warn(
                $"Marathon : niveaux bloqués sans menu ouvert " +
                $"(possibles {canLevelUp}, blocages {blockers}) — débloqués.");
        }
        catch (Exception ex)
        {
            SwarmKitLog.Error(nameof(MarathonXpGuard), ex);
        }
    }
}
