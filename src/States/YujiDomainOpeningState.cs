/*
 * Runs the domain cast. For 2.2 s the caster is held still, with gravity off and facing fixed. The
 * field then opens once at the body's centre, and 0.4 s later the authority returns to the main
 * state. OnEnter saves the facing, suspends gravity, pushes rooted armour and announces the
 * cut-in. OnExit undoes each of these and, on the authority, refunds the skill if the seal never
 * happened.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// The shared cast for Yuji's domain: locks the caster in place, announces the cut-in, and opens
    /// the field once the cast completes.
    /// </summary>
    public abstract class YujiDomainOpeningState : BaseSkillState, IPosedState
    {
        internal const float CastDuration = 2.2f;
        internal const int SecondTierRank = 2;
        internal const int TopTierRank = 6;

        private const float Settle = 0.4f;

        private Vector3 lockedFacing;
        private bool activated;
        private bool gravitySuspended;
        private DomainCast cutIn;

        /// <summary>Each emitter's own Domain.</summary>
        protected abstract void Open(Vector3 centre);

        protected abstract Color SealColour { get; }

        protected abstract float SealRadius { get; }

        bool IPosedState.DrivesPose => true;

        GojoCpuPose IPosedState.Pose => GojoCpuPose.YujiDomain;

        float IPosedState.PosePhase => AnimationPhase;

        float IPosedState.PoseBob => 0.08f;

        float IPosedState.PosePitch => -10f;

        bool IPosedState.HoldsSlashPose => false;

        int IPosedState.PosePriority => 30;

        internal float AnimationPhase => Mathf.Clamp01(fixedAge / CastDuration);

        protected virtual string CastLogName => "Yuji domain";

        public override void OnEnter()
        {
            base.OnEnter();
            // The 2.7 s aim timer covers the cast plus the 0.4 s that follow it.
            characterBody.SetAimTimer(CastDuration + 0.5f);
            // Facing is flattened onto the ground plane; a straight-up forward gives a zero
            // vector, which LockMovement then skips.
            lockedFacing = characterDirection
                ? Vector3.ProjectOnPlane(characterDirection.forward, Vector3.up).normalized
                : Vector3.ProjectOnPlane(characterBody.transform.forward, Vector3.up).normalized;
            // Gravity is only marked as suspended if it was on, so OnExit never turns on gravity
            // that was already off.
            if (characterMotor && characterMotor.useGravity)
            {
                gravitySuspended = true;
                characterMotor.useGravity = false;
            }
            LockMovement();
            cutIn = DomainCutIn.Announce(characterBody, DomainShots.Yuji, CastDuration, isAuthority);
            // Paired with the Pop in OnExit; the ?. skips both when the body has no such
            // controller.
            RootedArmorController.Find(characterBody)?.Push();
            JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition);
            YujiAssets.PlayDomainVoice(characterBody.corePosition);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            LockMovement();
            // The activated flag makes the seal run once per state, even though the age test stays
            // true on later ticks.
            if (!activated && fixedAge >= CastDuration)
            {
                activated = true;
                cutIn?.Seal();
                Seal();
            }
            // Only the authority picks the next state.
            if (fixedAge >= CastDuration + Settle && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Seal()
        {
            Vector3 centre = characterBody.corePosition;
            Open(centre);
            DomainBarrierVisual.SpawnSeal(centre, SealColour, SealRadius, GojoTechniqueStyle.Yuji);
            int rank = DomainDepth.Rank;
            // Rank picks a tier: 6 or more gives 2, 2 to 5 gives 1, and below 2 gives 0, so rank 3
            // gives 1.
            YujiVessel.Surface(characterBody, rank >= TopTierRank ? 2
                : rank >= SecondTierRank ? 1 : 0);
            JujutsuSfxAssets.PlayMeleeHeavy(centre);
        }

        private void LockMovement()
        {
            // Movement is pinned only on the authority copy.
            if (!isAuthority)
            {
                return;
            }
            if (characterMotor)
            {
                // Zeroed on every tick rather than once, so velocity gained between ticks is
                // dropped at the next one.
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }
            // Skips a zero facing so the character is never turned toward a null direction.
            if (characterDirection && lockedFacing.sqrMagnitude > 0.01f)
            {
                characterDirection.moveVector = lockedFacing;
                characterDirection.forward = lockedFacing;
            }
        }

        public override void OnExit()
        {
            if (gravitySuspended)
            {
                gravitySuspended = false;
                if (characterMotor)
                {
                    characterMotor.useGravity = true;
                }
            }
            cutIn?.Release();
            cutIn = null;
            RootedArmorController.Find(characterBody)?.Pop();
            // Logs when a non-authority server copy ends unsealed within 0.4 s of the seal time.
            if (!activated && !isAuthority && NetworkServer.active && fixedAge >= CastDuration - 0.4f)
            {
                Plugin.Log.LogWarning(CastLogName + ": server copy exited unopened caster=joined " +
                    $"age={fixedAge:0.000}s cast={CastDuration:0.0}s " +
                    "cause=interrupt-or-race");
            }
            if (!activated && isAuthority)
            {
                // A cast that dies before it seals costs nothing: the skill is refunded.
                CursedEnergySkillDef.Refund(activatorSkillSlot);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>The Legacy Domain: the shared cast opening the legacy field.</summary>
    public sealed class YujiLegacyDomainState : YujiDomainOpeningState
    {
        protected override Color SealColour => YujiLegacyDomainField.Colour;

        protected override float SealRadius => 26f;

        protected override string CastLogName => "Yuji legacy domain";

        /// <summary>
        /// Without a YujiLegacyDomainField component nothing opens, but Seal still spawns the
        /// barrier visual and surfaces the vessel.
        /// </summary>
        protected override void Open(Vector3 centre) =>
            characterBody.GetComponent<YujiLegacyDomainField>()
                ?.Activate(centre, characterBody.damage);
    }

    /// <summary>Brief recovery after the piercing strike, then back to the main state.</summary>
    public sealed class YujiPiercingRecoveryState : BaseState, IPosedState
    {
        bool IPosedState.DrivesPose => true;

        GojoCpuPose IPosedState.Pose => GojoCpuPose.YujiPiercing;

        /// <summary>
        /// The phase is pinned at 1, so the pose is held at the end of its phase.
        /// </summary>
        float IPosedState.PosePhase => 1f;

        float IPosedState.PoseBob => 0f;

        float IPosedState.PosePitch => -6f;

        bool IPosedState.HoldsSlashPose => false;

        int IPosedState.PosePriority => 10;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // For the whole recovery, movement is slowed through the shared helper and sprinting
            // is suppressed.
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.15f);
            GojoStateUtils.NoSprintDuring(characterBody, isAuthority);
            // The authority returns to the main state after 0.22 s.
            if (fixedAge >= 0.22f && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
