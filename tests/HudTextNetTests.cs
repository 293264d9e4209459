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
            var strip = session.Player.GetComponent<IJujutsuSkillStrip>();
            Assert.Equal(2, strip.StripSlotCount);
            JujutsuStripSlot blades = strip.GetStripSlot(0), domain = strip.GetStripSlot(1);
            Assert.Equal(("F", "DISMANTLE", "6/6", true, null, 1f), (blades.Bind, blades.ShortName, blades.StockText, blades.Available, blades.OverlayText, blades.ChargeFraction));
            Assert.Equal(("V", "DOMAIN", null, true, -1f), (domain.Bind, domain.ShortName, domain.StockText, domain.Available, domain.ChargeFraction));

            session.Execute("tap V");
            session.Execute("wait 1");
            domain = strip.GetStripSlot(1);
            Assert.True(domain.Domain.Casting);
            Assert.False(domain.Available);
            Assert.Equal("50", domain.OverlayText);
            session.Execute("wait 3");
            domain = strip.GetStripSlot(1);
            Assert.False(domain.Domain.Casting);
            Assert.Equal(12f, domain.Domain.FullSeconds);
            Assert.InRange(domain.Domain.RemainingSeconds, 10f, 12f);
        }

        [Fact]
        public void StripSlotsFollowMagazineEnergyAndCooldownRules()
        {
            Session session = Session.Start();
            var strip = session.Player.GetComponent<IJujutsuSkillStrip>();
            var energy = session.Player.GetComponent<CursedEnergyController>();
            // Blades loaded but the energy short of Dismantle's 3: not available.
            energy.Drain(energy.Current - 1f);
            Assert.False(strip.GetStripSlot(0).Available);
            energy.RestoreFromMelee(100f);
            // An empty magazine: the overlay counts down to the next blade.
            session.Execute("press F");
            session.Execute("wait 0.5");
            session.Execute("release F");
            JujutsuStripSlot blades = strip.GetStripSlot(0);
            Assert.Equal("0/6", blades.StockText);
            Assert.False(blades.Available);
            var magazine = session.Player.GetComponent<SukunaBladeMagazine>();
            Assert.Equal(magazine.SecondsUntilNext.ToString("0.0"), blades.OverlayText);
            Assert.Equal(magazine.RechargeProgress, blades.ChargeFraction);
            // Out of stock: whole seconds rounded up from 10 s, one decimal below.
            GenericSkill shrine = session.Player.GetComponents<GenericSkill>().First(s => s.skillName == "Domain");
            shrine.stock = 0;
            shrine.rechargeStopwatch = shrine.finalRechargeInterval - 12.3f;
            Assert.Equal("13", strip.GetStripSlot(1).OverlayText);
            shrine.rechargeStopwatch = shrine.finalRechargeInterval - 4.2f;
            Assert.Equal("4.2", strip.GetStripSlot(1).OverlayText);
        }

        [Fact]
        public void TorrentGaugeShowsOnlyWithWaterBeamOnSecondary()
        {
            Session session = Session.Start();
            Assert.Contains("torrent gauge: built", Session.Log);
            GameObject gauge = HUD.readOnlyInstanceList[0].GetComponentsInChildren<Transform>(true)
                .First(t => t.name == "SukunaTorrentGauge").gameObject;
            Image water = gauge.GetComponentsInChildren<Image>(true).First(i => i.name == "Water");
            session.Execute("wait 0.1");
            Assert.Equal(0f, gauge.GetComponent<CanvasGroup>().alpha);
            Assert.False(water.enabled);

            session.Execute("loadout 1 1");
            session.Execute("wait 0.1");
            Assert.Equal(1f, gauge.GetComponent<CanvasGroup>().alpha);
            Assert.Same(HUD.readOnlyInstanceList[0].skillIcons[1].iconImage.transform, gauge.transform.parent);
            Assert.True(water.enabled);
            Assert.Equal(SukunaAssets.Water, water.color);
            // Poured below a quarter: the bar turns muted.
            session.Execute("press secondary");
            session.Execute("wait 2.9");
            Assert.Equal(new Color(0.3f, 0.42f, 0.55f, 0.9f), water.color);
            session.Execute("release secondary");
        }

        [Fact]
        public void EveryTokenTheCodeUsesGivesText()
        {
            Session session = Session.Start();
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef("RyomenSukuna");
            CharacterBody body = session.Player;
            SkillLocator locator = body.GetComponent<SkillLocator>();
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
            string guide = JujutsuCharacters.For("Sukuna").Guide();
            Assert.StartsWith("Ryomen Sukuna - King of Curses", guide);
            Assert.DoesNotContain("CODEX_", guide);
        }

        [Fact]
        public void IconsAndPortraitComeFromFilesElseAreDrawn()
        {
            Session.Start();
            Assert.Equal((128, "texSukunaFist"), (SukunaAssets.FistIcon.texture.width, SukunaAssets.FistIcon.texture.name));
            Assert.Equal((256, "texSukunaPortrait"), (SukunaAssets.Portrait.width, SukunaAssets.Portrait.name));
            Assert.Equal("texSukunaIncarnationOff", SukunaForm.RowDef.disabledIconSprite.texture.name);
            string assets = Path.Combine(Path.GetDirectoryName(typeof(SukunaAssets).Assembly.Location), "assets");
            string icon = Path.Combine(assets, "icons", "sukuna-fist.png"), portrait = Path.Combine(assets, "ui", "sukuna-portrait.png");
            try
            {
                WritePng(icon, 64);
                WritePng(portrait, 32);
                SukunaAssets.Initialize();
                Assert.Equal(64, SukunaAssets.FistIcon.texture.width);
                Assert.Equal(32, SukunaAssets.Portrait.width);
                Assert.Equal(128, SukunaAssets.StepIcon.texture.width);
            }
            finally
            {
                File.Delete(icon);
                File.Delete(portrait);
                SukunaAssets.Initialize();
            }
            Assert.Equal(128, SukunaAssets.FistIcon.texture.width);
        }

        private static void WritePng(string path, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
                0, 0, 0, (byte)size, 0, 0, 0, (byte)size, 8, 6, 0, 0, 0, 0, 0, 0, 0 };
            File.WriteAllBytes(path, png);
        }

        [Fact]
        public void SoundsLoadToNothingWithoutFilesAndEveryPlayerStaysSilent()
        {
            Session session = Session.Start();
            int mark = Session.Log.Length;
            Assert.DoesNotContain("step 'Sukuna's sounds' failed", Session.Log);
            IEnumerator loading = SukunaAssets.LoadAttackSounds();
            int frames = 0;
            while (loading.MoveNext()) frames++;
            Assert.Equal(16, frames);
            Assert.Equal(3, SukunaAssets.CleaveChant.Length);
            Assert.All(SukunaAssets.CleaveChant, Assert.Null);
            Assert.Null(SukunaAssets.DomainTheme);
            Vector3 at = session.Player.corePosition;
            SukunaAssets.PlayFuga(at);
            SukunaAssets.PlayDismantleCall(at);
            SukunaAssets.PlayCleaveCall(at);
            SukunaAssets.PlayLaugh(at);
            SukunaAssets.PlayDomain(at);
            SukunaAssets.TryPlayVoice(at, 1f, SukunaAssets.SpawnVoice, SukunaAssets.IdiotSound);
            Assert.Null(JujutsuCharacters.For("Sukuna").SpawnLine());
            Assert.DoesNotContain("[Error", Session.Log.Substring(mark));
        }

        private static bool Hurt(CharacterBody enemy) => !enemy || enemy.healthComponent.health < enemy.healthComponent.fullHealth;

        [Fact]
        public void HitSyncIdsLandTheirHitsOnTheServer()
        {
            Session session = Session.Start();
            CharacterBody me = session.Player, first = session.Enemies[0];
            JujutsuHitSync.Request(me, "sukuna-step-cleave", first.corePosition, first.corePosition + Vector3.forward, 0.1f);
            session.Execute("wait 0.5");
            Assert.True(Hurt(first));
            session.Execute("enemy 0 0 9");
            JujutsuHitSync.Request(me, "sukuna-world-cut", new Vector3(0f, 0f, 6f), new Vector3(0f, 0f, 96f), 0f);
            session.Execute("wait 0.1");
            Assert.True(Hurt(session.Enemies[1]));
            session.Execute("enemy 0 0 13");
            JujutsuHitSync.Request(me, "sukuna-world-split", new Vector3(0f, 0f, 4f), new Vector3(0f, 0f, 124f), 60f);
            session.Execute("wait 0.1");
            Assert.True(Hurt(session.Enemies[2]));
            Assert.Contains("split: landed on host stations=20 width=120m struck=1", Session.Log);
        }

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
            Assert.Equal(new[] { true, true, false, false }, session.Enemies.Skip(1).Select(Hurt).ToArray());
        }

        [Fact]
        public void VowMessageReadsBackAndOnlyAPricedRiseDrainsTheKing()
        {
            Session session = Session.Start();
            var energy = session.Player.GetComponent<CursedEnergyController>();
            NetworkInstanceId king = session.Player.netId;
            new SukunaVowMessage(SukunaVowMessage.Cue.Vow, king, Vector3.zero, 0f).Send(NetworkDestination.Clients);
            new SukunaVowMessage(SukunaVowMessage.Cue.Rise, NetworkInstanceId.Invalid, Vector3.zero, 50f).Send(NetworkDestination.Clients);
            Assert.Equal(100f, energy.Current);
            new SukunaVowMessage(SukunaVowMessage.Cue.Rise, king, Vector3.one, 50f).Send(NetworkDestination.Clients);
            Assert.Equal(50f, energy.Current);
            Assert.Contains("vessel vow: paid price=50 bar=100->50", Session.Log);
        }

        private static T Await<T>(Session session, string machine) where T : class
        {
            var states = EntityStateMachine.FindByCustomName(session.Player.gameObject, machine);
            for (int i = 0; i < 30 && !(states.state is T); i++) Engine.Frame();
            return states.state as T;
        }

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
            Input.SetKey(KeyCode.LeftShift, true);
            var step = Await<SukunaReverseCursedTechniqueState>(session, "Body");
            var remoteStep = new SukunaReverseCursedTechniqueState();
            remoteStep.OnDeserialize(new NetworkReader(Written(step)));
            Assert.True(remoteStep.SteppedThroughTarget);
            session.Execute("release utility");

            session.Execute("tap secondary");
            var cleave = Await<SukunaCleaveState>(session, "Weapon");
            var remoteCleave = new SukunaCleaveState();
            remoteCleave.OnDeserialize(new NetworkReader(Written(cleave)));
            Assert.True(cleave.HeadStart > 0f);
            Assert.Equal(cleave.HeadStart, remoteCleave.HeadStart);
            Assert.Equal(Written(cleave), Written(remoteCleave));
        }

        [Fact]
        public void SukunaIsRegisteredAsASurvivorWithHisBodyMasterAndRoster()
        {
            Session session = Session.Start();
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef("RyomenSukuna");
            Assert.Equal(("sdRyomenSukuna", 91f, "RyomenSukunaBody", "RyomenSukunaDisplay"),
                (survivor.name, survivor.desiredSortPosition, survivor.bodyPrefab.name, survivor.displayPrefab.name));
            CharacterBody body = session.Player;
            Assert.Equal((130f, 1f, 11.2f, 30f, 1f, 7.3f, 85f, 15f, 1), (body.maxHealth, body.regen, body.damage, body.armor,
                body.crit, body.moveSpeed, body.acceleration, body.jumpPower, body.baseJumpCount));
            Assert.Equal((39f, 0.2f, 2.24f), (body.levelMaxHealth, body.levelRegen, body.levelDamage));
            Assert.Same(survivor.bodyPrefab, SukunaSurvivor.MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab);
            Assert.Equal("RyomenSukunaMonsterMaster", SukunaSurvivor.MasterPrefab.name);
            JujutsuCharacter roster = JujutsuCharacters.ForBody(body);
            Assert.Equal(("Sukuna", 2, true, survivor), (roster.Key, roster.MenuOrder, roster.ThrowsBlackFlash, roster.Survivor));
            Assert.Equal(new[] { "SukunaCleave", "SukunaWaterBeam" },
                body.GetComponent<SkillLocator>().secondary.skillFamily.variants.Select(v => v.skillDef.skillName));
        }

        [Fact]
        public void CaptionsShowTheStartLineThenTheChantLines()
        {
            Session session = Session.Start();
            session.Execute("wait 2.5");
            GojoChantCaption caption = HUD.readOnlyInstanceList[0].GetComponent<GojoChantCaption>();
            Assert.Equal("A borrowed body: from stage 3 hold H to incarnate", caption.Text);
            session.Execute("press secondary");
            session.Execute("wait 0.7");
            Assert.Equal("Scale of the Dragon", caption.Text);
            Assert.True(caption.Drawn);
            session.Execute("release secondary");
        }
    }
}
