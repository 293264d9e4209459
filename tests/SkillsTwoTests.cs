/*
 * Checks Sukuna's heavier skills (Fuga, Blade Wall, Dismantle with its blade magazine, the
 * Malevolent Shrine and Ten Shadows) and the console form switches. Each is run through the host
 * session and judged by damage taken, machine states, status text and the log. Start runs the
 * setup lines, zeroes crit and sets every enemy's health to Tough, so Lost reads total damage and
 * Hit gives the expected size of one blow. Log checks record a log length before the action and
 * search only the text Since returns after it. Stun forces the Weapon machine to Idle to cut a
 * charge or cast part way.
 */
using System.Linq;
using EntityStates;
using GojoSatoruMod.Components;
using RoR2;
using SukunaHost;
using UnityEngine;
using Xunit;

namespace Sukuna.Tests
{
    public class SkillsTwoTests
    {
        /// <summary>
        /// High enough that no enemy dies, so Lost keeps counting across a whole test.
        /// </summary>
        private const float Tough = 100000f;

        private static Session Start(params string[] lines)
        {
            Session session = Session.Start();
            foreach (string line in lines) session.Execute(line);
            session.Player.baseCrit = 0f;
            // MarkAllStatsDirty defers the work, so the zero crit applies when the body next
            // recalculates its stats.
            session.Player.MarkAllStatsDirty();
            // Current health is set, not max health; Lost measures down from this figure.
            foreach (CharacterBody enemy in session.Enemies) enemy.healthComponent.health = Tough;
            return session;
        }

        private static float Lost(CharacterBody enemy) => Tough - enemy.healthComponent.health;

        // One hit of coef × the player's damage, after the enemy's armour.
        private static float Hit(Session s, CharacterBody enemy, float coef) => coef * s.Player.damage * 100f / (100f + enemy.armor);

        private static string Since(int mark) => Session.Log.Substring(mark);

        private static string Machine(Session s, string name) => EntityStateMachine.FindByCustomName(s.Player.gameObject, name).state.GetType().Name;

        /// <summary>
        /// First throws if no GenericSkill has that name.
        /// </summary>
        private static GenericSkill Skill(Session s, string name) => s.Player.GetComponents<GenericSkill>().First(k => k.skillName == name);

        private static CursedEnergyController Energy(Session s) => s.Player.GetComponent<CursedEnergyController>();

        /// <summary>
        /// Queuing Idle interrupts whatever the Weapon machine is running, as a stun would.
        /// </summary>
        private static void Stun(Session s) => EntityStateMachine.FindByCustomName(s.Player.gameObject, "Weapon").SetNextState(new Idle());

        [Fact]
        public void FugaChargesThenBlastsTheDummyAndLeavesABurningField()
        {
            // jjk_heian now switches form at once, putting Fuga in the special slot.
            Session s = Start("console jjk_heian now");
            CharacterBody dummy = s.Enemies[0];
            int mark = Session.Log.Length;
            s.Execute("tap special");
            s.Execute("wait 1.7");
            // At 1.7 s Fuga is still charging: no damage yet, though the stock is already spent.
            Assert.Equal("SukunaFugaState", Machine(s, "Weapon"));
            Assert.Equal(0f, Lost(dummy));
            Assert.Contains("skill Special (SukunaFuga) stock 0/1", s.Status());
            s.Execute("wait 0.3");
            // By 2.0 s the blast has landed, at least 40 × damage, with room for one 4 × extra on
            // top.
            Assert.InRange(Lost(dummy), Hit(s, dummy, 40f), Hit(s, dummy, 40f) + Hit(s, dummy, 4f));
            Assert.Single(Object.FindObjectsOfType<FugaScorchFieldController>());
            float blasted = Lost(dummy);
            s.Execute("wait 2");
            // Over two more seconds the burn must add more than 2 × 3.5 × damage × 0.9.
            Assert.True(Lost(dummy) > blasted + 2f * 3.5f * s.Player.damage * 0.9f, "the blast's burn keeps biting");
            // No shrine was cast, so the shrine variant of Fuga must not appear.
            Assert.DoesNotContain("fuga: fired in shrine", Since(mark));
            s.Execute("wait 12");
            // Fourteen seconds after the blast, the field is gone.
            Assert.Empty(Object.FindObjectsOfType<FugaScorchFieldController>());
        }

