/* Stand-in for the game's RoR2 assembly: health, damage, death, stun and bleed. */
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// A body's health. TakeDamage runs the On.RoR2.HealthComponent.TakeDamage hooks around the
    /// plain rule: rejected hits do nothing, a crit doubles, armour scales, the force pushes, and
    /// at zero health the body dies.
    /// </summary>
    public class HealthComponent : MonoBehaviour
    {
        /// <summary>Seconds a dead body stays before it is destroyed.</summary>
        public const float CorpseSeconds = 1f;

        public float health;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>
        /// Combined health here is health alone and full combined health is full health alone, with
        /// no shield or barrier, unlike the game, where combined health adds shield and barrier to
        /// health and the full value adds full shield.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public float combinedHealth => health;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;

        private void FixedUpdate()
        {
            CharacterBody self = body;
            if (alive && self && self.regen > 0f) Heal(self.regen * Time.fixedDeltaTime, default, false);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            On.RoR2.HealthComponent.Call(this, damageInfo);
        }

        internal void TakeDamageReal(DamageInfo damageInfo)
        {
            if (damageInfo == null || damageInfo.rejected || !alive) return;
            float damage = damageInfo.crit ? damageInfo.damage * 2f : damageInfo.damage;
            float armor = body ? body.armor : 0f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            health = Mathf.Max(0f, health - damage);
            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor) motor.velocity += damageInfo.force / motor.mass;
            if (!alive) Die(damageInfo);
        }

        private void Die(DamageInfo damageInfo)
        {
            // On death this stub puts every state machine on the object into Idle, unlike the
            // game, where CharacterDeathBehavior sets its state machine to the body's death state.
            foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>()) machine.SetNextState(new Idle());
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            GlobalEventManager.RaiseDeath(new DamageReport
            {
                damageInfo = damageInfo,
                attackerBody = attackerBody,
                attackerMaster = attackerBody ? attackerBody.master : null,
                victimBody = body,
                victimMaster = body ? body.master : null
            });
            Destroy(gameObject, CorpseSeconds);
        }

        /// <summary>Raises health up to full and returns how much it rose.</summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float healed = Mathf.Min(amount, Mathf.Max(0f, fullHealth - health));
            health += healed;
            return healed;
        }
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        /// <summary>Pushes the victim: its velocity changes by force / mass.</summary>
        public Vector3 force;
        public bool crit;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        /// <summary>A rejected hit deals nothing.</summary>
        public bool rejected;
    }

    [Flags]
    public enum DamageType
    {
        BypassArmor = 1 << 0,
        BypassBlock = 1 << 1
    }

    /// <summary>Which skill slot a hit came from.</summary>
    [Flags]
    public enum DamageSource
    {
        Primary = 1 << 0,
        Secondary = 1 << 1,
        Utility = 1 << 2,
        Special = 1 << 3
    }

    /// <summary>A damage type together with the skill slot it came from.</summary>
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo { damageSource = DamageSource.Primary };
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo { damageSource = DamageSource.Secondary };
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo { damageSource = DamageSource.Utility };
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo { damageSource = DamageSource.Special };

        public static explicit operator DamageTypeCombo(DamageType damageType)
        {
            return new DamageTypeCombo { damageType = damageType };
        }

        public static DamageTypeCombo operator |(DamageTypeCombo left, DamageTypeCombo right)
        {
            return new DamageTypeCombo
            {
                damageType = left.damageType | right.damageType,
                damageSource = left.damageSource | right.damageSource
            };
        }
    }

    /// <summary>Which procs a hit already came through; nothing procs here.</summary>
    public struct ProcChainMask
    {
    }

    /// <summary>Who killed whom.</summary>
    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody attackerBody;
        public CharacterMaster attackerMaster;
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onCharacterDeathGlobal;

        internal static void RaiseDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        /// <summary>
        /// Puts the body's "Body" machine into a StunState for the duration, or lengthens a
        /// running stun.
        /// </summary>
        public static void SetStunOnObject(GameObject target, float duration)
        {
            HealthComponent health = target ? target.GetComponent<HealthComponent>() : null;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(target, "Body");
            if (!machine || health && !health.alive) return;
            if (machine.state is StunState stun)
                stun.stunDuration = Mathf.Max(stun.stunDuration, stun.fixedAge + duration);
            else
                machine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
        }
    }

    /// <summary>
    /// Damage over time on a victim. A bleed deals BleedCoefficient of the attacker's damage
    /// (taken when inflicted, times the multiplier) every TickSeconds until its duration runs out.
    /// </summary>
    public class DotController : MonoBehaviour
    {
        public const float TickSeconds = 0.25f;
        public const float BleedCoefficient = 0.2f;

        public enum DotIndex
        {
            Bleed
        }

        private sealed class Stack
        {
            public GameObject attacker;
            public float damage;
            public float left;
            public float untilTick = TickSeconds;
        }

        private readonly List<Stack> stacks = new List<Stack>();

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox,
            DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f)
        {
            HealthComponent health = victimObject ? victimObject.GetComponent<HealthComponent>() : null;
            if (!health || !health.alive) return;
            CharacterBody attacker = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
            DotController dots = victimObject.GetComponent<DotController>();
            if (!dots) dots = victimObject.AddComponent<DotController>();
            dots.stacks.Add(new Stack
            {
                attacker = attackerObject,
                damage = (attacker ? attacker.damage : 0f) * BleedCoefficient * damageMultiplier,
                left = duration
            });
        }

        private void FixedUpdate()
        {
            HealthComponent health = GetComponent<HealthComponent>();
            for (int i = stacks.Count - 1; i >= 0; i--)
            {
                Stack stack = stacks[i];
                stack.left -= Time.fixedDeltaTime;
                stack.untilTick -= Time.fixedDeltaTime;
                if (stack.untilTick <= 0f && health && health.alive)
                {
                    stack.untilTick += TickSeconds;
                    health.TakeDamage(new DamageInfo
                    {
                        damage = stack.damage,
                        attacker = stack.attacker,
                        position = transform.position,
                        procCoefficient = 0f
                    });
                }
                if (stack.left <= 0f) stacks.RemoveAt(i);
            }
        }
    }
}
