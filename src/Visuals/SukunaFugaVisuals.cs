/*
 * Spawns the Fuga's visual components. The explosion gets a new GameObject of its own and is
 * initialized at once. The projectile flames are added to an existing object, so they move with
 * it.
 */
#nullable disable

using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Visuals
{
    // Presentation for the Fuga: the explosion and the flames carried by the projectile.
    internal static class SukunaFugaVisuals
    {
        /// <summary>
        /// Duration defaults to 8.5 and detail to Blast when the caller leaves them out.
        /// </summary>
        internal static RuntimeFugaExplosionVisual CreateFugaExplosion(Vector3 impactPosition, Vector3 groundPosition, float radius, float duration = 8.5f, FugaExplosionDetail detail = FugaExplosionDetail.Blast)
        {
            RuntimeFugaExplosionVisual visual = new GameObject("SukunaFugaExplosion").AddComponent<RuntimeFugaExplosionVisual>();
            visual.Initialize(impactPosition, groundPosition, radius, duration, detail);
            return visual;
        }

        internal static RuntimeFugaProjectileVisual AddFugaProjectileFlames(GameObject projectileObject, Vector3 direction)
        {
            // A null or destroyed projectile gets no flames, and the caller receives null.
            if (!projectileObject)
            {
                return null;
            }
            RuntimeFugaProjectileVisual visual = projectileObject.AddComponent<RuntimeFugaProjectileVisual>();
            visual.Initialize(direction);
            return visual;
        }
    }
}
