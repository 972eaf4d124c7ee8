/*
 * Records a diagnostic trail of a co-op run to both the mod log and a per-session file. Install
 * attaches Trace as a Harmony prefix to every method listed in Targets. Each traced call is
 * counted in Counts and, if it passes the rate filter, written through Write. OnRunStarted
 * installs the patches and takes the first snapshot, Tick takes one every SnapshotEvery seconds of
 * real time, and OnRunEnded takes a last snapshot, then writes and clears the call counts. Write
 * is the single output path and opens the file lazily, so no file exists until something is
 * logged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Instances.Entities.Enemies.Inheritors.Bosses;
using Il2CppContent.Scripts.Instances.Spawners.Enemies;
using Il2CppContent.Scripts.Instances.Spawners.Pickups;
using Il2CppContent.Scripts.Pooling.Enemies;
using Il2CppContent.Scripts.Zenject.Services.Cinematic.Scripts;
using Il2CppContent.Scripts.Zenject.Services.Experience;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppMirror;
using Il2CppMultiplayer.Scripts;
using Il2CppMultiplayer.Scripts.Gameplay;
using Il2CppMultiplayer.Scripts.Instances;
using Il2CppMultiplayer.Scripts.Instances.Enemies;
using MelonLoader;
using SwarmKit.Marathon.Models;
using SwarmKit.Services;
using SwarmKit.WaveEditor.Models;
using SwarmKit.WaveEditor.Services;
using UnityEngine;

namespace SwarmKit.Marathon.Services;

/// <summary>
/// Sonde de diagnostic pour la coopération.
///
/// Ce qu'elle consigne, avec le rôle réseau de la machine :
///  * un instantané toutes les 30 s : scène, miroir actif ou non, état de la
///    surcharge des vagues, empreinte des fichiers de vagues, joueurs, chaque
///    instance de EnemySpawner (active ou non) et les ennemis présents ;
///  * les appels aux méthodes suivies (spawners, ennemis, joueurs, bosses, fin
///    de partie).
///
/// Un diagnostic seul : le patch ne touche à rien du jeu.
/// </summary>
internal static class CoopProbe
{
    /// <summary>
    /// Gates patching in Install and output in Trace and Tick. Turning it off mid-run silences
    /// traces but leaves the patches installed, since nothing here removes them.
    /// </summary>
    [ModOptionGroup("Coopération")]
    internal static MelonPreferences_Entry<bool> Enabled;

    /// <summary>
    /// Opened by the first Write and then kept open, so one file collects every line of the
    /// session.
    /// </summary>
    private static StreamWriter _file;
    /// <summary>
    /// Per-method call tally keyed "DeclaringType.Method". It drives the rate filter in Trace and
    /// the end-of-run summary, and only Summary empties it.
    /// </summary>
    private static readonly Dictionary<string, int> Counts = new();
    /// <summary>
    /// Serialises file creation and writes, so concurrent Write calls cannot open two files or
    /// interleave lines.
    /// </summary>
    private static readonly object FileLock = new();
    /// <summary>
    /// Real-time deadline for the next periodic snapshot, compared against
    /// Time.realtimeSinceStartup in Tick.
    /// </summary>
    private static float _nextSnapshot;
    /// <summary>
    /// Set before any patch is attempted, so Install runs at most once even when some patches fail.
    /// </summary>
    private static bool _patched;
    private const float SnapshotEvery = 30f;

    /// <summary>
    /// Maps Mirror's active flags to a role. Server and client both active means the host, and
    /// either one alone means a server or a client. Neither means solo, and any exception while
    /// reading the flags yields "?".
    /// </summary>
    internal static string Role()
    {
        try
        {
            var serveur = NetworkServer.active;
            var client = NetworkClient.active;
            if (serveur && client) return "hôte";
            if (serveur) return "serveur";
            if (client) return "client";
            return "solo";
        }
        catch
        {
            return "?";
        }
    }

    private static void Write(string text)
    {
        // Every line carries wall-clock time, the role and elapsed game time, so the files from
        // host and client can be lined up.
        var line = $"[{DateTime.Now:HH:mm:ss}] [{Role()} t={Game.ElapsedTime:0}s] {text}";
        // The line is echoed to the mod log first, so it still appears there if the file cannot be
        // opened.
        SwarmKitLog.Info($"Sonde {line}");
        try
        {
            lock (FileLock)
            {
                if (_file == null)
                {
                    // The file name carries the opening timestamp, so each session starts a fresh
                    // log in this folder.
                    var dossier = Path.Combine(Environment.CurrentDirectory, "UserData", "SwarmKit", "Coop");
                    Directory.CreateDirectory(dossier);
                    // Append mode with AutoFlush puts every line on disk at once, so the log
                    // survives an abrupt exit.
                    _file = new StreamWriter(Path.Combine(dossier, $"sonde-{DateTime.Now:yyyyMMdd-HHmmss}.log"), true, Encoding.UTF8)
                    {
                        AutoFlush = true
                    };
                    _file.WriteLine($"Sonde coop — {Environment.MachineName} — jeu {Application.version} — " +
                                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                }
                _file.WriteLine(line);
            }
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Pose les sondes. Les méthodes génériques, abstraites ou absentes sont ignorées une à
    /// une, le reste est posé quand même.
    /// </summary>
    internal static void Install()
    {
        // Returns without patching while disabled. Because _patched then stays false, a later call
        // made after enabling the option still installs.
        if (_patched || Enabled?.Value != true) return;
        _patched = true;
        var harmony = new Harmony("swarmkit.marathon.coopprobe");
        var trace = new HarmonyMethod(typeof(CoopProbe).GetMethod(nameof(Trace), BindingFlags.NonPublic | BindingFlags.Static));
        var posees = 0;
        var echecs = 0;

        foreach (var (type, methodNames) in Targets)
        {
            foreach (var name in methodNames)
            {
                // Every non-generic, non-abstract overload with the name is patched, so one name
                // can add several to the count. No match counts as one failure and is logged.
                var found = AccessTools.GetDeclaredMethods(type)
                    .Where(m => m.Name == name && !m.IsGenericMethod && !m.IsAbstract)
                    .ToList();
                if (found.Count == 0)
                {
                    echecs++;
                    SwarmKitLog.Warn($"Sonde : {type.Name}.{name} introuvable.");
                    continue;
                }
                foreach (var method in found)
                {
                    try
                    {
                        // Trace returns void, so as a prefix it never skips the original method.
                        harmony.Patch(method, prefix: trace);
                        posees++;
                    }
                    catch (Exception ex)
                    {
                        echecs++;
                        SwarmKitLog.Warn($"Sonde : {type.Name}.{name} non posée ({ex.GetType().Name}).");
                    }
                }
            }
        }

        SwarmKitLog.Info($"Sonde coop : {posees} méthode(s) sondée(s), {echecs} échec(s).");
    }

    /// <summary>
    /// Harmony supplies the instance, the original method and the arguments, so this one prefix
    /// serves every target. Exceptions are swallowed so that tracing cannot disturb the game.
    /// </summary>
    private static void Trace(object __instance, MethodBase __originalMethod, object[] __args)
    {
        try
        {
            if (Enabled?.Value != true) return;
            // Uses the simple declaring-type name, so the same method name on different types is
            // counted separately. AlwaysTypes is tested against that same simple name.
            var key = __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name;
            Counts.TryGetValue(key, out var count);
            Counts[key] = ++count;

            // Les méthodes d'état sont notées à chaque appel jusqu'au 300e ; les autres
            // sont abrégées après quelques apparitions, pour que le
            // fichier reste lisible sur une longue partie.
            var detail = Detail(__originalMethod, __args);
            // Detail is built before filtering because the boss and max-health tests read it. A
            // call is important when its type is in AlwaysTypes, when its spawn data names a
            // FinalBoss or MiniBoss category, or when it sets max health above 500.
            var important = AlwaysTypes.Contains(__originalMethod.DeclaringType?.Name ?? "") ||
                            detail.Contains("cat=FinalBoss") || detail.Contains("cat=MiniBoss") ||
                            BigMaxHealth(key, detail);
            // A call is written when it is among its method's first six, every hundredth, or
            // important and within the first 300. Example: an ordinary method's 7th call is
            // dropped and its 100th kept, while an important one's 301st is dropped and its 400th
            // kept.
            if ((!important || count > 300) && count > 6 && count % 100 != 0) return;

            Write($"{key} #{count}{Who(__instance)}{detail}");
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Un appel à UpdateMaxHealth dont la valeur maxHealth dépasse 500.
    /// </summary>
    private static bool BigMaxHealth(string key, string detail)
    {
        // Matches both RpcUpdateMaxHealth and CmdUpdateMaxHealth, and relies on Detail having
        // formatted the parameter under the name maxHealth.
        if (!key.EndsWith("UpdateMaxHealth", StringComparison.Ordinal)) return false;
        var at = detail.IndexOf("maxHealth=", StringComparison.Ordinal);
        if (at < 0) return false;
        // Takes the run of digits, dots and commas right after the 10-character "maxHealth="
        // prefix. For " — maxHealth=750.5 x=1" that run is "750.5", which parses to 750.5 and
        // gives true. A comma is read as the decimal point, and a malformed run such as "1.2.3"
        // fails to parse and gives false.
        var nombre = new string(detail.Skip(at + 10).TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',').ToArray());
        return float.TryParse(nombre.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var points)
               && points > 500;
    }

    private static string Who(object instance)
    {
        // Only networked components get a tag. For the host's local player it reads " (réseau SC
        // local id=<netId>)".
        if (instance is not NetworkBehaviour net) return "";
        try
        {
            return $" (réseau {(net.isServer ? "S" : "")}{(net.isClient ? "C" : "")}{(net.isLocalPlayer ? " local" : "")} id={net.netId})";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Le détail utile d'un appel : tout argument scalaire, plus ce qui compte pour un ennemi.</summary>
    private static string Detail(MethodBase method, object[] args)
    {
        if (args == null || args.Length == 0) return "";
        var parametres = method.GetParameters();
        var sb = new StringBuilder(" —");
        // Stops at the shorter of arguments and parameters, so every value has a name. Arguments
        // of any other type are skipped silently.
        for (var i = 0; i < args.Length && i < parametres.Length; i++)
        {
            switch (args[i])
            {
                case bool or int or uint or float or string or Enum:
                    sb.Append(CultureInfo.InvariantCulture, $" {parametres[i].Name}={args[i]}");
                    break;
                // Enemy spawn data is summarised by tem, category, skin and powerful flag. Trace
                // looks for FinalBoss and MiniBoss in this category text.
                case EnemyPool.EnemySpawnData data:
                    sb.Append(CultureInfo.InvariantCulture,
                        $" tem={data.Tem?.temEnum} cat={data.Tem?.category} skin={data.Skin} fort={data.IsPowerful}");
                    break;
            }
        }
        // The builder starts with the two-character " —" separator, so a length of 2 means nothing
        // was appended and an empty string is returned.
        return sb.Length > 2 ? sb.ToString() : "";
    }

    internal static void OnRunStarted()
    {
        // Patches go in before the first snapshot, so traced calls from the start of the run are
        // caught. On later runs Install does nothing.
        Install();
        Snapshot("début de partie");
        // Arms the periodic timer from the run start, so the first periodic snapshot comes
        // SnapshotEvery seconds later.
        _nextSnapshot = Time.realtimeSinceStartup + SnapshotEvery;
    }

    internal static void OnRunEnded()
    {
        Snapshot("fin de partie");
        Summary();
    }

    internal static void Tick()
    {
        // Uses real time since startup, which Time.timeScale does not affect.
        if (Enabled?.Value != true || !Game.IsRunning || Time.realtimeSinceStartup < _nextSnapshot) return;
        _nextSnapshot = Time.realtimeSinceStartup + SnapshotEvery;
        Snapshot("périodique");
    }

    /// <summary>Ce que les sondes ont vu au fil de la partie, avant de repartir à zéro.</summary>
    private static void Summary()
    {
        if (Counts.Count == 0)
        {
            Write("Sonde : aucun appel compté.");
            return;
        }
        Write("Appels comptés pendant la partie : " +
              string.Join(" ; ", Counts.OrderBy(c => c.Key).Select(c => $"{c.Key}={c.Value}")));
        // Clearing here makes each run's counts, and with them Trace's rate filter, start again
        // from zero.
        Counts.Clear();
    }

    /// <summary>
    /// Instantané : scène, état du réseau, surcharge des vagues, fichiers de vagues,
    /// joueurs, spawners et ennemis présents.
    /// </summary>
    private static void Snapshot(string reason)
    {
        try
        {
            var texte = new StringBuilder(
                $"Instantané ({reason}) : scène={Game.ActiveScene?.name} IsCoop={Game.IsCoop}");
            // Mirror state is read in its own try, so a failure there marks only that part
            // unreadable and the rest of the snapshot is still written.
            try
            {
                texte.Append(CultureInfo.InvariantCulture,
                    $" ; Mirror serveur={NetworkServer.active} hôte={NetworkServer.activeHost} " +
                    $"client={NetworkClient.active} connecté={NetworkClient.isConnected}");
                texte.Append(CultureInfo.InvariantCulture,
                    $" connexions={NetworkServer.connections?.Count}");
            }
            catch
            {
                texte.Append(" ; Mirror illisible");
            }
            var stage = Game.CurrentStage;
            var surcharge = WaveOverrideService.StateOf(stage);
            // Writes "aucune" when no override applies. Otherwise it writes the source, the finale
            // time from the marathon data (blank when absent) and the waves.
            texte.Append($" ; stage={stage?.stageName} surcharge={(surcharge is not null ? $"{surcharge.Source} finale={MarathonState.Marathon(surcharge)?.FinaleTime} vagues={surcharge.Waves}" : "aucune")}");
            texte.Append($" ; fichiers de vagues {Hashes()}");

            // CoopPlayer is tested before LocalPlayer, so a player castable to both is reported as
            // CoopPlayer. Only co-op players get the ghost flag and the network tag.
            foreach (var player in Game.Players)
            {
                var coop = player.TryCast<CoopPlayer>();
                var type = coop != null ? "CoopPlayer"
                    : player.TryCast<LocalPlayer>() != null ? "LocalPlayer" : "Player";
                texte.Append(CultureInfo.InvariantCulture, $"\n    joueur {player.name} type={type}");
                if (coop != null)
                    texte.Append(CultureInfo.InvariantCulture,
                        $" fantôme={coop.IsGhostMode}{Who(coop.GetComponent<PlayerNetworkBehaviour>())}");
            }

            foreach (var spawner in UnityEngine.Object.FindObjectsOfType<EnemySpawner>())
                texte.Append(CultureInfo.InvariantCulture,
                    $"\n    spawner {spawner.GetIl2CppType().Name} actif={spawner.isActiveAndEnabled}");

            // Enemies are grouped by concrete type, by category and, for networked ones, by S or C
            // for the server side. Three server-side mini bosses print as "<type>/MiniBoss/S×3",
            // and groups are sorted by key so successive snapshots line up.
            var enemis = UnityEngine.Object.FindObjectsOfType<EnemyTem>()
                .GroupBy(e => e.GetIl2CppType().Name + "/" + e.Tem?.TryCast<EnemyTemSo>()?.category +
                              (e.GetComponent<EnemyNetworkBehaviour>() is { } net ? (net.isServer ? "/S" : "/C") : ""))
                .OrderBy(g => g.Key).Select(g => $"{g.Key}×{g.Count()}");
            texte.Append("\n    ennemis : " + string.Join(", ", enemis));
            Write(texte.ToString());
        }
        catch (Exception ex)
        {
            // A failed snapshot goes only to the error log, never to the probe file.
            SwarmKitLog.Error("CoopProbe (instantané)", ex);
        }
    }

    /// <summary>
    /// Empreinte des fichiers de vagues : les 8 premiers caractères du SHA-256 de chacun.
    /// </summary>
    private static string Hashes()
    {
        try
        {
            // Files are sorted by path, so every machine lists them in the same order and the
            // fingerprints can be compared side by side.
            var files = Directory.EnumerateFiles(WaveOverrideService.OverrideDirectory, "*.waves.json")
                .OrderBy(f => f).ToList();
            return files.Count == 0 ? "aucun" : string.Join(", ", files.Select(f =>
                $"{Path.GetFileName(f)}={Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(f)))[..8]}"));
        }
        catch
        {
            return "illisibles";
        }
    }

    /// <summary>Les méthodes dont l'appel est à suivre.</summary>
    private static readonly (Type Type, string[] Methods)[] Targets =
    [
        (typeof(EnemySpawner), ["Spawn", "StopWave", "InitializeWave"]),
        (typeof(EnemySpawnerCoop), ["Initialize", "InitializeClient", "Spawn",
            "InitializeEnemySummonerPerPlayer", "SpawnSummonerPerPlayer", "AddModifiersRemote", "StopWave",
            "OnCoopGamePlayerDisconnect", "CalculateTemAmount", "NewCycleReachedRemote", "SendProgressionEvents"]),
        (typeof(EnemySpawnerCoop._WaveSpawnCoroutine_d__19), ["MoveNext"]),
        (typeof(EnemySpawner._WaveSpawnCoroutine_d__98), ["MoveNext"]),
        (typeof(EnemyNetworkBehaviour),
            ["OnStartClient", "InitializeTemData", "InitializeTemClient", "RpcInitializeData",
            "RpcUpdateMaxHealth", "CmdUpdateMaxHealth", "RpcHeal", "RpcOnDeathEvent", "CmdOnDeathEvent",
            "RpcIsDead", "RpcSetEnemyInstance"]),
        (typeof(CoopPlayer), ["InitializeServer", "InitializeClient", "SpawnPickupExp",
            "CheckPlayerDeathResurrection", "PlayerDeathEnd", "OnDeathEnd", "SetImmortalCoop", "ForceDisconnect"]),
        (typeof(ExperienceService), ["AddExperience", "StoreExperience", "OnExperienceClaimed",
            "ClaimedExperience", "LevelUp"]),
        (typeof(PickupSpawner), ["Spawn"]),
        (typeof(Player), ["OnFinalBossDefeated"]),
        (typeof(GameSystemCoop), ["CmdGameVictory", "RpcGameVictory", "GameOver", "RpcGameOver",
            "CmdCheckGameOver", "OnPlayerDead", "ServerStartGame"]),
        (typeof(FinalBossCoop), ["OnDeathTrigger", "OnDeathEnd", "DisplayVictoryMenu",
            "ServerSpawnBossRewards", "SpawnBossRewards"]),
        (typeof(MiniBossCoop), ["OnDeathTrigger", "OnDeathEnd"]),
        (typeof(BossCoop), ["OnDeathTrigger", "OnDeathEnd"]),
        (typeof(TemCardNetworkRoomManager), ["LastRunIsVictory"]),
        (typeof(FinalBoss), ["SpawnBossRewards"]),
        (typeof(TimerService), ["EndGame"]),
        (typeof(CinematicService), ["TriggerCinematic", "PlayCinematic"])
    ];

    /// <summary>Les types dont chaque appel est noté, pourvu qu'ils aient lieu.</summary>
    private static readonly HashSet<string> AlwaysTypes = new()
    {
        nameof(GameSystemCoop), nameof(FinalBossCoop), nameof(MiniBossCoop), nameof(BossCoop),
        nameof(TemCardNetworkRoomManager), nameof(CinematicService), nameof(TimerService),
        nameof(Player), nameof(FinalBoss)
    };
}
