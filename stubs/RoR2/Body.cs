/* Stand-in for the game's RoR2 assembly: the character body with its stats and buffs, teams, hurt boxes. */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// A character: stats from base and per-level values, recomputed through the
    /// On.RoR2.CharacterBody.RecalculateStats hooks on the next FixedUpdate after being marked
    /// dirty; timed buffs count down there too.
    /// </summary>
    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();

        /// <summary>Every enabled body.</summary>
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;

        public float baseMaxHealth = 100f;
        public float levelMaxHealth = 30f;
        public float baseRegen = 1f;
        public float levelRegen = 0.2f;
        public float baseMoveSpeed = 7f;
        public float levelMoveSpeed;
        public float baseJumpPower = 15f;
        public float baseDamage = 12f;
        public float levelDamage = 2.4f;
        public float baseAttackSpeed = 1f;
        public float levelAttackSpeed;
        public float baseCrit = 1f;
        public float levelCrit;
        public float baseArmor;
        public float levelArmor;
        /// <summary>The body's radius in metres.</summary>
        public float radius = 1f;

        /// <summary>Set by the host (or a builder) to class the body.</summary>
        public bool isChampion;
        public bool isBoss;
        public bool isElite;

        [SerializeField] private float currentLevel = 1f;
        private bool statsDirty;
        private float aimTimer;
        private readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        private readonly List<(BuffIndex index, float left)> timedBuffs = new List<(BuffIndex, float)>();

        public float maxHealth { get; set; }
        public float regen { get; set; }
        public float moveSpeed { get; set; }
        public float jumpPower { get; set; }
        public float damage { get; set; }
        public float attackSpeed { get; set; }
        public float crit { get; set; }
        public float armor { get; set; }
        public bool isSprinting { get; set; }

        /// <summary>Starts at 1; changing it marks the stats dirty.</summary>
        public float level
        {
            get => currentLevel;
            set
            {
                currentLevel = value;
                statsDirty = true;
            }
        }

        public CharacterMaster master { get; internal set; }
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        public bool hasEffectiveAuthority => true;
        /// <summary>True while a state keeps the body turned toward its aim (SetAimTimer).</summary>
        internal bool isAiming => aimTimer > 0f;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        /// <summary>The first hurt box under the body.</summary>
        public HurtBox mainHurtBox => GetComponentInChildren<HurtBox>();

        /// <summary>The body's centre, its transform's position.</summary>
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position - Vector3.up * CharacterMotor.FootDepth;

        private void Awake()
        {
            RecalculateStats();
            HealthComponent health = healthComponent;
            if (health) health.health = maxHealth;
        }

        private void OnEnable()
        {
            instances.Add(this);
        }

        private void OnDisable()
        {
            instances.Remove(this);
        }

        private void FixedUpdate()
        {
            aimTimer -= Time.fixedDeltaTime;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                (BuffIndex index, float left) = timedBuffs[i];
                left -= Time.fixedDeltaTime;
                if (left > 0f)
                {
                    timedBuffs[i] = (index, left);
                    continue;
                }
                timedBuffs.RemoveAt(i);
                RemoveBuff(index);
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty()
        {
            statsDirty = true;
        }

        /// <summary>
        /// Runs the hook chain around the plain computation; a rise in max health raises health by
        /// the same amount.
        /// </summary>
        public void RecalculateStats()
        {
            float before = maxHealth;
            On.RoR2.CharacterBody.Call(this);
            statsDirty = false;
            HealthComponent health = healthComponent;
            if (health && health.alive)
                health.health = Mathf.Min(health.health + Mathf.Max(0f, maxHealth - before), maxHealth);
        }

        internal void RecalculateStatsReal()
        {
            float levels = Mathf.Max(level - 1f, 0f);
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            regen = baseRegen + levelRegen * levels;
            moveSpeed = baseMoveSpeed + levelMoveSpeed * levels;
            jumpPower = baseJumpPower;
            damage = baseDamage + levelDamage * levels;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levels;
            crit = baseCrit + levelCrit * levels;
            armor = baseArmor + levelArmor * levels;
        }

        /// <summary>Keeps the body turned toward its aim for the given seconds.</summary>
        public void SetAimTimer(float duration)
        {
            aimTimer = duration;
        }

        private void AddBuff(BuffDef buffDef)
        {
            if (!buffDef || buffDef.buffIndex == BuffIndex.None) return;
            int count = GetBuffCount(buffDef.buffIndex);
            buffs[buffDef.buffIndex] = buffDef.canStack ? count + 1 : 1;
            statsDirty = true;
        }

        private void RemoveBuff(BuffIndex index)
        {
            int count = GetBuffCount(index);
            if (count == 0) return;
            buffs[index] = count - 1;
            statsDirty = true;
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            AddTimedBuff(buffDef, duration, int.MaxValue);
        }

        /// <summary>
        /// Adds a stack lasting the duration; a buff that cannot stack, or is at maxStacks, gets
        /// its running timers extended to the duration instead.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (!buffDef || buffDef.buffIndex == BuffIndex.None) return;
            BuffIndex index = buffDef.buffIndex;
            if (GetBuffCount(index) >= (buffDef.canStack ? maxStacks : 1))
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                {
                    if (timedBuffs[i].index == index)
                        timedBuffs[i] = (index, Mathf.Max(timedBuffs[i].left, duration));
                }
                return;
            }
            AddBuff(buffDef);
            timedBuffs.Add((index, duration));
        }

        /// <summary>Removes every timed stack of the buff.</summary>
        public void ClearTimedBuffs(BuffIndex buffIndex)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].index != buffIndex) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(buffIndex);
            }
        }

        public int GetBuffCount(BuffIndex buffIndex)
        {
            return buffs.TryGetValue(buffIndex, out int count) ? count : 0;
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            return buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        }

        public bool HasBuff(BuffDef buffDef)
        {
            return GetBuffCount(buffDef) > 0;
        }
    }

    /// <summary>A buff's definition; its index is given by BuffCatalog when the game starts.</summary>
    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
    }

    public enum BuffIndex
    {
        None = -1
    }

    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Count
    }

    /// <summary>A set of teams, one bit each.</summary>
    public struct TeamMask
    {
        public int a;

        public static TeamMask all => new TeamMask { a = (1 << (int)TeamIndex.Count) - 1 };

        public static TeamMask allButNeutral
        {
            get
            {
                TeamMask mask = all;
                mask.RemoveTeam(TeamIndex.Neutral);
                return mask;
            }
        }

        public bool HasTeam(TeamIndex teamIndex)
        {
            return teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
        }

        public void RemoveTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0) a &= ~(1 << (int)teamIndex);
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    /// <summary>Where a body can be hit; searches find bodies through it.</summary>
    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }
}
