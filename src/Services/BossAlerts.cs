/*
 * Plays the game's boss alerts one after another, because its single alert widget can only show
 * one at a time. OnSetData uses Harmony's prefix form, where __instance is the widget and
 * returning false skips the game's SetData. It records the widget, lets an alert through when the
 * widget is free and otherwise holds the alert in a queue. Spawned schedules final bosses in
 * marathon runs, and Tick turns due spawns into queued alerts, then replays the next one once the
 * widget is free. Reset clears the per-run state but keeps the widget, base duration and slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.UI.Widgets.BossAlert.Scripts;
using MelonLoader;
using SwarmKit.Marathon.Models;
using SwarmKit.Services;
using UnityEngine;
using SwarmKit.WaveEditor.Services;

namespace SwarmKit.Marathon.Services;

/// <summary>Alertes de boss : une vague peut faire apparaître plusieurs boss, mais le widget
/// du jeu n'affiche qu'une alerte à la fois. On prend donc le widget en main et on joue
/// ses alertes l'une après l'autre.</summary>
internal static class BossAlerts
{
    /// <summary>
    /// Alerts held until the widget is free, played first in, first out.
    /// </summary>
    private static readonly Queue<BossAlertEntry> Waiting = new();
    /// <summary>
    /// Instance IDs of enemies that already had an alert, so a boss never gets a second alert from
    /// Spawned.
    /// </summary>
    private static readonly HashSet<int> Alerted = new();
    /// <summary>
    /// Final-boss spawns waiting until their due time, which gives the game's own alert 1.5 seconds
    /// to claim the boss first.
    /// </summary>
    private static readonly List<(EnemyTem Enemy, string Name, float At)> Pending = new();

    [ModOptionGroup("Partie")]
    internal static MelonPreferences_Entry<bool> Enabled;

    private static BossAlertWidget _widget;
    private static bool _replay;
    private static float _slot;
    private static float _baseDuration;
    /// <summary>
    /// Starts far in the past so Busy reports free before any alert has run.
    /// </summary>
    private static float _startedAt = -100f;
    private static int _logged;

    // Boss de fin dont l'apparition reçoit une alerte s'il n'en a pas déjà eu une.
    private static readonly HashSet<string> Finals = new(MarathonBuilder.FinalBosses, StringComparer.OrdinalIgnoreCase);

    internal static void Reset()
    {
        Waiting.Clear();
        Alerted.Clear();
        Pending.Clear();
        _startedAt = -100f;
        _logged = 0;
    }

    // Le journal se limite aux 80 premiers messages.
    private static void Log(string message)
    {
        // The post-increment counts every call, so only calls 0 to 79 are written.
        if (_logged++ < 80)
        { SwarmKitLog.Info("Alertes de boss : " + message); }
    }

    internal static bool OnSetData(BossAlertWidget __instance, Il2CppSystem.Object sender,
        EnemyTem enemyTem)
    {
        try
        {
            _widget = __instance;
            // When disabled, or with no enemy, the game's SetData runs untouched.
            if (Enabled?.Value == false || enemyTem == null)
            { return true; }
            // Captured once, so Start can restore the same duration before each alert.
            if (_baseDuration <= 0f)
            { _baseDuration = __instance.alertDuration; }
            // A replay started by Tick must reach the game's SetData without being queued again.
            if (_replay)
            { return true; }

            var name = enemyTem.Tem?.temEnum.ToString() ?? enemyTem.name;
            // Marks the enemy so a pending Spawned entry for it is dropped.
            Alerted.Add(enemyTem.GetInstanceID());

            if (!Busy())
            {
                Start(__instance);
                Log($"« {name} » affichée tout de suite.");
                return true;
            }

            // Une alerte est déjà à l'écran : on coupe celle-ci, elle sera rejouée depuis la file.
            Enqueue(new BossAlertEntry(sender, enemyTem, name));
            return false;
        }
        catch (Exception ex)
        {
            SwarmKitLog.Error(nameof(BossAlerts), ex);
            return true;
        }
    }

    private static bool Busy()
    {
        // For example, with a 4 s slot started at 10, the widget is busy until 14, and until 17
        // while it is still not Disabled.
        return Time.realtimeSinceStartup < _startedAt + _slot
            || (_widget != null && _widget.Status != BossAlertWidget.DisplayStatus.Disabled
                && Time.realtimeSinceStartup < _startedAt + _slot + 3f);
    }

    private static void Start(BossAlertWidget widget)
    {
        // A replay can come before any game alert, so the base duration may be captured here.
        if (_baseDuration <= 0f)
        { _baseDuration = widget.alertDuration; }
        widget.alertDuration = _baseDuration;
        _startedAt = Time.realtimeSinceStartup;
        // The slot covers the fade-in, the display and the fade-out.
        _slot = widget.appearCanvasDuration + widget.alertDuration + widget.disappearCanvasDuration;
    }

    private static void Enqueue(BossAlertEntry entry)
    {
        // Only one waiting alert is kept per boss name.
        if (Waiting.Any(e => e.Name == entry.Name))
        { return; }
        Waiting.Enqueue(entry);
        Log($"« {entry.Name} » mise en file ({Waiting.Count} en attente).");
    }

    internal static void Spawned(EnemyTem enemy, string tem)
    {
        if (Enabled?.Value == false || enemy == null || tem == null || !Finals.Contains(tem))
        { return; }
        if (MarathonState.Marathon(WaveOverrideService.StateOf(Game.CurrentStage)) == null)
        { return; }
        // The alert is due 1.5 seconds after the spawn.
        Pending.Add((enemy, tem, Time.realtimeSinceStartup + 1.5f));
    }

    internal static void Tick()
    {
        if (Enabled?.Value == false)
        { return; }

        var now = Time.realtimeSinceStartup;
        // Going backwards keeps RemoveAt from skipping entries.
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            if (now < Pending[i].At)
            { continue; }

            var (enemy, name, _) = Pending[i];
            Pending.RemoveAt(i);
            if (enemy == null || Alerted.Contains(enemy.GetInstanceID()))
            { continue; }

            Alerted.Add(enemy.GetInstanceID());
            // A missing or destroyed widget is searched again. Passing true also finds an inactive
            // widget, for a final boss that spawns before any game alert.
            if (!_widget)
            { _widget = UnityEngine.Object.FindObjectOfType<BossAlertWidget>(true); }
            if (_widget == null)
            { Log($"widget introuvable : « {name} » sans alerte."); continue; }
            Enqueue(new BossAlertEntry(null, enemy, name));
        }

        // At most one alert starts per tick, and only when the widget is free.
        if (Waiting.Count == 0 || _widget == null || Busy())
        { return; }

        var entry = Waiting.Dequeue();
        // An entry whose enemy no longer exists is dropped without being shown.
        if (entry.Enemy == null)
        { return; }

        Start(_widget);
        // The finally block clears this flag even when SetData throws, so later game alerts are
        // queued again.
        _replay = true;
        try
        {
            _widget.SetData(entry.Sender, entry.Enemy);
            Log($"« {entry.Name} » affichée ({Waiting.Count} restante(s)).");
        }
        catch (Exception ex)
        { SwarmKitLog.Error($"{nameof(BossAlerts)} (relecture)", ex); }
        finally
        { _replay = false; }
    }
}
