// Stand-in for RoR2's LayerIndex: world = 11, entityPrecise = 15, CommonMasks.characterBodies = layer 8.
using UnityEngine;

namespace RoR2
{
    public partial struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 15 };

        public int intVal;

        public LayerMask mask => 1 << intVal;

        public static partial class CommonMasks
        {
            public static readonly LayerMask characterBodies = 1 << 8;
        }
    }
}
