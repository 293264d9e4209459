// Stand-in for the RoR2.Projectile namespace (src imports it; nothing in it is called).
using UnityEngine;

namespace RoR2.Projectile
{
    public partial class ProjectileController : MonoBehaviour
    {
    }
}
