/*
 * Stand-in for the game's MonoMod hooks (MMHOOK, namespace On.RoR2): events that wrap
 * CharacterBody.RecalculateStats and HealthComponent.TakeDamage. The hook added last runs first;
 * each hook's orig calls the next one, and the innermost orig is the game's own method.
 */
namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);

        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);

        public static event hook_RecalculateStats RecalculateStats;

        internal static void Call(global::RoR2.CharacterBody self)
        {
            orig_RecalculateStats call = body => body.RecalculateStatsReal();
            if (RecalculateStats != null)
            {
                foreach (hook_RecalculateStats hook in RecalculateStats.GetInvocationList())
                {
                    orig_RecalculateStats next = call;
                    call = body => hook(next, body);
                }
            }
            call(self);
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self,
            global::RoR2.DamageInfo damageInfo);

        public static event hook_TakeDamage TakeDamage;

        internal static void Call(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            orig_TakeDamage call = (health, info) => health.TakeDamageReal(info);
            if (TakeDamage != null)
            {
                foreach (hook_TakeDamage hook in TakeDamage.GetInvocationList())
                {
                    orig_TakeDamage next = call;
                    call = (health, info) => hook(next, health, info);
                }
            }
            call(self, damageInfo);
        }
    }
}
