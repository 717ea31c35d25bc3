/*
 * Keeps an effect quad turned to the main camera, spinning about the view axis. It sets only the
 * rotation: the scale belongs to whoever sizes the quad.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal sealed class JujutsuBillboard : MonoBehaviour
    {
        /// <summary>
        /// Degrees per second about the view axis; negative spins the other way.
        /// </summary>
        internal float spin;

        private float angle;

        private void LateUpdate()
        {
            angle = Mathf.Repeat(angle + spin * Time.deltaTime, 360f);
            Camera camera = Camera.main;

            if (camera)
            {
                transform.rotation = camera.transform.rotation * Quaternion.Euler(0f, 0f, angle);
            }
        }
    }
}
