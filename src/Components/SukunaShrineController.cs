/*
 * Runs a timed damage field centred on a point, plus its visuals, music and upkeep phase. Raise
 * can rank the field and build its visual ahead of time; Activate seals it, starts the paid
 * seconds, arms the sustain and opens a registry room that reads the centre and radius live.
 * FixedUpdate pins the domain skill's cooldown and counts down paid time. On frame counters it
 * emits ambient strokes and cleaves, and when paid time runs out it hands over to the sustain or
 * closes. Scan fills the shared caught list, which Cleave, DrawCut and ShowAmbientSlashes all
 * read; ResolveCadence sets every per-rank value from one clamped rank.
 */
using System.Collections.Generic;
using System.Globalization;
using EntityStates;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// The shrine domain: stands a field for a paid duration, cleaves every enemy
    /// inside at the rank's cadence and draws the cuts, then may be held on upkeep.
    /// </summary>
    internal sealed class SukunaShrineController : MonoBehaviour, IDomainClosable, IDomainGrowable
    {
        /// <summary>
        /// Field radius in world units; StillInside compares squared distance against 35 × 35 =
        /// 1225 until the domain grows (CurrentRadius = Radius × scale).
        /// </summary>
        internal const float Radius = 35f;
        /// <summary>
        /// Paid seconds per cast. Activate sets remaining to this, and refunds and the sustain are
        /// reckoned against it; at rank 0, CutsPerDomainAt gives 12 × 5 = 60 cuts.
        /// </summary>
        internal const float Duration = 12f;

        /// <summary>
        /// Contact weight passed to ApplyDamage on every contactEvery-th cleave and zero on the
        /// rest.
        /// </summary>
        internal const float ShrineContactWeight = 0.11f;

        // <summary>
        // The rate is stated per second and paid per cut.
        // </summary>
        private const float NominalHz = 60f;
        /// <summary>
        /// Multiple of the owner's damage dealt per second before parity; one rank 0 cleave of 12
        /// frames at a 1/60 s step covers 0.2 s, paying 0.75 × damage × parity.
        /// </summary>
        internal const float DamageRatePerSecond = 3.75f;
        /// <summary>
        /// Proc coefficient per second, so a 0.2 s cleave gets 0.3; ResolveCadence also derives
        /// cutLifetime from it.
        /// </summary>
        private const float ProcRatePerSecond = 1.5f;

        /// <summary>
        /// Floor on the rescan interval; ranks cleaving every 4 or 5 frames still rescan no more
        /// often than every 6.
        /// </summary>
        private const int MinimumScanFrames = 6;

        /// <summary>
        /// Frames between cleaves for ranks 0 to 5: 60 / 12 = 5 cleaves per second at rank 0, 60 /
        /// 4 = 15 at rank 5.
        /// </summary>
        private static readonly int[] CleaveFrames = { 12, 10, 8, 5, 4, 4 };
        /// <summary>
        /// This and the following tables are indexed by cadenceRank and read only in
        /// ResolveCadence; drawn and ambient counts are further scaled by the cut-density setting.
        /// </summary>
        private static readonly int[] DrawnCutsAt = { 6, 5, 5, 3, 3, 3 };
        private static readonly float[] CutWidthAt = { 0.15f, 0.13f, 0.088f, 0.08f, 0.072f, 0.064f };
        private static readonly float[] AngleStepAt = { 47f, 43f, 37f, 31f, 29f, 23f };
        private static readonly int[] AmbientFramesAt = { 9, 8, 7, 6, 5, 5 };
        private static readonly int[] AmbientCountAt = { 4, 4, 4, 3, 3, 3 };
        /// <summary>
        /// How many strokes of each ambient burst are placed near a caught enemy; ResolveCadence
        /// caps it at ambientCount.
        /// </summary>
        private static readonly int[] AmbientNearAt = { 0, 1, 1, 2, 2, 3 };
        /// <summary>
        /// Contact weight lands on one cleave in this many.
        /// </summary>
        private static readonly int[] ContactEveryAt = { 2, 2, 3, 5, 6, 6 };

        private CharacterBody body;
        private GenericSkill domainSkill;
        private RuntimeMalevolentShrineVisual visual;
        /// <summary>
        /// Growth factor of the radius; only DomainGrow raises it, and Activate resets it to 1.
        /// </summary>
        float scale = 1f;

        // <summary>Room address, settled on the first frame the field stands.</summary>
        private DomainRegistry.Room registryRoom;

        /// <summary>
        /// Fixed at Activate; the registry room reads it through a lambda.
        /// </summary>
        private Vector3 center;

        /// <summary>
        /// Damage stat captured at Activate, used only when the body's damage is unreadable.
        /// </summary>
        private float damageStat;
        /// <summary>
        /// Paid seconds left; above zero means paid time, and once it reaches zero the sustain may
        /// take over.
        /// </summary>
        private float remaining;
        private float themeDelay;
        private bool themePending;

        /// <summary>
        /// Cleaves since Activate; drives the contact cadence and the cut angles.
        /// </summary>
        private int slashSequence;
        /// <summary>
        /// Whether this cast obtained the music, so the sustain phase keeps the theme alive.
        /// </summary>
        private bool themeTaken;
        /// <summary>
        /// Total lifetime cap from DomainSustain; the sustain is armed with this minus Duration.
        /// </summary>
        private float ceilingLifetime;
        /// <summary>
        /// Computed only on the authoritative peer and zero elsewhere; the basis of the
        /// early-disengage refund.
        /// </summary>
        private float entryCost;
        private float stoodSeconds;
        /// <summary>
        /// shrineRank clamped to the configured cadence ceiling; indexes all the per-rank tables.
        /// </summary>
        private int cadenceRank;
        private int ambientNear;
        private int cleaveFrames;
        private int ambientFrames;
        private int framesSinceScan;
        private int drawCursor;
        private int shrineRank;

        /// <summary>
        /// These defaults match rank 0 until ResolveCadence runs.
        /// </summary>
        private int framesPerCleave = 12;
        private int drawnCuts = 6;
        private int ambientEvery = 9;
        private int ambientCount = 4;
        private int contactEvery = 2;
        private float cutWidth = 0.15f;
        private float cutLifetime = 0.3f;
        private float angleStep = 47f;
        private int scanEvery = 12;
        /// <summary>
        /// Multiplier from DomainDepth applied to every damage payment.
        /// </summary>
        private float parity = 1f;

        /// <summary>
        /// Handed to FindEnemyHealth during each scan; cleared with caught before every scan and on
        /// cadence change.
        /// </summary>
        private readonly HashSet<HealthComponent> scanned = new HashSet<HealthComponent>();
        /// <summary>
        /// Enemies found by the last scan; kept between scans, so cleaves in between reuse it.
        /// </summary>
        private readonly List<HealthComponent> caught = new List<HealthComponent>();
        private readonly DomainSustain sustain = new DomainSustain();

        internal static float CleavesPerSecondAt(int rank)
        {
            // Rank is clamped to 0..5; rank 3 gives 60 / 5 = 12 cleaves per second.
            return NominalHz / CleaveFrames[Mathf.Clamp(rank, 0, 5)];
        }

        internal static int CutsPerDomainAt(int rank)
        {
            // Rank 2: 12 × (60 / 8 = 7.5) = 90 cuts.
            return Mathf.RoundToInt(Duration * CleavesPerSecondAt(rank));
        }

        internal static int DeepestCadenceRank()
        {
            return Mathf.Clamp(JujutsuConfig.ShrineCadenceCeiling.Value, 0, 5);
        }

        internal bool IsActive => DomainStanding;
        internal float CurrentRadius => Radius * scale;
        /// <summary>
        /// True in paid time or sustain; almost every method checks it first.
        /// </summary>
        public bool DomainStanding => remaining > 0f || sustain.Active;
        public float DomainStoodSeconds => stoodSeconds;
        public bool DomainOnPaidTime => remaining > 0f;
        public bool DomainExtended => sustain.Wanted;

        /// <summary>
        /// Secondary presses and presses while nothing stands are ignored. The sustain gets the
        /// first chance to consume a press; any press it leaves closes the field, paying a refund
        /// first only for a primary press on the authoritative peer while paid time remains.
        /// </summary>
        public void AcceptDomainPress(DomainPress reason)
        {
            if (reason == DomainPress.Secondary || !DomainStanding)
            {
                return;
            }
            if (sustain.AcceptPress(reason))
            {
                return;
            }
            // Early disengage from the still-running field refunds.
            if (reason == DomainPress.Primary && remaining > 0f && Util.HasEffectiveAuthority(gameObject))
            {
                DomainDisengage.PayRefund(body, entryCost, remaining, Duration);
            }
            Close();
        }

        internal Vector3 Center => center;
        /// <summary>
        /// During sustain reports the sustain's time, otherwise paid time floored at zero.
        /// </summary>
        internal float RemainingSeconds => sustain.Active ? sustain.Remaining : Mathf.Max(0f, remaining);

        // <summary>The rent the sustain draws per second right now.</summary>
        internal float RentPerSecond => sustain.LiveRent;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        // <summary>
        // The domain skill shows its full cooldown while the shrine stands.
        // Re-pinned on every fixed update.
        // </summary>
        private void HoldCooldown()
        {
            // Zeroing the stopwatch each fixed step stops the recharge from advancing while the
            // field stands.
            GenericSkill slot = Slot();
            if (slot)
            {
                slot.rechargeStopwatch = 0f;
            }
        }

        /// <summary>
        /// Looks the skill up from the side-skill controller and caches it; retried on each call
        /// while still null.
        /// </summary>
        private GenericSkill Slot()
        {
            if (!domainSkill)
            {
                domainSkill = GetComponent<SukunaSideSkillController>()?.DomainSkill;
            }
            return domainSkill;
        }

        /// <summary>
        /// Standing footprint: ranks the shrine and raises its visual before
        /// <see cref="Activate(Vector3,Vector3,float)" /> seals it.
        /// </summary>
        internal void Raise(Vector3 worldCenter, Vector3 facing)
        {
            // Any earlier footprint is destroyed so raising twice leaves one visual.
            if (visual)
            {
                Destroy(visual.gameObject);
            }
            shrineRank = DomainDepth.ShrineRankOf(DomainDepth.Parity(body));
            ResolveCadence();
            // The lifetime cap depends on whether this peer has authority, so peers may size it
            // differently.
            ceilingLifetime = DomainSustain.CeilingLifetime(Duration, Util.HasEffectiveAuthority(gameObject));
            visual = SukunaShrineVisuals.CreateShrine(worldCenter, facing, Radius, ceilingLifetime, shrineRank);
            JujutsuFxShake.Domain(worldCenter, Radius);
        }

        /// <summary>
        /// Resets every counter and recomputes per-rank values. For example, rank 5 at density 0.25
        /// gives drawnCuts = max(1, round(0.75)) = 1, ambientCount = 1 and ambientNear = min(3, 1)
        /// = 1.
        /// </summary>
        private void ResolveCadence()
        {
            cadenceRank = Mathf.Clamp(shrineRank, 0, DeepestCadenceRank());
            framesPerCleave = CleaveFrames[cadenceRank];
            cleaveFrames = 0;
            ambientFrames = 0;
            drawCursor = 0;
            scanEvery = Mathf.Max(framesPerCleave, MinimumScanFrames);
            // Starting at the interval forces a scan on the first cleave.
            framesSinceScan = scanEvery;
            scanned.Clear();
            caught.Clear();
            float density = Mathf.Clamp(JujutsuConfig.ShrineCutDensity.Value, 0.25f, 1f);
            drawnCuts = Mathf.Max(1, Mathf.RoundToInt(DrawnCutsAt[cadenceRank] * density));
            ambientCount = Mathf.Max(1, Mathf.RoundToInt(AmbientCountAt[cadenceRank] * density));
            ambientNear = Mathf.Min(AmbientNearAt[cadenceRank], ambientCount);
            ambientEvery = AmbientFramesAt[cadenceRank];
            contactEvery = ContactEveryAt[cadenceRank];
            cutWidth = CutWidthAt[cadenceRank];
            angleStep = AngleStepAt[cadenceRank];
            // Rank 0: 12 / 60 × 1.5 = 0.3; rank 5: 4 / 60 × 1.5 = 0.1, clamped up to 0.12.
            cutLifetime = Mathf.Clamp(framesPerCleave / NominalHz * ProcRatePerSecond, 0.12f, 0.3f);
        }

        /// <summary>Aborted standing: the raised footprint goes.</summary>
        internal void CancelRaise()
        {
            // Only a footprint that never became a standing field is removed.
            if (DomainStanding || !visual)
            {
                return;
            }
            Destroy(visual.gameObject);
            visual = null;
        }

        /// <summary>
        /// Starts a cast. The sustain is stopped first to clear any leftover upkeep. The visual is
        /// built here only when Raise did not run, and the registry room is opened last, after
        /// scale is reset.
        /// </summary>
        internal void Activate(Vector3 worldCenter, Vector3 facing, float ownerDamageStat)
        {
            center = worldCenter;
            damageStat = ownerDamageStat;
            remaining = Duration;
            slashSequence = 0;
            stoodSeconds = 0f;
            sustain.Stop();

            bool authoritative = Util.HasEffectiveAuthority(gameObject);
            entryCost = authoritative ? DomainDisengage.EntryCost(GetComponent<CursedEnergyController>(), Slot()) : 0f;
            parity = DomainDepth.Parity(body);
            DomainDepth.ReportOnce(body);

            themeDelay = 0f;
            // themePending is true only when Open accepts; with a zero delay the theme starts on
            // the next standing fixed update.
            themePending = DomainMusic.Open(this, center, Radius);
            themeTaken = themePending;
            if (!visual)
            {
                shrineRank = DomainDepth.ShrineRankOf(DomainDepth.Parity(body));
                ResolveCadence();
                ceilingLifetime = DomainSustain.CeilingLifetime(Duration, authoritative);
                visual = SukunaShrineVisuals.CreateShrine(center, facing, Radius, ceilingLifetime, shrineRank);
            }
            // The sustain may run for the lifetime cap minus the paid 12 seconds.
            sustain.Arm(ceilingLifetime - Duration);
            visual.Seal();
            JujutsuFxShake.Domain(center, Radius);
            ReportLedger();

            scale = 1f;
            grewReported = false;
            registryRoom = DomainRegistry.Open(this, body, () => center, () => CurrentRadius, mineOnly: true,
                wallEnabled: false, tether: GojoSatoruMod.Content.SukunaAssets.Crimson);
        }

        bool grewReported;
        /// <summary>
        /// Only growth is accepted, and only while standing. Resetting framesSinceScan makes the
        /// next cleave rescan at the new radius, and the log line is written once per cast.
        /// </summary>
        public void DomainGrow(float newScale) {
            if (newScale <= scale || !DomainStanding) return;
            scale = newScale;
            if (visual) visual.Grow(CurrentRadius);
            framesSinceScan = scanEvery;
            if (!grewReported) {
                grewReported = true;
                Plugin.Log?.LogInfo("domain pooling: Malevolent Shrine grew scale=" + scale.ToString("0.00", CultureInfo.InvariantCulture)
                    + " radius=" + CurrentRadius.ToString("0.0", CultureInfo.InvariantCulture)
                    + " stood=" + stoodSeconds.ToString("0.00", CultureInfo.InvariantCulture) + "s walls=false");
            }
        }

        /// <summary>
        /// Logs the cast's figures; total is damage × 3.75 × parity × 12, or 45 × damage at parity
        /// 1.
        /// </summary>
        private void ReportLedger()
        {
            float damage = LiveDamage();
            GojoSatoruMod.Plugin.Log.LogInfo($"shrine: sealed stage={(Run.instance ? Run.instance.stageClearCount : 0)}"
                + $" ambientLevel={(Run.instance ? Run.instance.ambientLevel : 1f):0.0}"
                + $" casterLevel={(body ? body.level : 1f):0.0}"
                + $" parity={parity:0.00} rank={shrineRank}"
                + $" cadence={CleavesPerSecondAt(cadenceRank):0.##}/s"
                + $" cuts={CutsPerDomainAt(cadenceRank)}"
                + $" framesApart={framesPerCleave}"
                + $" damagePerCut={DamageRatePerSecond * parity * framesPerCleave / NominalHz:0.00}"
                + $" procPerCut={ProcRatePerSecond * framesPerCleave / NominalHz:0.00}"
                + $" damageStat={damage:0.0}"
                + $" perSecond={DamageRatePerSecond * parity:0.00}"
                + $" total={damage * DamageRatePerSecond * parity * Duration:0}"
                + $" duration={Duration:0}s");
        }

        /// <summary>
        /// Order each step: cooldown pin, clocks, theme, ambient strokes, cleave, then phase
        /// handling. Each cleave is paid for framesPerCleave × fixedDeltaTime seconds.
        /// </summary>
        private void FixedUpdate()
        {
            if (!DomainStanding)
            {
                return;
            }
            HoldCooldown();
            stoodSeconds += Time.fixedDeltaTime;
            if (remaining > 0f)
            {
                remaining -= Time.fixedDeltaTime;
            }

            if (themePending)
            {
                themeDelay -= Time.fixedDeltaTime;
                if (themeDelay <= 0f)
                {
                    themePending = false;
                    DomainMusic.PlayTheme(SukunaAssets.DomainTheme, DomainMusic.ThemeVolume);
                }
            }

            framesSinceScan++;
            if (++ambientFrames >= ambientEvery)
            {
                ambientFrames = 0;
                ShowAmbientSlashes();
            }
            if (++cleaveFrames >= framesPerCleave)
            {
                cleaveFrames = 0;
                slashSequence++;
                Cleave(framesPerCleave * Time.fixedDeltaTime);
            }

            // The theme keeps as long as the cast stands, paid or held.
            if (sustain.Active)
            {
                if (themeTaken)
                {
                    DomainMusic.KeepTheme(SukunaAssets.DomainTheme, DomainMusic.ThemeVolume);
                }

                // The return below keeps the paid-time expiry check from running during sustain.
                // Running dry announces on every peer, while expiry announces only on the
                // authoritative one; both close.
                switch (sustain.Tick(Time.fixedDeltaTime, GetComponent<CursedEnergyController>(), Util.HasEffectiveAuthority(gameObject)))
                {
                    case DomainSustainStep.StoodDry:
                        GojoSatoruMod.Plugin.Log.LogInfo($"shrine: ran dry sustained={sustain.Sustained:0.00}s");
                        DomainDisengage.Announce(gameObject, DomainPress.Stop);
                        Close();
                        break;
                    case DomainSustainStep.Expired:
                        if (Util.HasEffectiveAuthority(gameObject))
                        {
                            GojoSatoruMod.Plugin.Log.LogInfo($"shrine: wall lifetime reached sustained={sustain.Sustained:0.00}s");
                            DomainDisengage.Announce(gameObject, DomainPress.Stop);
                        }
                        Close();
                        break;
                }
                return;
            }
            // Paid time is over: try the sustain, and close if it is refused.
            if (remaining <= 0f && !BeginSustain())
            {
                if (Util.HasEffectiveAuthority(gameObject))
                {
                    DomainDisengage.Announce(gameObject, DomainPress.Stop);
                }
                Close();
            }
        }

        private bool BeginSustain()
        {
            // A missing or dead owner cannot hold the field on upkeep.
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                return false;
            }
            return sustain.Begin(Duration, DomainSustain.UpkeepFor(Duration), Util.HasEffectiveAuthority(gameObject));
        }

        internal void Close()
        {
            Close(dissolve: true);
        }

        /// <summary>
        /// Clearing remaining and stopping the sustain makes DomainStanding false, so FixedUpdate
        /// no-ops afterwards. Dissolve lets the visual play its dismissal; otherwise it is
        /// destroyed at once.
        /// </summary>
        private void Close(bool dissolve)
        {
            DomainRegistry.Close(this);
            registryRoom = null;
            themePending = false;
            themeTaken = false;
            remaining = 0f;
            sustain.Stop();
            DomainMusic.Stop(this);
            if (visual)
            {
                if (dissolve)
                {
                    visual.Dismiss();
                }
                else
                {
                    Destroy(visual.gameObject);
                }
                visual = null;
            }
        }

        /// <summary>
        /// Logs when the field is cut short, then closes without the dissolve.
        /// </summary>
        private void OnDisable()
        {
            if (DomainStanding)
            {
                GojoSatoruMod.Plugin.Log.LogInfo($"shrine: ended early left={RemainingSeconds:0.00}s{(sustain.Active ? " phase=sustain" : string.Empty)} cause=component_disabled");
            }
            Close(dissolve: false);
        }

        /// <summary>
        /// One cleave: draws the cuts on the enemies caught, then on the server
        /// pays the damage for the seconds that passed.
        /// </summary>
        private void Cleave(float seconds)
        {
            // Rescans only once the interval has passed; at fast ranks some cleaves reuse the
            // previous list.
            if (framesSinceScan >= scanEvery)
            {
                Scan();

                // Whether anyone stands in the field is reported to the room.
                if (registryRoom != null && NetworkServer.active)
                {
                    // Set only on the server.
                    registryRoom.EnemyInside = caught.Count > 0;
                }
            }

            // Cuts rotate through the caught list: with 8 caught and 6 drawn, one cleave draws 0–5
            // and moves the cursor to 6, and the next draws 6, 7, 0–3.
            int drawn = Mathf.Min(caught.Count, drawnCuts);
            for (int i = 0; i < drawn; i++)
            {
                DrawCut(caught[(drawCursor + i) % caught.Count], i + 1);
            }
            if (caught.Count > 0)
            {
                drawCursor = (drawCursor + drawn) % caught.Count;
            }

            // Cuts are drawn on every peer; damage is paid only on the server.
            if (!NetworkServer.active)
            {
                return;
            }
            float damage = LiveDamage() * parity * DamageRatePerSecond * seconds;
            float procCoefficient = ProcRatePerSecond * seconds;
            // One crit roll per cleave, shared by every victim.
            bool crit = body && Util.CheckRoll(body.crit, body.master);
            // slashSequence is 1 on the first cleave, so with contactEvery 2 the even-numbered
            // cleaves carry contact.
            float contact = slashSequence % contactEvery == 0 ? ShrineContactWeight : 0f;
            for (int i = 0; i < caught.Count; i++)
            {
                HealthComponent health = caught[i];
                // Skips entries destroyed, killed or stepped out since the last scan.
                if (health && health.alive && StillInside(health))
                {
                    GojoDamageUtility.ApplyDamage(gameObject, health, damage, Vector3.zero, crit, procCoefficient, CutFor(health), DamageColorIndex.Default, null, contact, null, true);
                }
            }
        }

        private void Scan()
        {
            framesSinceScan = 0;
            scanned.Clear();
            caught.Clear();
            // Colliders inside the current radius are resolved to enemy health components against
            // the caster's team.
            int scannedCount = GojoDamageUtility.OverlapEnemiesNonAlloc(center, CurrentRadius, out Collider[] scanHits);
            TeamIndex scanTeam = GetTeam();
            for (int i = 0; i < scannedCount; i++)
            {
                HealthComponent health = GojoDamageUtility.FindEnemyHealth(scanHits[i], scanTeam, scanned);
                if (health)
                {
                    caught.Add(health);
                }
            }
        }

        /// <summary>False once a cut body steps out, so a stroke spends nothing on it.</summary>
        private bool StillInside(HealthComponent health)
        {
            CharacterBody victimBody = health.body;
            // Measured from the body's core position using squared distances; a missing body
            // counts as outside.
            return victimBody && (victimBody.corePosition - center).sqrMagnitude <= CurrentRadius * CurrentRadius;
        }

        /// <summary>
        /// The owner's hit power, fresh rather than the stat taken at activation,
        /// which is the fallback when the body's damage is not readable.
        /// </summary>
        private float LiveDamage()
        {
            float bodyHit = body ? body.damage : 0f;
            // Any body damage at or below 0.01 falls back to the stat captured at Activate.
            return bodyHit > 0.01f ? bodyHit : damageStat;
        }

        private static DamageTypeCombo CutFor(HealthComponent victim)
        {
            DamageTypeCombo cut = DamageTypeCombo.GenericSpecial;
            CharacterBody victimBody = victim.body;
            // BypassArmor is added only when armor plus adaptive armor is positive; zero or
            // negative armor leaves the plain special type.
            if ((victimBody ? victimBody.armor : 0f) + victim.adaptiveArmorValue > 0f)
            {
                cut |= DamageType.BypassArmor;
            }
            return cut;
        }

        private void DrawCut(HealthComponent health, int ordinal)
        {
            CharacterBody victimBody = health ? health.body : null;
            if (!victimBody)
            {
                return;
            }
            // Aimed, not seeded: each stroke steps its angle on from the one before it.
            float orbit = (slashSequence * angleStep + ordinal * 83f) * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(orbit), Mathf.Sin(orbit * 1.73f) * 0.65f, Mathf.Sin(orbit)).normalized;
            if (dir.sqrMagnitude < 0.01f) { dir = Vector3.right; }
            // Length scales with body size, clamped to 6–15 units. The midpoint shifts by −0.12, 0
            // or +0.12 along the stroke as ordinal mod 3 cycles; odd ordinals are 12% wider and
            // grey, even ones dark.
            float length = Mathf.Clamp(victimBody.radius * 7f, 6f, 15f);
            Vector3 mid = victimBody.corePosition + dir * (ordinal % 3 - 1) * 0.12f;
            SukunaVisuals.CreateSlash(mid - dir * length * 0.5f, mid + dir * length * 0.5f, cutWidth * (1f + ordinal % 2 * 0.12f), cutLifetime, ordinal % 2 == 0 ? SukunaVisuals.DarkSlash : SukunaVisuals.GreySlash, false);
        }

        /// <summary>Loose strokes across the field; the first few land near a caught enemy.</summary>
        private void ShowAmbientSlashes()
        {
            for (int i = 0; i < ambientCount; i++)
            {
                // Centres fall within 96% of the current radius (33.6 of the unscaled 35).
                Vector3 mid = center + UnityEngine.Random.insideUnitSphere * (CurrentRadius * 0.96f);
                // Only the first ambientNear strokes, and only when something is caught, move to
                // within 3.5 units of a random caught enemy.
                if (i < ambientNear && caught.Count > 0)
                {
                    HealthComponent near = caught[UnityEngine.Random.Range(0, caught.Count)];
                    if (near && near.alive && near.body)
                    {
                        mid = near.body.corePosition + UnityEngine.Random.insideUnitSphere * 3.5f;
                    }
                }
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                float length = UnityEngine.Random.Range(5.5f, 13.5f);
                // Lifetime is 0.7–1.4 × cutLifetime with a 0.12 floor; about 30% of the strokes
                // are grey.
                SukunaVisuals.CreateSlash(mid - dir * length * 0.5f, mid + dir * length * 0.5f, UnityEngine.Random.Range(0.035f, 0.075f), UnityEngine.Random.Range(0.7f, 1.4f) * Mathf.Max(0.12f, cutLifetime), UnityEngine.Random.value > 0.7f ? SukunaVisuals.GreySlash : SukunaVisuals.DarkSlash, false);
            }
        }

        private TeamIndex GetTeam()
        {
            // Falls back to TeamIndex.None when the body or its team component is missing.
            return body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
        }

        private void OnDestroy()
        {
            // Close nulls visual, so this only catches a visual still held at destruction.
            if (visual)
            {
                Destroy(visual.gameObject);
            }
        }
    }
}
