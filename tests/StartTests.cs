/*
 * Checks the preference values and log captured when the fixture started: developer entries come
 * back false, SpreadBossAlerts keeps false, and saving writes only SpreadBossAlerts.
 */
using MelonLoader;
using Xunit;

namespace SwarmKit.Marathon.Tests;

public sealed class StartTests : GameTest
{
    public StartTests(GameFixture fixture) : base(fixture) { }

    [Fact]
    public void Start_ResetsDeveloperEntries_KeepsSpreadBossAlerts_AndSavesWithoutDefaults()
    {
        Assert.Contains("F8 : débloquer le temps de jeu", Fixture.StartLog);
        Assert.False(Fixture.StartValues["DebugWaveMode"]);
        Assert.False(Fixture.StartValues["SpreadBossAlerts"]);
        Assert.True(Fixture.StartValues["MarathonBossRewards"]);

        // Saving must write SpreadBossAlerts as false but leave out DebugWaveMode and
        // MarathonBossRewards entirely.
        MelonPreferences.Save();
        string saved = File.ReadAllText(Path.Combine("UserData", "MelonPreferences.cfg"));
        Assert.Contains("SpreadBossAlerts = false", saved);
        Assert.DoesNotContain("DebugWaveMode", saved);
        Assert.DoesNotContain("MarathonBossRewards", saved);
    }
}
