// Stand-in for RoR2's Util and EffectManager: silent sounds and effects, seeded crit rolls, this process has authority.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class Util
    {
        /// <summary>
        /// Plays nothing and returns 0; the game posts the sound event.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;

        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => percentChance > 0f && Random.value * 100f < percentChance;

        /// <summary>
        /// True for any live object; the game checks network authority.
        /// </summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject;

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) => NetworkServer.FindLocalObject(networkInstanceId);

        public static string GetBestMasterName(CharacterMaster master)
        {
            if (!master) return "Null";
            CharacterBody body = master.GetBody();
            return body ? body.GetDisplayName() : master.name;
        }

        public static string EscapeRichTextForTextMeshPro(string rtString) => rtString;
    }

    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation;
    }

    public static partial class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }
    }
}
