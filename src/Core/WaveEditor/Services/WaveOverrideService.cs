/*
 * Applies a stage's wave override at run start: reads <stage name>.waves.json from
 * UserData/SwarmKit/Waves under the current folder, keeps its OverrideState, raises StageApplied so
 * that modules can add notes, and logs those notes. StateOf gives the state applied to a stage.
 */
using System.Text.Json;
using Il2CppContent.Scripts.Data_Management.Stages;
using SwarmKit.Services;
using SwarmKit.WaveEditor.Models;
using SwarmKit.Waves.Models;

namespace SwarmKit.WaveEditor.Services;

/// <summary>
/// Surcharge des vagues d'un palier par un fichier de l'éditeur.
/// </summary>
public static class WaveOverrideService
{
    private static readonly Dictionary<string, OverrideState> States = new();

    public static string OverrideDirectory => Path.Combine(Environment.CurrentDirectory, "UserData", "SwarmKit", "Waves");

    /// <summary>Palier surchargé, son état et les remarques à journaliser.</summary>
    public static event Action<StageSo, OverrideState, List<string>> StageApplied;

    public static OverrideState? StateOf(StageSo? stage) =>
        stage != null && States.TryGetValue(stage.stageName, out OverrideState state) ? state : null;

    /// <summary>Lit le fichier du palier ; sans fichier, le palier garde ses vagues.</summary>
    public static void Apply(StageSo stage)
    {
        if (stage == null) return;
        string name = stage.stageName;
        States.Remove(name);
        string path = Path.Combine(OverrideDirectory, name + ".waves.json");
        if (!File.Exists(path)) return;
        StageWaves data;
        try
        {
            data = JsonSerializer.Deserialize<StageWaves>(File.ReadAllText(path), StageWaves.JsonOptions)
                   ?? throw new JsonException("fichier vide");
        }
        catch (JsonException e)
        {
            SwarmKitLog.Warn($"Vagues de {name} : {Path.GetFileName(path)} illisible — {e.Message}");
            return;
        }
        var state = States[name] = new OverrideState(path, data);
        var notes = new List<string>();
        StageApplied?.Invoke(stage, state, notes);
        SwarmKitLog.Info($"Vagues de {name} : {state.Waves} vague(s) lue(s) dans {Path.GetFileName(path)}.");
        foreach (string note in notes) SwarmKitLog.Warn($"Vagues de {name} : {note}");
    }
}
