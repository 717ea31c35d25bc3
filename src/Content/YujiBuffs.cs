/*
 * Creates two buff definitions once, a visible non-stacking buff and a non-stacking debuff used as
 * a hold marker. Both are added to JujutsuContentPack.Buffs and exposed through properties.
 * Register reads YujiAssets.FlowIcon for both icons, so it must run after YujiAssets.Initialize.
 */
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>Yuji's buffs: his Flow, and the domain's hold marker.</summary>
    internal static class YujiBuffs
    {
        /// <summary>
        /// Null until Register runs; this property also serves as the registered flag.
        /// </summary>
        internal static RoR2.BuffDef Flow { get; private set; }

        internal static RoR2.BuffDef Held { get; private set; }      // the domain's hold marker

        internal static readonly Color Colour = new Color(0.34f, 0.7f, 0.97f, 1f);   // Gojo's blue

        internal static void Register()
        {
            // A repeat call returns before anything is created, so the content pack never gets
            // duplicate entries.
            if (Flow) return;   // already registered
            var flow = ScriptableObject.CreateInstance<RoR2.BuffDef>();
            flow.name = "bdYujiFlow";
            flow.buffColor = Colour;
            flow.iconSprite = YujiAssets.FlowIcon;
            // Non-stacking, so applying it again keeps a single stack.
            flow.canStack = false;
            flow.isDebuff = false;
            flow.isCooldown = false;
            flow.isHidden = false;
            JujutsuContentPack.Buffs.Add(flow);
            Flow = flow;

            // The domain's hold marker: a debuff for a sealed target.
            var held = ScriptableObject.CreateInstance<RoR2.BuffDef>();
            held.name = "bdYujiDomainHeld";
            // The colour comes from YujiDomainField rather than Colour above, but the icon is the
            // same FlowIcon as Flow.
            held.buffColor = GojoSatoruMod.Components.YujiDomainField.Colour;
            held.iconSprite = YujiAssets.FlowIcon;
            held.canStack = false;
            // Flagged as a debuff, unlike Flow.
            held.isDebuff = true;
            held.isCooldown = false;
            held.isHidden = false;
            JujutsuContentPack.Buffs.Add(held);
            Held = held;

            GojoSatoruMod.Plugin.Log.LogInfo("Yuji flow buff registered; the war cry is no longer borrowed. The domain's hold marker is registered alongside it.");
        }
    }
}
