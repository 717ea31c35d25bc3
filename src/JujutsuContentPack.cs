/*
 * Collects the assembly's content (buffs, bodies, masters, survivors, skills, states) and hands it
 * to the game when the game collects its content pack providers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod
{
    /// <summary>The shared content pack; fill the lists before the game collects content.</summary>
    internal static class JujutsuContentPack
    {
        /// <summary>
        /// These lists are read when the provider loads its static content, so they must be filled
        /// before then.
        /// </summary>
        internal static readonly List<BuffDef> Buffs = new List<BuffDef>();
        internal static readonly List<GameObject> Bodies = new List<GameObject>();
        internal static readonly List<GameObject> Masters = new List<GameObject>();
        internal static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();
        internal static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        internal static readonly List<Type> EntityStates = new List<Type>();

        internal static void Register()
        {
            // Every time the game gathers providers, a new Provider is added. That provider reads
            // the lists when it loads, not when Register runs.
            ContentManager.collectContentPackProviders += add => add(new Provider());
        }

        sealed class Provider : IContentPackProvider
        {
            readonly ContentPack pack = new ContentPack();

            public string identifier => Plugin.PluginGuid;

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                // ToArray copies each list as it stands at this moment. Anything added afterwards
                // does not reach this pack.
                pack.buffDefs.Add(Buffs.ToArray());
                pack.bodyPrefabs.Add(Bodies.ToArray());
                pack.masterPrefabs.Add(Masters.ToArray());
                pack.survivorDefs.Add(Survivors.ToArray());
                pack.skillDefs.Add(SkillDefs.ToArray());
                pack.skillFamilies.Add(SkillFamilies.ToArray());
                pack.entityStateTypes.Add(EntityStates.ToArray());
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                // The pack assembled in LoadStaticContentAsync is copied into the output the game
                // supplies.
                ContentPack.Copy(pack, args.output);
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                yield break;
            }
        }
    }
}
