/*
 * Reads three configurable hotkeys each frame for the locally controlled player and fires the
 * matching skills. A fresh press always tries the skill. A held key repeats only when the skill
 * does not need a new press for each use and the weapon state machine has returned to its main
 * state. ConsumeNextPunchStep hands out the combo step 0, 1, 2 and wraps around; it goes back to 0
 * after a gap longer than 2.2 seconds. Calls at 0, 1, 2 and 3 seconds return 0, 1, 2, 0, and a
 * call after a five-second pause returns 0.
 */
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class YujiSideSkillController : MonoBehaviour
    {
        [SerializeField] private GenericSkill reachSkill;
        [SerializeField] private GenericSkill kickSkill;
        [SerializeField] private GenericSkill domainSkill;

        private bool wasReachHeld;
        private bool wasKickHeld;
        private bool wasDomainHeld;

        // A held side skill repeats as a three-step combo: the next punch is chosen here, and the
        // chain restarts from the first step after a pause longer than the combo window.
        private const int PunchSteps = 3;
        private const float ComboWindow = 2.2f;
        private int nextPunchStep;
        private float lastPunchStepAt = -100f;

        internal void Configure(GenericSkill reach, GenericSkill kick, GenericSkill domain)
        {
            reachSkill = reach;
            kickSkill = kick;
            domainSkill = domain;
        }

        internal int ConsumeNextPunchStep()
        {
            // The gap is measured from the previous call, so steady punching keeps the chain going
            // however long it runs.
            if (Time.time - lastPunchStepAt > ComboWindow) nextPunchStep = 0;
            int step = nextPunchStep;
            nextPunchStep = (nextPunchStep + 1) % PunchSteps;
            lastPunchStepAt = Time.time;
            return step;
        }

        // The weapon machine, resolved by name. The idle state type comes from the machine's
        // own mainStateType rather than a guessed namespace.
        private EntityStateMachine weaponStateMachine;
        private bool reportedNoWeaponMachine;

        private void Update()
        {
            var body = GetComponent<CharacterBody>();
            if (body == null || !body.isPlayerControlled || !body.hasEffectiveAuthority) return;

            bool reachHeld = JujutsuInput.GetKey(JujutsuConfig.SideSkill1Key.Value);
            if (ShouldFire(reachSkill, reachHeld, wasReachHeld)) reachSkill.ExecuteIfReady();
            // Stored after the check, so the next frame compares against this frame's key state to
            // find a fresh press.
            wasReachHeld = reachHeld;

            bool kickHeld = JujutsuInput.GetKey(JujutsuConfig.SideSkill2Key.Value);
            if (ShouldFire(kickSkill, kickHeld, wasKickHeld)) kickSkill.ExecuteIfReady();
            wasKickHeld = kickHeld;

            bool domainHeld = JujutsuInput.GetKey(JujutsuConfig.DomainKey.Value);
            if (ShouldFire(domainSkill, domainHeld, wasDomainHeld)) domainSkill.ExecuteIfReady();
            wasDomainHeld = domainHeld;
        }

        private bool ShouldFire(GenericSkill skill, bool held, bool wasHeld)
        {
            if (!held || !skill) return false;
            if (!wasHeld) return true;
            // Repeat only once the weapon is back in its main state, so the held hotkey cannot
            // restart the attack mid-wind-up.
            var skillDef = skill.skillDef;
            return skillDef && !skillDef.mustKeyPress && WeaponIsIdle();
        }

        // True once the weapon has returned to the state its machine declares as main,
        // which is when a repeat is allowed to start the next punch.
        private bool WeaponIsIdle()
        {
            // The lookup is repeated while the machine is missing and cached once found.
            if (!weaponStateMachine)
                weaponStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");

            var idleType = weaponStateMachine ? weaponStateMachine.mainStateType.stateType : null;
            if (idleType == null)
            {
                // Warns only once per component, not every frame the key is held.
                if (!reportedNoWeaponMachine)
                {
                    reportedNoWeaponMachine = true;
                    Plugin.Log.LogWarning("Yuji has no weapon state machine with a main state, so a held side skill will not repeat.");
                }
                return false;
            }
            // The state's type must equal the main type exactly; a state derived from it does not
            // count as idle.
            return weaponStateMachine.state != null && weaponStateMachine.state.GetType() == idleType;
        }
    }
}
