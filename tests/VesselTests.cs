/*
 * Issue 8: the vessel streak, Sukuna's hands, the flow glow and the voices. Dispose puts the Black
 * Flash chance back and clears the shared voice cooldown, a static the world reset keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Drives Yuji in a started game with scripted beetles, button presses and frame steps. It
    /// checks the vessel streak tiers and their stats, the top tier's refused hit, kill refreshes,
    /// Sukuna stance reach and drain, the hand effects and the voice lines. Each test raises or
    /// zeroes the BlackFlashChance config to force or rule out Black Flashes, and the constructor
    /// stores the configured value for Dispose to restore. Yuji, Beetle and Punch keep the numbers
    /// repeatable: no regeneration or crits, beetles that neither move nor get pushed, and a fixed
    /// 50 steps per blow.
    /// </summary>
    public sealed class VesselTests : HostTest, IDisposable
    {
        const float Full = 92f;
        readonly float chance;

        public VesselTests(Host host) : base(host)
        {
            Host.Game.Start();
            chance = Config("BlackFlashChance").Value;
            QuietVoices();
        }

        public void Dispose()
        {
            Config("BlackFlashChance").Value = chance;
            QuietVoices();
        }

        [Fact]
        public void LandedFlashesClimbTheStreakWithHealsArmourAndSpeedsUntilTheWindowLapses()
        {
            Config("BlackFlashChance").Value = 100f;
            CharacterBody yuji = Yuji();
            float armor = yuji.armor, attack = yuji.attackSpeed, move = yuji.moveSpeed;
            // Eight beetles 2 m ahead, all within reach of one punch.
            CharacterBody[] struck = Enumerable.Range(0, 8).Select(i => Beetle(yuji, 2f)).ToArray();
            var heals = new List<float>();
            Punch(yuji, heals);
            // Clearing the crowd makes the second punch strike one new beetle only.
            Array.ForEach(struck, beetle => Object.Destroy(beetle.gameObject));
            Assert.Equal(1, Member(yuji, "YujiVessel", "Tier"));
            Assert.Equal(armor + 100f, yuji.armor);
            Beetle(yuji, 2f);
            Punch(yuji, heals);
            // 8 struck credit 6 at 8% then 16%; one struck twice at the top tier, 32% each.
            Assert.Equal(new[] { 48, 96, 32, 32 }, heals.Select(h => (int)Math.Round(h / Full * 100f)));
            Assert.Equal(2, Member(yuji, "YujiVessel", "Tier"));
            Assert.Equal(armor + 200f, yuji.armor);
            Assert.Equal(attack * 2f, yuji.attackSpeed, 3);
            Assert.Equal(move * 1.5f, yuji.moveSpeed, 3);

            // With nothing struck for 300 steps the window runs out, and tier, buff and all three
            // stats return to their starting values.
            HostLoop.Step(300);
            Assert.Equal(0, Member(yuji, "YujiVessel", "Tier"));
            Assert.False(yuji.HasBuff(Buff("bdYujiFlow")));
            Assert.Equal(new[] { armor, attack, move }, new[] { yuji.armor, yuji.attackSpeed, yuji.moveSpeed });
        }

        [Fact]
        public void TheTopTierRefusesOneHeavyHitEachCooldown()
        {
            Config("BlackFlashChance").Value = 100f;
            CharacterBody yuji = Yuji();
            Beetle(yuji, 2f);
            Punch(yuji);
            // One flash only reaches tier 1, where this hit still takes health below Full.
            Host.Game.Run("hit 20");
            Assert.True(yuji.healthComponent.health < Full, "below the top tier nothing is refused");
            yuji.healthComponent.health = Full;
            Beetle(yuji, 2f);
            Punch(yuji);
            // The usual armour factor, damage times 100 over 100 plus armour, read once the second
            // flash has raised armour to the top tier.
            float taken = 100f / (100f + yuji.armor);

            // This lighter hit is not refused and lands reduced by the armour factor.
            Host.Game.Run("hit 13");
            Assert.Equal(Full - 13f * taken, yuji.healthComponent.health, 3);
            yuji.healthComponent.health = Full;
            // The first heavy hit is refused outright; the second one right after lands, because
            // the refusal spent the cooldown.
            Host.Game.Run("hit 20");
            Assert.Equal(Full, yuji.healthComponent.health);
            Host.Game.Run("hit 20");
            Assert.Equal(Full - 20f * taken, yuji.healthComponent.health, 3);
            yuji.healthComponent.health = Full;
            // After 151 steps the cooldown has passed, and the next heavy hit is refused again.
            HostLoop.Step(151);
            Host.Game.Run("hit 20");
            Assert.Equal(Full, yuji.healthComponent.health);
        }

        [Fact]
        public void AKillOfHisOwnRefreshesTheWindowWithoutClimbing()
        {
            Config("BlackFlashChance").Value = 100f;
            CharacterBody yuji = Yuji();
            Beetle(yuji, 2f);
            Punch(yuji);
            HostLoop.Step(200);
            Config("BlackFlashChance").Value = 0f;
            // With the chance at 0, the beetle with 1 health dies to a plain punch, so the window
            // is refreshed by a kill rather than a new flash.
            Beetle(yuji, 2f, "1");
            Punch(yuji);
            HostLoop.Step(100);
            // 400 steps after the flash, past the 350 after which the first test's window had
            // lapsed, the tier is still 1 rather than 2.
            Assert.Equal(1, Member(yuji, "YujiVessel", "Tier"));
            Assert.True(yuji.HasBuff(Buff("bdYujiFlow")));
            HostLoop.Step(175);
            // 175 more steps run the refreshed window out.
            Assert.Equal(0, Member(yuji, "YujiVessel", "Tier"));
        }

        [Fact]
        public void SukunasHandsReachFurtherHitHarderDrainTheBarAndDropWhenDry()
        {
            Config("BlackFlashChance").Value = 0f;
            CharacterBody yuji = Yuji();
            CharacterBody near = Beetle(yuji, 3f), far = Beetle(yuji, 7f), kicked = Beetle(yuji, 8.5f);
            Punch(yuji);
            // The damage of an ordinary punch, the base for the 1.3 multiple checked later.
            float plain = 5000f - near.healthComponent.health;
            Punch(yuji, null, "Secondary");
            // Outside the stance the secondary reaches neither the beetle at 7 m nor the one at
            // 8.5 m.
            Assert.Equal(5000f, far.healthComponent.health);
            Assert.Equal(5000f, kicked.healthComponent.health);
            Array.ForEach(new[] { near, far, kicked }, body => Object.Destroy(body.gameObject));
            // Lets the destroyed beetles go before the stance part spawns new ones.
            HostLoop.Step(150);

            Host.Game.Press("X", 1);
            Assert.True((bool)Member(yuji, "JujutsuStance", "Engaged"));
            near = Beetle(yuji, 3f);
            far = Beetle(yuji, 7f);
            Energy(yuji, 50f);
            Punch(yuji);
            Assert.Equal(plain * 1.3f, 5000f - near.healthComponent.health, 2);
            Assert.True(far.healthComponent.health < 5000f);
            // The bar is expected at 50 less 0.12 taken 51 times, about 43.88.
            Assert.Equal(50f - 51 * 0.12f, Energy(yuji), 2);
            // Hands yields left then right, and embers are ordered by x to line up with that
            // order.
            Assert.Equal(Hands(yuji).Select(hand => hand.position), Object.FindObjectsOfType<Transform>()
                .Where(t => t.name == "YujiSukunaHandEmber").Select(t => t.position).OrderBy(p => p.x));
            kicked = Beetle(yuji, 8.5f);
            Punch(yuji, null, "Secondary");
            Assert.True(kicked.healthComponent.health < 5000f);

            // Nearly emptying the bar makes the stance drop within two steps and take the hand
            // embers with it.
            Energy(yuji, 0.1f);
            HostLoop.Step(2);
            Assert.False((bool)Member(yuji, "JujutsuStance", "Engaged"));
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "YujiSukunaHandEmber");
        }

        [Fact]
        public void TheFlowGlowHangsThreeTrailsOffEachPalmWhileTheBuffHolds()
        {
            Config("BlackFlashChance").Value = 100f;
            CharacterBody yuji = Yuji();
            Beetle(yuji, 2f);
            Punch(yuji);
            // Each palm bone parents three TrailRenderers; repeating each hand three times and
            // ordering the trails by hand x matches them one to one.
            Assert.Equal(Hands(yuji).SelectMany(hand => new[] { hand, hand, hand }),
                Object.FindObjectsOfType<TrailRenderer>().Select(trail => trail.transform.parent).OrderBy(hand => hand.position.x));
            Assert.Equal(Hands(yuji).Select(hand => hand.position), Embers().Select(ember => ember.transform.parent.position).OrderBy(p => p.x));

            // Once the buff has lapsed after 300 steps, no trail and no playing ember is left.
            HostLoop.Step(300);
            Assert.Empty(Object.FindObjectsOfType<TrailRenderer>());
            Assert.Empty(Embers());
        }

        [Fact]
        public void TheLowHealthLineSpeaksOnceUntilHealthClimbsBackAndThirtySecondsPass()
        {
            CharacterBody yuji = Yuji();
            // Sets health to each fraction for one step and returns the running total of
            // low-health plays, not only the new ones.
            int Lines(params float[] fractions)
            {
                foreach (float fraction in fractions)
                {
                    yuji.healthComponent.health = Full * fraction;
                    HostLoop.Step(1);
                }
                return AudioSource.Played.Count(clip => clip.name == "yuji-low-health");
            }
            HostLoop.Step(160);
            // 0.25 speaks; rising to 0.5 and dropping again does not, so 0.5 is not high enough to
            // re-arm the line.
            Assert.Equal(1, Lines(0.25f, 0.5f, 0.2f));
            HostLoop.Step(1500);
            // Staying low through 1500 steps does not replay it.
            Assert.Equal(1, Lines(0.2f));
            // Climbing to 0.6 re-arms the line and the wait has passed, so the drop speaks again.
            Assert.Equal(2, Lines(0.6f, 0.2f));
            // The same climb and drop straight away stays silent, because the wait has not passed.
            Assert.Equal(2, Lines(0.6f, 0.2f));
            HostLoop.Step(1500);
            // With health still at 0.2 and the line re-armed, it speaks once the time has passed,
            // with no further change in health.
            Assert.Equal(3, Lines());
        }

        [Fact]
        public void TheSpawnLinePlaysAndTheFlashAndEffortLinesShareNineSeconds()
        {
            Config("BlackFlashChance").Value = 100f;
            // Seeds Unity's random generator so the voice picks repeat from run to run.
            UnityEngine.Random.InitState(8);
            CharacterBody yuji = Yuji();
            HostLoop.Step(1);
            Assert.Equal("yuji-spawn", Assert.Single(AudioSource.Played).name);
            Beetle(yuji, 2f);
            Punch(yuji);
            Beetle(yuji, 2f);
            Punch(yuji);
            Host.Game.Press("X", 1);
            Energy(yuji, 0.1f);
            HostLoop.Step(2);
            // Two flashes and a stance drop close together yield one flash line and no chatter,
            // because all of them share one cooldown.
            Assert.Single(AudioSource.Played, clip => clip.name.StartsWith("yuji-flash"));
            Assert.DoesNotContain(AudioSource.Played, Chatter);

            // After 400 more steps the shared cooldown has passed, so the next stance drop may
            // speak chatter, which in turn blocks the following flash line.
            HostLoop.Step(400);
            Host.Game.Press("X", 1);
            Energy(yuji, 0.1f);
            HostLoop.Step(2);
            Assert.Contains(AudioSource.Played, Chatter);
            Beetle(yuji, 2f);
            Punch(yuji);
            Assert.Single(AudioSource.Played, clip => clip.name.StartsWith("yuji-flash"));
        }

        /// <summary>
        /// Setting the static next-allowed time to 0 keeps a line spoken in one test from muting
        /// the next.
        /// </summary>
        static void QuietVoices() => PluginType("Content.YujiAssets").GetField("nextVoiceAllowedTime", Any).SetValue(null, 0f);

        /// <summary>
        /// Only playing systems under YujiFlowEmber count, so embers that have stopped are ignored.
        /// </summary>
        static IEnumerable<ParticleSystem> Embers() => Object.FindObjectsOfType<ParticleSystem>().Where(p => p.transform.parent && p.transform.parent.name == "YujiFlowEmber" && p.isPlaying);

        static bool Chatter(AudioClip clip) => clip.name.StartsWith("yuji-voice") || clip.name == "spirits-spirits" || clip.name == "i-will-kill-you";

        /// <summary>
        /// Single requires exactly one bone of each name under the model.
        /// </summary>
        static IEnumerable<Transform> Hands(CharacterBody body) => new[] { "LeftHand", "RightHand" }
            .Select(hand => body.modelLocator.modelTransform.GetComponentsInChildren<Transform>().Single(t => t.name == "mixamorig:" + hand));

        /// <summary>Yuji at the origin aiming along z, without regeneration or crits.</summary>
        CharacterBody Yuji()
        {
            CharacterBody yuji = Host.Game.SpawnYuji(Vector3.zero);
            yuji.inputBank.aimDirection = Vector3.forward;
            // Zeroing regeneration and crit keeps heals and damage exact; RecalculateStats applies
            // the new base values.
            yuji.baseRegen = yuji.levelRegen = yuji.baseCrit = yuji.levelCrit = 0f;
            yuji.RecalculateStats();
            return yuji;
        }

        /// <summary>A still, unpushable beetle without regeneration, the given metres ahead of Yuji.</summary>
        CharacterBody Beetle(CharacterBody yuji, float ahead, string hp = "5000")
        {
            CharacterBody beetle = Host.Game.SpawnBeetle(yuji.footPosition + Vector3.forward * ahead, new[] { "hp", hp });
            // With the AI off and a huge mass, the beetle stays where it was placed and is not
            // knocked out of reach.
            beetle.master.aiComponents[0].enabled = false;
            beetle.characterMotor.mass = 1e6f;
            beetle.baseRegen = 0f;
            beetle.RecalculateStats();
            return beetle;
        }

        /// <summary>One blow and 50 frames; with heals, health is held at 1 and every rise is noted.</summary>
        void Punch(CharacterBody yuji, List<float> heals = null, string button = "Primary")
        {
            // Pinning health at 1 leaves room for any heal to show as a rise.
            if (heals != null) yuji.healthComponent.health = 1f;
            Host.Game.Press(button, 1);
            for (int i = 0; i < 50; i++)
            {
                HostLoop.Step();
                // Each rise is recorded and health is reset to 1, so heals landing in separate
                // steps are counted separately, as the four values in the streak test require.
                if (heals == null || yuji.healthComponent.health <= 1f) continue;
                heals.Add(yuji.healthComponent.health - 1f);
                yuji.healthComponent.health = 1f;
            }
        }
    }
}
