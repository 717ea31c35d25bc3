/*
 * Describes the character to JujutsuNewcomers.Build as four main skill slots and three side
 * skills, each given as SkillSlot entries, plus body and display callbacks passed alongside them.
 * Initialize stores the resulting SurvivorDef. It then wraps that SurvivorDef, with hints, voice
 * hooks and YujiVessel's reward callback, into a JujutsuCharacter registered with
 * JujutsuCharacters. ConfigureBody attaches the character's components, stance, skins and a
 * three-slot extra skill HUD to the body, and ConfigureDisplay gives the display prefab the same
 * skins. Costs holds the same cooldowns and costs as named constants.
 */
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using R2API;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Yuji Itadori, built through JujutsuNewcomers;
    /// everything character-specific lives in this file.
    /// </summary>
    internal static class YujiSurvivor
    {
        /// <summary>
        /// Null until Initialize has run; it is set once from Build's result and handed on to the
        /// JujutsuCharacter definition.
        /// </summary>
        internal static SurvivorDef SurvivorDef { get; private set; }

        internal static void Initialize()
        {
            const string bodyPrefabName = "YujiItadoriBody";
            const string masterPrefabName = "YujiItadoriMonsterMaster";
            const string displayPrefabName = "YujiItadoriDisplay";
            const string survivorName = "YujiItadori";
            const string tokenPrefix = YujiLanguage.Prefix;

            Color accent = YujiLanguage.Colour;
            float maxHealth = 92f;

            // Scale comes from config, falling back to 1.2 when the entry is null.
            MixamoCharacterModel characterModel = new MixamoCharacterModel("Yuji", "yuji.model", "yuji",
                JujutsuConfig.YujiModelScale?.Value ?? 1.2f, "yuji.anim");

            // Keys name the four main slots. Cooldowns and energy costs come from Costs and match
            // the numbers in YujiLanguage's text, so both must change together.
            Dictionary<string, JujutsuNewcomers.SkillSlot> primarySlots = new()
            {
                ["Primary"] = new()
                {
                    Name = "YujiDivergentFist", TokenSuffix = "PRIMARY", State = typeof(YujiDivergentFistState),
                    Icon = YujiAssets.DivergentIcon, Cooldown = Costs.DivergentFistCooldown,
                    MustKeyPress = false,
                    Priority = InterruptPriority.Any
                },
                ["Secondary"] = new()
                {
                    Name = "YujiManjiKick", TokenSuffix = "SECONDARY", State = typeof(YujiManjiKickState),
                    Icon = YujiAssets.KickIcon, Cooldown = Costs.ManjiKickCooldown
                },
                ["Utility"] = new()
                {
                    Name = "YujiRush", TokenSuffix = "UTILITY", State = typeof(YujiRushState),
                    Icon = YujiAssets.RushIcon, Cooldown = Costs.RushCooldown, MaxStock = Costs.RushCharges
                },
                ["Special"] = new()
                {
                    Name = "YujiBlackFlash", TokenSuffix = "FLASH", State = typeof(YujiBlackFlashState),
                    Icon = YujiAssets.FlashIcon, Cooldown = Costs.BlackFlashCooldown,
                    EnergyCost = Costs.BlackFlashEnergy, Priority = InterruptPriority.PrioritySkill,
                    Alternatives = new[]
                    {
                        new JujutsuNewcomers.SkillSlot
                        {
                            // Nested under Special's Alternatives rather than given its own key,
                            // so it belongs to the Special slot.
                            Name = "YujiSoulStrike", TokenSuffix = "SOUL", State = typeof(YujiSoulStrikeState),
                            Icon = YujiAssets.SoulIcon, Cooldown = Costs.SoulStrikeCooldown,
                            EnergyCost = Costs.SoulStrikeEnergy, Priority = InterruptPriority.PrioritySkill
                        }
                    }
                }
            };

            // These three keys are the ones ConfigureBody looks up in slots.Made and slots.Defs,
            // so renaming any of them changes what that method finds. SideDomain's
            // EnergyCostFraction reads the config entry directly at this point.
            Dictionary<string, JujutsuNewcomers.SkillSlot> sideSkills = new()
            {
                ["SideDomain"] = new()
                {
                    Name = "YujiDomain", TokenSuffix = "DOMAIN", State = typeof(YujiDomainState),
                    Icon = YujiAssets.DomainIcon, Cooldown = Costs.DomainCooldown,
                    EnergyCostFraction = JujutsuConfig.DomainEnergyFraction.Value,
                    Priority = InterruptPriority.PrioritySkill
                },
                ["SideKick"] = new()
                {
                    Name = "YujiDivergentQuake", TokenSuffix = "QUAKE", State = typeof(YujiDivergentImpactState),
                    Icon = YujiAssets.ImpactIcon, Cooldown = Costs.DivergentImpactCooldown,
                    EnergyCost = Costs.DivergentImpactEnergy,
                    Priority = InterruptPriority.PrioritySkill,
                    Alternatives = new[]
                    {
                        new JujutsuNewcomers.SkillSlot
                        {
                            // Scissors sits under SideKick's Alternatives; its icon and the "CUT"
                            // label are the second variant ConfigureBody hands to the HUD for that
                            // slot.
                            Name = "YujiScissors", TokenSuffix = "SCISSORS", State = typeof(YujiScissorsState),
                            Icon = YujiAssets.ScissorsIcon, Cooldown = Costs.ScissorsCooldown,
                            EnergyCost = Costs.ScissorsEnergy, MaxStock = Costs.ScissorsCharges,
                            MustKeyPress = false, Priority = InterruptPriority.Skill
                        }
                    }
                },
                ["SideReach"] = new()
                {
                    Name = "YujiPiercingBlood", TokenSuffix = "BLOOD", State = typeof(YujiPiercingBloodState),
                    Icon = YujiAssets.BloodIcon, Cooldown = Costs.PiercingBloodCooldown,
                    MakeSkillDef = () => ScriptableObject.CreateInstance<YujiPiercingBloodSkillDef>(),
                    EnergyCost = Costs.PiercingBloodEnergy, Priority = InterruptPriority.PrioritySkill
                }
            };

            // Receives both slot dictionaries, the 92 max health and the two callbacks below. It
            // must complete before the definition that follows, which reads SurvivorDef.
            SurvivorDef = JujutsuNewcomers.Build(
                bodyPrefabName, masterPrefabName, displayPrefabName, survivorName, tokenPrefix, accent, maxHealth,
                characterModel, 180f, 13f, 8f, 7.6f,
                primarySlots, sideSkills,
                YujiAssets.Portrait, YujiAssets.PassiveIcon,
                ConfigureBody,
                ConfigureDisplay);

            // Bundles the survivor with hint lines and delegates. SpawnLine is a lambda, so
            // YujiAssets.SpawnVoice is read when it is called, not now, while the other voice and
            // reward entries are method groups bound here.
            JujutsuCharacter definition = new()
            {
                Key = "Yuji",
                BodyPrefix = "YujiItadori",
                MenuOrder = 0,
                Hints =
                [
                    "A punch into a kick on the beat guarantees a Black Flash",
                    "A run of Black Flashes stacks healing and armour",
                    "T opens his domain",
                    "X lends his fists to Sukuna - they land much further out and cut wider",
                    "Lent hands drain the bar and stop melee refilling it, so it is a window"
                ],
                Survivor = SurvivorDef,
                SpawnLine = () => YujiAssets.SpawnVoice,
                FlashVoice = YujiAssets.PlayFlashVoice,
                EffortVoice = YujiAssets.TryPlayVoice,
                RewardFlash = YujiVessel.RequestReward
            };
            // Registered last, after SurvivorDef is set, so the definition never carries a null
            // survivor.
            JujutsuCharacters.Register(definition);
        }

        /// <summary>
        /// Everything here is gated on both SideReach and SideKick having been made; if either is
        /// missing, the body gets none of these components, no stance and no HUD.
        /// </summary>
        private static void ConfigureBody(GameObject bodyPrefab, JujutsuNewcomers.SideSlots slots)
        {
            if (slots.Made.ContainsKey("SideReach") && slots.Made.ContainsKey("SideKick"))
            {
                // The controller receives the made skills in reach, kick, domain order.
                bodyPrefab.AddComponent<YujiSideSkillController>()
                    .Configure(slots.Made["SideReach"], slots.Made["SideKick"], slots.Made["SideDomain"]);
                bodyPrefab.AddComponent<YujiDomainField>();
                bodyPrefab.AddComponent<RootedArmorController>();
                bodyPrefab.AddComponent<SpawnVoiceController>().UseVoice("Yuji");
                bodyPrefab.AddComponent<YujiLowHealthVoice>();
                bodyPrefab.AddComponent<YujiVessel>();
                // The stance is attached with both icons. The stance strip then reads the
                // STANCE_NAME and STANCE_DESCRIPTION keys built from YujiLanguage.Prefix, which
                // must exist as registered tokens.
                GojoSatoruMod.Components.JujutsuStance.Attach(bodyPrefab, "SUKUNA", "YUJI",
                    YujiSukunaHands.Cursed, "Yuji",
                    YujiAssets.StanceSukunaIcon, YujiAssets.StanceYujiIcon);
                JujutsuNewcomers.AddStanceStrip(bodyPrefab, "Yuji",
                    YujiLanguage.Prefix + "STANCE_NAME", YujiLanguage.Prefix + "STANCE_DESCRIPTION",
                    YujiAssets.StanceSukunaIcon);
                bodyPrefab.AddComponent<YujiSukunaHands>();
                bodyPrefab.AddComponent<YujiFlowGlow>();
                // Skins are registered on the prefab and then applied to its CharacterModel; the
                // true argument lets the search include inactive children.
                YujiExtraSkins.RegisterOnPrefab(bodyPrefab);
                YujiExtraSkins.Apply(bodyPrefab.GetComponentInChildren<CharacterModel>(true));

                // Three HUD slots in reach, kick, domain order. Bind labels come from
                // JujutsuInput.Describe on the configured keys at this moment, so later rebinding
                // is not reflected. Defs may lack the SideKick key, in which case BuildHudVariants
                // gets null. The icon-and-name pairs follow the same order as the Quake skill and
                // its Scissors alternative.
                bodyPrefab.AddComponent<GojoExtraSkillHud>().Configure(
                    new GojoExtraSkillHud.Slot
                    {
                        Skill = slots.Made["SideReach"], Icon = YujiAssets.BloodIcon,
                        Bind = JujutsuInput.Describe(JujutsuConfig.SideSkill1Key.Value), ShortName = "BLOOD",
                        Accent = slots.Accent
                    },
                    new GojoExtraSkillHud.Slot
                    {
                        Skill = slots.Made["SideKick"], Icon = YujiAssets.ImpactIcon,
                        Bind = JujutsuInput.Describe(JujutsuConfig.SideSkill2Key.Value), ShortName = "QUAKE",
                        Variants = JujutsuNewcomers.BuildHudVariants(
                            slots.Defs.TryGetValue("SideKick", out SkillDef[] resolved) ? resolved : null,
                            (YujiAssets.ImpactIcon, "QUAKE"), (YujiAssets.ScissorsIcon, "CUT")),
                        Accent = slots.Accent
                    },
                    new GojoExtraSkillHud.Slot
                    {
                        Skill = slots.Made["SideDomain"], Icon = YujiAssets.DomainIcon,
                        Bind = JujutsuInput.Describe(JujutsuConfig.DomainKey.Value), ShortName = "DOMAIN",
                        Accent = slots.Accent
                    });
            }
        }

        /// <summary>
        /// Applies the same two skin steps to the display prefab.
        /// </summary>
        private static void ConfigureDisplay(GameObject displayPrefab)
        {
            YujiExtraSkins.RegisterOnPrefab(displayPrefab);
            YujiExtraSkins.Apply(displayPrefab.GetComponentInChildren<CharacterModel>(true));
        }

        /// <summary>Yuji's numbers, declared once.</summary>
        internal static class Costs
        {
            /// <summary>
            /// The numbers the slot dictionaries read; YujiLanguage writes them as literals, so
            /// each edit must be repeated there.
            /// </summary>
            internal const float DivergentFistCooldown = 0f;
            internal const float ManjiKickCooldown = 3f;
            internal const float RushCooldown = 7f;
            internal const int RushCharges = 1;
            internal const float BlackFlashCooldown = 14f;
            internal const float BlackFlashEnergy = 35f;
            internal const float SoulStrikeCooldown = 10f;
            internal const float SoulStrikeEnergy = 26f;
            // 12m across, 9.2m deep; 3 held, 1 tap
            internal const float ScissorsCooldown = 2f;
            internal const float ScissorsEnergy = 6f;
            internal const int ScissorsCharges = 3;
            internal const float DivergentImpactCooldown = 16f;
            internal const float DivergentImpactEnergy = 35f;
            internal const float LeapCooldown = 7f;
            internal const float DomainCooldown = 70f;
            internal const float PiercingBloodCooldown = 7f;
            internal const float PiercingBloodEnergy = 12f;
        }
    }
}
