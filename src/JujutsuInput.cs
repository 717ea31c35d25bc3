/*
 * Reads the configured keys for the side skills, the domain and the stance.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>Keyboard input for the keys in JujutsuConfig.</summary>
    internal static class JujutsuInput
    {
        /// <summary>True while chat or a menu takes the keyboard: the first local user's UI is focused (with no local user, nothing is blocked).</summary>
        internal static bool IsBlocked => LocalUserManager.GetFirstLocalUser()?.isUIFocused ?? false;

        internal static bool GetKey(KeyCode key) => !IsBlocked && Input.GetKey(key);

        /// <summary>The key's name as shown in text and on the HUD.</summary>
        internal static string Describe(KeyCode key) => key.ToString();
    }
}
