// The host's part: builds a marathon stage from the source stage it ships and writes it where the
// wave overrides are read, migrates a legacy stage file, then loads the mod as the loader does and
// plays one run of the marathon stage: enemies and bosses spawn and fall, a final boss falls before
// the finale (the end is held), the last one after the conclusion time (victory).
using System.Text.Json;
using Il2CppContent;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using MelonLoader;
using SwarmKit.Marathon;
using SwarmKit.Marathon.Models;
using SwarmKit.Marathon.Services;
using SwarmKit.WaveEditor.Services;
using SwarmKit.Waves.Models;
using Object = UnityEngine.Object;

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

// Une partie du palier marathon : le temps de jeu avance image par image, comme dans le jeu.
GameHost.StartRun(new StageSo { name = "Marais", stageName = "Marais", maxMatchDuration = 300 });
var timer = Object.FindObjectOfType<TimerService>();
Loader.Frame();
Console.WriteLine($"Durée de partie du palier : {timer.Stage.maxMatchDuration} s");
void PlayUntil(float gameSeconds)
{
    while (timer.IsRunning && timer.ElapsedTime < gameSeconds) Loader.Frame(0.25f);
}
void Fight(string tem)
{
    EnemyTem enemy = GameHost.Spawn(tem);
    Loader.Run(2f);
    enemy.OnDeathTrigger();
    Loader.Frame();
}

MarathonData marathonTimes = MarathonData.Read(marathon)!;
var bossRounds = marathon.Bundles[0].Waves.SelectMany(w => w.Rounds.Where(r => r.XpDrops != null).Select(r => (w.StartTime, r.Tem, r.XpDrops))).ToList();
var miniBoss = bossRounds.First(b => b.XpDrops == MarathonBuilder.BossXpMini);
var finalBoss = bossRounds.First(b => b.XpDrops == MarathonBuilder.BossXpFinal && b.StartTime < marathonTimes.FinaleTime);

PlayUntil(5);
foreach (RoundElement round in marathon.Bundles[0].Waves[0].Rounds) Fight(round.Tem);
PlayUntil(miniBoss.StartTime + 1);
Fight(miniBoss.Tem);
// Un boss final qui tombe avant le finale : la fin de partie est retenue.
PlayUntil(finalBoss.StartTime + 1);
Fight(finalBoss.Tem);
Loader.Run(25f);
// Le dernier boss tombe après la conclusion, puis sa forme Umbra : victoire.
PlayUntil(marathonTimes.ConclusionTime!.Value + 5);
Fight(MarathonBuilder.FinaleLast);
Fight("GaliosUmbra");
Loader.Run(1f);
Loader.Shutdown();
