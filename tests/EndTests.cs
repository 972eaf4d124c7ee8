/*
 * Tests how a marathon run decides when to end. A final boss that dies before the conclusion time
 * is held off: EndGame, the victory cinematic, and in co-op the victory command, RPC and menu are
 * all refused. Boss-chest rewards spawn once at that point. After the conclusion time, with no
 * other final boss alive and no Umbra expected, a final boss death gives victory. Each test writes
 * a Marathon(finale, conclusion) override through StartRun and drives time with PlayUntil or
 * Loader.Run. Other tests cover the spread-out boss alert queue and the XP guard.
 */
using Il2CppContent;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Entities.Enemies.Inheritors.Bosses;
using Il2CppContent.Scripts.Instances.Spawners.Pickups;
using Il2CppContent.Scripts.Zenject.Services.Experience;
using Il2CppContent.Scripts.Zenject.Systems.UI;
using Il2CppContent.UI.Widgets.BossAlert.Scripts;
using Il2CppMultiplayer.Scripts.Gameplay;
using MelonLoader;
using SwarmKit.Services;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SwarmKit.Marathon.Tests;

public sealed class EndTests : GameTest
{
    public EndTests(GameFixture fixture) : base(fixture) { }

    /// <summary>
    /// Counts BossChest pickups the spawner made, giving 0 when it made none.
    /// </summary>
    private static int Rewards() => Object.FindObjectOfType<PickupSpawner>().Spawned.GetValueOrDefault(PickupType.BossChest);

    private static string Alert => Object.FindObjectOfType<BossAlertWidget>().bossName;

    [Fact]
    public void SoloGuard_HoldsEarlyFinalBossDeath_SpawnsRewardsOnce_ThenWinsAfterConclusion()
    {
        // Finale at 60 s and conclusion at 80 s, so a final boss death at 10 s falls before the
        // conclusion and the run is held. Two EndGame refusals are logged, and exactly one chest
        // spawns.
        StartRun("Volcan", waves: Marathon(60, 80));
        PlayUntil(10);
        GameHost.Spawn("Aohi").OnDeathTrigger();
        Game.Timer.EndGame();
        Loader.Frame();

        Assert.True(Game.IsRunning);
        Assert.Contains("(conclusion dès 80s, 0 autre(s) en vie, 0 Umbra attendu(s)) → partie maintenue", Log);
        Assert.Contains("Cinématique HistoryGameWin demandée → refusée (marathon).", Log);
        Assert.Equal(2, Count("Marathon : EndGame refusé"));
        Assert.DoesNotContain("PlayCinematic(HistoryGameWin)", Log);
        Assert.Equal(1, Rewards());

        // At 85 s the conclusion has passed, so the next final boss death wins. The reward count
        // stays at 1, so victory adds no second chest.
        PlayUntil(85);
        GameHost.Spawn("Oceara").OnDeathTrigger();
        Loader.Frame();
        Assert.False(Game.IsRunning);
        Assert.Contains("→ victoire", Log);
        Assert.Contains("PlayCinematic(HistoryGameWin) appelée.", Log);
        Assert.Contains("fin : victoire (finale terminé)", Log);
        Assert.Equal(1, Rewards());
    }

    [Fact]
    public void SoloGuard_EndGoesThroughAfterTheWindow_AndAtOnceForADeadPlayer()
    {
        // With no conclusion given, the hold after the boss dies at 0 s still refuses EndGame at
        // 19 s but lets it through by 20.5 s.
        StartRun("Volcan", waves: Marathon(60));
        GameHost.Spawn("Aohi").OnDeathTrigger();
        Loader.Run(19f);
        Game.Timer.EndGame();
        Assert.True(Game.IsRunning);
        Loader.Run(1.5f);
        Game.Timer.EndGame();
        Assert.False(Game.IsRunning);

        StartRun("Volcan", waves: Marathon(60));
        GameHost.Spawn("Aohi").OnDeathTrigger();
        // A dead player ends a held run within one frame, logged at 00:00.
        Game.LocalPlayer.Kill();
        Loader.Frame();
        Assert.False(Game.IsRunning);
        Assert.Contains("— fin : mort du joueur à 00:00", Log);
    }

