/*
 * Tests MarathonBuilder, which turns a one-bundle stage into a marathon. The tests check the
 * stored times, the finale rounds, the stripping of source bosses, XP on boss rounds, wave
 * ordering, determinism per shuffle seed, division by pace with grid snapping, and the RushStart
 * rule. Source gives three waves at 0, 30 and 60 s, with Galios at 60. Short builds six-minute
 * options whose numbers the expected values below are traced from.
 */
using System.Text.Json;
using SwarmKit.Marathon.Models;
using SwarmKit.Marathon.Services;
using SwarmKit.Waves.Models;
using Xunit;

namespace SwarmKit.Marathon.Tests;

public sealed class MarathonBuilderTests
{
    private static StageWaves Source() => new()
    {
        Bundles =
        {
            new WaveBundle
            {
                Id = 4,
                Waves =
                {
                    new Wave { StartTime = 0, Rounds = { new RoundElement { Tem = "Pebbit", Units = 8, Repetitions = 3, TimeRate = 2 } } },
                    new Wave { StartTime = 30, Rounds = { new RoundElement { Tem = "Thornback", Units = 3 }, new RoundElement { Tem = "Magmut", Units = 1 } } },
                    new Wave { StartTime = 60, Rounds = { new RoundElement { Tem = "Galios", Units = 1 } } },
                },
            },
        },
    };

    private static MarathonOptions Short(float pace = 1f, int seed = 3) => new()
    {
        Minutes = 6, FinalBossEvery = 3, MiniBossEvery = 1, FinaleStageSeconds = 20, TailMinutes = 1,
        Pace = pace, GridSeconds = 20, ShuffleSeed = seed,
    };

    private static IEnumerable<(int At, RoundElement Round)> Rounds(StageWaves stage) =>
        stage.Bundles.Single().Waves.SelectMany(w => w.Rounds.Select(r => (w.StartTime, r)));

    [Fact]
    public void Build_TurnsStageIntoMarathon_WithFinaleAndTimes()
    {
        StageWaves built = MarathonBuilder.Build(Source(), Short());
        // Round-trips through JSON so the checks apply to what would be written to a file.
        StageWaves read = JsonSerializer.Deserialize<StageWaves>(JsonSerializer.Serialize(built, StageWaves.JsonOptions), StageWaves.JsonOptions)!;

        MarathonData times = MarathonData.Read(read)!;
        // 6 minutes gives a finale at 360 s. One tail minute puts the conclusion at 420. The last
        // three-minute final-boss mark before the end gives a rush start of 180.
        Assert.Equal((360, 420, 180), (times.FinaleTime, times.ConclusionTime, times.RushStart));
        Assert.Equal(4, read.Bundles.Single().Id);
        var rounds = Rounds(read).ToList();
        Assert.Equal(MarathonBuilder.FinaleOpeners, rounds.Where(x => x.At == 360 && x.Round.XpDrops != null).Select(x => x.Round.Tem));
        // Finale steps are FinaleStageSeconds apart: openers at 360, the duo at 380 with 2 units
        // each, and the last boss at 400.
        Assert.All(rounds.Where(x => x.At == 380 && x.Round.XpDrops != null), x => Assert.Equal(2, x.Round.Units));
        Assert.Equal(MarathonBuilder.FinaleDuo, rounds.Where(x => x.At == 380 && x.Round.XpDrops != null).Select(x => x.Round.Tem));
        RoundElement last = rounds.Single(x => x.At == 400 && x.Round.Tem == MarathonBuilder.FinaleLast).Round;
        Assert.Equal((3, "Luma", MarathonBuilder.FinaleLastBoost, MarathonBuilder.BossXpFinal), (last.Units, last.Skin, last.StatBoost!.Value, last.XpDrops!.Value));
    }

    [Fact]
    public void Build_StripsSourceBosses_BossRoundsCarryXp_OrdersIds_AndRepeatsWithSameSeed()
    {
        StageWaves built = MarathonBuilder.Build(Source(), Short());
        var bosses = new HashSet<string>(MarathonBuilder.MiniBosses.Concat(MarathonBuilder.FinalBosses));
        var rounds = Rounds(built).ToList();

        Assert.All(rounds.Where(x => bosses.Contains(x.Round.Tem)), x => Assert.NotNull(x.Round.XpDrops));
        Assert.All(rounds.Where(x => x.Round.XpDrops != null), x => Assert.Contains(x.Round.Tem, bosses));
        Assert.Equal(MarathonBuilder.BossXpMini, rounds.First(x => MarathonBuilder.MiniBosses.Contains(x.Round.Tem)).Round.XpDrops);
        // No boss round lands before 60 s, so Galios from the source is not carried into the early
        // waves.
        Assert.DoesNotContain(rounds, x => x.At < 60 && bosses.Contains(x.Round.Tem));

        List<Wave> waves = built.Bundles.Single().Waves;
        // Ids run 1..n, start indexes 0..n-1, and start times ascend.
        Assert.Equal(Enumerable.Range(1, waves.Count), waves.Select(w => w.Id));
        Assert.Equal(Enumerable.Range(0, waves.Count), waves.Select(w => w.StartIndex));
        Assert.Equal(waves.Select(w => w.StartTime).OrderBy(t => t), waves.Select(w => w.StartTime));

        string Json(StageWaves s) => JsonSerializer.Serialize(s, StageWaves.JsonOptions);
        // The same seed gives identical JSON, while seed 4 gives a different build.
        Assert.Equal(Json(built), Json(MarathonBuilder.Build(Source(), Short())));
        Assert.NotEqual(Json(built), Json(MarathonBuilder.Build(Source(), Short(seed: 4))));

        MarathonOptions chaos = Short();
        chaos.ChaosFromMinutes = 3;
        // With chaos from minute 3, the final-boss round at 180 s is Yowlar.
        Assert.Equal("Yowlar", Rounds(MarathonBuilder.Build(Source(), chaos)).Single(x => x.At == 180 && x.Round.XpDrops == MarathonBuilder.BossXpFinal).Round.Tem);
    }

    [Fact]
    public void Build_DividesTimesByPace_AndSnapsToTheGrid()
    {
        StageWaves built = MarathonBuilder.Build(Source(), Short(pace: 1.5f));

        MarathonData times = MarathonData.Read(built)!;
        // Pace 1.5 divides every time: 360 becomes 240, 420 becomes 280, and 180 becomes 120.
        Assert.Equal((240, 280, 120), (times.FinaleTime, times.ConclusionTime, times.RushStart));
        // The 20 s grid over pace 1.5 is about 13.3, and every start lands on a multiple of 13.
        Assert.All(built.Bundles.Single().Waves, w => Assert.Equal(0, w.StartTime % 13));
    }

    [Fact]
    public void RushStart_IsLastFinalBossMinuteBeforeTheEnd()
    {
        // 60 minutes with a boss every 15 gives minute 45, so 2700. At 15 or 1 minute there is no
        // mark strictly before the end, so int.MaxValue. With every at 0, 3 minutes gives minute
        // 2, so 120.
        Assert.Equal(2700, new MarathonOptions { Minutes = 60, FinalBossEvery = 15 }.RushStart);
        Assert.Equal(int.MaxValue, new MarathonOptions { Minutes = 15, FinalBossEvery = 15 }.RushStart);
        Assert.Equal(120, new MarathonOptions { Minutes = 3, FinalBossEvery = 0 }.RushStart);
        Assert.Equal(int.MaxValue, new MarathonOptions { Minutes = 1, FinalBossEvery = 1 }.RushStart);
    }
}
