/*
 * Issue 4: the effects. YujiFx's entry points build their objects through the shared visual helpers,
 * log no failure, and leave nothing once their time has run; then the rules those helpers keep (the
 * sequence runner's timing, the fragment budget, the ring, the held beam, Snap). The plugin is loaded
 * at run time, so its classes are reached by reflection (PluginType, Call); live objects are counted
 * through the Unity stand-in's FindObjectsOfType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests run in a started game and step HostLoop a frame at a time, at 50 frames a second. Each
    /// test finds effect objects by name among all live GameObjects. Reflection with the Any
    /// binding flags reaches static methods by type name (Call), instance methods on a returned
    /// object (Chain) and the budget's nested Kind enum.
    /// </summary>
    public sealed class EffectsTests : HostTest
    {
        /// <summary>
        /// The colour passed to every effect call here.
        /// </summary>
        static readonly Color Red = new Color(1f, 0.1f, 0.1f, 1f);

        public EffectsTests(Host host) : base(host)
        {
            Host.Game.Start();
        }

        [Fact]
        public void YujiFxEntryPointsBuildTheirObjectsLogNoFailureAndLeaveNothingWhenTimeHasRun()
        {
            CharacterBody caster = Host.Game.SpawnBeetle(Vector3.zero, new string[0]);
            HostLoop.Step(5);
            // Object and log counts taken before the calls: the last checks expect the same number
            // of live objects and no failure line after this point.
            int before = Live().Length;
            int logged = Host.Log.Count;
            Vector3 at = new Vector3(0f, 1f, 3f);

            Call("Visuals.YujiFx", "Ignite", at, Red, 1f, 0.3f);
            Call("Visuals.YujiFx", "Gather", caster.transform, Red, 0.5f, 0.4f);
            Call("Visuals.YujiFx", "Flash", caster, at, Vector3.forward, 2f, true);
            Call("Visuals.YujiFx", "Quake", Vector3.zero, Red, 6f, 0.4f, true);
            Call("Visuals.YujiFx", "Scissors", at, Vector3.forward, Vector3.right, Vector3.up, Red, 1.5f, 1f, 1f, 0.4f);
            // Streak and Hold return handles that stay open until closed below.
            object wake = Call("Visuals.YujiFx", "Streak", caster, Red, 1f, 5f);
            object knot = Call("Visuals.YujiFx", "Hold", at, Red, 0.2f);
            // After two frames each name in the list must be among the live objects.
            HostLoop.Step(2);
            string[] names = Live().Select(item => item.name).ToArray();
            foreach (string name in new[] { "YujiIgniteCore", "YujiGatherCore", "YujiFlashInnerEdge", "YujiFlashVoid",
                "JujutsuFxScreenFlash", "JujutsuFxLight", "YujiQuakeCrest", "YujiScissorsMarks", "YujiScissorsUpper",
                "YujiWakeLayer2", "YujiKnotCore", "JujutsuMotesContact", "ShakeEmitter" })
            {
                Assert.Contains(name, names);
            }

            // Close ends the wake, and CloseAndBurst ends the knot with a direction and colour; 50
            // frames later neither prefix is live, but a JujutsuScorch is.
            wake.GetType().GetMethod("Close", Any).Invoke(wake, null);
            knot.GetType().GetMethod("CloseAndBurst", Any).Invoke(knot, new object[] { Vector3.forward, Red });
            HostLoop.Step(50);
            Assert.DoesNotContain(Live(), item => item.name.StartsWith("YujiWake") || item.name.StartsWith("YujiKnot"));
            Assert.Contains(Live(), item => item.name == "JujutsuScorch");
            HostLoop.Step(850); // the longest asked for is the quake's 16 s scar
            // After 50 + 850 = 900 frames, 18 s at 50 a second, the live count is back to the
            // baseline.
            Assert.Equal(before, Live().Length);
            Assert.DoesNotContain(Host.Log.Skip(logged), line => line.Data.ToString().Contains("effects failed"));
        }

        [Fact]
        public void TheSequenceRunnerDrawsToOneFiresAtFractionsThenEndsAndGoesWithItsChildren()
        {
            Transform anchor = new GameObject("anchor").transform;
            var drawn = new List<float>();
            var fired = new List<string>();
            // A 2 s run anchored to anchor; the child, parented without keeping its world pose,
            // must be destroyed together with the runner.
            var runner = (Component)Call("Visuals.JujutsuFxSequence", "Run", 2f, anchor);
            GameObject child = new GameObject("child");
            child.transform.SetParent(runner.transform, false);
            Chain(runner, "While", new Action<float>(drawn.Add));
            // At records the last two progress values when it fires, so the assert below can see
            // 0.25 crossed between them.
            Chain(runner, "At", 0.25f, new Action(() => fired.Add("at " + drawn[^2] + " " + drawn[^1])));
            Chain(runner, "Then", new Action(() => fired.Add("then " + drawn[^1])));
            // Moving the anchor before the first frame shows that the runner follows it.
            anchor.position = new Vector3(3f, 0f, 1f);
            HostLoop.Step(1);
            Assert.Equal(anchor.position, runner.transform.position);

            // 1 + 97 = 98 frames is under the 100 frames of a 2 s run, so the runner is alive and
            // only At has fired.
            HostLoop.Step(97);
            Assert.True(runner);
            Assert.Single(fired);
            string[] at = fired[0].Split(' ');
            Assert.True(float.Parse(at[1]) < 0.25f && float.Parse(at[2]) >= 0.25f, fired[0]); // a fraction of the run, not seconds
            // Three more frames pass the end: Then fires with progress 1, progress never went
            // down, and the runner and its child are gone.
            HostLoop.Step(3);
            Assert.Equal(new[] { fired[0], "then 1" }, fired);
            Assert.Equal(drawn.OrderBy(t => t), drawn);
            Assert.False(runner);
            Assert.False(child);
            // Five frames after the end, no further progress or calls have arrived.
            HostLoop.Step(5);
            Assert.Equal(1f, drawn[^1]);
            Assert.Equal(2, fired.Count);
        }

        [Fact]
        public void TheBudgetRefusesPastItsCapAndCountsOnlyLivePieces()
        {
            Type budget = PluginType("Visuals.JujutsuFxBudget");
            // Kind value 0 is the one this test calls fragments.
            object fragments = Enum.ToObject(budget.GetNestedType("Kind", Any), 0);
            // How many of wanted pieces the budget would allow now.
            int Available(int wanted) => (int)budget.GetMethod("Available", Any).Invoke(null, new[] { fragments, wanted });
            Assert.Equal(3, Available(3));
            var pieces = new List<GameObject>();
            // Registers pieces until none is allowed; the 10000 guard ends the loop if the budget
            // never refuses.
            while (Available(1) > 0 && pieces.Count < 10000)
            {
                pieces.Add(new GameObject("piece"));
                budget.GetMethod("Register", Any).Invoke(null, new[] { pieces[^1], fragments });
            }
            Assert.Equal(0, Available(1));

            // With the budget full, Ignite still fires its ground mote burst but builds none of
            // its YujiIgnite objects.
            Call("Visuals.YujiFx", "Ignite", Vector3.zero, Red, 1f, 0.3f);
            HostLoop.Step(1);
            Assert.DoesNotContain(Live(), item => item.name.StartsWith("YujiIgnite"));
            Assert.Contains(Live(), item => item.name == "JujutsuMoteBurstGround"); // the motes fire without the flares

            // The destroyed piece still counts until the next frame. After that frame, one of
            // three wanted is allowed, and Ignite builds exactly one such object.
            UnityEngine.Object.Destroy(pieces[0]);
            Assert.Equal(0, Available(1));
            HostLoop.Step(1);
            Assert.Equal(1, Available(3));
            Call("Visuals.YujiFx", "Ignite", Vector3.zero, Red, 1f, 0.3f);
            Assert.Single(Live(), item => item.name.StartsWith("YujiIgnite"));
        }

        [Fact]
        public void TheRingLiesInTheLocalXZPlaneTheHeldBeamOpensReaimsAndClosesAndSnapEndsAtZero()
        {
            Mesh mesh = new Mesh();
            // A ring from radius 1 to 2 with three colours and a null last argument: all vertices
            // lie at y = 0 on radii 1, 1.5 and 2.
            Call("Visuals.JujutsuFxMesh", "Ring", mesh, 1f, 2f, Color.clear, Color.white, Color.clear, 12, 0f, 7, null);
            Assert.All(mesh.vertices, v => Assert.Equal(0f, v.y));
            Assert.Equal(new[] { 1f, 1.5f, 2f }, mesh.vertices.Select(v => (float)Math.Round(v.magnitude, 4)).Distinct().OrderBy(r => r));
            int[] tris = mesh.triangles;
            Vector3[] at = mesh.vertices;
            // Each triangle's winding gives a cross product with positive y.
            for (int i = 0; i < tris.Length; i += 3)
            {
                Assert.True(Vector3.Cross(at[tris[i + 1]] - at[tris[i]], at[tris[i + 2]] - at[tris[i]]).y > 0f); // faces local up
            }
            // Given a function that returns 0.5 for any angle, every vertex rises to y = 0.5.
            Call("Visuals.JujutsuFxMesh", "Ring", mesh, 1f, 2f, Color.clear, Color.white, Color.clear, 12, 0.4f, 7, new Func<float, float>(angle => 0.5f));
            Assert.All(mesh.vertices, v => Assert.Equal(0.5f, v.y));

            object beam = Activator.CreateInstance(PluginType("Visuals.JujutsuHeldBeam"));
            void Beam(string method, params object[] args) => beam.GetType().GetMethod(method).Invoke(beam, args);
            bool IsOpen() => (bool)beam.GetType().GetProperty("IsOpen").GetValue(beam);
            // Open builds three parented objects whose names start with JujutsuHeldBeam.
            Beam("Open", Vector3.zero, new Vector3(0f, 0f, 10f), 0.1f, Color.white, 0.2f, Red, 0.4f, Red);
            Assert.True(IsOpen());
            Assert.Equal(3, Live().Count(item => item.name.StartsWith("JujutsuHeldBeam") && item.transform.parent));
            // Aiming from (0, 1, 0) to (4, 1, 0) puts the spine's end at (4, 1, 0) - (0, 1, 0) =
            // (4, 0, 0).
            Beam("Aim", Vector3.up, new Vector3(4f, 1f, 0f), 2f);
            Vector3[] core = Live().Single(item => item.name == "JujutsuHeldBeamCore").GetComponent<MeshFilter>().sharedMesh.vertices;
            Assert.Equal(new Vector3(4f, 0f, 0f), core[^2]); // the spine's end, in the beam's space from its start
            Assert.Equal(0.2f, (core[0] - core[1]).magnitude, 4); // half of the core's width, 2 x 0.1 x 2
            // Closing twice is allowed; after one frame no beam object is live.
            Beam("Close");
            Beam("Close");
            Assert.False(IsOpen());
            HostLoop.Step(1);
            Assert.DoesNotContain(Live(), item => item.name.StartsWith("JujutsuHeldBeam"));

            // Snap(1, 0.1) is exactly 0, and Snap(0.1, 0.1) is 1 to four decimal places.
            MethodInfo snap = PluginType("Visuals.JujutsuEase").GetMethod("Snap", Any);
            Assert.Equal(0f, snap.Invoke(null, new object[] { 1f, 0.1f }));
            Assert.Equal(1f, (float)snap.Invoke(null, new object[] { 0.1f, 0.1f }), 4);
        }

        static GameObject[] Live() => UnityEngine.Object.FindObjectsOfType<GameObject>();

        /// <summary>
        /// Invokes a static method of a plugin type by name and returns its result, or null for a
        /// void method.
        /// </summary>
        static object Call(string type, string method, params object[] args) => PluginType(type).GetMethod(method, Any).Invoke(null, args);

        /// <summary>
        /// Invokes an instance method on the runner by name and discards its result.
        /// </summary>
        static void Chain(object runner, string method, params object[] args) => runner.GetType().GetMethod(method, Any).Invoke(runner, args);
    }
}
