/*
 * Marks laid on the ground: a dark scar ring on the floor under a point, lasting its seconds and,
 * when asked, fading out over them. Lay, the flat ring under every ground mark, is shared with
 * the domain's ring and seal.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxScorch
    {
        /// <summary>
        /// How far below a point Mark looks for the floor, beyond the scar's own radius.
        /// </summary>
        private const float FloorReach = 3f;
        /// <summary>
        /// Height above the surface at which a ring lies, so it does not flicker into the floor.
        /// </summary>
        private const float Lift = 0.04f;
        private const float Charring = 0.75f;
        private static readonly Color Clear = new Color(1f, 1f, 1f, 0f);

        /// <summary>
        /// A scar on the floor below point; none when there is no floor within reach.
        /// </summary>
        internal static void Mark(Vector3 point, Color colour, float radius, float seconds, bool fade)
        {
            if (FindFloor(point, radius + FloorReach, out Vector3 floor))
            {
                Scar(floor, Vector3.up, colour, radius, seconds, fade);
            }
        }

        /// <summary>
        /// A scar on the surface with this normal, charred from colour, counted against the
        /// fragment budget; refused without dark drawing or budget.
        /// </summary>
        internal static void Scar(Vector3 point, Vector3 normal, Color colour, float radius, float seconds, bool fade)
        {
            if (radius <= 0f || seconds <= 0f || !JujutsuFxMaterials.CanDrawDark
                || JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Fragments, 1) < 1)
            {
                return;
            }

            Color tint = Color.Lerp(colour, Color.black, Charring);
            Material material = JujutsuFxMaterials.CreateBlendedMaterial("matJujutsuScorch", tint, null);
            GameObject item = Lay("JujutsuScorch", point, normal, material, radius * 0.05f, radius, 0.38f, seconds);

            if (!item)
            {
                return;
            }

            JujutsuFxBudget.Register(item, JujutsuFxBudget.Kind.Fragments);

            if (fade)
            {
                JujutsuFxSequence.Run(seconds).While(delegate (float t)
                {
                    JujutsuFxMaterials.SetEnvelope(material, tint, 1f - JujutsuEase.InCubic(t));
                });
            }
        }

        /// <summary>
        /// A ring from inner to outer lying on the surface with this normal in the material,
        /// destroyed with its mesh after seconds; null (and nothing made) without a material.
        /// </summary>
        internal static GameObject Lay(string name, Vector3 point, Vector3 normal, Material material,
            float inner, float outer, float roughness, float seconds)
        {
            if (!material)
            {
                return null;
            }

            GameObject item = JujutsuFxMesh.Object(name, out Mesh mesh, out MeshRenderer renderer);
            item.transform.SetPositionAndRotation(point + normal * Lift,
                Quaternion.FromToRotation(Vector3.up, normal));
            JujutsuFxMesh.Ring(mesh, inner, outer, Clear, Color.white, Clear, 64, roughness,
                UnityEngine.Random.Range(0, 1 << 20), null);
            renderer.sharedMaterial = material;
            JujutsuFxMaterials.Claim(item, material);
            UnityEngine.Object.Destroy(item, seconds);
            UnityEngine.Object.Destroy(mesh, seconds);
            return item;
        }

        /// <summary>
        /// The floor under a point within reach, or the point itself when there is none.
        /// </summary>
        internal static bool FindFloor(Vector3 point, float reach, out Vector3 floor)
        {
            bool found = Physics.Raycast(point + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit,
                reach + 0.1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            floor = found ? hit.point : point;
            return found;
        }
    }
}