    [Fact]
    public void SoloGuard_HoldsWhileAnotherFinalBossLives_AndSpawnsNoRewardsWhenOff()
    {
        // With rewards off, no chest spawns. A boss dying at 20 s, already past the 10 s
        // conclusion, is still held while another final boss lives.
        Entry("MarathonBossRewards").Value = false;
        StartRun("Volcan", waves: Marathon(10));
        PlayUntil(20);
        FinalBoss first = (FinalBoss)GameHost.Spawn("Aohi");
        GameHost.Spawn("Oceara");
        first.OnDeathTrigger();
        Assert.Contains("1 autre(s) en vie, 0 Umbra attendu(s)) → partie maintenue", Log);
        Assert.Contains("Marathon : récompenses du boss final désactivées.", Log);
        Assert.Equal(0, Rewards());

        Loader.Frame();
        // Once no other final boss is counted alive, the next death gives victory at once.
        Object.FindObjectOfType<FinalBoss>().OnDeathTrigger();
        Assert.Contains("0 autre(s) en vie, 0 Umbra attendu(s)) → victoire", Log);
        Assert.False(Game.IsRunning);
    }

    [Fact]
    public void CoopGuard_RefusesVictoryCommandRpcAndMenuWhileHeld_ServerSpawnsRewards()
    {
        // Only a finale of 60 s is given, and the log shows the conclusion taken as that same 60
        // s. In co-op the held end refuses the command, the RPC and the victory menu, while the
        // rewards still spawn.
        StartRun("Glacier", waves: Marathon(60), coop: true);
        PlayUntil(10);
        GameHost.Spawn("Aohi").OnDeathTrigger();
        Object.FindObjectOfType<GameSystemCoop>().RpcGameVictory();
        Loader.Frame();

        Assert.True(Game.IsRunning);
        Assert.Contains("Marathon (coop) : boss final tombé à 10s (conclusion dès 60s, 0 autre(s) en vie, 0 Umbra attendu(s)) → partie maintenue", Log);
        Assert.Contains("Marathon (coop) : CmdGameVictory refusé", Log);
        Assert.Contains("Marathon (coop) : RpcGameVictory refusé", Log);
        Assert.Contains("Marathon (coop) : menu de victoire refusé", Log);
        Assert.Contains("Marathon (coop) : récompenses du boss final lancées.", Log);
        Assert.Equal(1, Rewards());

        PlayUntil(65);
        GameHost.Spawn("Oceara").OnDeathTrigger();
        Loader.Frame();
        Assert.Contains("→ victoire", Log);
        Assert.False(Game.IsRunning);
    }

    [Fact]
    public void Finale_GaliosNeverWins_UmbraSeenSpawningContinuesTheFight()
    {
        // Galios dying past the conclusion does not end the run. Only the GaliosUmbra death 2 s
        // later gives victory.
        StartRun("Sanctuaire", waves: Marathon(10, 20));
        PlayUntil(30);
        GameHost.Spawn("Galios").OnDeathTrigger();
        Assert.True(Game.IsRunning);
        Loader.Run(2f);
        GameHost.Spawn("GaliosUmbra").OnDeathTrigger();
        Loader.Frame();
        Assert.False(Game.IsRunning);
        Assert.Contains("fin : victoire", Log);
    }

    [Fact]
    public void Finale_UmbraPendingHoldsAnotherKill_UmbraFoundInSceneCounts_WindowLapses()
    {
        StartRun("Sanctuaire", waves: Marathon(10, 20));
        PlayUntil(30);
        GameHost.Spawn("Galios").OnDeathTrigger();
        // Galios's death leaves one Umbra expected, so even another final boss's death is held.
        GameHost.Spawn("Aohi").OnDeathTrigger();
        Assert.Contains("0 autre(s) en vie, 1 Umbra attendu(s)) → partie maintenue", Log);
        // An Umbra made by hand rather than spawned is still picked up from the scene after a
        // frame, and its death ends the run.
        var umbra = new GameObject("GaliosUmbra").AddComponent<FinalBoss>();
        umbra.Tem = EnemyTemSo.Get("GaliosUmbra");
        Loader.Frame();
        umbra.OnDeathTrigger();
        Assert.False(Game.IsRunning);

        StartRun("Sanctuaire", waves: Marathon(10, 20));
        PlayUntil(30);
        GameHost.Spawn("Galios").OnDeathTrigger();
        // With no Umbra showing up for 21 s, the wait lapses and the next final boss death wins
        // with none expected.
        Loader.Run(21f);
        GameHost.Spawn("Aohi").OnDeathTrigger();
        Assert.Contains("0 Umbra attendu(s)) → victoire", Log);
    }

