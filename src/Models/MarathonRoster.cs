/*
 * The ordinary enemies that a marathon draws from, with their health: those under 100 count as
 * weak, the others as strong.
 */
namespace SwarmKit.Marathon.Models;

/// <summary>Les ennemis ordinaires et leurs PV.</summary>
internal static class MarathonRoster
{
    public static readonly IReadOnlyList<(string Tem, int Hp)> Generic = new[]
    {
        ("Pebbit", 30), ("Sprigle", 45), ("Flitter", 60), ("Mudlet", 80),
        ("Thornback", 120), ("Cragmaw", 160), ("Ironhide", 220), ("Stormfang", 300),
    };
}
