/* Stand-in for the game's RoR2 assembly: skill definitions, families, skill slots and the skill locator. */
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>What a skill does: the state it starts, on which machine, and its stock and recharge.</summary>
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        /// <summary>The main state executes it only on the frame its button is pressed.</summary>
        public bool mustKeyPress;

        /// <summary>Ready with a stock left.</summary>
        public virtual bool IsReady(GenericSkill skillSlot)
        {
            return skillSlot.stock > 0;
        }

        /// <summary>Starts the activation state on the slot's machine and spends one stock.</summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityState state = (EntityState)Activator.CreateInstance(activationState.stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
            skillSlot.DeductStock(1);
        }

        public virtual float GetRechargeInterval(GenericSkill skillSlot)
        {
            return baseRechargeInterval;
        }
    }

    /// <summary>The skills a slot can hold; the loadout picks one variant.</summary>
    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    /// <summary>
    /// A skill slot on a body: holds the current SkillDef (the family's default variant unless
    /// the loadout names another), its stock, and the recharge that refills it each FixedUpdate.
    /// </summary>
    public class GenericSkill : MonoBehaviour
    {
        /// <summary>The loadout's key for this slot.</summary>
        public string skillName;
        public SkillFamily _skillFamily;

        public int stock;

        private float rechargeStopwatch;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine =>
            skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public float finalRechargeInterval => skillDef ? skillDef.GetRechargeInterval(this) : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);

        private void Awake()
        {
            if (skillFamily) SetBaseSkill(skillFamily.defaultSkillDef);
        }

        private void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            stock++;
        }

        public void SetBaseSkill(SkillDef newSkillDef)
        {
            skillDef = newSkillDef;
            stock = maxStock;
            rechargeStopwatch = 0f;
        }

        /// <summary>Executes when the def is ready and the machine has no state pending and lets its priority in.</summary>
        public bool ExecuteIfReady()
        {
            EntityStateMachine machine = stateMachine;
            if (!skillDef || !skillDef.IsReady(this) || !machine || machine.hasPendingState
                || !machine.CanInterruptState(skillDef.interruptPriority))
                return false;
            skillDef.OnExecute(this);
            return true;
        }

        public void AddOneStock()
        {
            stock = Mathf.Min(maxStock, stock + 1);
        }

        public void DeductStock(int count)
        {
            stock = Mathf.Max(0, stock - count);
        }

    }

    /// <summary>The body's four main skill slots.</summary>
    public class SkillLocator : MonoBehaviour
    {
        /// <summary>The passive shown beside the skills; it runs nothing itself.</summary>
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
    }

    /// <summary>What unlocks a skill or skin; everything is unlocked here.</summary>
    public class UnlockableDef : ScriptableObject
    {
    }
}
