/*
 * Stand-in for the game's in-run menus and widgets (Il2CppContent.UI): the pause menu's exit, the
 * level-up and glitch menus with their cards, the chest widget and the boss alert widget. The
 * level-up, glitch and chest menus pause the game clock while they show; the host opens them.
 */
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using Il2CppContent.UI.Menus.Glitch.Scripts.Displayer.Elements;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Il2CppContent.UI.Menus.Pause.Scripts
{
    public sealed class PauseMenu : MonoBehaviour
    {
        public void ConfirmExitMenu(bool exit)
        {
            if (exit) Object.FindObjectOfType<TimerService>()?.EndGame();
        }
    }
}

namespace Il2CppContent.UI.Menus.LevelUp.Scripts
{
    public sealed class LevelUpMenuController : MonoBehaviour
    {
        public LevelUpMenu menu;
        public bool IsDisplayed { get; private set; }
        public LevelUpElement SelectedPerk { get; set; }

        /// <summary>Host call: the menu opens with that many cards.</summary>
        public void Display(int choices = 3)
        {
            IsDisplayed = true;
            SelectedPerk = null;
            for (int i = 0; i < menu.elements.Count; i++) menu.elements[i].gameObject.SetActive(i < choices);
            Object.FindObjectOfType<TimerService>()?.Pause();
        }

        public void OnSelectionConfirmed()
        {
            if (SelectedPerk != null) OnCloseButtonClicked();
        }

        public void OnCloseButtonClicked()
        {
            IsDisplayed = false;
            menu.elements.ForEach(e => e.gameObject.SetActive(false));
            Object.FindObjectOfType<TimerService>()?.Resume();
        }
    }

    public sealed class LevelUpMenu : MonoBehaviour
    {
        public LevelUpMenuController controller;
        public List<LevelUpElement> elements = new();

        public LevelUpElement GetRandomOption()
        {
            var shown = elements.Where(e => e.gameObject.activeInHierarchy).ToList();
            return shown.Count == 0 ? null : shown[UnityEngine.Random.Range(0, shown.Count)];
        }

        public void OnElementSelected(LevelUpElement element) => controller.SelectedPerk = element;
    }
}

namespace Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements
{
    public sealed class LevelUpElement : MonoBehaviour
    {
        public Il2CppContent.UI.Menus.LevelUp.Scripts.LevelUpMenuController controller;

        /// <summary>Highlights the card's option at that index.</summary>
        public void OnElementSelected(int index) { }

        public void OnElementClicked() => controller.SelectedPerk = this;
    }
}

namespace Il2CppContent.UI.Menus.Glitch.Scripts
{
    public sealed class GlitchMenuController : MonoBehaviour
    {
        public List<GlitchElement> elements = new();
        public bool IsDisplayed { get; private set; }

        /// <summary>Host call: the menu opens with that many cards.</summary>
        public void Display(int choices = 3)
        {
            IsDisplayed = true;
            for (int i = 0; i < elements.Count; i++) elements[i].gameObject.SetActive(i < choices);
            Object.FindObjectOfType<TimerService>()?.Pause();
        }

        public void OnGlitchClicked(string model) => OnCloseButtonClicked();

        public void OnReplacementClicked(string model) => OnCloseButtonClicked();

        public void OnCloseButtonClicked()
        {
            IsDisplayed = false;
            elements.ForEach(e => e.gameObject.SetActive(false));
            Object.FindObjectOfType<TimerService>()?.Resume();
        }
    }
}

namespace Il2CppContent.UI.Menus.Glitch.Scripts.Displayer.Elements
{
    public class GlitchElement : MonoBehaviour
    {
        public string Model { get; set; }
    }

    public sealed class GlitchReplacementElement : GlitchElement
    {
    }
}

namespace Il2CppContent.UI.Widgets.Chest.Scripts
{
    public sealed class ChestWidget : MonoBehaviour
    {
        public ToggleSwitch autoSkipToggle;
        public Il2CppSystem.Collections.Generic.List<PickupType> _currentRewards;

        public bool AutoSkip => autoSkipToggle.Toggle;
        public bool IsActive { get; private set; }

        /// <summary>Host call: a chest opens with these rewards.</summary>
        public void Show(params PickupType[] rewards)
        {
            _currentRewards = new Il2CppSystem.Collections.Generic.List<PickupType>();
            _currentRewards.AddRange(rewards);
            IsActive = true;
            Object.FindObjectOfType<TimerService>()?.Pause();
        }

        /// <summary>Skips the opening: the rewards are gathered and the chest closes. An empty chest has nothing to skip.</summary>
        public void DoAutoSkipAction()
        {
            if (_currentRewards == null || _currentRewards.Count == 0) return;
            var stats = Object.FindObjectOfType<RunStats>();
            foreach (PickupType reward in _currentRewards)
                if (stats != null) stats.GatheredPickups[reward] = stats.GatheredPickups.GetValueOrDefault(reward) + 1;
            _currentRewards.Clear();
            IsActive = false;
            Object.FindObjectOfType<TimerService>()?.Resume();
        }
    }
}

namespace Il2CppContent.UI.Widgets.BossAlert.Scripts
{
    public sealed class BossAlertWidget : MonoBehaviour
    {
        public enum DisplayStatus
        {
            Disabled,
            Displaying,
        }

        public float appearCanvasDuration = 0.5f;
        public float alertDuration = 3f;
        public float disappearCanvasDuration = 0.5f;
        /// <summary>The boss name on screen.</summary>
        public string bossName;
        private float _shownAt;

        public DisplayStatus Status { get; private set; }

        public void SetData(Il2CppSystem.Object sender, EnemyTem enemyTem)
        {
            bossName = enemyTem.Tem.temEnum.ToString();
            _shownAt = Time.realtimeSinceStartup;
            Status = DisplayStatus.Displaying;
        }

        protected override void Update()
        {
            if (Time.realtimeSinceStartup >= _shownAt + appearCanvasDuration + alertDuration + disappearCanvasDuration)
                Status = DisplayStatus.Disabled;
        }
    }
}
