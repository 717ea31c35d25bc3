/*
 * Extra armour while a rooted cast holds the body still. Push and Pop count the casts holding it;
 * the armour is added by a RecalculateStats hook installed once, and the stats are marked dirty
 * whenever it comes or goes.
 */
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>Adds Armor to the body while at least one Push is not yet popped.</summary>
    internal sealed class RootedArmorController : MonoBehaviour
    {
        internal const float Armor = 100f;

        private static bool hooked;

        private CharacterBody body;
        private int pushes;

        internal static RootedArmorController Find(CharacterBody body) =>
            body ? body.GetComponent<RootedArmorController>() : null;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (!hooked)
            {
                hooked = true;
                On.RoR2.CharacterBody.RecalculateStats += AddArmor;
            }
        }

        internal void Push()
        {
            if (pushes++ == 0 && body) body.MarkAllStatsDirty();
        }

        internal void Pop()
        {
            if (pushes > 0 && --pushes == 0 && body) body.MarkAllStatsDirty();
        }

        private static void AddArmor(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);
            RootedArmorController rooted = Find(self);
            if (rooted && rooted.pushes > 0)
            {
                self.armor += Armor;
            }
        }
    }
}
