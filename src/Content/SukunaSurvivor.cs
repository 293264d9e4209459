using System;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Guide;
using GojoSatoruMod.States;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using static GojoSatoruMod.Content.SukunaAssets;

namespace GojoSatoruMod.Content;

/// <summary>
/// Builds the playable fighter from clones of the Merc body, master and display. Everything it
/// creates is added to JujutsuContentPack, and each step after CreateBody works on BodyPrefab.
/// </summary>
internal static class SukunaSurvivor
{
    internal const string BodyName = "RyomenSukunaBody";
    internal const string MasterName = "RyomenSukunaMonsterMaster";
    internal const float BaseArmor = 30f;
    internal static readonly Color EnergyColour = new(0.92f, 0.1f, 0.12f, 1f);

    internal static class Cooldowns
    {
        internal const float Jab = 0f;
        internal const float Kick = 2f;
        internal const float InstantStep = 5f;
        internal const float Fuga = 20f;
        internal const float BladeWall = 20f;
        internal const float Dismantle = 0f;
        internal const float Torrent = 5f;
        internal const float Cleave = 5f;
        internal const float WorldCut = 11f;
        internal const float WorldSplit = 20f;
        internal const float Shrine = 50f;
    }

    internal static GameObject BodyPrefab { get; private set; }
    internal static GameObject MasterPrefab { get; private set; }
    internal static SurvivorDef SurvivorDef { get; private set; }

    /// <summary>
    /// Order matters. CreateSkills, CreateMaster and CreateSurvivorDef all read BodyPrefab.
    /// CreateSkills also calls Configure on the SukunaSideSkillController component, which
    /// CreateBody adds.
    /// </summary>
    internal static void Initialize()
    {
        CreateBody();
        CreateSkills();
        CreateMaster();
        CreateSurvivorDef();
        RegisterStates();
        SukunaBladeSkating.Initialize();
    }

    private static void CreateBody()
    {
        GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody");
        // Only the body is fatal, because every later step needs it. A missing master or display
        // only logs a warning and leaves that piece out.
        if (!prefab)
        {
            throw new InvalidOperationException("Could not load MercBody; " +
                "Sukuna cannot be initialized.");
        }

        // The clone keeps every Merc component, including its GenericSkill slots, which
        // CreateSkills removes.
        BodyPrefab = PrefabAPI.InstantiateClone(prefab, BodyName);
        InheritedSkins.DropForeignSkillSlots(BodyPrefab);
        CharacterBody body = BodyPrefab.GetComponent<CharacterBody>();
        body.baseNameToken = "CODEX_SUKUNA_NAME";
        body.subtitleNameToken = "CODEX_SUKUNA_SUBTITLE";
        body.portraitIcon = Portrait;
        body.bodyColor = Crimson;
        body.baseMaxHealth = 155f;
        body.levelMaxHealth = 46f;
        body.baseRegen = 1.6f;
        body.levelRegen = 0.32f;
        body.baseDamage = 14f;
        body.levelDamage = 2.8f;
        body.baseArmor = BaseArmor;
        body.baseCrit = 1f;
        body.baseMoveSpeed = 7.3f;
        body.baseAcceleration = 85f;
        body.baseJumpPower = 15f;
        body.baseJumpCount = 1;
        BodyPrefab.AddComponent<SukunaPassiveController>();
        BodyPrefab.AddComponent<JujutsuToughLanding>();
        JujutsuStance.Attach(BodyPrefab, "SKATE", "RUN", Crimson, "Sukuna",
            StanceSkateIcon, StanceRunIcon);
        BodyPrefab.AddComponent<SukunaBladeSkating>();
        BodyPrefab.AddComponent<SukunaShrineController>();
        BodyPrefab.AddComponent<SukunaBladeMagazine>();
        BodyPrefab.AddComponent<SukunaTorrentReservoir>();
        BodyPrefab.AddComponent<SukunaSideSkillController>();
        BodyPrefab.AddComponent<SukunaExtraSkillHud>();
        BodyPrefab.AddComponent<CursedEnergyController>();
        BodyPrefab.AddComponent<CursedEnergySync>();
        BodyPrefab.AddComponent<RootedArmorController>();
        BodyPrefab.AddComponent<GojoRigReport>();
        // The imported model takes priority. The crimson retint of the Merc renderers runs only
        // when it does not apply.
        if (!Visuals.SukunaImportedModel.Apply(BodyPrefab))
            RecolorModel(BodyPrefab, false);
        NoItemDisplaysController.Apply(BodyPrefab);
        PodlessSpawn.Apply(BodyPrefab);
        JujutsuCrosshairAim.Apply(BodyPrefab);
        BodyPrefab.AddComponent<SpawnVoiceController>().UseSukunaVoice();
        JujutsuContentPack.BodyPrefabs.Add(BodyPrefab);
    }

