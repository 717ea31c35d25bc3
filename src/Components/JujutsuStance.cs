/*
 * A two-way stance toggled by the configured stance key on the local player's authority. Attach
 * puts it on a body prefab with the labels, colour and icons the stance strip shows.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// The character's second stance (the first label) against his own (the second label);
    /// Engaged means the first.
    /// </summary>
    internal sealed class JujutsuStance : MonoBehaviour
    {
        [SerializeField] private string firstLabel;
        [SerializeField] private string secondLabel;
        [SerializeField] private Color firstColour;
        [SerializeField] private Sprite firstIcon;
        [SerializeField] private Sprite secondIcon;

        private CharacterBody body;
        private bool wasHeld;

        internal bool Engaged { get; private set; }

        /// <summary>The label, and the icon, of the stance now held.</summary>
        internal string Label => Engaged ? firstLabel : secondLabel;
        internal Sprite Icon => Engaged ? firstIcon : secondIcon;
        internal Color Colour => firstColour;

        /// <summary>characterKey names the owner; the stance itself needs nothing from it.</summary>
        internal static JujutsuStance Attach(GameObject bodyPrefab, string firstLabel, string secondLabel,
            Color firstColour, string characterKey, Sprite firstIcon, Sprite secondIcon)
        {
            JujutsuStance stance = bodyPrefab.AddComponent<JujutsuStance>();
            stance.firstLabel = firstLabel;
            stance.secondLabel = secondLabel;
            stance.firstColour = firstColour;
            stance.firstIcon = firstIcon;
            stance.secondIcon = secondIcon;
            return stance;
        }

        private void Awake() => body = GetComponent<CharacterBody>();

        private void Update()
        {
            if (!body || !body.isPlayerControlled || !body.hasEffectiveAuthority) return;
            bool held = JujutsuInput.GetKey(JujutsuConfig.StanceKey.Value);
            if (held && !wasHeld)
            {
                Set(!Engaged);
            }
            wasHeld = held;
        }

        internal void Set(bool engaged) => Engaged = engaged;
    }
}
