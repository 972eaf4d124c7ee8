/*
 * Exercises the mod's debug options end to end, with tests that move frame by frame and in
 * game-time steps through the loader. Each test sets preference entries, starts a run of a stage,
 * and then drives menus, chests, damage, keys or network calls. It then asserts on both game state
 * and the text the mod logged. The shared log is cleared when each test is built, and Dispose puts
 * every boolean entry back to its value at load. Entries a test changes therefore do not leak into
 * the next one.
 */
using Il2CppContent;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Zenject.Services.CombatResolver;
using Il2CppContent.Scripts.Zenject.Systems.UI;
using Il2CppContent.UI.Menus.Pause.Scripts;
using Il2CppContent.UI.Widgets.Chest.Scripts;
using Il2CppMultiplayer.Scripts.Instances.Enemies;
using MelonLoader;
using SwarmKit.Services;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SwarmKit.Marathon.Tests;

public sealed class DevTests : GameTest
{
    public DevTests(GameFixture fixture) : base(fixture) { }

    /// <summary>
    /// Looked up at each access rather than cached, so it always finds the InGameUISystem live when
    /// read, including after StartRun loads a new scene.
    /// </summary>
    private static InGameUISystem Ui => Object.FindObjectOfType<InGameUISystem>();

    [Fact]
    public void AutoMode_PicksLevelUpAndGlitchCards_SkipsChest_AndReportsThem()
    {
        Entry("DebugAutoRewards").Value = true;
        StartRun("Foret");
        Ui.LevelUpMenuController.Display();
        // The menu is still open after 1.1 s and gone by 2.4 s. The log shows that the second
        // attempt set the selected perk.
        Loader.Run(1.1f);
        Assert.True(Ui.LevelUpMenuController.IsDisplayed);
        Loader.Run(1.3f);
        Assert.False(Ui.LevelUpMenuController.IsDisplayed);
        Assert.Contains("tentative 2 — validation (SelectedPerk posé)", Log);

        Ui.GlitchMenuController.Display();
        Loader.Run(1.3f);
        Assert.False(Ui.GlitchMenuController.IsDisplayed);

        var chest = Object.FindObjectOfType<ChestWidget>();
        chest.Show(PickupType.Glitch, PickupType.Experience);
        // After 7.5 s the chest has been told to skip but is still shown. It closes within the
        // next second.
        Loader.Run(7.5f);
        Assert.True(chest.AutoSkip);
        Assert.True(chest.IsActive);
        Loader.Run(1f);
        Assert.False(chest.IsActive);
        // Two pickups were shown (Glitch and Experience), and the log reports two collected
        // against zero before.
        Assert.Contains("ramassés 2 (avant : 0)", Log);

        // Ending the game takes one frame to produce the summary. That summary counts the one
        // level-up menu and the one chest handled during the run.
        Game.Timer.EndGame();
        Loader.Frame();
        Assert.Contains("Récompenses : 1 menu(s) de niveau, ", Log);
        Assert.Contains("et 1 coffre(s) traités automatiquement", Log);
    }

    [Fact]
    public void AutoMode_ClosesResistingMenusAtTheirLastTry_CountsAStuckChestOnce()
    {
        Entry("DebugAutoRewards").Value = true;
        StartRun("Foret");
        // With this Display argument the menu does not give way to automatic picks. It is still
        // open at 8.1 s and closed by 8.3 s. The log shows the fifth try fell back to the API with
        // an empty argument list and the eighth try asked for closing.
        Ui.LevelUpMenuController.Display(0);
        Loader.Run(8.1f);
        Assert.True(Ui.LevelUpMenuController.IsDisplayed);
        Loader.Run(0.2f);
        Assert.False(Ui.LevelUpMenuController.IsDisplayed);
        Assert.Contains("le menu #", Log);
        Assert.Contains("résiste après 8 tentatives ; fermeture demandée.", Log);
        Assert.Contains("tentative 5 — repli API ()", Log);

        Ui.GlitchMenuController.Display(0);
        // The glitch menu gives up sooner: it is open at 5.6 s, closed by 5.8 s, and logged as
        // resisting after 4 tries.
        Loader.Run(5.6f);
        Assert.True(Ui.GlitchMenuController.IsDisplayed);
        Loader.Run(0.2f);
        Assert.False(Ui.GlitchMenuController.IsDisplayed);
        Assert.Contains("résiste après 4 tentatives ; fermeture demandée.", Log);

        // A chest shown with no pickups never closes. Counting exactly one of each message over 30
        // s shows the skip is requested once and the "stays displayed" line is not repeated every
        // frame.
        Object.FindObjectOfType<ChestWidget>().Show();
        Loader.Run(30f);
        Assert.Equal(1, Count("saut automatique demandé (une fois)"));
        Assert.Equal(1, Count("reste affiché ; aucune autre action"));
    }