    private static void CreateSkills()
    {
        // DestroyImmediate is needed because Destroy would defer removal, leaving Merc's slots
        // beside the new ones added just below.
        foreach (GenericSkill existing in BodyPrefab.GetComponents<GenericSkill>())
            UnityEngine.Object.DestroyImmediate(existing);

        SkillLocator locator = BodyPrefab.GetComponent<SkillLocator>();
        locator.passiveSkill = new SkillLocator.PassiveSkill
        {
            enabled = true,
            skillNameToken = "CODEX_SUKUNA_PASSIVE_NAME",
            skillDescriptionToken = "CODEX_SUKUNA_PASSIVE_DESCRIPTION",
            icon = PassiveIcon
        };

        // Each slot gets its own empty family, filled by AddSkill. Call order sets variant order,
        // so the first skill added to a family is its default.
        locator.primary = CreateSkillSlot("Primary");
        locator.secondary = CreateSkillSlot("Secondary");
        locator.utility = CreateSkillSlot("Utility");
        locator.special = CreateSkillSlot("Special");

        SkillDef jab = CreateSkillDef("SukunaJab", "CODEX_SUKUNA_JAB_NAME",
            "CODEX_SUKUNA_JAB_DESCRIPTION", FistIcon, typeof(SukunaJabState),
            "Weapon",
            Cooldowns.Jab, InterruptPriority.Skill, true, false);
        // The jab is a combat skill, but these two overrides keep its zero-second cooldown from
        // waiting for the state to end. Holding the key keeps it firing.
        jab.beginSkillCooldownOnSkillEnd = false;
        jab.mustKeyPress = false;
        AddSkill(locator.primary.skillFamily, jab);
        AddSkill(locator.secondary.skillFamily, CreateSkillDef("SukunaKick", "CODEX_SUKUNA_KICK_NAME",
            "CODEX_SUKUNA_KICK_DESCRIPTION", KickIcon, typeof(SukunaKickState),
            "Weapon",
            Cooldowns.Kick, InterruptPriority.Skill, true, true));

        // As a non-combat skill it neither cancels sprinting nor delays its cooldown to state end.
        // It runs on the "Body" machine, apart from the "Weapon" attacks.
        AddSkill(locator.utility.skillFamily, CreateSkillDef("SukunaShortTeleport", "CODEX_SUKUNA_RCT_NAME", "CODEX_SUKUNA_RCT_DESCRIPTION", StepIcon, typeof(SukunaReverseCursedTechniqueState), "Body", Cooldowns.InstantStep, InterruptPriority.Skill, false, true, energyCost: 16f));

        AddSkill(locator.special.skillFamily, CreateSkillDef("SukunaFuga",
            "CODEX_SUKUNA_FUGA_NAME", "CODEX_SUKUNA_FUGA_DESCRIPTION", FugaIcon,
            typeof(SukunaFugaState), "Weapon",
            Cooldowns.Fuga, InterruptPriority.PrioritySkill, true, true, energyCost: 70f));
        AddSkill(locator.special.skillFamily, CreateSkillDef("SukunaBladeWall", "CODEX_SUKUNA_BLADEWALL_NAME", "CODEX_SUKUNA_BLADEWALL_DESCRIPTION", BladeWallIcon, typeof(SukunaBladeWallState), "Weapon", Cooldowns.BladeWall, InterruptPriority.PrioritySkill, true, true, energyCost: 70f));

        // These three slots are never assigned to the locator, so the game's four skill buttons
        // never fire them. SukunaSideSkillController receives them below.
        GenericSkill sideDismantleSlot = CreateSkillSlot("SideDismantle");
        GenericSkill sideSlashSlot = CreateSkillSlot("SideCleave");
        GenericSkill domainSlot = CreateSkillSlot("Domain");
        sideDismantleSlot.hideInCharacterSelect = sideSlashSlot.hideInCharacterSelect =
            domainSlot.hideInCharacterSelect = true;
        // Only the Dismantle slot shows in the loadout screen, where it offers the choice between
        // Dismantle and Water Beam.
        sideDismantleSlot.hideInLoadoutSelect = false;
        sideSlashSlot.hideInLoadoutSelect = true;
        domainSlot.hideInLoadoutSelect = true;
        // bladeMagazine outranks every other branch in CreateSkillDef. Its energy cost is stored
        // only if SukunaBladeSkillDef derives from CursedEnergySkillDef.
        AddSkill(sideDismantleSlot.skillFamily, CreateSkillDef("SukunaDismantle",
            "CODEX_SUKUNA_DISMANTLE_NAME", "CODEX_SUKUNA_DISMANTLE_DESCRIPTION",
            DismantleIcon, typeof(SukunaDismantleState),
            "Weapon",
            Cooldowns.Dismantle, InterruptPriority.Skill, true, false, energyCost: 3f, bladeMagazine: true));
        AddSkill(sideDismantleSlot.skillFamily, CreateSkillDef("SukunaWaterBeam", "CODEX_SUKUNA_WATERBEAM_NAME", "CODEX_SUKUNA_WATERBEAM_DESCRIPTION", WaterBeamIcon, typeof(SukunaWaterBeamState), "Weapon", Cooldowns.Torrent, InterruptPriority.Skill, true, true, energyCost: 22f));
        SkillDef cleave = CreateSkillDef("SukunaCleave",
            "CODEX_SUKUNA_CLEAVE_NAME", "CODEX_SUKUNA_CLEAVE_DESCRIPTION",
            CleaveIcon, typeof(SukunaCleaveChantState),
            "Weapon",
            Cooldowns.Cleave, InterruptPriority.Skill, true, true, energyCost: 22f);
        // The family is declared before JujutsuExtraSkillCooldowns.Apply runs on the body further
        // down.
        JujutsuExtraSkillCooldowns.DeclareFamily(cleave,
            JujutsuStockFamily.ArmouredSlashFamily);
        AddSkill(sideSlashSlot.skillFamily, cleave);
        // With no flat cost, the 0.9 fraction alone is what makes this a CursedEnergySkillDef.
        AddSkill(domainSlot.skillFamily, CreateSkillDef("SukunaMalevolentShrine", "CODEX_SUKUNA_SHRINE_NAME", "CODEX_SUKUNA_SHRINE_DESCRIPTION", ShrineIcon, typeof(SukunaMalevolentShrineState), "Weapon", Cooldowns.Shrine, InterruptPriority.PrioritySkill, true, true, groundedOnly: false, energyCostFraction: 0.9f));

        // Runs after all seven slots exist, so the controller and the two calls that follow see
        // every GenericSkill on the body.
        BodyPrefab.GetComponent<SukunaSideSkillController>().Configure(
            sideDismantleSlot, sideSlashSlot, domainSlot);
        JujutsuSkillNetworkFix.RegisterExtraSkills(BodyPrefab);
        JujutsuExtraSkillCooldowns.Apply(BodyPrefab);
        JujutsuReverseCursed.Attach(BodyPrefab, new JujutsuReverseProfile
        {
            HealRate = 0.18f, FocusSeconds = 0.2f, RentPerSecond = 22f, BankCap = 0.3f,
            BankFill = 0.45f, Mobile = false, Icon = ReverseCursedIcon,
            Accent = EnergyColour, TokenPrefix = "CODEX_SUKUNA_"
        });
        JujutsuNewcomers.AddStanceStrip(BodyPrefab, "Sukuna",
            "CODEX_SUKUNA_STANCE_NAME", "CODEX_SUKUNA_STANCE_DESCRIPTION",
            StanceSkateIcon);
        JujutsuNewcomers.ShowSlotsInCharacterSelect(BodyPrefab);
    }

