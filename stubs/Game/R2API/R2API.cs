// Stand-in for R2API's language, prefab and compatibility helpers.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class LanguageAPI
    {
        /// <summary>
        /// Sets the token only in English in this stub, whereas R2API's Add applies it to every
        /// language.
        /// </summary>
        public static void Add(string key, string value) => RoR2.Language.english.SetStringByToken(key, value);
    }

    public static partial class PrefabAPI
    {
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject clone = UnityEngine.Object.Instantiate(g);
            clone.name = nameToSet;
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }

    public enum VersionStrictness { EveryoneNeedSameModVersion = 1 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public partial class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}
