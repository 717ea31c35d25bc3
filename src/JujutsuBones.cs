/*
 * Finds bones of the mixamo rig under a body's model by name.
 */
using UnityEngine;

namespace GojoSatoruMod
{
    internal static class JujutsuBones
    {
        internal const string Prefix = "mixamorig:";

        /// <summary>The bone named Prefix + name under the body's model, or null.</summary>
        internal static Transform Find(CharacterBody body, string name)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!model)
            {
                return null;
            }
            foreach (Transform bone in model.GetComponentsInChildren<Transform>(true))
            {
                if (bone.name == Prefix + name)
                {
                    return bone;
                }
            }
            return null;
        }

        /// <summary>The left and right hand bones; false unless both are there.</summary>
        internal static bool TryFindHands(CharacterBody body, out Transform left, out Transform right)
        {
            left = Find(body, "LeftHand");
            right = Find(body, "RightHand");
            return left && right;
        }
    }
}
