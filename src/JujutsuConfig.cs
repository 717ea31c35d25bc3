/*
 * The shared config entries: the side-skill, domain and stance keys, the Black Flash odds and
 * multiplier, Yuji's model scale, the domain's energy share and the basic-attack effects switch.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>Entries bound in the shared plugin's config file; null until Bind runs.</summary>
    internal static class JujutsuConfig
    {
        internal static ConfigEntry<KeyCode> SideSkill1Key;
        internal static ConfigEntry<KeyCode> SideSkill2Key;
        internal static ConfigEntry<KeyCode> DomainKey;
        internal static ConfigEntry<KeyCode> StanceKey;
        /// <summary>Per cent a hit; Yuji's rolls use twice this.</summary>
        internal static ConfigEntry<float> BlackFlashChance;
        internal static ConfigEntry<float> BlackFlashMultiplier;
        internal static ConfigEntry<float> YujiModelScale;
        /// <summary>Share of the maximum cursed energy that opening a domain costs.</summary>
        internal static ConfigEntry<float> DomainEnergyFraction;
        static ConfigEntry<bool> drawBasicAttackEffects;

        /// <summary>True (the default) before Bind runs.</summary>
        internal static bool DrawBasicAttackEffects => drawBasicAttackEffects?.Value ?? true;

        internal static void Bind(ConfigFile config)
        {
            SideSkill1Key = config.Bind("Keys", "SideSkill1", KeyCode.F, "Held for the first side skill (Yuji: Piercing Blood).");
            SideSkill2Key = config.Bind("Keys", "SideSkill2", KeyCode.G, "Pressed for the second side skill (Yuji: Divergent Quake or Scissors).");
            DomainKey = config.Bind("Keys", "Domain", KeyCode.T, "Opens the domain.");
            StanceKey = config.Bind("Keys", "Stance", KeyCode.X, "Switches the stance (Yuji: lends his fists to Sukuna).");
            BlackFlashChance = config.Bind("Black Flash", "Chance", 1f, "Chance of a Black Flash on a melee hit, in per cent; Yuji's rolls are doubled.");
            BlackFlashMultiplier = config.Bind("Black Flash", "Multiplier", 2.5f, "Damage multiplier of a Black Flash.");
            YujiModelScale = config.Bind("Yuji", "ModelScale", 1.2f, "Scale of Yuji's model.");
            DomainEnergyFraction = config.Bind("Domain", "EnergyFraction", 0.5f, "Share of the maximum cursed energy that opening a domain costs (0 to 1).");
            drawBasicAttackEffects = config.Bind("Effects", "DrawBasicAttackEffects", true, "Draw the effects of basic punches and kicks.");
        }
    }
}
