/*
 * The state of a stage's applied wave override: its source file, its wave count, one entry per
 * bundle (all sharing the file's StageWaves), and the external blocks read once per key.
 */
using SwarmKit.Waves.Models;

namespace SwarmKit.WaveEditor.Models;

/// <summary>
/// Surcharge appliquée à un palier.
/// </summary>
public sealed class OverrideState
{
    private readonly StageWaves _data;
    private readonly Dictionary<string, object?> _external = new();

    public OverrideState(string source, StageWaves data)
    {
        Source = source;
        _data = data;
        Entries = data.Bundles.Select(b => new Entry(b, data)).ToList();
    }

    /// <summary>Fichier d'où vient la surcharge.</summary>
    public string Source { get; }

    /// <summary>Une entrée par lot de vagues.</summary>
    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>Nombre de vagues, tous lots confondus.</summary>
    public int Waves => Entries.Sum(e => e.Bundle.Waves.Count);

    /// <summary>Bloc externe lu une fois par clé, puis gardé.</summary>
    public T? External<T>(string key, Func<StageWaves, T?> read) where T : class
    {
        if (!_external.TryGetValue(key, out object? value)) _external[key] = value = read(_data);
        return (T?)value;
    }

    /// <summary>Un lot de vagues et le fichier qui le porte.</summary>
    public sealed record Entry(WaveBundle Bundle, StageWaves Data);
}