    /// <summary>
    /// The family name joins the body and slot names, e.g. "RyomenSukunaBodyPrimaryFamily", so slot
    /// names must be unique to keep family names unique.
    /// </summary>
    private static GenericSkill CreateSkillSlot(string slotName)
    {
        GenericSkill skill = BodyPrefab.AddComponent<GenericSkill>();
        skill.skillName = slotName;
        SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
        family.name = BodyName + slotName + "Family";
        family.variants = Array.Empty<SkillFamily.Variant>();
        skill._skillFamily = family;
        JujutsuContentPack.SkillFamilies.Add(family);
        return skill;
    }

    /// <summary>
    /// Type precedence is blade magazine, then grounded-only, then any energy cost, then plain.
    /// Energy values are written only when the chosen type is a CursedEnergySkillDef.
    /// </summary>
    private static SkillDef CreateSkillDef(string name, string nameToken, string descriptionToken,
        Sprite icon, Type activationState, string stateMachine, float cooldown, InterruptPriority interruptPriority,
        bool combatSkill, bool mustKeyPress, float energyCost = 0f, bool bladeMagazine = false,
        bool groundedOnly = false, float energyCostFraction = 0f)
    {
        SkillDef skillDef;
        if (bladeMagazine)
            skillDef = ScriptableObject.CreateInstance<SukunaBladeSkillDef>();
        else if (groundedOnly)
            skillDef = ScriptableObject.CreateInstance<GroundedCursedEnergySkillDef>();
        else if (energyCost > 0f || energyCostFraction > 0f)
            skillDef = ScriptableObject.CreateInstance<CursedEnergySkillDef>();
        else
            skillDef = ScriptableObject.CreateInstance<SkillDef>();
        if (skillDef is CursedEnergySkillDef cursedEnergySkillDef)
        {
            cursedEnergySkillDef.energyCost = energyCost;
            cursedEnergySkillDef.energyCostFraction = energyCostFraction;
        }
        skillDef.name = name;
        skillDef.skillName = name;
        skillDef.skillNameToken = nameToken;
        skillDef.skillDescriptionToken = descriptionToken;
        skillDef.icon = icon;
        skillDef.activationState = new SerializableEntityStateType(activationState);
        skillDef.activationStateMachineName = stateMachine;
        skillDef.interruptPriority = interruptPriority;
        skillDef.baseRechargeInterval = cooldown;
        // Every skill holds one charge, and each recharge restores it.
        skillDef.baseMaxStock = 1;
        skillDef.rechargeStock = 1;
        skillDef.requiredStock = 1;
        skillDef.stockToConsume = 1;
        // The charge is full as soon as the skill is assigned.
        skillDef.fullRestockOnAssign = true;
        skillDef.resetCooldownTimerOnUse = false;
        // Combat skills start their cooldown only when the state ends, so a long attack does not
        // recharge while it runs.
        skillDef.beginSkillCooldownOnSkillEnd = combatSkill;
        skillDef.canceledFromSprinting = false;
        skillDef.cancelSprintingOnActivation = combatSkill;
        skillDef.forceSprintDuringState = false;
        skillDef.mustKeyPress = mustKeyPress;
        skillDef.isCombatSkill = combatSkill;
        skillDef.keywordTokens = Array.Empty<string>();
        JujutsuContentPack.SkillDefs.Add(skillDef);
        return skillDef;
    }

