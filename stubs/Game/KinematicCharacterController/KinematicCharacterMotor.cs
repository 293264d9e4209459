// Stand-in for KinematicCharacterController's KinematicCharacterMotor: holds the collidable layers.
using UnityEngine;

namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        public LayerMask CollidableLayers = -1;

        public void RebuildCollidableLayers() => CollidableLayers = -1;
    }
}
