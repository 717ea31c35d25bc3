/*
 * Runs one spinning kick. On entry it sets a duration scaled by attack speed, triggers the spin
 * animation and gathers colour at the body; the first fixed tick past HitPhase fires a single blow
 * in front of the body. Reach, radius and damage grow while the cursed hands are engaged, and the
 * authority rolls the Black Flash at the moment of the blow rather than on entry. A connecting hit
 * launches targets mostly upward, plays the heavy sound and motes, refunds energy only without
 * lent hands, and requests the reward when the flash lands. The authority returns to the main
 * state once the duration has passed.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// The Manji Kick: a spinning kick along the aim that launches what it
    /// strikes upward, with its own Black Flash roll.
    /// </summary>
    public sealed class YujiManjiKickState : BaseSkillState
    {
        /// <summary>
        /// Lent hands multiply this by 1.3 to 8.84, and a landed flash multiplies it again by its
        /// prepared multiplier.
        /// </summary>
        internal const float Coefficient = 6.8f;

        /// <summary>
        /// At attack speed 1 the duration is 0.85 s, and the kick fires at about 0.357 s.
        /// </summary>
        const float HitPhase = 0.42f;
        float duration;
        Vector3 aimDirection;
        bool kicked;
        bool lentHands;

        public override void OnEnter()
        {
            base.OnEnter();
            lentHands = YujiSukunaHands.Engaged(characterBody);
            duration = 0.85f / Mathf.Max(0.1f, attackSpeedStat);
            aimDirection = GetAimRay().direction.normalized;
            characterBody.SetAimTimer(duration + 0.2f);
            var animator = GojoModelAnimator.Find(characterBody);
            if (animator) animator.TriggerSpinKick(duration, HitPhase);

            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);
            YujiFx.Gather(characterBody.transform,
                lentHands ? YujiSukunaHands.Cursed : YujiLanguage.Colour,
                JujutsuFxScale.Of(characterBody, 0.4f), duration * HitPhase);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.5f);
            // The kicked flag keeps this to one blow per state.
            if (!kicked && fixedAge >= duration * HitPhase)
            {
                kicked = true;
                var horizontal = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
                if (horizontal.sqrMagnitude < 0.01f) horizontal = characterBody.transform.forward;
                // The blow lands 2.2 units ahead, or 4.18 with lent hands.
                var point = characterBody.corePosition + horizontal * 2.2f
                    * (lentHands ? 1.9f : 1f);
                var widen = lentHands ? 1.55f : 1f;
                var weight = lentHands ? 1.3f : 1f;
                if (JujutsuConfig.DrawBasicAttackEffects)
                    JujutsuImpact.Strike(point, horizontal,
                        lentHands ? YujiSukunaHands.Cursed : YujiLanguage.Colour,
                        JujutsuFxScale.Of(characterBody, 1.4f * widen),
                        JujutsuFxScale.Weight(Coefficient * weight));
                else JujutsuFxShake.Directional(point, horizontal,
                    JujutsuFxScale.Weight(Coefficient * weight));
                if (isAuthority)
                {
                    // This is rolled only on the authority, and nothing is announced beforehand,
                    // so Land is always given the name.
                    var flash = BlackFlash.Roll(2f, characterBody);
                    // The radius is 3.6, or 5.58 with lent hands. The force is 1700 along the flat
                    // aim and 3200 upward, which makes up the launch.
                    int hits = GojoMeleeAttackUtility.Fire(gameObject, characterBody,
                        GetTeam(), point, 3.6f * widen,
                        damageStat * Coefficient * weight * flash.Multiplier,
                        horizontal * 1700f + Vector3.up * 3200f,
                        RollCrit() || flash.Landed, DamageTypeCombo.GenericSecondary);
                    if (hits > 0)
                    {
                        if (flash.Landed)
                        {
                            BlackFlash.Land(point,
                                "Yuji", true);
                            YujiFx.Flash(characterBody, point, horizontal,
                                JujutsuFxScale.Of(characterBody, 0.9f * widen));
                        }
                        JujutsuSfxAssets.PlayMeleeHeavy(point);
                        JujutsuMotes.Burst(point, Vector3.up,
                            lentHands ? YujiSukunaHands.Cursed : YujiLanguage.Colour,
                            JujutsuFxScale.Of(characterBody, 2f * widen));
                        // Kicks with lent hands refund no energy.
                        if (!lentHands)
                            characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(12f);
                        if (flash.Landed) YujiVessel.RequestReward(characterBody, hits);
                    }
                }
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
