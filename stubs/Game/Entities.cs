/*
 * Stand-in for the game's solo entities and spawners: enemies that die (OnDeathTrigger, then their
 * death end a frame later), the final boss whose death reaches every player's OnFinalBossDefeated
 * (the win cinematic, then the end of the run) and its rewards, players who take damage and die, and the spawners that create an enemy from its template
 * (and show the game's own alert for a FinalBoss category).
 */
using System.Collections;
using Il2CppContent.Scripts.Data_Management.Cinematics;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Instances.Entities.Enemies.Inheritors.Bosses;
using Il2CppContent.Scripts.Instances.Spawners.Pickups;
using Il2CppContent.Scripts.Pooling.Enemies;
using Il2CppContent.Scripts.Utils.Custom_EventArgs;
using Il2CppContent.Scripts.Zenject.Services.Cinematic.Scripts;
using Il2CppContent.Scripts.Zenject.Services.CombatResolver;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using Il2CppContent.UI.Widgets.BossAlert.Scripts;
using Il2CppMirror;
using Il2CppMultiplayer.Scripts.Instances.Enemies;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppContent.Scripts.Instances.Entities.Enemies
{
    public class Enemy : MonoBehaviour
    {
        public bool IsDead { get; private set; }

        public virtual void OnDeathTrigger()
        {
            IsDead = true;
            StartCoroutine(DeathEnd());
        }

        private IEnumerator DeathEnd()
        {
            yield return null;
            OnDeathEnd();
        }

        /// <summary>Back to the pool.</summary>
        public virtual void OnDeathEnd() => gameObject.SetActive(false);
    }

    public class EnemyTem : Enemy
    {
        public EnemyTemSo Tem { get; set; }
    }
}

namespace Il2CppContent.Scripts.Instances.Entities.Enemies.Inheritors.Bosses
{
    public class FinalBoss : EnemyTem
    {
        public override void OnDeathTrigger()
        {
            base.OnDeathTrigger();
            Il2CppContent.Scripts.Instances.Entities.Allies.Players.Player.FinalBossDefeated(this);
        }

        public IEnumerator SpawnBossRewards()
        {
            Object.FindObjectOfType<PickupSpawner>()?.Spawn(PickupType.BossChest, 1);
            yield break;
        }
    }
}

namespace Il2CppContent.Scripts.Instances.Entities.Allies.Players
{
    public class Player : MonoBehaviour
    {
        public float health = 100f;
        public bool IsDead { get; private set; }

        public void Kill()
        {
            if (TryCast<LocalPlayer>() is { } local) local.TakeDamage(health, CombatResolverService.CombatTextType.Normal, 0);
            else Die();
        }

        protected void Die()
        {
            IsDead = true;
            Object.FindObjectOfType<TimerService>()?.EndGame();
        }

        /// <summary>Every player hears of a final boss's death.</summary>
        internal static void FinalBossDefeated(Enemy boss)
        {
            var args = new DeathEventArgs(boss);
            foreach (Player player in Object.FindObjectsOfType<Player>()) player.OnFinalBossDefeated(args);
        }

        public void OnFinalBossDefeated(DeathEventArgs deathEventArgs)
        {
            Object.FindObjectOfType<CinematicService>()?.TriggerCinematic(CinematicSo.CinematicType.HistoryGameWin);
            Object.FindObjectOfType<TimerService>()?.EndGame();
        }
    }

    public class LocalPlayer : Player
    {
        public void TakeDamage(float damage, CombatResolverService.CombatTextType damageType, uint enemyID)
        {
            if (IsDead) return;
            health -= damage;
            if (health <= 0f) Die();
        }
    }
}

namespace Il2CppContent.Scripts.Pooling.Enemies
{
    public sealed class EnemyPool
    {
        public sealed class EnemySpawnData
        {
            public EnemyTemSo Tem { get; set; }
            public string Skin { get; set; }
            public bool IsPowerful { get; set; }
        }
    }
}

namespace Il2CppContent.Scripts.Instances.Spawners.Enemies
{
    public class EnemySpawner : MonoBehaviour
    {
        public EnemyTem Spawn(EnemyPool.EnemySpawnData spawnData) => Create(spawnData, false);

        protected EnemyTem Create(EnemyPool.EnemySpawnData spawnData, bool coop)
        {
            EnemyTemSo tem = spawnData.Tem;
            var go = new GameObject(tem.name);
            EnemyTem enemy;
            if (tem.finalBossPrefab) enemy = coop ? go.AddComponent<FinalBossCoop>() : go.AddComponent<FinalBoss>();
            else if (coop && tem.category == EnemyTemSo.EnemyCategory.MiniBoss) enemy = go.AddComponent<MiniBossCoop>();
            else enemy = go.AddComponent<EnemyTem>();
            if (coop) go.AddComponent<EnemyNetworkBehaviour>().isServer = NetworkServer.active;
            enemy.Tem = tem;
            if (tem.category == EnemyTemSo.EnemyCategory.FinalBoss)
                Object.FindObjectOfType<BossAlertWidget>()?.SetData(this, enemy);
            return enemy;
        }

        public void StopWave() { }

        public void InitializeWave() { }

        public sealed class _WaveSpawnCoroutine_d__98
        {
            public bool MoveNext() => false;
        }
    }

    public class EnemySpawnerCoop : EnemySpawner
    {
        public new EnemyTem Spawn(EnemyPool.EnemySpawnData spawnData) => Create(spawnData, true);

        public void Initialize() { }
        public void InitializeClient() { }
        public void InitializeEnemySummonerPerPlayer() { }
        public void SpawnSummonerPerPlayer() { }
        public void AddModifiersRemote() { }
        public new void StopWave() { }
        public void OnCoopGamePlayerDisconnect() { }
        public int CalculateTemAmount(int amount) => amount;
        public void NewCycleReachedRemote(int cycle) { }
        public void SendProgressionEvents() { }

        public sealed class _WaveSpawnCoroutine_d__19
        {
            public bool MoveNext() => false;
        }
    }
}

namespace Il2CppContent.Scripts.Instances.Spawners.Pickups
{
    public sealed class PickupSpawner : MonoBehaviour
    {
        public Dictionary<PickupType, int> Spawned { get; } = new();

        public void Spawn(PickupType pickup, int amount) => Spawned[pickup] = Spawned.GetValueOrDefault(pickup) + amount;
    }
}
