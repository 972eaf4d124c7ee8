/*
 * One wave: its start time, its order, its rounds and summoners, and the enemy boost it applies.
 */
namespace SwarmKit.Waves.Models;

/// <summary>Une vague, lancée à StartTime secondes de jeu.</summary>
public sealed class Wave
{
    public int Id { get; set; }

    public int StartTime { get; set; }

    public int StartIndex { get; set; }

    public List<RoundElement> Rounds { get; set; } = new();

    public List<SummonerElement> Summoners { get; set; } = new();

    /// <summary>Surcroît de dégâts et de PV des ennemis (0,4 = +40 %).</summary>
    public float EnemyBoost { get; set; }
}
