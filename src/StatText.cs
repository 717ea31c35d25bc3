/*
 * Formats numbers and styles text for skill descriptions with the game's style tags.
 */
using System.Globalization;

namespace GojoSatoruMod
{
    /// <summary>Formatters for description text.</summary>
    internal static class StatText
    {
        internal static string Utility(string text) => Style("cIsUtility", text);

        internal static string Damage(string text) => Style("cIsDamage", text);

        internal static string Healing(string text) => Style("cIsHealing", text);

        internal static string Health(string text) => Style("cIsHealth", text);

        /// <summary>A damage coefficient as a percentage: 1.15 is "115%".</summary>
        internal static string Percent(float coefficient) => Number(coefficient * 100f) + "%";

        /// <summary>A share of 0..1 as a percentage: 0.08 is "8%".</summary>
        internal static string Fraction(float share) => Number(share * 100f) + "%";

        /// <summary>At most two decimals, no unit.</summary>
        internal static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>No unit: callers write "s" or " seconds" after it.</summary>
        internal static string Seconds(float value) => Number(value);

        internal static string Metres(float value) => Number(value) + "m";

        /// <summary>The cursed-energy rules, closing a passive's description.</summary>
        internal static string EnergyRule() =>
            "Skills with a cost are paid in " + Health("Cursed Energy") +
            ", and one the bar cannot pay for does not go off. " + Utility("Melee hits refill it") +
            ", and it " + Healing("regenerates slowly") + " on its own.";

        static string Style(string style, string text) => "<style=" + style + ">" + text + "</style>";
    }
}