        [Fact]
        public void FugaWithTheRowOffAndCutDuringTheChargeFiresNothing()
        {
            Session s = Start();
            Run.instance.SetExpansionEnabled(SukunaForm.RowDef, false);
            s.Execute("wait 0.1");
            Assert.Contains("skill Special (SukunaFuga)", s.Status());
            s.Execute("tap special");
            s.Execute("wait 1");
            // Cut one second into the charge.
            Stun(s);
            s.Execute("wait 3");
            Assert.Equal(0f, Lost(s.Enemies[0]));
            // Neither damage nor an arrow object appears, so the interrupted charge fires nothing.
            Assert.Empty(Object.FindObjectsOfType<FugaArrowController>());
        }

        [Fact]
        public void BladeWallWindsUpRootedThenCutsEachEnemyAheadOnceButNeedsEnergy()
        {
            // Enemies by index: 0 is the start dummy, 1 is 20 m ahead, 2 is 60 m ahead and 5 m
            // aside, 3 is 90 m ahead, and 4 is 20 m ahead but 30 m to the side.
            Session s = Start("loadout 3 1", "console jjk_heian now", "enemy 0 0 20", "enemy 5 0 60", "enemy 0 0 90", "enemy 30 0 20");
            s.Execute("tap special");
            s.Execute("wait 1.2");
            Assert.Equal("SukunaBladeWallState", Machine(s, "Weapon"));
            // Rooted during the wind-up, with velocity exactly zero.
            Assert.Equal(Vector3.zero, s.Player.characterMotor.velocity);
            Assert.All(s.Enemies, e => Assert.Equal(0f, Lost(e)));
            s.Execute("wait 6");
            // The three within reach ahead each lose exactly one 62 × blow, checked to two
            // decimals.
            for (int i = 0; i < 3; i++)
                Assert.Equal(Hit(s, s.Enemies[i], 62f), Lost(s.Enemies[i]), 2);
            // The one 90 m out and the one 30 m to the side are untouched.
            Assert.Equal(0f, Lost(s.Enemies[3]));
            Assert.Equal(0f, Lost(s.Enemies[4]));

            // The shrine cast leaves the bar low (10 to 18 in the shrine test), so Blade Wall is
            // refused without spending its stock.
            s = Start("loadout 3 1", "console jjk_heian now", "tap V", "wait 3.5", "tap special", "wait 0.1");
            Assert.Equal("Idle", Machine(s, "Weapon"));
            Assert.Contains("skill Special (SukunaBladeWall) stock 1/1", s.Status());
        }

        [Fact]
        public void DismantleTapFiresOnReleaseAndHoldEmptiesTheMagazine()
        {
            Session s = Start();
            CharacterBody dummy = s.Enemies[0];
            SukunaBladeMagazine magazine = s.Player.GetComponent<SukunaBladeMagazine>();
            int full = magazine.Current;
            // Six blades at level 1 with no items.
            Assert.Equal(6, full);
            s.Execute("press F");
            // Holding for 0.05 s fires nothing, because Dismantle fires on release.
            s.Execute("wait 0.05");
            Assert.Equal(0f, Lost(dummy));
            float energy = Energy(s).Current;
            s.Execute("release F");
            s.Execute("wait 0.1");
            Assert.Equal(Hit(s, dummy, 1f), Lost(dummy), 2);
            Assert.Equal(full - 1, magazine.Current);
            // One blade costs 2.5 to 3 energy.
            Assert.InRange(Energy(s).Current, energy - 3f, energy - 2.5f);
            s.Execute("press F");
            s.Execute("wait 1");
            s.Execute("release F");
            Assert.Equal(0, magazine.Current);
            // Holding fires the other five, for six 1 × hits in all, checked to one decimal.
            Assert.Equal(full * Hit(s, dummy, 1f), Lost(dummy), 1);
        }

