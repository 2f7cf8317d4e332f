/*
 * Checks each catalogue layout that ArenaBuilder builds against the grid queries the game relies
 * on, and writes any mismatch as a FAIL line through Trace.Log. RunAll builds the layouts one at a
 * time and adds up the failure count that Test returns for each, then logs the overall result and
 * quits with exit code 0 or 1. Test moves the grid's flow field around with repeated RebuildFlow
 * calls, so each check that reads flow first rebuilds it from the position it needs. Walk and
 * PickFarStart simulate an enemy chasing the player, and Flat measures distance on the ground
 * plane only.
 */
using UnityEngine;

namespace Meltavik
{
    /// Runs every catalogue layout through the same queries the arena uses at runtime and reports
    /// what it found, as readable sentences in the log, then quits with a non-zero code if any
    /// check failed.
    ///
    /// The player spawn and the pad are checked against the ground, flow is built from the player
    /// spawn and every walkable cell is asked to be reachable, walkers are sent from far spawn cells
    /// to the player, and spawn placement is held to its distance from the player.
    public static class ArenaSelfTest
    {
        /// <summary>
        /// Each index gets a fresh grid from ArenaBuilder.Build, so flow rebuilt for one layout
        /// never leaks into the next. Unity ignores Application.Quit inside the editor, so the exit
        /// code only reaches a built player run from a script.
        /// </summary>
        public static void RunAll()
        {
            int fails = 0;
            for (int i = 0; i < ArenaBuilder.LayoutNames.Length; i++)
            {
                ArenaGrid g = ArenaBuilder.Build(i);
                fails += Test(g, i);
            }
            Trace.Log("SELFTEST " + (fails == 0 ? "PASS" : "FAIL fails=" + fails));
            Application.Quit(fails == 0 ? 0 : 1);
        }

