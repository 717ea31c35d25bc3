/*
 * The host's part of the example, kept in one class that the tests reuse: loads the plugin folder
 * through the BepInEx stand-in, starts the game and runs one command a line (loadout, skin, stage,
 * spawn, aim, press, step, hit, status, ui), writing what it prints to the given writer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace Example
{
    /// <summary>A run of the game with the plugins loaded, driven by text commands.</summary>
    public sealed class Game
    {
        /// <summary>Frames run after loading, for the plugins' start routines (Yuji's voices load a clip a frame).</summary>
        public const int StartFrames = 30;
        public const float BeetleHealth = 80f;
        /// <summary>Twice a default body's mass, so a blow pushes a beetle a few metres, not across the room.</summary>
        const float BeetleMass = 200f;
        public const string YujiSurvivor = "YujiItadori";
        /// <summary>How many of the latest sounds status names.</summary>
        const int LastSounds = 3;
        /// <summary>Characters of each HUD entry status prints.</summary>
        const int HudWidth = 90;

        readonly TextWriter output;
        readonly Loadout loadout = new Loadout();
        CharacterBody yuji;
        /// <summary>The UI focus that "ui" sets, and the frames it waits (0: none waiting).</summary>
        bool focus;
        int focusIn;

        public Game(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>Where the build copies the plugin: BepInEx/plugins beside this program.</summary>
        public static string PluginFolder => Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");

        /// <summary>Points the config files at the folder and loads the plugins as BepInEx does.</summary>
        public void Load(string pluginFolder, string configFolder)
        {
            Paths.ConfigPath = configFolder;
            Chainloader.LoadPlugins(pluginFolder);
        }

        /// <summary>Runs the plugins' first frames, starts the game (catalogs, a run) and adds the main camera.</summary>
        public void Start()
        {
            HostLoop.Step(StartFrames);
            HostGame.Start();
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        }

        /// <summary>Runs one command line; a bad one prints an error.</summary>
        public void Run(string line)
        {
            string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            try
            {
                switch (words[0])
                {
                    case "loadout":
                        loadout.SetSkillVariant(words[1], Int(words[2]));
                        break;
                    case "skin":
                        loadout.skinIndex = Int(words[1]);
                        break;
                    case "stage":
                        RoR2.Run.instance.stageClearCount = Int(words[1]);
                        break;
                    case "spawn" when words[1] == "yuji":
                        SpawnYuji(Point(words, 2));
                        break;
                    case "spawn" when words[1] == "beetle":
                        SpawnBeetle(Point(words, 2), words.Skip(5).ToArray());
                        break;
                    case "aim":
                        Yuji().inputBank.aimDirection = Point(words, 1);
                        break;
                    case "press":
                        Press(words[1], Int(words[2]));
                        break;
                    case "step":
                        Step(Int(words[1]));
                        break;
                    case "hit":
                        Hit(Int(words[1]));
                        break;
                    case "status":
                        Status();
                        break;
                    case "ui":
                        focus = words[1] switch
                        {
                            "on" => true,
                            "off" => false,
                            _ => throw new FormatException("ui on or ui off")
                        };
                        focusIn = words.Length > 2 ? Int(words[2]) : 0;
                        if (focusIn == 0) Focus();
                        break;
                    default:
                        throw new FormatException("unknown command");
                }
            }
            catch (Exception e)
            {
                output.WriteLine("error: " + line.Trim() + ": " + e.Message);
            }
        }

        /// <summary>The registered survivor's body, spawned for a player with the chosen loadout and skin.</summary>
        public CharacterBody SpawnYuji(Vector3 footPosition)
        {
            SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.First(def => def.cachedName == YujiSurvivor);
            CharacterMaster master = new GameObject("YujiMaster").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<PlayerCharacterMasterController>();
            master.bodyPrefab = survivor.bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            master.loadout.skinIndex = loadout.skinIndex;
            foreach (GenericSkill skill in survivor.bodyPrefab.GetComponents<GenericSkill>())
            {
                master.loadout.SetSkillVariant(skill.skillName, loadout.GetSkillVariant(skill.skillName));
            }
            yuji = master.SpawnBody(footPosition, Quaternion.identity);
            return yuji;
        }

        /// <summary>
        /// A plain enemy built from the game's components, spawned by a master whose AI walks it
        /// toward Yuji. Flags: boss, champion, elite, air (spawned where given, without gravity), hp N.
        /// </summary>
        public CharacterBody SpawnBeetle(Vector3 footPosition, string[] flags)
        {
            GameObject holder = new GameObject("BeetlePrefabs");
            holder.SetActive(false);
            GameObject prefab = new GameObject("BeetleBody");
            prefab.transform.SetParent(holder.transform, false);
            CharacterBody body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = "Beetle";
            int hp = Array.IndexOf(flags, "hp");
            body.baseMaxHealth = hp >= 0 ? Int(flags[hp + 1]) : BeetleHealth;
            body.levelMaxHealth = 0f;
            body.isBoss = flags.Contains("boss");
            body.isChampion = flags.Contains("champion");
            body.isElite = flags.Contains("elite");
            HealthComponent health = prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            CharacterMotor motor = prefab.AddComponent<CharacterMotor>();
            motor.useGravity = !flags.Contains("air");
            motor.mass = BeetleMass;
            prefab.AddComponent<CharacterDirection>();
            prefab.AddComponent<InputBankTest>();
            prefab.AddComponent<SkillLocator>();
            EntityStateMachine machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = "Body";
            machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            GameObject hurtBox = new GameObject("HurtBox");
            hurtBox.transform.SetParent(prefab.transform, false);
            hurtBox.AddComponent<HurtBox>().healthComponent = health;

            CharacterMaster master = new GameObject("BeetleMaster").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<BaseAI>();
            master.bodyPrefab = prefab;
            master.teamIndex = TeamIndex.Monster;
            CharacterBody beetle = master.SpawnBody(footPosition, Quaternion.identity);
            UnityEngine.Object.Destroy(holder);
            return beetle;
        }

        /// <summary>The body nearest Yuji hits him for the damage, through HealthComponent.TakeDamage.</summary>
        public void Hit(float damage)
        {
            CharacterBody target = Yuji();
            CharacterBody from = CharacterBody.readOnlyInstancesList.Where(body => body != target)
                .OrderBy(body => (body.corePosition - target.corePosition).sqrMagnitude).First();
            target.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = from.gameObject, position = target.corePosition });
        }

        /// <summary>Holds a skill button (Primary, Secondary, Utility, Special, Jump) or a KeyCode for the frames.</summary>
        public void Press(string button, int frames)
        {
            FieldInfo field = typeof(InputBankTest).GetField(button switch
            {
                "Primary" => "skill1",
                "Secondary" => "skill2",
                "Utility" => "skill3",
                "Special" => "skill4",
                "Jump" => "jump",
                _ => ""
            });
            if (field == null)
            {
                KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), button, true);
                HostLoop.SetKey(key, true);
                Step(frames);
                HostLoop.SetKey(key, false);
                return;
            }
            InputBankTest bank = Yuji().inputBank;
            for (int i = 0; i < frames; i++)
            {
                Push(bank, field, true);
                Step(1);
            }
            Push(bank, field, false);
        }

        /// <summary>Runs the frames one at a time; a waiting UI focus comes once its frames have run.</summary>
        void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                HostLoop.Step();
                if (focusIn > 0 && --focusIn == 0) Focus();
            }
        }

        /// <summary>The game's UI takes the keyboard, or gives it back, for the local player.</summary>
        void Focus() => LocalUserManager.GetFirstLocalUser().isUIFocused = focus;

        static void Push(InputBankTest bank, FieldInfo field, bool down)
        {
            InputBankTest.ButtonState state = (InputBankTest.ButtonState)field.GetValue(bank);
            state.PushState(down);
            field.SetValue(bank, state);
        }

        /// <summary>
        /// The time, stage and live GameObjects, then one line a body (health, position, buffs,
        /// states); for Yuji also his cursed energy, skills, vessel tier, armour and speeds, the
        /// main camera's position, the outfit renderers shown (group/part), the sounds played so
        /// far and what the HUD drew in the last frame.
        /// </summary>
        public void Status()
        {
            output.WriteLine($"t={Time.time:0.00}s stage {RoR2.Run.instance.stageClearCount}, {UnityEngine.Object.FindObjectsOfType<GameObject>().Length} live objects");
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                HealthComponent health = body.healthComponent;
                string buffs = string.Join(" ", Enumerable.Range(0, BuffCatalog.buffCount)
                    .Select(i => BuffCatalog.GetBuffDef((BuffIndex)i))
                    .Where(def => body.GetBuffCount(def) > 0)
                    .Select(def => def.name + "x" + body.GetBuffCount(def)));
                string states = string.Join(" ", body.GetComponents<EntityStateMachine>()
                    .Select(machine => machine.customName + "=" + machine.state?.GetType().Name));
                output.WriteLine($"{body.name} {health.health:0.#}/{health.fullHealth:0.#} at {Text(body.corePosition)} buffs [{buffs}] states [{states}]");
                if (body != yuji) continue;
                output.WriteLine($"  energy {Member(body, "CursedEnergyController", "Current"):0.#}/{Member(body, "CursedEnergyController", "Max"):0.#} vessel tier {Member(body, "YujiVessel", "Tier")} armour {body.armor:0.#} attack speed {body.attackSpeed:0.##} move speed {body.moveSpeed:0.##}");
                output.WriteLine($"  main camera {(Camera.main ? Text(Camera.main.transform.position) : "none")}");
                foreach (GenericSkill skill in body.GetComponents<GenericSkill>())
                {
                    output.WriteLine($"  skill {skill.skillName}: {skill.skillDef?.skillName} stock {skill.stock}/{skill.maxStock} cooldown {skill.cooldownRemaining:0.00}");
                }
                output.WriteLine($"  outfit shown: {string.Join(" ", body.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.transform.parent.name + "/" + r.name))}");
                output.WriteLine($"  sounds {AudioSource.Played.Count}: {string.Join(", ", AudioSource.Played.Skip(AudioSource.Played.Count - LastSounds).Select(clip => clip.name))}");
                output.WriteLine($"  hud drew {GUI.Drawn.Count}:");
                foreach (string drawn in GUI.Drawn)
                {
                    output.WriteLine("    " + (drawn.Length > HudWidth ? drawn.Substring(0, HudWidth) + "..." : drawn));
                }
            }
        }

        CharacterBody Yuji() => yuji ? yuji : throw new InvalidOperationException("spawn yuji first");

        /// <summary>A member of the body's component of that type name, read by reflection (the plugin is loaded at run time).</summary>
        static object Member(CharacterBody body, string typeName, string member)
        {
            Component component = body.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == typeName);
            if (!component) return "?";
            Type type = component.GetType();
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return type.GetProperty(member, any)?.GetValue(component) ?? type.GetField(member, any)?.GetValue(component);
        }

        static string Text(Vector3 point) => $"({point.x:0.0}, {point.y:0.0}, {point.z:0.0})";

        static int Int(string word) => int.Parse(word, CultureInfo.InvariantCulture);

        static Vector3 Point(string[] words, int first) => new Vector3(
            float.Parse(words[first], CultureInfo.InvariantCulture),
            float.Parse(words[first + 1], CultureInfo.InvariantCulture),
            float.Parse(words[first + 2], CultureInfo.InvariantCulture));
    }
}
