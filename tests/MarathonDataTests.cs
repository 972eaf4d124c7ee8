/*
 * Tests MarathonData, which keeps a stage's marathon times in externalData.marathon and still
 * understands the older root fields. Migrate moves those root fields into the block or drops them,
 * reporting a line for each, and Read takes the times from the block first. Validate adds errors
 * and warnings to a ValidationResult. Parse turns single quotes into double quotes so test JSON
 * can be written inline.
 */
using System.Text.Json;
using SwarmKit.Marathon.Models;
using SwarmKit.Waves.Models;
using Xunit;

namespace SwarmKit.Marathon.Tests;

public sealed class MarathonDataTests
{
    private static StageWaves Parse(string json) =>
        JsonSerializer.Deserialize<StageWaves>(json.Replace('\'', '"'), StageWaves.JsonOptions)!;

    [Fact]
    public void Migrate_LegacyStageFile_MovesTimesIntoExternalData()
    {
        StageWaves stage = Parse("{'finaleTime': 1800, 'rushStart': 1500, 'powerStepSeconds': 60, 'bundles': []}");

        // finaleTime and rushStart move into the block. powerStepSeconds is dropped, and Unknown
        // is emptied to null.
        List<string> lines = MarathonData.Migrate(stage);

        Assert.Equal(["finaleTime, rushStart déplacé(s) dans externalData.marathon",
            "powerStepSeconds abandonné(s) : ancien format que plus rien ne lit"], lines);
        Assert.Null(stage.Unknown);
        string written = JsonSerializer.Serialize(stage, StageWaves.JsonOptions);
        MarathonData read = MarathonData.Read(Parse(written))!;
        // After a write and re-read, the block gives 1800 and 1500, with no conclusion.
        Assert.Equal((1800, null, 1500), (read.FinaleTime, read.ConclusionTime, read.RushStart));
        Assert.DoesNotContain("powerStepSeconds", written);
    }

    [Fact]
    public void Read_BlockWinsOverRootFields_LegacyFallback_MalformedAndNonIntGiveNull()
    {
        // The block wins over root fields (100 over 200). Root fields are read only when no block
        // exists. A malformed block, or non-integer root values such as "3600" or 3600.5, gives
        // null.
        Assert.Equal(100, MarathonData.Read(Parse("{'finaleTime': 200, 'externalData': {'marathon': {'finaleTime': 100}}}"))!.FinaleTime);
        Assert.Equal(200, MarathonData.Read(Parse("{'finaleTime': 200, 'conclusionTime': 250}"))!.FinaleTime);
        Assert.Null(MarathonData.Read(Parse("{'finaleTime': 200, 'externalData': {'marathon': {'finaleTime': 'abc'}}}")));
        Assert.Null(MarathonData.Read(Parse("{'finaleTime': '3600', 'rushStart': 3600.5, 'powerStepSeconds': 5}")));
        Assert.Null(MarathonData.Read(Parse("{'bundles': []}")));
    }

    [Fact]
    public void Migrate_KeepsExistingBlock_DropsInertValuesSilently_KeepsOtherUnknownFields()
    {
        StageWaves kept = Parse("{'finaleTime': 200, 'note': 'x', 'externalData': {'marathon': {'finaleTime': 100}}}");
        // With a block already present, the root finaleTime is dropped without a line, and an
        // unrelated field like note stays in Unknown.
        Assert.Empty(MarathonData.Migrate(kept));
        Assert.Equal(100, MarathonData.Read(kept)!.FinaleTime);
        Assert.Equal(["note"], kept.Unknown!.Keys);

        // These inert values are dropped silently, leaving Unknown null.
        StageWaves inert = Parse("{'FinaleTime': 0, 'variants': [], 'bossGlitchDrops': null}");
        Assert.Empty(MarathonData.Migrate(inert));
        Assert.Null(inert.Unknown);

        Assert.Empty(MarathonData.Migrate(Parse("{'bundles': []}")));
    }

    [Fact]
    public void Validate_ReportsUnreadableBlock_LegacyFields_AndTimeOrder()
    {
        ValidationResult Check(string json)
        {
            var result = new ValidationResult();
            MarathonData.Validate("Marais", Parse(json), result);
            return result;
        }

        // An unreadable block is one error, with no warning about the root finaleTime beside it.
        ValidationResult unreadable = Check("{'finaleTime': 5, 'externalData': {'marathon': 'x'}}");
        Assert.Single(unreadable.Errors);
        Assert.StartsWith("Marais : externalData.marathon illisible", unreadable.Errors[0]);
        Assert.Empty(unreadable.Warnings);

        // Legacy fields warn three times: once for the old format, once for conclusion before
        // finale, and once for rushStart after finale.
        ValidationResult legacy = Check("{'finaleTime': 3600, 'conclusionTime': 3000, 'rushStart': 3700}");
        Assert.Empty(legacy.Errors);
        Assert.Equal(3, legacy.Warnings.Count);
        Assert.StartsWith("Marais : ancien format marathon (finaleTime, conclusionTime, rushStart)", legacy.Warnings[0]);
        Assert.Equal("Marais : conclusionTime (3000) précède finaleTime (3600).", legacy.Warnings[1]);
        Assert.Equal("Marais : rushStart (3700) suit finaleTime (3600).", legacy.Warnings[2]);

        // Equal times raise no warning, but a block without finaleTime does.
        Assert.Empty(Check("{'externalData': {'marathon': {'finaleTime': 3600, 'conclusionTime': 3600, 'rushStart': 3600}}}").Warnings);
        Assert.Equal(["Marais : marathon sans finaleTime, ses autres réglages sont ignorés."],
            Check("{'externalData': {'marathon': {'rushStart': 100}}}").Warnings);
    }
}