        /// <summary>
        /// Returns this layout's failure count. Each stuck walker and each pillar a segment passes
        /// through adds one, and every other check adds at most one. The success lines at the end
        /// are only logged when the count is still zero.
        /// </summary>
        private static int Test(ArenaGrid g, int layout)
        {
            int fails = 0;
            string tag = "SELFTEST layout=" + layout + " (" + g.Name + ") ";

            if (!g.WalkableAt(g.PlayerSpawn)) { Trace.Log(tag + "FAIL player spawn is void at " + g.PlayerSpawn); fails++; }
            if (!g.WalkableAt(g.PadSpawn))    { Trace.Log(tag + "FAIL extraction pad is void at " + g.PadSpawn);  fails++; }

            // Flow is rooted at the player spawn, so ReachableCells counts only the ground
            // connected to it. Any gap between the two counts means an island the player can never
            // reach.
            g.RebuildFlow(g.PlayerSpawn);
            int walkable = g.WalkableCells();
            int reachable = g.ReachableCells();
            if (walkable != reachable)
            {
                Trace.Log(tag + "FAIL unreachable ground: walkable=" + walkable + " reachable=" + reachable);
                fails++;
            }

            int pushedOut = 0;
            // The grid is scanned as a fixed 36 by 36 range of cells here and in every later loop.
            // For each walkable cell, four probes 2.4 units out are clamped, and the cell counts
            // once at its first probe that ends off the ground, hence the break.
            for (int z = 0; z < 36; z++)
                for (int x = 0; x < 36; x++)
                {
                    if (!g.Walkable(x, z)) continue;
                    Vector3 c = g.Center(x, z);
                    for (int dir = 0; dir < 4; dir++)
                    {
                        // dir 0 to 3 map to +x, -x, +z and -z. For example, dir 1 gives an offset
                        // of (-2.4, 0, 0) and dir 2 gives (0, 0, 2.4).
                        Vector3 probe = c + new Vector3(dir == 0 ? 2.4f : dir == 1 ? -2.4f : 0f, 0f, dir == 2 ? 2.4f : dir == 3 ? -2.4f : 0f);
                        if (!g.WalkableAt(g.Clamp(probe, 0.5f, 3))) { pushedOut++; break; }
                    }
                }
            if (pushedOut > 0)
            {
                Trace.Log(tag + "FAIL clamp pushed " + pushedOut + " probes into the void");
                fails++;
            }

            // Every walker heads for the same point. Each uses a different index, so PickFarStart
            // looks at a different slice of the spawn cells.
            Vector3 target = g.NearestWalkable(g.PlayerSpawn);
            int walkers = 8;
            for (int i = 0; i < walkers; i++)
            {
                int n; Vector3 ended;
                if (!Walk(g, PickFarStart(g, target, i), target, out n, out ended))
                {
                    Trace.Log(tag + "FAIL walker " + i + " stuck at " + ended.x.ToString("0.0") + "," + ended.z.ToString("0.0")
                        + " after " + n + " steps");
                    fails++;
                }
            }

            int pillarTests = 0;
            // Border cells are skipped so that a segment running 3 units either side of a pillar
            // centre stays near the grid. Each such segment must register a hit.
            for (int z = 1; z < 35; z++)
                for (int x = 1; x < 35; x++)
                {
                    if (!g.Pillar(x, z)) continue;
                    Vector3 c = g.Center(x, z);
                    Vector3 a = c + new Vector3(-3.0f, 0f, 0f);
                    Vector3 b = c + new Vector3(3.0f, 0f, 0f);
                    if (!g.SegmentHitsPillar(a, b))
                    {
                        Trace.Log(tag + "FAIL bolt passed through pillar at " + x + "," + z);
                        fails++;
                    }
                    pillarTests++;
                }

            int clear = 0;
            for (int z = 0; z < 36; z++)
                for (int x = 0; x < 36; x++)
                {
                    // Only walkable cells without a pillar are sampled, with a 1.2 unit segment
                    // from the centre toward +x. At least half of the walkable count must be
                    // clear, using integer halving: walkable 401 needs clear of 200 or more.
                    if (!g.Walkable(x, z) || g.Pillar(x, z)) continue;
                    Vector3 a = g.Center(x, z);
                    Vector3 b = a + new Vector3(1.2f, 0f, 0f);
                    if (!g.SegmentHitsPillar(a, b)) clear++;
                }
            if (clear < walkable / 2)
            {
                Trace.Log(tag + "FAIL open ground blocked too often: " + clear + "/" + walkable);
                fails++;
            }

            // Spawn placement is asked of the live layout: for sampled player positions, every spawn
            // cell far enough along the flow and without a line of sight to the player must stand
            // at least 7 m away.
            int eligible = 0;
            float closestChecked = float.MaxValue;
            Vector3 closestEnemy = Vector3.zero;
            Vector3 playerAt     = Vector3.zero;
            // With 36 cells this is a step of 3, so players are sampled at rows and columns 0, 3,
            // up to 33, at most 144 positions.
            int spawnStep = Mathf.Max(1, 36 / 12);
            for (int z = 0; z < 36; z += spawnStep)
                for (int x = 0; x < 36; x += spawnStep)
                {
                    if (!g.Walkable(x, z)) continue;
                    Vector3 player = g.Center(x, z);
                    g.RebuildFlow(player);
                    for (int i = 0; i < g.SpawnCells.Count; i++)
                    {
                        Vector2Int cell = g.SpawnCells[i];
                        Vector3 enemy = g.Center(cell.x, cell.y);
                        // Spawn cells fewer than 9 flow cells from the player are skipped, the
                        // same 9 passed to PickSpawn below. Cells the player can see are skipped
                        // as well, so only the cells spawn placement could use are measured.
                        if (g.PathCells(enemy) < 9) continue;
                        if (g.LineOfSight(enemy, player)) continue;
                        eligible++;
                        float gap = Flat(enemy, player);
                        if (gap < closestChecked)
                        {
                            closestChecked = gap;
                            closestEnemy   = enemy;
                            playerAt       = player;
                        }
                    }
                }

            // If no cell was ever eligible, closestChecked stays at float.MaxValue and this check
            // passes.
            if (closestChecked < 7f)
            {
                Trace.Log(tag + "FAIL a spawn cell sits " + closestChecked.ToString("0.00") + " m from the player"
                    + " at " + closestEnemy.x.ToString("0.0") + "," + closestEnemy.z.ToString("0.0")
                    + " while the player stands at " + playerAt.x.ToString("0.0") + "," + playerAt.z.ToString("0.0")
                    + " (eligible=" + eligible + ")");
                fails++;
            }

            // And the picker itself, run over sampled walkable cells the player can stand on.
            float pickClosest = float.MaxValue;
            int picks = 0;
            for (int z = 0; z < 36; z += spawnStep)
                for (int x = 0; x < 36; x += spawnStep)
                {
                    if (!g.Walkable(x, z)) continue;
                    Vector3 player = g.Center(x, z);
                    // Flow is rebuilt from this player before picking, matching the state the loop
                    // above queried. picks counts every call, whatever point comes back.
                    g.RebuildFlow(player);
                    Vector3 pick = g.PickSpawn(player, 9, 40);
                    picks++;
                    pickClosest = Mathf.Min(pickClosest, Flat(pick, player));
                }
            if (pickClosest < 7f)
            {
                Trace.Log(tag + "FAIL PickSpawn returned a point " + pickClosest.ToString("0.00")
                    + " m from the player (picks=" + picks + ", needs " + 7f.ToString("0.0") + " m)");
                fails++;
            }

            // closestChecked and pickClosest are reported only when the layout passed. If no cell
            // or pick qualified, they show float.MaxValue.
            if (fails == 0)
                Trace.Log(tag + "spawn-safe closest=" + closestChecked.ToString("0.00")
                    + " m pickup=" + pickClosest.ToString("0.00") + " m picks=" + picks + " eligible=" + eligible);

            // A point placed by SafePoint has to stand at the safe distance from the player and on
            // walkable ground, whichever direction and distance it started from.
            Vector3[] spokes = {
                new Vector3( 1f, 0f,  0f),       new Vector3( 0.7071f, 0f,  0.7071f),
                new Vector3( 0f, 0f,  1f),       new Vector3(-0.7071f, 0f,  0.7071f),
                new Vector3(-1f, 0f,  0f),       new Vector3(-0.7071f, 0f, -0.7071f),
                new Vector3( 0f, 0f, -1f),       new Vector3( 0.7071f, 0f, -0.7071f)
            };
            // Start distances along each of the 8 spokes, all inside the 7 m radius, with 0
            // starting on the player's own cell. That gives 40 starts per sampled cell, minus any
            // that land off the ground.
            float[] wants = { 0f, 1.0f, 3.0f, 5.0f, 6.9f };
            int wrongDistance = 0;
            int safeTested = 0;
            float closestPlaced = float.MaxValue;
            // With 36 cells this is a stride of 4, which samples rows and columns 0, 4, up to 32,
            // at most 81 cells.
            int strideSafe = Mathf.Max(1, 36 / 8);
            for (int z = 0; z < 36; z += strideSafe)
                for (int x = 0; x < 36; x += strideSafe)
                {
                    if (!g.Walkable(x, z)) continue;
                    Vector3 center = g.Center(x, z);
                    for (int d = 0; d < spokes.Length; d++)
                        for (int w = 0; w < wants.Length; w++)
                        {
                            Vector3 start = center + spokes[d] * wants[w];
                            if (!g.WalkableAt(start)) continue;
                            Vector3 placed = g.SafePoint(start, center, 7f);
                            safeTested++;
                            float gap = Flat(placed, center);
                            if (gap < closestPlaced) closestPlaced = gap;
                            // The 0.01 m slack absorbs float error, so a gap of 6.995 passes and
                            // 6.98 fails. Landing off the ground also counts as a failure.
                            if (gap + 0.01f < 7f || !g.WalkableAt(placed)) wrongDistance++;
                        }
                }
            if (wrongDistance > 0)
            {
                Trace.Log(tag + "FAIL safe-point pushed " + wrongDistance + "/" + safeTested
                    + " bodies inside the " + 7f.ToString("0.0")
                    + " m radius (closest=" + closestPlaced.ToString("0.00") + " m)");
                fails++;
            }

            // A legal placement has to come back untouched.
            int placements = 0;
            int moved = 0;
            for (int z = 0; z < 36; z += strideSafe)
                for (int x = 0; x < 36; x += strideSafe)
                {
                    if (!g.Walkable(x, z)) continue;
                    Vector3 player = g.Center(x, z);
                    // A point 14 m along +z is twice the radius away, so SafePoint is expected to
                    // return it as is. A shift longer than 0.001 m (squared 1e-6) counts as moved.
                    Vector3 far = player + new Vector3(0f, 0f, 14f);
                    if (!g.WalkableAt(far)) continue;
                    placements++;
                    Vector3 shift = g.SafePoint(far, player, 7f) - far;
                    if (shift.sqrMagnitude > 1e-6f) moved++;
                }
            if (moved > 0)
            {
                Trace.Log(tag + "FAIL safe-point moved " + moved + "/" + placements + " legal placements");
                fails++;
            }

            // And a ring of summons around a point next to the player: every placed summon has to
            // stand outside the safe radius.
            int ringTried = 0;
            int ringStacked = 0;
            for (int z = 0; z < 36; z += strideSafe)
                for (int x = 0; x < 36; x += strideSafe)
                {
                    if (!g.Walkable(x, z)) continue;
                    Vector3 center = g.Center(x, z);
                    for (int d = 0; d < spokes.Length; d++)
                    {
                        // The foe stands 1.2 m from the player, well inside the radius, and
                        // summons are placed around it rather than around the player.
                        Vector3 foe = center + spokes[d] * 1.2f;
                        if (!g.WalkableAt(foe)) continue;
                        for (int k = 0; k < 5; k++)
                        {
                            // For k from 0 to 4, dist runs 3.5, 4.6, 5.7, 6.8 and then 3.5 again.
                            // The spoke index (d + k + 1) % 8 rotates each summon one spoke
                            // further round the foe.
                            float dist = 3.5f + (k % 4) * 1.1f;
                            Vector3 origin = foe + spokes[(d + k + 1) % spokes.Length] * dist;
                            if (!g.WalkableAt(origin)) continue;
                            Vector3 placed = g.SafePoint(origin, center, 7f);
                            ringTried++;
                            if (Flat(placed, center) + 0.01f < 7f) ringStacked++;
                        }
                    }
                }
            if (ringStacked > 0)
            {
                Trace.Log(tag + "FAIL warden ring put " + ringStacked + "/" + ringTried + " summons inside the safe radius");
                fails++;
            }

            if (fails == 0)
                Trace.Log(tag + "placed-safe closest=" + closestPlaced.ToString("0.00") + " m probes=" + safeTested
                    + " warden-ring=" + ringTried + " untouched=" + placements);

            if (fails == 0)
                Trace.Log(tag + "ok walkable=" + walkable + " walkers=" + walkers + " probes=" + (walkable * 4)
                    + " pillars=" + pillarTests + " pad=" + g.PadSpawn.x.ToString("0.0") + "," + g.PadSpawn.z.ToString("0.0"));
            return fails;
        }

