/*
 * Stand-in for the game's co-op layer (Il2CppMultiplayer): the room manager, the co-op game system
 * whose victory command leads to the victory RPC and the end of the run, co-op players, and the
 * co-op bosses. A co-op final boss's death reaches every player's OnFinalBossDefeated, as a solo
 * one does, then, on the server, CmdGameVictory, then its victory menu. The other calls exist for the co-op probe and do nothing here.
 */
using System.Collections;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Instances.Spawners.Pickups;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using Il2CppMirror;
using Il2CppMultiplayer.Scripts.Gameplay;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppMultiplayer.Scripts
{
    public sealed class TemCardNetworkRoomManager : MonoBehaviour
    {
        public bool lastRunVictory;

        public bool LastRunIsVictory() => lastRunVictory;
    }
}

namespace Il2CppMultiplayer.Scripts.Gameplay
{
    public sealed class GameSystemCoop : MonoBehaviour
    {
        public void CmdGameVictory() => RpcGameVictory();

        public void RpcGameVictory()
        {
            if (Object.FindObjectOfType<TemCardNetworkRoomManager>() is { } room) room.lastRunVictory = true;
            Object.FindObjectOfType<TimerService>()?.EndGame();
        }

        public void GameOver() { }
        public void RpcGameOver() { }
        public void CmdCheckGameOver() { }
        public void OnPlayerDead() { }
        public void ServerStartGame() { }
    }
}

namespace Il2CppMultiplayer.Scripts.Instances
{
    public sealed class CoopPlayer : Player
    {
        public bool IsGhostMode { get; set; }

        public void InitializeServer() { }
        public void InitializeClient() { }
        public void SpawnPickupExp() { }
        public void CheckPlayerDeathResurrection() { }
        public void PlayerDeathEnd() { }
        public void OnDeathEnd() { }
        public void SetImmortalCoop(bool immortal) { }
        public void ForceDisconnect() { }
    }

    public sealed class PlayerNetworkBehaviour : NetworkBehaviour
    {
    }
}

namespace Il2CppMultiplayer.Scripts.Instances.Enemies
{
    public class BossCoop : EnemyTem
    {
        public override void OnDeathTrigger() => base.OnDeathTrigger();
        public override void OnDeathEnd() => base.OnDeathEnd();
    }

    public sealed class MiniBossCoop : BossCoop
    {
        public override void OnDeathTrigger() => base.OnDeathTrigger();
        public override void OnDeathEnd() => base.OnDeathEnd();
    }

    public sealed class FinalBossCoop : BossCoop
    {
        public override void OnDeathTrigger()
        {
            base.OnDeathTrigger();
            Player.FinalBossDefeated(this);
            if (NetworkServer.active) Object.FindObjectOfType<GameSystemCoop>()?.CmdGameVictory();
            DisplayVictoryMenu();
        }

        public override void OnDeathEnd() => base.OnDeathEnd();

        /// <summary>The victory menu shows on screen: nothing for the stand-in to do.</summary>
        public void DisplayVictoryMenu() { }

        public void ServerSpawnBossRewards() => StartCoroutine(SpawnBossRewards());

        public IEnumerator SpawnBossRewards()
        {
            Object.FindObjectOfType<PickupSpawner>()?.Spawn(PickupType.BossChest, 1);
            yield break;
        }
    }

    public sealed class EnemyNetworkBehaviour : NetworkBehaviour
    {
        public void OnStartClient() { }
        public void InitializeTemData() { }
        public void InitializeTemClient() { }
        public void RpcInitializeData() { }
        public void RpcUpdateMaxHealth(float maxHealth) { }
        public void CmdUpdateMaxHealth(float maxHealth) { }
        public void RpcHeal(float amount) { }
        public void RpcOnDeathEvent() { }
        public void CmdOnDeathEvent() { }
        public void RpcIsDead(bool isDead) { }
        public void RpcSetEnemyInstance() { }
    }
}
