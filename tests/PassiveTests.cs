/*
 * Checks Sukuna's passives in process through Session: the heal on kill, reverse cursed technique,
 * blade-skating speed, the stage-gated forms with Heian's outfit and bonuses, and the vessel vow
 * that raises a dead Yuji for cursed energy. Each test starts a fresh session, drives it with
 * console-style commands, and reads component state or the shared Session.Log. LogSince slices the
 * log from a mark taken before an action, so assertions see only what that action logged. Kill
 * deals an armor-bypassing blow large enough to finish any target, naming an attacker or none.
 */
using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using SukunaHost;
using UnityEngine.Networking;
using UnityEngine;
using Xunit;

namespace Sukuna.Tests
{
    public class PassiveTests
    {
        /// <summary>
        /// Unity's bool conversion maps a missing or destroyed attacker to a null attacker object.
        /// </summary>
        private static void Kill(CharacterBody victim, CharacterBody attacker) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker ? attacker.gameObject : null, damage = 1e5f, damageType = DamageType.BypassArmor });

        private static string LogSince(int mark) => Session.Log.Substring(mark);

        [Fact]
        public void KillHealRestoresAShareOfHealth()
        {
            Session session = Session.Start();
            HealthComponent health = session.Player.healthComponent;
            // Health is brought to 50, and the enemy is left at 1 health so a single primary tap
            // kills it.
            session.Execute("hurt 104");
            Assert.Equal(50f, health.health, 1);
            session.Enemies[0].healthComponent.health = 1f;
            session.Execute("tap primary");
            session.Execute("wait 1");
            // The enemy may already be destroyed; the Unity bool check makes that count as dead as
            // well.
            Assert.False(session.Enemies[0] && session.Enemies[0].healthComponent.alive);
            // 5 % of 130 on the kill, plus about a second of regen.
            Assert.InRange(health.health, 56.5f, 57.6f);
        }

        [Fact]
        public void KillHealOnlyForHisOwnOrHisMahoragasKills()
        {
            Session session = Session.Start();
            HealthComponent health = session.Player.healthComponent;
            // HealFromKill spawns a new enemy 6 units behind, resets health to 50, kills that
            // newest enemy with the given attacker, and returns the health gained.
            float HealFromKill(CharacterBody attacker)
            {
                session.Execute("enemy 0 0 -6");
                health.health = 50f;
                Kill(session.Enemies.Last(), attacker);
                return health.health - 50f;
            }
            // The default special is Ten Shadows; after 1.5 s, exactly one MahoragaBody exists.
            session.Execute("tap special");
            session.Execute("wait 1.5");
            CharacterBody mahoraga = CharacterBody.readOnlyInstancesList.Single(b => b.name == "MahoragaBody");
            Assert.Equal(0f, HealFromKill(session.Enemies[0]));
            // Kills by another enemy heal nothing, while Mahoraga's and the player's each heal
            // 6.5, the same 5 % of 130.
            Assert.Equal(6.5f, HealFromKill(mahoraga), 2);
            Assert.Equal(6.5f, HealFromKill(session.Player), 2);
        }

        [Fact]
        public void ReverseCursedTechniqueHealsForEnergyWhileHeld()
        {
            Session session = Session.Start();
            session.Execute("hurt 120");
            float hurt = session.Player.healthComponent.health;
            session.Execute("press X");
            session.Execute("wait 2");
            session.Execute("release X");
            // Two seconds of holding X must restore more than 30 health and spend more than 20 of
            // the starting energy.
            Assert.True(session.Player.healthComponent.health > hurt + 30f);
            Assert.True(session.Player.GetComponent<CursedEnergyController>().Current < 80f);
        }

        [Fact]
        public void SkatingBuildsSpeedAndAComboSkillDropsTheStance()
        {
            Session session = Session.Start();
            CharacterBody body = session.Player;
            SukunaBladeSkating skating = body.GetComponent<SukunaBladeSkating>();
            // Top speed is the base speed times the sprint multiplier times the skate scale.
            // Charge reaches 0.38 to 0.44 after 1 s and is full by 3 s.
            float top = body.baseMoveSpeed * body.sprintingSpeedMultiplier * SukunaBladeSkating.SkateSpeedScale;
            session.Execute("aim 1 0 0");
            session.Execute("tap C");
            session.Execute("press W");
            session.Execute("wait 1");
            Assert.InRange(skating.Charge, 0.38f, 0.44f);
            session.Execute("wait 2");
            Assert.Equal(1f, skating.Charge);
            Assert.Equal(top, body.moveSpeed, 2);
            // Acceleration is scaled by the same top-to-base ratio, then by 0.45.
            Assert.Equal(body.baseAcceleration * (top / body.baseMoveSpeed) * 0.45f, body.acceleration, 1);
            Assert.True((body.bodyFlags & CharacterBody.BodyFlags.SprintAnyDirection) != 0);

            // A primary attack logs the RUN stance and disengages it. The charge then falls to 0
            // within 1.2 s, and the speed returns to base.
            int mark = Session.Log.Length;
            session.Execute("tap primary");
            Assert.Contains("stance: Sukuna RUN", LogSince(mark));
            Assert.False(body.GetComponent<JujutsuStance>().Engaged);
            session.Execute("wait 1.2");
            Assert.Equal(0f, skating.Charge);
            Assert.Equal(body.baseMoveSpeed, body.moveSpeed, 2);
            session.Execute("release W");
        }

        [Fact]
        public void SkatingChargeNeedsStanceAndGroundSprintIsNotCountedTwiceAndTurnsKeepSpeed()
        {
            Session session = Session.Start();
            CharacterBody body = session.Player;
            SukunaBladeSkating skating = body.GetComponent<SukunaBladeSkating>();
            session.Execute("aim 1 0 0");
            session.Execute("press W");
            session.Execute("wait 1");
            // Without tapping C first, pressing W builds no charge.
            Assert.Equal(0f, skating.Charge);

            session.Execute("tap C");
            session.Execute("wait 1");
            float before = skating.Charge;
            // While airborne the charge may rise by at most 0.03 and must not fall.
            session.Execute("tap jump");
            session.Execute("wait 0.5");
            Assert.False(body.characterMotor.isGrounded);
            Assert.InRange(skating.Charge, before - 0.001f, before + 0.03f);

            session.Execute("wait 3");
            float top = body.moveSpeed;
            // Sprinting on top of full charge must leave moveSpeed unchanged, because the sprint
            // multiplier is already part of the skate top speed.
            session.Execute("press sprint");
            session.Execute("wait 0.2");
            Assert.True(body.isSprinting);
            Assert.Equal(top, body.moveSpeed, 2);

            // The aim turns 90 degrees, from +x to +z. Over twelve frames of about 1/60 s,
            // horizontal speed must stay above 97 % of top, and the run must end mostly along +z.
            session.Execute("aim 0 0 1");
            for (int i = 0; i < 12; i++)
            {
                session.Execute("wait 0.0167");
                Vector3 v = body.characterMotor.velocity;
                Assert.True(new Vector3(v.x, 0f, v.z).magnitude > 0.97f * top, "speed lost in the turn at frame " + i);
            }
            Assert.True(body.characterMotor.velocity.z > 0.97f * top);
            session.Execute("release W");
            session.Execute("release sprint");
        }

        [Fact]
        public void FormsGateAtStageThreeThenHeianTakesItsOutfitAndBonus()
        {
            Session session = Session.Start();
            // At start the form row is registered, the Heian skin resolves to index 2, and the
            // player begins as Meguna with Ten Shadows.
            Assert.Contains("sukuna form: row registered name=JujutsuSukunaIncarnation", Session.Log);
            Assert.Contains("sukuna form: skins resolved available=True heian=2 fallback=3", Session.Log);
            Assert.Equal(SukunaFormKind.Meguna, SukunaForm.Of(session.Player));
            Assert.Contains("skill Special (SukunaTenShadows)", session.Status());
            float damage = session.Player.damage, armor = session.Player.armor;

            int mark = Session.Log.Length;
            // Before the stage advances, a hold is refused with gateClosed and the form is
            // unchanged.
            session.Execute("press H");
            session.Execute("wait 1");
            session.Execute("release H");
            Assert.Contains("hold refused reason=gateClosed", LogSince(mark));
            Assert.Equal(SukunaFormKind.Meguna, SukunaForm.Of(session.Player));

            session.Execute("stage");
            session.Execute("stage");
            // After two stage advances, a 0.5 s hold leaves the body machine in its main state,
            // while the next 0.7 s hold enters SukunaIncarnationState.
            session.Execute("press H");
            session.Execute("wait 0.5");
            session.Execute("release H");
            Assert.Contains("machine Body: GenericCharacterMain", session.Status());
            session.Execute("press H");
            session.Execute("wait 0.7");
            session.Execute("release H");
            Assert.Contains("machine Body: SukunaIncarnationState", session.Status());
            // Five seconds later the form is Heian: skin 2, damage times HeianDamage, armor plus
            // HeianArmor, and Fuga in the special slot.
            session.Execute("wait 5");
            CharacterBody body = session.Player;
            Assert.Equal(SukunaFormKind.Heian, SukunaForm.Of(body));
            Assert.Equal(2, body.modelLocator.modelTransform.GetComponentInChildren<ModelSkinController>(true).currentSkinIndex);
            Assert.Equal(damage * SukunaForm.HeianDamage, body.damage, 3);
            Assert.Equal(armor + SukunaForm.HeianArmor, body.armor, 3);
            Assert.Contains("skill Special (SukunaFuga)", session.Status());
        }

        [Fact]
        public void FormsAreClassicWithTheRowOffOrForANonPlayerSukuna()
        {
            Session session = Session.Start();
            // A body spawned from a plain CharacterMaster, not a player, is Classic.
            CharacterMaster npc = new GameObject("SukunaMaster", typeof(Inventory), typeof(CharacterMaster)).GetComponent<CharacterMaster>();
            npc.bodyPrefab = SukunaSurvivor.BodyPrefab;
            Assert.Equal(SukunaFormKind.Classic, SukunaForm.Of(npc.SpawnBody(new Vector3(5f, 0f, 0f), Quaternion.identity)));

            // With the form row's expansion disabled, holding H after the stages logs no hold, and
            // the player stays Classic with Fuga.
            Run.instance.SetExpansionEnabled(SukunaForm.RowDef, false);
            session.Execute("stage");
            session.Execute("stage");
            int mark = Session.Log.Length;
            session.Execute("press H");
            session.Execute("wait 1");
            session.Execute("release H");
            Assert.Equal(SukunaFormKind.Classic, SukunaForm.Of(session.Player));
            Assert.Contains("skill Special (SukunaFuga)", session.Status());
            Assert.DoesNotContain("sukuna form: hold", LogSince(mark));
        }

        /// <summary>
        /// Starts a session and runs each given command in order.
        /// </summary>
        private static Session Start(params string[] lines)
        {
            Session session = Session.Start();
            foreach (string line in lines) session.Execute(line);
            return session;
        }

        [Fact]
        public void VesselVowRaisesYujiAfterTwoSecondsAndSukunaPays()
        {
            // Yuji joins as player 2 at (5, 0, 0), the point the rise is logged at.
            Session session = Start("player Yuji 5 0 0");
            CursedEnergyController energy = session.Player.GetComponent<CursedEnergyController>();
            int mark = Session.Log.Length;
            session.Execute("hurt 999 2");
            // At 1.9 s Yuji is still dead and no energy has been spent; by 2.1 s he is back and 50
            // has been paid, and the 51 bound allows for regen.
            session.Execute("wait 1.9");
            Assert.Contains("player 2 Yuji dead", session.Status());
            Assert.Equal(100f, energy.Current, 1);
            session.Execute("wait 0.2");
            Assert.Contains("player 2 Yuji 55", session.Status());
            Assert.InRange(energy.Current, 50f, 51f);
            Assert.Contains("vessel vow: paid price=50", LogSince(mark));
            Assert.Contains("binds a vow", LogSince(mark));
            Assert.Contains("risen at=(5.00, 0.00, 0.00)", LogSince(mark));
            // A rise for no known king drains nobody.
            new SukunaVowMessage(SukunaVowMessage.Cue.Rise, NetworkInstanceId.Invalid, Vector3.zero, 50f).Send(NetworkDestination.Clients);
            Assert.InRange(energy.Current, 50f, 51f);
        }

        [Fact]
        public void VesselVowRefusedWhenSukunaIsShortFarOrHasPaidThisStage()
        {
            // Yujis are placed at 5 units (player 2), 70 units (player 3) and 5 units behind
            // (player 4).
            Session session = Start("player Yuji 5 0 0", "player Yuji 70 0 0", "player Yuji 0 0 -5");
            CursedEnergyController energy = session.Player.GetComponent<CursedEnergyController>();
            // 45 is below the 50 price, so player 2 stays dead; the energy can only move within
            // its regen range, up to 53.
            energy.Current = 45f;
            session.Execute("hurt 999 2");
            session.Execute("wait 3");
            Assert.Contains("player 2 Yuji dead", session.Status());
            Assert.InRange(energy.Current, 45f, 53f);

            // Even at full energy, player 3 at 70 units is too far to be raised.
            energy.Current = 100f;
            session.Execute("hurt 999 3");
            session.Execute("wait 3");
            Assert.Contains("player 3 Yuji dead", session.Status());

            // Player 4 is raised the first time. A second death in the same stage is not, and the
            // energy stays at 100.
            session.Execute("hurt 999 4");
            session.Execute("wait 3");
            Assert.DoesNotContain("player 4 Yuji dead", session.Status());
            session.Execute("wait 2");
            energy.Current = 100f;
            session.Execute("hurt 999 4");
            session.Execute("wait 3");
            Assert.Contains("player 4 Yuji dead", session.Status());
            Assert.Equal(100f, energy.Current, 0);
        }
    }
}