        /// <summary>
        /// Horizontal distance only: (3, 5, 4) against (0, 0, 0) gives 5, because the y difference
        /// is ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x; float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Walks the spawn list from index * stride in steps of 16 and keeps the walkable cell
        /// farthest from target by squared distance. bestD starts at -1, so the first walkable cell
        /// always wins at first. If none qualifies, target itself is returned and Walk succeeds at
        /// once. For example, with 64 spawn cells the stride is 4, and walker 2 checks entries 8,
        /// 24, 40 and 56.
        /// </summary>
        private static Vector3 PickFarStart(ArenaGrid g, Vector3 target, int index)
        {
            Vector3 best = target; float bestD = -1f;
            int stride = Mathf.Max(1, g.SpawnCells.Count / 16);
            for (int i = index * stride; i < g.SpawnCells.Count; i += 16)
            {
                Vector2Int c = g.SpawnCells[i];
                if (!g.Walkable(c.x, c.y)) continue;
                Vector3 p = g.Center(c.x, c.y);
                float d = (p - target).sqrMagnitude;
                if (d > bestD) { bestD = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Each step moves 0.2 units through Move with radius 0.5. The walker heads straight at the
        /// target while it has line of sight, and otherwise follows the flow direction. It succeeds
        /// within 1.4 units of the target, and gives up after 6000 steps, about 1200 units of
        /// travel.
        /// </summary>
        private static bool Walk(ArenaGrid g, Vector3 start, Vector3 target, out int steps, out Vector3 ended)
        {
            Vector3 p = start;
            steps = 0;
            ended = p;
            while (steps < 6000)
            {
                Vector3 to = target - p; to.y = 0f;
                if (to.magnitude < 1.4f) { ended = p; return true; }

                Vector3 dir = g.LineOfSight(p, target) ? to.normalized : g.FlowDir(p);
                // FlowDir can come back near zero, so the walker falls back to the straight line
                // toward the target.
                if (dir.sqrMagnitude < 0.0001f) dir = to.normalized;

                Vector3 wantTo = g.Move(p, dir * 0.2f, 0.5f);
                if ((wantTo - p).sqrMagnitude < 1e-6f)
                {
                    // Cross(up, dir) is dir turned a quarter turn in the ground plane: dir (0, 0,
                    // 1) gives (1, 0, 0). Sliding sideways gets the walker off a corner. Only when
                    // both moves fail does it count as stuck.
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    wantTo = g.Move(p, side * 0.2f, 0.5f);
                    if ((wantTo - p).sqrMagnitude < 1e-6f) { ended = p; return false; }
                }
                p = wantTo; steps++;
            }
            ended = p;
            return false;
        }
    }
}
