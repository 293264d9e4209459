/*
 * Names two kinds of Fuga explosion detail: Blast and Flare.
 */
namespace GojoSatoruMod.Visuals
{
    internal enum FugaExplosionDetail
    {
        /// <summary>
        /// Value zero, so an unset field of this type reads as Blast.
        /// </summary>
        Blast,
        Flare
    }
}
