/*
 * A stage's wave file as the wave editor writes it (camelCase JSON): its bundles, the modules'
 * external blocks by key, and the root fields that no property holds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SwarmKit.Waves.Models;

/// <summary>
/// Les vagues d'un palier.
/// </summary>
public sealed class StageWaves
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>Remplace les vagues du jeu au lieu de s'y ajouter.</summary>
    public bool Replace { get; set; }

    public List<WaveBundle> Bundles { get; set; } = new();

    /// <summary>Blocs des modules, par clé.</summary>
    public Dictionary<string, JsonElement>? ExternalData { get; set; }

    /// <summary>Champs racine inconnus ; null s'il n'y en a pas.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Unknown { get; set; }

    /// <summary>Bloc lu sous cette clé ; JsonException s'il est malformé.</summary>
    public T? GetExternal<T>(string key) =>
        ExternalData != null && ExternalData.TryGetValue(key, out JsonElement block) ? block.Deserialize<T>(JsonOptions) : default;

    public void SetExternal<T>(string key, T value) =>
        (ExternalData ??= new())[key] = JsonSerializer.SerializeToElement(value, JsonOptions);
}
