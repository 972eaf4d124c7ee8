/*
 * The elements of a wave: what all share (the enemy, its units, its delay), the rounds that spawn
 * in repetitions, with a boss's loot and boosts, and the summoners that spawn in a formation.
 */
namespace SwarmKit.Waves.Models;

/// <summary>Un élément de vague.</summary>
public abstract class WaveElement
{
    /// <summary>Nom de l'ennemi.</summary>
    public string Tem { get; set; }

    public int Units { get; set; }

    public bool Powerful { get; set; }

    /// <summary>Délai depuis le début de la vague, s.</summary>
    public float Delay { get; set; }

    public bool Active { get; set; } = true;
}

/// <summary>Un groupe lâché en plusieurs fois.</summary>
public sealed class RoundElement : WaveElement
{
    public int Repetitions { get; set; } = 1;

    /// <summary>Intervalle entre deux répétitions, s.</summary>
    public float TimeRate { get; set; } = 1f;

    public bool IsExtra { get; set; }

    /// <summary>Glitchs lâchés par ce boss.</summary>
    public int? GlitchDrops { get; set; }

    public string? Skin { get; set; }

    public float? StatBoost { get; set; }

    /// <summary>Orbes d'XP lâchées par ce boss.</summary>
    public int? XpDrops { get; set; }
}

/// <summary>Des ennemis invoqués en formation autour du joueur.</summary>
public sealed class SummonerElement : WaveElement
{
    public string Form { get; set; }

    public float Radius { get; set; }

    public float Angle { get; set; }

    public float Distance { get; set; }

    public float Duration { get; set; }

    public float SpeedMultiplier { get; set; }
}
