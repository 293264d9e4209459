using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using SukunaHost;
using UnityEngine;
using Xunit;

namespace Sukuna.Tests
{
    public class PassiveTests
    {
        private static void Kill(CharacterBody victim, CharacterBody attacker) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker ? attacker.gameObject : null, damage = 1e5f, damageType = DamageType.BypassArmor });

        private static string LogSince(int mark) => Session.Log.Substring(mark);

        [Fact]
        public void KillHealRestoresAShareOfHealth()
        {
            Session session = Session.Start();
            HealthComponent health = session.Player.healthComponent;
            health.health = 50f;
            session.Enemies[0].healthComponent.health = 1f;
            session.Execute("tap primary");
            session.Execute("wait 1");
            Assert.False(session.Enemies[0] && session.Enemies[0].healthComponent.alive);
            // 5 % of 130 on the kill, plus about a second of regen.
            Assert.InRange(health.health, 56.5f, 57.6f);
        }

        [Fact]
        public void KillHealOnlyForHisOwnOrHisMahoragasKills()
        {
            Session session = Session.Start();
            HealthComponent health = session.Player.healthComponent;
            float HealFromKill(CharacterBody attacker)
            {
                session.Execute("enemy 0 0 6");
                health.health = 50f;
                Kill(session.Enemies.Last(), attacker);
                return health.health - 50f;
            }
            session.Execute("enemy 0 0 -6");
            CharacterBody other = session.Enemies.Last();
            Assert.Equal(0f, HealFromKill(other));
            other.master.gameObject.AddComponent<MinionOwnership>().SetOwner(session.Player.master);
            Assert.Equal(0f, HealFromKill(other));
            other.master.gameObject.AddComponent<MahoragaInheritance>();
            Assert.Equal(6.5f, HealFromKill(other), 2);
            Assert.Equal(6.5f, HealFromKill(session.Player), 2);
        }

        [Fact]
        public void SkatingBuildsSpeedAndAComboSkillDropsTheStance()
        {
            Session session = Session.Start();
            CharacterBody body = session.Player;
            SukunaBladeSkating skating = body.GetComponent<SukunaBladeSkating>();
            float top = body.baseMoveSpeed * body.sprintingSpeedMultiplier * SukunaBladeSkating.SkateSpeedScale;
            session.Execute("aim 1 0 0");
            session.Execute("tap C");
            session.Execute("press W");
            session.Execute("wait 1");
            Assert.InRange(skating.Charge, 0.38f, 0.44f);
            session.Execute("wait 2");
            Assert.Equal(1f, skating.Charge);
            Assert.Equal(top, body.moveSpeed, 2);
            Assert.Equal(body.baseAcceleration * (top / body.baseMoveSpeed) * 0.45f, body.acceleration, 1);
            Assert.True((body.bodyFlags & CharacterBody.BodyFlags.SprintAnyDirection) != 0);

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
            Assert.Equal(0f, skating.Charge);

            session.Execute("tap C");
            session.Execute("wait 1");
            float before = skating.Charge;
            session.Execute("tap jump");
            session.Execute("wait 0.5");
            Assert.False(body.characterMotor.isGrounded);
            Assert.InRange(skating.Charge, before - 0.001f, before + 0.03f);

            session.Execute("wait 3");
            float top = body.moveSpeed;
            session.Execute("press sprint");
            session.Execute("wait 0.2");
            Assert.True(body.isSprinting);
            Assert.Equal(top, body.moveSpeed, 2);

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
        public void SideKeysTapFiresOnReleaseHoldKeepsFiringDomainKeyClosesAStandingDomain()
        {
            Session session = Session.Start();
            SukunaBladeMagazine magazine = session.Player.GetComponent<SukunaBladeMagazine>();
            session.Execute("press F");
            Assert.Equal(6, magazine.Current);
            session.Execute("release F");
            Assert.Equal(5, magazine.Current);
            session.Execute("press F");
            session.Execute("wait 0.3");
            session.Execute("release F");
            Assert.InRange(magazine.Current, 0, 1);

            session.Player.GetComponent<CursedEnergyController>().Current = 100f;
            int mark = Session.Log.Length;
            session.Execute("tap V");
            session.Execute("wait 4");
            Assert.Contains("domain: opened", LogSince(mark));
            session.Execute("tap V");
            Assert.Contains("domain: refund", LogSince(mark));
        }

        [Fact]
        public void PunchStepsCycleAndStartOverAfterAPause()
        {
            Session session = Session.Start();
            session.Enemies[0].healthComponent.health = 1e6f;
            CursedEnergyController energy = session.Player.GetComponent<CursedEnergyController>();
            // The energy a hit gives back tells the step: 9, 9, 10.8, 12.6 (the finisher).
            float Step(string pause)
            {
                session.Execute("wait " + pause);
                energy.Current = 50f;
                session.Enemies[0].transform.position = session.Player.transform.position + Vector3.forward * 2.5f;
                session.Enemies[0].characterMotor.velocity = Vector3.zero;
                session.Execute("tap primary");
                session.Execute("wait 1");
                return energy.Current - 50f - 62f / 60f * CursedEnergyController.RegenPerSecond;
            }
            float[] chain = { Step("0"), Step("0"), Step("0"), Step("0"), Step("0"), Step("1.5"), Step("1.5"), Step("3") };
            Assert.Equal(new[] { 9f, 9f, 10.8f, 12.6f, 9f, 9f, 10.8f, 9f }, chain.Select(r => (float)System.Math.Round(r, 1)));
        }

        [Fact]
        public void FormsGateAtStageThreeThenHeianTakesItsOutfitAndBonus()
        {
            Session session = Session.Start();
            Assert.Contains("sukuna form: row registered name=JujutsuSukunaIncarnation", Session.Log);
            Assert.Contains("sukuna form: skins resolved available=True heian=2 fallback=3", Session.Log);
            Assert.Equal(SukunaFormKind.Meguna, SukunaForm.Of(session.Player));
            Assert.Contains("skill Special (SukunaTenShadows)", session.Status());
            float damage = session.Player.damage, armor = session.Player.armor;

            int mark = Session.Log.Length;
            session.Execute("press H");
            session.Execute("wait 1");
            session.Execute("release H");
            Assert.Contains("hold refused reason=gateClosed", LogSince(mark));
            Assert.Equal(SukunaFormKind.Meguna, SukunaForm.Of(session.Player));

            session.Execute("stage");
            session.Execute("stage");
            session.Execute("press H");
            session.Execute("wait 1");
            session.Execute("release H");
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
            CharacterMaster npc = new GameObject("SukunaMaster", typeof(Inventory), typeof(CharacterMaster)).GetComponent<CharacterMaster>();
            npc.bodyPrefab = SukunaSurvivor.BodyPrefab;
            Assert.Equal(SukunaFormKind.Classic, SukunaForm.Of(npc.SpawnBody(new Vector3(5f, 0f, 0f), Quaternion.identity)));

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

        private static CharacterMaster Vessel(Vector3 at)
        {
            if (JujutsuCharacters.For("Yuji") == null)
                JujutsuCharacters.Register(new JujutsuCharacter { Key = "Yuji", BodyPrefix = "YujiBody" });
            GameObject prefab = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody"));
            prefab.name = "YujiBody";
            CharacterMaster master = new GameObject("YujiMaster", typeof(Inventory), typeof(CharacterMaster), typeof(PlayerCharacterMasterController)).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = prefab;
            master.SpawnBody(at, Quaternion.identity);
            return master;
        }

        private static bool Alive(CharacterMaster master) => master.GetBody() && master.GetBody().healthComponent.alive;

        [Fact]
        public void VesselVowRaisesYujiAfterTwoSecondsAndSukunaPays()
        {
            Session session = Session.Start();
            CursedEnergyController energy = session.Player.GetComponent<CursedEnergyController>();
            CharacterMaster yuji = Vessel(new Vector3(5f, 0f, 0f));
            session.Execute("wait 0.1");
            int mark = Session.Log.Length;
            Kill(yuji.GetBody(), null);
            session.Execute("wait 1.9");
            Assert.False(Alive(yuji));
            Assert.Equal(100f, energy.Current, 1);
            session.Execute("wait 0.2");
            Assert.True(Alive(yuji));
            Assert.Equal(new Vector3(5f, 0f, 0f), yuji.GetBody().footPosition);
            Assert.True(yuji.GetBody().healthComponent.health <= yuji.GetBody().maxHealth * 0.5f + 0.5f);
            Assert.InRange(energy.Current, 50f, 51f);
            Assert.Contains("vessel vow: paid price=50", LogSince(mark));
            Assert.Contains("binds a vow", LogSince(mark));
        }

        [Fact]
        public void VesselVowRefusedWhenSukunaIsShortFarOrHasPaidThisStage()
        {
            Session session = Session.Start();
            CursedEnergyController energy = session.Player.GetComponent<CursedEnergyController>();
            CharacterMaster yuji = Vessel(new Vector3(5f, 0f, 0f));
            session.Execute("wait 0.1");
            energy.Current = 45f;
            Kill(yuji.GetBody(), null);
            session.Execute("wait 3");
            Assert.False(Alive(yuji));
            Assert.InRange(energy.Current, 45f, 53f);

            CharacterMaster far = Vessel(new Vector3(70f, 0f, 0f));
            session.Execute("wait 0.1");
            energy.Current = 100f;
            Kill(far.GetBody(), null);
            session.Execute("wait 3");
            Assert.False(Alive(far));

            CharacterMaster near = Vessel(new Vector3(0f, 0f, -5f));
            session.Execute("wait 0.1");
            Kill(near.GetBody(), null);
            session.Execute("wait 3");
            Assert.True(Alive(near));
            session.Execute("wait 2");
            energy.Current = 100f;
            Kill(near.GetBody(), null);
            session.Execute("wait 3");
            Assert.False(Alive(near));
            Assert.Equal(100f, energy.Current, 0);
        }
    }
}
