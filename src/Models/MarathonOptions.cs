/*
 * Holds the marathon generation settings with their defaults. All are plain settable properties
 * except RushStart, which is derived from Minutes and FinalBossEvery. ShuffleSeed and
 * ChaosFromMinutes default to 0.
 */
namespace SwarmKit.Marathon.Models;

/// <summary>
/// Options de génération du marathon, avec leurs défauts. La graine du
/// mélange se partage pour que deux machines rebâtissent la même partie.
/// </summary>
public sealed class MarathonOptions
{
    /// <summary>Durée en minutes.</summary>
    public int Minutes { get; set; } = 60;

    /// <summary>Rythme.</summary>
    public float Pace { get; set; } = 1.5f;

    /// <summary>Facteur appliqué aux unités.</summary>
    public float UnitFactor { get; set; } = 1f;

    /// <summary>Mini-boss toutes les N vagues.</summary>
    public int MiniBossEvery { get; set; } = 4;

    /// <summary>Un mini-boss sur deux se dédouble.</summary>
    public bool MiniBossDuo { get; set; } = true;

    /// <summary>Boss final toutes les N minutes.</summary>
    public int FinalBossEvery { get; set; } = 15;

    /// <summary>Croissance par minute.</summary>
    public float GrowthPerMinute { get; set; } = 0.02f;

    /// <summary>Mélange : 0 calme, 1 standard, 2 nerveux.</summary>
    public int Density { get; set; } = 2;

    /// <summary>Multiplicateur de dégâts des dons buffés.</summary>
    public float StrongFactor { get; set; } = 1.5f;

    /// <summary>PV des dons buffés.</summary>
    public int StrongHp { get; set; } = 100;

    /// <summary>Minutes de répétition d'une ligne.</summary>
    public int RepeatMinutes { get; set; } = 12;

    /// <summary>Durée d'une ligne, en secondes.</summary>
    public int GridSeconds { get; set; } = 20;

    /// <summary>Accélération de fin de partie.</summary>
    public float RushFactor { get; set; } = 1.5f;

    /// <summary>Cadence de la hausse des ennemis, en minutes/pas.</summary>
    public int PowerStepMinutes { get; set; } = 1;

    /// <summary>% de dégâts et PV gagnés par pas.</summary>
    public float PowerStepPercent { get; set; } = 1f;

    /// <summary>Les dons Puissants sont-ils roulés.</summary>
    public bool Powerful { get; set; } = true;

    /// <summary>Part des dons Puissants.</summary>
    public float PowerfulShare { get; set; } = 0.15f;

    /// <summary>Un seul don Puissant par ligne.</summary>
    public bool CapPowerfulPerWave { get; set; } = true;

    /// <summary>Fin des apparitions de l'event Puissant.</summary>
    public int GlitchStopMinutes { get; set; } = 45;

    /// <summary>Les lignes buffées restent à leur minute d'entrée.</summary>
    public bool KeepStrong { get; set; } = true;

    /// <summary>Appliquer à tous les ennemis.</summary>
    public bool AllEnemies { get; set; } = true;

    /// <summary>Durée de l'étape finale, en secondes.</summary>
    public int FinaleStageSeconds { get; set; } = 120;

    /// <summary>Queue après finaleTime, en minutes.</summary>
    public int TailMinutes { get; set; } = 5;

    /// <summary>Graine du mélange.</summary>
    public int ShuffleSeed { get; set; }

    /// <summary>
    /// Début de l'accélération, en secondes : le dernier multiple de
    /// FinalBossEvery avant la fin ; int.MaxValue s'il n'y en a aucun.
    /// </summary>
    public int RushStart
    {
        get
        {
            // Integer division floors Minutes − 1 to a multiple of FinalBossEvery, and the minus
            // one keeps a boss landing exactly on the end from counting. For example, with 60
            // minutes and a boss every 15, 59 / 15 = 3, and 3 × 15 = 45 minutes. A FinalBossEvery
            // of zero or less is treated as 1.
            var lastBossMinute = (Minutes - 1) / Math.Max(1, FinalBossEvery)
                                          * Math.Max(1, FinalBossEvery);
            // For example, 45 minutes becomes 2700 s. With Minutes 15 and FinalBossEvery 15, 14 /
            // 15 = 0, so the result is int.MaxValue and no rush starts. Minutes of 1 or less also
            // give int.MaxValue.
            return lastBossMinute <= 0 ? int.MaxValue : lastBossMinute * 60;
        }
    }

    /// <summary>
    /// Seuil du mode chaos, en minutes.
    /// </summary>
    public int ChaosFromMinutes { get; set; }
}
