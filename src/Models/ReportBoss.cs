/*
 * A boss seen during a run, as RunReport records it: when it spawned, its name, its category at
 * spawn time, and when it was killed (null while alive).
 */
namespace SwarmKit.Marathon.Models;

/// <summary>Boss apparu pendant la partie.</summary>
internal sealed record ReportBoss(float At, string Tem, string Category, float? KilledAt);
