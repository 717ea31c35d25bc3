/*
 * Poses the body's mixamo rig procedurally, with no animation clips. Every LateUpdate puts the
 * bones back at rest, then applies a running punch (the chosen arm driven forward, peaking at the
 * hit phase, the chest turned into it), a running spin kick (the hips turning once, a leg swept
 * round to point ahead at the hit phase) and the named pose of the highest-priority running state
 * that implements IPosedState.
 */
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>The procedural animator of a body's rig.</summary>
    internal sealed class GojoModelAnimator : MonoBehaviour
    {
        private const float TwistDegrees = 18f;
        private const float TwistPerComboStep = 8f;

        private CharacterBody body;
        private EntityStateMachine[] machines;
        private Transform hips;
        private Transform spine;
        private Transform leftArm;
        private Transform rightArm;
        private Transform rightUpLeg;
        private Transform[] bones;
        private Quaternion[] restRotations;
        private Vector3 hipsRest;

        private float punchStart = -1f;
        private float punchDuration;
        private float punchHit;
        private bool punchRight;
        private int punchStep;
        private float kickStart = -1f;
        private float kickDuration;
        private float kickHit;

        internal static GojoModelAnimator Find(CharacterBody body) =>
            body ? body.GetComponent<GojoModelAnimator>() : null;

        internal void TriggerPunch(bool rightHand, float duration, int comboStep, float hitPhase)
        {
            punchStart = Time.time;
            punchDuration = duration;
            punchHit = hitPhase;
            punchRight = rightHand;
            punchStep = comboStep;
        }

        internal void TriggerSpinKick(float duration, float hitPhase)
        {
            kickStart = Time.time;
            kickDuration = duration;
            kickHit = hitPhase;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            machines = GetComponents<EntityStateMachine>();
        }

        private bool Resolve()
        {
            if (bones != null)
            {
                return true;
            }
            hips = JujutsuBones.Find(body, "Hips");
            spine = JujutsuBones.Find(body, "Spine");
            leftArm = JujutsuBones.Find(body, "LeftArm");
            rightArm = JujutsuBones.Find(body, "RightArm");
            rightUpLeg = JujutsuBones.Find(body, "RightUpLeg");
            if (!hips || !spine || !leftArm || !rightArm || !rightUpLeg)
            {
                return false;
            }
            bones = new[] { hips, spine, leftArm, rightArm, rightUpLeg };
            restRotations = new Quaternion[bones.Length];
            for (int index = 0; index < bones.Length; index++)
            {
                restRotations[index] = bones[index].localRotation;
            }
            hipsRest = hips.localPosition;
            return true;
        }

        private void LateUpdate()
        {
            if (!Resolve())
            {
                return;
            }
            for (int index = 0; index < bones.Length; index++)
            {
                bones[index].localRotation = restRotations[index];
            }
            hips.localPosition = hipsRest;

            // The figure faces its model base's forward (the model itself may be turned to face it).
            Transform model = body.modelLocator.modelTransform;
            Vector3 forward = model.parent ? model.parent.forward : transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);

            PoseState(forward, right);
            float now = Time.time;
            if (kickStart >= 0f && now < kickStart + kickDuration)
            {
                float t = (now - kickStart) / kickDuration;
                hips.rotation = Quaternion.AngleAxis(360f * t, Vector3.up) * hips.rotation;
                // The leg sweeps round with the turn and points ahead at the hit.
                Aim(rightUpLeg, Quaternion.AngleAxis(360f * (t - kickHit), Vector3.up) * forward, Peak(t, kickHit));
            }
            else if (punchStart >= 0f && now < punchStart + punchDuration)
            {
                float amount = Peak((now - punchStart) / punchDuration, punchHit);
                float twist = (TwistDegrees + TwistPerComboStep * punchStep) * amount;
                spine.rotation = Quaternion.AngleAxis(punchRight ? -twist : twist, Vector3.up) * spine.rotation;
                Aim(punchRight ? rightArm : leftArm, forward, amount);
            }
        }

        // The pose of the running state with the highest priority that drives one.
        private void PoseState(Vector3 forward, Vector3 right)
        {
            IPosedState pose = null;
            foreach (EntityStateMachine machine in machines)
            {
                if (machine && machine.state is IPosedState posed && posed.DrivesPose
                    && (pose == null || posed.PosePriority > pose.PosePriority))
                {
                    pose = posed;
                }
            }
            if (pose == null)
            {
                return;
            }
            float phase = Mathf.Clamp01(pose.PosePhase);
            float rise = Mathf.Clamp01(phase * 3f);
            hips.position += Vector3.up * pose.PoseBob * Mathf.Sin(phase * Mathf.PI * 2f);
            spine.rotation = Quaternion.AngleAxis(pose.PosePitch, right) * spine.rotation;
            switch (pose.Pose)
            {
                case GojoCpuPose.Domain:
                    // Both hands brought up before the chest for the sign.
                    Aim(leftArm, forward + Vector3.up * 0.4f, rise);
                    Aim(rightArm, forward + Vector3.up * 0.4f, rise);
                    break;
                case GojoCpuPose.PiercingBlood:
                    // Both hands pushed out together along the lance.
                    Aim(leftArm, forward, rise);
                    Aim(rightArm, forward, rise);
                    break;
                case GojoCpuPose.DivergentImpact:
                    // The right fist raised overhead, then driven down in front.
                    Aim(rightArm, Vector3.Slerp(Vector3.up, forward - Vector3.up * 0.6f, phase), 1f);
                    break;
            }
            if (pose.HoldsSlashPose)
            {
                Aim(rightArm, right, 1f);
            }
        }

        // Turns a limb's first bone so the limb points along direction, by amount (0..1).
        private static void Aim(Transform limb, Vector3 direction, float amount)
        {
            if (limb.childCount == 0 || amount <= 0f)
            {
                return;
            }
            Quaternion turn = Quaternion.FromToRotation(limb.GetChild(0).position - limb.position, direction);
            limb.rotation = Quaternion.Slerp(Quaternion.identity, turn, amount) * limb.rotation;
        }

        // Rises from 0 to 1 at the hit phase, then falls back to 0 at the end.
        private static float Peak(float t, float hit)
        {
            hit = Mathf.Clamp(hit, 0.01f, 0.99f);
            return Mathf.Clamp01(t < hit ? t / hit : (1f - t) / (1f - hit));
        }
    }
}
