/*
 * The per-body cursed energy pool: full at spawn, regenerating slowly on its own, refilled by melee
 * hits and spent by skills and held techniques. No price modifier exists in this assembly, so a
 * priced amount is the plain amount.
 */
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>A body's cursed energy, from 0 to Max.</summary>
    internal sealed class CursedEnergyController : MonoBehaviour
    {
        internal const float DefaultMax = 100f;
        internal const float RegenPerSecond = 2f;

        internal float Max { get; set; } = DefaultMax;
        internal float Current { get; set; } = DefaultMax;

        private void FixedUpdate()
        {
            Current = Mathf.Min(Max, Current + RegenPerSecond * Time.fixedDeltaTime);
        }

        internal bool CanAfford(float amount) => Current >= amount;

        /// <summary>Spends the amount only when the pool holds it all.</summary>
        internal bool TrySpend(float amount)
        {
            if (!CanAfford(amount))
            {
                return false;
            }
            Current -= amount;
            return true;
        }

        internal bool TrySpendPriced(float amount) => TrySpend(amount);

        /// <summary>
        /// Drains the amount, or whatever is left when the pool is short, and returns false then.
        /// </summary>
        internal bool DrainPriced(float amount)
        {
            bool paid = CanAfford(amount);
            Current = Mathf.Max(0f, Current - amount);
            return paid;
        }

        internal void Refund(float amount)
        {
            Current = Mathf.Min(Max, Current + amount);
        }

        internal void RestoreFromMelee(float amount) => Refund(amount);
    }
}
