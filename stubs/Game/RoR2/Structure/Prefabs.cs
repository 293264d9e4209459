// Stand-in for RoR2's LegacyResourcesAPI: serves plain game prefabs built in code on first use (inactive templates).
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static partial class LegacyResourcesAPI
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            // Only the paths listed in Build give an object, and any other path gives null, where
            // the game loads prefabs from its packaged assets.
            if (!cache.TryGetValue(path, out Object asset) || !asset) cache[path] = asset = Build(path);
            return asset as T;
        }

        static Object Build(string path)
        {
            switch (path)
            {
                case "Prefabs/CharacterBodies/MercBody": return Body("MercBody", 110f, 33f, 12f, 2.4f, 7f, 20f);
                case "Prefabs/CharacterBodies/LemurianBody": return Body("LemurianBody", 80f, 24f, 11f, 2.2f, 6f, 0f);
                case "Prefabs/CharacterMasters/MercMonsterMaster": return Template("MercMonsterMaster", typeof(Inventory), typeof(CharacterMaster));
                case "Prefabs/CharacterDisplays/MercDisplay":
                    GameObject display = Template("MercDisplay");
                    Model(display.transform);
                    return display;
                case "Prefabs/Effects/HippoRezEffect": return Template("HippoRezEffect");
                default: return null;
            }
        }

        static GameObject Template(string name, params System.Type[] components)
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);
            foreach (System.Type type in components) prefab.AddComponent(type);
            return prefab;
        }

        static GameObject Body(string name, float health, float levelHealth, float damage, float levelDamage, float speed, float armor)
        {
            GameObject prefab = Template(name, typeof(KinematicCharacterMotor), typeof(CharacterMotor), typeof(InputBankTest), typeof(CharacterDirection),
                typeof(TeamComponent), typeof(HealthComponent), typeof(SkillLocator), typeof(ModelLocator), typeof(CharacterBody));
            prefab.layer = 8;
            CharacterBody body = prefab.GetComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            body.baseMaxHealth = health;
            body.levelMaxHealth = levelHealth;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseDamage = damage;
            body.levelDamage = levelDamage;
            body.baseMoveSpeed = speed;
            body.baseAcceleration = 110f;
            body.baseJumpPower = 15f;
            body.baseArmor = armor;
            body.baseCrit = 1f;
            Machine(prefab, "Body", typeof(GenericCharacterMain));
            Machine(prefab, "Weapon", typeof(Idle));
            SkillLocator skills = prefab.GetComponent<SkillLocator>();
            skills.primary = Skill(prefab, name, "Primary");
            skills.secondary = Skill(prefab, name, "Secondary");
            skills.utility = Skill(prefab, name, "Utility");
            skills.special = Skill(prefab, name, "Special");
            GameObject modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(prefab.transform, false);
            Transform model = Model(modelBase.transform);
            prefab.GetComponent<ModelLocator>().modelTransform = model;
            GameObject hurtBoxObject = new GameObject("HurtBox", typeof(SphereCollider), typeof(HurtBox));
            hurtBoxObject.layer = 15;
            hurtBoxObject.transform.SetParent(model, false);
            hurtBoxObject.transform.localPosition = Vector3.up;
            hurtBoxObject.GetComponent<SphereCollider>().radius = 1f;
            HurtBox hurtBox = hurtBoxObject.GetComponent<HurtBox>();
            HurtBoxGroup group = model.gameObject.AddComponent<HurtBoxGroup>();
            hurtBox.healthComponent = prefab.GetComponent<HealthComponent>();
            group.mainHurtBox = hurtBox;
            return prefab;
        }

        static void Machine(GameObject prefab, string name, System.Type main)
        {
            EntityStateMachine machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(main);
        }

        static GenericSkill Skill(GameObject prefab, string bodyName, string slot)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = bodyName + slot;
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Weapon";
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyName + slot + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            GenericSkill skill = prefab.AddComponent<GenericSkill>();
            skill.skillName = slot;
            skill._skillFamily = family;
            return skill;
        }

        static Transform Model(Transform parent)
        {
            GameObject model = new GameObject("mdlMerc", typeof(Animator), typeof(CharacterModel), typeof(ModelSkinController));
            model.transform.SetParent(parent, false);
            GameObject mesh = new GameObject("MercMesh", typeof(SkinnedMeshRenderer));
            mesh.transform.SetParent(model.transform, false);
            SkinnedMeshRenderer renderer = mesh.GetComponent<SkinnedMeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "matMerc" };
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial } };
            characterModel.mainSkinnedMeshRenderer = renderer;
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinMercDefault";
            skin.rootObject = model;
            ModelSkinController skins = model.GetComponent<ModelSkinController>();
            skins.characterModel = characterModel;
            skins.skins = new[] { skin };
            return model.transform;
        }
    }
}
