/*
 * Stand-in for the game's RoR2 assembly: entity state machines and the EntityStates namespace
 * (the base states, the character's main state, idle and stun).
 */
using System;
using EntityStates;
using RoR2;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Runs one state at a time: OnEnter, FixedUpdate, Update, OnExit. A next state is entered at
    /// the start of the next FixedUpdate, or at the end of the FixedUpdate that set it.
    /// </summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        /// <summary>The state entered on Start; the main state when unset.</summary>
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        private EntityState nextState;

        public EntityState state { get; private set; }
        internal bool hasPendingState => nextState != null;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == customName) return machine;
            }
            return null;
        }

        private void Start()
        {
            Type first = initialStateType.stateType ?? mainStateType.stateType ?? typeof(Idle);
            SetState((EntityState)Activator.CreateInstance(first));
        }

        private void FixedUpdate()
        {
            EnterNextState();
            state?.FixedUpdate();
            EnterNextState();
        }

        private void Update()
        {
            state?.Update();
        }

        private void EnterNextState()
        {
            if (nextState == null) return;
            EntityState next = nextState;
            nextState = null;
            SetState(next);
        }

        private void SetState(EntityState newState)
        {
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState((EntityState)Activator.CreateInstance(mainStateType.stateType ?? typeof(Idle)));
        }

        /// <summary>True when the pending (or else the running) state lets the priority in.</summary>
        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }
    }
}

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Stun,
        Frozen
    }

    /// <summary>A state type as stored on a machine or a skill.</summary>
    public struct SerializableEntityStateType
    {
        public Type stateType;

        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }
    }

    /// <summary>A state of an EntityStateMachine; the components are those of the machine's object.</summary>
    public class EntityState
    {
        public EntityStateMachine outer;
        /// <summary>Seconds in this state, counted in FixedUpdate.</summary>
        public float fixedAge;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected bool isAuthority => true;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();

        public virtual void OnEnter()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
        }

        public virtual void OnExit()
        {
        }

        /// <summary>The lowest priority that may replace this state.</summary>
        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        protected Ray GetAimRay()
        {
            InputBankTest bank = inputBank;
            return bank ? bank.GetAimRay() : new Ray(transform.position, transform.forward);
        }

        protected TeamIndex GetTeam()
        {
            TeamComponent team = outer.GetComponent<TeamComponent>();
            return team ? team.teamIndex : TeamIndex.None;
        }

        protected static void Destroy(UnityEngine.Object obj)
        {
            UnityEngine.Object.Destroy(obj);
        }
    }

    /// <summary>A state reading the body's current stats.</summary>
    public class BaseState : EntityState
    {
        protected float damageStat => characterBody ? characterBody.damage : 0f;
        protected float attackSpeedStat => characterBody ? characterBody.attackSpeed : 1f;

        protected bool RollCrit()
        {
            CharacterBody body = characterBody;
            return body && Util.CheckRoll(body.crit, 0f, body.master);
        }
    }

    /// <summary>A state started by a skill, which it knows as activatorSkillSlot.</summary>
    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class Idle : EntityState
    {
    }

    /// <summary>
    /// The body's main state: walks by the input bank's move vector, faces it (or the aim while
    /// the aim timer runs), jumps, and executes the skills whose buttons are held (a skill that
    /// needs a key press only on the frame of the press).
    /// </summary>
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            InputBankTest bank = inputBank;
            if (!bank) return;
            CharacterMotor motor = characterMotor;
            if (motor)
            {
                motor.moveDirection = bank.moveVector;
                if (bank.jump.justPressed && motor.isGrounded)
                {
                    motor.velocity.y = characterBody.jumpPower;
                    motor.Motor.ForceUnground();
                }
            }
            if (characterDirection)
                characterDirection.moveVector = characterBody.isAiming ? bank.aimDirection : bank.moveVector;
            SkillLocator skills = skillLocator;
            if (!skills) return;
            Execute(skills.primary, bank.skill1);
            Execute(skills.secondary, bank.skill2);
            Execute(skills.utility, bank.skill3);
            Execute(skills.special, bank.skill4);
        }

        private static void Execute(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && button.down && (!skill.skillDef.mustKeyPress || button.justPressed))
                skill.ExecuteIfReady();
        }

        public override void OnExit()
        {
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            base.OnExit();
        }
    }

    /// <summary>Stunned: no walking and no skills (every other machine goes back to its main state) until it ends.</summary>
    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
            {
                if (machine != outer) machine.SetNextStateToMain();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Frozen;
        }
    }
}