        [Fact]
        public void DismantleWithAnEmptyMagazineIsRefused()
        {
            // The setup holds F for 0.5 s, emptying the magazine.
            Session s = Start("press F", "wait 0.5", "release F");
            Assert.Equal(0, s.Player.GetComponent<SukunaBladeMagazine>().Current);
            float energy = Energy(s).Current;
            s.Execute("tap F");
            s.Execute("wait 0.1");
            Assert.Equal(0f, Lost(s.Enemies[0]));
            // The bar rose, so the refused tap took no energy.
            Assert.True(Energy(s).Current > energy, "no energy paid");
            // 1.5 s is long enough for one blade to recharge.
            s.Execute("wait 1.5");
            s.Execute("tap F");
            s.Execute("wait 0.1");
            Assert.Equal(Hit(s, s.Enemies[0], 1f), Lost(s.Enemies[0]), 2);
        }

        [Fact]
        public void MagazineGrowsAndRechargesFasterByLevelAndBackupMagazinesAndAnAmmoPackFillsIt()
        {
            Session s = Start("level 5", "item SecondarySkillMagazine 2", "tap F");
            // 6 blades, one more a level past the first and two a Backup Magazine; 1.44 s eased towards 0.2 s at level 25.
            Assert.Contains("strip F DISMANTLE stock 13/14 ready", s.Status());
            // 14 is 6 + 4 levels + 2 × 2 Backup Magazines, and the tap left 13; the recharge is
            // read near its start, between 1.2 and 1.234 s.
            Assert.InRange(s.Player.GetComponent<SukunaBladeMagazine>().SecondsUntilNext, 1.2f, 1.234f);
            s.Execute("press F");
            s.Execute("wait 1");
            s.Execute("release F");
            Assert.Contains("strip F DISMANTLE stock 0/14", s.Status());
            // The ammo command refills the whole magazine in one step.
            s.Execute("ammo");
            Assert.Contains("strip F DISMANTLE stock 14/14 ready", s.Status());
            Assert.Contains("magazine: refilled by an ammo pack blades=0->14", Session.Log);
        }

        [Fact]
        public void ShrineCastsRootedThenCutsEnemiesInsideItsField()
        {
            // Dummies 30 m and 50 m ahead; only the start dummy and the 30 m one fall inside the
            // field.
            Session s = Start("enemy 0 0 30", "enemy 0 0 50");
            s.Execute("tap V");
            s.Execute("wait 2.8");
            Assert.Equal("SukunaMalevolentShrineState", Machine(s, "Weapon"));
            // Gravity is off during the cast.
            Assert.False(s.Player.characterMotor.useGravity);
            Assert.InRange(Energy(s).Current, 10f, 18f);
            Assert.All(s.Enemies, e => Assert.Equal(0f, Lost(e)));
            s.Execute("wait 2.2");
            // By 5.0 s the field has cut at least 3.75 × damage, and at most 2.1 times that.
            Assert.InRange(Lost(s.Enemies[0]), Hit(s, s.Enemies[0], 3.75f), Hit(s, s.Enemies[0], 3.75f * 2.1f));
            // The 30 m dummy takes the same as the start dummy, to two decimals.
            Assert.Equal(Lost(s.Enemies[0]), Lost(s.Enemies[1]), 2);
            Assert.Equal(0f, Lost(s.Enemies[2]));
            s.Execute("wait 5");
            // Once the domain has ended, the cooldown reads 50 s, compared to one decimal.
            Assert.Equal(50f, Skill(s, "Domain").cooldownRemaining, 1);
        }

        [Fact]
        public void ShrineClosesEarlyWithARefundAndRefusesOrRefundsOtherwise()
        {
            Session s = Start();
            int mark = Session.Log.Length;
            s.Execute("tap V");
            s.Execute("wait 6");
            float energy = Energy(s).Current;
            // A second tap, six seconds in, closes the domain early.
            s.Execute("tap V");
            // The refund is over 67, and the bar gains more than 60.
            Assert.Contains("domain: refund 67.", Since(mark));
            Assert.True(Energy(s).Current > energy + 60f);
            Assert.False(s.Player.GetComponent<SukunaShrineController>().IsActive);
            float lost = Lost(s.Enemies[0]);
            s.Execute("wait 1");
            // No further damage lands once the domain is closed.
            Assert.Equal(lost, Lost(s.Enemies[0]));

            // After Ten Shadows has run, the shrine cast is refused and its stock kept.
            s = Start("tap special", "wait 1.5", "tap V", "wait 0.5");
            Assert.Equal("Idle", Machine(s, "Weapon"));
            Assert.Contains("skill Domain (SukunaMalevolentShrine) stock 1/1", s.Status());

            s = Start("tap V", "wait 1");
            mark = Session.Log.Length;
            // Stunned one second in, before the seal.
            Stun(s);
            s.Execute("wait 3");
            Assert.Contains("shrine: call ended unsealed", Since(mark));
            Assert.Contains("energy: refunded 90", Since(mark));
            Assert.False(s.Player.GetComponent<SukunaShrineController>().IsActive);
        }

