/*
 * Drops a boss's loot when it dies: the glitches and XP orbs that its override element sets
 * (GlitchDrops, XpDrops), through the game's PickupSpawner, and counts them for the current run.
 * The element is the boss's round in the latest override wave already started.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Instances.Spawners.Pickups;
using SwarmKit.Services;
using SwarmKit.WaveEditor.Models;
using SwarmKit.Waves.Models;

namespace SwarmKit.WaveEditor.Services;

/// <summary>
/// Butin des boss des vagues surchargées, compté pour la partie en cours.
/// </summary>
public static class BossLoot
{
    /// <summary>Glitchs lâchés pendant la partie.</summary>
    public static int Drops { get; private set; }

    /// <summary>Orbes d'XP lâchées pendant la partie.</summary>
    public static int XpDrops { get; private set; }

    internal static void Reset() => Drops = XpDrops = 0;

    internal static void Died(Enemy enemy)
    {
        string tem = enemy.TryCast<EnemyTem>()?.Tem?.temEnum.ToString();
        OverrideState state = WaveOverrideService.StateOf(Game.CurrentStage);
        var spawner = Game.Resolve<PickupSpawner>();
        if (tem == null || state == null || spawner == null) return;
        RoundElement element = state.Entries.SelectMany(e => e.Bundle.Waves)
            .Where(w => w.StartTime <= Game.ElapsedTime).OrderBy(w => w.StartTime).SelectMany(w => w.Rounds)
            .LastOrDefault(r => string.Equals(r.Tem, tem, StringComparison.OrdinalIgnoreCase) && (r.GlitchDrops > 0 || r.XpDrops > 0));
        if (element == null) return;
        int glitches = element.GlitchDrops ?? 0;
        int xp = element.XpDrops ?? 0;
        if (glitches > 0) spawner.Spawn(PickupType.Glitch, glitches);
        if (xp > 0) spawner.Spawn(PickupType.Experience, xp);
        Drops += glitches;
        XpDrops += xp;
        SwarmKitLog.Info($"Butin de boss : {tem} lâche {glitches} glitch(s) et {xp} orbe(s) d'XP.");
    }
}

/// <summary>Chaque mort d'ennemi passe par <see cref="BossLoot"/>.</summary>
[HarmonyPatch(typeof(Enemy), nameof(Enemy.OnDeathTrigger))]
internal static class BossLootDrop
{
    private static void Postfix(Enemy __instance) => BossLoot.Died(__instance);
}
