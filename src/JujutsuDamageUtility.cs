/*
 * The melee damage the skill states deal: a sphere at a point (GojoMeleeAttackUtility.Fire) and a
 * capsule along a segment (JujutsuDamageUtility.FireCapsule), every hit credited to the attacker and
 * dealt through the victim's HealthComponent.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>Damage along a segment, and the enemies every melee hit is chosen from.</summary>
    internal static class JujutsuDamageUtility
    {
        /// <summary>
        /// The living bodies with a team other than <paramref name="team"/>, copied so that a kill
        /// cannot change the list while it is walked.
        /// </summary>
        internal static List<CharacterBody> LivingEnemies(TeamIndex team)
        {
            var enemies = new List<CharacterBody>();
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.teamComponent || body.teamComponent.teamIndex == team) continue;
                if (body.healthComponent && body.healthComponent.alive) enemies.Add(body);
            }
            return enemies;
        }

        internal static void Hit(CharacterBody body, GameObject attacker, GameObject inflictor,
            float damage, Vector3 force, bool crit, float procCoefficient, DamageTypeCombo damageType)
        {
            body.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damage,
                attacker = attacker,
                inflictor = inflictor,
                position = body.corePosition,
                force = force,
                crit = crit,
                procCoefficient = procCoefficient,
                damageType = damageType
            });
        }

        /// <summary>
        /// Hits every living enemy that reaches within <paramref name="radius"/> of the segment (its
        /// core within the radius plus its own radius, as the blood beam's bleed measures it), each
        /// once per <paramref name="struck"/> set, which it fills. The inflictor is the attacker unless
        /// one is given. Unless <paramref name="ignoreWalls"/>, world geometry between the segment and
        /// a body's core spares it.
        /// </summary>
        internal static void FireCapsule(GameObject attacker, TeamIndex team, Vector3 start, Vector3 end,
            float radius, float damage, Vector3 force, bool crit, float procCoefficient,
            DamageTypeCombo damageType, HashSet<HealthComponent> struck = null,
            GameObject inflictor = null, bool ignoreWalls = false)
        {
            var axis = end - start;
            foreach (var body in LivingEnemies(team))
            {
                float along = axis.sqrMagnitude < 0.0001f ? 0f
                    : Mathf.Clamp01(Vector3.Dot(body.corePosition - start, axis) / axis.sqrMagnitude);
                var closest = start + axis * along;
                var toCore = body.corePosition - closest;
                float reach = radius + body.radius;
                if (toCore.sqrMagnitude > reach * reach) continue;
                if (!ignoreWalls && Physics.Raycast(closest, toCore, toCore.magnitude,
                    LayerIndex.world.mask)) continue;
                if (struck != null && !struck.Add(body.healthComponent)) continue;
                Hit(body, attacker, inflictor ? inflictor : attacker, damage, force, crit,
                    procCoefficient, damageType);
            }
        }
    }

    /// <summary>Melee damage in a sphere.</summary>
    internal static class GojoMeleeAttackUtility
    {
        /// <summary>
        /// Hits once every living enemy of <paramref name="team"/> whose core lies within
        /// <paramref name="radius"/> of <paramref name="point"/>; returns how many it hit.
        /// </summary>
        internal static int Fire(GameObject attacker, CharacterBody attackerBody, TeamIndex team,
            Vector3 point, float radius, float damage, Vector3 force, bool crit,
            DamageTypeCombo damageType)
        {
            int hits = 0;
            foreach (var body in JujutsuDamageUtility.LivingEnemies(team))
            {
                if (body == attackerBody || (body.corePosition - point).sqrMagnitude > radius * radius)
                    continue;
                JujutsuDamageUtility.Hit(body, attacker, attacker, damage, force, crit, 1f, damageType);
                hits++;
            }
            return hits;
        }
    }
}