        [Fact]
        public void ShrineBoostsFugaWorldSplitAndBladeWallCastInside()
        {
            Session s = Start("console jjk_heian now");
            // FreeCasts removes the energy cost, so all three casts can chain.
            Energy(s).FreeCasts = true;
            int mark = Session.Log.Length;
            s.Execute("tap V");
            s.Execute("wait 3.5");
            s.Execute("tap special");
            s.Execute("wait 2.2");
            s.Execute("press secondary");
            s.Execute("wait 4");
            s.Execute("release secondary");
            s.Execute("wait 1.5");
            // Inside the shrine each figure is 1.25 times its plain value: Fuga 40 becomes 50,
            // World Split width 120 becomes 150 m, and Blade Wall coef 62 becomes 77.5.
            Assert.Contains("fuga: fired in shrine damage=50 radius=32.5m", Since(mark));
            // The log is passed as the failure message, so a miss shows what was written.
            Assert.True(Since(mark).Contains("split: landed on host stations=20 width=150m"), Since(mark));

            // Same session: loadout 3 1 puts Blade Wall in the special slot, and FreeCasts is set
            // again after the swap.
            s.Execute("loadout 3 1");
            Energy(s).FreeCasts = true;
            s.Execute("tap V");
            s.Execute("wait 3.5");
            s.Execute("tap special");
            s.Execute("wait 1.5");
            Assert.Contains("blade wall: domain cast coef=77.5 face=52.5x30m", Since(mark));
        }

        [Fact]
        public void TenShadowsSummonsMahoragaAndRefusesASecondWhileItLives()
        {
            Session s = Start();
            int mark = Session.Log.Length;
            s.Execute("tap special");
            s.Execute("wait 0.3");
            // 0.3 s in, the summoning state runs; the summon lands by 1.3 s.
            Assert.Equal("SukunaTenShadowsState", Machine(s, "Weapon"));
            s.Execute("wait 1");
            Assert.Contains("mahoraga: summoned for Ryomen Sukuna", Since(mark));
            Assert.Contains("skill Special (SukunaTenShadows) stock 0/1", s.Status());
            Assert.InRange(Energy(s).Current, 30f, 34f);

            GenericSkill special = s.Player.skillLocator.special;
            // Stock and energy are restored by hand, so only the living Mahoraga can cause the
            // refusal.
            special.stock = 1;
            Energy(s).Current = 80f;
            s.Execute("tap special");
            s.Execute("wait 0.3");
            Assert.Equal("Idle", Machine(s, "Weapon"));
            // The bar rose past 80, so the refused cast paid nothing.
            Assert.True(Energy(s).Current > 80f);

            // Holding MahoragaItem also refuses the summon and keeps the stock.
            s = Start("item MahoragaItem 1", "tap special", "wait 0.3");
            Assert.Equal("Idle", Machine(s, "Weapon"));
            Assert.Contains("skill Special (SukunaTenShadows) stock 1/1", s.Status());
        }

        [Fact]
        public void ConsoleCommandsSwapTheForms()
        {
            Session s = Start("console jjk_heian now");
            Assert.Contains("skill Special (SukunaFuga)", s.Status());
            s.Execute("console jjk_meguna");
            Assert.Contains("skill Special (SukunaTenShadows)", s.Status());
            int mark = Session.Log.Length;
            // Without now, the Body machine runs the incarnation state, and the swap commits
            // within 3 s.
            s.Execute("console jjk_heian");
            Assert.Equal("SukunaIncarnationState", Machine(s, "Body"));
            s.Execute("wait 3");
            Assert.Contains("sukuna form: heian committed", Since(mark));
            Assert.Contains("skill Special (SukunaFuga)", s.Status());
        }
    }
}