    [Fact]
    public void F8_ResumesTimerAndTimeScale_WithAutoModeOff()
    {
        // DebugAutoRewards is left at its loaded value here. F8 must undo both timer pauses and a
        // zero time scale within one frame.
        StartRun("Foret");
        Game.Timer.Pause();
        Game.Timer.LightPause();
        Time.timeScale = 0f;
        Input.PressKey(KeyCode.F8);
        Loader.Frame();
        Assert.False(Game.Timer.IsPaused);
        Assert.Equal(1f, Time.timeScale);
        Assert.Contains("Déblocage (F8) : temps relancé (en pause : False).", Log);
    }

    [Fact]
    public void DebugWaveMode_SkipsDamage_ButForKillExitAndOverkill_UntilNextScene()
    {
        Entry("DebugWaveMode").Value = true;
        StartRun("Marais");
        var player = Object.FindObjectOfType<LocalPlayer>();
        // Even 999,999 damage is ignored while the mode is on. Health stays at its full 100.
        player.TakeDamage(999_999f, CombatResolverService.CombatTextType.Normal, 1);
        Assert.Equal(100f, player.health);
        // Answering no on the exit menu keeps damage skipped. Answering yes lets the next hit
        // through, leaving 90.
        Object.FindObjectOfType<PauseMenu>().ConfirmExitMenu(false);
        player.TakeDamage(10f, CombatResolverService.CombatTextType.Normal, 1);
        Assert.Equal(100f, player.health);
        Object.FindObjectOfType<PauseMenu>().ConfirmExitMenu(true);
        player.TakeDamage(10f, CombatResolverService.CombatTextType.Normal, 1);
        Assert.Equal(90f, player.health);

        StartRun("Marais");
        player = Object.FindObjectOfType<LocalPlayer>();
        // A new scene brings skipping back. 999,999 damage was ignored but 1,000,000 kills, so the
        // overkill cut lies between them.
        player.TakeDamage(10f, CombatResolverService.CombatTextType.Normal, 1);
        Assert.Equal(100f, player.health);
        player.TakeDamage(1_000_000f, CombatResolverService.CombatTextType.Normal, 1);
        Assert.True(player.IsDead);

        StartRun("Marais");
        player = Object.FindObjectOfType<LocalPlayer>();
        // Kill still works while the mode is on, and with the entry off a normal hit leaves 90.
        player.Kill();
        Assert.True(player.IsDead);
        Entry("DebugWaveMode").Value = false;
        StartRun("Marais");
        Object.FindObjectOfType<LocalPlayer>().TakeDamage(10f, CombatResolverService.CombatTextType.Normal, 1);
        Assert.Equal(90f, Object.FindObjectOfType<LocalPlayer>().health);
    }

    [Fact]
    public void CoopProbe_PatchesTargets_WritesSnapshotsAndFilteredTraces_AndTheSummary()
    {
        Entry("CoopProbe").Value = true;
        StartRun("Port", coop: true);
        // Enabling the probe before the run makes it patch its targets at the start and log both a
        // count and a start snapshot.
        Assert.Contains("Sonde coop : 63 méthode(s) sondée(s), 0 échec(s).", Log);
        Assert.Contains("Instantané (début de partie) : scène=Port IsCoop=True ; Mirror serveur=True", Log);

        var net = GameHost.Spawn("Pebbit").GetComponent<EnemyNetworkBehaviour>();
        // The trace is thinned per method. The 100 RpcHeal calls leave 7 lines, including the one
        // for call #100. All 10 RpcUpdateMaxHealth calls are traced, but only 6 of the 10
        // CmdUpdateMaxHealth calls.
        for (int i = 0; i < 100; i++) net.RpcHeal(1f);
        for (int i = 0; i < 10; i++) net.RpcUpdateMaxHealth(750.5f);
        for (int i = 0; i < 10; i++) net.CmdUpdateMaxHealth(400f);
        Assert.Equal(7, Count("EnemyNetworkBehaviour.RpcHeal #"));
        Assert.Contains("EnemyNetworkBehaviour.RpcHeal #100 (réseau S id=0) — amount=1", Log);
        Assert.Equal(10, Count("EnemyNetworkBehaviour.RpcUpdateMaxHealth #"));
        Assert.Equal(6, Count("EnemyNetworkBehaviour.CmdUpdateMaxHealth #"));
        Assert.Contains("EnemySpawnerCoop.Spawn #1 — tem=Pebbit cat=Aux", Log);

        // Running 31 s produces a periodic snapshot. The end-of-game summary counts every RpcHeal
        // call (100), not just the traced ones.
        Loader.Run(31f);
        Assert.Contains("Instantané (périodique)", Log);
        Game.Timer.EndGame();
        Loader.Frame();
        Assert.Contains("Instantané (fin de partie)", Log);
        Assert.Contains("EnemyNetworkBehaviour.RpcHeal=100 ;", Log);

        // Picks the most recently written sonde-*.log file. Opening it with FileShare.ReadWrite
        // lets the read succeed while the file is still open for writing.
        string file = new DirectoryInfo(Path.Combine("UserData", "SwarmKit", "Coop")).GetFiles("sonde-*.log")
            .OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        string written = reader.ReadToEnd();
        Assert.StartsWith("Sonde coop — ", written);
        Assert.Contains("EnemyNetworkBehaviour.RpcHeal #100", written);
        Assert.Contains("Appels comptés pendant la partie : ", written);
    }
}
