/*
 * Two melee states live here. The fist takes a combo step from the side-skill controller to choose
 * the right hand, the left hand or a spin kick. On the authority it rolls both Black Flash chances
 * up front. It lands a first blow in front of the body on the tick that crosses HitPhase, then a
 * wider, weaker aftershock at the same stored point on the tick that crosses DivergentPhase. A
 * shared announced flag keeps the caption to one per commit across the announcement and both hits.
 * The rush holds a fixed velocity along the aim with gravity off, sweeps a capsule each tick from
 * the last position to the current one, and bounces back once on its first hit.
 */
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// The Divergent Fist: a normal blow followed by its own aftershock at the
    /// same point. Each of the two hits has its own Black Flash roll; the
    /// aftershock strikes wider at a 0.65x coefficient.
    /// </summary>
    public sealed class YujiDivergentFistState : BaseSkillState
    {
        /// <summary>
        /// With lent hands this is scaled by Weight, giving 0.65 × 1.3 = 0.845 of damageStat before
        /// the Black Flash multiplier.
        /// </summary>
        internal const float DivergentCoefficient = 0.65f;
        internal const float FirstCoefficient = 1.15f;
        internal const float BlackFlashScale = 2f;
        internal const float HitPhase = 0.32f;
        /// <summary>
        /// This combo step turns the blow into a spin kick. Step 0 is the right hand, and any other
        /// step that is not the kick is the left hand.
        /// </summary>
        const int KickStep = 2;
        const float ApproachSpeed = 2.8f;

        float duration;
        Vector3 aimDirection;
        bool struck;
        bool diverged;
        Vector3 impactPoint;
        /// <summary>
        /// At attack speed 1 the duration is 0.92 s, so the first hit lands at about 0.294 s and
        /// the aftershock at about 0.570 s.
        /// </summary>
        const float DivergentPhase = 0.62f;
        bool rightHand;
        int comboStep;
        bool kicking;
        // True while Sukuna's hands are out: longer, wider and heavier blows.
        bool lentHands;
        /// <summary>
        /// Both are rolled once in OnEnter, and only on the authority. Strike returns before
        /// reading them on any other instance.
        /// </summary>
        BlackFlash.Prepared firstFlash, divergentFlash;
        bool announced;

        float Lengthening => lentHands ? 1.9f : 1f;
        float Widening => lentHands ? 1.55f : 1f;
        float Weight => lentHands ? 1.3f : 1f;
        Color Tint => lentHands ? YujiSukunaHands.Cursed : YujiLanguage.Colour;
        float FirstWeight => Mathf.Max(0.16f, JujutsuFxScale.Weight(FirstCoefficient * Weight));
        /// <summary>
        /// The aftershock's effect weight is the first weight plus 0.38, capped at 0.68. For
        /// example, a first weight of 0.2 gives 0.58, while 0.4 would give 0.78 and is capped to
        /// 0.68.
        /// </summary>
        float DivergentWeight => Mathf.Min(0.68f, FirstWeight + 0.38f);

        public override void OnEnter()
        {
            base.OnEnter();
            // The combo step decides the hand, or the kick on every third step.
            var skills = characterBody.GetComponent<YujiSideSkillController>();
            comboStep = skills ? skills.ConsumeNextPunchStep() : 0;
            kicking = comboStep == KickStep;
            lentHands = YujiSukunaHands.Engaged(characterBody);
            // Attack speed below 0.1 is treated as 0.1, so the duration never exceeds 9.2 s; at
            // attack speed 2 it is 0.46 s.
            duration = 0.92f / Mathf.Max(0.1f, attackSpeedStat);
            aimDirection = GetAimRay().direction.normalized;
            rightHand = comboStep == 0;
            characterBody.SetAimTimer(duration + 0.2f);
            var animator = GojoModelAnimator.Find(characterBody);
            if (animator)
            {
                if (kicking) animator.TriggerSpinKick(duration, HitPhase);
                else animator.TriggerPunch(
                    rightHand, duration, comboStep, HitPhase);
            }
            // Light whoosh: the band one down from the technique cues.
            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);
            // Gather must come after kicking and rightHand are set, because it picks the hand bone
            // from them.
            Gather();
            // Both hits are rolled up front on the authority.
            if (isAuthority)
            {
                firstFlash = BlackFlash.Roll(BlackFlashScale, characterBody);
                divergentFlash = BlackFlash.Roll(BlackFlashScale, characterBody);
                // The early announcement needs something inside the wider aftershock radius around
                // the point where the blow would land right now.
                if (firstFlash.Landed || divergentFlash.Landed)
                {
                    // Announced once even when both hits land.
                    if (BlackFlash.AnythingToHit(GetTeam(),
                        ImpactPoint(), 3.4f * Widening))
                    {
                        BlackFlash.Announce(characterBody.corePosition, "Yuji");
                        // This marks the caption as shown, so Strike later uses the Land overload
                        // without the name.
                        announced = true;
                    }
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.72f);
            GojoStateUtils.CarryIntoBlow(characterMotor, isAuthority,
                aimDirection, ApproachSpeed, fixedAge, duration, HitPhase);
            // The first blow fires on one tick only. If a single tick carries fixedAge past both
            // phases, both hits fire on that tick, first blow first.
            if (!struck && fixedAge >= duration * HitPhase)
            {
                struck = true;
                // The point is stored so the aftershock lands where the first blow did, even if
                // the body has moved since.
                impactPoint = ImpactPoint();
                if (JujutsuConfig.DrawBasicAttackEffects)
                    JujutsuImpact.Strike(impactPoint, Facing(), Tint,
                        JujutsuFxScale.Of(characterBody, 1.2f * Widening), FirstWeight, true, false);
                else JujutsuFxShake.Directional(impactPoint, Facing(), FirstWeight);
                // The radius is 2.1, or about 3.26 with lent hands. The force is 1500 along the
                // flat aim plus 270 upward.
                Strike(impactPoint, 2.1f * Widening, FirstCoefficient * Weight,
                    DamageTypeCombo.GenericPrimary, 1500f, firstFlash);
                if (JujutsuConfig.DrawBasicAttackEffects)
                    YujiFx.Tell(impactPoint, Tint,
                        JujutsuFxScale.Of(characterBody, 0.75f * Widening),
                        duration * 0.3f);
            }
            // The aftershock: the same point, a beat later, wider, with its
            // own prepared roll.
            if (struck && !diverged && fixedAge >= duration * DivergentPhase)
            {
                diverged = true;
                // The radius is 3.4, or about 5.27 with lent hands. The force is 2600, which gives
                // 468 upward.
                Strike(impactPoint, 3.4f * Widening, DivergentCoefficient * Weight,
                    DamageTypeCombo.GenericSecondary, 2600f, divergentFlash);
                if (JujutsuConfig.DrawBasicAttackEffects)
                    YujiFx.Divergent(impactPoint, Facing(), Tint,
                        JujutsuFxScale.Of(characterBody, 1.5f * Widening), DivergentWeight);
                else JujutsuFxShake.Directional(impactPoint, Facing(), DivergentWeight);
                JujutsuSfxAssets.PlayMeleeHeavy(impactPoint);
            }
            // Both phases are timed from fixedAge alone; only the authority ends the state.
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        Vector3 Facing()
        {
            var horizontal = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
            // Aiming straight up or down leaves no horizontal part, so the body's forward is used
            // instead.
            if (horizontal.sqrMagnitude < 0.01f) horizontal = characterBody.transform.forward;
            return horizontal;
        }

        // Measured from the body's live position on the frame the blow lands.
        Vector3 ImpactPoint() => characterBody.corePosition
            + Facing() * (kicking ? 2.3f : 1.9f) * Lengthening;

        void Gather()
        {
            var from = characterBody.transform;
            // Kicks, and bodies whose hand bones are not found, gather at the body transform.
            if (!kicking && JujutsuBones.TryFindHands(characterBody, out var left, out var right))
                from = rightHand ? right : left;
            YujiFx.Gather(from, Tint,
                JujutsuFxScale.Of(characterBody, 0.34f), duration * HitPhase);
        }

        void Strike(Vector3 point, float radius, float coefficient,
            DamageTypeCombo damageType, float force, BlackFlash.Prepared flash)
        {
            // Damage, energy and rewards apply only on the authority, while the visuals in
            // FixedUpdate play on every instance.
            if (!isAuthority) return;
            var landed = flash.Landed;
            var horizontal = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
            // Damage is damageStat × coefficient × the prepared multiplier, and a landed flash
            // forces the crit. RollCrit is evaluated even when the flash has landed.
            int hits = GojoMeleeAttackUtility.Fire(gameObject, characterBody, GetTeam(),
                point, radius, damageStat * coefficient * flash.Multiplier,
                horizontal * force + Vector3.up * (force * 0.18f),
                RollCrit() || landed, damageType);
            if (hits > 0)
            {
                if (landed)
                {
                    // The caption is shown once per commit even when the
                    // aftershock also lands.
                    if (announced) BlackFlash.Land(point, true);
                    else BlackFlash.Land(point, "Yuji", true);
                    // This is set after any landing hit, so a second landing hit uses the
                    // captionless overload.
                    announced = true;
                    YujiFx.Flash(characterBody, point, Facing(),
                        JujutsuFxScale.Of(characterBody, 0.8f * Widening));
                }
                // Energy is refunded only for blows without lent hands, once per connecting hit no
                // matter how many bodies that hit struck.
                if (!lentHands) characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(9f);
                // The reward receives the number of bodies this one hit struck.
                if (landed) YujiVessel.RequestReward(characterBody, hits);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>
    /// Yuji's dash: he covers the ground along the aim, sweeping everything in
    /// the strip on the way, and bounces off the first body he strikes.
    /// </summary>
    public sealed class YujiRushState : BaseSkillState
    {
        /// <summary>The dash's length.</summary>
        internal const float Distance = 20f;

        /// <summary>
        /// Speed × Duration = 50 × 0.4 = 20, which matches Distance, so an unbroken dash covers its
        /// full length.
        /// </summary>
        const float Speed = 50f;
        const float Duration = 0.4f;
        /// <summary>
        /// Each body takes damageStat × 12 once per dash.
        /// </summary>
        internal const float Coefficient = 12f;
        /// <summary>Sweep radius while moving.</summary>
        internal const float Reach = 4f;
        const float Force = 900f;
        /// <summary>The fraction of the dash's speed he bounces back with.</summary>
        const float RecoilFraction = 0.55f;

        /// <summary>Where the previous frame's swept segment ended.</summary>
        Vector3 lastPoint;

        /// <summary>Bodies already struck: each one once, however long he lingers over them.</summary>
        readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();

        /// <summary>Fired once - the dash ends on one bounce, never two.</summary>
        bool recoiled;

        /// <summary>The direction of travel, fixed on entry.</summary>
        Vector3 direction;

        /// <summary>True while this state holds gravity off.</summary>
        bool gravityHeld;

        /// <summary>
        /// This streak effect starts on entry and is closed in OnExit.
        /// </summary>
        YujiFx.Wake wake;

        public override void OnEnter()
        {
            base.OnEnter();
            direction = GetAimRay().direction;
            // A near-zero aim falls back to the body's forward.
            direction = direction.sqrMagnitude > 0.0001f
                ? direction.normalized : characterBody.transform.forward;
            characterBody.SetAimTimer(Duration + 0.2f);

            if (characterDirection)
            {
                var horizontal = Vector3.ProjectOnPlane(direction, Vector3.up);
                if (horizontal.sqrMagnitude > 0.01f) characterDirection.forward = horizontal.normalized;
            }

            // The dash leaves the ground: gravity off and the motor unground.
            if (isAuthority && characterMotor)
            {
                // Gravity and the launch velocity are set only on the authority. gravityHeld lets
                // OnExit turn gravity back on only on the instance that turned it off.
                characterMotor.useGravity = false;
                gravityHeld = true;
                // Ungrounding lets the motor follow the vertical part of the aim off the floor.
                characterMotor.Motor?.ForceUnground();
                characterMotor.velocity = direction * Speed;
            }

            // This is seeded before the first sweep so the first capsule starts at the entry
            // position.
            lastPoint = characterBody.corePosition;
            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);

            wake = YujiFx.Streak(characterBody,
                YujiLanguage.Colour, JujutsuFxScale.Of(characterBody, 0.55f), Duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Held at full speed for the whole window until he bounces off.
            if (isAuthority && characterMotor && !recoiled)
            {
                // The velocity is re-applied every tick so nothing slows the dash. Once recoiled
                // is set this stops, and the bounce velocity is left to the motor.
                characterMotor.velocity = direction * Speed;
            }
            // The sweep runs on the authority alone, so its one struck set hits each body once.
            if (isAuthority) Sweep();
            // The state ends on the authority after 0.4 s, whether or not he bounced.
            if (fixedAge >= Duration && isAuthority) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Gravity is handed back however the state ENDED, the dash's own speed stops with it (a
        /// bounce carries on), and the wake lets go.
        /// </summary>
        public override void OnExit()
        {
            if (gravityHeld && characterMotor) characterMotor.useGravity = true;
            if (gravityHeld && characterMotor && !recoiled) characterMotor.velocity = Vector3.zero;
            gravityHeld = false;
            if (wake) { wake.Close(); wake = null; }
            base.OnExit();
        }

        /// <summary>
        /// The current step is swept back across the last one
        /// (<see cref="JujutsuDamageUtility.FireCapsule"/>), so nothing
        /// between two frames goes through unhurt.
        /// </summary>
        void Sweep()
        {
            var now = characterBody.corePosition;
            // New hits are counted from the growth of the struck set, which FireCapsule fills.
            var before = struck.Count;
            JujutsuDamageUtility.FireCapsule(gameObject, GetTeam(), lastPoint, now,
                Reach, damageStat * Coefficient, direction * Force, RollCrit(),
                1f, DamageTypeCombo.GenericUtility, struck);
            // This advances after every sweep so consecutive capsules join end to end.
            lastPoint = now;

            // For example, if struck grows from 1 to 3, landed is 2, one impact plays, and Recoil
            // is called with 2.
            var landed = struck.Count - before;
            if (landed <= 0) return;

            // An impact where the hit landed.
            JujutsuSfxAssets.PlayMeleeHeavy(now);
            JujutsuImpact.Strike(now, direction, YujiLanguage.Colour,
                JujutsuFxScale.Of(characterBody, 3.4f), JujutsuFxScale.Weight(Coefficient));
            JujutsuFxHitStop.Hold(characterBody, 0.05f);
            Recoil(landed);
        }

        /// <summary>
        /// The dash bounces back off the first body it strikes, once per dash.
        /// </summary>
        void Recoil(int landed)
        {
            // Later hits still play impacts in Sweep but no longer change velocity.
            if (recoiled) return;
            recoiled = true;
            Plugin.Log.LogInfo($"yuji rush: struck {landed} at {fixedAge:0.000}s, " +
                $"{struck.Count} in all; bouncing off.");
            if (!isAuthority || !characterMotor) return;
            // The bounce is 50 × 0.55 = 27.5 back along the dash plus 6 upward. The hold in
            // FixedUpdate has already stopped because recoiled is set.
            characterMotor.velocity = -direction * (Speed * RecoilFraction) + Vector3.up * 6f;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
