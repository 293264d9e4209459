namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// The kinds of detail for a Fuga explosion.
    /// </summary>
    internal enum FugaExplosionDetail
    {
        Blast,
        Flare
    }
}
