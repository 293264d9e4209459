/*
 * Drives Sukuna's Jab, Cleave chant, Water Beam and Step through the host session and checks the
 * exact damage each dummy takes, the log lines and the energy bar. Each test calls Begin first.
 * Begin clears held keys, starts a run, turns Black Flash and crits off and raises dummy health,
 * then records the log length so NewLog shows only what the test itself produced. Hits steps the
 * frame loop and turns per-frame health drops into one list per enemy. Dispose turns Black Flash
 * back on afterwards, because that switch is reached through a static call and outlives the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using SukunaHost;
using UnityEngine;
using Xunit;

namespace Sukuna.Tests
{
    // Issue 7 part 1: Jab, the Cleave chant (Cleave, Grand Dismantle, World Split), Water Beam and Step, run from the host.
    // Sukuna's damage is 11.2 at level 1 (12.88 in the Heian form); the dummies are armourless Lemurians raised to 2000 health.
    public class SkillsOneTests : IDisposable
    {
        /// <summary>
        /// Log length at the end of Begin, where NewLog starts cutting; it stays null until Begin
        /// runs, so NewLog needs Begin first.
        /// </summary>
        private string mark;

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so this restores
        /// the switch Begin turned off before any later test runs.
        /// </summary>
        public void Dispose() => JujutsuCharacters.For("Sukuna").ThrowsBlackFlash = true;

        // A fresh run with no key held; crits and Black Flash are taken out so every blow lands at its listed figure.
        private Session Begin(params string[] lines)
        {
            // Releases every key, so a key left pressed by an earlier test can't feed input into
            // this run.
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) Input.SetKey(key, false);
            Session session = Session.Start();
            // Set after Session.Start but before the setup lines run, so those lines and the whole
            // test see Black Flash off.
            JujutsuCharacters.For("Sukuna").ThrowsBlackFlash = false;
            foreach (string line in lines) session.Execute(line);
            // Done after the setup lines, so a form or loadout they choose still ends with no
            // crit; RecalculateStats applies it before the first frame is stepped.
            session.Player.baseCrit = 0f;
            session.Player.RecalculateStats();
            foreach (CharacterBody enemy in session.Enemies)
            {
                // Raised so a dummy survives the biggest blow checked here, the 798.5 of World
                // Split, and keeps recording hits.
                enemy.baseMaxHealth = 2000f;
                enemy.RecalculateStats();
            }
            mark = Session.Log;
            return session;
        }

        private string NewLog => Session.Log.Substring(mark.Length);

        private static CursedEnergyController Energy(Session session) => session.Player.GetComponent<CursedEnergyController>();

        /// <summary>
        /// Name of the state type the Weapon machine runs, such as Idle or SukunaWaterBeamState.
        /// </summary>
        private static string Weapon(Session session) => EntityStateMachine.FindByCustomName(session.Player.gameObject, "Weapon").state.GetType().Name;

        private static void Near(float[] expected, List<float> actual)
        {
            // The counts must match exactly; each value may sit up to 0.15 either side, which
            // covers figures like 25.76 that Hits records as 25.8.
            Assert.Equal(expected.Length, actual.Count);
            for (int i = 0; i < expected.Length; i++) Assert.InRange(actual[i], expected[i] - 0.15f, expected[i] + 0.15f);
        }

        // Runs the frame loop and returns the damage each enemy took, one entry per struck frame, rounded to 0.1.
        private static List<float>[] Hits(Session session, float seconds)
        {
            // One list per enemy in session order: index 0 is the dummy Session.Start spawns, and
            // later indices follow the enemy lines.
            List<float>[] hits = session.Enemies.Select(_ => new List<float>()).ToArray();
            float[] last = session.Enemies.Select(e => e.healthComponent.health).ToArray();
            // At 60 frames a second, 3.6 s runs 216 frames.
            for (int frame = 0; frame < Mathf.RoundToInt(seconds * 60f); frame++)
            {
                Engine.Frame();
                for (int i = 0; i < last.Length; i++)
                {
                    float now = session.Enemies[i].healthComponent.health;
                    // Drops of 0.5 or less are ignored. Two blows on one frame are recorded as one
                    // sum, as with 51.5 + 6.7 = 58.2 in the Jab test. Math.Round rounds halves to
                    // even by default.
                    if (last[i] - now > 0.5f) hits[i].Add((float)Math.Round(last[i] - now, 1));
                    last[i] = now;
                }
            }
            return hits;
        }

        [Fact]
        public void JabComboRunsFourStepsAndTheFinisherThrowsItsSlash()
        {
            // A second dummy 11 m ahead, beyond the punches but inside the finisher's slash.
            Session session = Begin("enemy 0 0 11");
            session.Execute("press primary");
            // 3.6 s of held primary covers all four steps and the first two of the next round.
            List<float>[] hits = Hits(session, 3.6f);
            session.Execute("release primary");
            // The finisher (51.5) and its slash (6.7) strike the near dummy on one frame; then the chain starts over.
            Assert.Equal(new[] { 22.4f, 24.6f, 29.1f, 58.2f, 22.4f, 24.6f }, hits[0]);
            Assert.Equal(new[] { 6.7f }, hits[1]);
        }

        [Fact]
        public void JabHeianFollowsEachBlowWithTheLowerCutOnlyInThatForm()
        {
            Session session = Begin();
            session.Execute("tap primary");
            // Outside the Heian form a single tap gives a single 22.4 blow.
            Assert.Equal(new[] { 22.4f }, Hits(session, 1.3f)[0]);

            session = Begin("console jjk_heian now");
            session.Execute("tap primary");
            // In Heian, 25.76 is 2 × 12.88 and 9.02 is the lower cut; Near is used because these
            // figures don't sit on the 0.1 grid.
            Near(new[] { 25.76f, 9.02f }, Hits(session, 1.3f)[0]);
        }

        [Fact]
        public void JabStepMemoryLapsesAfterPauseAndEnergyComesOnlyFromAHit()
        {
            Session session = Begin();
            // A fixed start of 50 makes the gain from one hit readable: about 13 after the first
            // step.
            Energy(session).Current = 50f;
            session.Execute("tap primary");
            List<float> hits = Hits(session, 1.5f)[0];
            Assert.InRange(Energy(session).Current, 62.7f, 63.3f);
            session.Execute("tap primary");
            // The 3.5 s gap is the pause that lapses the step memory, so the third tap lands step
            // one's 22.4 again instead of step three.
            hits.AddRange(Hits(session, 3.5f)[0]);
            session.Execute("tap primary");
            hits.AddRange(Hits(session, 1.3f)[0]);
            Assert.Equal(new[] { 22.4f, 24.6f, 22.4f }, hits);

            // Aiming away means the swing strikes nothing, and the bar ends near 53, well short of
            // the 63 a hit gives.
            session = Begin("aim 0 0 -1");
            Energy(session).Current = 50f;
            session.Execute("tap primary");
            Hits(session, 1.3f);
            Assert.InRange(Energy(session).Current, 53.2f, 53.5f);
        }

        [Fact]
        public void CleaveTapThrowsThePlainCleave()
        {
            Session session = Begin();
            session.Execute("tap secondary");
            // 84 is 7.5 × 11.2.
            Assert.Equal(new[] { 84f }, Hits(session, 1f)[0]);
            Assert.Contains("cleave chant: cleave (released)", NewLog);
            // A tap releases before any chant line is reached, so no line is priced.
            Assert.DoesNotContain("chant: line=", NewLog);
            Assert.InRange(Energy(session).Current, 80f, 81f);
        }

        [Fact]
        public void CleaveHeldPastAPaidLineFallsTheGrandDismantle()
        {
            // Second dummy 40 m out, so the world cut is seen striking both.
            Session session = Begin("enemy 0 0 40");
            session.Execute("press secondary");
            Hits(session, 1f);
            session.Execute("release secondary");
            // A 0.1 s step lets the release move the Weapon machine into the world cut state.
            List<float>[] hits = Hits(session, 0.1f);
            Assert.Equal("SukunaWorldCutState", Weapon(session));
            hits = Hits(session, 1.2f);
            // Each dummy takes one 224 blow, which is 20 × 11.2.
            Assert.Equal(new[] { 224f }, hits[0]);
            Assert.Equal(new[] { 224f }, hits[1]);
            Assert.Contains("chant: line=1 price=16.0 listed=16 total=56 result=paid", NewLog);
            Assert.Contains("cleave chant: grand dismantle (released) lines=1/1 linesCost=16 extra=7.1s keyCd=11.1s", NewLog);
            // keyCd was 11.1 s, and 1.3 s of frames have passed since release, leaving about 9.8
            // s.
            Assert.InRange(session.Player.skillLocator.secondary.cooldownRemaining, 9.4f, 9.8f);
        }

        [Fact]
        public void CleaveChantHeldToTheSealInTheHeianFormSplitsTheWorld()
        {
            Session session = Begin("console jjk_heian now", "enemy 0 0 60");
            session.Execute("press secondary");
            // Holding 3.55 s reaches the seal, so the chant ends as chant done rather than on
            // release.
            Hits(session, 3.55f);
            session.Execute("release secondary");
            List<float>[] hits = Hits(session, 1.3f);
            Assert.Equal(new[] { 798.5f }, hits[1]);
            Assert.Contains("cleave chant: world split (chant done) linesCost=34 extra=16.3s", NewLog);
            Assert.Contains("split: landed on host stations=20 width=120m struck=1", NewLog);
            Assert.InRange(Energy(session).Current, 55.5f, 57f);
        }

        [Fact]
        public void CleaveChantPaysOnlyWhatTheBarHolds()
        {
            Session session = Begin();
            // 15 is too little even to begin, so the Weapon machine stays Idle.
            Energy(session).Current = 15f;
            session.Execute("tap secondary");
            Assert.Equal("Idle", Weapon(session));

            session = Begin();
            // With 30 the cleave starts, but the first line, priced 16, is refused, so the release
            // throws a silent plain Cleave.
            Energy(session).Current = 30f;
            session.Execute("press secondary");
            Hits(session, 1f);
            Assert.Contains("reason=cannotAfford line=16", NewLog);
            Assert.Contains("cleave chant: cleave (silent)", NewLog);
            session.Execute("release secondary");

            session = Begin("console jjk_heian now");
            Energy(session).Current = 40f;
            session.Execute("press secondary");
            Hits(session, 1.7f);
            Assert.Contains("chant: line=2 price=9.0 listed=9 total=56 result=refused", NewLog);
            Assert.Contains("cleave chant: grand dismantle (bar empty) lines=1/3", NewLog);
            session.Execute("release secondary");
        }

        [Fact]
        public void CleaveRungDebtIsRepricedWhenTheCooldownScaleChanges()
        {
            Session session = Begin();
            session.Execute("press secondary");
            Hits(session, 1f);
            session.Execute("release secondary");
            GenericSkill slot = session.Player.skillLocator.secondary;
            // Just after release the slot shows about 11 s, of which 7.1 s is the extra owed for
            // the paid line.
            Assert.InRange(slot.cooldownRemaining, 11f, 11.1f);
            // Halving the scale must reprice that extra within one frame, dropping it to 4.1 s and
            // the remaining cooldown to about 6 s.
            slot.cooldownScale = 0.5f;
            Hits(session, 0.1f);
            Assert.Contains("cleave chant: rung debt repriced was=7.1s now=4.1s", NewLog);
            Assert.InRange(slot.cooldownRemaining, 5.8f, 6f);
        }

        [Fact]
        public void WaterBeamPoursUntilTheReservoirIsDryThenRecoversAndRefills()
        {
            // loadout 1 1 puts Water Beam in the secondary slot in place of Cleave.
            Session session = Begin("loadout 1 1");
            SukunaTorrentReservoir reservoir = session.Player.GetComponent<SukunaTorrentReservoir>();
            session.Execute("press secondary");
            List<float> hits = Hits(session, 3.3f)[0];
            Assert.Equal("SukunaWaterBeamState", Weapon(session));
            Assert.Equal(17.9f, hits[0]);
            // By 3.45 s the reservoir has run dry and the beam has moved to recovery, though the
            // key is still held.
            Hits(session, 0.15f);
            Assert.Equal("SukunaWaterBeamRecoveryState", Weapon(session));
            Assert.Equal(0f, reservoir.Fraction);
            session.Execute("release secondary");
            // Seven seconds after release take the reservoir from empty to full.
            Hits(session, 7f);
            Assert.Equal(1f, reservoir.Fraction);
        }

        [Fact]
        public void WaterBeamTappedOrDryFiresOneTickThenRecovers()
        {
            Session session = Begin("loadout 1 1");
            session.Execute("tap secondary");
            Assert.Equal(new[] { 17.9f }, Hits(session, 1f)[0]);
            Assert.Equal("Idle", Weapon(session));

            session = Begin("loadout 1 1");
            // Drained before the press, so the held beam behaves as a tap and fires one tick.
            session.Player.GetComponent<SukunaTorrentReservoir>().Drain(10f);
            session.Execute("press secondary");
            Assert.Equal(new[] { 17.9f }, Hits(session, 1f)[0]);
            Assert.Equal("Idle", Weapon(session));
            session.Execute("release secondary");
        }

        [Fact]
        public void StepClosesBehindTheAimedEnemyAndTheExitCleaveLands()
        {
            // A dummy 10 m straight ahead, with the aim on it.
            Session session = Begin("enemy 0 0 -10", "aim 0 0 -1");
            session.Execute("tap utility");
            List<float>[] hits = Hits(session, 0.1f);
            Assert.Contains("result=behind target=LemurianBody", NewLog);
            // The player ends 4 to 5.5 m past the dummy at z = -10, that is, behind it.
            Assert.InRange(session.Player.footPosition.z, -15.5f, -14f);
            List<float>[] later = Hits(session, 0.4f);
            // The exit cleave may land in the first 0.1 s or in the next 0.4 s, so both windows
            // are joined; the start dummy at index 0 must take nothing.
            Assert.Equal(new[] { 91.8f }, hits[1].Concat(later[1]));
            Assert.Empty(hits[0].Concat(later[0]));
            Assert.InRange(Energy(session).Current, 84f, 86f);
        }

        [Fact]
        public void StepWithNoEnemyInTheConeDashesAndCleavesNothing()
        {
            // Aiming along +x points away from every dummy, so no target is in the cone.
            Session session = Begin("aim 1 0 0");
            session.Execute("tap utility");
            Assert.Empty(Hits(session, 0.6f)[0]);
            Assert.Contains("cleave=False", NewLog);
            // The dash alone carries the player 26 to 32 m along x.
            Assert.InRange(session.Player.footPosition.x, 26f, 32f);

            session = Begin();
            Energy(session).Current = 10f;
            session.Execute("tap utility");
            // With only 10 energy, Step doesn't start: the Body machine stays in its main state
            // and the utility charge is kept.
            Assert.Equal("GenericCharacterMain", EntityStateMachine.FindByCustomName(session.Player.gameObject, "Body").state.GetType().Name);
            Assert.Equal(1, session.Player.skillLocator.utility.stock);
        }
    }
}
