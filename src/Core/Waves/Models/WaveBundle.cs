/*
 * A bundle of waves in a stage's wave file.
 */
namespace SwarmKit.Waves.Models;

/// <summary>Un lot de vagues.</summary>
public sealed class WaveBundle
{
    public int Id { get; set; }

    public List<Wave> Waves { get; set; } = new();
}
