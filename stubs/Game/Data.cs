/*
 * Stand-in for the game's data assets (Il2CppContent.Scripts.Data_Management and Utils): stages,
 * enemy templates with their categories, cinematics, pickups and the enemy names enum. The
 * templates are loaded once by GameHost.Boot, one per enemy name.
 */
using Il2CppContent.Scripts.Utils.TemEnumHandler;
using UnityEngine;

namespace Il2CppContent.Scripts.Utils.TemEnumHandler
{
    /// <summary>Ordinary enemies first, then the mini bosses, then the final bosses.</summary>
    public enum TemEnum
    {
        Pebbit, Sprigle, Flitter, Mudlet, Thornback, Cragmaw, Ironhide, Stormfang,
        Magmut, Granpah, Rhoulder, Gyalis, Piraniant, Osukai, Cycrox, Golzy, Zizare, Gorong, Shuine, Loatle,
        Chimurian, Arachnyte, Anatan,
        Gharunder, Aohi, Oceara, Yowlar, Nessla, Tyranak, Volgon, Galios, GaliosUmbra,
    }
}

namespace Il2CppContent.Scripts.Utils.Custom_EventArgs
{
    public sealed class DeathEventArgs : Il2CppSystem.Object
    {
        public Il2CppContent.Scripts.Instances.Entities.Enemies.Enemy Enemy { get; }

        public DeathEventArgs(Il2CppContent.Scripts.Instances.Entities.Enemies.Enemy enemy) => Enemy = enemy;
    }
}

namespace Il2CppContent.Scripts.Data_Management.Stages
{
    public sealed class StageSo : ScriptableObject
    {
        public string stageName;
        public int maxMatchDuration;
    }
}

namespace Il2CppContent.Scripts.Data_Management.Tems
{
    public sealed class EnemyTemSo : ScriptableObject
    {
        public enum EnemyCategory
        {
            Aux,
            MiniBoss,
            FinalBoss,
        }

        public TemEnum temEnum;
        public EnemyCategory category;
        /// <summary>The prefab is a final boss, whatever the category says.</summary>
        public bool finalBossPrefab;

        internal static void LoadAll()
        {
            foreach (TemEnum tem in Enum.GetValues<TemEnum>())
            {
                EnemyCategory category = tem >= TemEnum.Gharunder ? EnemyCategory.FinalBoss
                    : tem >= TemEnum.Magmut ? EnemyCategory.MiniBoss : EnemyCategory.Aux;
                new EnemyTemSo { name = tem.ToString(), temEnum = tem, category = category, finalBossPrefab = category == EnemyCategory.FinalBoss };
            }
        }

        public static EnemyTemSo Get(string tem) => Resources.FindObjectsOfTypeAll<EnemyTemSo>().First(t => t.name == tem);
    }
}

namespace Il2CppContent.Scripts.Data_Management.Cinematics
{
    public sealed class CinematicSo : ScriptableObject
    {
        public enum CinematicType
        {
            HistoryGameWin,
        }
    }
}

namespace Il2CppContent.Scripts.Data_Management.Pickups
{
    public enum PickupType
    {
        Experience,
        Glitch,
        BossChest,
    }

    /// <summary>What the players gathered during the run.</summary>
    public sealed class RunStats : MonoBehaviour
    {
        public Dictionary<PickupType, int> GatheredPickups { get; } = new();
    }
}
