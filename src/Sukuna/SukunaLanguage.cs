/*
 * Registers Sukuna's English strings with R2API's LanguageAPI under CODEX_SUKUNA_ keys.
 * SukunaGuide reads the name, the subtitle and each skill's _NAME and _DESCRIPTION pair back
 * through Language.GetString, so the key spellings in both places must agree. The figures in the
 * descriptions are plain text, and nothing in this file ties them to the skills' actual values, so
 * a change to a skill needs its text changed by hand.
 */
using R2API;

namespace GojoSatoruMod.Sukuna
{
    /// <summary>
    /// Sukuna's English text: names, skill descriptions, skins, captions and chat lines. The start
    /// caption and the Incarnation row are registered by SukunaForm itself.
    /// </summary>
    internal static class SukunaLanguage
    {
        internal static void Register()
        {
            // The name and subtitle form the first line of the guide page, joined by a dash.
            LanguageAPI.Add("CODEX_SUKUNA_NAME", "Ryomen Sukuna");
            LanguageAPI.Add("CODEX_SUKUNA_SUBTITLE", "King of Curses");
            // Shown as one block: the \n\n pairs leave blank lines between the hints, each marked
            // with < ! >.
            LanguageAPI.Add("CODEX_SUKUNA_DESCRIPTION",
                "Ryomen Sukuna, the King of Curses, spends Cursed Energy on his cutting techniques and wins it back with his fists.\n\n" +
                "< ! > Landed punches restore Cursed Energy; every fourth punch also throws a flying slash.\n\n" +
                "< ! > Dismantle has its own key and a magazine of blades that refills over time.\n\n" +
                "< ! > Hold Cleave to chant: stop after a line for Grand Dismantle, hold to the seal for World Split.\n\n" +
                "< ! > Malevolent Shrine costs 90% of your Cursed Energy and cuts every enemy within 35 m for 12 seconds.");
            LanguageAPI.Add("CODEX_SUKUNA_OUTRO_FLAVOR", "..and so he left, his appetite unsated.");
            LanguageAPI.Add("CODEX_SUKUNA_OUTRO_FAILURE", "..and so he vanished, a curse sealed away once more.");

            // Each skill is a _NAME and _DESCRIPTION pair. SukunaGuide lists them in its own
            // order, PASSIVE first, so a new pair reaches the page only once its prefix is added
            // there.
            LanguageAPI.Add("CODEX_SUKUNA_PASSIVE_NAME", "Flowing Red Scale");
            LanguageAPI.Add("CODEX_SUKUNA_PASSIVE_DESCRIPTION",
                "Every kill restores 5% of your maximum health. Kills made by a Mahoraga you own count as yours.");
            LanguageAPI.Add("CODEX_SUKUNA_JAB_NAME", "Jab");
            LanguageAPI.Add("CODEX_SUKUNA_JAB_DESCRIPTION",
                "Punch for 200%, 220% and 260% damage, then finish for 460% damage and throw a slash 9 m ahead for 60% damage. " +
                "Landed punches restore 9 to 12.6 Cursed Energy. In the Heian form each blow is followed by a low cut for 35% of its damage.");
            LanguageAPI.Add("CODEX_SUKUNA_CLEAVE_NAME", "Cleave");
            // The chant lines are escaped quotes inside the C# string. The description is joined
            // from four literals with no separator added, so each piece carries its own trailing
            // space.
            LanguageAPI.Add("CODEX_SUKUNA_CLEAVE_DESCRIPTION",
                "Costs 22 Cursed Energy. Tap to cut the aimed enemy within 36 m for 750% damage. " +
                "Hold to chant \"Scale of the Dragon\", \"Recoil\", \"Twin Meteors\", paying for each line: " +
                "release after a paid line for Grand Dismantle, a falling blade along 90 m for 2000% damage; " +
                "hold to the seal for World Split, a 120 m cut for 6200% damage. Longer chants lengthen the cooldown.");
            LanguageAPI.Add("CODEX_SUKUNA_WATERBEAM_NAME", "Torrent");
            LanguageAPI.Add("CODEX_SUKUNA_WATERBEAM_DESCRIPTION",
                "Costs 22 Cursed Energy. Hold to fire a 55 m jet of water for 1600% damage per second while the reservoir lasts " +
                "(about 3 seconds from full); it refills once you stop.");
            LanguageAPI.Add("CODEX_SUKUNA_RCT_NAME", "Instant Step");
            LanguageAPI.Add("CODEX_SUKUNA_RCT_DESCRIPTION",
                "Costs 16 Cursed Energy. Step behind the aimed enemy within 30 m and cleave it for 820% damage; " +
                "with no target, dash 26 m along your aim. You pass through bodies and take no fall damage.");
            LanguageAPI.Add("CODEX_SUKUNA_FUGA_NAME", "Fuga");
            LanguageAPI.Add("CODEX_SUKUNA_FUGA_DESCRIPTION",
                "Costs 70 Cursed Energy. Charge for 1.86 seconds, then loose a fire arrow that explodes on impact for 4000% damage " +
                "in 26 m, ignites enemies and leaves a burning field for 9 seconds. 25% stronger inside your own shrine.");
            LanguageAPI.Add("CODEX_SUKUNA_BLADEWALL_NAME", "Blade Wall");
            LanguageAPI.Add("CODEX_SUKUNA_BLADEWALL_DESCRIPTION",
                "Costs 70 Cursed Energy. Root yourself for 1.35 seconds, then send a 42 m wide lattice of blades 70 m forward, " +
                "cutting every enemy it passes once for 6200% damage.");
            LanguageAPI.Add("CODEX_SUKUNA_TENSHADOWS_NAME", "Ten Shadows: Mahoraga");
            // This key keeps the TENSHADOWS prefix although the name reads Mahoraga, because the
            // guide looks up keys by prefix, not by display name.
            LanguageAPI.Add("CODEX_SUKUNA_TENSHADOWS_DESCRIPTION",
                "Borrowed body only. Costs 70 Cursed Energy. Summon Mahoraga, already adapted to the World Slash, to fight beside you. " +
                "One shadow at a time.");
            LanguageAPI.Add("CODEX_SUKUNA_DISMANTLE_NAME", "Dismantle");
            LanguageAPI.Add("CODEX_SUKUNA_DISMANTLE_DESCRIPTION",
                "Side key. Costs 3 Cursed Energy and a blade. Tap to send a cut down your aim for 100% damage; hold to keep cutting. " +
                "Holds 6 blades, one more per level, and reloads faster as you level.");
            LanguageAPI.Add("CODEX_SUKUNA_SHRINE_NAME", "Malevolent Shrine");
            LanguageAPI.Add("CODEX_SUKUNA_SHRINE_DESCRIPTION",
                "Domain key. Costs 90% of your Cursed Energy. A 3 second rooted cast raises the shrine, which cuts every enemy " +
                "within 35 m for 375% damage per second for 12 seconds. Upkeep can hold it longer; press the key again to close it " +
                "early and get back the unused time.");
            LanguageAPI.Add("CODEX_SUKUNA_STANCE_NAME", "Blade Skating");
            LanguageAPI.Add("CODEX_SUKUNA_STANCE_DESCRIPTION",
                "Stance. Moving on the ground builds charge over 2.5 seconds, raising your speed up to 190% of a sprint and letting " +
                "you carve turns without losing it. Any combat skill ends the stance.");

            // One display name per skin key; none of these is listed in SukunaGuide, so they do
            // not reach the page.
            LanguageAPI.Add("CODEX_SUKUNA_SKIN_DEFAULT_NAME", "Default");
            LanguageAPI.Add("CODEX_SUKUNA_SKIN_SHIRTLESS_NAME", "Shirtless");
            LanguageAPI.Add("CODEX_SUKUNA_SKIN_HEIAN_NAME", "Heian");
            LanguageAPI.Add("CODEX_SUKUNA_SKIN_SHINJUKU_NAME", "Shinjuku");
            LanguageAPI.Add("CODEX_SUKUNA_SKIN_SENDAI_NAME", "Sendai");

            // These three are composite format strings whose {0} and {1} slots are filled by
            // whoever formats them. If they are formatted with string.Format, fewer arguments than
            // slots throw FormatException.
            LanguageAPI.Add("CODEX_SUKUNA_FORM_CAPTION", "The vessel gives way: hold {0} to incarnate");
            LanguageAPI.Add("CODEX_SUKUNA_FORM_CHAT", "{0} casts off the borrowed body: the King of Curses stands in his Heian form.");
            LanguageAPI.Add("CODEX_SUKUNA_VOW_CHAT", "{0} binds a vow: {1} rises again.");
        }
    }
}
