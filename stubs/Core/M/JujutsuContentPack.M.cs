// Stand-in for the Mahoraga add-on's share of the core content pack: its shadow body and master prefabs join the catalogs.
using GojoSatoruMod.Components;

namespace GojoSatoruMod.Content
{
    public static partial class JujutsuContentPack
    {
        static JujutsuContentPack()
        {
            BodyPrefabs.Add(MahoragaSummon.BodyPrefab);
            MasterPrefabs.Add(MahoragaSummon.MasterPrefab);
        }
    }
}
