/*
 * Computes Piercing Blood's recharge interval so that max health beyond what base and per-level
 * health alone would give shortens it linearly toward a 2 s floor, reached at three times that
 * natural value.
 */
using GojoSatoruMod;
using GojoSatoruMod.Components;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Piercing Blood, with a cooldown floor. Its cooldown shortens as max health
    /// grows past the natural value, down to the floor at the given multiple.
    /// </summary>
    public sealed class YujiPiercingBloodSkillDef : CursedEnergySkillDef
    {
        internal const float FloorSeconds = 2f;
        internal const float FloorAtHealthMultiple = 3f;

        public override float GetRechargeInterval(GenericSkill skillSlot)
        {
            float natural = base.GetRechargeInterval(skillSlot);
            CharacterBody body = skillSlot ? skillSlot.characterBody : null;
            if (!body || natural <= 0f)
            {
                return natural;
            }

            float level = Mathf.Max(body.level - 1f, 0f);
            float naturalMaxHealth = body.baseMaxHealth + body.levelMaxHealth * level;
            if (naturalMaxHealth <= 0f)
            {
                return natural;
            }

            // This is the ratio of the base-class interval to the configured one, so other
            // cooldown changes scale the floor too. Example with ratio 1 and a 7 s base: twice
            // natural health gives progress 0.5 and 4.5 s, and three times or more gives 2 s.
            float cooldownScale = natural / Mathf.Max(baseRechargeInterval, 0.0001f);
            float healthMultiple = body.maxHealth / naturalMaxHealth;
            float progress = Mathf.InverseLerp(1f, FloorAtHealthMultiple, healthMultiple);
            return Mathf.Lerp(natural, FloorSeconds * cooldownScale, progress);
        }
    }
}
