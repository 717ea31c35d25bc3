/*
 * Runs a plugin's setup as named steps: each is logged, and a failing step is logged without
 * stopping the steps after it. A step given as a routine runs as a coroutine on the host plugin.
 */
using System;
using System.Collections;
using BepInEx;

namespace GojoSatoruMod
{
    /// <summary>Named, isolated setup steps for a character plugin.</summary>
    internal static class JujutsuStartup
    {
        static BaseUnityPlugin host;

        /// <summary>The plugin whose coroutines run the routine steps.</summary>
        internal static void UseHost(BaseUnityPlugin plugin)
        {
            host = plugin;
        }

        internal static void Step(string name, Action step)
        {
            Plugin.Log.LogInfo("Step: " + name);
            try
            {
                step();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Step failed: " + name + ": " + e);
            }
        }

        /// <summary>Starts the routine on the host; a failure ends that routine only.</summary>
        internal static void Step(string name, Func<IEnumerator> routine)
        {
            Step(name, delegate { host.StartCoroutine(Guard(name, routine())); });
        }

        /// <summary>The survivor's setup, run now as a step.</summary>
        internal static void Survivor(string key, Action initialize)
        {
            Step(key + "'s survivor", initialize);
        }

        static IEnumerator Guard(string name, IEnumerator routine)
        {
            while (true)
            {
                try
                {
                    if (!routine.MoveNext()) yield break;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Step failed: " + name + ": " + e);
                    yield break;
                }
                yield return routine.Current;
            }
        }
    }
}
