/*
 * Checks the game as a player would meet it: each test builds a fresh Session with Session.Start,
 * drives it with text commands given to Execute (press, release, tap, wait, loadout, enemy, guide)
 * or through Input and Engine.Frame directly, and then reads its Status text, the static
 * Session.Log, HUD components or game objects. Commands run one after another and a wait advances
 * game time, so every check depends on the steps before it. Two helpers wait for a state machine
 * to reach a given state and turn an entity state into bytes, which lets a test compare a live
 * state with a copy read back from those bytes.
 */
using System.Collections;
using System.IO;
using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using RoR2;
using RoR2.UI;
using SukunaHost;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace Sukuna.Tests
{
    public class HudTextNetTests
    {
        [Fact]
        public void ExtraSkillStripShowsBladesAndDomainClock()
        {
            Session session = Session.Start();
            // At start the F slot shows a full magazine of six and is ready, while the V slot
            // shows no stock count.
            Assert.Contains("strip F DISMANTLE stock 6/6 ready\nstrip V DOMAIN stock - ready\n", session.Status());
            var strip = session.Player.GetComponent<IJujutsuSkillStrip>();
            // A full magazine gives the F slot a charge fraction of 1; the V slot reports -1,
            // matching the '-' stock it shows.
            Assert.Equal((1f, -1f), (strip.GetStripSlot(0).ChargeFraction, strip.GetStripSlot(1).ChargeFraction));

            session.Execute("tap V");
            session.Execute("wait 1");
            // One second after the tap the domain is still being cast and the V slot is not ready.
            Assert.Contains("strip V DOMAIN stock - not ready overlay 50\n", session.Status());
            Assert.True(strip.GetStripSlot(1).Domain.Casting);
            session.Execute("wait 3");
            JujutsuDomainClock clock = strip.GetStripSlot(1).Domain;
            Assert.False(clock.Casting);
            Assert.Equal(12f, clock.FullSeconds);
            // Three seconds later the cast has ended and the 12 s domain clock is counting down.
            Assert.InRange(clock.RemainingSeconds, 10f, 12f);
        }

        [Fact]
        public void StripSlotsFollowMagazineEnergyAndCooldownRules()
        {
            Session session = Session.Start();
            var energy = session.Player.GetComponent<CursedEnergyController>();
            // Blades loaded but the energy short of Dismantle's 3: not available.
            energy.Drain(energy.Current - 1f);
            Assert.Contains("strip F DISMANTLE stock 6/6 not ready\n", session.Status());
            energy.RestoreFromMelee(100f);
            // An empty magazine: the overlay counts down to the next blade.
            session.Execute("press F");
            session.Execute("wait 0.5");
            session.Execute("release F");
            var magazine = session.Player.GetComponent<SukunaBladeMagazine>();
            // The overlay is the magazine's own SecondsUntilNext with one decimal, so the expected
            // text is built from it rather than fixed.
            Assert.Contains("strip F DISMANTLE stock 0/6 not ready overlay " + magazine.SecondsUntilNext.ToString("0.0") + "\n", session.Status());
            // While the magazine is empty, the F slot's charge fraction is the magazine's
            // RechargeProgress.
            Assert.Equal(magazine.RechargeProgress, session.Player.GetComponent<IJujutsuSkillStrip>().GetStripSlot(0).ChargeFraction);
            // Out of stock: whole seconds rounded up from 10 s, one decimal below.
            GenericSkill shrine = session.Player.GetComponents<GenericSkill>().First(s => s.skillName == "Domain");
            shrine.stock = 0;
            // Time left is finalRechargeInterval minus rechargeStopwatch: 12.3 s left is 10 or
            // more, so it is rounded up to 13.
            shrine.rechargeStopwatch = shrine.finalRechargeInterval - 12.3f;
            Assert.Contains("strip V DOMAIN stock - not ready overlay 13\n", session.Status());
            // 4.2 s left is under 10, so it keeps one decimal.
            shrine.rechargeStopwatch = shrine.finalRechargeInterval - 4.2f;
            Assert.Contains("strip V DOMAIN stock - not ready overlay 4.2\n", session.Status());
        }

        [Fact]
        public void TorrentGaugeShowsOnlyWithWaterBeamOnSecondary()
        {
            Session session = Session.Start();
            // The gauge is built once at start, as the static Session.Log records, before any
            // loadout change.
            Assert.Contains("torrent gauge: built", Session.Log);
            session.Execute("wait 0.1");
            Assert.Contains("torrent gauge hidden", session.Status());

            session.Execute("loadout 1 1");
            session.Execute("wait 0.1");
            // After loadout 1 1 the gauge is shown and full.
            Assert.Contains("torrent gauge shown fill 1\n", session.Status());
            // The bar is the child Image named Water under the second skill icon of the first HUD;
            // inactive children are searched too.
            Image water = HUD.readOnlyInstanceList[0].skillIcons[1].iconImage.GetComponentsInChildren<Image>(true).First(i => i.name == "Water");
            Assert.Equal(SukunaAssets.Water, water.color);
            session.Execute("press secondary");
            session.Execute("wait 1");
            // One second of holding secondary drains the fill from 1 to 0.78.
            Assert.Contains("torrent gauge shown fill 0.78\n", session.Status());
            // Poured below a quarter: the bar turns muted.
            session.Execute("wait 1.9");
            // Assert.Equal goes through Color.Equals, so each component must match exactly.
            Assert.Equal(new Color(0.3f, 0.42f, 0.55f, 0.9f), water.color);
            session.Execute("release secondary");
        }

        [Fact]
        public void GuidePrintsTheCharacterPage()
        {
            string guide = Session.Start().Execute("guide");
            // The guide command returns the page text itself, which starts with the character
            // title.
            Assert.StartsWith("Ryomen Sukuna - King of Curses", guide);
            Assert.Contains("Malevolent Shrine:", guide);
            Assert.DoesNotContain("CODEX_", guide);
        }

        [Fact]
        public void EveryTokenTheCodeUsesGivesText()
        {
            Session session = Session.Start();
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef("RyomenSukuna");
            CharacterBody body = session.Player;
            SkillLocator locator = body.GetComponent<SkillLocator>();
            // Gathers the survivor's, body's, passive's and form row's tokens, four fixed CODEX
            // tokens, the name and description of every variant in every skill family on the body,
            // the Ten Shadows skill name when that def exists, and every skin's name.
            var tokens = new[] { survivor.displayNameToken, survivor.descriptionToken, survivor.outroFlavorToken,
                survivor.mainEndingEscapeFailureFlavorToken, body.baseNameToken, body.subtitleNameToken,
                locator.passiveSkill.skillNameToken, locator.passiveSkill.skillDescriptionToken,
                SukunaForm.RowDef.nameToken, SukunaForm.RowDef.descriptionToken,
                "CODEX_SUKUNA_FORM_CAPTION", "CODEX_SUKUNA_FORM_START_CAPTION", "CODEX_SUKUNA_FORM_CHAT", "CODEX_SUKUNA_VOW_CHAT" }
                .Concat(body.GetComponents<GenericSkill>().SelectMany(s => s.skillFamily.variants)
                    .SelectMany(v => new[] { v.skillDef.skillNameToken, v.skillDef.skillDescriptionToken }))
                .Concat(SukunaForm.TenShadowsDef ? new[] { SukunaForm.TenShadowsDef.skillNameToken } : new string[0])
                .Concat(body.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins.Select(k => k.nameToken))
                .ToList();
            foreach (string token in tokens)
                Assert.False(string.IsNullOrEmpty(Language.GetString(token)) || Language.GetString(token) == token, token);
        }

        [Fact]
        public void IconsAndPortraitAreDrawnWithoutFiles()
        {
            // Start is called only so the assets exist; its session is not used afterwards.
            Session.Start();
            Assert.Equal((128, "texSukunaFist"), (SukunaAssets.FistIcon.texture.width, SukunaAssets.FistIcon.texture.name));
            Assert.Equal((256, "texSukunaPortrait"), (SukunaAssets.Portrait.width, SukunaAssets.Portrait.name));
            Assert.Equal("texSukunaIncarnationOff", SukunaForm.RowDef.disabledIconSprite.texture.name);
        }

        /// <summary>
        /// A missing or destroyed enemy counts as hurt; otherwise hurt means health below full.
        /// </summary>
        private static bool Hurt(CharacterBody enemy) => !enemy || enemy.healthComponent.health < enemy.healthComponent.fullHealth;

        [Fact]
        public void HitReceiversClampWhatTheWireAsks()
        {
            Session session = Session.Start();
            CharacterBody me = session.Player;
            foreach (string at in new[] { "0 0 -20", "55 0 13", "70 0 13", "0 0 133" }) session.Execute("enemy " + at);
            // A drop of 1000 lowers the line by 150 at most: from 150 m up it lands on the ground.
            SukunaWorldCutState.LandCut(me, new Vector3(-5f, 150f, -20f), new Vector3(5f, 150f, -20f), 1000f, false);
            // Half-width is held to 60 and reach to 120 m.
            SukunaWorldSplitState.LandSplit(me, new Vector3(0f, 0f, 4f), new Vector3(0f, 0f, 400f), 1000f, false);
            session.Execute("wait 0.1");
            // Worked through: the cut, held down to the ground at z -20, reaches the enemy at 0 0
            // -20; the split starts at z 4 with reach held to 120 m, so it stops near z 124, short
            // of z 133, and its 60 m half-width takes in x 55 but not x 70. Skip(1) drops the
            // first entry of session.Enemies before the four results are compared.
            Assert.Equal(new[] { true, true, false, false }, session.Enemies.Skip(1).Select(Hurt).ToArray());
        }

        /// <summary>
        /// Runs up to 30 engine frames until the state machine with that custom name holds a T; if
        /// it never does, the as cast returns null.
        /// </summary>
        private static T Await<T>(Session session, string machine) where T : class
        {
            var states = EntityStateMachine.FindByCustomName(session.Player.gameObject, machine);
            for (int i = 0; i < 30 && !(states.state is T); i++) Engine.Frame();
            return states.state as T;
        }

        /// <summary>
        /// Serializes the state into a new writer and returns the bytes, so two states can be
        /// compared byte for byte.
        /// </summary>
        private static byte[] Written(EntityStates.EntityState state)
        {
            var writer = new NetworkWriter();
            state.OnSerialize(writer);
            return writer.ToArray();
        }

        [Fact]
        public void StepAndCleaveStatesReadBackWhatTheyWrote()
        {
            Session session = Session.Start();
            // LeftShift is set through Input directly, so it stays down while Await steps the
            // frames.
            Input.SetKey(KeyCode.LeftShift, true);
            var step = Await<SukunaReverseCursedTechniqueState>(session, "Body");
            var remoteStep = new SukunaReverseCursedTechniqueState();
            // A fresh state filled from the written bytes must carry the stepped-through flag the
            // live state had.
            remoteStep.OnDeserialize(new NetworkReader(Written(step)));
            Assert.True(remoteStep.SteppedThroughTarget);
            session.Execute("release utility");

            session.Execute("tap secondary");
            var cleave = Await<SukunaCleaveState>(session, "Weapon");
            var remoteCleave = new SukunaCleaveState();
            remoteCleave.OnDeserialize(new NetworkReader(Written(cleave)));
            // HeadStart must be above zero for the round trip to prove anything, since a zero
            // would also match a default copy.
            Assert.True(cleave.HeadStart > 0f);
            Assert.Equal(cleave.HeadStart, remoteCleave.HeadStart);
            // Writing the copy again gives the same bytes, so every field written is read back in
            // the same order.
            Assert.Equal(Written(cleave), Written(remoteCleave));
        }

        [Fact]
        public void CaptionsShowTheStartLineThenTheChantLines()
        {
            Session session = Session.Start();
            session.Execute("wait 2.5");
            GojoChantCaption caption = HUD.readOnlyInstanceList[0].GetComponent<GojoChantCaption>();
            // After 2.5 s the caption shows the start line.
            Assert.Equal("A borrowed body: from stage 3 hold H to incarnate", caption.Text);
            session.Execute("press secondary");
            session.Execute("wait 0.7");
            // Pressing secondary replaces it within 0.7 s with a chant line, and the caption is
            // drawn.
            Assert.Equal("Scale of the Dragon", caption.Text);
            Assert.True(caption.Drawn);
            session.Execute("release secondary");
        }
    }
}
