/*
 * Issue 5: Yuji's main skills through the body the game spawns (the Divergent Fist combo, the Manji
 * Kick, the Rush, the Black Flash and Soul Strike), then the rules they rest on. Damage is Yuji's
 * damage stat times each state's coefficient: his crit chance and the Black Flash chance are 0
 * unless a test raises the chance, so a crit comes only from a landed flash (the stand-in doubles
 * a crit). Beetle and Field are this file's helpers; Energy, Config and the rest are HostTest's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xunit calls Dispose after each test, which restores the flash chance and the Special loadout
    /// that tests here change.
    /// </summary>
    public sealed class SkillTests : HostTest, IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the configured
        /// chance before the constructor sets it to 0.
        /// </summary>
        readonly float chance = Config("BlackFlashChance").Value;

        public SkillTests(Host host) : base(host)
        {
            Host.Game.Start();
            // With the chance at 0 and Yuji's crit at 0, no hit crits by chance.
            Config("BlackFlashChance").Value = 0f;
        }

        public void Dispose()
        {
            Config("BlackFlashChance").Value = chance;
            // Special goes back to 0 for later spawns, after the Soul Strike test picks 1.
            Host.Game.Run("loadout Special 0");
        }

        [Fact]
        public void HeldPrimarySwingsRightLeftKickThenRightEachBlowFollowedByItsWiderAftershock()
        {
            CharacterBody yuji = Yuji();
            // Both beetles are heavy, so no blow pushes them out of reach; near at 3 m takes every
            // blow, and wide at 5 m takes only the wider aftershocks.
            CharacterBody near = Beetle(3f, true), wide = Beetle(5f, true);
            // Energy starts at 0, so the final total is what was gained.
            Energy(yuji, 0f);
            float d = yuji.damage;
            var swings = new List<string>();
            var lost = new List<float>();
            object state = null;
            // 180 one-step presses span 3.6 s, and each frame records any health near lost and the
            // hand of any new fist state.
            for (int frame = 0; frame < 180; frame++)
            {
                float before = near.healthComponent.health;
                Host.Game.Press("Primary", 1);
                if (near.healthComponent.health < before) lost.Add(before - near.healthComponent.health);
                object now = Weapon(yuji).state;
                // A swing counts when the state object changes to a fist state, and kicking takes
                // precedence over rightHand.
                if (now != state && now.GetType().Name == "YujiDivergentFistState")
                    swings.Add((bool)Field(now, "kicking") ? "kick" : (bool)Field(now, "rightHand") ? "right" : "left");
                state = now;
                // By frame 45 wide has taken one aftershock of 0.65 × damage and no blow.
                if (frame == 45) Assert.Equal(0.65f * d, Lost(wide), 3);
            }
            Assert.Equal(new[] { "right", "left", "kick", "right" }, swings);
            // The eight hits come in blow and aftershock pairs, compared rounded to 2 decimals to
            // absorb float error.
            Assert.Equal(Enumerable.Repeat(new[] { 1.15f * d, 0.65f * d }, 4).SelectMany(pair => pair).Select(Round), lost.Select(Round));
            // The expected total is 8 × 9 from the eight hits plus 2 × 3.6 of regeneration over
            // the 3.6 s, which makes 79.2.
            Assert.Equal(8 * 9f + 2f * 3.6f, Energy(yuji), 1);
        }

        [Fact]
        public void APauseOverTheComboWindowStartsTheComboOver()
        {
            CharacterBody yuji = Yuji();
            // Each swing takes wait frames in all, the press frame and then wait − 1 more, and
            // comboStep is read on the press frame.
            int Swing(int wait)
            {
                Host.Game.Press("Primary", 1);
                int step = (int)Field(Weapon(yuji).state, "comboStep");
                HostLoop.Step(wait - 1);
                return step;
            }
            // Gaps of 105 frames (2.1 s) keep the combo at 0, 1, 2, but after a 115-frame gap (2.3
            // s) it starts again at 0.
            Assert.Equal(new[] { 0, 1, 2, 0 }, new[] { Swing(105), Swing(105), Swing(115), Swing(60) });
        }

        [Fact]
        public void TheManjiKickThrowsWhatItHitsUpward()
        {
            CharacterBody yuji = Yuji();
            CharacterBody beetle = Beetle(3f);
            Host.Game.Press("Secondary", 1);
            HostLoop.Step(18);
            // Within 19 frames the kick lands for 6.8 × damage, and ten frames later the beetle is
            // more than 2 m up.
            Assert.Equal(6.8f * yuji.damage, Lost(beetle), 3);
            HostLoop.Step(10);
            Assert.True(beetle.corePosition.y > 2f);
        }

        [Fact]
        public void TheRushCarriesHim20MetresAlongTheAimWithGravityOffThenGivesItBack()
        {
            CharacterBody yuji = Yuji();
            Vector3 aim = new Vector3(0f, 0.6f, 0.8f);
            yuji.inputBank.aimDirection = aim;
            Host.Game.Press("Utility", 1);
            // Gravity is off from the press frame on.
            Assert.False(yuji.characterMotor.useGravity);
            HostLoop.Step(19);
            Assert.IsType<Idle>(Weapon(yuji).state);
            Assert.True(yuji.characterMotor.useGravity);
            // Yuji spawns at the origin with his core 1 m up, so this is the distance the rush
            // carried him.
            Vector3 moved = yuji.corePosition - Vector3.up;
            // After 20 frames in all he is within 0.5° of the aim and between 18.9 and 20 m away.
            Assert.True(Vector3.Angle(aim, moved) < 0.5f && moved.magnitude > 18.9f && moved.magnitude <= 20f);
            HostLoop.Step(100);
            // Once gravity is back he drops straight down, and z stays the same until he is on the
            // ground.
            Assert.Equal(moved.z, yuji.corePosition.z, 3);
            Assert.True(yuji.characterMotor.isGrounded);
        }

        [Fact]
        public void TheRushHurtsEachBodyOnItsWayOnceAndBouncesOffTheFirst()
        {
            CharacterBody yuji = Yuji();
            // Two beetles stand 1 m either side of the path at 7 m, and a third stands farther on
            // at 16 m.
            CharacterBody[] onTheWay = { Beetle(7f, x: -1f), Beetle(7f, x: 1f) };
            CharacterBody beyond = Beetle(16f);
            Host.Game.Press("Utility", 1);
            HostLoop.Step(40);
            // Each beetle on the way takes 12 × damage only once, the one beyond is never reached,
            // and Yuji ends less than 3 m forward after bouncing off the first body.
            Assert.All(onTheWay, beetle => Assert.Equal(12f * yuji.damage, Lost(beetle), 3));
            Assert.Equal(0f, Lost(beyond));
            Assert.True(yuji.corePosition.z < 3f);
        }

        [Fact]
        public void BlackFlashCosts35AndLandsAForcedCritThatShakesTheSoulAndWith34ItDoesNotFire()
        {
            CharacterBody yuji = Yuji();
            CharacterBody beetle = Beetle(3f);
            BuffDef flow = Buff("bdYujiFlow");
            beetle.AddTimedBuff(flow, 60f);
            // 34 is one short of the 35 cost, so the press leaves the weapon idle and the energy
            // untouched.
            Energy(yuji, 34f);
            Host.Game.Press("Special", 1);
            Assert.IsType<Idle>(Weapon(yuji).state);
            Assert.Equal(34f, Energy(yuji), 1);

            Energy(yuji, 100f);
            Host.Game.Press("Special", 1);
            Assert.Equal(65f, Energy(yuji), 1);
            HostLoop.Step(31);
            // The loss is 14 × damage × 2.5 × 2 = 70 × damage: the coefficient, then the flash
            // multiplier, then the crit the flash forces.
            Assert.Equal(14f * yuji.damage * 2.5f * 2f, Lost(beetle), 3);
            Assert.Equal(0, beetle.GetBuffCount(flow));
            // Regeneration of 5 starts here, yet health holds for 240 more steps (4.8 s) and rises
            // within the next 20, so the flash blocks healing for between 4.8 and 5.2 s.
            float held = Regenerating(beetle);
            HostLoop.Step(240);
            Assert.Equal(held, beetle.healthComponent.health);
            HostLoop.Step(20);
            Assert.True(beetle.healthComponent.health > held);
        }

        [Fact]
        public void SoulStrikeCosts26StunsWithTheBodyBlowThenStrikesTheSoulThroughArmourAndBlock()
        {
            Host.Game.Run("loadout Special 1");
            CharacterBody yuji = Yuji();
            CharacterBody beetle = Beetle(3f);
            // Armour 100 halves ordinary damage, since 100 / (100 + 100) = 0.5, which is why the
            // body blow below deals 11 × damage / 2.
            beetle.baseArmor = 100f;
            beetle.RecalculateStats();
            var types = new List<DamageType>();
            // Each hit's damage type is recorded and the hit passed on, so damage still applies.
            On.RoR2.HealthComponent.hook_TakeDamage record = (orig, self, info) =>
            {
                types.Add(info.damageType.damageType);
                orig(self, info);
            };
            On.RoR2.HealthComponent.TakeDamage += record;
            Host.Game.Press("Special", 1);
            // The 26 is paid at the press, so 100 drops to 74.
            Assert.Equal(74f, Energy(yuji), 1);
            HostLoop.Step(13);
            float d = yuji.damage;
            Assert.Equal(11f * d / 2f, Lost(beetle), 3);
            Assert.Equal(2f, Assert.IsType<StunState>(Body(beetle).state).stunDuration);
            HostLoop.Step(17);
            // The hook is removed before the assertions so that later damage isn't recorded.
            On.RoR2.HealthComponent.TakeDamage -= record;
            // The soul strike adds the full 18 × damage despite armour 100.
            Assert.Equal(11f * d / 2f + 18f * d, Lost(beetle), 3);
            Assert.Equal(DamageType.BypassArmor | DamageType.BypassBlock, types.Last());
            float held = Regenerating(beetle);
            HostLoop.Step(85);
            // 85 steps later the stun is over.
            Assert.IsType<GenericCharacterMain>(Body(beetle).state);
            HostLoop.Step(300);
            // Healing stays blocked for 300 more steps (6 s) and resumes within the next 20.
            Assert.Equal(held, beetle.healthComponent.health);
            HostLoop.Step(20);
            Assert.True(beetle.healthComponent.health > held);
        }

        [Fact]
        public void ALandedFlashForcesTheCritCarriesTheMultiplierAndClaimsTheVesselsReward()
        {
            CharacterBody yuji = Yuji();
            CharacterBody beetle = Beetle(3f, true);
            // The chance is raised to 50 for this test only, and Dispose puts the saved value
            // back.
            Config("BlackFlashChance").Value = 50f;
            Host.Game.Press("Primary", 1);
            HostLoop.Step(45);
            // Both the blow and its aftershock carry the flash: (1.15 + 0.65) × damage × 2.5 × 2 =
            // 9 × damage.
            Assert.Equal((1.15f + 0.65f) * yuji.damage * 2.5f * 2f, Lost(beetle), 3);
            Assert.True((bool)Member(yuji, "YujiVessel", "Running"));
        }

        [Fact]
        public void BlowsRefundEnergyOnlyWithoutLentHands()
        {
            CharacterBody yuji = Yuji();
            CharacterBody beetle = Beetle(4f, true);
            Energy(yuji, 50f);
            Host.Game.Press("Secondary", 1);
            HostLoop.Step(42);
            // Over 43 frames (0.86 s) energy gains the kick's 12 plus 2 a second of regeneration,
            // which makes 63.72.
            Assert.Equal(50f + 12f + 2f * 0.86f, Energy(yuji), 1);
            Host.Game.Press("X", 1);
            float before = Energy(yuji);
            Host.Game.Press("Primary", 1);
            HostLoop.Step(45);
            // After X, the primary's 46 frames (0.92 s) cost (8 − 2) × 0.92 = 5.52, with no refund
            // for its hits.
            Assert.Equal(before - (8f - 2f) * 0.92f, Energy(yuji), 1);
        }

        CharacterBody Yuji()
        {
            CharacterBody yuji = Host.Game.SpawnYuji(Vector3.zero);
            // With crit at 0 and the stats recalculated, every hit is coefficient × damage.
            yuji.baseCrit = 0f;
            yuji.RecalculateStats();
            yuji.inputBank.aimDirection = Vector3.forward;
            return yuji;
        }

        /// <summary>A beetle ahead of Yuji that stands still (no walking, no regeneration); a heavy one is never pushed.</summary>
        CharacterBody Beetle(float z, bool heavy = false, float x = 0f)
        {
            // With 10000 health, no test here kills the beetle.
            CharacterBody beetle = Host.Game.SpawnBeetle(new Vector3(x, 0f, z), new[] { "hp", "10000" });
            beetle.master.aiComponents[0].enabled = false;
            beetle.baseRegen = beetle.levelRegen = 0f;
            beetle.RecalculateStats();
            if (heavy) beetle.characterMotor.mass = 1e9f;
            return beetle;
        }

        /// <summary>Gives the body a regeneration of 5 a second and returns its health.</summary>
        static float Regenerating(CharacterBody body)
        {
            body.baseRegen = 5f;
            body.RecalculateStats();
            // Health is read as regeneration starts, so finding the same value later means no
            // healing was applied in between.
            return body.healthComponent.health;
        }

        static double Round(float value) => Math.Round(value, 2);

        /// <summary>
        /// Reads a field of a skill state by reflection, whether it is public or not.
        /// </summary>
        static object Field(object target, string name) => target.GetType().GetField(name, Any).GetValue(target);
    }
}
