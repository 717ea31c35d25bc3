/*
 * Stand-in for the game's RoR2 and KinematicCharacterController assemblies: the motor that moves a
 * body over the floor at y = 0, its facing, and its input bank.
 */
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Moves the body each FixedUpdate by its velocity, its move direction times the body's move
    /// speed and any root motion, under gravity; the feet land on the floor at y = 0, and on the
    /// ground friction slows the horizontal velocity.
    /// </summary>
    public class CharacterMotor : MonoBehaviour
    {
        public const float Gravity = 30f;
        /// <summary>From the body's centre down to its feet.</summary>
        public const float FootDepth = 1f;
        /// <summary>Horizontal deceleration on the ground, in m/s².</summary>
        public const float GroundFriction = 40f;

        public float mass = 100f;
        public bool useGravity = true;
        public Vector3 velocity;
        /// <summary>The wished walking direction; a length above 1 counts as 1.</summary>
        public Vector3 moveDirection;
        /// <summary>A displacement applied once on the next FixedUpdate.</summary>
        public Vector3 rootMotion;

        public bool isGrounded { get; private set; }
        public KinematicCharacterMotor Motor { get; } = new KinematicCharacterMotor();

        private void FixedUpdate()
        {
            float step = Time.fixedDeltaTime;
            Motor.ungroundedFor -= step;
            if (isGrounded)
            {
                Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
                float speed = flat.magnitude;
                if (speed > 0f) flat *= Mathf.Max(0f, speed - GroundFriction * step) / speed;
                velocity = new Vector3(flat.x, velocity.y, flat.z);
            }
            if (useGravity) velocity.y -= Gravity * step;

            CharacterBody body = GetComponent<CharacterBody>();
            Vector3 wish = moveDirection.sqrMagnitude > 1f ? moveDirection.normalized : moveDirection;
            Vector3 position = transform.position + (velocity + wish * (body ? body.moveSpeed : 0f)) * step + rootMotion;
            rootMotion = Vector3.zero;
            isGrounded = false;
            if (position.y <= FootDepth)
            {
                position.y = FootDepth;
                if (velocity.y <= 0f && Motor.ungroundedFor <= 0f)
                {
                    velocity.y = 0f;
                    isGrounded = true;
                }
            }
            transform.position = position;
        }
    }

    /// <summary>Turns the body (its transform, with the model under it) toward moveVector.</summary>
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;

        /// <summary>The body's facing, kept level.</summary>
        public Vector3 forward
        {
            get => transform.forward;
            set
            {
                Vector3 flat = new Vector3(value.x, 0f, value.z);
                if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            }
        }

        private void FixedUpdate()
        {
            forward = moveVector;
        }
    }

    /// <summary>What the body's controller (a player or an AI) asks for.</summary>
    public class InputBankTest : MonoBehaviour
    {
        /// <summary>A button; push its state once a frame.</summary>
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        public Vector3 moveVector;
        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState jump;

        private Vector3 aim;

        /// <summary>Normalised; the body's forward until something aims.</summary>
        public Vector3 aimDirection
        {
            get => aim.sqrMagnitude > 0f ? aim : transform.forward;
            set => aim = value.normalized;
        }

        public Vector3 aimOrigin => transform.position;

        public Ray GetAimRay()
        {
            return new Ray(aimOrigin, aimDirection);
        }
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor
    {
        internal float ungroundedFor;

        /// <summary>Keeps the character from landing for the given seconds.</summary>
        public void ForceUnground(float time = 0.1f)
        {
            ungroundedFor = time;
        }
    }
}
