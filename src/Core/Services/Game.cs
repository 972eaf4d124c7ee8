/*
 * Reads the running game's state for the modules: the run's timer, stage and elapsed time, the
 * players, the co-op flag, the active scene, the run statistics, and any game service by type.
 */
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using Il2CppMultiplayer.Scripts.Gameplay;
using Il2CppMultiplayer.Scripts.Instances;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace SwarmKit.Services;

/// <summary>
/// L'état de la partie en cours, lu dans le jeu.
/// </summary>
public static class Game
{
    /// <summary>Service du jeu présent dans la scène, ou null.</summary>
    public static T Resolve<T>() where T : Object => Object.FindObjectOfType<T>();

    public static TimerService Timer => Resolve<TimerService>();

    public static bool IsRunning => Timer?.IsRunning == true;

    /// <summary>Temps de jeu écoulé depuis le début de la partie, s.</summary>
    public static float ElapsedTime => Timer?.ElapsedTime ?? 0f;

    public static StageSo CurrentStage => Timer?.Stage;

    public static Player[] Players => Object.FindObjectsOfType<Player>();

    /// <summary>Le joueur de cette machine, en solo comme en coopération.</summary>
    public static Player LocalPlayer => Players.FirstOrDefault(p =>
        p.TryCast<LocalPlayer>() != null || p.GetComponent<PlayerNetworkBehaviour>()?.isLocalPlayer == true);

    public static bool IsCoop => Resolve<GameSystemCoop>() != null;

    public static Scene? ActiveScene => SceneManager.GetActiveScene() is { name: not null } scene ? scene : null;

    public static RunStats RunStats => Resolve<RunStats>();
}
