/*
 * Checks the arena grid in two ways. One test launches the player with the built-in self test and
 * reads its trace file for a final pass line and one ok line per layout. The others build layouts
 * directly through Layout and check two things: that Move keeps a ship of a given radius on
 * walkable ground, and that PickSpawn, after RebuildFlow from the player, falls back to the hidden
 * spawn cell farthest along the flow.
 */
using System;
using System.IO;
using System.Linq;
using MeltavikPlayer;
using Meltavik;
using UnityEngine;
using Xunit;

namespace Meltavik.Tests
{
    public class ArenaGridTests
    {
        [Fact]
        public void SelfTestPassesOnEveryLayout()
        {
            string dir = Fresh.Dir();
            Fresh.ResetStatics();
            // The self test runs in a fresh dir passed as -datapath, with its console output
            // thrown away and an empty command stream, and must exit with code 0.
            int code = new PlayerHost(new[] { "-datapath", dir, "-executeMethod", "Meltavik.ArenaSelfTest.RunAll" }, TextWriter.Null)
                .Run(new StringReader(""));

            string[] trace = File.ReadAllLines(Path.Combine(dir, "vf-trace.txt"));
            Assert.Equal(0, code);
            Assert.EndsWith("SELFTEST PASS", trace.Last());
            foreach (string name in ArenaBuilder.LayoutNames)
                Assert.Contains(trace, l => l.Contains("(" + name + ") ok walkable="));
        }

        static ArenaGrid Layout(int i)
        {
            // Statics are reset before every build, so each layout starts from the same state
            // whichever test ran before.
            Fresh.ResetStatics();
            return ArenaBuilder.Build(i);
        }

        [Fact]
        public void MoveSlidesAlongTheEdgeAndRoundPillarsWithoutLeavingTheGround()
        {
            ArenaGrid g = Layout(0);   // CROSSFIRE: north pocket x 14..22, z 30..34; pillar at 15,15

            // Pushed diagonally into the pocket's corner, the ship slides along both edges and stops
            // its own radius short of them.
            Vector3 p = g.Center(18, 32);
            for (int k = 0; k < 200; k++) p = g.Move(p, new Vector3(0.3f, 0f, 0.3f), 0.55f);
            Assert.True(g.WalkableAt(p));
            // The bound is the far edge of cell 22 (its centre plus 1) less the 0.55 radius, with
            // 0.01 slack either way; the z check does the same for row 34.
            Assert.InRange(p.x, g.Center(22, 0).x + 1f - 0.56f, g.Center(22, 0).x + 1f - 0.54f);
            Assert.InRange(p.z, g.Center(0, 34).z + 1f - 0.56f, g.Center(0, 34).z + 1f - 0.54f);

            // Head on into a pillar it stops at the body; grazing its corner it slides past.
            Vector3 pillar = g.Center(15, 15);
            Vector3 stopped = g.Move(pillar + new Vector3(-3f, 0f, 0f), new Vector3(6f, 0f, 0f), 0.5f);
            // Starting 3 m west and asked to move 6 m east, the ship halts 1.34 to 1.4 m short of
            // the pillar's centre; shifted 1 m in z, the same move carries it past.
            Assert.InRange(stopped.x, pillar.x - 1.4f, pillar.x - 1.34f);
            Vector3 passed = g.Move(pillar + new Vector3(-3f, 0f, 1f), new Vector3(6f, 0f, 0f), 0.5f);
            Assert.True(passed.x > pillar.x + 0.5f);

            // Random flying on every layout never leaves walkable ground.
            var rng = new System.Random(7);
            for (int l = 0; l < 3; l++)
            {
                ArenaGrid a = Layout(l);
                Vector3 q = a.PlayerSpawn;
                for (int k = 0; k < 20000; k++)
                {
                    double ang = rng.NextDouble() * Math.PI * 2, len = rng.NextDouble() * 1.2;
                    // With seed 7, steps are up to 1.2 m long in any direction, and the radius
                    // cycles 0.36, 0.52, 0.68, 0.84 and 1.0 as k % 5 goes from 0 to 4.
                    q = a.Move(q, new Vector3((float)(Math.Cos(ang) * len), 0f, (float)(Math.Sin(ang) * len)), 0.36f + (k % 5) * 0.16f);
                    Assert.True(a.WalkableAt(q), a.Name + " left the deck at " + q);
                }
            }
        }

        [Fact]
        public void PickSpawnFallsBackToTheFarthestHiddenCell()
        {
            UnityEngine.Random.InitState(11);
            for (int l = 0; l < 3; l++)
            {
                ArenaGrid g = Layout(l);
                Vector3 player = g.PlayerSpawn;
                g.RebuildFlow(player);

                // Nothing is that far along: the hidden spawn cell furthest along the flow.
                int farthest = g.SpawnCells.Select(c => g.Center(c.x, c.y)).Where(c => !g.LineOfSight(c, player)).Max(c => g.PathCells(c));
                // The pick is compared by path length, not position, so a tie between hidden cells
                // at the same flow distance still passes.
                Vector3 fallback = g.PickSpawn(player, 1000, 40);
                Assert.Equal(farthest, g.PathCells(fallback));
                Assert.False(g.LineOfSight(fallback, player));
            }
        }
    }
}
