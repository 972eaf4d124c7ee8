/*
 * Demotes every enemy template whose category is FinalBoss to MiniBoss and records each one, then
 * later sets only those templates back to FinalBoss. The recorded list also marks whether a
 * demotion is in effect, so Demote and Restore are meant to alternate.
 */
using System.Collections.Generic;
using Il2CppContent.Scripts.Data_Management.Tems;
using SwarmKit.Data.Services;
using SwarmKit.Services;

namespace SwarmKit.Marathon.Services;

/// <summary>
/// Fait passer chaque boss final pour un mini-boss jusqu'au finale, puis le rétablit.
/// </summary>
internal static class MarathonCategories
{
    /// <summary>
    /// Holds exactly the templates that Demote changed, so Restore never touches a template that
    /// was already a MiniBoss.
    /// </summary>
    private static readonly List<EnemyTemSo> Demoted = new();

    internal static bool Active => Demoted.Count > 0;

    internal static void Demote()
    {
        // Calling Demote again does nothing while the first demotion stands. If the stage has no
        // final boss at all, Active stays false and the next call scans again.
        if (Active) return;

        foreach (var tem in GameDb.AllEnemies)
        {
            if (tem.category != EnemyTemSo.EnemyCategory.FinalBoss) continue;
            tem.category = EnemyTemSo.EnemyCategory.MiniBoss;
            Demoted.Add(tem);
        }

        SwarmKitLog.Info($"Marathon : {Demoted.Count} boss final(aux) traité(s) en mini-boss jusqu'au finale.");
    }

    internal static void Restore(string why)
    {
        if (!Active) return;

        foreach (var tem in Demoted)
            tem.category = EnemyTemSo.EnemyCategory.FinalBoss;

        SwarmKitLog.Info($"Marathon : {Demoted.Count} boss final(aux) rétabli(s) ({why}).");
        // Clearing the list makes Active false, so a later Demote rescans the templates.
        Demoted.Clear();
    }
}
