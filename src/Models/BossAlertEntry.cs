using Il2CppContent.Scripts.Instances.Entities.Enemies;

namespace SwarmKit.Marathon.Models;

/// <summary>
/// Alerte de boss : émetteur, ennemi concerné et nom affiché.
/// </summary>
internal sealed record BossAlertEntry(
    Il2CppSystem.Object Sender, EnemyTem Enemy, string Name);
