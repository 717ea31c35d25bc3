/*
 * Runs a spherical damage field anchored on the caster's body. Activate fixes the centre and
 * caster damage, picks a cadence rank from DomainDepth parity (capped by config), and opens the
 * music, walls visual and registry room. FixedUpdate counts fixed frames: ambient snips fire on
 * one counter, and every framesPerCleave frames Cleave rescans enemies (no more often than every
 * scanEvery frames), draws snips and, on the server, damages each caught enemy still inside. When
 * the paid Duration runs out, BeginSustain may hand timing to DomainSustain, which charges energy
 * until it runs dry or reaches the walls' lifetime. Presses, expiry, disable and destroy all end
 * in Close or its teardown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// The field stands while paid time remains or sustain is active. Once both end, DomainStanding
    /// is false and FixedUpdate does nothing until Activate runs again.
    /// </summary>
    internal sealed class YujiLegacyDomainField : MonoBehaviour, IDomainClock, IDomainClosable, IDomainGrowable
    {
        /// <summary>
        /// Per-rank tables are indexed by cadenceRank, 0 to 5, and must all keep six entries
        /// because ranks are clamped against CleaveFrames.Length. CleaveFrames is the number of
        /// fixed frames between cleaves: rank 0 waits 12 frames and rank 5 waits 4.
        /// </summary>
        private static readonly int[] CleaveFrames = { 12, 10, 8, 5, 4, 4 };
        private static readonly int[] DrawnCutsAt = { 3, 3, 2, 2, 2, 1 };
        private static readonly float[] AngleStepAt = { 47f, 43f, 37f, 31f, 29f, 23f };
        private static readonly int[] AmbientFramesAt = { 9, 8, 7, 6, 5, 5 };
        private static readonly int[] AmbientCountAt = { 2, 2, 2, 1, 1, 1 };
        private static readonly int[] AmbientNearAt = { 0, 1, 1, 1, 2, 2 };
        private static readonly int[] ContactEveryAt = { 2, 2, 3, 5, 6, 6 };
        internal const float Radius = 26f;
        internal const float Duration = 8f;
        /// <summary>
        /// This is a multiple of caster damage per second, scaled by parity. Each cleave pays for
        /// the seconds it covers, so the total is the same at every cadence: stat 12 at parity 1
        /// gives 12 × 3.75 × 8 = 360 over the paid time.
        /// </summary>
        internal const float DamageRatePerSecond = 3.75f;
        internal const float ProcRatePerSecond = 1.5f;
        private const float CutContactWeight = 0.11f;
        /// <summary>
        /// Frame counts are turned into rates at this nominal step rate for reporting. Cleave
        /// itself uses the real Time.fixedDeltaTime.
        /// </summary>
        private const float NominalHz = 60f;
        internal float CurrentRadius => Radius * scale;
        internal bool IsActive => DomainStanding;
        public bool DomainStanding => remaining > 0f || sustain.Active;
        public float DomainStoodSeconds => stoodSeconds;
        public bool DomainOnPaidTime => remaining > 0f;
        public bool DomainExtended => sustain.Wanted;
        /// <summary>
        /// Presses from inside the domain, or made after it has fallen, are ignored. The sustain
        /// may consume the press first. Otherwise, a control toggle during paid time refunds the
        /// unspent share of entryCost, on the authority only, before closing. A press during
        /// sustain closes with no refund.
        /// </summary>
        public void AcceptDomainPress(DomainPress reason)
        {
            if (reason == DomainPress.InsideDomain || !DomainStanding)
                return;
            if (sustain.AcceptPress(reason))
                return;
            if (reason == DomainPress.ControlToggle && remaining > 0f
                && Util.HasEffectiveAuthority(gameObject))
                DomainDisengage.PayRefund(body, entryCost, remaining, Duration);
            Close();
        }
        internal Vector3 Centre => centre;
        /// <summary>
        /// After sustain takes over, this reports the sustain's clock. Before that, it reports the
        /// paid timer, floored at zero.
        /// </summary>
        public float RemainingSeconds => sustain.Active ? sustain.Remaining : Mathf.Max(0f, remaining);
        public float FullDuration => Duration;
        public bool Sustains => sustain.Wanted;
        public float RentPerSecond => sustain.LiveRent;
        public GenericSkill DomainSlot => Slot();
        internal static readonly Color Colour = new Color(0.86f, 0.30f, 0.36f, 1f);
        internal static readonly Color ShellColour = new Color(0.40f, 0.05f, 0.12f, 1f);

        private CharacterBody body;
        private GenericSkill domainSkill;
        private RuntimeDomainVisual visual;
        private Vector3 centre;
        private DomainRegistry.Room registryRoom;
        private float damageStat;
        private float remaining;
        private float themeDelay;
        private bool themePending;
        private float scale = 1f;
        private readonly HashSet<HealthComponent> scanned = new HashSet<HealthComponent>();
        private readonly List<HealthComponent> caught = new List<HealthComponent>();
        private int framesPerCleave = 12;
        private int drawnCuts = 3;
        private int ambientEvery = 9;
        private int ambientCount = 2;
        private int contactEvery = 2;
        private float angleStep = 47f;
        private float cutLifetime = 0.3f;
        private float snipLife = 0.5f;
        private float parity = 1f;

        /// <summary>
        /// The config ceiling is clamped to 0 through 5, so any configured value indexes the tables
        /// safely.
        /// </summary>
        internal static int DeepestCadenceRank() =>
            Mathf.Clamp(JujutsuConfig.ShrineCadenceCeiling.Value, 0,
                CleaveFrames.Length - 1);

        internal static float CleavesPerSecondAt(int rank)
        {
            // Rank 0 gives 60 / 12 = 5 cleaves per second. Rank 3 gives 60 / 5 = 12.
            return NominalHz / CleaveFrames[Mathf.Clamp(rank, 0, CleaveFrames.Length - 1)];
        }

        internal static int CutsPerDomainAt(int rank)
        {
            // Rank 0 gives 8 × 5 = 40 cuts per domain. Rank 5 gives 8 × 15 = 120.
            return Mathf.RoundToInt(Duration * CleavesPerSecondAt(rank));
        }
        private int scanEvery = 12;
        private readonly DomainSustain sustain = new DomainSustain();
        private int slashSequence;
        private int cadenceRank;
        private int ambientNear;
        private int cleaveFrames;
        private int ambientFrames;
        private int framesSinceScan;
        /// <summary>
        /// This is a floor on rescans: ranks 4 and 5 cleave every 4 frames but overlap-scan at most
        /// every 6.
        /// </summary>
        private const int MinimumScanFrames = 6;
        /// <summary>
        /// The flag is static, so a failed redraw is warned about once across all instances.
        /// </summary>
        private static bool growFailureReported;
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }
        private GenericSkill Slot()
        {
            // The slot is fetched lazily and fetched again if the cached component has been
            // destroyed.
            if (!domainSkill)
                domainSkill = GetComponent<YujiSideSkillController>()?.DomainSkill;
            return domainSkill;
        }
        /// <summary>
        /// The recharge stopwatch is zeroed on every standing tick, so the domain skill cannot
        /// recharge while the field stands.
        /// </summary>
        private void HoldCooldown()
        {
            var slot = Slot();
            if (slot) slot.rechargeStopwatch = 0f;
        }
        private int drawCursor;
        private int shrineRank;
        private bool themeTaken;
        private float entryCost;
        private float stoodSeconds;
        private float wallsLifetime;
        internal void Activate(Vector3 worldCentre, float casterDamage)
        {
            centre = worldCentre;
            damageStat = casterDamage;
            remaining = Duration;
            slashSequence = 0;
            stoodSeconds = 0f;
            sustain.Stop();
            // Entry cost is measured only on the authority and is zero elsewhere. The refund in
            // AcceptDomainPress is also paid only on the authority.
            entryCost = Util.HasEffectiveAuthority(gameObject)
                ? DomainDisengage.EntryCost(GetComponent<CursedEnergyController>(), Slot()) : 0f;
            // Parity must be set before the rank, and the rank before ResolveCadence, which reads
            // shrineRank.
            parity = DomainDepth.Parity(body);
            shrineRank = DomainDepth.ShrineRankOf(parity);
            ResolveCadence();
            DomainDepth.ReportOnce(body);
            themeDelay = 0f;
            // The theme is queued only if DomainMusic.Open accepts this domain. With a zero delay,
            // it starts on the first standing tick. themeTaken keeps the theme alive through
            // sustain.
            themePending = DomainMusic.Open(this, centre, Radius);
            themeTaken = themePending;
            // Any walls from an earlier activation are removed before new ones are built.
            if (visual) Destroy(visual.gameObject);
            // ceiling is the whole lifetime of the walls. The visual lives that long, and the
            // sustain is armed with only the time beyond the paid Duration.
            float ceiling = DomainSustain.CeilingLifetime(Duration,
                Util.HasEffectiveAuthority(gameObject));
            wallsLifetime = ceiling;
            sustain.Arm(ceiling - Duration);
            visual = RuntimeVisuals.CreateDomain(centre, Radius, ceiling, Colour, ShellColour);
            JujutsuFxShake.Domain(centre, Radius);
            ReportLedger();
            scale = 1f;
            // The registry gets closures, so later growth or reads see the live centre and
            // CurrentRadius.
            registryRoom = DomainRegistry.Open(this, body, () => centre, () => CurrentRadius,
                true, false, Colour);
        }
        /// <summary>
        /// Scale only ever grows. framesSinceScan is pushed to scanEvery so the next cleave rescans
        /// at the larger radius. The walls are rebuilt with the lifetime left: grown after 3 s with
        /// a 20 s ceiling, they get 17 s. A failed redraw is caught, so the new scale still applies
        /// and is logged.
        /// </summary>
        public void DomainGrow(float newScale)
        {
            if (newScale <= scale) return;
            scale = newScale;
            framesSinceScan = scanEvery;
            try
            {
                if (visual)
                    visual = RuntimeVisuals.RegrowDomain(visual, centre, CurrentRadius,
                        Mathf.Max(0f, wallsLifetime - stoodSeconds), Colour, ShellColour);
                DomainBarrierVisual.SpawnSeal(centre, Colour,
                    CurrentRadius, GojoTechniqueStyle.Cleave);
            }
            catch (Exception ex)
            {
                if (!growFailureReported)
                {
                    growFailureReported = true;
                    Plugin.Log.LogWarning("domain pooling: legacy domain redraw failed scale=" +
                        scale.ToString("0.00", CultureInfo.InvariantCulture) + " ex=" + ex);
                }
            }
            Plugin.Log.LogInfo("domain pooling: legacy domain grew scale=" +
                scale.ToString("0.00", CultureInfo.InvariantCulture) + " radius=" +
                CurrentRadius.ToString("0.#", CultureInfo.InvariantCulture) + " stood=" +
                stoodSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s walls=none");
        }
        /// <summary>
        /// Every per-rank setting is derived here. The density config is clamped to 0.25 through 1
        /// and scales the drawn and ambient cut counts, with a floor of 1. At rank 0 and density
        /// 0.5, drawnCuts = RoundToInt(1.5) = 2, ambientCount = 1, and ambientNear = min(0, 1) = 0.
        /// </summary>
        private void ResolveCadence()
        {
            cadenceRank = Mathf.Clamp(shrineRank, 0, DeepestCadenceRank());
            framesPerCleave = CleaveFrames[cadenceRank];
            cleaveFrames = 0;
            ambientFrames = 0;
            drawCursor = 0;
            // Rank 0 scans every 12 frames. Rank 4 scans every max(4, 6) = 6.
            scanEvery = Mathf.Max(framesPerCleave, MinimumScanFrames);
            // Starting at scanEvery makes the first cleave scan immediately.
            framesSinceScan = scanEvery;
            scanned.Clear();
            caught.Clear();
            float density = Mathf.Clamp(JujutsuConfig.ShrineCutDensity.Value, 0.25f, 1f);
            drawnCuts = Mathf.Max(1,
                Mathf.RoundToInt(DrawnCutsAt[cadenceRank] * density));
            ambientCount = Mathf.Max(1,
                Mathf.RoundToInt(AmbientCountAt[cadenceRank] * density));
            ambientNear = Mathf.Min(AmbientNearAt[cadenceRank], ambientCount);
            ambientEvery = AmbientFramesAt[cadenceRank];
            contactEvery = ContactEveryAt[cadenceRank];
            angleStep = AngleStepAt[cadenceRank];
            // At rank 0, 12 / 60 × 1.5 = 0.3 and snipLife 0.6 is clamped to 0.5. At rank 5, 0.1 is
            // clamped to 0.12, and snipLife 0.24 is clamped to 0.28.
            cutLifetime = Mathf.Clamp(
                framesPerCleave / NominalHz * ProcRatePerSecond, 0.12f, 0.30f);
            snipLife = Mathf.Clamp(cutLifetime * 2f, 0.28f, 0.5f);
        }
        /// <summary>
        /// perCut at rank 0 and parity 1 is 3.75 × 12 / 60 = 0.75 of stat, and procPerCut is 1.5 ×
        /// 0.2 = 0.3.
        /// </summary>
        private void ReportLedger()
        {
            float stat = LiveDamage();
            Plugin.Log.LogInfo(
                "legacy domain: sealed stage=" + (Run.instance
                    ? Run.instance.stageClearCount : 0).ToString()
                + string.Format(" ambient={0:0.0}",
                    Run.instance ? Run.instance.ambientLevel : 1f)
                + string.Format(" casterLevel={0:0.0}", body ? body.level : 1f)
                + string.Format(" parity={0:0.00} rank={1}", parity, shrineRank)
                + string.Format(" cadence={0:0.##}/s",
                    CleavesPerSecondAt(cadenceRank))
                + " cuts=" + CutsPerDomainAt(cadenceRank)
                + " frames=" + framesPerCleave
                + string.Format(" perCut={0:0.00}",
                    DamageRatePerSecond * parity * framesPerCleave / NominalHz)
                + string.Format(" procPerCut={0:0.00}",
                    ProcRatePerSecond * framesPerCleave / NominalHz)
                + string.Format(" stat={0:0.0}", stat)
                + string.Format(" perSec={0:0.00}", DamageRatePerSecond * parity)
                + string.Format(" total={0:0}",
                    stat * DamageRatePerSecond * parity * Duration)
                + string.Format(" dur={0:0}s radius={1:0}m", Duration, Radius));
        }
        /// <summary>
        /// Each tick holds the cooldown, advances the clocks and the theme delay, runs ambient
        /// snips and cleaves, then either ticks the sustain or checks for expiry. A cleave can
        /// still land on the tick where paid time reaches zero, before Close.
        /// </summary>
        private void FixedUpdate()
        {
            if (!DomainStanding)
                return;
            HoldCooldown();
            stoodSeconds += Time.fixedDeltaTime;
            if (remaining > 0f)
                remaining -= Time.fixedDeltaTime;
            if (themePending)
            {
                themeDelay -= Time.fixedDeltaTime;
                if (themeDelay <= 0f)
                {
                    themePending = false;
                    DomainMusic.PlayTheme(YujiAssets.DomainTheme, DomainMusic.ThemeVolume);
                }
            }
            framesSinceScan++;
            // Ambient snips run on their own counter, independent of the cleave cadence.
            if (++ambientFrames >= ambientEvery)
            {
                ambientFrames = 0;
                ShowAmbientSnips();
            }
            if (++cleaveFrames >= framesPerCleave)
            {
                cleaveFrames = 0;
                slashSequence++;
                // Cleave is passed the real seconds its frames covered, so damage tracks elapsed
                // time even if the fixed step differs from 60 Hz.
                Cleave(framesPerCleave * Time.fixedDeltaTime);
            }
            // While sustained, this branch always returns, so the expiry check below only runs
            // during paid time.
            if (sustain.Active)
            {
                if (themeTaken)
                    DomainMusic.KeepTheme(YujiAssets.DomainTheme,
                        DomainMusic.ThemeVolume);
                switch (sustain.Tick(Time.fixedDeltaTime,
                    GetComponent<CursedEnergyController>(),
                    Util.HasEffectiveAuthority(gameObject)))
                {
                    // Running dry announces without an authority check, unlike the lifetime branch
                    // below, and then closes.
                    case DomainSustainStep.RanDry:
                        Plugin.Log.LogInfo("legacy domain: ran dry sustained=" +
                            sustain.Sustained.ToString("0.00") + "s");
                        DomainDisengage.Announce(gameObject, DomainPress.DurationElapsed);
                        Close();
                        return;
                    case DomainSustainStep.LifetimeReached:
                        if (Util.HasEffectiveAuthority(gameObject))
                        {
                            Plugin.Log.LogInfo("legacy domain: walls lifetime reached sustained=" +
                                sustain.Sustained.ToString("0.00") + "s");
                            DomainDisengage.Announce(gameObject, DomainPress.DurationElapsed);
                        }
                        Close();
                        return;
                }
                return;
            }
            // When paid time ends and sustain cannot begin, the authority announces expiry and
            // every peer closes.
            if (remaining <= 0f && !BeginSustain())
            {
                if (Util.HasEffectiveAuthority(gameObject))
                    DomainDisengage.Announce(gameObject, DomainPress.DurationElapsed);
                Close();
            }
        }

        /// <summary>
        /// Sustain needs a living caster. It is started with the upkeep computed for Duration.
        /// </summary>
        private bool BeginSustain()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
                return false;
            return sustain.Begin(Duration, DomainSustain.UpkeepFor(Duration),
                Util.HasEffectiveAuthority(gameObject));
        }
        private void Close() { Close(true); }
        /// <summary>
        /// Registry, timers, theme, sustain and target lists are all reset, so DomainStanding
        /// becomes false. A dissolve lets the walls play Dismiss; otherwise they are destroyed at
        /// once.
        /// </summary>
        private void Close(bool dissolve)
        {
            DomainRegistry.Close(this);
            registryRoom = null;
            remaining = 0f;
            themePending = false;
            themeTaken = false;
            sustain.Stop();
            DomainMusic.Stop(this);
            scanned.Clear();
            caught.Clear();
            if (visual)
            {
                if (dissolve)
                    visual.Dismiss();
                else
                    Destroy(visual.gameObject);
                visual = null;
            }
        }
        /// <summary>
        /// Disabling closes immediately, with no dissolve.
        /// </summary>
        private void OnDisable()
        {
            Close(false);
        }
        /// <summary>
        /// Music and walls are still torn down here in case they outlive the disable path.
        /// </summary>
        private void OnDestroy()
        {
            themePending = false;
            DomainMusic.Stop(this);
            if (visual)
            {
                Destroy(visual.gameObject);
                visual = null;
            }
        }
        /// <summary>
        /// A rescan happens only when due, and only the server writes EnemyInside. Snips go to a
        /// rotating window of caught enemies: with 5 caught and drawnCuts 2, cleaves mark 0–1, then
        /// 2–3, then 4–0.
        /// </summary>
        private void Cleave(float seconds)
        {
            if (framesSinceScan >= scanEvery)
            {
                Scan();
                if (registryRoom != null && NetworkServer.active)
                    registryRoom.EnemyInside = caught.Count > 0;
            }
            int marked = Mathf.Min(caught.Count, drawnCuts);
            for (int i = 0; i < marked; i++)
                DrawSnip(caught[(drawCursor + i) % caught.Count], i + 1);
            if (caught.Count > 0)
                drawCursor = (drawCursor + marked) % caught.Count;
            // Every contactEvery-th cleave plays a slash sound and carries a blade contact share.
            bool passes = slashSequence % contactEvery == 0;
            if (passes)
                JujutsuSfxAssets.PlaySlashVariant(slashSequence, centre, 0.3f);
            // Visual snips and sounds run on every peer, but damage runs only on the server.
            if (!NetworkServer.active)
                return;
            // At stat 12, parity 1 and rank 0 with a 1/60 step, seconds = 0.2, so each victim
            // takes 12 × 3.75 × 0.2 = 9.
            float damage = LiveDamage() * parity * DamageRatePerSecond * seconds;
            float proc = ProcRatePerSecond * seconds;
            // Crit is rolled once per cleave and shared by every victim.
            bool casterCrits = body && Util.CheckRoll(body.crit, body.master);
            float bladeShare = passes ? CutContactWeight : 0f;
            for (int i = 0; i < caught.Count; i++)
            {
                HealthComponent health = caught[i];
                // Enemies can die or leave between scans, so each one is rechecked against the
                // live radius.
                if (!health || !health.alive || !StillInside(health))
                    continue;
                GojoDamageUtility.ApplyDamage(
                    gameObject, health, damage, Vector3.zero, casterCrits, proc,
                    CutFor(health), DamageColorIndex.Default, null, bladeShare, null, true);
            }
        }
        /// <summary>
        /// caught is rebuilt from scratch. The scanned set, cleared per scan, is handed to every
        /// FindEnemyHealth call.
        /// </summary>
        private void Scan()
        {
            framesSinceScan = 0;
            scanned.Clear();
            caught.Clear();
            int count = GojoDamageUtility.OverlapEnemiesNonAlloc(
                centre, CurrentRadius, out Collider[] colliders);
            TeamIndex team = GetTeam();
            for (int i = 0; i < count; i++)
            {
                HealthComponent health = GojoDamageUtility.FindEnemyHealth(
                    colliders[i], team, scanned);
                if (health) caught.Add(health);
            }
        }
        /// <summary>
        /// Distance is measured from the enemy's core position to the centre, squared, against the
        /// grown radius. An enemy with no body counts as outside.
        /// </summary>
        private bool StillInside(HealthComponent health)
        {
            CharacterBody victimBody = health.body;
            float radius = CurrentRadius;
            return victimBody && (victimBody.corePosition - centre).sqrMagnitude <= radius * radius;
        }
        /// <summary>
        /// The damage captured at Activate is used when the body is gone or its damage is at most
        /// 0.01.
        /// </summary>
        private float LiveDamage()
        {
            float current = body ? body.damage : 0f;
            return current > 0.01f ? current : damageStat;
        }
        /// <summary>
        /// BypassArmor is added only when armor plus adaptive armor is positive, so zero or
        /// negative armor applies as usual.
        /// </summary>
        private static DamageTypeCombo CutFor(HealthComponent victim)
        {
            DamageTypeCombo type = DamageTypeCombo.GenericSpecial;
            CharacterBody victimBody = victim.body;
            if ((victimBody ? victimBody.armor : 0f) + victim.adaptiveArmorValue > 0f)
                type |= DamageType.BypassArmor;
            return type;
        }
        /// <summary>
        /// The angle is deterministic per cleave and cut. At rank 0, the first cut of sequence 1
        /// sits at 47 + 83 = 130 degrees. The snip is centred on the core, with length
        /// victimBody.radius × 5 clamped to 4 through 10.
        /// </summary>
        private void DrawSnip(HealthComponent health, int ordinal)
        {
            CharacterBody victimBody = health ? health.body : null;
            if (!victimBody)
                return;
            if (!StillInside(health))
                return;
            float angle = slashSequence * angleStep
                + ordinal * 83f;
            angle *= Mathf.Deg2Rad;
            Vector3 travel = new Vector3(
                Mathf.Cos(angle),
                Mathf.Sin(angle * 1.73f) * 0.35f,
                Mathf.Sin(angle)).normalized;
            // This guards the normalise against a near-zero vector.
            if (travel.sqrMagnitude < 0.01f)
                travel = Vector3.right;
            float length = Mathf.Clamp(victimBody.radius * 5f, 4f, 10f);
            Vector3 width = Vector3.Cross(travel, Vector3.up);
            // The width direction is horizontal and perpendicular to travel, falling back to
            // forward when travel is vertical.
            width = width.sqrMagnitude > 0.0001f ? width.normalized : Vector3.forward;
            YujiFx.Snip(victimBody.corePosition - travel * length * 0.5f,
                travel, width, length, 1.4f, snipLife);
        }
        /// <summary>
        /// Points are random within 96% of the current radius. The first ambientNear snips instead
        /// land within 3.5 of a random caught enemy, when one is alive. Vertical travel is
        /// flattened to 0.35.
        /// </summary>
        private void ShowAmbientSnips()
        {
            for (int i = 0; i < ambientCount; i++)
            {
                Vector3 point = centre + UnityEngine.Random.insideUnitSphere * (CurrentRadius * 0.96f);
                if (i < ambientNear && caught.Count > 0)
                {
                    HealthComponent health = caught[UnityEngine.Random.Range(0, caught.Count)];
                    if (health && health.alive && health.body)
                        point = health.body.corePosition + UnityEngine.Random.insideUnitSphere * 3.5f;
                }
                Vector3 travel = UnityEngine.Random.onUnitSphere;
                travel.y *= 0.35f;
                travel = travel.sqrMagnitude > 0.0001f ? travel.normalized : Vector3.right;
                Vector3 width = Vector3.Cross(travel, Vector3.up);
                width = width.sqrMagnitude > 0.0001f ? width.normalized : Vector3.forward;
                float length = UnityEngine.Random.Range(4f, 9f);
                YujiFx.Snip(point - travel * length * 0.5f, travel, width, length, 1.1f,
                    UnityEngine.Random.Range(0.5f, 0.8f));
            }
        }
        /// <summary>
        /// Returns None when the body or its team component is missing.
        /// </summary>
        private TeamIndex GetTeam()
        {
            return !body || !body.teamComponent
                ? TeamIndex.None
                : body.teamComponent.teamIndex;
        }
    }
}