    private static void AddSkill(SkillFamily family, SkillDef skillDef)
    {
        // The array grows by one per call, so variants keep the order in which AddSkill was
        // called.
        Array.Resize(ref family.variants, family.variants.Length + 1);
        family.variants[^1] = new SkillFamily.Variant
        {
            skillDef = skillDef,
            viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
        };
    }

    /// <summary>
    /// When the source is missing, MasterPrefab stays null and no AI-controlled copy is registered.
    /// </summary>
    private static void CreateMaster()
    {
        GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster");
        if (!source)
        {
            Plugin.Log.LogWarning("master: not found source=MercMonsterMaster doppelganger=off");
            return;
        }

        MasterPrefab = PrefabAPI.InstantiateClone(source, MasterName);
        MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = BodyPrefab;
        JujutsuContentPack.MasterPrefabs.Add(MasterPrefab);
    }

    private static void CreateSurvivorDef()
    {
        // The display stays null if MercDisplay is missing. The survivor is still registered, with
        // an empty preview.
        GameObject displayPrefab = null;
        GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/MercDisplay");
        if (source)
        {
            // The final false keeps this menu-only clone out of the network prefab registration.
            displayPrefab = PrefabAPI.InstantiateClone(source, "RyomenSukunaDisplay", false);
            if (!Visuals.SukunaImportedModel.Apply(displayPrefab))
                RecolorModel(displayPrefab, true);
            NoItemDisplaysController.Apply(displayPrefab);
            // The preview's cloned voice source carries the body's attack
            // clips; the figure stands down in this altar only.
            DisplaySoundSilencer.Apply(displayPrefab, "Sukuna");
        }
        else
            Plugin.Log.LogWarning("display: not found source=MercDisplay preview=empty");

        SurvivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
        SurvivorDef.name = "sdRyomenSukuna";
        SurvivorDef.cachedName = "RyomenSukuna";
        SurvivorDef.bodyPrefab = BodyPrefab;
        SurvivorDef.displayPrefab = displayPrefab;
        SurvivorDef.primaryColor = Crimson;
        SurvivorDef.displayNameToken = "CODEX_SUKUNA_NAME";
        SurvivorDef.descriptionToken = "CODEX_SUKUNA_DESCRIPTION";
        SurvivorDef.outroFlavorToken = "CODEX_SUKUNA_OUTRO_FLAVOR";
        SurvivorDef.mainEndingEscapeFailureFlavorToken = "CODEX_SUKUNA_OUTRO_FAILURE";
        SurvivorDef.desiredSortPosition = 91f;
        JujutsuContentPack.SurvivorDefs.Add(SurvivorDef);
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

    private static void RegisterStates()
    {
        JujutsuContentPack.EntityStates.Add(typeof(SukunaReverseCursedTechniqueState));
        JujutsuContentPack.EntityStates.Add(typeof(SukunaJabState));
        JujutsuContentPack.EntityStates.Add(typeof(SukunaKickState));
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
    }

    /// <summary>
    /// Fallback used when the imported model is absent: retints the cloned
    /// renderers in crimson tones and hides the carried sword.
    /// </summary>
    private static void RecolorModel(GameObject prefab, bool display)
    {
        CharacterModel model = prefab.GetComponentInChildren<CharacterModel>(true);
        if (!model)
            return;

        // RendererInfo is a struct, so each edit goes through the array index and the array is
        // written back afterwards.
        CharacterModel.RendererInfo[] rendererInfos = model.baseRendererInfos;
        for (int index = 0; index < rendererInfos.Length; index++)
        {
            Renderer renderer = rendererInfos[index].renderer;
            Material original = rendererInfos[index].defaultMaterial;
            // Skipped and hidden entries still use up their index, so the shade cycle follows
            // position in baseRendererInfos.
            if (!renderer || !original)
                continue;

            string meshName = renderer.gameObject.name.ToLowerInvariant();
            // The match is case-insensitive, so any renderer whose object name contains "sword" is
            // hidden instead of tinted.
            if (meshName.Contains("sword"))
            {
                renderer.gameObject.SetActive(false);
                continue;
            }
            // A copy is tinted so the original Merc material is left unchanged.
            Material material = UnityEngine.Object.Instantiate(original);
            material.name = $"matSukunaRuntime{index}";
            // Shades cycle by index: 0, 3 and 6 are near-black, 1 and 4 dark red, and 2 and 5 pale
            // red.
            Color color = index % 3 == 0 ? new Color(0.055f, 0.004f, 0.01f)
                : index % 3 == 1 ? new Color(0.28f, 0.012f, 0.028f)
                : new Color(0.76f, 0.2f, 0.24f);
            // Each property is checked first because the cloned renderers can use different
            // shaders.
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", color);
            if (material.HasProperty("_MainColor"))
                material.SetColor("_MainColor", color);
            // The preview glows harder than the in-game body (1.8 against 1.1 here, 1.6 against
            // 0.9 below).
            if (material.HasProperty("_EmColor"))
                material.SetColor("_EmColor", Crimson * (display ? 1.8f : 1.1f));
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Crimson * (display ? 1.6f : 0.9f));
                material.EnableKeyword("_EMISSION");
            }
            if (material.HasProperty("_EmPower"))
                material.SetFloat("_EmPower", display ? 2.5f : 1.4f);
            rendererInfos[index].defaultMaterial = material;
        }

        model.baseRendererInfos = rendererInfos;
        // Both flags make CharacterModel reapply the swapped materials.
        model.materialsDirty = true;
        model.forceUpdate = true;
    }
}
