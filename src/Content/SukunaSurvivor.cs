/*
 * Builds and registers a playable character and its content from cloned base-game prefabs.
 * Initialize runs the steps in a fixed order: CreateBody fills BodyPrefab, and CreateSkills,
 * CreateMaster and CreateSurvivorDef all read it, so the body must come first. Skills are made as
 * SkillDefs by CreateSkillDef, grouped into families attached to GenericSkill slots by
 * CreateSkillSlot and AddSkill, and every created asset is added to the JujutsuContentPack lists.
 * RecolorModel is a fallback that tints the cloned model's materials when
 * SukunaImportedModel.Apply reports failure.
 */
using System;
using System.Runtime.CompilerServices;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Guide;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Holds the created prefabs and definitions in static properties that other code reads after
    /// Initialize has run.
    /// </summary>
    internal static class SukunaSurvivor
    {
        internal const string BodyName = "RyomenSukunaBody";
        internal const string MasterName = "RyomenSukunaMonsterMaster";
        internal static readonly Color EnergyColour = new Color(0.92f, 0.10f, 0.12f, 1f);
        /// <summary>
        /// Exposed as a constant, and also assigned to the body's base armor in CreateBody.
        /// </summary>
        internal const float BaseArmor = 30f;
        internal static GameObject BodyPrefab { get; private set; }
        internal static GameObject MasterPrefab { get; private set; }
        internal static SurvivorDef SurvivorDef { get; private set; }

        /// <summary>
        /// Base recharge intervals in seconds, passed to CreateSkillDef; 0 means the skill has no
        /// cooldown.
        /// </summary>
        internal static class Cooldowns
        {
            internal const float Jab = 0f;
            internal const float InstantStep = 5f;
            internal const float Fuga = 20f;
            internal const float BladeWall = 20f;
            internal const float Dismantle = 0f;
            internal const float Torrent = 4f;
            internal const float Cleave = 4f;
            internal const float WorldCut = 10f;
            internal const float WorldSplit = 19f;
            internal const float Shrine = 50f;
        }

        /// <summary>
        /// Must run once, before the content pack is handed to the game, because each step appends
        /// to its lists. A repeated call would clone and register a second body.
        /// </summary>
        internal static void Initialize()
        {
            CreateBody();
            CreateSkills();
            CreateMaster();
            CreateSurvivorDef();
            RegisterStates();
            SukunaBladeSkating.Initialize();
            SukunaTorrentGaugeHud.Initialize();
        }

        /// <summary>
        /// A missing source prefab throws, stopping all of Initialize, whereas CreateMaster and
        /// CreateSurvivorDef only log a warning and go on.
        /// </summary>
        private static void CreateBody()
        {
            var source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody");
            if (!source) throw new InvalidOperationException("Could not load MercBody; Sukuna cannot be initialized.");
            // The clone keeps every component of the source prefab, which is why later steps
            // remove cloned skill slots and item displays.
            BodyPrefab = PrefabAPI.InstantiateClone(source, BodyName);
            InheritedSkins.DropForeignSkillSlots(BodyPrefab);
            var body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "CODEX_SUKUNA_NAME";
            body.subtitleNameToken = "CODEX_SUKUNA_SUBTITLE";
            body.portraitIcon = SukunaAssets.Portrait;
            body.bodyColor = SukunaAssets.Crimson;
            // Level stats are added per level on top of the base values; for example, level 3
            // health is 130 + 2 × 39 = 208.
            body.baseMaxHealth = 130f;
            body.levelMaxHealth = 39f;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseDamage = 11.2f;
            body.levelDamage = 2.24f;
            body.baseArmor = BaseArmor;
            body.baseCrit = 1f;
            body.baseMoveSpeed = 7.3f;
            body.baseAcceleration = 85f;
            body.baseJumpPower = 15f;
            body.baseJumpCount = 1;
            BodyPrefab.AddComponent<SukunaPassiveController>();
            BodyPrefab.AddComponent<JujutsuToughLanding>();
            JujutsuStance.Attach(BodyPrefab, "SKATE", "RUN", SukunaAssets.Crimson, "Sukuna", SukunaAssets.StanceSkateIcon, SukunaAssets.StanceRunIcon);
            BodyPrefab.AddComponent<SukunaBladeSkating>();
            BodyPrefab.AddComponent<SukunaShrineController>();
            BodyPrefab.AddComponent<SukunaBladeMagazine>();
            BodyPrefab.AddComponent<SukunaTorrentReservoir>();
            BodyPrefab.AddComponent<SukunaSideSkillController>();
            BodyPrefab.AddComponent<SukunaExtraSkillHud>();
            BodyPrefab.AddComponent<SukunaFormController>();
            BodyPrefab.AddComponent<CursedEnergyController>();
            BodyPrefab.AddComponent<CursedEnergySync>();
            BodyPrefab.AddComponent<RootedArmorController>();
            BodyPrefab.AddComponent<GojoRigReport>();
            // The imported model is preferred; recolouring the cloned mesh happens only when Apply
            // returns false.
            if (!SukunaImportedModel.Apply(BodyPrefab))
                RecolorModel(BodyPrefab, display: false);
            NoItemDisplaysController.Apply(BodyPrefab);
            PodlessSpawn.Apply(BodyPrefab);
            JujutsuCrosshairAim.Apply(BodyPrefab);
            var voice = BodyPrefab.AddComponent<SpawnVoiceController>();
            voice.UseSukunaVoice();
            JujutsuContentPack.BodyPrefabs.Add(BodyPrefab);
        }

        /// <summary>
        /// Replaces the cloned slot set with new slots, fills their families with variants, and
        /// then hands the extra slots to the side-skill controller.
        /// </summary>
        private static void CreateSkills()
        {
            // DestroyImmediate removes the cloned slots at once, rather than at frame end, so the
            // GenericSkill components added below are the only ones on the prefab.
            foreach (var stale in BodyPrefab.GetComponents<GenericSkill>())
                UnityEngine.Object.DestroyImmediate(stale);
            var locator = BodyPrefab.GetComponent<SkillLocator>();
            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "CODEX_SUKUNA_PASSIVE_NAME",
                skillDescriptionToken = "CODEX_SUKUNA_PASSIVE_DESCRIPTION",
                icon = SukunaAssets.PassiveIcon
            };
            locator.primary = CreateSkillSlot("Primary");
            locator.secondary = CreateSkillSlot("Secondary");
            locator.utility = CreateSkillSlot("Utility");
            locator.special = CreateSkillSlot("Special");

            // Primary attack with no cooldown and one stock.
            var jab = CreateSkillDef("SukunaJab", "CODEX_SUKUNA_JAB_NAME", "CODEX_SUKUNA_JAB_DESCRIPTION",
                SukunaAssets.FistIcon, typeof(SukunaJabState), "Weapon", Cooldowns.Jab,
                InterruptPriority.Skill, true, false);
            // Overrides the value CreateSkillDef derived from combatSkill = true, so no cooldown
            // wait is tied to the end of the state.
            jab.beginSkillCooldownOnSkillEnd = false;
            // Lets the skill fire while the key is held, not only on a fresh press.
            jab.mustKeyPress = false;
            AddSkill(locator.primary.skillFamily, jab);

            // The secondary family gets two variants, Cleave and Water Beam. Both use the Cleave
            // cooldown of 4 s and cost 22 energy, and the order of the AddSkill calls decides
            // their order in the family.
            AddSkill(locator.secondary.skillFamily, CreateSkillDef(
                "SukunaCleave",
                "CODEX_SUKUNA_CLEAVE_NAME",
                "CODEX_SUKUNA_CLEAVE_DESCRIPTION",
                SukunaAssets.CleaveIcon,
                typeof(SukunaCleaveChantState),
                "Weapon",
                Cooldowns.Cleave,
                InterruptPriority.Skill,
                combatSkill: true,
                mustKeyPress: true,
                energyCost: 22f));
            AddSkill(locator.secondary.skillFamily, CreateSkillDef(
                "SukunaWaterBeam",
                "CODEX_SUKUNA_WATERBEAM_NAME",
                "CODEX_SUKUNA_WATERBEAM_DESCRIPTION",
                SukunaAssets.WaterBeamIcon,
                typeof(SukunaWaterBeamState),
                "Weapon",
                Cooldowns.Cleave,
                InterruptPriority.Skill,
                combatSkill: true,
                mustKeyPress: true,
                energyCost: 22f));
            // The utility uses the "Body" state machine, unlike the others, which use "Weapon";
            // combatSkill false means it does not cancel sprinting and starts its cooldown on use.
            AddSkill(locator.utility.skillFamily, CreateSkillDef(
                "SukunaShortTeleport",
                "CODEX_SUKUNA_RCT_NAME",
                "CODEX_SUKUNA_RCT_DESCRIPTION",
                SukunaAssets.StepIcon,
                typeof(SukunaReverseCursedTechniqueState),
                "Body",
                Cooldowns.InstantStep,
                InterruptPriority.Skill,
                combatSkill: false,
                mustKeyPress: true,
                energyCost: 16f));
            // Two special variants with equal cost, cooldown and PrioritySkill interrupt priority.
            AddSkill(locator.special.skillFamily, CreateSkillDef(
                "SukunaFuga",
                "CODEX_SUKUNA_FUGA_NAME",
                "CODEX_SUKUNA_FUGA_DESCRIPTION",
                SukunaAssets.FugaIcon,
                typeof(SukunaFugaState),
                "Weapon",
                Cooldowns.Fuga,
                InterruptPriority.PrioritySkill,
                combatSkill: true,
                mustKeyPress: true,
                energyCost: 70f));
            AddSkill(locator.special.skillFamily, CreateSkillDef(
                "SukunaBladeWall",
                "CODEX_SUKUNA_BLADEWALL_NAME",
                "CODEX_SUKUNA_BLADEWALL_DESCRIPTION",
                SukunaAssets.BladeWallIcon,
                typeof(SukunaBladeWallState),
                "Weapon",
                Cooldowns.BladeWall,
                InterruptPriority.PrioritySkill,
                combatSkill: true,
                mustKeyPress: true,
                energyCost: 70f));
            // Built with defType, so the instance is a SukunaTenShadowsSkillDef. The energyCost of
            // 70 is applied only if that type is a CursedEnergySkillDef. This def is stored on
            // SukunaForm and is not added to any family here.
            SukunaForm.TenShadowsDef = CreateSkillDef(
                "SukunaTenShadows",
                "CODEX_SUKUNA_TENSHADOWS_NAME",
                "CODEX_SUKUNA_TENSHADOWS_DESCRIPTION",
                SukunaAssets.TenShadowsIcon,
                typeof(SukunaTenShadowsState),
                "Weapon",
                60f,
                InterruptPriority.PrioritySkill,
                combatSkill: true,
                mustKeyPress: true,
                energyCost: 70f,
                defType: typeof(SukunaTenShadowsSkillDef));

            // Two extra slots beyond the standard four, hidden on both the character select and
            // loadout screens.
            var sideSlot = CreateSkillSlot("SideDismantle");
            var shrineSlot = CreateSkillSlot("Domain");
            sideSlot.hideInCharacterSelect = true;
            sideSlot.hideInLoadoutSelect = true;
            shrineSlot.hideInCharacterSelect = true;
            shrineSlot.hideInLoadoutSelect = true;
            // bladeMagazine makes this a SukunaBladeSkillDef. Its 3 energy cost is applied only if
            // that type derives from CursedEnergySkillDef.
            AddSkill(sideSlot.skillFamily, CreateSkillDef(
                "SukunaDismantle",
                "CODEX_SUKUNA_DISMANTLE_NAME",
                "CODEX_SUKUNA_DISMANTLE_DESCRIPTION",
                SukunaAssets.DismantleIcon,
                typeof(SukunaDismantleState),
                "Weapon",
                Cooldowns.Dismantle,
                InterruptPriority.Skill,
                combatSkill: true,
                mustKeyPress: false,
                energyCost: 3f,
                bladeMagazine: true));
            // Only a fractional cost is given, so CreateSkillDef picks CursedEnergySkillDef with
            // energyCost 0 and energyCostFraction 0.9.
            AddSkill(shrineSlot.skillFamily, CreateSkillDef(
                "SukunaMalevolentShrine",
                "CODEX_SUKUNA_SHRINE_NAME",
                "CODEX_SUKUNA_SHRINE_DESCRIPTION",
                SukunaAssets.ShrineIcon,
                typeof(SukunaMalevolentShrineState),
                "Weapon",
                Cooldowns.Shrine,
                InterruptPriority.PrioritySkill,
                combatSkill: true,
                mustKeyPress: true,
                energyCostFraction: 0.9f));
            // Runs after all families are filled, so the controller receives slots that already
            // hold their variants.
            BodyPrefab.GetComponent<SukunaSideSkillController>().Configure(sideSlot, locator.secondary, shrineSlot);
            JujutsuSkillNetworkFix.RegisterExtraSkills(BodyPrefab);
            JujutsuExtraSkillCooldowns.Apply(BodyPrefab);
            // Settings for the reverse-cursed ability, passed to Attach right after; TokenPrefix
            // ties its text to this character's token set.
            var reverseProfile = new JujutsuReverseProfile { HealRate = 0.18f, FocusSeconds = 0.20f, RentPerSecond = 22f, BankCap = 0.30f, BankFill = 0.45f, Mobile = false, Icon = SukunaAssets.ReverseCursedIcon, Accent = EnergyColour, TokenPrefix = "CODEX_SUKUNA_" };
            JujutsuReverseCursed.Attach(BodyPrefab, reverseProfile);
            JujutsuNewcomers.AddStanceStrip(
                BodyPrefab,
                jujutsuCharacter: "Sukuna",
                nameToken: "CODEX_SUKUNA_STANCE_NAME",
                descriptionToken: "CODEX_SUKUNA_STANCE_DESCRIPTION",
                icon: SukunaAssets.StanceSkateIcon);
            JujutsuNewcomers.ShowSlotsInCharacterSelect(BodyPrefab);
        }

        /// <summary>
        /// Each slot gets its own new family, named for example "RyomenSukunaBodyPrimaryFamily".
        /// The family starts with an empty variant array so AddSkill can grow it, and it is
        /// registered with the content pack at once.
        /// </summary>
        private static GenericSkill CreateSkillSlot(string slotName)
        {
            var slot = BodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = slotName;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = BodyName + slotName + "Family";
            family.variants = Array.Empty<SkillFamily.Variant>();
            slot._skillFamily = family;
            JujutsuContentPack.SkillFamilies.Add(family);
            return slot;
        }

        /// <summary>
        /// Chooses the SkillDef subclass in strict precedence: defType, then bladeMagazine, then
        /// groundedOnly, then any positive energy cost, then plain SkillDef. For example, Cleave
        /// with energyCost 22 and no other flags becomes a CursedEnergySkillDef.
        /// </summary>
        private static SkillDef CreateSkillDef(
            string name,
            string nameToken,
            string descriptionToken,
            Sprite icon,
            Type activationState,
            string stateMachine,
            float cooldown,
            InterruptPriority interruptPriority,
            bool combatSkill,
            bool mustKeyPress,
            float energyCost = 0f,
            bool bladeMagazine = false,
            bool groundedOnly = false,
            float energyCostFraction = 0f,
            Type defType = null)
        {
            SkillDef skill = defType != null ? (SkillDef)ScriptableObject.CreateInstance(defType) :
                bladeMagazine ? ScriptableObject.CreateInstance<SukunaBladeSkillDef>() :
                groundedOnly ? ScriptableObject.CreateInstance<GroundedCursedEnergySkillDef>() :
                energyCost > 0f || energyCostFraction > 0f ? ScriptableObject.CreateInstance<CursedEnergySkillDef>() : ScriptableObject.CreateInstance<SkillDef>();
            // The energy fields are written only when the chosen type is a CursedEnergySkillDef.
            // Flags that picked an earlier branch can drop the given costs if that type is not
            // one.
            if (skill is CursedEnergySkillDef cursed)
            {
                cursed.energyCost = energyCost;
                cursed.energyCostFraction = energyCostFraction;
            }
            skill.name = name;
            skill.skillName = name;
            skill.skillNameToken = nameToken;
            skill.skillDescriptionToken = descriptionToken;
            skill.icon = icon;
            skill.activationState = new SerializableEntityStateType(activationState);
            skill.activationStateMachineName = stateMachine;
            skill.interruptPriority = interruptPriority;
            skill.baseRechargeInterval = cooldown;
            // Every skill gets exactly one charge, recharged one at a time and refilled when
            // assigned.
            skill.baseMaxStock = 1;
            skill.rechargeStock = 1;
            skill.requiredStock = 1;
            skill.stockToConsume = 1;
            skill.fullRestockOnAssign = true;
            skill.resetCooldownTimerOnUse = false;
            // combatSkill drives two settings: combat skills start their cooldown when their state
            // ends and stop sprinting on activation.
            skill.beginSkillCooldownOnSkillEnd = combatSkill;
            skill.canceledFromSprinting = false;
            skill.cancelSprintingOnActivation = combatSkill;
            skill.forceSprintDuringState = false;
            skill.mustKeyPress = mustKeyPress;
            skill.isCombatSkill = combatSkill;
            skill.keywordTokens = Array.Empty<string>();
            // Every def is registered here, including ones that are never placed in a family.
            JujutsuContentPack.SkillDefs.Add(skill);
            return skill;
        }

        /// <summary>
        /// Appends one variant by resizing the array. The index of each variant follows call order,
        /// so the first call gives a family its first variant.
        /// </summary>
        private static void AddSkill(SkillFamily family, SkillDef skillDef)
        {
            Array.Resize(ref family.variants, family.variants.Length + 1);
            family.variants[family.variants.Length - 1] = new SkillFamily.Variant
            {
                skillDef = skillDef,
                viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
            };
        }

        /// <summary>
        /// A missing source only logs and returns, leaving MasterPrefab null, so any reader of
        /// MasterPrefab must allow for that.
        /// </summary>
        private static void CreateMaster()
        {
            var source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster");
            if (!source) { Plugin.Log.LogWarning("master: not found source=MercMonsterMaster doppelganger=off"); return; }
            MasterPrefab = PrefabAPI.InstantiateClone(source, MasterName);
            // Points the cloned master at the new body, so whatever spawns from this master uses
            // this character's body.
            MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = BodyPrefab;
            JujutsuContentPack.MasterPrefabs.Add(MasterPrefab);
        }

        private static void CreateSurvivorDef()
        {
            var displaySource = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/MercDisplay");
            // The display clone gets false for its last argument, whereas the body and master use
            // the two-argument overload; a missing source leaves display null.
            var display = displaySource ? PrefabAPI.InstantiateClone(displaySource, "RyomenSukunaDisplay", false) : null;
            if (display)
            {
                if (!SukunaImportedModel.Apply(display)) RecolorModel(display, display: true);
                NoItemDisplaysController.Apply(display);
                DisplaySoundSilencer.Apply(display, "Sukuna");
            }
            else
            {
                Plugin.Log.LogWarning("display: not found source=MercDisplay preview=empty");
            }
            // Created even when display is null; in that case displayPrefab is simply left unset.
            SurvivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            SurvivorDef.name = "sdRyomenSukuna";
            SurvivorDef.cachedName = "RyomenSukuna";
            SurvivorDef.bodyPrefab = BodyPrefab;
            SurvivorDef.displayPrefab = display;
            SurvivorDef.primaryColor = SukunaAssets.Crimson;
            SurvivorDef.displayNameToken = "CODEX_SUKUNA_NAME";
            SurvivorDef.descriptionToken = "CODEX_SUKUNA_DESCRIPTION";
            SurvivorDef.outroFlavorToken = "CODEX_SUKUNA_OUTRO_FLAVOR";
            SurvivorDef.mainEndingEscapeFailureFlavorToken = "CODEX_SUKUNA_OUTRO_FAILURE";
            SurvivorDef.desiredSortPosition = 91f;
            JujutsuContentPack.SurvivorDefs.Add(SurvivorDef);
            // Registers the character with the shared list; Guide and SpawnLine are delegates that
            // are run later, not now.
            JujutsuCharacters.Register(new JujutsuCharacter
            {
                Key = "Sukuna",
                BodyPrefix = "RyomenSukuna",
                MenuOrder = 2,
                Guide = SukunaGuide.Build,
                Survivor = SurvivorDef,
                EnergyColour = EnergyColour,
                SpawnLine = () => SukunaAssets.SpawnVoice,
                ThrowsBlackFlash = true
            });
        }

        /// <summary>
        /// Adds each EntityState type to the content pack, including states that no skill def in
        /// this file uses directly.
        /// </summary>
        private static void RegisterStates()
        {
            JujutsuContentPack.EntityStates.Add(typeof(SukunaReverseCursedTechniqueState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaJabState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaDismantleState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaCleaveState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaWaterBeamState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaWaterBeamRecoveryState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaCleaveChantState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaWorldCutState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaWorldSplitState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaBladeWallState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaFugaState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaMalevolentShrineState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaTenShadowsState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaIncarnationState));
            JujutsuContentPack.EntityStates.Add(typeof(SukunaIncarnationSettleState));
        }

        /// <summary>
        /// Tints each base renderer's material in place, or hides it. The display flag gives
        /// stronger emission for the preview model than for the in-game body.
        /// </summary>
        private static void RecolorModel(GameObject prefab, bool display)
        {
            var model = prefab.GetComponentInChildren<CharacterModel>(true);
            if (!model) return;
            var infos = model.baseRendererInfos;
            for (int i = 0; i < infos.Length; i++)
            {
                var renderer = infos[i].renderer;
                var source = infos[i].defaultMaterial;
                // Entries without a renderer or default material are skipped and left unchanged.
                if (!renderer || !source) continue;
                // Case-insensitive name check; any renderer whose object name contains "sword" is
                // disabled rather than recoloured.
                if (renderer.gameObject.name.ToLowerInvariant().Contains("sword"))
                {
                    renderer.gameObject.SetActive(false);
                    continue;
                }
                // Works on a copy so the source material is not altered; the copy is named by its
                // index i.
                var material = UnityEngine.Object.Instantiate(source);
                material.name = "matSukunaRuntime" + i;
                // Colours cycle by index, dark, mid, light: i = 0 and 3 get the darkest, i = 1 and
                // 4 the mid red, and i = 2 and 5 the light pink.
                var colour = i % 3 == 0 ? new Color(0.055f, 0.004f, 0.01f) : i % 3 == 1 ? new Color(0.28f, 0.012f, 0.028f) : new Color(0.76f, 0.20f, 0.24f);
                if (material.HasProperty("_Color")) material.SetColor("_Color", colour);
                if (material.HasProperty("_MainColor")) material.SetColor("_MainColor", colour);
                // Each property is set only if the shader has it, so materials on different
                // shaders each get only the fields they support.
                if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", SukunaAssets.Crimson * (display ? 1.8f : 1.1f));
                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", SukunaAssets.Crimson * (display ? 1.6f : 0.9f));
                    material.EnableKeyword("_EMISSION");
                }
                if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", display ? 2.5f : 1.4f);
                infos[i].defaultMaterial = material;
            }
            // Writes the changed array back and flags the model to refresh, so the new materials
            // are picked up.
            model.baseRendererInfos = infos;
            model.materialsDirty = true;
            model.forceUpdate = true;
        }
    }
}
