using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.Sukuna.Visuals
{
    // Single place for the model's mirror handling: the switch and the
    // mirror helpers come from SukunaDataMirror, and the container X sign
    // cancels reflections inherited from ancestors.
    internal static class SukunaModelBasis
    {
        internal static bool Enabled => SukunaDataMirror.Enabled;

        internal static Quaternion MirrorRotation(Quaternion value) => SukunaDataMirror.Mirror(value);

        internal static Vector3 MirrorPosition(Vector3 value) => SukunaDataMirror.Mirror(value);

        // X sign a container must carry; 1 when the switch is off.
        internal static float ContainerXSign(Transform container)
        {
            // Containers without a mirrored ancestor, or any container while the switch is off,
            // keep a positive X.
            if (container == null || !Enabled) return 1f;
            // Containers parented under a flipped ancestor inherit its X sign;
            // cancel each inherited reflection.
            float sign = 1f;
            for (Transform p = container.parent; p != null; p = p.parent)
            {
                Vector3 ls = p.localScale;
                // Each ancestor with an odd number of negative axes flips the inherited
                // handedness, so two such ancestors cancel out and give +1.
                if (ls.x * ls.y * ls.z < 0f)
                    sign = -sign;
            }

            return sign;
        }

        internal static Vector3 ContainerScale(Transform container, float size)
            => new Vector3(ContainerXSign(container) * size, size, size);
    }
}
