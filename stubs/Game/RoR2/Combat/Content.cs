// Stand-in for RoR2's buffs, items and inventory (counts given by GiveItem): BuffDef/BuffIndex, ItemDef, Inventory, RoR2Content.Buffs/Items/Artifacts (made on first access).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex
    {
        None = -1
    }

    public partial class BuffDef : ScriptableObject
    {
        static int count;
        BuffIndex index = BuffIndex.None;

        /// <summary>
        /// Indices are assigned in order of first access in this stub, whereas RoR2's BuffCatalog
        /// assigns them when the catalog is built.
        /// </summary>
        public BuffIndex buffIndex => index == BuffIndex.None ? index = (BuffIndex)count++ : index;
    }

    public partial class ItemDef : ScriptableObject
    {
    }

    public partial class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemDef, int> counts = new Dictionary<ItemDef, int>();

        public void GiveItem(ItemDef itemDef, int count) => counts[itemDef] = GetItemCountEffective(itemDef) + count;
        public int GetItemCountEffective(ItemDef itemDef) => itemDef && counts.TryGetValue(itemDef, out int n) ? n : 0;
        public int GetItemCountPermanent(ItemDef itemDef) => GetItemCountEffective(itemDef);
    }

    public static partial class RoR2Content
    {
        static T Make<T>(string name) where T : ScriptableObject
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }

        public static partial class Buffs
        {
            public static readonly BuffDef Immune = Make<BuffDef>("bdImmune");
            public static readonly BuffDef HiddenInvincibility = Make<BuffDef>("bdHiddenInvincibility");
        }

        public static partial class Items
        {
            public static readonly ItemDef SecondarySkillMagazine = Make<ItemDef>("SecondarySkillMagazine");
        }

        public static partial class Artifacts
        {
            public static readonly ArtifactDef randomSurvivorOnRespawnArtifactDef = Make<ArtifactDef>("RandomSurvivorOnRespawn");
        }
    }
}
