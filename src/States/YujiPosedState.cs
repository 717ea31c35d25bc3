/*
 * Four melee skill states for one character, each a timed sequence driven from FixedUpdate by
 * fixedAge. Effects and sounds play on every client, damage runs on the authority,
 * and stuns, bleeds and shakes run only on the server. The soul punch and the ground shockwave
 * each fire two timed hits guarded by one-shot flags, and the crossed cut fires once after its
 * wind-up. The blood beam moves from a gather phase to a held firing phase to a short recovery.
 * Each state returns to the main state through outer.SetNextStateToMain on the authority when its
 * timeline ends. Hits refill cursed energy through CursedEnergyController, while the beam drains
 * it instead.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    // A punch in two blows: the body is struck first, then the soul a moment later at the same point.
    public sealed class YujiSoulStrikeState : BaseSkillState
    {
        /// <summary>
        /// Coefficients multiply damageStat, so the soul blow at 18 outweighs the body blow at 11,
        /// and its sphere is also wider (4.8 against 4.2).
        /// </summary>
        internal const float BodyCoefficient = 11f;
        internal const float SoulCoefficient = 18f;
        internal const float BodyRadius = 4.2f;
        internal const float SoulRadius = 4.8f;
        internal const float ShakeSeconds = 8f;
        internal const float StunSeconds = 2f;
        private const float WindUp = .26f;
        // Delay between the body blow and the soul blow.
        internal const float SoulDelay = .34f;
        private const float Recovery = .24f;
        /// <summary>
        /// Timeline: the body blow lands at 0.26 s, the soul blow at 0.60 s, and the state ends at
        /// 0.84 s.
        /// </summary>
        private const float Duration = WindUp + SoulDelay + Recovery;
        // A fixed point an arm's-length ahead, always in front of the body.
        private const float HitForward = 2.1f;
        private const float ApproachSpeed = 3.2f;

        private Vector3 aimDirection;
        /// <summary>
        /// Set at the first blow and reused by the second, so the soul blow lands where the body
        /// blow did even if the caster has moved since.
        /// </summary>
        private Vector3 impactPoint;
        /// <summary>
        /// One-shot flags: struck gates the body blow, reached gates the soul blow (which also
        /// requires struck), and restored limits the energy refund to once per cast.
        /// </summary>
        private bool struck;
        private bool reached;
        private bool restored;

        public override void OnEnter()
        {
            base.OnEnter();
            // Aim is sampled only once, on entry; the carry, the facing and the knockback all use
            // this direction rather than the live aim.
            aimDirection = GetAimRay().direction.normalized;
            characterBody.SetAimTimer(1.04f);
            // The last argument places the animation's hit frame at WindUp / Duration, about 0.31
            // of the swing.
            GojoModelAnimator.Find(characterBody)?.TriggerPunch(true, Duration, 0, WindUp / Duration);

            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);

            if (JujutsuBones.TryFindHands(characterBody, out var left, out var right))
            {
                YujiFx.Gather(right, YujiLanguage.Colour,
                    JujutsuFxScale.Of(characterBody, 0.36f), WindUp);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.4f);
            GojoStateUtils.CarryIntoBlow(characterMotor, isAuthority, aimDirection, ApproachSpeed,
                fixedAge, Duration, WindUp / Duration, false);

            // Body blow: a visual impact, damage with a forward push, then a stun on every enemy
            // in the same sphere.
            if (!struck && fixedAge >= WindUp)
            {
                struck = true;
                impactPoint = ImpactPoint();
                JujutsuImpact.Strike(impactPoint, Facing(), YujiLanguage.Colour,
                    JujutsuFxScale.Of(characterBody, 3.8f), JujutsuFxScale.Weight(BodyCoefficient), true, true);
                // A force of 1800 becomes 1800 along the flat facing plus 360 upward once Strike
                // adds its vertical share.
                Strike(impactPoint, BodyRadius, BodyCoefficient, DamageTypeCombo.GenericSpecial, 1800f);
                StunInSphere(GetTeam(), impactPoint, BodyRadius, StunSeconds);
            }

            // Soul blow at 0.60 s: zero force with armour and block bypass, then the shake status
            // on enemies in the wider sphere.
            if (struck && !reached && fixedAge >= WindUp + SoulDelay)
            {
                reached = true;
                Strike(impactPoint, SoulRadius, SoulCoefficient,
                    DamageTypeCombo.GenericSpecial | (DamageTypeCombo)DamageType.BypassArmor
                        | (DamageTypeCombo)DamageType.BypassBlock, 0f);

                YujiFx.Inward(characterBody, impactPoint, YujiAssets.Cursed,
                    JujutsuFxScale.Of(characterBody, 4.4f));
                YujiSoulShake.ApplyInSphere(GetTeam(), impactPoint, SoulRadius, ShakeSeconds);

                JujutsuSfxAssets.PlayMeleeHeavy(impactPoint);
            }

            // Only the authority ends the state.
            if (fixedAge >= Duration && isAuthority)
                outer.SetNextStateToMain();
        }

        private Vector3 Facing()
        {
            // When the aim points almost straight up or down, the flattened vector is near zero,
            // so the body's own forward is used instead.
            Vector3 f = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
            return f.sqrMagnitude < 0.01f ? characterBody.transform.forward : f;
        }

        private Vector3 ImpactPoint()
        {
            return characterBody.corePosition + Facing() * HitForward;
        }

        // Stuns every enemy of the caster within the radius of the blow. Server-only.
        private static void StunInSphere(TeamIndex team, Vector3 centre, float radius, float seconds)
        {
            // Stun is applied only on the server; every client returns at once.
            if (!NetworkServer.active)
                return;

            var victims = CharacterBody.readOnlyInstancesList;
            if (victims == null)
                return;

            float r2 = radius * radius;
            for (int i = 0; i < victims.Count; i++)
            {
                var body = victims[i];
                // Skips destroyed bodies, bodies without a team component and members of the
                // caster's own team.
                if (!body || body.teamComponent == null || body.teamComponent.teamIndex == team)
                    continue;
                // Distance is measured to each body's core and compared squared: a radius of 4.2
                // gives a limit of 17.64.
                if ((body.corePosition - centre).sqrMagnitude > r2)
                    continue;
                SetStateOnHurt.SetStunOnObject(body.gameObject, seconds);
            }
        }

        private void Strike(Vector3 point, float radius, float coefficient, DamageTypeCombo damageType,
            float force)
        {
            // Damage fires only on the authority, while the stun in StunInSphere runs on the
            // server, so the two can happen on different machines.
            if (!isAuthority)
                return;

            Vector3 facing = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
            // Knockback is the force along the flat facing plus a fifth of it upward; with a force
            // of 0 the soul blow pushes nothing.
            int hits = GojoMeleeAttackUtility.Fire(gameObject, characterBody, GetTeam(), point, radius,
                damageStat * coefficient,
                facing * force + Vector3.up * (force * .2f), RollCrit(), damageType);

            // Energy is restored once per cast, on the first blow that hits.
            if (hits > 0 && !restored)
            {
                restored = true;
                // A body without the energy controller simply gets no refund.
                characterBody.GetComponent<CursedEnergyController>()
                    ?.RestoreFromMelee(12f);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    // Two mirrored cuts aimed at the target under the crosshair, or at the aim point when there is none.
    public sealed class YujiScissorsState : BaseSkillState
    {
        internal const float Coefficient = 10f;
        private const float EnergyBack = 3f;
        /// <summary>
        /// HalfWidth is the horizontal half-span of each edge, and Thickness is the capsule radius
        /// of every sweep.
        /// </summary>
        internal const float HalfWidth = 6f;
        internal const float Thickness = 2.1f;
        // One tilt, two cuts mirrored about the horizontal.
        internal const float Tilt = .38f;
        internal const float Lift = .55f;
        internal const float Reach = 4.2f;
        internal const float Depth = 5f;
        internal const int SliceCount = 3;
        /// <summary>
        /// These clamp the cut's placement: depth between 2.5 and 18 along the flat forward, and
        /// height within 8 above or below.
        /// </summary>
        internal const float MinReach = 2.5f;
        internal const float MaxReach = 18f;
        internal const float MaxLift = 8f;
        /// <summary>
        /// Aim assist in degrees: only enemies within 20 degrees of the crosshair are picked.
        /// </summary>
        private const float AssistAngle = 20f;

        private const float WindUp = .2f;
        private const float Recovery = .24f;
        private const float Duration = WindUp + Recovery;
        private const float ApproachSpeed = 1.6f;
        /// <summary>
        /// The fraction of the cast at which the hit lands: 0.2 / 0.44, about 0.45.
        /// </summary>
        private const float TravelPeak = WindUp / Duration;
        private const float Force = 220f;
        /// <summary>
        /// Chosen once, on entry; if the target dies before the cut, Cut falls back to the aim
        /// point.
        /// </summary>
        private CharacterBody target;
        private bool cut;

        public override void OnEnter()
        {
            base.OnEnter();
            // Lock-on and turning happen before the animation is triggered, so the swing starts
            // facing the target.
            target = FindAimedTarget(GetAimRay());
            FaceTarget();
            characterBody.SetAimTimer(.64f);
            GojoModelAnimator.Find(characterBody)?.TriggerPunch(true, Duration, 0, TravelPeak);

            JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.6f);

            if (JujutsuBones.TryFindHands(characterBody, out var left, out var right))
            {
                YujiFx.Gather(right, YujiLanguage.Colour, JujutsuFxScale.Of(characterBody, 0.34f), WindUp);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.5f);
            GojoStateUtils.CarryIntoBlow(characterMotor, isAuthority, GetAimRay().direction,
                ApproachSpeed, fixedAge, Duration, TravelPeak, false);

            if (!cut && fixedAge >= WindUp)
            {
                cut = true;
                Cut(SpentIndex());
            }

            if (fixedAge >= Duration && isAuthority)
                outer.SetNextStateToMain();
        }

        // Which stock of the skill this cast spent, so each cut gets its own sound variant.
        private int SpentIndex()
        {
            var skill = activatorSkillSlot;
            if (!skill || skill.maxStock <= 1)
                return 0;
            // Counts the stocks already spent. With maxStock 3, the first cast leaves stock 2 and
            // gives 3 - 1 - 2 = 0, the second gives 1 and the third gives 2; the clamp keeps the
            // index in range.
            return Mathf.Clamp(skill.maxStock - 1 - skill.stock, 0, skill.maxStock - 1);
        }

        private void Cut(int index)
        {
            var aimRay = GetAimRay();

            Vector3 forward = Vector3.ProjectOnPlane(aimRay.direction, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f)
                forward = characterBody.transform.forward;

            Vector3 cutOrigin = characterBody.corePosition;
            // A target is used only while it is alive; otherwise the cut aims at whatever
            // FindAimPoint returns within 18 units.
            bool hasTarget = target && target.healthComponent && target.healthComponent.alive;
            Vector3 aim = hasTarget ? target.corePosition
                : GojoStateUtils.FindAimPoint(aimRay, MaxReach);
            float depth = Reach;
            Vector3 toAim = aim - cutOrigin;
            Vector3 flat = Vector3.ProjectOnPlane(toAim, Vector3.up);
            // When the aim lies more than 0.2 units away horizontally, the cut turns toward it and
            // sits at that clamped distance. An aim straight above or below keeps the default
            // depth of 4.2.
            if (flat.sqrMagnitude > .04f)
            {
                forward = flat.normalized;
                depth = Mathf.Clamp(flat.magnitude, MinReach, MaxReach);
            }
            // With a target, height is the target's core relative to the caster's core. Without
            // one, it is the aim point's height over the feet plus 0.55. Either way it is clamped
            // to within 8 units.
            float lift = Mathf.Clamp(hasTarget ? toAim.y : aim.y - characterBody.footPosition.y + Lift,
                -MaxLift, MaxLift);

            // A horizontal axis at right angles to forward, from which both tilted edges are
            // built.
            Vector3 level = Vector3.Cross(Vector3.up, forward).normalized;
            // The centre of the cross, where both edges meet.
            Vector3 crossCentre = cutOrigin + forward * depth + Vector3.up * lift;

            // Two edges, mirrored about the horizontal.
            Vector3 upper = (level + Vector3.up * Tilt).normalized;
            Vector3 lower = (level - Vector3.up * Tilt).normalized;
            // Lengthens each edge so its horizontal half-span stays HalfWidth after tilting: 6 ×
            // √(1 + 0.38²) ≈ 6.42.
            float arm = HalfWidth * Mathf.Sqrt(1f + Tilt * Tilt);

            YujiFx.Scissors(crossCentre, forward, upper, lower, YujiLanguage.Colour, arm, Thickness,
                Depth, JujutsuFxScale.Weight(Coefficient));

            JujutsuSfxAssets.PlaySlashVariant(index, characterBody.corePosition, .55f);

            // The visuals and sound above run on every client; the hits below run only on the
            // authority.
            if (!isAuthority)
                return;

            // One set is shared by all six sweeps, and its count afterwards decides whether
            // anything was struck.
            var struck = new HashSet<HealthComponent>();
            Vector3 force = forward * Force;
            for (int layer = 0; layer < SliceCount; layer++)
            {
                // Three slices through the cross along forward, at -2.5, 0 and +2.5 from crossCentre,
                // give the cut depth as well as width.
                Vector3 centre = crossCentre + forward * Mathf.Lerp(-MinReach, MinReach, layer / (SliceCount - 1f));
                Sweep(centre, upper, arm, force, struck);
                Sweep(centre, lower, arm, force, struck);
            }

            // Energy comes back once per cast, and only when something was hit.
            if (struck.Count > 0)
            {
                JujutsuSfxAssets.PlayMeleeHeavy(crossCentre);
                characterBody.GetComponent<CursedEnergyController>()
                    ?.RestoreFromMelee(EnergyBack);
            }
        }

        private void Sweep(Vector3 centre, Vector3 axis, float arm, Vector3 force, HashSet<HealthComponent> struck)
        {
            // Each sweep is a capsule running from one end of the edge to the other, with a radius
            // of Thickness.
            JujutsuDamageUtility.FireCapsule(gameObject, GetTeam(),
                centre - axis * arm, centre + axis * arm, Thickness,
                damageStat * Coefficient,
                force,
                RollCrit(), 1f,
                DamageTypeCombo.GenericUtility, struck, null, false);
        }

        private CharacterBody FindAimedTarget(Ray aimRay)
        {
            // Every team except neutral and the caster's own.
            var enemies = TeamMask.allButNeutral;
            enemies.RemoveTeam(GetTeam());

            // Searches up to 22.6 units ahead with no line-of-sight check, ranking results by
            // distance and angle together.
            var search = new BullseyeSearch
            {
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                maxDistanceFilter = 22.6f,
                maxAngleFilter = AssistAngle,
                teamMaskFilter = enemies,
                filterByLoS = false,
                sortMode = BullseyeSearch.SortMode.DistanceAndAngle
            };
            search.RefreshCandidates();
            // Removes the caster from the results so it cannot lock on to itself.
            search.FilterOutGameObject(gameObject);

            foreach (var hurtBox in search.GetResults())
            {
                // Takes the first result whose body is still alive, skipping hurt boxes without a
                // health component.
                var body = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
                if (body && body.healthComponent && body.healthComponent.alive)
                    return body;
            }

            return null;
        }

        private void FaceTarget()
        {
            if (!target || !characterDirection)
                return;

            Vector3 toTarget = Vector3.ProjectOnPlane(
                target.corePosition - characterBody.corePosition, Vector3.up);
            // Skipped when the target is within 0.2 units horizontally, where the direction would
            // be unstable.
            if (toTarget.sqrMagnitude > .04f)
                characterDirection.forward = toTarget.normalized;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    // Charge once, then hold a beam. Every held frame spends energy, and running out or releasing
    // the key ends the hold.
    public sealed class YujiPiercingBloodState : BaseSkillState, IPosedState
    {
        private const float WindUp = .34f;
        private const float Recovery = .22f;

        // Damage is dealt in discrete pulses against every enemy the capsule touches.
        internal const float TickInterval = .1f;
        /// <summary>
        /// The flat part of a pulse, 0.38 × damageStat; HealthDamage adds the health share on top.
        /// </summary>
        internal const float TickDamage = .38f;
        // The share of the caster's full health dealt per pulse, on top of the flat figure.
        internal const float TickHealthShare = .012f;
        /// <summary>
        /// Damage and bleed reach the full 60 units regardless of walls; only the end effect in
        /// ShowTerminus stops at world geometry.
        /// </summary>
        internal const float BeamLength = 60f;
        internal const float BeamRadius = 1.1f;
        /// <summary>
        /// Radii of the three layered jet visuals handed to the held beam, innermost first.
        /// </summary>
        private const float JetCore = .055f;
        private const float JetBody = .13f;
        private const float JetHaze = .3f;
        /// <summary>
        /// The drain rate per second, charged per fixed step by SpendEnergy.
        /// </summary>
        internal const float EnergyPerSecond = 30f;

        // Ends a hold on non-authoritative clients that never see the release.
        private const float RemoteHoldBackstop = 30f;
        /// <summary>
        /// The muzzle sits 0.55 above the core and 1.15 along the aim, and it moves with the aim
        /// every frame.
        /// </summary>
        private const float MuzzleHeight = .55f;
        private const float MuzzleForward = 1.15f;
        /// <summary>
        /// The gather orb shrinks from 0.55 to 0.1 over the wind-up and stays at 0.1 while firing.
        /// </summary>
        private const float GatherStartRadius = .55f;
        private const float GatherEndRadius = .1f;

        private Vector3 aimDirection;
        private YujiFx.Knot gatherVisual;
        private const float SoundInterval = .33f;
        private const float TerminusInterval = .22f;
        private GojoSatoruMod.Content.NativePcmPlayer.PlaybackHandle lanceSound;
        /// <summary>
        /// Times in fixedAge seconds for the next sound, pulse and end effect, plus the moment
        /// firing stopped.
        /// </summary>
        private float nextSoundAt;
        private float nextTickAt;
        private float nextTerminusAt;
        private float stoppedAt;
        /// <summary>
        /// firing and stopped split the state into gather (both false), hold (firing) and recovery
        /// (stopped).
        /// </summary>
        private bool firing;
        private bool stopped;
        private const float BleedInterval = .5f;
        private const float BleedSeconds = 4f;
        private float nextBleedAt;

        bool IPosedState.DrivesPose => true;
        GojoCpuPose IPosedState.Pose => GojoCpuPose.PiercingBlood;
        float IPosedState.PosePhase => AnimationPhase;
        float IPosedState.PoseBob => 0f;
        float IPosedState.PosePitch => -6f;
        bool IPosedState.HoldsSlashPose => false;
        int IPosedState.PosePriority => 10;

        /// <summary>
        /// Rises from 0 to 1 over the wind-up and then stays at 1; at a fixedAge of 0.17 it is 0.5.
        /// </summary>
        internal float AnimationPhase => Mathf.Clamp01(fixedAge / WindUp);

        public override void OnEnter()
        {
            base.OnEnter();
            UpdateAim();
            characterBody.SetAimTimer(WindUp + 1f);
            // This state owns the gather orb: StopFiring bursts it, or OnExit destroys it.
            gatherVisual = YujiFx.Hold(Muzzle(), YujiAssets.Blood, GatherStartRadius);
            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, .15f);
            GojoStateUtils.NoSprintDuring(characterBody, isAuthority);

            // Gather phase: StartFiring runs on the first frame at or past the wind-up. The frame
            // then returns, so the beam first draws on the next frame.
            if (!firing && !stopped)
            {
                UpdateGather();
                if (fixedAge >= WindUp)
                    StartFiring();
                return;
            }

            if (firing)
            {
                UpdateFiring();
                return;
            }

            // A short holdover so the beam does not vanish on the single frame the keys release.
            if (fixedAge >= stoppedAt + Recovery && isAuthority)
                outer.SetNextStateToMain();
        }

        private void UpdateAim()
        {
            var direction = GetAimRay().direction.normalized;
            // Falls back to the body's forward when the aim ray has no usable direction; the aim
            // timer is refreshed on every call so the pose holds.
            aimDirection = direction.sqrMagnitude > 0.01f ? direction : characterBody.transform.forward;
            characterBody.SetAimTimer(.5f);

            if (characterDirection)
            {
                var flat = Vector3.ProjectOnPlane(aimDirection, Vector3.up);
                if (flat.sqrMagnitude > .01f)
                    characterDirection.forward = flat.normalized;
            }
        }

        private Vector3 Muzzle()
        {
            return characterBody.corePosition + Vector3.up * MuzzleHeight + aimDirection * MuzzleForward;
        }

        private void UpdateGather()
        {
            // Aim keeps tracking through the gather.
            UpdateAim();
            if (!gatherVisual)
                return;

            // The orb's radius follows the eased wind-up fraction from the start radius to the end
            // radius.
            float t = Mathf.Clamp01(fixedAge / WindUp);
            gatherVisual.Move(Muzzle());
            gatherVisual.SetRadius(Mathf.Lerp(GatherStartRadius, GatherEndRadius, JujutsuEase.InCubic(t)));
        }

        private void StartFiring()
        {
            firing = true;
            // The first pulse and bleed go out on the first firing frame.
            nextTickAt = nextBleedAt = fixedAge;
            // The end effect also shows on the first firing frame.
            nextTerminusAt = fixedAge;
            if (gatherVisual)
                gatherVisual.Snap();
        }

        private void UpdateFiring()
        {
            UpdateAim();
            if (gatherVisual)
            {
                gatherVisual.Move(Muzzle());
                gatherVisual.SetRadius(GatherEndRadius);
            }

            // The beam segment is rebuilt from the current aim every frame.
            Vector3 start = Muzzle();
            Vector3 end = start + aimDirection * BeamLength;
            AimBeam(start, end);
            ShowTerminus(start);

            Bleed(start, end);

            // Damage before the drain, so the pulse paid for lands on the same frame.
            if (fixedAge >= nextTickAt)
            {
                // The next pulse is scheduled from this one's due time, so the frames' rounding
                // does not stretch the 0.1 s between pulses; each has a forward push of 160 and
                // is fired on the authority alone.
                nextTickAt += TickInterval;
                if (isAuthority) JujutsuDamageUtility.FireCapsule(gameObject, GetTeam(), start, end,
                    BeamRadius,
                    damageStat * TickDamage + HealthDamage(),
                    aimDirection * 160f, RollCrit(), TickInterval,
                    DamageTypeCombo.GenericSecondary, null, null, true);

                // This check sits inside the pulse branch, so a new sound starts on the first
                // pulse at least 0.33 s after the last one, roughly every fourth pulse. The
                // previous sound is stopped first so they do not stack.
                if (fixedAge >= nextSoundAt)
                {
                    nextSoundAt = fixedAge + SoundInterval;
                    lanceSound?.RequestStop();
                    lanceSound = JujutsuSfxAssets.PlayMeleeLight(start);
                }
            }

            // On the authority, release means the configured key is up or input is blocked.
            // Everywhere else the hold ends at the 30 s backstop, counted from the end of the
            // wind-up.
            bool released = isAuthority
                ? !(JujutsuInput.GetKey(JujutsuConfig.SideSkill1Key.Value) && !JujutsuInput.IsBlocked)
                : fixedAge - WindUp >= RemoteHoldBackstop;

            // The || short-circuits, so no energy is spent on the frame of release.
            if (released || !SpendEnergy())
                StopFiring();
        }

        private void Bleed(Vector3 start, Vector3 end)
        {
            // Bleed runs only on the server, at most every 0.5 s, separately from the damage
            // pulses.
            if (!NetworkServer.active || fixedAge < nextBleedAt)
                return;
            nextBleedAt += BleedInterval;

            var victims = CharacterBody.readOnlyInstancesList;
            if (victims == null)
                return;

            var team = GetTeam();
            for (int i = 0; i < victims.Count; i++)
            {
                var body = victims[i];
                if (!body || body.teamComponent == null || body.teamComponent.teamIndex == team
                    || !body.healthComponent || !body.healthComponent.alive)
                    continue;

                // A body counts as touched when its core lies within the beam radius plus its own
                // radius of the segment. For a body radius of 1, that reach is 2.1, compared
                // squared at 4.41.
                Vector3 closest = ClosestPointOnSegment(start, end, body.corePosition);
                float reach = BeamRadius + body.radius;
                if ((body.corePosition - closest).sqrMagnitude > reach * reach)
                    continue;

                // Each check adds a 4 s bleed, so a body that stays in the beam is hit again every
                // 0.5 s.
                DotController.InflictDot(body.gameObject, gameObject, null,
                    DotController.DotIndex.Bleed, BleedSeconds);
            }
        }

        private static Vector3 ClosestPointOnSegment(Vector3 start, Vector3 end, Vector3 point)
        {
            var axis = end - start;
            float squared = axis.sqrMagnitude;
            // A segment of near-zero length returns start rather than dividing by almost nothing.
            if (squared < .0001f)
                return start;

            // Projects the point onto the axis as a fraction clamped to the ends, so a point level
            // with the middle gives 0.5.
            float along = Mathf.Clamp01(Vector3.Dot(point - start, axis) / squared);
            return start + axis * along;
        }

        private float HealthDamage()
        {
            if (!characterBody)
                return 0f;

            // Rebuilds the caster's maximum health at its current level. With a base of 110, 33
            // per level and level 3, a pulse adds (110 + 66) × 0.012 ≈ 2.11.
            float levels = Mathf.Max(characterBody.level - 1f, 0f);
            return (characterBody.baseMaxHealth + characterBody.levelMaxHealth * levels) * TickHealthShare;
        }

        // Spends this frame's share of energy; a body without an energy pool holds for free.
        private bool SpendEnergy()
        {
            // Non-authority copies never drain, so they keep holding until the backstop.
            if (!isAuthority)
                return true;

            var energy = characterBody.GetComponent<CursedEnergyController>();
            // Each fixed step costs 30 × fixedDeltaTime, for example 0.6 at a 0.02 s step, and a
            // failed drain ends the hold.
            return !energy || energy.DrainPriced(EnergyPerSecond * Time.fixedDeltaTime);
        }

        private void StopFiring()
        {
            firing = false;
            stopped = true;
            // Recovery in FixedUpdate counts from this moment.
            stoppedAt = fixedAge;
            lanceSound?.RequestStop();
            lanceSound = null;
            JujutsuSfxAssets.PlayMeleeHeavy(characterBody.corePosition);
            // Closing the beam, bursting the orb and clearing the reference here leaves OnExit
            // nothing to destroy after a normal release.
            beam.Close();
            if (gatherVisual)
            {
                gatherVisual.CloseAndBurst(aimDirection, YujiAssets.Blood);
                gatherVisual = null;
            }
        }

        private void AimBeam(Vector3 start, Vector3 end)
        {
            // Opens the beam on the first firing frame, then only re-aims it.
            if (!beam.IsOpen)
                beam.Open(start, end, JetCore, YujiAssets.BloodJetCore,
                    JetBody, YujiAssets.BloodJet,
                    JetHaze, YujiAssets.BloodJetHaze);

            // The hold shudders: two layered sines.
            float shudder = 1f
                + Mathf.Sin(Time.time * 97f) * .05f
                + Mathf.Sin(Time.time * 41f) * .03f;
            // The shudder factor stays between 0.92 and 1.08.
            beam.Aim(start, end, shudder);
        }

        private void ShowTerminus(Vector3 start)
        {
            if (fixedAge < nextTerminusAt)
                return;
            nextTerminusAt = fixedAge + TerminusInterval;

            Vector3 tip = start + aimDirection * BeamLength;
            Vector3 away = -aimDirection;
            // Only world geometry stops the effect, and triggers are ignored. Without a hit, the
            // effect sits at the full length and faces back along the beam.
            bool struck = Physics.Raycast(start, aimDirection, out var hit, BeamLength, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (struck)
            {
                tip = hit.point;
                away = hit.normal;
            }

            YujiFx.Lance(tip, aimDirection, away, YujiAssets.Blood, JujutsuFxScale.Of(characterBody, 0.75f), struck);
        }

        public override void OnExit()
        {
            // Runs on any exit, including an interruption mid-hold, so the beam and orb do not
            // outlive the state.
            beam.Close();
            if (gatherVisual)
            {
                Destroy(gatherVisual.gameObject);
                gatherVisual = null;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        /// <summary>
        /// One held beam per state instance, opened in AimBeam and closed in StopFiring or OnExit.
        /// </summary>
        private readonly JujutsuHeldBeam beam = new JujutsuHeldBeam();
    }

    // Two ground shockwaves from the caster's feet, the second wider and heavier; both stun.
    // Cannot be cast in the air.
    public sealed class YujiDivergentImpactState : BaseSkillState, IPosedState
    {
        /// <summary>
        /// The second landing is both wider (16 against 12) and heavier (10.5 against 7.5).
        /// </summary>
        internal const float FirstCoefficient = 7.5f;
        internal const float SecondCoefficient = 10.5f;
        internal const float FirstRadius = 12f;
        internal const float SecondRadius = 16f;
        internal const float StunSeconds = 2.5f;
        private const float EnergyBack = 12f;

        private const float WindUp = .34f;
        // Delay between the first and the second landing.
        internal const float DivergentDelay = .4f;
        private const float Recovery = .3f;

        /// <summary>
        /// Each enemy is pushed 1400 outward along the ground plus 500 upward.
        /// </summary>
        private const float Force = 1400f;
        private const float Lift = 500f;
        /// <summary>
        /// One-shot flags, so each landing fires exactly once.
        /// </summary>
        private bool first;
        private bool second;

        bool IPosedState.DrivesPose => true;
        GojoCpuPose IPosedState.Pose => GojoCpuPose.DivergentImpact;
        float IPosedState.PosePhase => AnimationPhase;
        float IPosedState.PoseBob => 0f;
        float IPosedState.PosePitch => 0f;
        bool IPosedState.HoldsSlashPose => false;
        int IPosedState.PosePriority => 10;

        /// <summary>
        /// Normalised over the whole 1.04 s cast.
        /// </summary>
        internal float AnimationPhase => Mathf.Clamp01(fixedAge / (WindUp + DivergentDelay + Recovery));

        public override void OnEnter()
        {
            base.OnEnter();
            // Airborne cast: the authority refunds the stock and leaves the state at once.
            if (characterMotor && !characterMotor.isGrounded)
            {
                // A failed cast hands the charge straight back.
                if (isAuthority)
                {
                    activatorSkillSlot?.AddOneStock();
                    outer.SetNextStateToMain();
                }
                return;
            }

            characterBody.SetAimTimer(1.24f);

            JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.7f);
            YujiFx.QuakeTell(characterBody.footPosition, YujiLanguage.Colour,
                JujutsuFxScale.Of(characterBody, 3.4f), WindUp);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Rooted where he stands for the whole cast.
            if (isAuthority && characterMotor)
            {
                // Clears move input and horizontal velocity every step but keeps vertical
                // velocity, so gravity still applies.
                characterMotor.moveDirection = Vector3.zero;
                var held = characterMotor.velocity;
                held.x = 0f;
                held.z = 0f;
                characterMotor.velocity = held;
            }

            // Landings at 0.34 s and 0.74 s; the state ends at 1.04 s.
            if (!first && fixedAge >= WindUp)
            {
                first = true;
                Pulse(FirstRadius, FirstCoefficient, false);
            }
            if (!second && fixedAge >= WindUp + DivergentDelay)
            {
                second = true;
                Pulse(SecondRadius, SecondCoefficient, true);
            }
            if (fixedAge >= WindUp + DivergentDelay + Recovery && isAuthority)
                outer.SetNextStateToMain();
        }

        // One landing: damages, pushes away and stuns every enemy within the radius of the feet.
        private void Pulse(float radius, float coefficient, bool mark)
        {
            // Each pulse is centred on the feet at that moment.
            var centre = characterBody.footPosition;

            YujiFx.Quake(centre, YujiLanguage.Colour, radius, JujutsuFxScale.Weight(coefficient), mark);
            JujutsuSfxAssets.PlayMeleeHeavy(centre);

            // Beyond this point only the authority or the server continues: the authority fires
            // the damage and the server applies the stun.
            bool authoritative = isAuthority;
            if (!authoritative && !NetworkServer.active)
                return;

            var bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null)
                return;

            var team = GetTeam();
            float limit = radius * radius;
            int struck = 0;
            for (int i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                if (!body || body.teamComponent == null || body.teamComponent.teamIndex == team
                    || !body.healthComponent || !body.healthComponent.alive)
                    continue;
                // Reach is measured to each body's core, squared: 144 for the first landing and
                // 256 for the second.
                if ((body.corePosition - centre).sqrMagnitude > limit)
                    continue;

                // Counts every enemy in range, whether or not this machine fires the damage.
                struck++;

                // Straight out from the centre.
                var away = body.corePosition - centre;
                away.y = 0f;
                // An enemy standing at the centre is pushed along the caster's forward.
                away = away.sqrMagnitude > .01f ? away.normalized : characterBody.transform.forward;

                if (authoritative)
                {
                    // Each enemy is hit by a small 2.2-radius sphere at its own core, carrying its
                    // own outward push.
                    GojoMeleeAttackUtility.Fire(gameObject, characterBody, team, body.corePosition,
                        2.2f, damageStat * coefficient,
                        away * Force + Vector3.up * Lift, RollCrit(), DamageTypeCombo.GenericSpecial);
                }

                // Server-applied stun.
                if (NetworkServer.active)
                    RoR2.SetStateOnHurt.SetStunOnObject(body.gameObject, StunSeconds);
            }

            // Any enemy in range triggers YujiVessel.Surface and an energy refund, once per
            // landing, so up to twice per cast.
            if (struck > 0)
            {
                YujiVessel.Surface(characterBody);
                characterBody.GetComponent<CursedEnergyController>()
                    ?.RestoreFromMelee(EnergyBack);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
