/*
 * Applies a server-side shaken state that strips a body's buffs and stops its health from rising.
 * Apply attaches the component, or reuses one already there, and clears the timed stacks of every
 * non-debuff buff. ApplyInSphere does the same for every body in range that is not on the given
 * team. While attached, FixedUpdate clips health to the lowest value seen. The component removes
 * itself when the body dies or the time runs out.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class YujiSoulShake : MonoBehaviour
    {
        internal const float Seconds = 5f;

        private HealthComponent health;
        private float expiresAt;
        private float ceiling;

        // Shakes every body in the sphere that is not on the given team.
        internal static void ApplyInSphere(TeamIndex team, Vector3 centre, float radius, float seconds = Seconds)
        {
            if (!NetworkServer.active) return;
            var roster = CharacterBody.readOnlyInstancesList;
            if (roster == null) return;
            float radiusSqr = radius * radius;
            for (int index = 0; index < roster.Count; index++)
            {
                var other = roster[index];
                if (!other || other.teamComponent == null || other.teamComponent.teamIndex == team) continue;
                if ((other.corePosition - centre).sqrMagnitude > radiusSqr) continue;
                Apply(other, seconds);
            }
        }

        internal static void Apply(CharacterBody body, float seconds = Seconds)
        {
            if (!body || !NetworkServer.active || !body.healthComponent || !body.healthComponent.alive) return;
            var controller = body.gameObject.GetComponent<YujiSoulShake>();
            if (!controller)
            {
                controller = body.gameObject.AddComponent<YujiSoulShake>();
                controller.health = body.healthComponent;
                // The ceiling is set only when the component is first added; a repeat application
                // keeps the lower ceiling already tracked.
                controller.ceiling = body.healthComponent.health;
            }
            // Taking the later time means a short second application never cuts a longer one
            // short.
            controller.expiresAt = Mathf.Max(controller.expiresAt, Time.time + seconds);

            // Strip the target's own buffs (not debuffs).
            for (int index = 0; index < BuffCatalog.buffCount; index++)
            {
                var buffIndex = (BuffIndex)index;
                var def = BuffCatalog.GetBuffDef(buffIndex);
                if (def != null && !def.isDebuff && body.GetBuffCount(buffIndex) > 0)
                    body.ClearTimedBuffs(buffIndex);
            }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (!health || !health.alive || Time.time >= expiresAt)
            {
                Destroy(this);
                return;
            }
            // While shaken, health may only fall: damage lowers the ceiling, and any
            // healing above it is clipped back down.
            if (health.health < ceiling) { ceiling = health.health; return; }
            if (health.health > ceiling) health.health = ceiling;
        }
    }
}
