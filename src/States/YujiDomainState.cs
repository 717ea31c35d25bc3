/*
 * Runs a stand-still domain cast. On entry it turns gravity off, records a flat facing, pushes the
 * face camera and the rooted armour, and plays the whoosh and the voice. On every fixed tick the
 * authority zeroes velocity and root motion and re-applies that facing. When fixedAge reaches
 * CastDuration the field opens once at the body's core position, and the authority returns to the
 * main state on the same tick. OnExit undoes the gravity change, the camera push and the armour
 * push, so a cast cut short by a PrioritySkill interrupt still restores them.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// The domain cast: the caster stands still for all of it, facing locked
    /// and gravity off, and the field opens where he stood when the cast ends.
    /// </summary>
    public sealed class YujiDomainState : BaseSkillState, IPosedState
    {
        /// <summary>
        /// The field opens on the first fixed tick at or after 2.2 s, and the aim timer set in
        /// OnEnter runs 0.5 s past that point.
        /// </summary>
        internal const float CastDuration = 2.2f;

        Vector3 lockedFacing;
        bool activated;
        bool gravitySuspended;
        Components.GojoFaceCamera faceCamera;

        bool IPosedState.DrivesPose => true;
        GojoCpuPose IPosedState.Pose => GojoCpuPose.Domain;
        /// <summary>
        /// The phase rises linearly from 0 to 1 over the cast; for example, at a fixedAge of 1.1 s
        /// it reads 0.5.
        /// </summary>
        float IPosedState.PosePhase => AnimationPhase;
        float IPosedState.PoseBob => 0.08f;
        float IPosedState.PosePitch => -10f;
        bool IPosedState.HoldsSlashPose => false;
        int IPosedState.PosePriority => 30;

        /// <summary>Cast progress from 0 to 1, driven by <c>fixedAge</c>.</summary>
        internal float AnimationPhase => Mathf.Clamp01(fixedAge / CastDuration);

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(CastDuration + 0.5f);
            // The facing is flattened onto the horizontal plane. A forward that points straight up
            // or down normalizes to zero, and LockMovement then skips re-applying it.
            lockedFacing = characterDirection
                ? Vector3.ProjectOnPlane(characterDirection.forward, Vector3.up).normalized
                : Vector3.ProjectOnPlane(characterBody.transform.forward, Vector3.up).normalized;
            // Gravity is suspended for the cast and released however it ends.
            if (characterMotor && characterMotor.useGravity)
            {
                // This is set only when this state turned gravity off itself, so OnExit never
                // switches on gravity that was already off before the cast.
                gravitySuspended = true;
                characterMotor.useGravity = false;
            }
            LockMovement();
            // The cast holds the focused camera too.
            if (isAuthority) faceCamera = GojoSatoruMod.Components.GojoFaceCamera.Push(characterBody);
            // Every Push here is matched by the Pop in OnExit.
            RootedArmorController.Find(characterBody)?.Push();
            JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition);
            if (YujiAssets.DomainVoice is object)
                GojoAssets.PlayAttackSound(YujiAssets.DomainVoice, characterBody.corePosition,
                    1f, 0f, "Yuji", false, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            LockMovement();
            // The activated flag keeps the opening to one call, because fixedAge stays past
            // CastDuration on every later tick until the state is replaced.
            if (!activated && fixedAge >= CastDuration)
            {
                activated = true;
                Open();
            }
            // Only the authority leaves the state, but every instance runs Open under the same
            // condition.
            if (fixedAge >= CastDuration && isAuthority) outer.SetNextStateToMain();
        }

        void Open()
        {
            var centre = characterBody.corePosition;
            characterBody.GetComponent<YujiDomainField>()?.Activate(centre);
            DomainBarrierVisual.SpawnSeal(centre, YujiDomainField.Colour, 26f, GojoTechniqueStyle.Sukuna);
            // The reinforced body surfaces in three bands by domain rank.
            var rank = DomainDepth.Rank;
            // Rank 6 or above gives band 2, ranks 2 to 5 give band 1, and anything lower gives
            // band 0; for example, rank 4 gives 1.
            YujiVessel.Surface(characterBody, rank >= 6 ? 2 : rank >= 2 ? 1 : 0);
            JujutsuSfxAssets.PlayMeleeHeavy(centre);
        }

        void LockMovement()
        {
            // Only the authority pins movement and facing; other instances leave the motor alone.
            if (!isAuthority) return;
            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }
            if (characterDirection && lockedFacing.sqrMagnitude > 0.01f)
            {
                characterDirection.moveVector = lockedFacing;
                characterDirection.forward = lockedFacing;
            }
        }

        /// <summary>
        /// Release gravity however the cast ENDS - interruption included.
        /// </summary>
        public override void OnExit()
        {
            if (gravitySuspended)
            {
                gravitySuspended = false;
                if (characterMotor) characterMotor.useGravity = true;
            }
            // Only the authority pushed the camera, so on other instances faceCamera stays null
            // and this step is skipped.
            if (faceCamera != null) { faceCamera.Release(); faceCamera = null; }
            RootedArmorController.Find(characterBody)?.Pop();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
            => InterruptPriority.PrioritySkill;
    }
}
