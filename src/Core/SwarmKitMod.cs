/*
 * Base of the framework's modules: turns the loader's calls into the hooks a module overrides.
 * Initialization, the game ready once (first scene loaded), scene loaded and unloaded, and at each
 * frame: run started (after WaveOverrideService has applied the stage), each override wave whose
 * start time is reached, the local player's death, run ended, then the module's own update.
 */
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using MelonLoader;
using SwarmKit.Data.Services;
using SwarmKit.Models;
using SwarmKit.Services;
using SwarmKit.WaveEditor.Services;
using SwarmKit.Waves.Models;
using UnityEngine.SceneManagement;

namespace SwarmKit;

/// <summary>
/// Module SwarmKit : reçoit les étapes de la partie plutôt que les appels bruts du chargeur.
/// </summary>
public abstract class SwarmKitMod : MelonMod
{
    private bool _ready;
    private bool _running;
    private bool _playerDead;
    private Scene _scene;
    private List<Wave> _waves = new();
    private int _nextWave;

    protected virtual void OnModInitialize() { }
    protected virtual void OnGameReady() { }
    protected virtual void OnSceneLoaded(Scene scene) { }
    protected virtual void OnSceneUnloaded(Scene scene) { }
    protected virtual void OnRunStarted(StageSo stage) { }
    protected virtual void OnWaveStarted(WaveContext wave) { }
    protected virtual void OnPlayerDied(Player player) { }
    protected virtual void OnRunEnded() { }
    protected virtual void OnModUpdate() { }
    protected virtual void OnModShutdown() { }

    public sealed override void OnInitializeMelon() => OnModInitialize();

    public sealed override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        _scene = SceneManager.GetActiveScene();
        if (!_ready)
        {
            _ready = true;
            OnGameReady();
        }
        OnSceneLoaded(_scene);
    }

    public sealed override void OnSceneWasUnloaded(int buildIndex, string sceneName) => OnSceneUnloaded(_scene);

    public sealed override void OnUpdate()
    {
        bool running = Game.IsRunning;
        if (running && !_running)
        {
            StageSo stage = Game.CurrentStage;
            WaveOverrideService.Apply(stage);
            BossLoot.Reset();
            _waves = WaveOverrideService.StateOf(stage)?.Entries.SelectMany(e => e.Bundle.Waves).OrderBy(w => w.StartTime).ToList() ?? new();
            _nextWave = 0;
            _playerDead = false;
            OnRunStarted(stage);
        }
        while (running && _nextWave < _waves.Count && _waves[_nextWave].StartTime <= Game.ElapsedTime)
            OnWaveStarted(new WaveContext(IsBoss(_waves[_nextWave++])));
        if ((running || _running) && !_playerDead && Game.LocalPlayer is { IsDead: true } player)
        {
            _playerDead = true;
            OnPlayerDied(player);
        }
        if (_running && !running) OnRunEnded();
        _running = running;
        OnModUpdate();
    }

    public sealed override void OnDeinitializeMelon() => OnModShutdown();

    /// <summary>Une vague de boss compte au moins un ennemi dont le modèle n'est pas ordinaire.</summary>
    private static bool IsBoss(Wave wave) =>
        wave.Rounds.Cast<WaveElement>().Concat(wave.Summoners).Any(e => GameDb.AllEnemies.Any(t =>
            string.Equals(t.temEnum.ToString(), e.Tem, StringComparison.OrdinalIgnoreCase)
            && t.category != EnemyTemSo.EnemyCategory.Aux));
}
