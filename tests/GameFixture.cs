// Loads the mod once through the loader stand-in, as the game would, with a saved preferences
// file, and gives each test a new run of the stand-in game and the log it wrote.
using System.Text.Json;
using Il2CppContent;
using Il2CppContent.Scripts.Data_Management.Stages;
using MelonLoader;
using SwarmKit.Marathon;
using SwarmKit.WaveEditor.Services;
using SwarmKit.Waves.Models;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwarmKit.Marathon.Tests;

public sealed class GameFixture
{
    public static readonly StringWriter Log = new();
    public readonly string StartLog;
    public readonly Dictionary<string, bool> StartValues;

    public GameFixture()
    {
        Directory.CreateDirectory("UserData");
        File.WriteAllText(Path.Combine("UserData", "MelonPreferences.cfg"),
            "[SwarmKit_Marathon]\nDebugWaveMode = true\nSpreadBossAlerts = false\n");
        Console.SetOut(Log);
        Loader.LoadMod(typeof(MarathonMod).Assembly);
        GameHost.Boot();
        StartLog = Log.ToString();
        StartValues = MelonPreferences.GetCategory("SwarmKit_Marathon").Entries
            .OfType<MelonPreferences_Entry<bool>>().ToDictionary(e => e.Identifier, e => e.Value);
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
}

[Collection("game")]
public abstract class GameTest : IDisposable
{
    protected readonly GameFixture Fixture;

    protected GameTest(GameFixture fixture)
    {
        Fixture = fixture;
        GameFixture.Log.GetStringBuilder().Clear();
    }

    protected static string Log => GameFixture.Log.ToString();

    protected static int Count(string text) => Log.Split(text).Length - 1;

    protected static MelonPreferences_Entry<bool> Entry(string identifier) =>
        MelonPreferences.GetEntry<bool>("SwarmKit_Marathon", identifier);

    /// <summary>
    /// Back to the menu long enough for any hold of the last run to lapse, then a new run of that
    /// stage with that override (a StageWaves or raw JSON) or none, one frame in.
    /// </summary>
    protected static StageSo StartRun(string name, int duration = 1800, object waves = null, bool coop = false)
    {
        SceneManager.LoadScene("Menu");
        Loader.Frame(25f);
        Directory.CreateDirectory(WaveOverrideService.OverrideDirectory);
        string path = Path.Combine(WaveOverrideService.OverrideDirectory, name + ".waves.json");
        if (waves == null) File.Delete(path);
        else File.WriteAllText(path, waves as string ?? JsonSerializer.Serialize(waves, StageWaves.JsonOptions));
        var stage = new StageSo { name = name, stageName = name, maxMatchDuration = duration };
        GameHost.StartRun(stage, coop);
        Loader.Frame();
        return stage;
    }

    /// <summary>A marathon override with these times and the given waves.</summary>
    protected static StageWaves Marathon(int? finale, int? conclusion = null, params Wave[] waves)
    {
        var stage = new StageWaves { Replace = true, Bundles = { new WaveBundle { Id = 1, Waves = waves.ToList() } } };
        if (finale != null) stage.SetExternal(Models.MarathonData.Key, new Models.MarathonData { FinaleTime = finale, ConclusionTime = conclusion });
        return stage;
    }

    /// <summary>Frames until the run's game time reaches that second.</summary>
    protected static void PlayUntil(float gameSeconds)
    {
        var timer = UnityEngine.Object.FindObjectOfType<Il2CppContent.Scripts.Zenject.Services.Timer.Scripts.TimerService>();
        while (timer.IsRunning && timer.ElapsedTime < gameSeconds) Loader.Frame(0.5f);
    }

    public void Dispose()
    {
        foreach ((string identifier, bool value) in Fixture.StartValues) Entry(identifier).Value = value;
        if (UnityEngine.Time.timeScale != 1f) UnityEngine.Time.timeScale = 1f;
    }
}
