// Stand-in for RoR2's masters: CharacterMaster (spawn, respawn, death and revive hooks), minion ownership, the player controller and user, loadouts.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterMaster : NetworkBehaviour
    {
        static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public Loadout loadout = new Loadout();
        public Vector3 deathFootPosition;
        public bool preventGameOver = true, preventRespawnUntilNextStageServer, killedByUnsafeArea;
        CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        void Awake() => loadout = new Loadout();
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        public CharacterBody GetBody() => body;
        public GameObject GetBodyObject() => body ? body.gameObject : null;

        public void SetLoadoutServer(Loadout newLoadout) => newLoadout.Copy(loadout);

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            GameObject bodyObject = Object.Instantiate(bodyPrefab, position, rotation);
            bodyObject.name = bodyPrefab.name;
            body = bodyObject.GetComponent<CharacterBody>();
            body.master = this;
            TeamComponent team = bodyObject.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            GenericSkill[] skills = bodyObject.GetComponents<GenericSkill>();
            for (int i = 0; i < skills.Length; i++)
            {
                var variants = skills[i].skillFamily ? skills[i].skillFamily.variants : null;
                uint variant = loadout.bodyLoadoutManager.GetSkillVariant(body.bodyIndex, i);
                if (variants != null && variant < variants.Length) skills[i].SetBaseSkill(variants[variant].skillDef);
            }
            ModelSkinController skins = bodyObject.GetComponentInChildren<ModelSkinController>(true);
            if (skins) skins.ApplySkin((int)loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex));
            bodyObject.SetActive(true);
            return body;
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (body) Object.Destroy(body.gameObject);
            return SpawnBody(footPosition, rotation);
        }

        public void OnBodyDeath(CharacterBody body)
        {
            deathFootPosition = body.footPosition;
            TryReviveOnBodyDeath(body);
        }

        /// <summary>
        /// Without a hook this returns false; the game's version can revive the body by using up an
        /// extra-life item.
        /// </summary>
        public bool TryReviveOnBodyDeath(CharacterBody body) => On.RoR2.CharacterMaster.RunTryRevive(this, body, (self, b) => false);
    }

    public partial class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }

        public NetworkInstanceId NetworkownerMasterId => ownerMaster ? ownerMaster.netId : NetworkInstanceId.Invalid;

        public void SetOwner(CharacterMaster newOwnerMaster) => ownerMaster = newOwnerMaster;
    }

    public partial class PlayerCharacterMasterController : NetworkBehaviour
    {
        static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        /// <summary>
        /// Reads fixed keys through UnityEngine.Input and never sets the aim; the game reads the
        /// user's bound actions and aims from the camera.
        /// </summary>
        void FixedUpdate()
        {
            CharacterBody body = master.GetBody();
            InputBankTest bank = body ? body.GetComponent<InputBankTest>() : null;
            if (!bank || !networkUser || !networkUser.isLocalPlayer) return;
            bank.skill1.PushState(Input.GetKey(KeyCode.Mouse0));
            bank.skill2.PushState(Input.GetKey(KeyCode.Mouse1));
            bank.skill3.PushState(Input.GetKey(KeyCode.LeftShift));
            bank.skill4.PushState(Input.GetKey(KeyCode.R));
            bank.sprint.PushState(Input.GetKey(KeyCode.LeftControl));
            bank.jump.PushState(Input.GetKey(KeyCode.Space));
            Vector3 ahead = Vector3.ProjectOnPlane(bank.aimDirection, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, ahead);
            Vector3 move = ahead * (Axis(KeyCode.W) - Axis(KeyCode.S)) + right * (Axis(KeyCode.D) - Axis(KeyCode.A));
            bank.moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
        }

        static float Axis(KeyCode key) => Input.GetKey(key) ? 1f : 0f;
    }

    public partial class NetworkUser : NetworkBehaviour
    {
    }

    public partial class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public static Loadout RequestInstance() => new Loadout();
        /// <summary>
        /// Does nothing, and RequestInstance always allocates, where the game pools loadouts.
        /// </summary>
        public static void ReturnInstance(Loadout loadout) { }

        public void Copy(Loadout dest)
        {
            dest.bodyLoadoutManager.skins = new Dictionary<BodyIndex, uint>(bodyLoadoutManager.skins);
            dest.bodyLoadoutManager.skills = new Dictionary<(BodyIndex, int), uint>(bodyLoadoutManager.skills);
        }

        public partial class BodyLoadoutManager
        {
            internal Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            internal Dictionary<(BodyIndex, int), uint> skills = new Dictionary<(BodyIndex, int), uint>();

            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out uint skin) ? skin : 0;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => skins[bodyIndex] = skinIndex;
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlotIndex) => skills.TryGetValue((bodyIndex, skillSlotIndex), out uint v) ? v : 0;
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlotIndex, uint skillVariant) => skills[(bodyIndex, skillSlotIndex)] = skillVariant;
        }
    }
}
