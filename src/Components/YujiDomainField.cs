/*
 * Keeps enemy bodies still inside a sphere for a fixed time, up to a weighted capacity. Activate
 * records the centre, restarts the timer and capacity, and starts music, visuals and a shake.
 * FixedUpdate counts the timer down and starts the theme on every peer. On the server only, it
 * pins every held body each step and runs Select every 0.2 seconds. Select admits new bodies and
 * releases ones that left, keeping `held` and `spent` in step with each other. Close, OnDisable
 * and OnDestroy all go through Wake, which re-enables every AI the field turned off.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class YujiDomainField : MonoBehaviour
    {
        internal const float Radius = 26f;
        internal const float Duration = 8f;
        internal const int BaseCapacity = 8;
        internal const int CapacityPerRank = 3;
        internal const int BossWeight = 10;
        internal const int ChampionWeight = 6;
        internal const int EliteWeight = 3;

        internal static readonly Color Colour = new(0.35f, 0.71f, 1f);
        internal static readonly Color ShellColour = new(0.14f, 0.44f, 0.7f);

        private const float SelectionInterval = 0.2f;
        // A short marker, refreshed on every selection, lapses soon after a body is released.
        private const float HeldMarkerSeconds = 0.5f;

        private RoR2.CharacterBody body;
        private int capacity = BaseCapacity;
        private RuntimeDomainVisual visual;
        /// <summary>
        /// Every AI this field turned off, kept apart from `held` so Wake can turn them back on
        /// even after their bodies are released or gone.
        /// </summary>
        private readonly HashSet<RoR2.CharacterAI.BaseAI> silenced = new();
        private Vector3 centre;
        private float remaining;
        /// <summary>
        /// Maps each held body to the weight it was charged; Select and Release change this map and
        /// `spent` together.
        /// </summary>
        private readonly Dictionary<RoR2.CharacterBody, int> held = new();
        /// <summary>
        /// Scratch collections for Select: cleared at the start of each pass and reused, not
        /// rebuilt.
        /// </summary>
        private readonly HashSet<RoR2.CharacterBody> present = new();
        private readonly List<RoR2.CharacterBody> asking = new();
        private readonly List<RoR2.CharacterBody> leaving = new();
        private float themeDelay;
        private bool themePending;
        private float selectionStopwatch;
        private int spent;
        private System.Comparison<RoR2.CharacterBody> byPriority;

        internal bool IsActive => remaining > 0f;

        private void Awake()
        {
            body = GetComponent<RoR2.CharacterBody>();
            // Cached once so each Sort in Select reuses one delegate instead of converting the
            // method group again.
            byPriority = CompareApplicants;
        }

        internal void Activate(Vector3 worldCentre)
        {
            centre = worldCentre;
            remaining = Duration;
            // At rank 2 this gives 8 + 3 × 2 = 14: room for a boss (10) and an elite (3) plus one
            // plain body (1).
            capacity = BaseCapacity + CapacityPerRank * DomainDepth.Rank;
            // Opening again while bodies are still held keeps their shares charged.
            spent = 0;
            foreach (int weight in held.Values) spent += weight;
            // Starting at the interval makes the first server step after opening run Select at
            // once.
            selectionStopwatch = SelectionInterval;
            Plugin.Log.LogInfo($"Yuji domain opened at stage {(Run.instance ? Run.instance.stageClearCount : 0)}: capacity {capacity} (a boss costs {BossWeight}, a champion {ChampionWeight}, an elite {EliteWeight}, anything else 1).");

            DomainMusic.Open(this);

            // A zero delay means the theme starts on the first fixed step while the domain is
            // open.
            themeDelay = 0f;
            themePending = true;
            // Opening again while a visual is still up replaces it rather than stacking a second
            // one.
            if (visual) Destroy(visual.gameObject);
            visual = RuntimeVisuals.CreateDomain(centre, Radius, Duration, Colour, ShellColour);

            JujutsuFxShake.Domain(centre, Radius);
        }

        private void FixedUpdate()
        {
            if (remaining <= 0f) return;
            remaining -= Time.fixedDeltaTime;
            // The step that runs the timer out only closes the field; it neither pins nor selects.
            if (remaining <= 0f) { Close(); return; }

            if (themePending)
            {
                themeDelay -= Time.fixedDeltaTime;
                if (themeDelay <= 0f)
                {
                    themePending = false;
                    DomainMusic.PlayTheme(YujiAssets.DomainTheme, DomainMusic.ThemeVolume);
                    Plugin.Log.LogInfo($"Yuji domain: theme {(YujiAssets.DomainTheme != null ? YujiAssets.DomainTheme.Duration : 0f):0.00}s started against {remaining:0.00}s of domain left.");
                }
            }

            // Clients stop here, so holding, AI changes and the marker buff happen only on the
            // server.
            if (!NetworkServer.active) return;

            // Held bodies are pinned again on every fixed step.
            foreach (var entry in held)
                if (entry.Key) Halt(entry.Key);

            selectionStopwatch += Time.fixedDeltaTime;
            if (selectionStopwatch < SelectionInterval) return;
            // Subtracting the interval rather than zeroing it keeps selections on a steady 0.2
            // second cadence across uneven step counts.
            selectionStopwatch -= SelectionInterval;
            Select();
        }

        private void Close()
        {
            remaining = 0f;
            themePending = false;
            DomainMusic.Stop(this);
            Wake();
            if (visual)
            {
                Destroy(visual.gameObject);
                visual = null;
            }
        }

        private void OnDisable()
        {
            Close();
        }

        private void OnDestroy()
        {
            themePending = false;
            DomainMusic.Stop(this);
            Wake();
            if (visual) Destroy(visual.gameObject);
        }

        private static int WeightOf(RoR2.CharacterBody other)
        {
            // Checks run from heaviest down, so a body that is both a boss and an elite costs 10,
            // not 13.
            if (other.isBoss) return BossWeight;
            if (other.isChampion) return ChampionWeight;
            return other.isElite ? EliteWeight : 1;
        }

        private void Select()
        {
            var roster = RoR2.CharacterBody.readOnlyInstancesList;
            if (roster == null) return;
            // Without a body or team component the team is None, and only bodies on that team are
            // skipped.
            var team = body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            const float radiusSqr = Radius * Radius;

            present.Clear();
            asking.Clear();
            leaving.Clear();
            for (int index = 0; index < roster.Count; index++)
            {
                var other = roster[index];
                if (!other || other.teamComponent == null || other.teamComponent.teamIndex == team) continue;
                if (!other.healthComponent || !other.healthComponent.alive) continue;
                // Squared distances avoid a square root; a body exactly at 26 units still counts
                // as inside.
                if ((other.corePosition - centre).sqrMagnitude > radiusSqr) continue;
                present.Add(other);
                if (!held.ContainsKey(other)) asking.Add(other);
            }

            // A body that left is released and stops holding a share.
            foreach (var entry in held)
                if (!entry.Key || !present.Contains(entry.Key)) leaving.Add(entry.Key);
            // Leavers are gathered first because Release removes entries from `held`, and a
            // dictionary cannot change while it is being enumerated.
            for (int index = 0; index < leaving.Count; index++) Release(leaving[index]);

            // Heavier bodies are taken first; distance only breaks a tie.
            asking.Sort(byPriority);
            for (int index = 0; index < asking.Count; index++)
            {
                var stranger = asking[index];
                int weight = WeightOf(stranger);
                // `continue` rather than `break`, so with capacity 8 a champion (6) gets in, a
                // later elite (9 > 8) is skipped, and two plain bodies still fill it to 8.
                if (spent + weight > capacity) continue;
                spent += weight;
                held[stranger] = weight;
                Silence(stranger);
                Halt(stranger);
            }

            if (YujiBuffs.Held) foreach (var entry in held) if (entry.Key) entry.Key.AddTimedBuff(YujiBuffs.Held, HeldMarkerSeconds, 1);
        }

        private int CompareApplicants(RoR2.CharacterBody left, RoR2.CharacterBody right)
        {
            // Bigger weight comes first, so a boss is held before lesser bodies
            // use up the capacity.
            int byWeight = WeightOf(right).CompareTo(WeightOf(left));
            if (byWeight != 0) return byWeight;
            // With equal weight the nearer body wins: two plain bodies at 4 and 9 units are taken
            // in that order.
            return ((left.corePosition - centre).sqrMagnitude).CompareTo((right.corePosition - centre).sqrMagnitude);
        }

        private void Release(RoR2.CharacterBody other)
        {
            // The share is refunded even when the body was destroyed; only the AI step needs a
            // live body.
            if (held.TryGetValue(other, out int weight))
            {
                spent -= weight;
                held.Remove(other);
            }
            if (!other) return;
            var master = other.master;
            var ais = master ? master.aiComponents : null;
            if (ais == null) return;
            for (int index = 0; index < ais.Length; index++)
            {
                var ai = ais[index];
                if (!ai) continue;
                ai.enabled = true;
                silenced.Remove(ai);
            }
        }

        private void Silence(RoR2.CharacterBody other)
        {
            var master = other.master;
            var ais = master ? master.aiComponents : null;
            if (ais == null) return;
            for (int index = 0; index < ais.Length; index++)
            {
                var ai = ais[index];
                if (!ai) continue;
                if (ai.enabled) ai.enabled = false;
                silenced.Add(ai);
                // Clearing targets and attention means a re-enabled AI does not pick up the fight
                // where it stopped.
                ai.currentEnemy?.Reset();
                ai.customTarget?.Reset();
                ai.bufferedTarget = null;
                ai.enemyAttention = 0f;
            }
        }

        private void Wake()
        {
            // Destroyed AIs are skipped, but the whole set is cleared with the rest of the
            // selection state.
            foreach (var ai in silenced) if (ai) ai.enabled = true;
            silenced.Clear();
            held.Clear();
            present.Clear();
            asking.Clear();
            leaving.Clear();
            spent = 0;
        }

        private static void Halt(RoR2.CharacterBody other)
        {
            var inputBank = other.inputBank;
            if (inputBank)
            {
                inputBank.moveVector = Vector3.zero;
                inputBank.skill1.PushState(false);
                inputBank.skill2.PushState(false);
                inputBank.skill3.PushState(false);
                inputBank.skill4.PushState(false);
                inputBank.jump.PushState(false);
            }
            var motor = other.characterMotor;
            if (!motor) return;
            motor.moveDirection = Vector3.zero;
            // Only horizontal speed is zeroed, so a held body still falls under gravity.
            var velocity = motor.velocity;
            velocity.x = 0f;
            velocity.z = 0f;
            motor.velocity = velocity;
        }
    }
}
