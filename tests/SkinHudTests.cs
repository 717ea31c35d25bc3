/*
 * Issue 9: skins and the side-skill HUD. Yuji's seven skins and the outfit group each shows, the
 * chosen outfit built on his rig, the lone own outfit without the skins file, and the HUD's slots
 * (keys, cooldown, stock, the variant's look) with the stance strip.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks Yuji's skins and side-skill HUD against a running game that the constructor starts.
    /// It covers the start log and skin list, which outfit child each skin leaves active on a
    /// spawned body, how the fourth outfit binds to his skeleton, the fallback when the skins file
    /// is moved away, and what the HUD draws. Skin and loadout choices go through console commands.
    /// Dispose sets both back to variant 0, so a later test that spawns Yuji gets the first skin
    /// and the first side-kick variant. HUD checks read the last drawn frame through Drawn and
    /// Slot.
    /// </summary>
    public sealed class SkinHudTests : HostTest, IDisposable
    {
        /// <summary>
        /// Skin name suffixes in skin-index order: index i is chosen with "skin i", its name token
        /// is built from the same suffix, and it must show the child "YujiOutfit" + Names[i].
        /// </summary>
        static readonly string[] Names = { "DEFAULT", "SECOND", "THIRD", "FOURTH", "FIFTH", "SIXTH", "SEVENTH" };

        public SkinHudTests(Host host) : base(host)
        {
            Host.Game.Start();
        }

        public void Dispose()
        {
            Host.Game.Run("skin 0");
            Host.Game.Run("loadout SideKick 0");
        }

        [Fact]
        public void TheBodyOffersSevenSkinsEachShowingOnlyItsOutfitGroup()
        {
            string[] lines = Host.StartLog.Select(line => line.Data.ToString()).ToArray();
            Assert.Contains("Yuji extra skins: registered 7 skins on YujiItadoriBody.", lines);
            // Single fails if the audit line is logged twice, as well as when it is missing.
            Assert.Single(lines, line => line.StartsWith("Texture audit:"));
            Assert.Contains("Texture audit: 0 of 0 textures found.", lines);

            SkinDef[] skins = Survivor().bodyPrefab.GetComponentInChildren<ModelSkinController>(true).skins;
            // Comparing the two sequences also fixes their order, so skins[0] is the DEFAULT skin
            // and skins[6] the SEVENTH.
            Assert.Equal(Names.Select(name => "CODEX_YUJI_SKIN_" + name + "_NAME"), skins.Select(skin => skin.nameToken));
            Assert.All(skins, skin => Assert.NotNull(skin.icon.texture));
            Assert.Equal("Jujutsu High", Language.GetString(skins[0].nameToken));
            Assert.Equal("Shinjuku Showdown", Language.GetString(skins[6].nameToken));
            Texture portrait = Survivor().bodyPrefab.GetComponent<CharacterBody>().portraitIcon;
            Assert.Equal(("texYujiPortrait", 64, TextureWrapMode.Clamp), (portrait.name, portrait.width, portrait.wrapMode));
            for (int skin = 0; skin < Names.Length; skin++)
            {
                Host.Game.Run("skin " + skin);
                CharacterBody yuji = Host.Game.SpawnYuji(Vector3.zero);
                Transform model = yuji.modelLocator.modelTransform;
                // Only direct children of the model are scanned, and activeSelf ignores the parent
                // chain, so the one name left is the outfit this skin switched on.
                string[] shown = Enumerable.Range(0, model.childCount).Select(model.GetChild)
                    .Where(child => child.name.StartsWith("YujiOutfit") && child.gameObject.activeSelf)
                    .Select(child => child.name).ToArray();
                Assert.Equal(new[] { "YujiOutfit" + Names[skin] }, shown);
                // Unity destroys objects at the end of the frame, so the step lets master and body
                // go before the next pass spawns another Yuji.
                UnityEngine.Object.Destroy(yuji.master.gameObject);
                UnityEngine.Object.Destroy(yuji.gameObject);
                HostLoop.Step();
            }
        }

        [Fact]
        public void TheChosenOutfitIsBuiltAsSkinnedRenderersOnHisBones()
        {
            Host.Game.Run("skin 3");
            Transform model = Host.Game.SpawnYuji(Vector3.zero).modelLocator.modelTransform;
            // GetComponentsInChildren skips inactive objects, so the hidden default outfit is not
            // counted and exactly one renderer must be active.
            SkinnedMeshRenderer part = Assert.Single(model.GetComponentsInChildren<SkinnedMeshRenderer>());
            Assert.Equal("YujiOutfitFOURTH", part.transform.parent.name);
            Assert.Equal("Outfit2", part.name);
            Assert.Equal("matYujiSkin_Outfit2", part.sharedMaterial.name);
            // Transform.Find also reaches inactive children, which lets the check read the default
            // outfit's renderer while it is hidden.
            SkinnedMeshRenderer own = model.Find("YujiOutfitDEFAULT/Body").GetComponent<SkinnedMeshRenderer>();
            Assert.False(own.gameObject.activeInHierarchy);
            // The extra outfit uses the very same bone transforms as his own mesh, so it follows
            // his animation; equal bone and bindpose counts keep each bone paired with a bind
            // pose.
            Assert.Equal(own.bones, part.bones);
            Assert.All(part.bones, bone => Assert.True(bone.IsChildOf(model)));
            Assert.Equal("mixamorig:Hips", part.rootBone.name);
            Assert.Equal(part.bones.Length, part.sharedMesh.bindposes.Length);

            // Read by reflection through the Any flags; index 2 pairs with Outfit2, the mesh the
            // fourth skin carries, and must equal that mesh's highest vertex to four decimals.
            float[] heights = (float[])PluginType("JujutsuNeckFit").GetProperty("OutfitHeights", Any).GetValue(null);
            Assert.Equal(6, heights.Length);
            Assert.Equal(part.sharedMesh.vertices.Max(vertex => vertex.y), heights[2], 4);
        }

        [Fact]
        public void WithoutTheSkinsFileOnlyHisOwnOutfitIsOffered()
        {
            string file = Path.Combine(Game.PluginFolder, "GojoSatoruMod", "assets", "yuji-skins.model");
            GameObject prefab = new GameObject("YujiItadoriBody");
            ModelSkinController controller = prefab.AddComponent<ModelSkinController>();
            SkinDef own = ScriptableObject.CreateInstance<SkinDef>();
            controller.skins = new[] { own };
            // The file is renamed aside, and the finally block moves it back even if the invoked
            // method throws, so later tests still find it.
            File.Move(file, file + ".away");
            try
            {
                PluginType("Visuals.YujiExtraSkins").GetMethod("RegisterOnPrefab", Any).Invoke(null, new object[] { prefab });
            }
            finally
            {
                File.Move(file + ".away", file);
            }
            // The prefab keeps exactly the one skin it was given.
            Assert.Equal(new[] { own }, controller.skins);
            Assert.Equal("Yuji extra skins: yuji-skins.model is absent, so only his own outfit is offered.", Host.Log[^1].Data.ToString());
            Assert.DoesNotContain(prefab.GetComponentsInChildren<Transform>(true), child => child.name.StartsWith("YujiOutfit"));
        }

        [Fact]
        public void TheHudShowsEachSideSkillWithItsKeyCooldownAndStockAndTheStanceStrip()
        {
            Host.Game.SpawnYuji(Vector3.zero);
            HostLoop.Step();
            string stanceName = Language.GetString("CODEX_YUJI_STANCE_NAME");
            // The stance strip comes first in the frame: its texture, the stance name tagged with
            // the current side, then the description.
            Assert.Equal(new[] { "texYujiStanceYuji", stanceName + " (YUJI)", Language.GetString("CODEX_YUJI_STANCE_DESCRIPTION") }, Drawn().Take(3));
            Assert.Equal(new[] { "texYujiBlood", "BLOOD", "F", "1" }, Slot("BLOOD"));
            Assert.Equal(new[] { "texYujiImpact", "QUAKE", "G", "1" }, Slot("QUAKE"));
            Assert.Equal(new[] { "texYujiDomain", "DOMAIN", "T", "1" }, Slot("DOMAIN"));

            Host.Game.Press("F", 2);
            HostLoop.Step(10);
            // After a use the slot gains a label: the remaining cooldown sits at index 3 and the
            // stock moves to index 4, here 0.
            string[] used = Slot("BLOOD");
            Assert.Equal("0", used[4]);
            float left = float.Parse(used[3], CultureInfo.InvariantCulture);
            Assert.InRange(left, 6f, 7f);
            // The cooldown label is expected to drop by about one second over these 50 steps.
            HostLoop.Step(50);
            Assert.InRange(left - float.Parse(Slot("BLOOD")[3], CultureInfo.InvariantCulture), 0.9f, 1.1f);

            // X swaps the stance, and the strip then shows the Sukuna texture and name.
            Host.Game.Press("X", 2);
            Assert.Equal(new[] { "texYujiStanceSukuna", stanceName + " (SUKUNA)" }, Drawn().Take(2));
        }

        [Fact]
        public void WithScissorsInTheLoadoutTheKickSlotShowsCut()
        {
            Host.Game.Run("loadout SideKick 1");
            Host.Game.SpawnYuji(Vector3.zero);
            HostLoop.Step();
            // Variant 1 of SideKick is the scissors; the CUT slot keeps the G key of the quake
            // slot it replaces and starts with a stock of 3.
            Assert.Equal(new[] { "texYujiScissors", "CUT", "G", "3" }, Slot("CUT"));
            Assert.DoesNotContain("QUAKE", Drawn());
        }

        /// <summary>
        /// Single throws unless exactly one registered survivor has Yuji's cached name.
        /// </summary>
        static SurvivorDef Survivor() => SurvivorCatalog.allSurvivorDefs.Single(def => def.cachedName == Game.YujiSurvivor);

        /// <summary>What the GUI drew in the last frame: texture names and label texts.</summary>
        static string[] Drawn() => GUI.Drawn.Select(drawn => drawn.Substring(drawn.IndexOf(": ") + 2)).ToArray();

        /// <summary>One HUD slot: its texture, then the labels drawn up to the next texture.</summary>
        static string[] Slot(string name)
        {
            string[] drawn = Drawn();
            // The name label directly follows its texture, so the slot starts one item earlier;
            // with drawn items texYujiBlood, BLOOD, F, 1, texYujiImpact, at is 0.
            int at = Array.IndexOf(drawn, name) - 1;
            // Index 0 is always taken because it is the slot's own texture. Later items stop at
            // the first raw GUI entry that starts with "texture", a prefix Drawn strips, so the
            // raw list is read at the same position. In the example this returns the four items
            // before texYujiImpact.
            return drawn.Skip(at).TakeWhile((text, index) => index == 0 || !GUI.Drawn[at + index].StartsWith("texture")).ToArray();
        }
    }
}
