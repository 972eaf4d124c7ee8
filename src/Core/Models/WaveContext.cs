/*
 * Describes a wave that has just started, as SwarmKitMod hands it to a module.
 */
namespace SwarmKit.Models;

/// <summary>Vague qui commence : IsBoss si elle amène un boss.</summary>
public sealed record WaveContext(bool IsBoss);
