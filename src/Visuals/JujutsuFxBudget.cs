/*
 * A global cap on live effect pieces. Builders ask Available before making a piece and Register it
 * once it is fully built; a registered piece counts until its GameObject is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxBudget
    {
        internal enum Kind
        {
            Fragments
        }

        /// <summary>
        /// Live pieces allowed per kind.
        /// </summary>
        private const int Cap = 160;

        private static readonly List<GameObject>[] live = { new List<GameObject>() };

        /// <summary>
        /// How many of wanted pieces may still be made, 0 when the cap is reached.
        /// </summary>
        internal static int Available(Kind kind, int wanted)
        {
            return Mathf.Clamp(Cap - Live(kind).Count, 0, wanted);
        }

        internal static void Register(GameObject item, Kind kind)
        {
            if (item)
            {
                Live(kind).Add(item);
            }
        }

        // The kind's list, without the pieces destroyed since last time.
        private static List<GameObject> Live(Kind kind)
        {
            List<GameObject> items = live[(int)kind];
            items.RemoveAll(item => !item);
            return items;
        }
    }
}
