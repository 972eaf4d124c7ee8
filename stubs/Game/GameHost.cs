/*
 * Stand-in for what the game itself builds from its assets: its data, localization and HUD (the
 * boss alert widget, kept across scenes) at boot, and a run's scene (services, menus, widgets, the local player and the spawner, solo or co-op)
 * when a stage starts. The example and the tests call it as the player's actions would.
 */
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Instances.Spawners.Enemies;
using Il2CppContent.Scripts.Instances.Spawners.Pickups;
using Il2CppContent.Scripts.Pooling.Enemies;
using Il2CppContent.Scripts.Zenject.Services.Cinematic.Scripts;
using Il2CppContent.Scripts.Zenject.Services.Experience;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using Il2CppContent.Scripts.Zenject.Systems.UI;
using Il2CppContent.UI.Menus.Glitch.Scripts;
using Il2CppContent.UI.Menus.Glitch.Scripts.Displayer.Elements;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements;
using Il2CppContent.UI.Menus.Pause.Scripts;
using Il2CppContent.UI.Widgets.BossAlert.Scripts;
using Il2CppContent.UI.Widgets.Chest.Scripts;
using Il2CppI2.Loc;
using Il2CppMirror;
using Il2CppMultiplayer.Scripts.Gameplay;
using Il2CppMultiplayer.Scripts.Instances;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Il2CppContent
{
    public static class GameHost
    {
        /// <summary>The game starts: its enemy templates, language source and HUD load, then its menu scene.</summary>
        public static void Boot()
        {
            if (Resources.FindObjectsOfTypeAll<EnemyTemSo>().Length == 0) EnemyTemSo.LoadAll();
            if (LocalizationManager.Sources.Count == 0) LocalizationManager.Sources.Add(new LanguageSourceData("English", "French"));
            if (Object.FindObjectOfType<BossAlertWidget>() == null)
                Object.DontDestroyOnLoad(new GameObject("Alertes").AddComponent<BossAlertWidget>().gameObject);
            SceneManager.LoadScene("Menu");
        }

        /// <summary>The player starts a run of that stage: its scene loads and the timer starts.</summary>
        public static void StartRun(StageSo stage, bool coop = false)
        {
            NetworkServer.active = NetworkServer.activeHost = NetworkClient.active = NetworkClient.isConnected = coop;
            SceneManager.LoadScene(stage.stageName);
            var systems = new GameObject("Systems");
            systems.AddComponent<ExperienceService>();
            systems.AddComponent<CinematicService>();
            systems.AddComponent<PickupSpawner>();
            systems.AddComponent<RunStats>();
            systems.AddComponent<PauseMenu>();
            var ui = systems.AddComponent<InGameUISystem>();
            ui.LevelUpMenuController = systems.AddComponent<LevelUpMenuController>();
            LevelUpMenu menu = ui.LevelUpMenuController.menu = systems.AddComponent<LevelUpMenu>();
            menu.controller = ui.LevelUpMenuController;
            ui.GlitchMenuController = systems.AddComponent<GlitchMenuController>();
            for (int i = 0; i < 3; i++)
            {
                LevelUpElement card = new GameObject("Carte " + i).AddComponent<LevelUpElement>();
                card.controller = ui.LevelUpMenuController;
                menu.elements.Add(card);
                GlitchElement glitch = i == 0
                    ? new GameObject("Remplacement").AddComponent<GlitchReplacementElement>()
                    : new GameObject("Glitch " + i).AddComponent<GlitchElement>();
                glitch.Model = "Glitch " + i;
                ui.GlitchMenuController.elements.Add(glitch);
            }
            ui.LevelUpMenuController.OnCloseButtonClicked();
            ui.GlitchMenuController.OnCloseButtonClicked();
            var chest = new GameObject("Coffre").AddComponent<ChestWidget>();
            chest.autoSkipToggle = chest.gameObject.AddComponent<ToggleSwitch>();

            var player = new GameObject("Joueur");
            if (coop)
            {
                player.AddComponent<CoopPlayer>();
                var net = player.AddComponent<PlayerNetworkBehaviour>();
                net.isServer = net.isClient = net.isLocalPlayer = true;
                net.netId = 1;
                systems.AddComponent<GameSystemCoop>();
                systems.AddComponent<EnemySpawnerCoop>();
            }
            else
            {
                player.AddComponent<LocalPlayer>();
                systems.AddComponent<EnemySpawner>();
            }
            systems.AddComponent<TimerService>().StartGame(stage);
        }

        /// <summary>The run's spawner brings one enemy of that name.</summary>
        public static EnemyTem Spawn(string tem)
        {
            var data = new EnemyPool.EnemySpawnData { Tem = EnemyTemSo.Get(tem) };
            return Object.FindObjectOfType<EnemySpawnerCoop>() is { } coop ? coop.Spawn(data) : Object.FindObjectOfType<EnemySpawner>().Spawn(data);
        }
    }
}
