/*
 * Gives the game's data assets that the modules read, here every enemy template it holds.
 */
using Il2CppContent.Scripts.Data_Management.Tems;
using UnityEngine;

namespace SwarmKit.Data.Services;

/// <summary>Les données du jeu.</summary>
public static class GameDb
{
    /// <summary>Tous les modèles d'ennemis chargés par le jeu.</summary>
    public static IEnumerable<EnemyTemSo> AllEnemies => Resources.FindObjectsOfTypeAll<EnemyTemSo>();
}
