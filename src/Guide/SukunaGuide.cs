/*
 * Builds Sukuna's guide page as text. It starts with a title line of name and subtitle, then adds
 * a blank line and a "name: description" line for each entry in Skills, all looked up when Build
 * runs.
 */
using System.Text;
using RoR2;

namespace GojoSatoruMod.Guide
{
    /// <summary>Sukuna's page of the core's character guide, read from his registered skill text.</summary>
    internal static class SukunaGuide
    {
        /// <summary>
        /// Sets the page order; each entry must match a CODEX_SUKUNA_&lt;entry&gt;_NAME and
        /// _DESCRIPTION pair from SukunaLanguage.
        /// </summary>
        private static readonly string[] Skills =
            { "PASSIVE", "JAB", "CLEAVE", "WATERBEAM", "RCT", "FUGA", "BLADEWALL", "TENSHADOWS", "DISMANTLE", "SHRINE", "STANCE" };

        internal static string Build()
        {
            var page = new StringBuilder(Language.GetString("CODEX_SUKUNA_NAME")).Append(" - ")
                .AppendLine(Language.GetString("CODEX_SUKUNA_SUBTITLE"));
            foreach (string skill in Skills)
            {
                page.AppendLine().Append(Language.GetString("CODEX_SUKUNA_" + skill + "_NAME")).Append(": ")
                    .AppendLine(Language.GetString("CODEX_SUKUNA_" + skill + "_DESCRIPTION"));
            }
            return page.ToString();
        }
    }
}
