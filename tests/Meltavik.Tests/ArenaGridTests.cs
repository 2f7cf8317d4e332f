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
            Fresh.ResetStatics();
            return ArenaBuilder.Build(i);
        }

        static float Flat(Vector3 a, Vector3 b) { return ArenaGrid.GroundDistance(a, b); }

        [Fact]
        public void MoveSlidesAlongTheEdgeAndRoundPillarsWithoutLeavingTheGround()
        {
            ArenaGrid g = Layout(0);   // CROSSFIRE: south pocket x 14..22, z 30..34; pillar at 15,15

            // Pushed diagonally into the pocket's corner, the ship slides along both edges and stops
            // its own radius short of them.
            Vector3 p = g.Center(18, 32);
            for (int k = 0; k < 200; k++) p = g.Move(p, new Vector3(0.3f, 0f, 0.3f), 0.55f);
            Assert.True(g.WalkableAt(p));
            Assert.InRange(p.x, g.Center(22, 0).x + 1f - 0.56f, g.Center(22, 0).x + 1f - 0.54f);
            Assert.InRange(p.z, g.Center(0, 34).z + 1f - 0.56f, g.Center(0, 34).z + 1f - 0.54f);

            // Head on into a pillar it stops at the body; grazing its corner it slides past.
            Vector3 pillar = g.Center(15, 15);
            Vector3 stopped = g.Move(pillar + new Vector3(-3f, 0f, 0f), new Vector3(6f, 0f, 0f), 0.5f);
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
                    q = a.Move(q, new Vector3((float)(Math.Cos(ang) * len), 0f, (float)(Math.Sin(ang) * len)), 0.36f + (k % 5) * 0.16f);
                    Assert.True(a.WalkableAt(q), a.Name + " left the deck at " + q);
                }
            }
        }

        [Fact]
        public void FlowLeadsAnEnemyBehindAWallRoundIt()
        {
            ArenaGrid g = Layout(2);   // SPINE: rooms C (z 5..16) and D (z 21..30) joined only at x 28..30
            Vector3 player = g.Center(24, 22);
            Vector3 p = g.Center(24, 15);
            g.RebuildFlow(player);
            Assert.False(g.LineOfSight(p, player));
            Assert.True(g.FlowDir(p).x > 0.5f);   // toward the pass, not into the wall

            bool throughPass = false;
            int steps = 0;
            while (Flat(p, player) > 1.4f && steps++ < 3000)
            {
                Vector3 dir = g.LineOfSight(p, player) ? (player - p).normalized : g.FlowDir(p);
                p = g.Move(p, dir * 0.2f, 0.5f);
                if (g.CellOf(p).y == 18) throughPass = g.CellOf(p).x >= 28;
            }
            Assert.True(Flat(p, player) <= 1.4f, "stuck at " + p + " after " + steps + " steps");
            Assert.True(throughPass);
            Assert.Equal(-1, g.PathCells(new Vector3(0f, 0f, 0f)));   // void: not on the field
        }

        [Fact]
        public void SafePointKeepsItsDistanceAndLeavesLegalPointsAlone()
        {
            ArenaGrid g = Layout(1);   // FOUNDRY: bay x 7..14, z 4..12, void below z 4
            Vector3 from = g.Center(10, 5);

            // The bearing from the player runs into the void: the point turns onto the ground.
            Vector3 placed = g.SafePoint(g.Center(10, 4), from, 7f);
            Assert.True(Flat(placed, from) >= 7f);
            Assert.True(g.WalkableAt(placed));

            // On the player: any direction, still the distance.
            placed = g.SafePoint(from, from, 7f);
            Assert.True(Flat(placed, from) >= 7f && g.WalkableAt(placed));

            Vector3 far = g.Center(10, 12);
            Assert.Equal(far, g.SafePoint(far, from, 7f));
        }

        [Fact]
        public void PickSpawnKeepsThePathDistanceOrFallsBackToTheFarthestCell()
        {
            UnityEngine.Random.InitState(11);
            for (int l = 0; l < 3; l++)
            {
                ArenaGrid g = Layout(l);
                Vector3 player = g.PlayerSpawn;
                g.RebuildFlow(player);
                for (int k = 0; k < 40; k++)
                {
                    Vector3 pick = g.PickSpawn(player, 9, 40);
                    Assert.True(g.PathCells(pick) >= 9, g.Name + " picked path " + g.PathCells(pick));
                    Assert.False(g.LineOfSight(pick, player));
                    Assert.Contains(g.CellOf(pick), g.SpawnCells);
                }

                // Nothing is that far along: the hidden spawn cell furthest along the flow.
                int farthest = g.SpawnCells.Select(c => g.Center(c.x, c.y)).Where(c => !g.LineOfSight(c, player)).Max(c => g.PathCells(c));
                Vector3 fallback = g.PickSpawn(player, 1000, 40);
                Assert.Equal(farthest, g.PathCells(fallback));
                Assert.False(g.LineOfSight(fallback, player));
            }
        }
    }
}
