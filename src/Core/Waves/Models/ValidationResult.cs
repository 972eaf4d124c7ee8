/*
 * Collects the errors and warnings found while validating a wave file.
 */
namespace SwarmKit.Waves.Models;

/// <summary>Erreurs et avertissements d'une validation.</summary>
public sealed class ValidationResult
{
    public List<string> Errors { get; } = new();

    public List<string> Warnings { get; } = new();
}
