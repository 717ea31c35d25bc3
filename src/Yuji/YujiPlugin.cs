/*
 * Starts the Yuji character plugin. It points the shared startup helpers at this plugin and its
 * folder, then runs his setup as named steps in a fixed order: text, assets, voice, flow buff,
 * vessel, and the synced flow hit. It registers the survivor last and logs the loaded version.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using R2API;
using R2API.Utils;
using UnityEngine;

namespace GojoSatoruMod.Yuji
{
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInDependency(Plugin.PluginGuid, Plugin.PluginVersion)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class YujiPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dev.draralix.yujiitadori";
        public const string PluginVersion = "1.2.4";
        public const string PluginName = "Yuji Itadori";

        void Awake()
        {
            JujutsuStartup.UseHost(this);
            // Path.GetDirectoryName(Info.Location) is the folder that holds this plugin's
            // assembly, and adding it lets later asset lookups search beside the plugin.
            JujutsuAssetPaths.AddPlugin(Path.GetDirectoryName(Info.Location));
            JujutsuStartup.Step("Yuji's text", YujiLanguage.Register);
            JujutsuStartup.Step("Yuji's assets", YujiAssets.Initialize);
            JujutsuStartup.Step("Yuji's voice", YujiAssets.LoadVoices);
            JujutsuStartup.Step("Yuji's flow buff", YujiBuffs.Register);
            JujutsuStartup.Step("Yuji's vessel", YujiVessel.Initialize);
            JujutsuStartup.Step("Yuji's flow", delegate
            {
                JujutsuHitSync.Register(YujiVessel.FlowHit, YujiVessel.ClaimReach, YujiVessel.LandFlow);
            });
            // Registered last so every asset, prefab and skill it needs already exists.
            JujutsuStartup.Survivor("Yuji", YujiSurvivor.Initialize);
            Logger.LogInfo("Yuji Itadori " + PluginVersion + " loaded.");
        }
    }
}
