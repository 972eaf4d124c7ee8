/*
 * Harmony prefix on the local player's TakeDamage. When the debug option is on, it skips the
 * original method, so the hit is dropped entirely rather than reduced. A hit still passes if
 * lethal damage is allowed, if InKill is above zero, or if it reaches the overkill threshold. This
 * patch only reads AllowLethal and InKill, so whatever raises them must also lower them, or
 * protection stays off.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Zenject.Services.CombatResolver;
using MelonLoader;
using SwarmKit.Marathon.Models;

namespace SwarmKit.Marathon.Patches.Gameplay;

/// <summary>
/// Vague de debug (« Enabled ») : le joueur local ne prend aucun dégât, sauf
/// si les dégâts sont explicitement autorisés ou dépassent le seuil de mise à
/// mort forcée.
/// </summary>
[HarmonyPatch(typeof(LocalPlayer), nameof(LocalPlayer.TakeDamage))]
internal static class DebugWaveMode
{
    /// <summary>Active le mode vague de debug.</summary>
    [ModOptionGroup("Tests")]
    internal static MelonPreferences_Entry<bool>? Enabled;

    /// <summary>Laisse les dégâts s'appliquer tels quels tant qu'il est levé.</summary>
    internal static bool AllowLethal;

    /// <summary>Mises à mort en cours : tant qu'il est positif, les dégâts passent.</summary>
    internal static int InKill;

    /// <summary>Seuil à partir duquel un coup passe toujours (mise à mort forcée).</summary>
    private const float Overkill = 1_000_000f;

    private static bool Prefix(
        float damage, CombatResolverService.CombatTextType damageType, uint enemyID)
    {
        try
        {
            // A missing entry, such as before preferences are created, counts as off, and damage
            // applies normally.
            if (Enabled?.Value != true)
            {
                return true;
            }
            // For example, a 999,999 hit is blocked while a 1,000,000 hit goes through.
            return AllowLethal || InKill > 0 || damage >= Overkill;
        }
        catch
        {
            return true; // un filtre défaillant ne bride pas le jeu
        }
    }
}
