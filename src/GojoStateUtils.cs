/*
 * Movement helpers the skill states call each tick: slowing the walk while a blow plays, carrying
 * the body into the blow, cancelling the sprint, and the floor point under the aim.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>Movement shared by the skill states; each acts on the authority only.</summary>
    internal static class GojoStateUtils
    {
        /// <summary>Scales this tick's walk by <paramref name="factor"/>.</summary>
        internal static void SlowMovementDuringAttack(CharacterMotor motor, bool isAuthority, float factor)
        {
            if (isAuthority && motor) motor.moveDirection *= factor;
        }

        /// <summary>
        /// Pushes the body along the flat <paramref name="direction"/> at <paramref name="speed"/>
        /// until <paramref name="peakPhase"/> of <paramref name="duration"/>. With
        /// <paramref name="easeOut"/> the push fades to nothing at the peak; without, it holds full
        /// speed until then.
        /// </summary>
        internal static void CarryIntoBlow(CharacterMotor motor, bool isAuthority, Vector3 direction,
            float speed, float age, float duration, float peakPhase, bool easeOut = true)
        {
            float peak = duration * peakPhase;
            if (!isAuthority || !motor || age >= peak) return;
            var flat = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            if (easeOut) speed *= 1f - age / peak;
            motor.rootMotion += flat * (speed * Time.fixedDeltaTime);
        }

        internal static void NoSprintDuring(CharacterBody body, bool isAuthority)
        {
            if (isAuthority && body) body.isSprinting = false;
        }

        /// <summary>
        /// Where the aim meets the world within <paramref name="maxDistance"/>, else the point that
        /// far along it.
        /// </summary>
        internal static Vector3 FindAimPoint(Ray aimRay, float maxDistance)
            => Physics.Raycast(aimRay, out var hit, maxDistance, LayerIndex.world.mask)
                ? hit.point : aimRay.GetPoint(maxDistance);
    }
}
