/*
 * Registers every display string for the character with LanguageAPI under keys that start with
 * Prefix, then writes the numbers those strings carry to the plugin log. Register builds each
 * description by concatenating StatText helper calls around numbers. A few of those numbers come
 * from JujutsuConfig and YujiVessel; the rest are literals that repeat the cooldowns, costs and
 * charges set in YujiSurvivor and its Costs class. Everything is read once, when Register runs, so
 * later config edits leave the text unchanged until it runs again. LogResolvedNumbers runs at the
 * end of Register and recomputes the same config-derived values the text used.
 */
using GojoSatoruMod;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using R2API;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>Yuji's skill text. Written once, numbers substituted from config.</summary>
    internal static class YujiLanguage
    {
        /// <summary>
        /// Every key below is written out in full rather than built from this constant. Yet
        /// YujiSurvivor passes Prefix as the token prefix and builds the stance keys as Prefix +
        /// "STANCE_NAME", so renaming it without renaming the literal keys leaves those lookups
        /// pointing at unregistered tokens.
        /// </summary>
        internal const string Prefix = "CODEX_YUJI_";

        /// <summary>
        /// Opaque RGBA colour; YujiSurvivor passes it to JujutsuNewcomers.Build as the character's
        /// accent.
        /// </summary>
        internal static readonly Color Colour = new(0.91f, 0.36f, 0.31f, 1f);

        /// <summary>
        /// Adds all tokens, then logs. JujutsuConfig.StanceKey and DomainEnergyFraction are
        /// dereferenced without a null check, so their config entries must already exist when this
        /// runs; the Black Flash entries fall back instead.
        /// </summary>
        internal static void Register()
        {
            LanguageAPI.Add("CODEX_YUJI_NAME", "Yuji Itadori");
            LanguageAPI.Add("CODEX_YUJI_SUBTITLE", "Sukuna's Vessel");

            LanguageAPI.Add("CODEX_YUJI_SKIN_DEFAULT_NAME", "Jujutsu High");
            LanguageAPI.Add("CODEX_YUJI_SKIN_SECOND_NAME", "Second");
            LanguageAPI.Add("CODEX_YUJI_SKIN_THIRD_NAME", "Third");
            LanguageAPI.Add("CODEX_YUJI_SKIN_FOURTH_NAME", "Fourth");
            LanguageAPI.Add("CODEX_YUJI_SKIN_FIFTH_NAME", "Fifth");
            LanguageAPI.Add("CODEX_YUJI_SKIN_SIXTH_NAME", "Sixth");
            LanguageAPI.Add("CODEX_YUJI_SKIN_SEVENTH_NAME", "Shinjuku Showdown");

            LanguageAPI.Add("CODEX_YUJI_DESCRIPTION",
                "Yuji has no technique of his own, so he throws himself at things and " +
                "hits them until they stop. Every punch can <style=cIsDamage>Black Flash</style>, and his chance of it " +
                "is far above anyone else's.");

            // The stance strip set up in YujiSurvivor looks up this key and STANCE_DESCRIPTION by
            // Prefix, so both names must stay as written.
            LanguageAPI.Add("CODEX_YUJI_STANCE_NAME", "Sukuna's Hands / His Own");
            // The bound key is turned into text by JujutsuInput.Describe at registration, so a key
            // rebound later is not reflected in the description.
            LanguageAPI.Add("CODEX_YUJI_STANCE_DESCRIPTION", StatText.Utility(JujutsuInput.Describe(JujutsuConfig.StanceKey.Value)) +
                " lends his fists to the thing inside him. They land " + StatText.Damage("nearly twice as far out") +
                ", cut half again as wide and hit " + StatText.Damage("thirty per cent harder") +
                ", drawn in Sukuna's crimson. It reaches the Divergent Fist and the Manji Kick only " +
                "— the rest keep their own shape.");

            LanguageAPI.Add("CODEX_YUJI_PRIMARY_NAME", "Divergent Fist");
            // The 1.15 and 0.65 coefficients and the doubled flash chance are literals, not read
            // from the skill, so changing the punch leaves this text stale until it is edited too.
            LanguageAPI.Add("CODEX_YUJI_PRIMARY_DESCRIPTION",
                "Punch for " + StatText.Damage(StatText.Percent(1.15f) + " damage") +
                ", then land a second cursed-energy impact for " +
                StatText.Damage(StatText.Percent(0.65f) + " damage") +
                $" in a wider radius a moment later. Both halves can {StatText.Damage("Black Flash")}, at " +
                StatText.Number(2f) + " times anyone else's chance.");

            // The ?. and ?? fallbacks keep the text buildable when the config entries are null:
            // with no entries bound, chance is 1 and multiplier is 2.5.
            float chance = JujutsuConfig.BlackFlashChance?.Value ?? 1f;
            float multiplier = JujutsuConfig.BlackFlashMultiplier?.Value ?? 2.5f;
            LanguageAPI.Add("CODEX_YUJI_PASSIVE_NAME", "Black Flash — Sukuna's Vessel");
            // Chance is shown doubled for this character against the plain value for everyone
            // else: with the fallback chance of 1, the line reads 2% a hit against 1%. Tiers are
            // read as HealShares[0..2] and StreakArmour[1..2], so both arrays need at least three
            // entries or this throws IndexOutOfRangeException. StreakArmour[0] is never shown, and
            // the first tier is described without armour.
            LanguageAPI.Add("CODEX_YUJI_PASSIVE_DESCRIPTION",
                $"Every melee hit can {StatText.Damage("Black Flash")}: " +
                StatText.Damage(StatText.Number(chance * 2f) + "% a hit") +
                $" against everyone else's {StatText.Number(chance)}%, for " + StatText.Damage(StatText.Number(multiplier) + "x damage") +
                $".\n\nOne puts him {StatText.Utility($"in the flow for {StatText.Number(6f)}s")}" +
                $": {StatText.Utility("+" + StatText.Fraction(1f) + " attack speed")}" +
                $", {StatText.Utility("+" + StatText.Fraction(0.5f) + " movement")}" +
                $", {StatText.Healing(StatText.Fraction(YujiVessel.HealShares[0]) + " healing per enemy struck")}" +
                $". Another before it lapses and he climbs: {StatText.Healing(StatText.Fraction(YujiVessel.HealShares[1]) + " healing")}" +
                $" and {StatText.Healing("+" + StatText.Number(YujiVessel.StreakArmour[1]) + " armor")}" +
                $", then {StatText.Healing(StatText.Fraction(YujiVessel.HealShares[2]) + " healing")}" +
                $", {StatText.Healing("+" + StatText.Number(YujiVessel.StreakArmour[2]) + " armor")} and " +
                $"{StatText.Healing($"one heavy hit refused every {StatText.Number(3f)}s")}" +
                $".\n\n{StatText.Utility("Any kill puts him in the flow")} but never climbs it." +
                $"\n\n{StatText.EnergyRule()}");

            LanguageAPI.Add("CODEX_YUJI_SECONDARY_NAME", "Manji Kick");
            // The 3 s here matches Costs.ManjiKickCooldown, which the kick's Cooldown in
            // YujiSurvivor reads; the text does not read it.
            LanguageAPI.Add("CODEX_YUJI_SECONDARY_DESCRIPTION",
                "A turning kick for " + StatText.Damage(StatText.Percent(6.8f) + " damage") +
                $" that throws enemies {StatText.Utility("upward")} and a little away, and can " + StatText.Damage("Black Flash") +
                $" like everything else he throws. {StatText.Seconds(3f)}s cooldown.");

            LanguageAPI.Add("CODEX_YUJI_UTILITY_NAME", "Rush");
            // One charge and 7 s mirror MaxStock = 1 and Cooldown = 7 on the Rush slot.
            LanguageAPI.Add("CODEX_YUJI_UTILITY_DESCRIPTION",
                "Dash " + StatText.Utility(StatText.Metres(20f)) + " " + StatText.Utility("wherever you are aiming") +
                ", upward included, for " + StatText.Damage(StatText.Percent(12f) + " damage") +
                $" to everything you pass through, {StatText.Utility("bouncing off whatever you hit")}" +
                ". Nothing is targeted: aim at nothing and it is a jump.\n\n" +
                StatText.Utility("One charge") + $", back every {StatText.Seconds(7f)} seconds.");

            LanguageAPI.Add("CODEX_YUJI_QUAKE_NAME", "Divergent Quake");
            // Cost 35 and 16 s repeat the quake slot's EnergyCost and Cooldown in YujiSurvivor.
            LanguageAPI.Add("CODEX_YUJI_QUAKE_DESCRIPTION",
                "Stamp the ground hard enough to break it. Everything in " +
                StatText.Utility(StatText.Metres(12f)) + " takes " +
                StatText.Damage(StatText.Percent(7.5f) + " damage") +
                ", and " + StatText.Number(0.4f) + "s later the divergent wave arrives across " +
                StatText.Utility(StatText.Metres(16f)) + " for " +
                StatText.Damage(StatText.Percent(10.5f) + " damage") +
                ". Nothing is aimed at — it is everything around you.\n\nBoth waves " +
                StatText.Utility("stun for " + StatText.Number(2.5f) + "s") +
                ", so the first holds what the second lands on, and it puts you " +
                StatText.Healing("straight into the flow at its top tier") + ".\n\n" +
                StatText.Health(StatText.Number(35f) + " cursed energy") + ", " +
                StatText.Seconds(16f) + "s cooldown.");

            LanguageAPI.Add("CODEX_YUJI_FLASH_NAME", "Black Flash");
            // Matches the Special slot's main skill at 35 energy and 14 s; Soul Strike below is
            // its alternative in the same slot.
            LanguageAPI.Add("CODEX_YUJI_FLASH_DESCRIPTION",
                "Wind up and land a " + StatText.Damage("guaranteed Black Flash") + " for " +
                StatText.Damage(StatText.Percent(14f) + " damage") +
                ", multiplied again by the flash. It lands on the soul as well: what it catches " +
                StatText.Health("cannot be healed for " + StatText.Number(5f) + "s") +
                " and " + StatText.Utility("loses whatever it had going for it") + ". The wind-up is the cost.\n\n" +
                StatText.Health(StatText.Number(35f) + " cursed energy") + ", " +
                StatText.Seconds(14f) + "s cooldown.");

            LanguageAPI.Add("CODEX_YUJI_SOUL_NAME", "Soul Strike");
            // Soul Strike's 26 energy and 10 s repeat the alternative SkillSlot under Special.
            LanguageAPI.Add("CODEX_YUJI_SOUL_DESCRIPTION",
                "One punch that arrives twice. The body takes " +
                StatText.Damage(StatText.Percent(11f) + " damage") +
                ", and " + StatText.Number(0.34f) + "s later the same blow lands on the soul for " +
                StatText.Damage(StatText.Percent(18f) + " damage") +
                $" — {StatText.Utility("through armour and through any block")}. What it catches " +
                StatText.Health("cannot be healed for " + StatText.Number(8f) + "s") +
                " and " + StatText.Utility("loses whatever it had going for it") + ". The first blow " +
                StatText.Utility("stuns for " + StatText.Number(2f) + "s") +
                ", holding it still for the second.\n\n" +
                StatText.Health(StatText.Number(26f) + " cursed energy") + ", " +
                StatText.Seconds(10f) + "s cooldown.");

            LanguageAPI.Add("CODEX_YUJI_DOMAIN_NAME", "Domain Expansion");
            // The cost is the only config-driven number here, and it is read through .Value
            // directly. The slot in YujiSurvivor reads the same entry for EnergyCostFraction, so
            // text and cost agree as long as the value does not change between the two reads.
            LanguageAPI.Add("CODEX_YUJI_DOMAIN_DESCRIPTION",
                "Force a room into existence: everything within " +
                StatText.Utility(StatText.Metres(26f)) + " " +
                StatText.Utility("stops where it stands") + " for " +
                StatText.Utility(StatText.Number(8f) + "s") + ". It deals " +
                StatText.Damage("no damage") + " and nothing resists it — not a stun, so what it holds " +
                $"it holds whole, {StatText.Utility("bosses")} included." +
                "\n\nBut the room has a size: " + StatText.Utility(StatText.Number(8f)) +
                " places, " + StatText.Utility($"+{StatText.Number(3f)} a stage cleared") +
                ", against " + StatText.Number(10f) + " for a boss, " + StatText.Number(6f) +
                " for a champion, " + StatText.Number(3f) + " for an elite and 1 for anything else." +
                "\n\nOpening it " + StatText.Healing("surfaces Sukuna") + ", worth more of the flow the deeper into the run it is.\n\n" +
                StatText.Health(StatText.Fraction(JujutsuConfig.DomainEnergyFraction.Value) + " of maximum Cursed Energy") + ", " +
                StatText.Seconds(70f) + "s cooldown.");

            LanguageAPI.Add("CODEX_YUJI_BLOOD_NAME", "Piercing Blood");
            // The span from 7 s down to 2 s at 3x restates YujiPiercingBloodSkillDef.FloorSeconds
            // and FloorAtHealthMultiple as literals, with 7 s being the slot's Cooldown. With no
            // other cooldown change, exactly 2x natural health gives 4.5 s, halfway along that
            // span.
            LanguageAPI.Add("CODEX_YUJI_BLOOD_DESCRIPTION",
                "Choso's technique, inherited. " + StatText.Utility("Hold") + " to open a " +
                StatText.Utility(StatText.Metres(60f)) + " lance of blood that " +
                StatText.Utility("pierces everything in the line") + " for " +
                StatText.Damage(StatText.Percent(3.8f) + " damage a second") + " each, plus " +
                StatText.Damage(StatText.Fraction(0.12f) + " of his base health a second") +
                ", and " + StatText.Healing("leaves them bleeding") + ".\n\n" +
                "Paid in " + StatText.Utility("Cursed Energy, never health") + ": " +
                StatText.Utility(StatText.Number(12f) + " to open it and " +
                    StatText.Number(30f) + " a second to hold") +
                ", and it " + StatText.Utility("stays open until the bar runs dry") + ".\n\n" +
                StatText.Utility(StatText.Seconds(7f) + "s cooldown, to " + StatText.Seconds(2f) +
                    "s at " + StatText.Number(3f) + "x his natural health") + ".");

            LanguageAPI.Add("CODEX_YUJI_SCISSORS_NAME", "Scissors");
            // Three charges, 6 energy a cut and 2 s a charge repeat MaxStock = 3, EnergyCost = 6
            // and Cooldown = 2 on the Scissors alternative.
            LanguageAPI.Add("CODEX_YUJI_SCISSORS_DESCRIPTION",
                StatText.Utility("A crossing cut") + " thrown up in front of you as an X, " +
                StatText.Utility(StatText.Metres(12f) + " across") + " and " +
                StatText.Utility(StatText.Metres(9.2f) + " deep") +
                ". Everything standing in either arm takes " +
                StatText.Damage(StatText.Percent(10f) + " damage") +
                ", once each.\n\n" + StatText.Utility(StatText.Number(3f) + " charges") +
                ". Tap for one cut, or " + StatText.Utility("hold to throw all " + StatText.Number(3f)) +
                " — " + StatText.Damage(StatText.Percent(30f) +
                    " on anything that stands in the set") + "." +
                "\n\nIt " + StatText.Utility("puts itself on whatever you are looking at") + " out to " +
                StatText.Utility(StatText.Metres(18f)) + " at that thing's own height, so a rank of enemies" +
                " at different distances is taken together." +
                "\n\n" + StatText.Health(StatText.Number(6f) + " cursed energy") + " a cut, " +
                StatText.Seconds(2f) + "s a charge.");

            // Two closing lines, one per suffix; they carry no numbers, so the log below has
            // nothing for them.
            LanguageAPI.Add("CODEX_YUJI_OUTRO_FLAVOR", "..and so he left, still deciding what kind of death was a proper one.");
            LanguageAPI.Add("CODEX_YUJI_OUTRO_FAILURE", "..and so he vanished, out of time to save anybody at all.");

            // Runs on every Register call, so registering twice logs twice.
            LogResolvedNumbers();
        }

        /// <summary>What every number above resolves to, written out once.</summary>
        private static void LogResolvedNumbers()
        {
            // Recomputes the config-derived values with the same fallbacks the passive text uses
            // rather than sharing locals with Register, so the two stay equal only while those
            // fallbacks match. The remaining figures are literals again, one log line per skill.
            Plugin.Log.LogInfo("Yuji skill text assembled from live values:");
            Plugin.Log.LogInfo($"  passive : flash x{StatText.Number(2f)} (" +
                $"{StatText.Number((JujutsuConfig.BlackFlashChance?.Value ?? 1f) * 2f)}% a hit at x{StatText.Number(JujutsuConfig.BlackFlashMultiplier?.Value ?? 2.5f)} damage), " +
                $"streak {StatText.Number(6f)}s, " +
                $"heals {StatText.Fraction(YujiVessel.HealShares[0])}/{StatText.Fraction(YujiVessel.HealShares[1])}/{StatText.Fraction(YujiVessel.HealShares[2])}, " +
                $"armour +{StatText.Number(YujiVessel.StreakArmour[1])}/+{StatText.Number(YujiVessel.StreakArmour[2])}, " +
                $"block every {StatText.Number(3f)}s");
            Plugin.Log.LogInfo($"  fist    : {StatText.Percent(1.15f)} + {StatText.Percent(0.65f)}");
            Plugin.Log.LogInfo($"  kick    : {StatText.Percent(6.8f)}, cooldown {StatText.Seconds(3f)}s");
            Plugin.Log.LogInfo($"  rush    : {StatText.Number(1f)} charges, {StatText.Seconds(7f)}s each, " +
                $"{StatText.Percent(12f)} through {StatText.Metres(20f)}");
            Plugin.Log.LogInfo($"  impact  : {StatText.Percent(7.5f)} across " +
                $"{StatText.Metres(12f)} then {StatText.Percent(10.5f)} across " +
                $"{StatText.Metres(16f)}, cost {StatText.Number(35f)}, " +
                $"cooldown {StatText.Seconds(16f)}s");
            Plugin.Log.LogInfo($"  flash   : {StatText.Percent(14f)}, no healing {StatText.Number(5f)}s, " +
                $"cost {StatText.Number(35f)}, cooldown {StatText.Seconds(14f)}s");
            Plugin.Log.LogInfo($"  soul    : {StatText.Percent(11f)} then {StatText.Percent(18f)} through armour, " +
                $"no healing {StatText.Number(8f)}s, " +
                $"cost {StatText.Number(26f)}, cooldown {StatText.Seconds(10f)}s");
            // The scissors line carries figures the tooltip does not state: the tilt, the
            // placement range, the sweep depth and the three stations.
            Plugin.Log.LogInfo($"  cross   : {StatText.Percent(10f)} x3 charges = " +
                $"{StatText.Percent(30f)}, " +
                $"two arms across {StatText.Metres(12f)}, tilt {StatText.Number(0.38f)}, " +
                $"placed {StatText.Metres(2.5f)}-{StatText.Metres(18f)} on target, " +
                $"swept {StatText.Metres(5f)} deep" +
                $" at 3 stations, cost {StatText.Number(6f)} a cut, " +
                $"{StatText.Seconds(2f)}s a charge");
            // The capacity figures are written as raw text here, while the tooltip passes them
            // through StatText.Number.
            Plugin.Log.LogInfo($"  domain  : no damage, {StatText.Metres(26f)} for " +
                $"{StatText.Number(8f)}s, capacity 8" +
                "+3/rank (boss 10, " +
                "champion 6, elite 3)" +
                $", cost {StatText.Fraction(JujutsuConfig.DomainEnergyFraction.Value)} of pool, cooldown {StatText.Seconds(70f)}s");
            // Logs both ends of the health-scaled cooldown, the natural 7 s and the 2 s floor, but
            // not the health multiple that reaches the floor.
            Plugin.Log.LogInfo($"  blood   : {StatText.Percent(3.8f)}/s down " +
                $"{StatText.Metres(60f)}, open {StatText.Number(12f)} then " +
                $"{StatText.Number(30f)}/s, cooldown " +
                $"{StatText.Seconds(7f)}s-{StatText.Seconds(2f)}s by health");
        }
    }
}
