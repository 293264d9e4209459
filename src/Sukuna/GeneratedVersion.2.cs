namespace GojoSatoruMod.Sukuna
{
    internal static class GeneratedVersion
    {
        /// <summary>
        /// Version string held as a compile-time constant.
        /// </summary>
        internal const string Value = "1.4.4";
    }
}
