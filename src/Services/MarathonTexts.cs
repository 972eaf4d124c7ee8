/*
 * Holds the French and English display names and the English descriptions for the marathon's
 * preferences and their groups. It hands both tables to PreferenceTexts for a given preference
 * category, labelled "Marathon".
 */
using System.Collections.Generic;
using MelonLoader;

namespace SwarmKit.Marathon.Services;

/// <summary>
/// Les textes des réglages ajoutés par le marathon.
/// </summary>
internal static class MarathonTexts
{
    /// <summary>
    /// Maps each French group name to its English label.
    /// </summary>
    private static readonly Dictionary<string, string> Groups = new()
    {
        ["Tests"] = "Tests",
        ["Partie"] = "Run",
        ["Coopération"] = "Co-op",
    };

    /// <summary>
    /// Keyed by preference entry identifier. Each tuple gives the French display name, then the
    /// English display name, then the English description (the French one is the entry's own).
    /// </summary>
    private static readonly Dictionary<string, (string Name, string EnglishName, string EnglishDescription)> Entries = new()
    {
        ["DebugWaveMode"] = ("Mode debug des vagues", "Debug wave mode",
            "Wave debug mode: the player is invincible (solo)."),
        ["DebugAutoRewards"] = ("Récompenses automatiques", "Auto rewards",
            "Auto mode: picks and confirms rewards on its own (level, chest). "
            + "Combine with DebugWaveMode to let a run play without anyone."),
        ["MarathonBossRewards"] = ("Récompenses du boss final", "Final boss rewards",
            "Marathon: spawn the final boss rewards ourselves when its victory cinematic is refused. "
            + "Disable to isolate a loot or chest issue."),
        ["SpreadBossAlerts"] = ("Alertes de boss espacées", "Spread boss alerts",
            "Show boss alerts one after the other instead of overlapping, and one alert for every final boss of a marathon."),
        ["CoopProbe"] = ("Sonde de coopération", "Co-op probe",
            "Co-op probe: writes to the log and to UserData\\SwarmKit\\Coop what the co-op and remote "
            + "classes do (spawners, network, XP, run end). Changes nothing in the game."),
    };

    public static void Register(MelonPreferences_Category category)
    {
        PreferenceTexts.Register(category, "Marathon", Entries, Groups);
    }
}