    [Fact]
    public void BossAlerts_QueuedWhileOneShows_ReplayedWhenFree_OneWaitingPerName()
    {
        Entry("SpreadBossAlerts").Value = true;
        StartRun("Arene");
        GameHost.Spawn("Aohi");
        GameHost.Spawn("Oceara");
        // A second Oceara while one is already waiting is not queued again; one waiting alert per
        // name.
        GameHost.Spawn("Oceara");
        Assert.Equal("Aohi", Alert);
        Assert.Equal(1, Count("« Oceara » mise en file"));

        // Aohi's alert is still up at 3.9 s, and Oceara's replaces it by 4.2 s.
        Loader.Run(3.9f);
        Assert.Equal("Aohi", Alert);
        Loader.Run(0.3f);
        Assert.Equal("Oceara", Alert);
        Loader.Run(10f);
        Assert.Equal(1, Count("« Oceara » affichée"));
    }

    [Fact]
    public void BossAlerts_MarathonFinalBossGetsItsOwnAlert_GameAlertsPassWhenOff()
    {
        Entry("SpreadBossAlerts").Value = true;
        StartRun("Arene", waves: Marathon(600));
        Loader.Run(5f);
        // The marathon's own alert for Yowlar appears between 1.4 and 1.6 s after the spawn.
        GameHost.Spawn("Yowlar");
        Loader.Run(1.4f);
        Assert.NotEqual("Yowlar", Alert);
        Loader.Run(0.2f);
        Assert.Equal("Yowlar", Alert);

        Entry("SpreadBossAlerts").Value = false;
        StartRun("Arene");
        int queued = Count("mise en file");
        // With the option off, alerts pass straight to the widget, so the last spawn shows and
        // nothing new is queued.
        GameHost.Spawn("Aohi");
        GameHost.Spawn("Nessla");
        Assert.Equal("Nessla", Alert);
        Assert.Equal(queued, Count("mise en file"));

        Entry("SpreadBossAlerts").Value = true;
        // Destroying the widget drops it from the live list, so the widget Alert finds after Boot
        // must be a new one. The marathon alert still reaches it.
        Object.Destroy(Object.FindObjectOfType<BossAlertWidget>().gameObject);
        GameHost.Boot();
        StartRun("Arene", waves: Marathon(600));
        GameHost.Spawn("Yowlar");
        Loader.Run(1.6f);
        Assert.Equal("Yowlar", Alert);
    }

    [Fact]
    public void XpGuard_UnblocksRefusedLevelUpsWithNoMenuOpen_AfterTheGraceTime()
    {
        StartRun("Plaine", waves: Marathon(600));
        PlayUntil(11);
        var xp = Object.FindObjectOfType<ExperienceService>();
        // Level-ups refused with no menu open stay blocked at 3.9 s and are released by 4.2 s.
        xp.CanLevelUp = false;
        Loader.Run(3.9f);
        Assert.False(xp.CanLevelUp);
        Loader.Run(0.3f);
        Assert.True(xp.CanLevelUp);
        Assert.Contains("Marathon : niveaux bloqués sans menu ouvert (possibles False, blocages 0) — débloqués.", Log);
    }

    [Fact]
    public void XpGuard_LeavesAnOpenMenuAlone_AndUnblocksFastWhileTheEndIsHeld()
    {
        StartRun("Plaine", waves: Marathon(600));
        PlayUntil(11);
        var xp = Object.FindObjectOfType<ExperienceService>();
        var menu = Object.FindObjectOfType<InGameUISystem>().LevelUpMenuController;
        // A blocker set while a level-up menu is open survives 6 s untouched. Once a final boss
        // death holds the end, it is cleared within 0.5 s.
        xp._levelUpBlockers = 1;
        menu.Display();
        Loader.Run(6f);
        Assert.Equal(1, xp._levelUpBlockers);
        menu.OnCloseButtonClicked();

        GameHost.Spawn("Aohi").OnDeathTrigger();
        Loader.Run(0.5f);
        Assert.Equal(0, xp._levelUpBlockers);
    }
}
