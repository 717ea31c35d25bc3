/*
 * Hitstop: the body's model animator is paused for a moment, so the pose holds on the blow, and
 * when asked the body's motor is held still too. Holds on the same body extend each other.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxHitStop
    {
        /// <summary>
        /// Freezes the body's pose for seconds; with motor, its velocity is zeroed every fixed
        /// step as well. A null or destroyed body is ignored.
        /// </summary>
        internal static void Hold(CharacterBody body, float seconds, bool motor = false)
        {
            if (!body || seconds <= 0f)
            {
                return;
            }

            Stop stop = body.GetComponent<Stop>();

            if (!stop)
            {
                stop = body.gameObject.AddComponent<Stop>();
                stop.animator = GojoModelAnimator.Find(body);
                stop.motor = body.characterMotor;
            }

            stop.until = Mathf.Max(stop.until, Time.time + seconds);
            stop.holdMotor |= motor;

            if (stop.animator)
            {
                stop.animator.enabled = false;
            }
        }

        // Lives on the body while the hold lasts; removing it lets the animator run again.
        private sealed class Stop : MonoBehaviour
        {
            internal GojoModelAnimator animator;
            internal CharacterMotor motor;
            internal bool holdMotor;
            internal float until;

            private void FixedUpdate()
            {
                if (holdMotor && motor)
                {
                    motor.velocity = Vector3.zero;
                }
            }

            private void Update()
            {
                if (Time.time >= until)
                {
                    Destroy(this);
                }
            }

            private void OnDestroy()
            {
                if (animator)
                {
                    animator.enabled = true;
                }
            }
        }
    }
}
