/*
 * Reads a stage's marathon timings from externalData.marathon, falling back to the old root-level
 * fields kept in stage.Unknown. Migrate moves those fields into externalData and deletes abandoned
 * ones. Validate reports problems into a ValidationResult. Both rely on Read, so the fallback
 * rules are shared. Old keys are matched case-insensitively, and a zero, an empty array or a null
 * value counts as inert.
 */
using System.Text.Json;
using SwarmKit.Waves.Models;

namespace SwarmKit.Marathon.Models;

/// <summary>
/// Réglages marathon d'une vague : temps de fin (finaleTime), début de la
/// conclusion (conclusionTime) et début de l'accélération (rushStart).
///
/// Rangés dans externalData ; les anciens champs racine sont encore lus et
/// peuvent être migrés.
/// </summary>
public sealed class MarathonData
{
    /// <summary>Clé du bloc dans externalData.</summary>
    public const string Key = "marathon";

    /// <summary>
    /// Fin du marathon, s.
    /// </summary>
    public int? FinaleTime { get; set; }

    /// <summary>
    /// À partir de ce temps (défaut : finaleTime), la mort du dernier boss
    /// final donne la victoire.
    /// </summary>
    public int? ConclusionTime { get; set; }

    /// <summary>
    /// Début de l'accélération de fin de partie, s.
    /// </summary>
    public int? RushStart { get; set; }

    /// <summary>
    /// Lecture, avec repli sur les anciens champs racine ; un bloc marathon
    /// malformé donne null.
    /// </summary>
    public static MarathonData? Read(StageWaves stage)
    {
        try
        {
            // A well-formed block wins outright, and the old root fields are then ignored even if
            // they differ.
            if (stage.GetExternal<MarathonData>(Key) is { } data)
            {
                return data;
            }
        }
        catch (JsonException)
        {
            // A malformed block yields null instead of falling back to the old fields.
            return null;
        }
        var legacy = new MarathonData
        {
            FinaleTime = LegacyInt(stage, "finaleTime"),
            ConclusionTime = LegacyInt(stage, "conclusionTime"),
            RushStart = LegacyInt(stage, "rushStart"),
        };
        // Returns null when none of the three old fields holds a readable int, for example when
        // only powerStepSeconds is present.
        return legacy.FinaleTime != null || legacy.ConclusionTime != null
            || legacy.RushStart != null
            ? legacy
            : null;
    }

    private static readonly string[] LegacyKeys =
        ["finaleTime", "conclusionTime", "rushStart"];

    /// <summary>
    /// Anciens champs que plus rien ne lit : retirés à la migration.
    /// </summary>
    private static readonly string[] DroppedKeys =
        ["powerStepSeconds", "powerStepBoost", "bossGlitchDrops", "variants"];

    /// <summary>
    /// Déplace les anciens champs racine dans externalData.marathon, retire
    /// les champs abandonnés, et renvoie un récapitulatif à verser dans le
    /// journal de la console.
    /// </summary>
    public static List<string> Migrate(StageWaves stage)
    {
        var lines = new List<string>();
        // Without unknown fields there is nothing old to move or drop.
        if (stage.Unknown == null)
        {
            return lines;
        }
        // Only non-inert values are listed. For example, finaleTime 0 is not reported as moved,
        // but it is still deleted below.
        var used = LegacyKeys
            .Where(k => Legacy(stage, k) is { } v && Meaningful(v)).ToList();
        // An existing externalData block is never overwritten; in that case the old fields are
        // simply removed.
        if (used.Count > 0
            && stage.ExternalData?.ContainsKey(Key) != true
            && Read(stage) is { } merged)
        {
            stage.SetExternal(Key, merged);
            lines.Add(string.Join(", ", used) + " déplacé(s) dans externalData.marathon");
        }
        // Abandoned fields with inert values are removed without a summary line.
        var dropped = DroppedKeys.Where(
            k => Legacy(stage, k) is { } v && Meaningful(v)).ToList();
        if (dropped.Count > 0)
        {
            lines.Add(string.Join(", ", dropped)
                + " abandonné(s) : ancien format que plus rien ne lit");
        }
        // ToList snapshots the keys so that removals do not change the collection being
        // enumerated. Every old or abandoned key is removed, whatever its value.
        foreach (var key in stage.Unknown.Keys
                     .Where(k => LegacyKeys.Concat(DroppedKeys)
                         .Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            stage.Unknown.Remove(key);
        }
        // An emptied dictionary becomes null, the same state as a stage that never had unknown
        // fields.
        if (stage.Unknown.Count == 0)
        {
            stage.Unknown = null;
        }
        return lines;
    }

    /// <summary>
    /// Vérifie : externalData.marathon lisible, anciens champs à migrer,
    /// finaleTime présent et ordre des temps.
    /// </summary>
    public static void Validate(string stageName, StageWaves stage,
        ValidationResult result)
    {
        try
        {
            // Called only to surface a JsonException; the result is discarded.
            stage.GetExternal<MarathonData>(Key);
        }
        catch (JsonException e)
        {
            result.Errors.Add($"{stageName} : externalData.marathon illisible — {e.Message}");
            // An unreadable block skips the remaining checks.
            return;
        }

        var legacy = LegacyKeys.Concat(DroppedKeys)
            .Where(k => Legacy(stage, k) is { } v && Meaningful(v)).ToList();
        if (legacy.Count > 0)
        {
            result.Warnings.Add($"{stageName} : ancien format marathon ({string.Join(", ", legacy)})" +
                                " — à migrer avec « SwarmKit.WaveForge migrate », ou en ouvrant puis" +
                                " enregistrant le fichier dans l'éditeur.");
        }

        // Because Read falls back to the old fields, a stage that has not been migrated is still
        // checked for timing order.
        var data = Read(stage);
        if (data == null)
        {
            return;
        }
        if (data.FinaleTime is not { } finaleTime)
        {
            result.Warnings.Add($"{stageName} : marathon sans finaleTime, ses autres réglages sont ignorés.");
            return;
        }
        // For example, finaleTime 3600 with conclusionTime 3000 gives a warning, while equal
        // values pass.
        if (data.ConclusionTime is { } conclusionTime && conclusionTime < finaleTime)
        {
            result.Warnings.Add($"{stageName} : conclusionTime ({conclusionTime}) précède finaleTime ({finaleTime}).");
        }
        // A rushStart equal to finaleTime passes.
        if (data.RushStart is { } rushStart && rushStart > finaleTime)
        {
            result.Warnings.Add($"{stageName} : rushStart ({rushStart}) suit finaleTime ({finaleTime}).");
        }
    }

    /// <summary>
    /// When nothing matches, FirstOrDefault yields a default pair whose Key is null, and the
    /// pattern turns that into null.
    /// </summary>
    private static JsonElement? Legacy(StageWaves stage, string key) =>
        stage.Unknown?.FirstOrDefault(
            p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) is { Key: not null } pair
            ? pair.Value
            : null;

    /// <summary>
    /// Non-number values and numbers that are not whole int32 values, such as "3600" or 3600.5,
    /// give null.
    /// </summary>
    private static int? LegacyInt(StageWaves stage, string key) =>
        Legacy(stage, key) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var i)
            ? i
            : null;

    /// <summary>
    /// Valeur non inerte : 0, tableau vide et null sont à abandonner, pas à
    /// migrer.
    /// </summary>
    private static bool Meaningful(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.GetDouble() != 0,
        JsonValueKind.Array => v.GetArrayLength() > 0,
        JsonValueKind.Undefined or JsonValueKind.Null => false,
        _ => true,
    };
}
