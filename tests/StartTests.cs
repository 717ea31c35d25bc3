/* Issue 3: the start. Loading the plugin folder starts both plugins and registers Yuji with the game. */
using System;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Reads the log the host captured while loading the plugin folder and checks load order, the
    /// final line and that no error was logged. It then reads back what the plugins registered:
    /// language strings, buffs, the single survivor with its health and skill variants, and every
    /// skill icon.
    /// </summary>
    public sealed class StartTests : HostTest
    {
        public StartTests(Host host) : base(host)
        {
        }

        [Fact]
        public void LoadingThePluginFolderStartsBothPluginsAndRegistersYuji()
        {
            string[] lines = Host.StartLog.Select(line => line.Data.ToString()).ToArray();
            int gojo = Array.IndexOf(lines, "Loading [Satoru Gojo 1.2.4]");
            // IndexOf gives -1 for a missing line, so this range needs Gojo's loading line to be
            // present and earlier than Yuji's.
            Assert.InRange(gojo, 0, Array.IndexOf(lines, "Loading [Yuji Itadori 1.2.4]") - 1);
            Assert.Equal("Yuji Itadori 1.2.4 loaded.", lines[^1]);
            // Scans the whole host log, not only the start log.
            Assert.DoesNotContain(Host.Log, line => line.Level == LogLevel.Error);

            Assert.Equal("Yuji Itadori", Language.GetString("CODEX_YUJI_NAME"));
            string flash = Language.GetString("CODEX_YUJI_FLASH_DESCRIPTION");
            Assert.Contains("1400% damage", flash);
            Assert.Contains("35 cursed energy", flash);
            Assert.Contains("14s cooldown", flash);

            string[] buffs = Enumerable.Range(0, BuffCatalog.buffCount).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i).name).ToArray();
            Assert.Contains("bdYujiFlow", buffs);
            Assert.Contains("bdYujiDomainHeld", buffs);

            // Single also fails if a second survivor was registered.
            SurvivorDef survivor = Assert.Single(SurvivorCatalog.allSurvivorDefs);
            Assert.Equal("Yuji Itadori", Language.GetString(survivor.displayNameToken));
            GameObject body = survivor.bodyPrefab;
            Assert.Equal(92f, body.GetComponent<CharacterBody>().baseMaxHealth);
            Assert.Equal(new[] { "YujiBlackFlash", "YujiSoulStrike" }, Variants(body, "Special"));
            Assert.Equal(new[] { "YujiDivergentQuake", "YujiScissors" }, Variants(body, "SideKick"));
            // Without this check the loop below would pass on an empty catalog.
            Assert.NotEmpty(SkillCatalog.allSkillDefs);
            foreach (SkillDef skill in SkillCatalog.allSkillDefs)
            {
                Texture2D icon = skill.icon.texture;
                Assert.StartsWith("texYuji", icon.name);
                Assert.Equal(128, icon.width);
            }
        }

        /// <summary>
        /// Single requires exactly one GenericSkill with that slot name; variant names come back in
        /// the family's order, which the expected arrays fix.
        /// </summary>
        static string[] Variants(GameObject body, string skillName) =>
            body.GetComponents<GenericSkill>().Single(skill => skill.skillName == skillName)
                .skillFamily.variants.Select(variant => variant.skillDef.skillName).ToArray();
    }
}
