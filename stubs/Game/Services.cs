/*
 * Stand-in for the game's run services (Il2CppContent.Scripts.Zenject): the timer that counts the
 * run's game time and ends the run by itself at the stage's maxMatchDuration, the cinematics, the
 * experience state, the combat text types and the in-game UI system that holds the menus.
 */
using Il2CppContent.Scripts.Data_Management.Cinematics;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.UI.Menus.Glitch.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using UnityEngine;

namespace Il2CppContent.Scripts.Zenject.Services.Timer.Scripts
{
    public sealed class TimerService : MonoBehaviour
    {
        private bool _paused;
        private bool _lightPaused;

        public StageSo Stage { get; private set; }
        public float ElapsedTime { get; private set; }
        public bool IsRunning { get; private set; }
        public bool IsPaused => _paused || _lightPaused;

        public void StartGame(StageSo stage)
        {
            Stage = stage;
            ElapsedTime = 0f;
            IsRunning = true;
        }

        public void Pause() => _paused = true;
        public void Resume() => _paused = false;
        public void LightPause() => _lightPaused = true;
        public void LightResume() => _lightPaused = false;

        public void EndGame() => IsRunning = false;

        protected override void Update()
        {
            if (!IsRunning || IsPaused) return;
            ElapsedTime += Time.deltaTime;
            if (ElapsedTime >= Stage.maxMatchDuration) EndGame();
        }
    }
}

namespace Il2CppContent.Scripts.Zenject.Services.Cinematic.Scripts
{
    public sealed class CinematicService : MonoBehaviour
    {
        public void TriggerCinematic(CinematicSo.CinematicType cinematic) => PlayCinematic(cinematic);

        /// <summary>The cinematic plays on screen: nothing for the stand-in to do.</summary>
        public void PlayCinematic(CinematicSo.CinematicType cinematic) { }
    }
}

namespace Il2CppContent.Scripts.Zenject.Services.Experience
{
    public sealed class ExperienceService : MonoBehaviour
    {
        public int _levelUpBlockers;

        public int Level { get; private set; } = 1;
        public bool CanLevelUp { get; set; } = true;

        public void AddExperience(float amount) { }
        public void StoreExperience(float amount) { }
        public void OnExperienceClaimed() { }
        public void ClaimedExperience() { }
        public void LevelUp() => Level++;
    }
}

namespace Il2CppContent.Scripts.Zenject.Services.CombatResolver
{
    public sealed class CombatResolverService : MonoBehaviour
    {
        public enum CombatTextType
        {
            Normal,
            Critical,
        }
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.UI
{
    public sealed class InGameUISystem : MonoBehaviour
    {
        public LevelUpMenuController LevelUpMenuController { get; set; }
        public GlitchMenuController GlitchMenuController { get; set; }
    }
}
