/*
 * Adds an extension that reads the marathon data stored under the key "marathon" in a wave-editor
 * state. It gives null for a null state.
 */
using SwarmKit.Marathon.Models;
using SwarmKit.WaveEditor.Models;

namespace SwarmKit.Marathon.Services;

/// <summary>
/// L'état de l'éditeur de vagues, limité à ce qu'ajoute ce module.
/// </summary>
internal static class MarathonState
{
    internal static MarathonData? Marathon(this OverrideState? state) =>
        state?.External(MarathonData.Key, MarathonData.Read);
}
