/*
 * Issue 7: Domain Expansion on its key. The key casts a still 2.2 s cast paid in energy, then a room
 * of 26 m holds enemies by weight for 8 s and lets them go. This file's helpers are Beetle and Theme,
 * which reads the live world by reflection.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test spawns Yuji and beetles in a started game, presses T and steps HostLoop by frames.
    /// It then checks the cast, the room and the release through the body's state, armor, gravity,
    /// the camera, buffs, AI components, the log and audio. Timing is counted in frames at 50 a
    /// second, as the 112 frames of the 2.2 s cast show. Run.instance.stageClearCount sets the
    /// room's capacity to 8 plus 3 per cleared stage.
    /// </summary>
    public sealed class DomainTests : HostTest
    {
        const int Cast = 112; // frames from the key until the room has opened (2.2 s and two ticks)

        public DomainTests(Host host) : base(host)
        {
            Host.Game.Start();
        }

        [Fact]
        public void TheKeyCastsStillThenOpensTheRoomWithItsTheme()
        {
            // Two cleared stages give a capacity of 8 + 3 × 2 = 14, the number the opening log
            // line is checked for below.
            Run.instance.stageClearCount = 2;
            CharacterBody yuji = Host.Game.SpawnYuji(Vector3.zero);
            CharacterBody beetle = Beetle(0, 30);
            // Armor, camera position and log length are read after five frames, so the later
            // checks compare against these values.
            HostLoop.Step(5);
            float armor = yuji.armor;
            Vector3 camera = Camera.main.transform.position;
            int logged = Host.Log.Count;

            Host.Game.Press("T", 1);
            HostLoop.Step(1);
            // The energy is taken on the first frame: 50 remain, compared to one decimal place.
            Assert.Equal(50f, Energy(yuji), 1);
            Assert.Equal("YujiDomainState", Weapon(yuji).state.GetType().Name);
            // Aim is turned right during the cast. After 60 frames Yuji still faces forward and is
            // held at (0, 1, 0) without gravity, with 100 more armor. The camera sits 0.3 up and
            // 3.2 along z from the core.
            yuji.inputBank.aimDirection = Vector3.right;
            HostLoop.Step(60);
            Assert.Equal(new Vector3(0, 1, 0), yuji.corePosition);
            Assert.Equal(Vector3.forward, yuji.transform.forward);
            Assert.False(yuji.characterMotor.useGravity);
            Assert.Equal(armor + 100f, yuji.armor);
            Assert.True((Camera.main.transform.position - (yuji.corePosition + new Vector3(0, 0.3f, 3.2f))).magnitude < 0.01f);

            // 1 + 60 + 51 frames make the 112 of Cast; by then the state is back to Idle and
            // gravity and the camera are restored.
            HostLoop.Step(Cast - 61);
            Assert.IsType<Idle>(Weapon(yuji).state);
            Assert.True(yuji.characterMotor.useGravity);
            Assert.Equal(camera, Camera.main.transform.position);
            // Only lines logged after the press are searched.
            Assert.Contains(Host.Log.Skip(logged), line => line.Data.ToString().StartsWith("Yuji domain opened at stage 2: capacity 14"));
            Assert.Equal(1, Member(yuji, "YujiVessel", "Tier"));
            Assert.Contains(AudioSource.Played, clip => clip.name == "yuji-domain-theme");
            Assert.True(Theme());
            // The beetle's position when the room opens is kept to show it does not move while
            // held.
            Vector3 held = beetle.corePosition;
            HostLoop.Step(100);
            Assert.True(beetle.HasBuff(Buff("bdYujiDomainHeld")));
            Assert.False(beetle.master.aiComponents[0].enabled);
            Assert.Equal(held, beetle.corePosition);

            // 100 + 300 frames are 8 s at 50 a second: the theme is gone and the beetle's AI is
            // back. The held buff ends within 30 more frames, and the beetle moves again.
            HostLoop.Step(300);
            Assert.False(Theme());
            Assert.True(beetle.master.aiComponents[0].enabled);
            HostLoop.Step(30);
            Assert.False(beetle.HasBuff(Buff("bdYujiDomainHeld")));
            Assert.NotEqual(held, beetle.corePosition);
        }

        [Fact]
        public void CutShortTheCastGivesEverythingBackAndWithoutEnergyTheKeyDoesNothing()
        {
            CharacterBody yuji = Host.Game.SpawnYuji(Vector3.zero);
            HostLoop.Step(5);
            float armor = yuji.armor;
            Vector3 camera = Camera.main.transform.position;
            Host.Game.Press("T", 1);
            HostLoop.Step(30);
            Assert.NotEqual(camera, Camera.main.transform.position);
            // Frozen priority forces the cast state out; two frames later gravity, armor and
            // camera are as they were before the press.
            Weapon(yuji).SetInterruptState(new Idle(), InterruptPriority.Frozen);
            HostLoop.Step(2);
            Assert.True(yuji.characterMotor.useGravity);
            Assert.Equal(armor, yuji.armor);
            Assert.Equal(camera, Camera.main.transform.position);
            // Waiting a whole cast shows the room never opened, since its theme was not played.
            HostLoop.Step(Cast);
            Assert.DoesNotContain(AudioSource.Played, clip => clip.name == "yuji-domain-theme");

            // A second Yuji set to 49 energy cannot cast: the state stays Idle, the SideDomain
            // stock stays at 1 and no energy is taken.
            CharacterBody broke = Host.Game.SpawnYuji(new Vector3(5, 0, 0));
            Energy(broke, 49f);
            Host.Game.Press("T", 1);
            Assert.IsType<Idle>(Weapon(broke).state);
            Assert.Equal(1, broke.GetComponents<GenericSkill>().Single(skill => skill.skillName == "SideDomain").stock);
            Assert.True(Energy(broke) > 49f);
        }

        [Fact]
        public void TheRoomHoldsTheHeaviestFirstThenTheNearestUpToItsCapacity()
        {
            Run.instance.stageClearCount = 1; // capacity 8 + 3 = 11
            CharacterBody yuji = Host.Game.SpawnYuji(Vector3.zero);
            CharacterBody boss = Beetle(0, 36, "boss"), elite = Beetle(30, 0, "elite");
            CharacterBody near = Beetle(-30, 0), far = Beetle(0, -32), outside = Beetle(0, 60);
            Host.Game.Press("T", 1);
            HostLoop.Step(Cast);
            // With capacity 11, the boss and the near beetle are held; the elite, the far beetle
            // and the one beyond 26 m are not.
            Assert.Equal(new[] { true, false, true, false, false }, new[] { boss, elite, near, far, outside }.Select(b => b.HasBuff(Buff("bdYujiDomainHeld"))));
            Assert.True((outside.corePosition - yuji.corePosition).magnitude > 26f);
            Assert.Equal(0, Member(yuji, "YujiVessel", "Tier"));

            // Carried out of the room, a held body is let go and walks again.
            near.transform.position = new Vector3(-40, 1, 0);
            // Fifteen frames after being moved to x = -40, out of the room, the near beetle has
            // its AI back and has moved.
            HostLoop.Step(15);
            Assert.True(near.master.aiComponents[0].enabled);
            Assert.True(near.corePosition.x > -39.9f);
            Assert.False(boss.master.aiComponents[0].enabled);

            // Opened again while the boss is held, the room still counts its share: no elite fits.
            yuji.GetComponents<GenericSkill>().Single(skill => skill.skillName == "SideDomain").AddOneStock();
            // The stock was restored on the line above, and energy is refilled to 100 here so that
            // the key can cast again.
            Energy(yuji, 100f);
            Host.Game.Press("T", 1);
            HostLoop.Step(Cast);
            Assert.True(boss.HasBuff(Buff("bdYujiDomainHeld")));
            Assert.False(elite.HasBuff(Buff("bdYujiDomainHeld")));

            // 400 frames, 8 s, let the second room end: every beetle's AI is on, and the boss
            // moves again.
            HostLoop.Step(400);
            Assert.All(new[] { boss, elite, near, far, outside }, b => Assert.True(b.master.aiComponents[0].enabled));
            Vector3 was = boss.corePosition;
            HostLoop.Step(5);
            Assert.NotEqual(was, boss.corePosition);
        }

        /// <summary>
        /// Spawns a beetle on the ground at (x, 0, z) and passes flags such as boss or elite on to
        /// the spawner.
        /// </summary>
        CharacterBody Beetle(float x, float z, params string[] flags) => Host.Game.SpawnBeetle(new Vector3(x, 0, z), flags);

        /// <summary>Whether the domain theme's sound object is alive in the world.</summary>
        static bool Theme() => ((System.Collections.IEnumerable)typeof(HostLoop).GetField("objects", Any).GetValue(null))
            .Cast<GameObject>().Any(go => go && go.name == "Sound yuji-domain-theme");
    }
}
