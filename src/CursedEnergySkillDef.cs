/*
 * A skill paid in cursed energy: it is not ready while the body's pool cannot pay its cost, it pays
 * when it fires, and Refund hands the stock and the energy back when a cast is called off.
 */
using RoR2.Skills;

namespace GojoSatoruMod
{
    /// <summary>
    /// A SkillDef with a cursed-energy cost: EnergyCost flat, plus EnergyCostFraction of the pool's
    /// Max. A body without a pool casts for free.
    /// </summary>
    public class CursedEnergySkillDef : SkillDef
    {
        public float EnergyCost;
        public float EnergyCostFraction;

        private static CursedEnergyController EnergyOf(GenericSkill skillSlot)
        {
            CharacterBody body = skillSlot ? skillSlot.characterBody : null;
            return body ? body.GetComponent<CursedEnergyController>() : null;
        }

        internal float CostFor(CursedEnergyController energy) => EnergyCost + EnergyCostFraction * energy.Max;

        public override bool IsReady(GenericSkill skillSlot)
        {
            CursedEnergyController energy = EnergyOf(skillSlot);
            return base.IsReady(skillSlot) && (!energy || energy.CanAfford(CostFor(energy)));
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            CursedEnergyController energy = EnergyOf(skillSlot);
            if (energy)
            {
                energy.TrySpendPriced(CostFor(energy));
            }
            base.OnExecute(skillSlot);
        }

        /// <summary>Gives back one stock and the energy the slot's skill cost.</summary>
        internal static void Refund(GenericSkill slot)
        {
            if (!slot)
            {
                return;
            }
            if (slot.stock < slot.maxStock)
            {
                slot.AddOneStock();
            }
            CursedEnergyController energy = EnergyOf(slot);
            if (energy && slot.skillDef is CursedEnergySkillDef skill)
            {
                energy.Refund(skill.CostFor(energy));
            }
        }
    }
}
