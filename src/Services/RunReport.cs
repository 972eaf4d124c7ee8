/*
 * Collects what happens in one run: enemy spawns, waves, boss spawns and kills, death or victory,
 * and the latest elapsed time. At the end it formats a summary that goes line by line to the log
 * and to a timestamped UTF-8 file under UserData\SwarmKit\Reports in the current directory. Begin
 * resets all state and must come first. Spawned, WaveStarted, BossKilled, PlayerDied, Victory and
 * Tick feed it during the run, and Write reads it. Level-menu and chest counts are reported as
 * differences from AutoPick's counters taken at Begin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using SwarmKit.Marathon.Models;
using SwarmKit.Services;
using SwarmKit.WaveEditor.Services;

namespace SwarmKit.Marathon.Services;

/// <summary>
/// Ce qui est apparu pendant la partie, écrit dans le log et dans un fichier à la sortie de la partie.
/// </summary>
internal static class RunReport
{
    /// <summary>
    /// Every non-Aux spawn in order, each with its kill time once known.
    /// </summary>
    private static readonly List<ReportBoss> Bosses = new();
    /// <summary>
    /// Spawn count per enemy name, compared case-insensitively, used to find which ordinary enemies
    /// never appeared.
    /// </summary>
    private static readonly Dictionary<string, int> Seen = new(StringComparer.OrdinalIgnoreCase);

    private static string ReportDirectory { get; } =
        Path.Combine(Environment.CurrentDirectory, "UserData", "SwarmKit", "Reports");

    private static string _stage = "?";
    /// <summary>
    /// Finale time from the stage's marathon data. Null means the run is not a marathon, which
    /// hides both the list of absent enemies and the boss loot line.
    /// </summary>
    private static int? _finale;
    private static int _spawns;
    private static int _waves;
    private static int _bossWaves;
    /// <summary>
    /// Kept as a maximum, so a lower later reading never shortens the reported length.
    /// </summary>
    private static float _last;
    private static float? _diedAt;
    private static bool _victory;
    /// <summary>
    /// AutoPick counters at Begin, so the report shows only what this run added.
    /// </summary>
    private static int _menusAtStart;
    private static int _chestsAtStart;

    internal static void Begin(StageSo? stage)
    {
        Bosses.Clear();
        Seen.Clear();
        _stage = stage?.stageName.ToString() ?? "?";
        _finale = MarathonState.Marathon(WaveOverrideService.StateOf(stage))?.FinaleTime;
        _spawns = _waves = _bossWaves = 0;
        _last = 0f;
        _diedAt = null;
        _victory = false;
        _menusAtStart = AutoPick.Menus;
        _chestsAtStart = AutoPick.Chests;
    }

    internal static void Tick()
    {
        var elapsed = Game.ElapsedTime;
        if (elapsed > _last) _last = elapsed;
    }

    internal static void WaveStarted(bool isBoss)
    {
        _waves++;
        if (isBoss) _bossWaves++;
    }

    /// <summary>
    /// Only the first death is kept.
    /// </summary>
    internal static void PlayerDied() => _diedAt ??= Game.ElapsedTime;

    internal static void Victory() => _victory = true;

    internal static void Spawned(EnemyTemSo tem, float at)
    {
        _spawns++;

        var name = tem.temEnum.ToString();
        // GetValueOrDefault gives 0 for a new name, so the first sighting stores 1.
        Seen[name] = Seen.GetValueOrDefault(name) + 1;

        // Every category other than Aux counts as a boss. The category is read at spawn time, so a
        // demoted final boss is recorded as MiniBoss.
        if (tem.category != EnemyTemSo.EnemyCategory.Aux)
            Bosses.Add(new ReportBoss(at, name, tem.category.ToString(), null));
    }

    internal static void BossKilled(string? tem, float at)
    {
        if (tem is null) return;

        // Marks the latest entry with that name that is still alive, so with two of the same boss
        // alive the later spawn gets the kill. A kill with no matching entry changes nothing.
        var index = Bosses.FindLastIndex(b => b.Tem == tem && b.KilledAt is null);
        if (index >= 0) Bosses[index] = Bosses[index] with { KilledAt = at };
    }

    /// <summary>
    /// Minutes and seconds, truncated: 125.9 s gives 02:05. Minutes go past 59, so 3725 s gives
    /// 62:05.
    /// </summary>
    private static string Clock(float seconds) => $"{(int)seconds / 60:00}:{(int)seconds % 60:00}";

    internal static void Write()
    {
        try
        {
            var lines = new StringBuilder();
            lines.AppendLine(FormattableString.Invariant($"== Bilan de partie — {_stage} =="));

            // Death wins over victory when both were recorded. With neither, the run is reported
            // as exited or abandoned.
            var end = "sortie ou abandon";
            if (_diedAt is not null)
                end = $"mort du joueur à {Clock(_diedAt.Value)}";
            else if (_victory)
                end = "victoire (finale terminé)";
            lines.AppendLine(
                $"Durée : {Clock(_last)}" + (_finale is { } f ? $" (finale prévu à {Clock(f)})" : "") +
                $" — fin : {end}");

            lines.AppendLine(FormattableString.Invariant(
                $"Vagues lancées : {_waves} (dont {_bossWaves} de boss)"));

            // The ordinary enemies are taken from MarathonRoster.Generic and matched against Seen
            // case-insensitively.
            var regular = MarathonRoster.Generic.Select(r => r.Tem).ToList();
            var missing = regular.Where(t => !Seen.ContainsKey(t)).ToList();
            // With 20 ordinary enemies and 3 never seen, this reads 17/20. The absent names are
            // listed only in a marathon.
            lines.AppendLine(
                $"Apparitions : {_spawns} au total, {regular.Count - missing.Count}/{regular.Count} " +
                $"ennemis ordinaires distincts vus" +
                (missing.Count > 0 && _finale is not null ? $" — absents : {string.Join(", ", missing)}" : ""));

            // Counts by matching the enum names captured at spawn against "MiniBoss" and
            // "FinalBoss".
            lines.AppendLine(FormattableString.Invariant(
                $"Boss apparus : {Bosses.Count} ({Bosses.Count(b => b.Category == "MiniBoss")} mini-boss, {Bosses.Count(b => b.Category == "FinalBoss")} boss final) — tués : {Bosses.Count(b => b.KilledAt is not null)}"));
            foreach (var b in Bosses)
                lines.AppendLine(
                    $"  {Clock(b.At)}  {b.Tem,-12} {b.Category,-9} " +
                    (b.KilledAt is { } k ? $"tué à {Clock(k)}" : "vivant à la fin"));

            if (_finale is not null)
                lines.AppendLine(FormattableString.Invariant(
                    $"Glitchs lâchés par les boss : {BossLoot.Drops} ; orbes d'XP : {BossLoot.XpDrops}"));

            // Shown only when the AutoPick setting exists and is on. Glitch choices and stuck
            // counts are raw totals, not differences from Begin.
            if (AutoPick.Enabled?.Value ?? false)
                lines.AppendLine(
                    $"Récompenses : {AutoPick.Menus - _menusAtStart} menu(s) de niveau, " +
                    $"{AutoPick.Glitches} choix de glitch et {AutoPick.Chests - _chestsAtStart} " +
                    $"coffre(s) traités automatiquement" +
                    (AutoPick.Stuck > 0 ? $", {AutoPick.Stuck} coincé(s)" : ""));

            var report = lines.ToString();

            // Logs each line on its own and trims a trailing carriage return, since AppendLine can
            // end lines with \r\n.
            foreach (var line in report.TrimEnd().Split('\n')) SwarmKitLog.Info(line.TrimEnd());

            Directory.CreateDirectory(ReportDirectory);
            // The seconds in the file name keep reports apart unless two writes fall in the same
            // second. UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(
                Path.Combine(ReportDirectory, $"run-{DateTime.Now:yyyyMMdd-HHmmss}.txt"),
                report,
                new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            // Any failure, including a file error, is logged and the report is dropped instead of
            // thrown.
            SwarmKitLog.Error("Bilan de partie", ex);
        }
    }
}
