/*
 * Exercises marathon mode across whole game runs on a shared game fixture, covering preference
 * texts, wave-data validation notes, match duration, final-boss demotion and the end-of-run
 * report. Each test starts runs with StartRun, advances game time with PlayUntil or Loader.Frame,
 * then asserts on game state, the shared Log and report files. Most assertions match exact French
 * log and report strings, so wording changes break them.
 */
using Il2CppContent;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppI2.Loc;
using MelonLoader;
using SwarmKit.Data.Services;
using SwarmKit.Marathon.Services;
using SwarmKit.Waves.Models;
using Xunit;

namespace SwarmKit.Marathon.Tests;

public sealed class RunTests : GameTest
{
    public RunTests(GameFixture fixture) : base(fixture) { }

    /// <summary>
    /// Counts FinalBoss templates in GameDb, so a drop to zero shows demotion and a return to the
    /// starting count shows restoration.
    /// </summary>
    private static int FinalBossTemplates() => GameDb.AllEnemies.Count(t => t.category == EnemyTemSo.EnemyCategory.FinalBoss);

    [Fact]
    public void GameReady_RegistersPreferenceTextsOnce_InTheFirstSource()
    {
        LanguageSourceData source = LocalizationManager.Sources[0];
        // Languages holds English at index 0 and French at index 1, as the pairs below show.
        Assert.Equal(["Marathon", "Marathon"], source.GetTermData("Mods/SwarmKit_Marathon/Name").Languages);
        Assert.Equal(["Run", "Partie"], source.GetTermData("Mods/SwarmKit_Marathon/Group/Partie").Languages);
        Assert.Equal(["Debug wave mode", "Mode debug des vagues"], source.GetTermData("Mods/SwarmKit_Marathon/DebugWaveMode/Name").Languages);
        // Index 1 is the French text, which must equal the preference entry's own description.
        Assert.Equal(Entry("SpreadBossAlerts").Description, source.GetTermData("Mods/SwarmKit_Marathon/SpreadBossAlerts/Description").Languages[1]);

        // Registering a second time must keep the same TermData instance, so existing terms are
        // left in place rather than replaced.
        TermData before = source.GetTermData("Mods/SwarmKit_Marathon/CoopProbe/Name");
        MarathonTexts.Register(MelonPreferences.GetCategory("SwarmKit_Marathon"));
        Assert.Same(before, source.GetTermData("Mods/SwarmKit_Marathon/CoopProbe/Name"));

        // With no sources, Register must log nothing containing "Traductions"; the source is put
        // back so later tests still find it.
        LocalizationManager.Sources.Clear();
        MarathonTexts.Register(MelonPreferences.GetCategory("SwarmKit_Marathon"));
        LocalizationManager.Sources.Add(source);
        Assert.DoesNotContain("Traductions", Log);
    }

    [Fact]
    public void StageApplied_PutsValidationErrorsAndWarningsIntoTheLoggedNotes()
    {
        // Top-level finaleTime and conclusionTime give both an old-format warning and an order
        // error, since 3000 comes before 3600.
        StartRun("Bourbier", waves: "{\"finaleTime\": 3600, \"conclusionTime\": 3000, \"bundles\": [{\"id\": 1}]}");
        Assert.Contains("Vagues de Bourbier : Bourbier : ancien format marathon (finaleTime, conclusionTime)", Log);
        Assert.Contains("Vagues de Bourbier : Bourbier : conclusionTime (3000) précède finaleTime (3600).", Log);

        // A string where a number belongs ("tard") makes the whole externalData.marathon block
        // unreadable.
        StartRun("Bourbier", waves: "{\"externalData\": {\"marathon\": {\"finaleTime\": \"tard\"}}, \"bundles\": [{\"id\": 1}]}");
        Assert.Contains("Vagues de Bourbier : Bourbier : externalData.marathon illisible", Log);
    }

