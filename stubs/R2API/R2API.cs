/* Stand-in for R2API: LanguageAPI, and the network compatibility attribute. */
using System;

namespace R2API
{
    public static class LanguageAPI
    {
        /// <summary>Adds the text of a token to the game's language.</summary>
        public static void Add(string key, string value) => RoR2.Language.SetString(key, value);
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        EveryoneNeedSameModVersion
    }

    /// <summary>Declares what the other players must have; one process plays every part here, so nothing checks it.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness)
        {
        }
    }
}
