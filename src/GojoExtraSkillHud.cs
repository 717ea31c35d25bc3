/*
 * The local player's extra skill HUD, drawn with Unity's immediate-mode GUI: one slot per side
 * skill with its icon (or the equipped variant's icon and short name), key, cooldown left and
 * stock; and the stance strip that JujutsuNewcomers.AddStanceStrip adds, lit while the stance is
 * engaged.
 */
using System;
using System.Globalization;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>Side-skill slots along the bottom right of the local player's screen.</summary>
    internal sealed class GojoExtraSkillHud : MonoBehaviour
    {
        /// <summary>
        /// Slot edge, gap between slots, margin from the screen edge and the height of one label
        /// row, in GUI pixels. JujutsuStanceStrip reuses Size, Margin and Line so that its strip
        /// lines up with these slots.
        /// </summary>
        internal const float Size = 56f;
        internal const float Gap = 10f;
        internal const float Margin = 24f;
        internal const float Line = 20f;

        /// <summary>One side skill's slot.</summary>
        [Serializable]
        internal sealed class Slot
        {
            public GenericSkill Skill;
            public Sprite Icon;
            public string Bind;
            public string ShortName;
            public Color Accent;
            public Variant[] Variants;
        }

        /// <summary>How the slot looks while Skill is the equipped skill.</summary>
        [Serializable]
        internal sealed class Variant
        {
            public SkillDef Skill;
            public Sprite Icon;
            public string Label;
        }

        /// <summary>
        /// Starts empty, so OnGUI draws nothing until Configure replaces the array.
        /// </summary>
        [SerializeField] private Slot[] slots = Array.Empty<Slot>();

        private CharacterBody body;

        internal void Configure(params Slot[] slots) => this.slots = slots;

        private void Awake() => body = GetComponent<CharacterBody>();

        /// <summary>
        /// Both HUDs use this test, so only the client that controls a player body draws them.
        /// </summary>
        internal static bool ForLocalPlayer(CharacterBody body) =>
            body && body.isPlayerControlled && body.hasEffectiveAuthority;

        private void OnGUI()
        {
            if (!ForLocalPlayer(body)) return;
            // Slots are packed to the right, ending Margin + Gap from the edge. For example, with
            // two slots on a 1920-wide screen, left = 1920 - 24 - 2 * 66 = 1764, so the boxes
            // start at 1764 and 1830. The top leaves room for the key row under each box: on 1080
            // it is 1080 - 24 - 56 - 20 = 980.
            float left = Screen.width - Margin - slots.Length * (Size + Gap);
            float top = Screen.height - Margin - Size - Line;
            for (int index = 0; index < slots.Length; index++)
            {
                Slot slot = slots[index];
                GenericSkill skill = slot.Skill;
                Sprite icon = slot.Icon;
                string name = slot.ShortName;
                // A null Variants counts as none. The loop never breaks, so when several variants
                // match the equipped skillDef, the last one sets the icon and name. If none match,
                // the slot's own icon and short name stay.
                foreach (Variant variant in slot.Variants ?? Array.Empty<Variant>())
                {
                    if (skill && variant.Skill && variant.Skill == skill.skillDef)
                    {
                        icon = variant.Icon;
                        name = variant.Label;
                    }
                }
                Rect box = new Rect(left + index * (Size + Gap), top, Size, Size);
                // A slot or variant without an icon leaves the box empty but still draws its
                // labels.
                if (icon) GUI.DrawTexture(box, icon.texture);
                // GUI.color is shared GUI state, so it is reset to white right after the tinted
                // name. Otherwise the key, cooldown and stock labels would take the accent.
                GUI.color = slot.Accent;
                GUI.Label(new Rect(box.x, box.y - Line, Size, Line), name);
                GUI.color = Color.white;
                GUI.Label(new Rect(box.x, box.y + Size, Size, Line), slot.Bind);
                // Without a skill, only the icon, name and key are drawn.
                if (!skill) continue;
                if (skill.cooldownRemaining > 0f)
                {
                    // The cooldown shows one decimal with a '.' separator whatever the locale,
                    // e.g. 2.34 is shown as "2.3".
                    GUI.Label(box, skill.cooldownRemaining.ToString("0.0", CultureInfo.InvariantCulture));
                }
                // Stock sits in a Line-sized square in the box's bottom-right corner and is shown
                // even when it is zero.
                GUI.Label(new Rect(box.x + Size - Line, box.y + Size - Line, Line, Line), skill.stock.ToString());
            }
        }
    }

    /// <summary>The stance's icon, name and description above the skill slots, lit while engaged.</summary>
    internal sealed class JujutsuStanceStrip : MonoBehaviour
    {
        private const float Width = 320f;

        [SerializeField] internal string nameToken;
        [SerializeField] internal string descriptionToken;
        [SerializeField] internal Sprite icon;

        private CharacterBody body;
        private Components.JujutsuStance stance;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            stance = GetComponent<Components.JujutsuStance>();
        }

        private void OnGUI()
        {
            if (!GojoExtraSkillHud.ForLocalPlayer(body)) return;
            bool lit = stance && stance.Engaged;
            float size = GojoExtraSkillHud.Size;
            float line = GojoExtraSkillHud.Line;
            // The strip's left edge is Width in from the right margin. Its top is two slot rows of
            // Size + 2 * Line above the bottom margin: on a 1080-high screen, 1080 - 24 - 2 * 96 =
            // 864.
            Rect box = new Rect(Screen.width - GojoExtraSkillHud.Margin - Width,
                Screen.height - GojoExtraSkillHud.Margin - 2f * (size + 2f * line), size, size);
            // lit already requires a stance, so stance.Colour is read only when the component
            // exists; otherwise the strip is drawn in translucent grey.
            GUI.color = lit ? stance.Colour : new Color(0.5f, 0.5f, 0.5f, 0.6f);
            // The stance's own icon takes precedence over the serialized one.
            Sprite shown = stance && stance.Icon ? stance.Icon : icon;
            if (shown) GUI.DrawTexture(box, shown.texture);
            string label = Language.GetString(nameToken) + (stance ? " (" + stance.Label + ")" : "");
            GUI.Label(new Rect(box.x + size + 8f, box.y, Width - size - 8f, line), label);
            GUI.Label(new Rect(box.x + size + 8f, box.y + line, Width - size - 8f, size), Language.GetString(descriptionToken));
            GUI.color = Color.white;
        }
    }
}
