/*
 * Plays the level-up menu, the glitch menu and chest rewards without input, for unattended test
 * runs. Tick runs every frame and, while Enabled is on, drives three independent timers. Each menu
 * is left alone for OpenDelay seconds after it opens. It is then retried at a fixed pace with
 * escalating actions until it closes, and a menu that resists is counted in Stuck. All timing uses
 * realtimeSinceStartup because the game clock is suspended while these menus are open. Menus,
 * Chests and Glitches count openings, not successful picks.
 */
using System.Linq;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.UI.Menus.Glitch.Scripts;
using Il2CppContent.UI.Menus.Glitch.Scripts.Displayer.Elements;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements;
using Il2CppContent.UI.Widgets.Chest.Scripts;
using MelonLoader;
using SwarmKit.Marathon.Models;
using SwarmKit.Services;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SwarmKit.Marathon.Services
{
    /// <summary>
    /// Mode auto, pour tester une partie sans personne derrière l'écran. Choisit seul les
    /// cartes des menus de niveau et de glitch et valide les coffres.
    /// <para>
    /// Chaque menu est laissé ouvert OpenDelay secondes avant la première tentative.
    /// </para>
    /// </summary>
    internal static class AutoPick
    {
        [ModOptionGroup("Tests")]
        internal static MelonPreferences_Entry<bool> Enabled;
        // Assez long pour que le jeu se mette en pause avant que la première tentative n'ait lieu.
        private const float OpenDelay = 1.2f;
        /// <summary>
        /// Seconds a chest may stay on screen before each nudge.
        /// </summary>
        private const float ChestDelay = 8f;
        /// <summary>
        /// Pause between level-up attempts, in real seconds.
        /// </summary>
        private const float RetryEvery = 1f;

        /// <summary>
        /// A negative _since means the level-up menu is not being tracked. The glitch and chest
        /// timers use the same convention.
        /// </summary>
        private static float _since = -1f;
        private static float _next;
        private static int _tries;
        private static int _menus;
        private static bool _stuckReported;

        private static float _glitchSince = -1f;
        private static float _glitchNext;
        private static int _glitchTries;
        private static int _glitches;

        private static ChestWidget _chest;
        private static float _chestSince = -1f;
        private static float _chestNext;
        private static float _chestFind;
        private static int _chestTries;
        private static int _chests;
        private static bool _chestStuck;
        /// <summary>
        /// Total of gathered pickups when the current chest opened, logged next to the total at
        /// closing.
        /// </summary>
        private static int _gatheredBefore;

        internal static int Menus => _menus;
        internal static int Chests => _chests;
        internal static int Glitches => _glitches;

        /// <summary>
        /// Sums every gathered amount across pickup types. A result of -1 means the stats are
        /// missing or unreadable, so the chest logging never throws here.
        /// </summary>
        private static int GatheredTotal()
        {
            try
            {
                var gathered = Game.RunStats?.GatheredPickups;
                if (gathered == null) return -1;
                int total = 0;
                foreach (int amount in gathered.Values) total += amount;
                return total;
            }
            catch { return -1; }
        }

        private static int RewardCount(ChestWidget chest)
        {
            // A result of -1 stands for no reward list or a failed read.
            try { return chest._currentRewards?.Count ?? -1; }
            catch { return -1; }
        }

        /// <summary>Menus et coffres restés bloqués.</summary>
        internal static int Stuck { get; private set; }

        /// <summary>
        /// Reprend le temps de jeu : retire la pause légère du chronomètre, puis la pause,
        /// et remet l'échelle de temps à 1.
        /// </summary>
        internal static void Unfreeze()
        {
            try
            {
                // Each timer step is skipped when no timer is found, but the time scale is still
                // set to 1.
                var timer = Game.Timer;
                timer?.LightResume();
                timer?.Resume();
                Time.timeScale = 1f;
                SwarmKitLog.Info($"Déblocage (F8) : temps relancé (en pause : {timer?.IsPaused}).");
            }
            catch (System.Exception exception) { SwarmKitLog.Error("Déblocage", exception); }
        }

        /// <summary>Un des trois menus auto-pickables est ouvert.</summary>
        internal static bool AnyMenuOpen()
        {
            var sys = Game.Resolve<Il2CppContent.Scripts.Zenject.Systems.UI.InGameUISystem>();
            if (sys?.LevelUpMenuController?.IsDisplayed == true
                || sys?.GlitchMenuController?.IsDisplayed == true)
                return true;
            // The chest is tested against null and also with Unity's object check, which is false
            // once the widget is destroyed.
            return _chest != null && _chest && _chest.IsActive;
        }

        internal static void Tick()
        {
            // Comparing with true also treats a null Enabled as disabled.
            if (Enabled?.Value != true) return;
            LevelUpMenuController controller = Game.Resolve<Il2CppContent.Scripts.Zenject.Systems.UI.InGameUISystem>()?.LevelUpMenuController;

            // The glitch and chest handlers run only on frames when the level-up menu is not
            // shown.
            if (controller == null || !controller.IsDisplayed)
            {
                // Menu refermé (choix fait, ou valeur déjà prise) : on réarme.
                if (_since >= 0f)
                {
                    _since = -1f;
                    _tries = 0;
                    _stuckReported = false;
                }
                TickGlitch();
                TickChest();
                return;
            }

            float now = Time.realtimeSinceStartup;
            // The opening frame only records the time and counts the menu. No action is taken on
            // that frame.
            if (_since < 0f)
            {
                // Menu fraîchement ouvert : on attend OpenDelay avant de le manipuler.
                _since = now;
                _next = now + OpenDelay;
                _menus++;
                return;
            }

            if (now < _next) return;
            // Un pick qui échoue laisse le menu ouvert (et le temps de jeu suspendu).
            // Alternance : validation du choix déjà posé une fois sur deux, sinon clic sur une carte.
            _next = now + RetryEvery;
            // Worked sequence: try 1 clicks a card, 2 confirms, 3 clicks a card after preselecting
            // index 0, 4 confirms, 5 and 7 use the menu's random option, and 6 and 8 confirm, with
            // try 8 also requesting a close. With RetryEvery at 1, the close comes about OpenDelay
            // + 7 seconds after opening.
            _tries++;
            try
            {
                if (_tries % 2 == 0)
                {
                    controller.OnSelectionConfirmed();
                    SwarmKitLog.Info($"Auto : menu #{_menus}, tentative {_tries} — validation "
                        + $"(SelectedPerk {(controller.SelectedPerk == null ? "vide" : "posé")}).");
                }
                else if (_tries >= 5)
                {
                    // Dernier recours : option tirée au hasard par le menu lui-même.
                    LevelUpMenu menu = Object.FindObjectOfType<LevelUpMenu>();
                    var element = menu?.GetRandomOption();
                    if (menu != null && element != null) menu.OnElementSelected(element);
                    SwarmKitLog.Info($"Auto : menu #{_menus}, tentative {_tries} — repli API ({element}).");
                }
                else
                {
                    ClickRandomCard(controller);
                }

                // _stuckReported limits the close request and the Stuck count to once per opening,
                // while later tries keep cycling through the actions.
                if (_tries >= 8 && !_stuckReported)
                {
                    _stuckReported = true;
                    Stuck++;
                    SwarmKitLog.Warn($"Auto : le menu #{_menus} résiste après {_tries} tentatives ; fermeture demandée.");
                    controller.OnCloseButtonClicked();
                }
            }
            catch (System.Exception exception) { SwarmKitLog.Error("AutoPick", exception); }
        }

        /// <summary>
        /// Menu de choix de glitch : clique une carte au hasard, et ferme le menu s'il résiste.
        /// </summary>
        private static void TickGlitch()
        {
            GlitchMenuController controller = Game.Resolve<Il2CppContent.Scripts.Zenject.Systems.UI.InGameUISystem>()?.GlitchMenuController;
            // Closing the glitch menu resets its tries, so each opening starts a fresh count.
            if (controller == null || !controller.IsDisplayed)
            {
                _glitchSince = -1f;
                _glitchTries = 0;
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (_glitchSince < 0f)
            {
                _glitchSince = now;
                _glitchNext = now + OpenDelay;
                _glitches++;
                return;
            }
            if (now < _glitchNext) return;
            // Glitch attempts are spaced 1.5 seconds apart: tries 1 to 3 click a random card and
            // try 4 requests a close.
            _glitchNext = now + 1.5f;
            _glitchTries++;
            try
            {
                var cards = Object.FindObjectsOfType<GlitchElement>()
                    .Where(c => c != null && c.gameObject.activeInHierarchy && c.Model != null)
                    .ToList();
                // The close check comes before the empty check, so the menu is closed on try 4
                // even with no cards. If the menu is still shown, every later try closes again and
                // adds to Stuck.
                if (_glitchTries >= 4)
                {
                    controller.OnCloseButtonClicked();
                    SwarmKitLog.Warn($"Auto : choix de glitch #{_glitches} résiste après {_glitchTries} tentatives ; fermeture demandée.");
                    Stuck++;
                    return;
                }
                if (cards.Count == 0)
                {
                    SwarmKitLog.Info($"Auto : choix de glitch #{_glitches}, tentative {_glitchTries} — aucune carte affichée.");
                    return;
                }
                GlitchElement card = cards[Random.Range(0, cards.Count)];
                // Replacement cards go to a different controller handler than plain glitch cards.
                bool replacement = card.TryCast<GlitchReplacementElement>() != null;
                if (replacement) controller.OnReplacementClicked(card.Model);
                else controller.OnGlitchClicked(card.Model);
                SwarmKitLog.Info($"Auto : choix de glitch #{_glitches}, tentative {_glitchTries} — "
                    + $"{(replacement ? "remplacement" : "glitch")} cliqué ({cards.Count} carte(s)).");
            }
            catch (System.Exception exception) { SwarmKitLog.Error("AutoPick (glitch)", exception); }
        }

        /// <summary>
        /// Coffres : active le saut automatique, puis, si le coffre reste affiché ChestDelay
        /// secondes, demande un saut une fois, sans jamais forcer la fermeture.
        /// </summary>
        private static void TickChest()
        {
            float now = Time.realtimeSinceStartup;
            // The widget is searched at most once per second, inactive objects included. A
            // destroyed reference triggers a new search.
            if (_chest == null || !_chest)
            {
                if (now < _chestFind) return;
                _chestFind = now + 1f;
                _chest = Object.FindObjectOfType<ChestWidget>(true);
                if (_chest == null) return;
            }

            var toggle = _chest.autoSkipToggle;
            // Auto-skip is switched on whenever it is found off, whether or not a chest is
            // showing.
            if (toggle != null && !toggle.Toggle)
            {
                // Case cochée sans déclencher l'action du bouton.
                toggle.ToggleSilently(true);
                SwarmKitLog.Info($"Auto : saut automatique des coffres activé (AutoSkip = {_chest.AutoSkip}).");
            }

            if (!_chest.IsActive)
            {
                // On closing, the log compares the gathered totals from before and after, and the
                // tracking is reset for the next chest.
                if (_chestSince >= 0f)
                {
                    SwarmKitLog.Info($"Auto : coffre #{_chests} refermé en {now - _chestSince:0.0} s — "
                        + $"ramassés {GatheredTotal()} (avant : {_gatheredBefore}), "
                        + $"récompenses prévues {RewardCount(_chest)}.");
                    _chestSince = -1f;
                    _chestTries = 0;
                    _chestStuck = false;
                }
                return;
            }
            if (_chestSince < 0f)
            {
                _chestSince = now;
                _chestNext = now + ChestDelay;
                _chests++;
                _gatheredBefore = GatheredTotal();
                SwarmKitLog.Info($"Auto : coffre #{_chests} ouvert (AutoSkip = {_chest.AutoSkip}), "
                    + $"ramassés {_gatheredBefore}, récompenses prévues {RewardCount(_chest)}.");
                return;
            }
            // Until ChestDelay elapses, nothing more is done.
            if (now < _chestNext) return;

            NudgeChest(now);
        }

        private static void NudgeChest(float now)
        {
            if (_chest == null) return;
            _chestTries++;
            _chestNext = now + ChestDelay;
            try
            {
                // The first nudge asks for a skip. The second, ChestDelay later, only logs the
                // chest and counts it as stuck. After that, each nudge only moves the timer.
                if (_chestTries == 1)
                {
                    // Saut forcé, une seule fois.
                    _chest.DoAutoSkipAction();
                    SwarmKitLog.Info($"Auto : coffre #{_chests} resté affiché {ChestDelay:0} s — saut automatique demandé (une fois).");
                }
                else if (!_chestStuck)
                {
                    _chestStuck = true;
                    Stuck++;
                    SwarmKitLog.Warn($"Auto : le coffre #{_chests} reste affiché ; aucune autre action (F8 débloque le temps de jeu).");
                }
            }
            catch (System.Exception exception) { SwarmKitLog.Error("AutoPick (coffre)", exception); }
        }

        private static void ClickRandomCard(LevelUpMenuController controller)
        {
            // Toutes les cartes actives de la scène, pas seulement celles du contrôleur.
            var cards = Object.FindObjectsOfType<LevelUpElement>().Where(c => c != null && c.gameObject.activeInHierarchy).ToList();
            if (cards.Count == 0)
            {
                SwarmKitLog.Info($"Auto : menu #{_menus}, tentative {_tries} — aucune carte affichée.");
                return;
            }
            // A random active card is clicked, and from try 3 on it is first selected with index
            // 0.
            LevelUpElement card = cards[Random.Range(0, cards.Count)];
            if (_tries >= 3) card.OnElementSelected(0);
            card.OnElementClicked();
            SwarmKitLog.Info($"Auto : menu #{_menus}, tentative {_tries} — carte cliquée "
                + $"({card.GetIl2CppType().Name}, {cards.Count} affichée(s), SelectedPerk "
                + $"{(controller.SelectedPerk == null ? "vide" : "posé")}).");
        }
    }
}
