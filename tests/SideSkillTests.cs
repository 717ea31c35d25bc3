/*
 * Issue 6: the side skills on their keys (F: Piercing Blood, G: Divergent Quake or, with SideKick 1,
 * Scissors). Helpers of this file: Yuji (spawned without crits, aiming ahead), Beetle (an enemy
 * standing still, without regeneration) and Skill.
 */
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public sealed class SideSkillTests : HostTest
    {
        /// <summary>
        /// With 13 damage and 92 health this comes to 4.94 + 1.104 = 6.044 per pulse.
        /// </summary>
        const float Pulse = 0.38f * 13f + 0.012f * 92f; // 0.38 × damage + 1.2% of natural health
        /// <summary>
        /// That is 2.6 per tick, and the totals below count bleeding tick by tick.
        /// </summary>
        const float Bleed = 0.2f * 13f; // a bleed's tick
        /// <summary>
        /// Each scissors cut deals 130, the same for every charge thrown.
        /// </summary>
        const float Cut = 10f * 13f;

        /// <summary>
        /// This runs after HostTest has reset HostLoop and pointed the config at a fresh folder, so
        /// the game is started again on that empty state before anything spawns.
        /// </summary>
        public SideSkillTests(Host host) : base(host)
        {
            Host.Game.Start();
        }

        [Fact]
        public void HeldFirstKeyGathersThenPulsesTheWholeLineBleedingAndDraining()
        {
            CharacterBody yuji = Yuji(0);
            // All three stand on the aim line (x = 0) at 10, 30 and 55 m, so one beam must reach
            // every one of them.
            CharacterBody[] line = { Beetle(0, 0, 10), Beetle(0, 0, 30), Beetle(0, 0, 55) };
            // One beetle stands 8 m to the side of the first, and one stands 11 m past the last;
            // both must stay untouched, which bounds the beam's width and reach.
            CharacterBody side = Beetle(8, 0, 10), far = Beetle(0, 0, 66);

            HostLoop.SetKey(KeyCode.F, true);
            HostLoop.Step(18); // the press, then the 0.34 s gather
            Assert.Equal("YujiPiercingBloodState", Weapon(yuji).state.GetType().Name);
            // The 7 s cooldown is already running during the gather; the value is compared rounded
            // to whole seconds.
            Assert.Equal(7f, Skill(yuji, "SideReach").cooldownRemaining, 0);
            Assert.InRange(Energy(yuji), 88f, 89f);
            // The gather itself deals nothing, and the first pulse lands on the next step.
            Assert.All(line, beetle => Assert.Equal(0f, Lost(beetle)));

            HostLoop.Step(1);
            // Every body in the line takes exactly one pulse of 6.044 on the same step.
            Assert.All(line, beetle => Assert.Equal(Pulse, Lost(beetle), 3));
            float energy = Energy(yuji);
            HostLoop.Step(50);
            Assert.Equal(28f, energy - Energy(yuji), 1); // 30 a second drained, 2 regenerated
            // Over the 51 steps since the first pulse, each body in the line has lost 11 × 6.044 +
            // 5 × 2.6 = 79.484.
            Assert.All(line, beetle => Assert.Equal(11 * Pulse + 5 * Bleed, Lost(beetle), 2));
            Assert.Equal(0f, Lost(side) + Lost(far));

            HostLoop.SetKey(KeyCode.F, false);
            HostLoop.Step(1);
            // Losses are sampled one step after release, so the next 50 steps show only what goes
            // on without the beam.
            float[] before = line.Select(Lost).ToArray();
            HostLoop.Step(50);
            // Without the beam the growth is bleeding alone, 3 × 4 × 2.6 = 31.2 for each body,
            // with no further pulse.
            for (int i = 0; i < line.Length; i++)
                Assert.Equal(3 * 4 * Bleed, Lost(line[i]) - before[i], 2); // three bleeds, 4 ticks each
        }

        [Fact]
        public void SecondKeyQuakesTwiceFromTheGroundOnlyWhenPaidFor()
        {
            CharacterBody yuji = Yuji(0);
            // One stands ahead at 7 m and one behind at about 7.07 m, so the waves spread around
            // Yuji rather than along the aim.
            CharacterBody[] inner = { Beetle(0, 0, 7), Beetle(5, 0, -5) };
            // The beetles at 14 m and 20 m fix the second wave's reach between those two
            // distances.
            CharacterBody outer = Beetle(-14, 0, 0), beyond = Beetle(0, 0, -20);
            GenericSkill quake = Skill(yuji, "SideKick");

            // 30 is less than the 35 the quake costs (100 falls to 65 below), so the press starts
            // nothing, keeps the charge and takes no energy.
            Energy(yuji, 30f);
            Host.Game.Press("G", 5);
            Assert.IsType<Idle>(Weapon(yuji).state);
            Assert.Equal(1, quake.stock);
            Assert.Equal(30f, Energy(yuji), 0);

            Energy(yuji, 100f);
            HostLoop.Step(1);
            Host.Game.Press("G", 1);
            // The 35 is paid at the press, before either wave lands.
            Assert.Equal(65f, Energy(yuji), 0);
            Vector3[] start = inner.Select(beetle => beetle.corePosition).ToArray();
            HostLoop.Step(18); // the first wave at 0.34 s, the second 0.4 s later
            // The first wave deals 7.5 × 13 = 97.5 to each inner beetle and stuns it for 2.5 s,
            // while the beetle at 14 m lies outside it.
            Assert.All(inner, beetle => Assert.Equal(7.5f * 13f, Lost(beetle), 2));
            Assert.All(inner, beetle => Assert.Equal(2.5f, Assert.IsType<StunState>(Body(beetle).state).stunDuration));
            Assert.Equal(0f, Lost(outer));
            Assert.Equal(2, Member(yuji, "YujiVessel", "Tier"));

            HostLoop.Step(20);
            // The second wave adds 10.5 × 13 = 136.5, so each inner beetle totals 97.5 + 136.5 =
            // 234 = 18 × 13; the outer one takes the 136.5 and a stun, and the beetle beyond is
            // neither hit nor stunned.
            Assert.All(inner, beetle => Assert.Equal(18f * 13f, Lost(beetle), 2));
            Assert.Equal(10.5f * 13f, Lost(outer), 2);
            Assert.Equal(2.5f, Assert.IsType<StunState>(Body(outer).state).stunDuration);
            Assert.Equal(0f, Lost(beyond));
            Assert.IsType<GenericCharacterMain>(Body(beyond).state);
            HostLoop.Step(10);
            // Yuji stands at the origin, so a core more than 1 m farther from it than before the
            // waves shows that each inner beetle was pushed outward.
            for (int i = 0; i < inner.Length; i++)
                Assert.True(inner[i].corePosition.magnitude > start[i].magnitude + 1f);
        }

        [Fact]
        public void ScissorsCutTheAimedEnemyOnceAChargeAndHeldThrowEveryCharge()
        {
            // Loadout 1 puts the scissors in the SideKick slot, and they start with 3 charges.
            CharacterBody yuji = Yuji(1);
            // aimed stands 1.5 m off the aim line at 7 m, aside stands far to the left, and high
            // is 6 m up and spawned with the air flag, out of reach of a flat aim.
            CharacterBody aimed = Beetle(1.5f, 0, 7), aside = Beetle(-9, 0, 5), high = Beetle(0, 6, 7, "air");
            GenericSkill scissors = Skill(yuji, "SideKick");
            Assert.Equal(3, scissors.stock);
            Energy(yuji, 50f);

            HostLoop.SetKey(KeyCode.G, true);
            HostLoop.Step(1);
            // A cut costs 6 at the press, so 50 drops to 44.
            Assert.Equal(44f, Energy(yuji), 0);
            HostLoop.Step(12);
            Assert.Equal(Cut, Lost(aimed), 2);
            // 44 + 3 = 47, with under 1 of regeneration on top.
            Assert.InRange(Energy(yuji), 47f, 48f); // 3 back for a cut that struck
            // Holding the key throws the other two charges without a new press, so aimed loses 3 ×
            // 130 = 390 and the stock empties.
            HostLoop.Step(60);
            Assert.Equal(0, scissors.stock);
            Assert.Equal(3 * Cut, Lost(aimed), 2);
            Assert.Equal(0f, Lost(aside) + Lost(high));
            HostLoop.SetKey(KeyCode.G, false);

            // After 100 steps (2 s) a charge is back, and the cut aimed straight at high strikes
            // it and leaves aimed alone, so each cut follows the current aim.
            HostLoop.Step(100);
            yuji.inputBank.aimDirection = (high.corePosition - yuji.corePosition).normalized;
            Host.Game.Press("G", 30);
            Assert.Equal(Cut, Lost(high), 2);
            Assert.Equal(3 * Cut, Lost(aimed), 2);
        }

        [Fact]
        public void AHeldKeyRepeatsOnlyFromTheWeaponMainState()
        {
            CharacterBody yuji = Yuji(1);
            GenericSkill scissors = Skill(yuji, "SideKick");
            HostLoop.SetKey(KeyCode.G, true);
            HostLoop.Step(1);
            Weapon(yuji).SetNextState(new BaseSkillState()); // not the main state, and a cut could interrupt it
            // While the machine stays in that state, 40 held steps throw nothing, and the stock
            // stays at 2 after the first cut.
            HostLoop.Step(40);
            Assert.Equal(2, scissors.stock);

            HostLoop.SetKey(KeyCode.G, false);
            HostLoop.Step(1);
            // A fresh press still spends a charge.
            Host.Game.Press("G", 1);
            Assert.Equal(1, scissors.stock);
            HostLoop.SetKey(KeyCode.G, true);
            // Once the key is held again, the repeat resumes and spends the last charge within 30
            // steps.
            HostLoop.Step(30);
            Assert.Equal(0, scissors.stock);
        }

        [Fact]
        public void TheBeamEndsOnReleaseAndOnAnEmptyBarAndAHeldKeyDoesNotReopenIt()
        {
            CharacterBody yuji = Yuji(0);
            // After a 30-step hold the beam ends on release, and the next 13 steps cover its
            // recovery.
            Host.Game.Press("F", 30);
            HostLoop.Step(13); // the 0.22 s recovery
            Assert.IsType<Idle>(Weapon(yuji).state);
            float energy = Energy(yuji);
            HostLoop.Step(10);
            // Energy rises again once the beam is over.
            Assert.True(Energy(yuji) > energy);

            GenericSkill beam = Skill(yuji, "SideReach");
            // The stock is set back to 1 so that the last beam's cooldown doesn't block this one.
            beam.stock = 1;
            Energy(yuji, 20f);
            HostLoop.SetKey(KeyCode.F, true);
            // At 30 a second, 20 energy runs out in about 0.67 s (33 steps), well inside the 50,
            // so the beam ends on the empty bar with F still held.
            HostLoop.Step(50);
            Assert.IsType<Idle>(Weapon(yuji).state);
            Assert.InRange(Energy(yuji), 0f, 1f);

            beam.stock = 1;
            Energy(yuji, 100f);
            // Stock and energy are restored while F stays down, yet the held key alone starts no
            // new beam.
            HostLoop.Step(10);
            Assert.IsType<Idle>(Weapon(yuji).state);
            HostLoop.SetKey(KeyCode.F, false);
            HostLoop.Step(1);
            // After a release, a new press opens the beam again.
            Host.Game.Press("F", 2);
            Assert.Equal("YujiPiercingBloodState", Weapon(yuji).state.GetType().Name);
        }

        [Fact]
        public void PiercingBloodRechargesIn7SecondsAtNaturalHealthAnd2AtThreeTimes()
        {
            CharacterBody yuji = Yuji(0);
            yuji.level = 3f;
            // One step lets the stats follow the new level: 92 + 2 × 27.6 = 147.2.
            HostLoop.Step(1);
            GenericSkill beam = Skill(yuji, "SideReach");
            Assert.Equal(92f + 2 * 27.6f, yuji.maxHealth, 3);
            Assert.Equal(7f, beam.finalRechargeInterval, 3);
            // Tripling maxHealth directly, with no recalculation, already moves the interval read
            // next from 7 s to 2 s.
            yuji.maxHealth *= 3f;
            Assert.Equal(2f, beam.finalRechargeInterval, 3);
        }

        [Fact]
        public void InTheAirTheQuakeHandsItsChargeBackAndDoesNothing()
        {
            CharacterBody yuji = Yuji(0);
            CharacterBody beetle = Beetle(0, 0, 5);
            Host.Game.Press("Jump", 1);
            // The jump plus three steps leave Yuji off the ground before the quake is tried.
            HostLoop.Step(3);
            Assert.False(yuji.characterMotor.isGrounded);

            Host.Game.Press("G", 1);
            HostLoop.Step(60);
            // The charge is handed back (stock 1), nothing is struck and the beetle isn't stunned.
            Assert.Equal(1, Skill(yuji, "SideKick").stock);
            Assert.IsType<Idle>(Weapon(yuji).state);
            Assert.Equal(0f, Lost(beetle));
            Assert.IsType<GenericCharacterMain>(Body(beetle).state);
        }

        [Fact]
        public void WhileTheUIHasTheKeyboardAHeldBeamEndsAndASideKeyStartsNothing()
        {
            CharacterBody yuji = Yuji(0);
            GenericSkill quake = Skill(yuji, "SideKick");
            HostLoop.SetKey(KeyCode.F, true);
            // These 30 held steps make sure the beam is running when the UI takes the keyboard.
            HostLoop.Step(30);
            try
            {
                Host.Game.Run("ui on");
                HostLoop.Step(13); // the frame the UI takes the keyboard, then the 0.22 s recovery
                Assert.IsType<Idle>(Weapon(yuji).state);
                HostLoop.SetKey(KeyCode.F, false);
                float energy = Energy(yuji);
                // With the UI on, G starts nothing: no charge is spent and energy is not lowered.
                Host.Game.Press("G", 5);
                Assert.IsType<Idle>(Weapon(yuji).state);
                Assert.Equal(1, quake.stock);
                Assert.True(Energy(yuji) >= energy);
            }
            finally
            {
                // The UI is turned off even if an assertion fails, because every test in the
                // collection shares the one Host and its Game.
                Host.Game.Run("ui off");
            }
            // Once the UI lets go, the same press spends the quake's charge, so the earlier
            // refusal came from the UI.
            Host.Game.Press("G", 1);
            Assert.Equal(0, quake.stock);
        }

        CharacterBody Yuji(int sideKick)
        {
            // The SideKick loadout is set before spawning, which picks the quake (0) or the
            // scissors (1) for the new body.
            Host.Game.Run("loadout SideKick " + sideKick);
            CharacterBody yuji = Host.Game.SpawnYuji(Vector3.zero);
            // With crit at 0 and the stats recalculated, every hit is a plain coefficient × 13, as
            // the constants assume.
            yuji.baseCrit = 0f;
            yuji.RecalculateStats();
            // Yuji aims along +z, where the tests place the beetles that count as ahead.
            yuji.inputBank.aimDirection = Vector3.forward;
            HostLoop.Step(2);
            return yuji;
        }

        CharacterBody Beetle(float x, float y, float z, params string[] flags)
        {
            // The given flags come first, then hp 3000, which is enough to survive every total
            // asserted here.
            CharacterBody beetle = Host.Game.SpawnBeetle(new Vector3(x, y, z), flags.Concat(new[] { "hp", "3000" }).ToArray());
            // With the first AI component off and base regeneration at 0, Lost counts only the
            // damage taken.
            beetle.master.aiComponents[0].enabled = false;
            beetle.baseRegen = 0f;
            beetle.RecalculateStats();
            return beetle;
        }

        /// <summary>
        /// Single throws unless exactly one skill has this name.
        /// </summary>
        static GenericSkill Skill(CharacterBody body, string name) => body.GetComponents<GenericSkill>().Single(skill => skill.skillName == name);
    }
}
