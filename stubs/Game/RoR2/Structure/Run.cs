// Stand-in for RoR2's Run (stage count, expansions, run and player events, host-facing start, stage and spawn helpers), the Simulacrum run, artifacts and safe teleports.
using System;
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run, PlayerCharacterMasterController> onPlayerFirstCreatedServer;

        public int stageClearCount;
        public float ambientLevel = 1f;
        readonly HashSet<ExpansionDef> disabledExpansions = new HashSet<ExpansionDef>();

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => !disabledExpansions.Contains(expansionDef);

        public void SetExpansionEnabled(ExpansionDef expansionDef, bool enabled)
        {
            if (enabled) disabledExpansions.Remove(expansionDef);
            else disabledExpansions.Add(expansionDef);
        }

        public static Run Begin(SurvivorDef survivor)
        {
            instance = new GameObject("Run").AddComponent<Run>();
            onRunStartGlobal?.Invoke(instance);
            instance.AddPlayer(survivor, Vector3.zero).playerCharacterMasterController.networkUser.isLocalPlayer = true;
            new GameObject("HUD").AddComponent<HUD>();
            return instance;
        }

        /// <summary>A player joining the run on the player team; only the local one reads the keys.</summary>
        public CharacterMaster AddPlayer(SurvivorDef survivor, Vector3 position)
        {
            GameObject player = new GameObject("PlayerMaster", typeof(Inventory), typeof(CharacterMaster), typeof(PlayerCharacterMasterController));
            CharacterMaster master = player.GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = survivor.bodyPrefab;
            PlayerCharacterMasterController controller = player.GetComponent<PlayerCharacterMasterController>();
            controller.networkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            onPlayerFirstCreatedServer?.Invoke(this, controller);
            master.SpawnBody(position, Quaternion.identity);
            return master;
        }

        public CharacterBody SpawnEnemy(Vector3 position)
        {
            GameObject enemy = new GameObject("EnemyMaster", typeof(Inventory), typeof(CharacterMaster));
            CharacterMaster master = enemy.GetComponent<CharacterMaster>();
            master.bodyPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody");
            return master.SpawnBody(position, Quaternion.identity);
        }

        public void AdvanceStage()
        {
            stageClearCount++;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                player.master.preventRespawnUntilNextStageServer = false;
                player.master.Respawn(Vector3.zero, Quaternion.identity);
            }
        }

        public CharacterBody SetPlayerSkillVariant(int skillSlotIndex, uint variant)
        {
            CharacterMaster master = PlayerCharacterMasterController.instances[0].master;
            master.loadout.bodyLoadoutManager.SetSkillVariant(BodyCatalog.FindBodyIndex(master.bodyPrefab), skillSlotIndex, variant);
            CharacterBody body = master.GetBody();
            return master.Respawn(body ? body.footPosition : Vector3.zero, Quaternion.identity);
        }
    }

    public partial class InfiniteTowerRun : Run
    {
        public int waveIndex;
        public InfiniteTowerWaveController waveController;
    }

    public partial class InfiniteTowerWaveController : MonoBehaviour
    {
        public bool isFinished;
    }

    public partial class ArtifactDef : ScriptableObject { }

    public partial class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance;

        /// <summary>
        /// Always false, so every artifact counts as off; the game reports the run's artifact rule
        /// choices.
        /// </summary>
        public bool IsArtifactEnabled(ArtifactDef artifactDef) => false;
    }

    public partial class Xoroshiro128Plus
    {
        /// <summary>
        /// Ignores the seed and holds no state.
        /// </summary>
        public Xoroshiro128Plus(ulong seed) { }
    }

    public partial class RoR2Application : MonoBehaviour
    {
        public static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(0);
    }

    public static partial class TeleportHelper
    {
        /// <summary>
        /// Only drops the point to height 0 and never gives null; the game searches its node graph
        /// for nearby ground and can give null.
        /// </summary>
        public static Vector3? FindSafeTeleportDestination(Vector3 characterFootPosition, CharacterBody characterBodyOrPrefabComponent, Xoroshiro128Plus rng) =>
            new Vector3(characterFootPosition.x, 0f, characterFootPosition.z);
    }
}

namespace RoR2.Networking
{
    public partial class NetworkManagerSystem { }
}
