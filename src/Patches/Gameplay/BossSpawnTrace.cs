/*
 * Catches every enemy spawn, from both the solo EnemySpawner and the co-op EnemySpawnerCoop, and
 * sends it through one shared After step. After records the spawn in the run report, passes it to
 * the boss alerts and the finale tracker, and logs bosses plus the very first spawn. Exceptions
 * are caught and logged, so tracing never breaks the spawn itself.
 */
using System;
using HarmonyLib;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Instances.Spawners.Enemies;
using Il2CppContent.Scripts.Pooling.Enemies;
using Il2CppContent.Scripts.Utils.TemEnumHandler;
using SwarmKit.Marathon.Services;
using SwarmKit.Services;

namespace SwarmKit.Marathon.Patches.Gameplay;

/// <summary>
/// Note chaque apparition d'ennemi pour le bilan de partie, les alertes de boss et le suivi du finale.
/// </summary>
[HarmonyPatch(typeof(EnemySpawner), nameof(EnemySpawner.Spawn))]
internal static class BossSpawnTrace
{
    /// <summary>
    /// Counts every spawn attempt, failed ones included. It is never reset here, so the numbering
    /// carries on from one run to the next.
    /// </summary>
    private static int _spawns;

    private static void Postfix(EnemyPool.EnemySpawnData spawnData, EnemyTem __result) => After(spawnData, __result);

    internal static void After(EnemyPool.EnemySpawnData spawnData, EnemyTem? __result)
    {
        try
        {
            _spawns++;
            var tem = spawnData.Tem;
            // The run report only counts spawns that have a template and produced an enemy.
            if (tem is not null && __result is not null)
                RunReport.Spawned(tem, Game.ElapsedTime);
            // Boss alerts receive every attempt, including a failed one with a null result.
            BossAlerts.Spawned(__result, tem?.temEnum.ToString());
            // The finale tracker hears only about successful spawns, by enum name.
            if (__result is not null) FinaleTracker.UmbraSpawned(tem?.temEnum.ToString());

            // On ne journalise que les boss, et la toute première apparition.
            if ((tem is not null && tem.category != EnemyTemSo.EnemyCategory.Aux)
                || _spawns == 1)
                SwarmKitLog.Info(
                    $"Apparition #{_spawns} : {tem?.name} (catégorie {tem?.category}) à {Game.ElapsedTime:0}s → " +
                    (__result is null ? "ÉCHEC (null)" : __result.GetIl2CppType().Name));
        }
        catch (Exception ex)
        {
            SwarmKitLog.Error(nameof(BossSpawnTrace), ex);
        }
    }
}

/// <summary>Le chemin émetteur distant ne passe pas par <c>EnemySpawner.Spawn</c> ; trace dédiée.</summary>
[HarmonyPatch(typeof(EnemySpawnerCoop), nameof(EnemySpawnerCoop.Spawn))]
internal static class BossSpawnTraceCoop
{
    /// <summary>
    /// Uses the same After step as the solo postfix, so both paths are counted and logged the same
    /// way.
    /// </summary>
    private static void Postfix(EnemyPool.EnemySpawnData spawnData, EnemyTem? __result) =>
        BossSpawnTrace.After(spawnData, __result);
}