    [Fact]
    public void RunStart_StretchesMatchDuration_BaseComesBackWithoutMarathon_TimerEndsTheRun()
    {
        Assert.Equal(1800, StartRun("Steppe", 900, Marathon(1000, 1200)).maxMatchDuration);
        // Without marathon data the base 900 comes back, so the stretched 1800 from the previous
        // run does not persist.
        Assert.Equal(900, StartRun("Steppe", 900).maxMatchDuration);

        StartRun("Steppe", 900, Marathon(1000));
        // Playing to 1601 must stop the run at about 1600, within 0.5.
        PlayUntil(1601);
        Assert.False(SwarmKit.Services.Game.IsRunning);
        Assert.Equal(1600f, SwarmKit.Services.Game.ElapsedTime, 0.5f);
    }

    [Fact]
    public void FinalBosses_DemotedDuringMarathon_RestoredBeforeFinale_AtRunEnd_AndOnSceneUnload()
    {
        int finals = FinalBossTemplates();
        StartRun("Falaise", waves: Marathon(100));
        Assert.Equal(0, FinalBossTemplates());
        // Still demoted at 94 but restored by 96, just ahead of the finale at 100.
        PlayUntil(94);
        Assert.Equal(0, FinalBossTemplates());
        PlayUntil(96);
        Assert.Equal(finals, FinalBossTemplates());
        Assert.Contains($"Marathon : {finals} boss final(aux) rétabli(s) (finale imminent).", Log);

        StartRun("Falaise", waves: Marathon(100));
        // Ending through the timer service restores the bosses after one frame.
        UnityEngine.Object.FindObjectOfType<Il2CppContent.Scripts.Zenject.Services.Timer.Scripts.TimerService>().EndGame();
        Loader.Frame();
        Assert.Equal(finals, FinalBossTemplates());
        Assert.Contains("(fin de partie)", Log);

        StartRun("Falaise", waves: Marathon(100));
        // Leaving the scene restores them with no extra frame.
        UnityEngine.SceneManagement.SceneManager.LoadScene("Menu");
        Assert.Equal(finals, FinalBossTemplates());
        Assert.Contains("(scène quittée)", Log);

        // A run without marathon data never demotes.
        StartRun("Falaise");
        Assert.Equal(finals, FinalBossTemplates());
    }

    [Fact]
    public void RunEnd_WritesReport_ToLogAndFile()
    {
        // Aohi in a wave at 10 is reported as a mini-boss with its glitch and XP drops.
        var boss = new Wave { StartTime = 10, Rounds = { new RoundElement { Tem = "Aohi", Units = 1, GlitchDrops = 1, XpDrops = 5 } } };
        StartRun("Delta", waves: Marathon(20, 30, new Wave { Rounds = { new RoundElement { Tem = "Pebbit", Units = 5 } } }, boss));
        GameHost.Spawn("Pebbit").OnDeathTrigger();
        PlayUntil(12);
        GameHost.Spawn("Aohi");
        PlayUntil(35);
        UnityEngine.Object.FindObjectOfType<Il2CppContent.Scripts.Instances.Entities.Enemies.Inheritors.Bosses.FinalBoss>().OnDeathTrigger();
        Loader.Frame();

        // Takes the newest report by write time, since earlier runs can leave other run-*.txt
        // files.
        string report = File.ReadAllText(new DirectoryInfo(Path.Combine("UserData", "SwarmKit", "Reports")).GetFiles("run-*.txt")
            .OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
        Assert.StartsWith("== Bilan de partie — Delta ==", report);
        Assert.Contains("Durée : 00:35 (finale prévu à 00:20) — fin : victoire (finale terminé)", report);
        Assert.Contains("Vagues lancées : 2 (dont 1 de boss)", report);
        Assert.Contains("Apparitions : 2 au total, 1/8 ennemis ordinaires distincts vus — absents : Sprigle,", report);
        Assert.Contains("Boss apparus : 1 (1 mini-boss, 0 boss final) — tués : 1", report);
        Assert.Contains("00:12  Aohi         MiniBoss  tué à 00:35", report);
        Assert.Contains("Glitchs lâchés par les boss : 1 ; orbes d'XP : 5", report);
        Assert.Contains("Glitchs lâchés par les boss : 1 ; orbes d'XP : 5", Log);
    }
}
