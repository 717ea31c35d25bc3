/*
 * Issue 7: Domain Expansion on its key. The key casts a still 2.2 s cast paid in energy, then a room
 * of 26 m holds enemies by weight for 8 s and lets them go. This file's helpers read by reflection
 * the plugin's components (Member; the plugin is loaded at run time) and the live world (Theme).
 */
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace Tests
{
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
            Run.instance.stageClearCount = 2;
            CharacterBody yuji = Host.Game.SpawnYuji(Vector3.zero);
            CharacterBody beetle = Beetle(0, 30);
            HostLoop.Step(5);
            float armor = yuji.armor;
            Vector3 camera = Camera.main.transform.position;
            int logged = Host.Log.Count;

            Host.Game.Press("T", 1);
            HostLoop.Step(1);
            Assert.Equal(50f, (float)Member(yuji, "CursedEnergyController", "Current"), 1);
            Assert.Equal("YujiDomainState", Weapon(yuji).state.GetType().Name);
            yuji.inputBank.aimDirection = Vector3.right;
            HostLoop.Step(60);
            Assert.Equal(new Vector3(0, 1, 0), yuji.corePosition);
            Assert.Equal(Vector3.forward, yuji.transform.forward);
            Assert.False(yuji.characterMotor.useGravity);
            Assert.Equal(armor + 100f, yuji.armor);
            Assert.True((Camera.main.transform.position - (yuji.corePosition + new Vector3(0, 0.3f, 3.2f))).magnitude < 0.01f);

            HostLoop.Step(Cast - 61);
            Assert.IsType<Idle>(Weapon(yuji).state);
            Assert.True(yuji.characterMotor.useGravity);
            Assert.Equal(camera, Camera.main.transform.position);
            Assert.Contains(Host.Log.Skip(logged), line => line.Data.ToString().StartsWith("Yuji domain opened at stage 2: capacity 14"));
            Assert.Equal(1, Member(yuji, "YujiVessel", "Tier"));
            Assert.Contains(AudioSource.Played, clip => clip.name == "yuji-domain-theme");
            Assert.True(Theme());
            Vector3 held = beetle.corePosition;
            HostLoop.Step(100);
            Assert.True(beetle.HasBuff(Held()));
            Assert.False(beetle.master.aiComponents[0].enabled);
            Assert.Equal(held, beetle.corePosition);

            HostLoop.Step(300);
            Assert.False(Theme());
            Assert.True(beetle.master.aiComponents[0].enabled);
            HostLoop.Step(30);
            Assert.False(beetle.HasBuff(Held()));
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
            Weapon(yuji).SetInterruptState(new Idle(), InterruptPriority.Frozen);
            HostLoop.Step(2);
            Assert.True(yuji.characterMotor.useGravity);
            Assert.Equal(armor, yuji.armor);
            Assert.Equal(camera, Camera.main.transform.position);
            HostLoop.Step(Cast);
            Assert.DoesNotContain(AudioSource.Played, clip => clip.name == "yuji-domain-theme");

            CharacterBody broke = Host.Game.SpawnYuji(new Vector3(5, 0, 0));
            Component energy = broke.GetComponents<Component>().Single(c => c.GetType().Name == "CursedEnergyController");
            energy.GetType().GetProperty("Current", Any).SetValue(energy, 49f);
            Host.Game.Press("T", 1);
            Assert.IsType<Idle>(Weapon(broke).state);
            Assert.Equal(1, broke.GetComponents<GenericSkill>().Single(skill => skill.skillName == "SideDomain").stock);
            Assert.True((float)Member(broke, "CursedEnergyController", "Current") > 49f);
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
            Assert.Equal(new[] { true, false, true, false, false }, new[] { boss, elite, near, far, outside }.Select(b => b.HasBuff(Held())));
            Assert.True((outside.corePosition - yuji.corePosition).magnitude > 26f);
            Assert.Equal(0, Member(yuji, "YujiVessel", "Tier"));

            // Carried out of the room, a held body is let go and walks again.
            near.transform.position = new Vector3(-40, 1, 0);
            HostLoop.Step(15);
            Assert.True(near.master.aiComponents[0].enabled);
            Assert.True(near.corePosition.x > -39.9f);
            Assert.False(boss.master.aiComponents[0].enabled);

            HostLoop.Step(400);
            Assert.All(new[] { boss, elite, near, far, outside }, b => Assert.True(b.master.aiComponents[0].enabled));
            Vector3 was = boss.corePosition;
            HostLoop.Step(5);
            Assert.NotEqual(was, boss.corePosition);
        }

        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        CharacterBody Beetle(float x, float z, params string[] flags) => Host.Game.SpawnBeetle(new Vector3(x, 0, z), flags);

        static EntityStateMachine Weapon(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");

        static BuffDef Held() => Enumerable.Range(0, BuffCatalog.buffCount).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i)).Single(def => def.name == "bdYujiDomainHeld");

        /// <summary>Whether the domain theme's sound object is alive in the world.</summary>
        static bool Theme() => ((System.Collections.IEnumerable)typeof(HostLoop).GetField("objects", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
            .Cast<GameObject>().Any(go => go && go.name == "Sound yuji-domain-theme");

        static object Member(CharacterBody body, string type, string member)
        {
            Component component = body.GetComponents<Component>().Single(c => c.GetType().Name == type);
            return component.GetType().GetProperty(member, Any)?.GetValue(component) ?? component.GetType().GetField(member, Any).GetValue(component);
        }
    }
}
