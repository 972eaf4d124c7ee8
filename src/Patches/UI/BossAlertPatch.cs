/*
 * Runs BossAlerts.OnSetData before every BossAlertWidget.SetData, passing the widget, the sender
 * and the enemy. As a Harmony prefix that returns bool, a false result skips the game's own
 * SetData.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.UI.Widgets.BossAlert.Scripts;
using Il2CppInterop.Runtime.InteropTypes;
using SwarmKit.Marathon.Services;

namespace SwarmKit.Marathon.Patches.UI;

/// <summary>
/// Fait passer chaque alerte de boss par <see cref="BossAlerts"/>.
/// </summary>
[HarmonyPatch(typeof(BossAlertWidget), nameof(BossAlertWidget.SetData))]
internal static class BossAlertPatch
{
    private static bool Prefix(BossAlertWidget __instance, Il2CppSystem.Object sender, EnemyTem enemyTem) =>
        BossAlerts.OnSetData(__instance, sender, enemyTem);
}
