/*
 * Harmony prefix on TimerService.EndGame that refuses the game's ending while the real-time window
 * opened by MarathonGuard is still running, unless the local player is dead. Any exception lets
 * the ending run.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using SwarmKit.Services;
using UnityEngine;

namespace SwarmKit.Marathon.Patches.Gameplay;

/// <summary>
/// Garde-fou de <see cref="MarathonGuard"/> : refuse la fin de partie du jeu
/// pendant le délai ouvert à la mort d'un boss final, sauf si le joueur local
/// est mort.
/// </summary>
[HarmonyPatch(typeof(TimerService), nameof(TimerService.EndGame))]
internal static class EndGameGuard
{
    private static bool Prefix()
    {
        try
        {
            // SuppressEndUntil starts at 0 and is reset to 0 on victory, so outside a hold window
            // this check passes immediately.
            if (Time.realtimeSinceStartup >= MarathonGuard.SuppressEndUntil)
            {
                return true;
            }
            // The death screen has no way back, so blocking the ending here would leave the dead
            // player stuck.
            if (Game.LocalPlayer?.IsDead == true) // l'écran de mort, sans retour
            {
                return true;
            }
            SwarmKitLog.Info("Marathon : EndGame refusé (boss final tombé avant le finale).");
            return false;
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("EndGameGuard", e);
            return true;
        }
    }
}
