// Stand-in for the core's Mahoraga / Ten Shadows add-on: shadow prefabs, summon and dismissal, adaptation wheel, item, palette, console commands.
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace GojoSatoruMod.Components
{
    public partial class MahoragaAdaptation : MonoBehaviour
    {
        private static readonly List<MahoragaAdaptation> living = new List<MahoragaAdaptation>();
        private bool adapted;
        private int turns;

        public static IReadOnlyList<MahoragaAdaptation> Living => living;

        private void OnEnable() => living.Add(this);

        private void OnDisable() => living.Remove(this);

        public static bool IsAdapted(CharacterBody mahoraga)
        {
            var wheel = Of(mahoraga);
            return wheel && wheel.adapted;
        }

        public static int TurnsOf(CharacterBody mahoraga)
        {
            var wheel = Of(mahoraga);
            return wheel ? wheel.turns : 0;
        }

        public static void GrantWorldSlash(CharacterBody shadow, string reason)
        {
            var wheel = Of(shadow);
            if (!wheel) return;
            wheel.adapted = true;
            wheel.turns++;
            Plugin.Log?.LogInfo($"mahoraga: adapted to world slash reason={reason} turns={wheel.turns}");
        }

        private static MahoragaAdaptation Of(CharacterBody body) => body ? body.GetComponent<MahoragaAdaptation>() : null;
    }

    public partial class MahoragaInheritance : MonoBehaviour { }

    public static partial class MahoragaItem
    {
        private static ItemDef def;

        public static ItemDef Def => def ? def : def = Create();

        private static ItemDef Create()
        {
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = "MahoragaItem";
            return item;
        }
    }

    public static partial class MahoragaSummon
    {
        public partial class ShikigamiLifetime : MonoBehaviour { }

        private static GameObject bodyPrefab, masterPrefab;

        public static GameObject BodyPrefab
        {
            get { Build(); return bodyPrefab; }
        }

        public static GameObject MasterPrefab
        {
            get { Build(); return masterPrefab; }
        }

        private static void Build()
        {
            if (bodyPrefab && masterPrefab) return;
            bodyPrefab = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody"), "MahoragaBody", true);
            bodyPrefab.AddComponent<MahoragaAdaptation>();
            bodyPrefab.GetComponent<CharacterBody>().baseNameToken = "Mahoraga";
            masterPrefab = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"), "MahoragaMaster", true);
            masterPrefab.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            masterPrefab.AddComponent<MahoragaInheritance>();
            if (!masterPrefab.GetComponent<MinionOwnership>()) masterPrefab.AddComponent<MinionOwnership>();
        }

        public static CharacterMaster Summon(CharacterBody summoner)
        {
            CharacterMaster owner = summoner ? summoner.master : null;
            if (!NetworkServer.active || !owner || !MasterPrefab || Living(owner)) return null;
            GameObject copy = Object.Instantiate(MasterPrefab);
            copy.AddComponent<ShikigamiLifetime>();
            copy.SetActive(true);
            var shadow = copy.GetComponent<CharacterMaster>();
            shadow.teamIndex = owner.teamIndex;
            shadow.minionOwnership.SetOwner(owner);
            Transform at = summoner.transform;
            shadow.SpawnBody(summoner.footPosition + at.forward * 3f, at.rotation);
            Plugin.Log?.LogInfo($"mahoraga: summoned for {summoner.GetDisplayName()}");
            return shadow;
        }

        public static void Dismiss(CharacterMaster shadow, string reason)
        {
            if (!shadow) return;
            GameObject body = shadow.GetBodyObject();
            if (body) Object.Destroy(body);
            Object.Destroy(shadow.gameObject);
            Plugin.Log?.LogInfo($"mahoraga: dismissed reason={reason}");
        }

        private static bool Living(CharacterMaster owner)
        {
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                CharacterBody body = master ? master.GetBody() : null;
                if (body && body.healthComponent && body.healthComponent.alive && master.GetComponent<ShikigamiLifetime>()
                    && master.minionOwnership && master.minionOwnership.ownerMaster == owner) return true;
            }
            return false;
        }
    }
}

namespace GojoSatoruMod.Content
{
    public static partial class MahoragaAssets
    {
        public static readonly Color Brass = new Color(0.72f, 0.56f, 0.26f, 1f);
    }

    public static partial class MahoragaConsole
    {
        private static readonly Dictionary<string, Action<ConCommandArgs>> commands = new Dictionary<string, Action<ConCommandArgs>>();

        public static void AddCommand(string name, Action<ConCommandArgs> handler, string help, ConVarFlags flags) => commands[name] = handler;

        [ConCommand(commandName = "jjk_heian")]
        private static void Heian(ConCommandArgs args) => Dispatch("jjk_heian", args);

        [ConCommand(commandName = "jjk_meguna")]
        private static void Meguna(ConCommandArgs args) => Dispatch("jjk_meguna", args);

        [ConCommand(commandName = "jjk_heian_arms")]
        private static void HeianArms(ConCommandArgs args) => Dispatch("jjk_heian_arms", args);

        private static void Dispatch(string name, ConCommandArgs args)
        {
            if (commands.TryGetValue(name, out var handler)) handler(args);
            else System.Console.Out.WriteLine("Unknown command: " + name);
        }
    }
}
