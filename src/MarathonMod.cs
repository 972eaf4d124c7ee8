/*
 * Connects the marathon features to the mod lifecycle. At initialization it creates the
 * preferences and subscribes to stage overrides, so each distinct wave data set gets validated. At
 * each run start it stretches the stage's match duration, resets the per-run trackers and demotes
 * categories when the marathon has a finale time. Every frame it drives the auto-pick, probe,
 * report, XP guard, finale and alert ticks, and it restores the categories just before the finale.
 * F8 unfreezes game time. FinaleTracker follows the final boss through its transformations so that
 * a reappearing form counts as the same fight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Entities.Enemies.Inheritors.Bosses;
using Il2CppMultiplayer.Scripts.Instances.Enemies;
using MelonLoader;
using SwarmKit.Marathon.Models;
using SwarmKit.Marathon.Patches.Gameplay;
using SwarmKit.Marathon.Services;
using SwarmKit.Models;
using SwarmKit.Services;
using SwarmKit.WaveEditor.Models;
using SwarmKit.WaveEditor.Services;
using SwarmKit.Waves.Models;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace SwarmKit.Marathon
{
    public sealed class MarathonMod : SwarmKitMod
    {
        // Valeurs de base des durées (la durée à atteindre n'est pas mémorisée, elle se calcule à chaque fois).
        private static readonly Dictionary<string, int> BaseDuration = new();
        private MelonPreferences_Category _category;

        protected override void OnModInitialize()
        {
            MelonPreferences_Category category = _category = MelonPreferences.CreateCategory("SwarmKit_Marathon", "Marathon");
            DebugWaveMode.Enabled = category.CreateDevEntry("DebugWaveMode", false,
                "Mode debug des vagues : le joueur est invincible (solo).");
            AutoPick.Enabled = category.CreateDevEntry("DebugAutoRewards", false,
                "Mode auto : choisit et valide seul les récompenses (niveau, coffre). À combiner avec DebugWaveMode pour laisser tourner une partie sans personne.");
            WinCinematicGuard.SpawnRewards = category.CreateDevEntry("MarathonBossRewards", true,
                "Marathon : lancer soi-même les récompenses du boss final quand sa cinématique de victoire est refusée. "
                + "À désactiver pour isoler un problème de butin ou de coffres.");
            CoopProbe.Enabled = category.CreateDevEntry("CoopProbe", false, false,
                "Sonde de coopération : écrit dans le journal et dans UserData\\SwarmKit\\Coop ce que font les classes "
                + "coop et remote (spawners, réseau, XP, fin de partie). Ne change rien au jeu.");
            // Unlike the developer entries above, this one is visible in the menu and keeps its
            // saved value.
            BossAlerts.Enabled = category.CreateEntry("SpreadBossAlerts", true,
                description: "Alertes de boss l'une après l'autre au lieu de se chevaucher, et une alerte "
                             + "pour chaque boss final d'un marathon.");
            WaveOverrideService.StageApplied += OnStageApplied;
            LoggerInstance.Msg("F8 : débloquer le temps de jeu");
        }

        private static void OnStageApplied(StageSo stage, OverrideState state, List<string> notes)
        {
            // Several override entries may share one StageWaves object, so Distinct validates each
            // object once and its notes are not repeated.
            foreach (StageWaves data in state.Entries.Select(e => e.Data).Distinct())
            {
                ValidationResult result = new();
                MarathonData.Validate(stage.stageName.ToString(), data, result);
                notes.AddRange(result.Errors.Concat(result.Warnings));
            }
        }

        private static void SetMatchDuration(StageSo stage)
        {
            if (stage == null) return;
            string name = stage.stageName.ToString();
            // Caches the stage's original duration the first time it is seen, because the line
            // below overwrites maxMatchDuration. Later runs start again from that base, so a stage
            // without a marathon gets its base duration back.
            if (!BaseDuration.TryGetValue(name, out int duration)) BaseDuration[name] = duration = stage.maxMatchDuration;

            MarathonData marathon = MarathonState.Marathon(WaveOverrideService.StateOf(stage));
            // Example: a base of 1800, a FinaleTime of 3000 and no ConclusionTime give max(1800,
            // 3000 + 600) = 3600. A base that is already longer than needed is kept.
            if (marathon != null && marathon.FinaleTime is int finale)
                // Assez de temps pour le marathon et sa conclusion, avec une marge.
                duration = Math.Max(duration, (marathon.ConclusionTime ?? finale) + 600);
            stage.maxMatchDuration = duration;
        }

        protected override void OnGameReady()
        {
            if (_category != null) MarathonTexts.Register(_category);
        }

        protected override void OnRunStarted(StageSo stage)
        {
            SetMatchDuration(stage);
            RunReport.Begin(stage);
            CoopProbe.OnRunStarted();
            MarathonXpGuard.Reset();
            FinaleTracker.Reset();
            BossAlerts.Reset();
            // Categories are restored first and then demoted again only when the stage's marathon
            // has a finale time, so a run without one starts from the normal state.
            MarathonCategories.Restore("nouvelle partie");
            if (MarathonState.Marathon(WaveOverrideService.StateOf(stage))?.FinaleTime != null)
                MarathonCategories.Demote();
        }

        protected override void OnRunEnded()
        {
            CoopProbe.OnRunEnded();
            MarathonCategories.Restore("fin de partie");
            RunReport.Write();
        }

        protected override void OnWaveStarted(WaveContext wave) => RunReport.WaveStarted(wave.IsBoss);

        protected override void OnPlayerDied(Player player) => RunReport.PlayerDied();

        protected override void OnSceneUnloaded(Scene scene)
        {
            // Leaving a scene mid-run also undoes the category demotion and resets BossAlerts.
            MarathonCategories.Restore("scène quittée");
            BossAlerts.Reset();
        }

        protected override void OnSceneLoaded(Scene scene) => DebugWaveMode.AllowLethal = false;

        protected override void OnModUpdate()
        {
            AutoPick.Tick();
            CoopProbe.Tick();
            RunReport.Tick();
            MarathonXpGuard.Tick();
            FinaleTracker.Tick();
            BossAlerts.Tick();
            // While categories are demoted, they are restored once game time reaches five units
            // before the finale. With a FinaleTime of 3000, that happens at 2995.
            if (MarathonCategories.Active
                && MarathonState.Marathon(WaveOverrideService.StateOf(Game.CurrentStage))?.FinaleTime is int finale
                && Game.ElapsedTime >= finale - 5)
                MarathonCategories.Restore("finale imminent");
            // F8 works whether or not the auto mode is enabled, since Unfreeze does not check
            // Enabled.
            if (Input.GetKeyDown(KeyCode.F8)) AutoPick.Unfreeze();            
        }

        protected override void OnModShutdown()
        {
            WaveOverrideService.StageApplied -= OnStageApplied;
            MarathonCategories.Restore("arrêt du mod");
        }
    }

    /// <summary>
    /// Dernier boss des paliers avec transformation, qui meurt vraiment. Le suivant,
    /// quand il apparaît, est la suite du combat et pas un boss de plus.
    /// </summary>
    internal static class FinaleTracker
    {
        /// <summary>
        /// TransformWindow is measured in real seconds with realtimeSinceStartup, so paused game
        /// time does not stretch it.
        /// </summary>
        private const string BaseName = "Galios";
        private const string UmbraName = "GaliosUmbra";
        private const float TransformWindow = 20f;

        /// <summary>
        /// Holds the last known liveness of each UmbraName boss, keyed by its native pointer, so
        /// the same object found again on later scans is not counted twice.
        /// </summary>
        private static readonly Dictionary<nint, bool> Alive = new();
        /// <summary>
        /// _galiosDead counts base deaths. _scanned and _spawned are two independent counts of
        /// forms seen, one from scans and one from spawn reports.
        /// </summary>
        private static int _galiosDead;
        /// <summary>
        /// Starts far in the past so that Pending reports nothing before any death.
        /// </summary>
        private static float _lastGaliosDeath = -100f;
        private static int _scanned;
        private static int _spawned;
        private static float _nextScan;

        internal static void Reset()
        {
            Alive.Clear();
            _galiosDead = _scanned = _spawned = 0;
            _lastGaliosDeath = -100f;
        }

        internal static void GaliosDied()
        {
            _galiosDead++;
            _lastGaliosDeath = Time.realtimeSinceStartup;
            // Scans at once so that a form already present is counted before Pending is asked.
            Scan();
        }

        internal static void UmbraSpawned(string tem)
        {
            if (tem == UmbraName) _spawned++;
        }

        /// <summary>Umbres attendues et pas encore vues, sans doublons.</summary>
        internal static int Pending()
        {
            Scan();
            if (Time.realtimeSinceStartup - _lastGaliosDeath > TransformWindow) return 0;
            // The larger of the two counts is used so that a form seen both ways counts once.
            // Example: 2 deaths, 1 scanned and 0 spawned give 1 pending, while 2 spawned give 0.
            return Math.Max(0, _galiosDead - Math.Max(_scanned, _spawned));
        }

        internal static bool IsBaseGalios(string tem) => tem == BaseName;

        internal static void Tick()
        {
            // Polls every 0.2 real seconds, and only after a death has been recorded.
            if (_galiosDead == 0 || Time.realtimeSinceStartup < _nextScan) return;
            _nextScan = Time.realtimeSinceStartup + 0.2f;
            Scan();
        }

        private static void Scan()
        {
            if (_galiosDead == 0) return; // pas de cycle en cours, rien à repérer
            foreach (FinalBoss boss in Object.FindObjectsOfType<FinalBoss>())
                if (boss.Tem?.temEnum.ToString() == UmbraName)
                    Seen(boss.Pointer, boss.gameObject.activeInHierarchy && !boss.IsDead);
            foreach (FinalBossCoop boss in Object.FindObjectsOfType<FinalBossCoop>())
                if (boss.Tem?.temEnum.ToString() == UmbraName)
                    Seen(boss.Pointer, boss.gameObject.activeInHierarchy && !boss.IsDead);
        }

        private static void Seen(nint pointer, bool alive)
        {
            // Counts a pointer when it is new, or when it was dead and is alive again. A form that
            // stays alive adds nothing.
            if (!Alive.TryGetValue(pointer, out bool was) || (alive && !was)) _scanned++;
            Alive[pointer] = alive;
        }
    }
}
