using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GojoSatoruMod.Content;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Sukuna's two forms: the borrowed body, with Ten Shadows: Mahoraga on R, and Heian,
    /// which he takes once the run has passed two stages (wave 10 in the Simulacrum). The
    /// form is the Heian skin in the master's loadout, written by the host, so it is synced
    /// to every client. The feature is gated by its own expansions row, and developer
    /// commands switch the form directly.
    /// </summary>
    internal static class SukunaForm
    {
        /// <summary>Expansions screen row.</summary>
        internal const string RowName = "JujutsuSukunaIncarnation";

        /// <summary>Stage-clear gate: the run has cleared two stages.</summary>
        internal const int StagesToUnlock = 2;

        /// <summary>The stage shown to the player as the one the gate opens on.</summary>
        internal const int StageOpens = 3;

        /// <summary>Simulacrum gate: the wave index that must be passed or finished.</summary>
        internal const int WavesToUnlock = 10;

        /// <summary>The wave shown to the player as the one the gate opens on.</summary>
        internal const int WaveOpens = 11;

        /// <summary>How long the incarnation key is held before the change commits.</summary>
        internal const float HoldSeconds = 0.6f;

        /// <summary>Ten Shadows' tuning.</summary>
        internal const float TenShadowsCost = 70f;
        internal const float TenShadowsCooldown = 60f;

        /// <summary>Heian's stat bonuses: damage multiplier and flat armor.</summary>
        internal const float HeianDamage = 1.15f;
        internal const float HeianArmor = 20f;

        /// <summary>The second blow on every punch.</summary>
        internal const float LowerPairDelay = 0.08f;
        internal const float LowerPairDamage = 0.35f;

        /// <summary>Skin names on the model; resolution is by name, never a fixed index, and a
        /// build missing either skin keeps the forms off.</summary>
        internal const string HeianSkinName = "skinSukunaHEIAN";
        internal const string FallbackSkinName = "skinSukunaSHINJUKU";

        private const string HeianHelp = "Plays your Sukuna's incarnation now, with no stage gate, Heian for the rest of the run; 'jjk_heian now' switches the form at once with no beat. Host only, and only with the Sukuna: the Incarnation row on. jjk_meguna puts the borrowed body back.";

        private const string MegunaHelp = "Puts your Heian Sukuna back in the borrowed body (the outfit he wore before the change) for testing. Host only, and only with the Sukuna: the Incarnation row on.";

        private static bool hooked;
        private static bool skinsResolved;

        /// <summary>The key label for chat and codex: the configured key, 'H' when unset.</summary>
        internal static string KeyLabel =>
            JujutsuConfig.IncarnationKey is null ? "H" : JujutsuInput.DescribeFull(JujutsuConfig.IncarnationKey);

        /// <summary>Ten Shadows: Mahoraga.</summary>
        internal static SkillDef TenShadowsDef { get; set; }

        /// <summary>The expansions row; the game manages the per-run choice, the gate enforces the off checkbox.</summary>
        internal static ExpansionDef RowDef { get; private set; }

        /// <summary>
        /// Is the row on for this lobby: the game's own expansion choice, on when the row has
        /// no choice yet, otherwise only while a run has it enabled.
        /// </summary>
        internal static bool Enabled
        {
            get
            {
                // With no row registered, or a row with no choice yet, the forms count as on even
                // outside a run. Once the row has a choice, they need a live run that has it
                // enabled.
                if (!RowDef || RowDef.enabledChoice == null)
                {
                    return true;
                }

                Run run = Run.instance;
                return run && run.IsExpansionEnabled(RowDef);
            }
        }

        /// <summary>Do both working skins resolve on the model, by name: the forms are off without them.</summary>
        internal static bool Available
        {
            get
            {
                ResolveSkins();
                return heianSkin >= 0 && fallbackSkin >= 0;
            }
        }

        /// <summary>Once at boot: the row, the start caption, the skins, the hooks and the developer commands.</summary>
        internal static void Initialize()
        {
            // Initialize runs once. A second call would add the hooks, the run events and the
            // console commands a second time.
            if (hooked) { return; }
            hooked = true;

            RegisterRow();
            LanguageAPI.Add("CODEX_SUKUNA_FORM_START_CAPTION",
                "A borrowed body: from stage " + StageOpens + " hold {0} to incarnate");
            ResolveSkins();

            Run.onPlayerFirstCreatedServer += DressNewPlayer;

            // a fresh run forgets the outfits recorded before the last change
            Run.onRunStartGlobal += _ =>
            {
                // Masters from the previous run are dropped, so their recorded outfits cannot be
                // picked up by a new run.
                wornBefore.Clear();
                SukunaFormController.ForgetStartCaptions();
            };
            On.RoR2.CharacterBody.RecalculateStats += AddHeianStats;
            MahoragaConsole.AddCommand("jjk_heian", CommandHeian, HeianHelp, ConVarFlags.ExecuteOnServer | ConVarFlags.SenderMustBeAdmin);
            MahoragaConsole.AddCommand("jjk_meguna", CommandMeguna, MegunaHelp, ConVarFlags.ExecuteOnServer | ConVarFlags.SenderMustBeAdmin);
        }

        // === the expansions screen row =======================================================

        private static void RegisterRow()
        {
            if ((bool)RowDef) { return; }

            LanguageAPI.Add("CODEX_SUKUNA_INCARNATION_ROW_NAME", "Sukuna: the Incarnation");
            LanguageAPI.Add("CODEX_SUKUNA_INCARNATION_ROW_DESCRIPTION",
                "With this on, a player Sukuna starts every run in a borrowed body, with Ten " +
                "Shadows: Mahoraga as his special. From stage " + StageOpens + " (wave " + WaveOpens + " in the Simulacrum), holding the " +
                "incarnation key turns him into his Heian form for the rest of the run: his " +
                "picked special back, four arms, more damage and armour, and a second blow on " +
                "every punch. With this off, Sukuna is the kit the lobby shows from start to " +
                "end. No other survivor is affected.");

            ExpansionDef row = ScriptableObject.CreateInstance<ExpansionDef>();
            row.name = RowName;
            row.nameToken = "CODEX_SUKUNA_INCARNATION_ROW_NAME";
            row.descriptionToken = "CODEX_SUKUNA_INCARNATION_ROW_DESCRIPTION";
            row.iconSprite = GojoAssets.LoadIcon("sukuna-incarnation", () => SukunaAssets.DrawIncarnationTile(false));
            row.disabledIconSprite = GojoAssets.LoadIcon("sukuna-incarnation-off", () => SukunaAssets.DrawIncarnationTile(true));
            RowDef = row;

            JujutsuContentPack.Expansions.Add(row);
            Plugin.Log?.LogInfo("sukuna form: row registered name=" + RowName + " rule=game_built");
        }

        /// <summary>Which state this body is in right now (Enabled and Available checked too).</summary>
        internal static SukunaFormKind Of(CharacterBody body)
        {
            // The body index is resolved lazily, so it is None until the catalog knows Sukuna.
            // Everything then reads as Classic.
            BodyIndex sukuna = SukunaBody;
            if (!body || sukuna == BodyIndex.None || body.bodyIndex != sukuna
                || !Enabled || !Available)
            {
                return SukunaFormKind.Classic;   // an off row or a missing model leaves the borrowed body alone.
            }

            CharacterMaster master = body.master;
            // Only a player-controlled Sukuna with a master has forms. Anything else is Classic.
            if (!master || !body.isPlayerControlled)
            {
                return SukunaFormKind.Classic;
            }

            // the committed form is the loadout skin: the second kit IS a skin on his own body.
            int skin = (int)master.loadout.bodyLoadoutManager.GetSkinIndex(sukuna);
            // Any skin other than Heian, including one not resolved by name, counts as the
            // borrowed body. Heian is only the exact resolved index.
            return skin != heianSkin ? SukunaFormKind.Meguna : SukunaFormKind.Heian;
        }

        /// <summary>Has the run opened: two stages cleared, or in the Simulacrum past wave 10,
        /// or wave 10 once it has finished.</summary>
        internal static bool GateOpen
        {
            get
            {
                Run run = Run.instance;
                if (!run) { return false; }
                if (run is InfiniteTowerRun tower)
                {
                    // In the Simulacrum the gate opens once waveIndex passes 10, or at 10 once
                    // that wave's controller reports it is finished. So wave 10 still running
                    // keeps it shut, and wave 11 opens it, which matches WaveOpens.
                    return tower.waveIndex > WavesToUnlock
                        || (tower.waveIndex == WavesToUnlock
                            && tower.waveController && tower.waveController.isFinished);
                }
                // Two cleared stages means the player is on the third, which matches StageOpens:
                // stageClearCount 2 opens the gate and 1 does not.
                return run.stageClearCount >= StagesToUnlock;
            }
        }

        /// <summary>The skin index in the body's master loadout, or -1 when there is none.</summary>
        internal static int LoadoutSkin(CharacterBody body)
        {
            // An out-of-range body index returns -1 before the loadout is indexed with it.
            if (!body || body.bodyIndex < 0 || (int)body.bodyIndex >= BodyCatalog.bodyCount) { return -1; }
            // the loadout in the MASTER is the synced one.
            CharacterMaster master = body.master;
            if (!master) { return -1; }
            int skin = (int)master.loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex);
            // Any negative result is normalized to -1 for callers.
            return skin >= 0 ? skin : -1;
        }

        internal static int HeianSkin => Available ? heianSkin : -1;

        /// <summary>Is a living Mahoraga owned by this master out right now (never while the
        /// master holds the Mahoraga item).</summary>
        internal static bool HasLivingShadow(CharacterMaster master)
        {
            // A master holding the Mahoraga item never counts as having a living shadow, even with
            // one out.
            if (!master || HoldsTheRing(master)) { return false; }
            BodyIndex mahoraga = MahoragaBody;
            if (mahoraga == BodyIndex.None) { return false; }

            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (!body || body.bodyIndex != mahoraga
                    || !body.healthComponent || !body.healthComponent.alive)
                {
                    continue;
                }

                MinionOwnership minion = body.master ? body.master.minionOwnership : null;
                if (!minion)
                {
                    continue;
                }
                // the owner's netId also covers an owner reference that is not resolved yet.
                if (minion.ownerMaster == master
                    || (minion.NetworkownerMasterId != NetworkInstanceId.Invalid
                        && minion.NetworkownerMasterId == master.netId))
                {
                    // The netId check also matches a minion whose ownerMaster reference has not
                    // resolved yet on this side. An Invalid id is excluded, so two unset ids never
                    // match.
                    return true;
                }
            }
            return false;
        }

        // === the one body write: host only ===================================================

        /// <summary>Put Heian on as the loadout skin, dismiss Ten Shadows in the same beat and
        /// announce it in chat. No-ops on clients, off rows and missing skins.</summary>
        internal static void CommitHeianServer(CharacterMaster master)
        {
            BodyIndex body = SukunaBody;
            if (!NetworkServer.active || !master || !Enabled || !Available || body == BodyIndex.None)
            {
                return;
            }

            // remember the borrowed-body outfit BEFORE the change so the revert returns to what was worn.
            int before = (int)master.loadout.bodyLoadoutManager.GetSkinIndex(body);
            // Returning here matters for the record below: writing Heian's own index into
            // wornBefore would leave the revert with nothing but Heian to go back to.
            if (before == heianSkin) { return; }   // already Heian: nothing to write.
            // The record is keyed by master and cleared at run start, so one Sukuna's outfit never
            // carries into another run.
            wornBefore[master] = before;
            WriteSkinServer(master, body, heianSkin);
            DismissShadowsServer(master);
            string who = Util.GetBestMasterName(master);
            Chat.SimpleChatMessage chat = new Chat.SimpleChatMessage();
            chat.baseToken = "CODEX_SUKUNA_FORM_CHAT";
            // The player's name is escaped so rich-text tags in it are not rendered in chat. An
            // empty name shows as Sukuna.
            chat.paramTokens = new[] { Util.EscapeRichTextForTextMeshPro(string.IsNullOrEmpty(who) ? "Sukuna" : who) };
            Chat.SendBroadcastChat(chat);

            Plugin.Log?.LogInfo("sukuna form: heian committed player=" + who
                + " skin=" + heianSkin);
        }

        /// <summary>
        /// Put Sukuna back in the borrowed body for testing: the loadout skin returns to the
        /// outfit worn before the change, or the fallback skin. Returns false when he is not
        /// in Heian.
        /// </summary>
        internal static bool RevertMegunaServer(CharacterMaster master)
        {
            BodyIndex body = SukunaBody;
            if (!NetworkServer.active || !master || !Enabled || !Available || body == BodyIndex.None)
            {
                return false;   // an off row or a missing model leaves the lobby alone.
            }

            int from = (int)master.loadout.bodyLoadoutManager.GetSkinIndex(body);
            if (from != heianSkin)
            {
                Plugin.Log?.LogInfo("sukuna form: meguna restore skipped player="
                    + Util.GetBestMasterName(master)
                    + " skin=" + from + " reason=notHeian");
                return false;
            }

            // put back the outfit recorded by CommitHeianServer; without a record, the fallback skin.
            int megunaSkin = wornBefore.TryGetValue(master, out int recorded) && recorded != heianSkin
                ? recorded : fallbackSkin;

            // The recorded outfit is used only when it is not Heian. Otherwise the fallback goes
            // on, so a revert always leaves Heian.
            WriteSkinServer(master, body, megunaSkin);
            Plugin.Log?.LogInfo("sukuna form: meguna restored player=" + Util.GetBestMasterName(master)
                + " skin=" + megunaSkin);
            return true;
        }

        internal static void DismissShadowsServer(CharacterMaster master)
        {
            GameObject mahoraga = MahoragaSummon.BodyPrefab;
            if (!NetworkServer.active || !master || !mahoraga) { return; }

            // Matches are collected first and dismissed after the loop, so the loop does not walk
            // a master list that a dismissal may change.
            List<CharacterMaster> dismissed = null;
            IReadOnlyList<CharacterMaster> masters = CharacterMaster.readOnlyInstancesList;
            for (int i = 0; i < masters.Count; i++)
            {
                CharacterMaster other = masters[i];
                // Only this master's own Mahoraga masters that carry a ShikigamiLifetime are
                // dismissed. Any other body on the same prefab is left alone.
                if (!other || other == master || other.bodyPrefab != mahoraga
                    || !other.minionOwnership || other.minionOwnership.ownerMaster != master
                    || !other.GetComponent<MahoragaSummon.ShikigamiLifetime>())
                {
                    continue;
                }
                (dismissed ??= new List<CharacterMaster>()).Add(other);
            }
            if (dismissed == null) { return; }

            foreach (CharacterMaster shadow in dismissed)
            {
                MahoragaSummon.Dismiss(shadow, "incarnation");
            }
            Plugin.Log?.LogInfo("sukuna form: shadows dismissed count=" + dismissed.Count);
        }

        // === resolution ======================================================================

        private static BodyIndex SukunaBody
        {
            get
            {
                if (sukunaBody == BodyIndex.None)
                {
                    // The lookup is retried on every read while it is still None, so a call made
                    // before the catalog is ready does not stick.
                    sukunaBody = BodyCatalog.FindBodyIndex(SukunaSurvivor.BodyPrefab);
                }
                return sukunaBody;
            }
        }

        private static BodyIndex MahoragaBody
        {
            get
            {
                if (mahoragaBody == BodyIndex.None)
                {
                    // The same lazy lookup as above, by the body's name.
                    mahoragaBody = BodyCatalog.FindBodyIndex("MahoragaBody");
                }
                return mahoragaBody;
            }
        }

        /// <summary>Resolve the two skins by name once the body prefab exists: the Heian form IS
        /// a skin on his own body. Without the named fallback skin the first other skin is used.</summary>
        private static void ResolveSkins()
        {
            if (skinsResolved) { return; }

            GameObject body = SukunaSurvivor.BodyPrefab;
            if (!body) { return; }

            ModelSkinController controller = body.GetComponentInChildren<ModelSkinController>(true);
            SkinDef[] skins = controller ? controller.skins : null;
            int count = skins != null ? skins.Length : 0;

            int heian = -1;
            int meguna = -1;
            int fallback = -1;
            for (int i = 0; i < count; i++)
            {
                SkinDef skin = skins[i];
                if (!skin) { continue; }
                string name = skin.name;
                if (name == HeianSkinName) { heian = i; }
                else if (name == FallbackSkinName) { meguna = i; }
                else if (fallback < 0) { fallback = i; }
            }
            // retry later only while the body is not yet in the catalog.
            if (heian < 0 && SukunaBody == BodyIndex.None) { return; }

            // This is marked done even when a skin is missing, once the body is in the catalog.
            // From then on Available stays false for the session and no rescan happens.
            skinsResolved = true;
            heianSkin = heian;
            // If there is no skin by the fallback name, the first other non-null skin stands in.
            // With skins [default, Heian], that gives fallback 0 and Heian 1.
            fallbackSkin = meguna >= 0 ? meguna : fallback;
            bool ready = heianSkin >= 0 && fallbackSkin >= 0;
            Plugin.Log?.LogInfo("sukuna form: skins resolved available=" + ready + " heian=" + heianSkin + " "
                + $"fallback={fallbackSkin} count={count}"
                + (ready ? string.Empty : " forms=off reason=skinMissing"));
        }

        private static bool HoldsTheRing(CharacterMaster master)
        {
            return MahoragaItem.Def && JujutsuExpansion.Enabled && master.inventory
                && master.inventory.GetItemCountPermanent(MahoragaItem.Def) > 0;
        }

        private static void WriteSkinServer(CharacterMaster master, BodyIndex body, int skin)
        {
            // The loadout comes from a pool, and the finally returns it even if the copy or the
            // write throws.
            Loadout loadout = Loadout.RequestInstance();
            try
            {
                // The whole current loadout is copied first, so only this body's skin changes.
                // Other bodies' skins and skill picks are kept.
                master.loadout.Copy(loadout);
                loadout.bodyLoadoutManager.SetSkinIndex(body, (uint)skin);
                // Writing through the master's server call is what syncs the form to every client,
                // since Of reads the master's loadout.
                master.SetLoadoutServer(loadout);
            }
            finally
            {
                Loadout.ReturnInstance(loadout);
            }
        }

        /// <summary>Lobby rule: with the row on, a player who picked the Heian skin starts in
        /// the borrowed body instead; any other pick is kept.</summary>
        private static void DressNewPlayer(Run _, PlayerCharacterMasterController player)
        {
            try
            {
                if (!Enabled) { return; }
                CharacterMaster master = player ? player.master : null;
                BodyIndex body = SukunaBody;
                // Lobby dressing happens only on the host. Clients get the result through the
                // synced loadout.
                if (!NetworkServer.active || !master || !Available || body == BodyIndex.None)
                {
                    return;
                }

                int pick = (int)master.loadout.bodyLoadoutManager.GetSkinIndex(body);
                if (pick != heianSkin)
                {
                    // a non-Heian pick stays; only a Sukuna player's is logged.
                    if (master.bodyPrefab && BodyCatalog.FindBodyIndex(master.bodyPrefab) == body)
                    {
                        Plugin.Log?.LogInfo("sukuna form: lobby skin kept player=" + Util.GetBestMasterName(master)
                            + " skin=" + pick);
                    }
                    return;
                }

                WriteSkinServer(master, body, fallbackSkin);
                Plugin.Log?.LogInfo("sukuna form: lobby skin forced player=" + Util.GetBestMasterName(master)
                    + " picked=" + pick + " wears=" + fallbackSkin + " reason=heianIsTheForm");
            }
            catch (Exception ex)
            {
                // A failure is logged here instead of being thrown back into the run's
                // player-creation event.
                Plugin.Log?.LogError($"sukuna form: lobby skin failed {ex}");
            }
        }

        /// <summary>Heian's own stat bonuses (1.15 damage, armor +20), applied after the game's stat pass.</summary>
        private static void AddHeianStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // The game's stat pass runs first, so the bonuses sit on top of its result. For
            // example, 12 base damage becomes 13.8, and 30 armour becomes 50.
            orig(self);
            // Of also checks the row, the skins and player control, so a non-player or a row
            // turned off gets no bonus.
            if (!self || self.bodyIndex != SukunaBody || Of(self) != SukunaFormKind.Heian) { return; }
            self.damage *= HeianDamage;
            self.armor += HeianArmor;
        }

        // === developer commands ==============================================================

        private static void CommandHeian(ConCommandArgs args)
        {
            CharacterMaster master = Caller(args);
            if (!master) { return; }
            if (!Enabled)
            {
                Debug.Log("jjk_heian: row off. Sukuna: the Incarnation is off in this lobby, so every Sukuna keeps his own kit.");
                return;
            }
            if (!Available)
            {
                Debug.Log("jjk_heian: a Sukuna outfit is missing from the model, so the forms are off.");
                return;
            }
            BodyIndex body = SukunaBody;
            if (body != BodyIndex.None && master.loadout.bodyLoadoutManager.GetSkinIndex(body) == heianSkin)
            {
                Debug.Log("jjk_heian: already Heian. jjk_meguna puts the borrowed body back.");
                return;
            }

            // 'jjk_heian now' switches at once; plain jjk_heian plays the incarnation beat when
            // the live body has a form controller.
            bool now = args.Count > 0 && string.Equals(args[0].Trim(), "now", StringComparison.OrdinalIgnoreCase);
            CharacterBody liveBody = master.GetBody();
            SukunaFormController form = liveBody ? liveBody.GetComponent<SukunaFormController>() : null;
            // Without 'now', the beat plays through the body's form controller, which can refuse.
            // With no live body or no controller, the switch is written at once.
            if (!now && form)
            {
                string refused = form.BeginIncarnationForConsole();
                if (refused == null)
                {
                    Debug.Log("jjk_heian: the incarnation begins; Heian for the rest of the run. jjk_heian now skips the beat; jjk_meguna puts the borrowed body back.");
                }
                else
                {
                    Debug.Log("jjk_heian: the beat was refused (" + refused + "). Stand still between casts and try again, or jjk_heian now switches the form at once.");
                }
                return;
            }

            // CommitHeianServer silently does nothing when the caller is not playing Sukuna, which
            // is why the message below is conditional.
            CommitHeianServer(master);
            Debug.Log("jjk_heian: Heian now and for the rest of the run, if you are playing Sukuna. jjk_meguna puts the borrowed body back.");
        }

        private static void CommandMeguna(ConCommandArgs args)
        {
            CharacterMaster master = Caller(args);
            if (!master) { return; }
            if (!Enabled)
            {
                Debug.Log("jjk_meguna: row off. Sukuna: the Incarnation is off in this lobby, so every Sukuna keeps his own kit.");
                return;
            }
            if (!Available)
            {
                Debug.Log("jjk_meguna: a Sukuna outfit is missing from the model, so the forms are off.");
                return;
            }
            // meguna reverts to the outfit recorded by CommitHeianServer before the change.
            if (!RevertMegunaServer(master))
            {
                Debug.Log("jjk_meguna: not Heian, so there is no body to give back. jjk_heian makes him Heian.");
                return;
            }
            Debug.Log("jjk_meguna: back in the borrowed body (the outfit worn before the change), Ten Shadows on R. Hold " + KeyLabel + " again once the gate is open, or jjk_heian.");
        }

        private static CharacterMaster Caller(ConCommandArgs args)
        {
            // The commands are flagged to run on the server, and this also stops a direct client
            // call from touching loadouts.
            if (!NetworkServer.active)
            {
                Debug.Log("This one only runs on the host.");
                return null;
            }
            // With no sender master, as from the host's own console, this takes the first player
            // in the run.
            CharacterMaster master = args.senderMaster
                ? args.senderMaster
                : (PlayerCharacterMasterController.instances.Count > 0
                    ? PlayerCharacterMasterController.instances[0].master : null);
            if (!master) { Debug.Log("No player in a run to change."); }
            return master;
        }

        // resolved skin indices, -1 until found.
        private static int heianSkin = -1;
        private static int fallbackSkin = -1;
        private static readonly Dictionary<CharacterMaster, int> wornBefore = new Dictionary<CharacterMaster, int>();

        private static BodyIndex sukunaBody = BodyIndex.None;
        private static BodyIndex mahoragaBody = BodyIndex.None;
    }
}
