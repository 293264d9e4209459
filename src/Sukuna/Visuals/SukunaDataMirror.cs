using UnityEngine;

namespace GojoSatoruMod.Sukuna.Visuals
{
    /// <summary>
    /// The imported model's data is authored with the opposite handedness, so it is mirrored across
    /// X at load (the basis report's "mirrorInData"); the container's X sign then stays positive.
    /// </summary>
    internal static class SukunaDataMirror
    {
        internal static bool Enabled => true;

        /// <summary>The rotation seen in an X mirror: the axis keeps X and flips Y and Z.</summary>
        internal static Quaternion Mirror(Quaternion value) => new Quaternion(value.x, -value.y, -value.z, value.w);

        internal static Vector3 Mirror(Vector3 value) => new Vector3(-value.x, value.y, value.z);
    }
}
