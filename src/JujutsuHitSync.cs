/*
 * Hit claims: a body claims a keyed hit between two points, and the server runs the handler
 * registered for that key once, when both points are within the key's reach of the body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod
{
    /// <summary>Keyed hit claims checked and handled on the server.</summary>
    internal static class JujutsuHitSync
    {
        static readonly Dictionary<string, (float reach, Action<CharacterBody, Vector3, Vector3, float, bool> handler)> handlers =
            new Dictionary<string, (float, Action<CharacterBody, Vector3, Vector3, float, bool>)>();

        internal static void Register(string key, float reach, Action<CharacterBody, Vector3, Vector3, float, bool> handler)
        {
            handlers[key] = (reach, handler);
        }

        /// <summary>Handled at once on the server; a claim away from it has no channel here and is dropped.</summary>
        internal static void Request(CharacterBody body, string key, Vector3 from, Vector3 to, float value, bool flag)
        {
            if (!body) return;
            if (!NetworkServer.active)
            {
                Plugin.Log.LogWarning("Hit claim " + key + " dropped: not on the server.");
                return;
            }
            if (!handlers.TryGetValue(key, out var entry))
            {
                Plugin.Log.LogWarning("Hit claim dropped: unknown key " + key + ".");
                return;
            }
            Vector3 core = body.corePosition;
            if (Vector3.Distance(from, core) > entry.reach || Vector3.Distance(to, core) > entry.reach)
            {
                Plugin.Log.LogWarning("Hit claim " + key + " dropped: out of reach of " + body.name + ".");
                return;
            }
            entry.handler(body, from, to, value, flag);
        }
    }
}
