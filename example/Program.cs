// The host's part: builds a marathon stage from the source stage it ships and writes it where the
// wave overrides are read, migrates a legacy stage file, then loads the mod as the loader does and
// starts the game.
using System.Text.Json;
using Il2CppContent;
using MelonLoader;
using SwarmKit.Marathon;
using SwarmKit.Marathon.Models;
using SwarmKit.Marathon.Services;
using SwarmKit.WaveEditor.Services;
using SwarmKit.Waves.Models;

StageWaves Load(string file) =>
    JsonSerializer.Deserialize<StageWaves>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)), StageWaves.JsonOptions)!;

void Save(string stageName, StageWaves stage)
{
    Directory.CreateDirectory(WaveOverrideService.OverrideDirectory);
    string path = Path.Combine(WaveOverrideService.OverrideDirectory, stageName + ".waves.json");
    File.WriteAllText(path, JsonSerializer.Serialize(stage, StageWaves.JsonOptions));
    MarathonData times = MarathonData.Read(stage)!;
    Console.WriteLine($"{path} : finaleTime {times.FinaleTime}, conclusionTime {times.ConclusionTime}, rushStart {times.RushStart}");
}

// Un marathon court : six minutes de jeu, un boss final toutes les trois minutes.
var options = new MarathonOptions { Minutes = 6, FinalBossEvery = 3, MiniBossEvery = 1, FinaleStageSeconds = 20, TailMinutes = 1, ShuffleSeed = 7 };
StageWaves marathon = MarathonBuilder.Build(Load("marais.source.json"), options);
Save("Marais", marathon);

StageWaves legacy = Load("ruines.legacy.json");
foreach (string line in MarathonData.Migrate(legacy)) Console.WriteLine("Migration : " + line);
Save("Ruines", legacy);

Loader.LoadMod(typeof(MarathonMod).Assembly);
GameHost.Boot();
Loader.Frame();
Loader.Shutdown();
