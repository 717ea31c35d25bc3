/*
 * The shared plugin that character plugins depend on: it owns the log, binds the shared config and
 * hands the shared content to the game.
 */
using BepInEx;
using BepInEx.Logging;
using R2API.Utils;

namespace GojoSatoruMod
{
    /// <summary>The shared plugin; Yuji's plugin declares a dependency on its GUID and version.</summary>
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(PluginGuid, "Satoru Gojo", PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dev.draralix.satorugojo";
        public const string PluginVersion = "1.2.4";

        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            JujutsuConfig.Bind(Config);
            JujutsuContentPack.Register();
        }
    }
}
