// Stand-in for the shared core's cosmetic body add-ons: display sound silencer, item-display remover, rig report, spawn voice.
using UnityEngine;

namespace GojoSatoruMod.Components
{
    public static partial class DisplaySoundSilencer
    {
        public static void Apply(GameObject displayPrefab, string characterKey) { }
    }

    public partial class NoItemDisplaysController : MonoBehaviour
    {
        public static void Apply(GameObject prefab)
        {
            if (!prefab.GetComponent<NoItemDisplaysController>()) prefab.AddComponent<NoItemDisplaysController>();
        }
    }

    public partial class GojoRigReport : MonoBehaviour { }

    public partial class SpawnVoiceController : MonoBehaviour
    {
        public void UseSukunaVoice() { }
    }
}
