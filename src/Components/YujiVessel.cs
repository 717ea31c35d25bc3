/*
 * Tracks a timed hit streak on the server and turns it into healing, armour, speed and blocks.
 * Reward advances the tier once per confirmed batch, refreshes the 6 second window and the flow
 * buff, and heals by the tier's share for each credited hit. Kills by the body refresh the window,
 * and Surface sets a tier directly. Initialize must run once to install two static hooks. The
 * RecalculateStats hook adds the tier's armour and flow speeds. The TakeDamage hook rejects one
 * heavy hit at the top tier. `enabledCount` counts enabled components so both hooks skip their work
 * when none exist.
 */
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class YujiVessel : MonoBehaviour
    {
        internal const float Seconds = 6f;

        // Each rewarded batch climbs one tier of the streak and refreshes its window; at the
        // top tier a heavy blow is blocked at most once per cooldown.
        internal const float BlockCooldown = 3f;
        private const float BlockThreshold = 0.15f;
        // While the flow buff is up, attack and move speed grow by these shares of their
        // level-scaled base values.
        internal const float FlowAttackSpeed = 1f;
        internal const float FlowMoveSpeed = 0.5f;

        /// <summary>
        /// Raised in OnEnable and lowered in OnDisable; the static hooks read it to skip the
        /// component lookup when it is zero.
        /// </summary>
        private static int enabledCount;

        private CharacterBody body;
        private int tier;

        private const int MostRewardedHits = 6;

        // Hit-sync key for a confirmed hit batch.
        internal const string FlowHit = "yuji-flow-claim";
        private bool InStreak => Time.time < expiresAt;

        internal bool Running => InStreak;
        /// <summary>
        /// Reports 0 once the window has passed, even before FixedUpdate resets the stored tier.
        /// </summary>
        internal int Tier => InStreak ? tier : 0;

        // Heal per credited hit at each tier: 8%, 16%, then 32% of full health.
        internal static readonly float[] HealShares = { 0.08f, 0.16f, 0.32f };

        // Flat armour added at each tier.
        internal static readonly float[] StreakArmour = { 0f, 100f, 200f };

        internal static void Initialize()
        {
            On.RoR2.CharacterBody.RecalculateStats += AddStreakArmour;
            On.RoR2.HealthComponent.TakeDamage += BlockOne;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        internal const float ClaimReach = 12f;

        private void OnEnable()
        {
            enabledCount++;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        }

        private void OnDisable()
        {
            enabledCount--;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
            tier = 0;
            // Disabling ends any streak at once, so a re-enabled component starts fresh.
            expiresAt = -1000f;
        }

        private void FixedUpdate()
        {
            if (tier > 0 && !InStreak)
            {
                tier = 0;
                // Marking stats dirty makes the RecalculateStats hook drop the armour as soon as
                // the streak lapses.
                if (body) body.MarkAllStatsDirty();
            }
        }

        // --- server, per confirmed hit batch ---

        // Advances the streak once per batch and heals for each credited hit, up to the cap.
        internal static void Reward(CharacterBody body, int hits = 1)
        {
            if (!body || !NetworkServer.active) return;
            var controller = body.gameObject.GetComponent<YujiVessel>();
            // A body without this component always heals at the first tier's share.
            int tier = controller ? controller.Advance() : 0;
            if (YujiBuffs.Flow) body.AddTimedBuff(YujiBuffs.Flow, Seconds);
            if (body.healthComponent && body.healthComponent.alive)
            {
                // With 1000 full health, a first batch of 3 hits heals 1000 × 0.08 × 3 = 240. A
                // batch of 10 hits inside the window, now at tier 1, is capped at 6 credits: 1000
                // × 0.16 × 6 = 960.
                int credits = Mathf.Clamp(hits, 1, MostRewardedHits);
                body.healthComponent.Heal(body.healthComponent.fullHealth * HealShares[tier] * credits,
                                          default, true);
            }
        }

        // --- ordinary melee, per strike group ---

        // Sends the batch's hit count through hit sync so the server rewards it once.
        internal static void RequestReward(CharacterBody body, int hits)
        {
            if (!body) return;
            JujutsuHitSync.Request(body, FlowHit, body.corePosition, body.corePosition, hits, true);
        }

        internal static void LandFlow(CharacterBody body, Vector3 unusedFrom, Vector3 unusedTo,
                                         float hits, bool unusedFlash)
        {
            // The float count is rounded to whole hits; the positions and flag are ignored.
            Reward(body, Mathf.RoundToInt(hits));
        }

        // Sets the streak straight to a tier (the top one by default) and refreshes it.
        internal static void Surface(CharacterBody body) { Surface(body, HealShares.Length - 1); }
        internal static void Surface(CharacterBody body, int tier)
        {
            if (!body || !NetworkServer.active) return;
            var controller = body.gameObject.GetComponent<YujiVessel>();
            if (controller)
            {
                // Tiers outside 0 to 2 are clamped; without a controller only the flow buff is
                // applied.
                controller.tier = Mathf.Clamp(tier, 0, HealShares.Length - 1);
                controller.expiresAt = Time.time + Seconds;
                body.MarkAllStatsDirty();
            }
            if (YujiBuffs.Flow) body.AddTimedBuff(YujiBuffs.Flow, Seconds);
        }

        private void OnCharacterDeath(DamageReport report)
        {
            // Only kills made by this body count, and its own death never refreshes the streak.
            if (!NetworkServer.active || !body || report == null || report.attackerBody != body) return;
            if (report.victimBody == body) return;
            // A kill after the window has lapsed restarts the streak at tier 0 without climbing. A
            // batch rewarded within the new window then moves it to tier 1.
            if (!InStreak)
            {
                tier = 0;
                if (body) body.MarkAllStatsDirty();
            }
            expiresAt = Time.time + Seconds;
            if (YujiBuffs.Flow) body.AddTimedBuff(YujiBuffs.Flow, Seconds);
        }

        // A hit inside the window climbs a tier; otherwise the streak starts over at the first tier.
        private int Advance()
        {
            // A batch inside the window climbs one tier, up to tier 2 at most; a batch after it
            // has lapsed starts over at tier 0.
            tier = InStreak ? Mathf.Min(tier + 1, HealShares.Length - 1) : 0;
            expiresAt = Time.time + Seconds;
            if (body) body.MarkAllStatsDirty();
            return tier;
        }

        private float expiresAt = -1000f;
        private float lastBlockAt = -1000f;

        private bool TryBlock(HealthComponent health, float damage)
        {
            if (Tier < HealShares.Length - 1 || Time.time - lastBlockAt < BlockCooldown || !health) return false;
            // With 1200 combined health the bar is 180, so a 150 hit lands and a 200 hit is
            // blocked. The next block can come 3 seconds later at the earliest.
            if (damage < health.fullCombinedHealth * BlockThreshold) return false;
            lastBlockAt = Time.time;
            return true;
        }

        private static void AddStreakArmour(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // The original runs first so these bonuses are added on top of freshly computed stats.
            orig(self);
            if (enabledCount <= 0 || !self) return;
            var controller = self.gameObject.GetComponent<YujiVessel>();
            if (!controller) return;
            self.armor += StreakArmour[controller.Tier];
            // Without a registered flow buff, the streak window itself decides whether the speed
            // bonus applies.
            bool inFlow = YujiBuffs.Flow ? self.HasBuff(YujiBuffs.Flow) : controller.Running;
            if (!inFlow) return;

            // Base plus per-level growth, the way CharacterBody scales these stats.
            float levelsAboveBase = Mathf.Max(self.level - 1f, 0f);
            // At level 11 with base move speed 7 and growth 0.2, flow adds (7 + 0.2 × 10) × 0.5 =
            // 4.5 move speed.
            self.attackSpeed += (self.baseAttackSpeed + self.levelAttackSpeed * levelsAboveBase) * FlowAttackSpeed;
            self.moveSpeed += (self.baseMoveSpeed + self.levelMoveSpeed * levelsAboveBase) * FlowMoveSpeed;
        }

        // At the top tier a heavy hit is rejected outright, at most once per cooldown.
        private static void BlockOne(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // The check runs before the original so the rejected flag is set before the damage is
            // processed; damage already rejected never uses up the block.
            if (enabledCount > 0 && NetworkServer.active && self && damageInfo != null && !damageInfo.rejected && self.body)
            {
                var controller = self.body.gameObject.GetComponent<YujiVessel>();
                if (controller && controller.TryBlock(self, damageInfo.damage))
                {
                    damageInfo.rejected = true;
                    YujiFx.Guard(self.body, YujiLanguage.Colour);
                    JujutsuSfxAssets.PlayMeleeHeavy(self.body.corePosition);
                }
            }
            orig(self, damageInfo);
        }
    }
}
