/*
 * When the player confirms leaving from the pause menu, sets DebugWaveMode.AllowLethal and logs
 * that invincibility is lifted. A cancelled exit changes nothing.
 */
using Il2CppContent.UI.Menus.Pause.Scripts;
using HarmonyLib;
using SwarmKit.Services;

namespace SwarmKit.Marathon.Patches.Gameplay;

[HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.ConfirmExitMenu))]
internal static class DebugExitPass
{
    private static void Prefix(bool exit)
    {
        if (!exit) return;
        DebugWaveMode.AllowLethal = true;
        SwarmKitLog.Info("Mode debug : sortie confirmée, invincibilité levée.");
    }
}
