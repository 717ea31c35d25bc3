/* Stand-in for the game's RoR2 assembly: masters that spawn bodies, the loadout, the AI, and target searches. */
using System.Collections.Generic;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// <summary>Who controls a body (a player or an AI) and spawns it.</summary>
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;

        private CharacterBody body;

        public Loadout loadout { get; } = new Loadout();
        public BaseAI[] aiComponents => GetComponents<BaseAI>();

        public CharacterBody GetBody()
        {
            return body;
        }

        /// <summary>
        /// Instantiates the body prefab with its feet at the position, links this master, sets the
        /// team, and applies the loadout's skill variants and skin.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 footPosition, Quaternion rotation)
        {
            GameObject bodyObject = Instantiate(bodyPrefab, footPosition + Vector3.up * CharacterMotor.FootDepth, rotation);
            body = bodyObject.GetComponent<CharacterBody>();
            body.master = this;
            TeamComponent team = bodyObject.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            foreach (GenericSkill skill in bodyObject.GetComponents<GenericSkill>())
            {
                SkillFamily family = skill.skillFamily;
                int variant = loadout.GetSkillVariant(skill.skillName);
                if (family && variant >= 0 && variant < family.variants.Length) skill.SetBaseSkill(family.variants[variant].skillDef);
            }
            ModelSkinController skins = bodyObject.GetComponentInChildren<ModelSkinController>(true);
            if (skins) skins.ApplySkin(loadout.skinIndex);
            return body;
        }
    }

    /// <summary>Marks a master as a player's; its body is player controlled.</summary>
    public class PlayerCharacterMasterController : MonoBehaviour
    {
    }

    /// <summary>Host-simplified loadout: a variant index per skill slot name, and a skin index.</summary>
    public class Loadout
    {
        private readonly Dictionary<string, int> variants = new Dictionary<string, int>();

        public int skinIndex;

        public void SetSkillVariant(string skillName, int variant)
        {
            variants[skillName] = variant;
        }

        /// <summary>The chosen variant, or -1 for the family's default.</summary>
        public int GetSkillVariant(string skillName)
        {
            return variants.TryGetValue(skillName, out int variant) ? variant : -1;
        }
    }

    /// <summary>
    /// Finds the main hurt boxes of live bodies of the teams in the mask whose core lies within
    /// the distance and angle of the search direction. No walls exist here, so line of sight
    /// always holds.
    /// </summary>
    public class BullseyeSearch
    {
        /// <summary>DistanceAndAngle ranks by distance × (1 + angle / AngleWeight degrees).</summary>
        public const float AngleWeight = 90f;

        public enum SortMode
        {
            None,
            Distance,
            Angle,
            DistanceAndAngle
        }

        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public SortMode sortMode = SortMode.Distance;

        private readonly List<(HurtBox hurtBox, float score)> candidates = new List<(HurtBox, float)>();

        public void RefreshCandidates()
        {
            candidates.Clear();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                HurtBox hurtBox = body ? body.mainHurtBox : null;
                TeamComponent team = body ? body.teamComponent : null;
                if (!hurtBox || !team || !teamMaskFilter.HasTeam(team.teamIndex) || !body.healthComponent || !body.healthComponent.alive)
                    continue;
                Vector3 offset = body.corePosition - searchOrigin;
                float distance = offset.magnitude;
                float angle = searchDirection.sqrMagnitude > 0f && distance > 0f ? Vector3.Angle(searchDirection, offset) : 0f;
                if (distance > maxDistanceFilter || angle > maxAngleFilter) continue;
                float score = sortMode == SortMode.Angle ? angle
                    : sortMode == SortMode.DistanceAndAngle ? distance * (1f + angle / AngleWeight) : distance;
                candidates.Add((hurtBox, score));
            }
            if (sortMode != SortMode.None) candidates.Sort((left, right) => left.score.CompareTo(right.score));
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            candidates.RemoveAll(candidate => candidate.hurtBox.healthComponent
                && candidate.hurtBox.healthComponent.gameObject == gameObject);
        }

        public IEnumerable<HurtBox> GetResults()
        {
            return candidates.ConvertAll(candidate => candidate.hurtBox);
        }
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>
    /// While enabled, walks its master's body toward the nearest living body of another team
    /// (or its custom target) and aims at it.
    /// </summary>
    public class BaseAI : MonoBehaviour
    {
        /// <summary>Seconds the AI keeps its enemy before it looks for the nearest again.</summary>
        public const float AttentionSeconds = 1f;
        /// <summary>It stops walking this close to the target (core to core, level).</summary>
        public const float StopDistance = 3f;

        public class Target
        {
            public CharacterBody characterBody;

            public void Reset()
            {
                characterBody = null;
            }
        }

        public float enemyAttention;

        public Target currentEnemy { get; } = new Target();
        public Target customTarget { get; } = new Target();
        public Target bufferedTarget { get; set; }

        private void FixedUpdate()
        {
            CharacterMaster master = GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : null;
            InputBankTest bank = body ? body.inputBank : null;
            if (!bank || !Alive(body)) return;
            enemyAttention -= Time.fixedDeltaTime;
            if (enemyAttention <= 0f || !Alive(currentEnemy.characterBody))
            {
                currentEnemy.characterBody = FindNearestEnemy(body);
                enemyAttention = AttentionSeconds;
            }
            CharacterBody target = Alive(customTarget.characterBody) ? customTarget.characterBody : currentEnemy.characterBody;
            if (!target)
            {
                bank.moveVector = Vector3.zero;
                return;
            }
            Vector3 toTarget = target.corePosition - body.corePosition;
            bank.aimDirection = toTarget;
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
            bank.moveVector = flat.magnitude > StopDistance ? flat.normalized : Vector3.zero;
        }

        private static bool Alive(CharacterBody body)
        {
            return body && body.healthComponent && body.healthComponent.alive;
        }

        private static CharacterBody FindNearestEnemy(CharacterBody body)
        {
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            CharacterBody nearest = null;
            float best = float.PositiveInfinity;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!Alive(other) || !other.teamComponent || other.teamComponent.teamIndex == team) continue;
                float distance = (other.corePosition - body.corePosition).sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                nearest = other;
            }
            return nearest;
        }
    }
}
