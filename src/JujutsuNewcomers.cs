/*
 * Builds a playable character from a description: the body prefab around its model, the AI master
 * and the lobby display (kept under an inactive holder), one SkillDef per skill slot and
 * alternative, a family per slot, the four main skills on the skill locator and one extra skill per
 * side key, and the SurvivorDef; and registers all of it in the shared content pack. Also the
 * pieces a character's body callback adds for the HUD: the stance strip and the variant looks.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod
{
    internal static class JujutsuNewcomers
    {
        /// <summary>Per-level growth as a share of the base value, as the game's survivors grow.</summary>
        internal const float LevelHealthShare = 0.3f;
        internal const float LevelDamageShare = 0.2f;
        internal const float DesiredSortPosition = 100f;

        private static GameObject holder;

        /// <summary>One skill: its def's name, tokens, state, look, timing and cost.</summary>
        internal sealed class SkillSlot
        {
            internal string Name;
            /// <summary>Tokens are the prefix + TokenSuffix + "_NAME" / "_DESCRIPTION".</summary>
            internal string TokenSuffix;
            internal Type State;
            internal Sprite Icon;
            internal float Cooldown;
            internal bool MustKeyPress = true;
            internal InterruptPriority Priority = InterruptPriority.Skill;
            internal int MaxStock = 1;
            internal float EnergyCost;
            /// <summary>A share of the pool's maximum, paid on top of EnergyCost.</summary>
            internal float EnergyCostFraction;
            /// <summary>Further variants of the same slot.</summary>
            internal SkillSlot[] Alternatives;
            /// <summary>Makes the def; a CursedEnergySkillDef when null.</summary>
            internal Func<SkillDef> MakeSkillDef;
        }

        /// <summary>What the body callback gets: the side skills made, by key, and their defs.</summary>
        internal sealed class SideSlots
        {
            internal Dictionary<string, GenericSkill> Made = new Dictionary<string, GenericSkill>();
            /// <summary>Each side key's defs, its own first and then its alternatives.</summary>
            internal Dictionary<string, SkillDef[]> Defs = new Dictionary<string, SkillDef[]>();
            internal Color Accent;
        }

        /// <summary>
        /// modelYaw turns the model about the vertical (degrees) to face the body's forward;
        /// baseDamage, baseArmor and baseMoveSpeed are the body's level-1 stats. mainSlots are keyed
        /// "Primary", "Secondary", "Utility", "Special"; each side key gets a GenericSkill of that
        /// skillName outside the skill locator.
        /// </summary>
        internal static SurvivorDef Build(string bodyPrefabName, string masterPrefabName, string displayPrefabName,
            string survivorName, string tokenPrefix, Color accent, float maxHealth, MixamoCharacterModel model,
            float modelYaw, float baseDamage, float baseArmor, float baseMoveSpeed,
            Dictionary<string, SkillSlot> mainSlots, Dictionary<string, SkillSlot> sideSkills,
            Texture2D portrait, Sprite passiveIcon,
            Action<GameObject, SideSlots> configureBody, Action<GameObject> configureDisplay)
        {
            GameObject bodyPrefab = MakePrefab(bodyPrefabName);
            CharacterBody body = bodyPrefab.AddComponent<CharacterBody>();
            body.baseNameToken = tokenPrefix + "NAME";
            body.subtitleNameToken = tokenPrefix + "SUBTITLE";
            body.bodyColor = accent;
            body.portraitIcon = portrait;
            body.baseMaxHealth = maxHealth;
            body.levelMaxHealth = maxHealth * LevelHealthShare;
            body.baseDamage = baseDamage;
            body.levelDamage = baseDamage * LevelDamageShare;
            body.baseArmor = baseArmor;
            body.baseMoveSpeed = baseMoveSpeed;
            HealthComponent health = bodyPrefab.AddComponent<HealthComponent>();
            bodyPrefab.AddComponent<CharacterMotor>();
            bodyPrefab.AddComponent<CharacterDirection>();
            bodyPrefab.AddComponent<InputBankTest>();
            bodyPrefab.AddComponent<TeamComponent>();
            SkillLocator locator = bodyPrefab.AddComponent<SkillLocator>();
            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = tokenPrefix + "PASSIVE_NAME",
                skillDescriptionToken = tokenPrefix + "PASSIVE_DESCRIPTION",
                icon = passiveIcon
            };

            // The feet sit CharacterMotor.FootDepth below the body's centre.
            Transform modelRoot = AddModel(bodyPrefab, model, modelYaw, CharacterMotor.FootDepth,
                survivorName, tokenPrefix, accent);
            bodyPrefab.AddComponent<ModelLocator>().modelTransform = modelRoot;
            GameObject hurtBox = new GameObject("HurtBox");
            hurtBox.transform.SetParent(modelRoot, false);
            hurtBox.AddComponent<HurtBox>().healthComponent = health;
            AddMachine(bodyPrefab, "Body", typeof(GenericCharacterMain));
            AddMachine(bodyPrefab, "Weapon", typeof(Idle));
            bodyPrefab.AddComponent<CursedEnergyController>();
            bodyPrefab.AddComponent<GojoModelAnimator>();

            foreach (KeyValuePair<string, SkillSlot> entry in mainSlots)
            {
                GenericSkill skill = AddSkill(bodyPrefab, entry.Key, entry.Value, survivorName, tokenPrefix, out _);
                switch (entry.Key)
                {
                    case "Primary": locator.primary = skill; break;
                    case "Secondary": locator.secondary = skill; break;
                    case "Utility": locator.utility = skill; break;
                    case "Special": locator.special = skill; break;
                }
            }
            SideSlots sides = new SideSlots { Accent = accent };
            foreach (KeyValuePair<string, SkillSlot> entry in sideSkills)
            {
                sides.Made[entry.Key] = AddSkill(bodyPrefab, entry.Key, entry.Value, survivorName, tokenPrefix,
                    out SkillDef[] defs);
                sides.Defs[entry.Key] = defs;
            }

            GameObject masterPrefab = MakePrefab(masterPrefabName);
            masterPrefab.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            masterPrefab.AddComponent<BaseAI>();

            GameObject displayPrefab = MakePrefab(displayPrefabName);
            AddModel(displayPrefab, model, modelYaw, 0f, survivorName, tokenPrefix, accent);

            configureBody?.Invoke(bodyPrefab, sides);
            configureDisplay?.Invoke(displayPrefab);

            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = survivorName;
            survivor.bodyPrefab = bodyPrefab;
            survivor.displayPrefab = displayPrefab;
            survivor.displayNameToken = tokenPrefix + "NAME";
            survivor.descriptionToken = tokenPrefix + "DESCRIPTION";
            survivor.outroFlavorToken = tokenPrefix + "OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = tokenPrefix + "OUTRO_FAILURE";
            survivor.primaryColor = accent;
            survivor.desiredSortPosition = DesiredSortPosition;

            JujutsuContentPack.Bodies.Add(bodyPrefab);
            JujutsuContentPack.Masters.Add(masterPrefab);
            JujutsuContentPack.Survivors.Add(survivor);
            return survivor;
        }

        /// <summary>
        /// Adds the strip showing the stance's icon, name and description to the HUD; the strip
        /// finds the stance on the body, so characterKey is not needed.
        /// </summary>
        internal static void AddStanceStrip(GameObject bodyPrefab, string characterKey, string nameToken,
            string descriptionToken, Sprite icon)
        {
            JujutsuStanceStrip strip = bodyPrefab.AddComponent<JujutsuStanceStrip>();
            strip.nameToken = nameToken;
            strip.descriptionToken = descriptionToken;
            strip.icon = icon;
        }

        /// <summary>Pairs each def, in order, with a look; none when defs is null.</summary>
        internal static GojoExtraSkillHud.Variant[] BuildHudVariants(SkillDef[] defs,
            params (Sprite icon, string label)[] looks)
        {
            int count = defs == null ? 0 : Mathf.Min(defs.Length, looks.Length);
            GojoExtraSkillHud.Variant[] variants = new GojoExtraSkillHud.Variant[count];
            for (int index = 0; index < count; index++)
            {
                variants[index] = new GojoExtraSkillHud.Variant
                {
                    Skill = defs[index], Icon = looks[index].icon, Label = looks[index].label
                };
            }
            return variants;
        }

        // A new object under the inactive holder, so it gets no messages until instantiated.
        private static GameObject MakePrefab(string name)
        {
            if (!holder)
            {
                holder = new GameObject("JujutsuPrefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            return prefab;
        }

        // The model under owner, its feet drop below the owner's origin, with the character
        // model and a skin selector offering the character's own look.
        private static Transform AddModel(GameObject owner, MixamoCharacterModel model, float yaw, float drop,
            string survivorName, string tokenPrefix, Color accent)
        {
            Transform root = model.Build().transform;
            root.SetParent(owner.transform, false);
            root.localPosition = Vector3.down * drop;
            root.localRotation = Quaternion.Euler(0f, yaw, 0f);
            CharacterModel characterModel = root.gameObject.AddComponent<CharacterModel>();
            characterModel.body = owner.GetComponent<CharacterBody>();
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + survivorName + "Default";
            skin.nameToken = tokenPrefix + "SKIN_DEFAULT_NAME";
            skin.icon = GojoAssets.CreateSkinIcon("tex" + survivorName + "SkinDefault", accent, Color.black);
            skin.rootObject = root.gameObject;
            root.gameObject.AddComponent<ModelSkinController>().skins = new[] { skin };
            return root;
        }

        private static void AddMachine(GameObject bodyPrefab, string name, Type main)
        {
            EntityStateMachine machine = bodyPrefab.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(main);
            machine.initialStateType = machine.mainStateType;
        }

        // The slot's def and its alternatives' in one family, on a new GenericSkill named key.
        private static GenericSkill AddSkill(GameObject bodyPrefab, string key, SkillSlot slot, string survivorName,
            string tokenPrefix, out SkillDef[] defs)
        {
            List<SkillSlot> all = new List<SkillSlot> { slot };
            all.AddRange(slot.Alternatives ?? Array.Empty<SkillSlot>());
            defs = new SkillDef[all.Count];
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = survivorName + key + "Family";
            family.variants = new SkillFamily.Variant[all.Count];
            for (int index = 0; index < all.Count; index++)
            {
                defs[index] = MakeDef(all[index], tokenPrefix);
                family.variants[index] = new SkillFamily.Variant { skillDef = defs[index] };
                JujutsuContentPack.SkillDefs.Add(defs[index]);
                if (!JujutsuContentPack.EntityStates.Contains(all[index].State))
                {
                    JujutsuContentPack.EntityStates.Add(all[index].State);
                }
            }
            JujutsuContentPack.SkillFamilies.Add(family);
            GenericSkill skill = bodyPrefab.AddComponent<GenericSkill>();
            skill.skillName = key;
            skill._skillFamily = family;
            return skill;
        }

        private static SkillDef MakeDef(SkillSlot slot, string tokenPrefix)
        {
            SkillDef def = slot.MakeSkillDef != null
                ? slot.MakeSkillDef()
                : ScriptableObject.CreateInstance<CursedEnergySkillDef>();
            def.name = slot.Name;
            def.skillName = slot.Name;
            def.skillNameToken = tokenPrefix + slot.TokenSuffix + "_NAME";
            def.skillDescriptionToken = tokenPrefix + slot.TokenSuffix + "_DESCRIPTION";
            def.icon = slot.Icon;
            def.activationState = new SerializableEntityStateType(slot.State);
            def.activationStateMachineName = "Weapon";
            def.baseRechargeInterval = slot.Cooldown;
            def.baseMaxStock = slot.MaxStock;
            def.mustKeyPress = slot.MustKeyPress;
            def.interruptPriority = slot.Priority;
            if (def is CursedEnergySkillDef energy)
            {
                energy.EnergyCost = slot.EnergyCost;
                energy.EnergyCostFraction = slot.EnergyCostFraction;
            }
            return def;
        }
    }
}
