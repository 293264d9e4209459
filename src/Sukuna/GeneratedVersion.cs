namespace GojoSatoruMod.Sukuna
{
    /// <summary>
    /// The package version.
    /// </summary>
    internal static class GeneratedVersion
    {
        /// <summary>
        /// Version string held as a compile-time constant.
        /// Being const, this value is compiled into every use; rebuild dependents after changing
        /// it.
        /// </summary>
        internal const string Value = "1.4.4";
    }
}
