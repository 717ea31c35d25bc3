/*
 * The close-up a domain cast holds: while pushed, the main camera faces the caster from the front at
 * a short distance, and it is put back where it was on release.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Sits on the main camera while pushed and turns it each LateUpdate to face the body.
    /// </summary>
    internal sealed class GojoFaceCamera : MonoBehaviour
    {
        const float Distance = 3.2f;
        const float Height = 0.3f;

        CharacterBody body;
        Vector3 restorePosition;
        Quaternion restoreRotation;

        /// <summary>The handle to release, or null when there is no main camera.</summary>
        internal static GojoFaceCamera Push(CharacterBody body)
        {
            var camera = Camera.main;
            if (!camera || !body) return null;
            var face = camera.gameObject.AddComponent<GojoFaceCamera>();
            face.body = body;
            face.restorePosition = camera.transform.position;
            face.restoreRotation = camera.transform.rotation;
            return face;
        }

        internal void Release()
        {
            if (!this) return;
            // LateUpdate still runs this frame, before the Destroy takes effect.
            body = null;
            transform.SetPositionAndRotation(restorePosition, restoreRotation);
            Destroy(this);
        }

        void LateUpdate()
        {
            if (!body) return;
            var forward = Vector3.ProjectOnPlane(body.characterDirection
                ? body.characterDirection.forward : body.transform.forward, Vector3.up).normalized;
            var eye = body.corePosition + Vector3.up * Height;
            transform.position = eye + forward * Distance;
            transform.rotation = Quaternion.LookRotation(eye - transform.position);
        }
    }
}
