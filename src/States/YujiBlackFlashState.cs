/*
 * Runs the committed Black Flash: a fixed 1.12 s state whose punch connects once fixedAge reaches
 * WindUp, whatever the attack speed. On entry it announces only if something already sits in the
 * blow's sphere, and it starts the gather at the hand bone. Each tick slows movement and carries
 * him forward into the blow. At the strike, the flash visuals need a target in range, but the
 * impact effect and the soul shake always play. The authority deals a forced-critical hit scaled
 * by the configured multiplier, and any hit refunds energy and requests the reward whatever the
 * hand state.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// The Black Flash expression: one deliberate commit. The cursed energy
    /// gathers at his hands during the windup while he advances, and the
    /// guaranteed critical blow lands at the end of the windup, in front of
    /// the caster's live position.
    /// </summary>
    public sealed class YujiBlackFlashState : BaseSkillState
    {
        internal const float Coefficient = 14f;
        /// <summary>
        /// WindUp / duration = 0.62 / 1.12 ≈ 0.554, the phase passed to the animation and to the
        /// carry.
        /// </summary>
        const float WindUp = 0.62f;

        internal const float HitRadius = 5.4f;

        /// <summary>How far in front of the body the blow lands.</summary>
        const float HitForward = 2.4f;

        const float ApproachSpeed = 3.6f;

        float duration;
        Vector3 aimDirection;
        bool struck;
        bool announced;

        Vector3 Heading()
        {
            var horizontal = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
            // A vertical aim has no horizontal part, so the body's forward is used.
            return horizontal.sqrMagnitude < 0.01f
                ? characterBody.transform.forward : horizontal;
        }

        /// <summary>
        /// Where the blow lands, measured from his live position rather than
        /// from the aim ray.
        /// </summary>
        Vector3 ImpactPoint() => characterBody.corePosition + Heading() * HitForward;

        public override void OnEnter()
        {
            base.OnEnter();
            // The duration is fixed rather than divided by attack speed, unlike the fist and the
            // kick.
            duration = 1.12f;
            aimDirection = GetAimRay().direction.normalized;
            characterBody.SetAimTimer(duration + 0.3f);
            var animator = GojoModelAnimator.Find(characterBody);
            if (animator) animator.TriggerPunch(false, duration, 1, WindUp / duration);

            // Announced here, while the windup is what people are watching.
            if (BlackFlash.AnythingToHit(GetTeam(), ImpactPoint(), HitRadius))
            {
                // Every instance that sees a target announces, not only the authority, and the
                // announced flag then picks the Land overload.
                BlackFlash.Announce(characterBody.corePosition, "Yuji");
                announced = true;
            }

            // The gather plays during the windup.
            if (JujutsuBones.TryFindHands(characterBody, out var left, out _))
                YujiFx.Gather(left, YujiFx.FlashEdge,
                    JujutsuFxScale.Of(characterBody, 0.42f), WindUp);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.25f);

            // The advance carries him across the windup; the blow lands when
            // the windup ends.
            GojoStateUtils.CarryIntoBlow(characterMotor, isAuthority,
                aimDirection, ApproachSpeed, fixedAge, duration, WindUp / duration);

            // The strike is timed on WindUp alone, and the struck flag keeps it to one tick.
            if (!struck && fixedAge >= WindUp)
            {
                struck = true;
                var horizontal = Heading();
                var impactPoint = ImpactPoint();
                // The target check is repeated at the live point because he has moved during the
                // windup.
                if (BlackFlash.AnythingToHit(GetTeam(), impactPoint, HitRadius))
                {
                    // The caption only when it was not announced on entry.
                    if (announced) BlackFlash.Land(impactPoint, false);
                    else BlackFlash.Land(impactPoint, "Yuji", false);
                    YujiFx.Flash(characterBody, impactPoint, horizontal,
                        JujutsuFxScale.Of(characterBody, 5f), true);
                }
                JujutsuImpact.Strike(impactPoint, horizontal,
                    YujiFx.FlashEdge,
                    JujutsuFxScale.Of(characterBody, 4.9f), JujutsuFxScale.Weight(Coefficient));
                if (isAuthority)
                {
                    // Configured values below 1 are raised to 1, so the blow never deals less than
                    // damageStat × 14.
                    var multiplier = Mathf.Max(1f, JujutsuConfig.BlackFlashMultiplier.Value);
                    // Crit is always passed as true; the force is 4200 forward and 1200 upward.
                    int hits = GojoMeleeAttackUtility.Fire(gameObject, characterBody, GetTeam(),
                        impactPoint, HitRadius, damageStat * Coefficient * multiplier,
                        horizontal * 4200f + Vector3.up * 1200f,
                        true, DamageTypeCombo.GenericSpecial);
                    if (hits > 0)
                    {
                        // Unlike the fist and the kick, this refund does not depend on lent hands.
                        characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(12f);
                        YujiVessel.RequestReward(characterBody, hits);
                    }
                }
                // This runs on every instance, whether or not anything was hit.
                YujiSoulShake.ApplyInSphere(GetTeam(), impactPoint, HitRadius, 5f);
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
