using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Meltavik
{
    /// The deck as a grid: 36 x 36 cells of 2 units, centred on the world origin. A cell is
    /// ground or void; a pillar stands on a ground cell (floor under it, a 1.7 m body that stops
    /// ships, enemies, sight and shots); a bridge is a ground cell spanning the void between two
    /// areas. The flow field leads every walkable cell toward the player's cell round walls and
    /// pillars.
    public class ArenaGrid
    {
        const int N = 36;
        const float Cell = 2f;            // a cell spans 2 units
        /// <summary>
        /// The grid spans -36..36 world units on x and z.
        /// </summary>
        const float Half = N * Cell * 0.5f;
        const float PillarHalf = 0.85f;   // half the pillar body (BuildPillars: 1.7 m)

        public string Name;
        public string Note;
        public Vector3 PlayerSpawn;
        public Vector3 PadSpawn;
        public List<Vector2Int> SpawnCells = new List<Vector2Int>();

        readonly bool[,] _ground = new bool[N, N];
        readonly bool[,] _pillar = new bool[N, N];
        readonly bool[,] _bridge = new bool[N, N];
        readonly List<Vector2Int> _pillars = new List<Vector2Int>();
        readonly int[,] _dist = new int[N, N];
        Vector2Int _flowCell = new Vector2Int(-1, -1);
        Vector3 _flowTarget;

        /// <summary>
        /// The first four entries are the orthogonal steps and the last four the diagonals.
        /// RebuildFlow uses only k &lt; 4 and FlowDir treats k &gt;= 4 as diagonal, so this order
        /// must stay.
        /// </summary>
        static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        static readonly int[] DZ = { 0, 0, 1, -1, 1, -1, 1, -1 };

        public ArenaGrid()
        {
            // -1 marks a cell the flow has not reached.
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++) _dist[i, j] = -1;
        }

        // ----- layout ------------------------------------------------

        public void FillDisc(int cx, int cz, int r)
        {
            // Squared distance in cells, boundary included: radius 7 round 18 covers 11..25 on
            // each axis.
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                    if ((i - cx) * (i - cx) + (j - cz) * (j - cz) <= r * r) _ground[i, j] = true;
        }

        /// Corners inclusive.
        public void FillRect(int x0, int z0, int x1, int z1)
        {
            // Corners may come in either order and are clipped to the grid.
            for (int j = Mathf.Max(0, Mathf.Min(z0, z1)); j <= Mathf.Min(N - 1, Mathf.Max(z0, z1)); j++)
                for (int i = Mathf.Max(0, Mathf.Min(x0, x1)); i <= Mathf.Min(N - 1, Mathf.Max(x0, x1)); i++)
                    _ground[i, j] = true;
        }

        /// Ground along the segment between two cells, halfWidth cells either side of it.
        public void CarveCorridor(int x0, int z0, int x1, int z1, int halfWidth)
        {
            float dx = x1 - x0, dz = z1 - z0, len = Mathf.Sqrt(dx * dx + dz * dz);
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    float px = i - x0, pz = j - z0;
                    // along is the projection onto the segment and across is the perpendicular
                    // distance. The 0.01 slack keeps cells lying exactly on an end or side. A
                    // zero-length segment fills a square of half width halfWidth. Example:
                    // (18,11)-(18,6) with half width 2 fills x 16..20, z 6..11.
                    float along = len > 0f ? (px * dx + pz * dz) / len : 0f;
                    float across = len > 0f ? Mathf.Abs(px * dz - pz * dx) / len : Mathf.Max(Mathf.Abs(px), Mathf.Abs(pz));
                    if (along >= -0.01f && along <= len + 0.01f && across <= halfWidth + 0.01f) _ground[i, j] = true;
                }
        }

        public void SetPillar(int i, int j)
        {
            // Duplicates are ignored so _pillars lists each pillar once. Setting a pillar does not
            // make its cell ground.
            if (!In(i, j) || _pillar[i, j]) return;
            _pillar[i, j] = true;
            _pillars.Add(new Vector2Int(i, j));
        }

        public void SetBridge(int i, int j)
        {
            if (!In(i, j)) return;
            // A bridge is always ground as well.
            _ground[i, j] = true;
            _bridge[i, j] = true;
        }

        /// Spawn cells: open ground (no pillar, no bridge) with ground all round it, so a body
        /// placed on the centre has room.
        public void CollectSpawnCells()
        {
            SpawnCells.Clear();
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    if (!Walkable(i, j) || _pillar[i, j] || _bridge[i, j]) continue;
                    bool open = true;
                    // All eight neighbours must be walkable, so cells on the grid border never
                    // qualify. Pillar cells count as walkable neighbours.
                    for (int k = 0; k < 8 && open; k++) open = Walkable(i + DX[k], j + DZ[k]);
                    if (open) SpawnCells.Add(new Vector2Int(i, j));
                }
        }

        // ----- cells -------------------------------------------------

        static bool In(int i, int j) { return i >= 0 && j >= 0 && i < N && j < N; }

        public Vector3 Center(int i, int j)
        {
            // Center(0, 0) is (-35, 0, -35), and Center(18, 18) is (1, 0, 1).
            return new Vector3(-Half + (i + 0.5f) * Cell, 0f, -Half + (j + 0.5f) * Cell);
        }

        public Vector2Int CellOf(Vector3 p)
        {
            // Floor rather than truncation, so points just past the negative edge map to -1 and
            // fail In.
            return new Vector2Int(Mathf.FloorToInt((p.x + Half) / Cell), Mathf.FloorToInt((p.z + Half) / Cell));
        }

        /// Ground, pillar cells included; false outside the grid.
        public bool Walkable(int i, int j) { return In(i, j) && _ground[i, j]; }

        public bool Pillar(int i, int j) { return In(i, j) && _pillar[i, j]; }

        public bool WalkableAt(Vector3 p)
        {
            if (float.IsNaN(p.x) || float.IsNaN(p.z)) return false;
            Vector2Int c = CellOf(p);
            return Walkable(c.x, c.y);
        }

        public int WalkableCells()
        {
            int n = 0;
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++) if (_ground[i, j]) n++;
            return n;
        }

        /// Walkable cells the last flow field reached.
        public int ReachableCells()
        {
            int n = 0;
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++) if (_ground[i, j] && _dist[i, j] >= 0) n++;
            return n;
        }

        /// Open ground a body can stand on: walkable and not a pillar cell.
        bool Open(int i, int j) { return Walkable(i, j) && !_pillar[i, j]; }

        /// p itself when it stands on open ground, else the centre of the nearest open cell.
        public Vector3 NearestWalkable(Vector3 p)
        {
            Vector2Int c = CellOf(p);
            // NaN coordinates skip straight to the search.
            if (!float.IsNaN(p.x) && !float.IsNaN(p.z) && Open(c.x, c.y)) return p;
            // With no open cell anywhere, PlayerSpawn is returned.
            Vector3 best = PlayerSpawn; float bestD = float.MaxValue;
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    if (!Open(i, j)) continue;
                    float d = GroundDistance(Center(i, j), p);
                    if (d < bestD) { bestD = d; best = Center(i, j); }
                }
            return best;
        }

        /// The closest point to p on walkable ground that keeps margin from every wall edge,
        /// searched over the cells within steps of p's cell.
        public Vector3 Clamp(Vector3 p, float margin, int steps)
        {
            Vector2Int c = CellOf(p);
            Vector3 best = p; float bestD = float.MaxValue;
            for (int j = c.y - steps; j <= c.y + steps; j++)
                for (int i = c.x - steps; i <= c.x + steps; i++)
                {
                    if (!Walkable(i, j)) continue;
                    Vector3 cc = Center(i, j);
                    // Margin applies only on sides facing void, so the seam between two walkable
                    // cells costs nothing. Pillars are not considered here.
                    float x0 = cc.x - 1f + (Walkable(i - 1, j) ? 0f : margin);
                    float x1 = cc.x + 1f - (Walkable(i + 1, j) ? 0f : margin);
                    float z0 = cc.z - 1f + (Walkable(i, j - 1) ? 0f : margin);
                    float z1 = cc.z + 1f - (Walkable(i, j + 1) ? 0f : margin);
                    Vector3 q = new Vector3(Mathf.Clamp(p.x, x0, x1), p.y, Mathf.Clamp(p.z, z0, z1));
                    float d = GroundDistance(q, p);
                    if (d < bestD) { bestD = d; best = q; }
                }
            // When no walkable cell lies within steps of p, this falls back to NearestWalkable.
            return bestD < float.MaxValue ? best : NearestWalkable(p);
        }

        /// p when it already stands minDist from `from`; otherwise the first open point found at
        /// minDist (then further out) along p's bearing from `from`, turning either way from it.
        public Vector3 SafePoint(Vector3 p, Vector3 from, float minDist)
        {
            if (GroundDistance(p, from) >= minDist) return p;
            Vector3 dir = new Vector3(p.x - from.x, 0f, p.z - from.z);
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            // The radius grows 1 unit per ring, from just past minDist up to the deck width of 72.
            for (float r = minDist + 0.05f; r < 2f * Half; r += 1f)
                for (int k = 0; k <= 18; k++)
                {
                    // k = 0..18 gives 0, -20, +20, -40, +40 and so on up to +180 degrees, so
                    // bearings nearest p's are tried first.
                    float ang = (k + 1) / 2 * 20f * (k % 2 == 0 ? 1f : -1f) * Mathf.Deg2Rad;
                    float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                    Vector3 q = new Vector3(from.x + (dir.x * cs - dir.z * sn) * r, p.y, from.z + (dir.x * sn + dir.z * cs) * r);
                    // A candidate must leave a 0.5 radius clear of void and pillars.
                    if (WalkableAt(q) && Overlap(q, 0.5f) <= 0f) return q;
                }
            Vector3 best = p; float bestD = float.MaxValue;
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    Vector3 c = Center(i, j);
                    // As a last resort, take the open cell centre nearest p among those at least
                    // minDist from `from`, or p itself when there is none.
                    if (!Open(i, j) || GroundDistance(c, from) < minDist) continue;
                    float d = GroundDistance(c, p);
                    if (d < bestD) { bestD = d; best = new Vector3(c.x, p.y, c.z); }
                }
            return best;
        }

        /// A spawn cell at least minPathCells along the flow and out of the player's sight,
        /// tried at random; failing that, the spawn cell furthest along the flow, out of sight
        /// if any is.
        public Vector3 PickSpawn(Vector3 center, int minPathCells, int tries)
        {
            if (SpawnCells.Count == 0) return NearestWalkable(center);
            for (int t = 0; t < tries; t++)
            {
                Vector2Int c = SpawnCells[Random.Range(0, SpawnCells.Count)];
                Vector3 p = Center(c.x, c.y);
                if (PathCells(p) >= minPathCells && !LineOfSight(p, center)) return p;
            }
            Vector3 best = Center(SpawnCells[0].x, SpawnCells[0].y); int bestScore = int.MinValue;
            foreach (Vector2Int c in SpawnCells)
            {
                Vector3 p = Center(c.x, c.y);
                // Being out of sight adds 10000, more than any flow distance (at most 36 * 36 =
                // 1296), so any hidden cell beats every visible one. Unreached cells start from
                // -1.
                int score = _dist[c.x, c.y] + (LineOfSight(p, center) ? 0 : 10000);
                if (score > bestScore) { bestScore = score; best = p; }
            }
            return best;
        }

        /// Cells along the flow from p to the target; -1 when p's cell is not reached.
        public int PathCells(Vector3 p)
        {
            Vector2Int c = CellOf(p);
            // Returns -1 both off the grid and on cells the flow never reached.
            return In(c.x, c.y) ? _dist[c.x, c.y] : -1;
        }

        // ----- movement ----------------------------------------------

        /// Moves a body of the given radius by delta, sliding along wall edges and pillars.
        /// The centre never leaves walkable ground; a body that starts overlapping a wall may
        /// move as long as it does not go deeper.
        public Vector3 Move(Vector3 pos, Vector3 delta, float radius)
        {
            delta.y = 0f;
            // Sub-steps are at most 0.2 units, so a delta of 1.0 gives 5. The count is capped at
            // 400, so past 80 units each step grows longer than 0.2.
            int n = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / 0.2f));
            if (n > 400) n = 400;
            Vector3 step = delta / n;
            Vector3 p = pos;
            for (int s = 0; s < n; s++)
            {
                // The allowed overlap is the current one plus 1e-4, so a body already touching or
                // inside a wall can still move, but never deeper.
                float limit = Mathf.Max(0f, Overlap(p, radius)) + 1e-4f;
                Vector3 q = p + step;
                // Pushing out of one square can push into another, so several passes settle
                // corners.
                for (int it = 0; it < 4; it++) q = PushOut(q, radius);
                if (WalkableAt(q) && Overlap(q, radius) <= limit) { p = q; continue; }
                Vector3 before = p;
                // When blocked, go as far as fits along the full step, then try the rest of x and
                // the rest of z alone; this slides the body along the wall.
                p = StepUntil(p, step, radius, limit);
                p = StepUntil(p, new Vector3(step.x - (p.x - before.x), 0f, 0f), radius, limit);
                p = StepUntil(p, new Vector3(0f, 0f, step.z - (p.z - before.z)), radius, limit);
                // No progress in this sub-step means the remaining ones would fail too.
                if ((p - before).sqrMagnitude < 1e-10f) break;
            }
            // Height is never changed.
            p.y = pos.y;
            return p;
        }

        bool Fits(Vector3 q, float radius, float limit) { return WalkableAt(q) && Overlap(q, radius) <= limit; }

        /// As far along s as the body fits.
        Vector3 StepUntil(Vector3 p, Vector3 s, float radius, float limit)
        {
            if (s.sqrMagnitude < 1e-12f) return p;
            if (Fits(p + s, radius, limit)) return p + s;
            float lo = 0f, hi = 1f;
            // Eight halvings land within 1/256 of the step from the furthest fitting point.
            for (int k = 0; k < 8; k++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Fits(p + s * mid, radius, limit)) lo = mid; else hi = mid;
            }
            return p + s * lo;
        }

        /// How deep a circle at p overlaps the void or a pillar body (<= 0 when clear).
        float Overlap(Vector3 p, float radius)
        {
            float worst = float.MinValue;
            Vector2Int c = CellOf(p);
            // Only cells within reach of the body are checked: radius 0.5 gives reach 2, a 5 x 5
            // block.
            int reach = Mathf.CeilToInt(radius / Cell) + 1;
            for (int j = c.y - reach; j <= c.y + reach; j++)
                for (int i = c.x - reach; i <= c.x + reach; i++)
                {
                    float hs;
                    // Void cells block as full 2-unit squares, pillars only as their 1.7 m body.
                    if (!Walkable(i, j)) hs = Cell * 0.5f;
                    else if (_pillar[i, j]) hs = PillarHalf;
                    else continue;
                    Vector3 b = Center(i, j);
                    float o = radius - BoxDistance(p, b, hs);
                    if (o > worst) worst = o;
                }
            // Returns float.MinValue when no void or pillar is in reach, which still reads as
            // clear.
            return worst;
        }

        /// Signed distance from p to a square of half size hs round b (negative inside).
        static float BoxDistance(Vector3 p, Vector3 b, float hs)
        {
            float qx = Mathf.Abs(p.x - b.x) - hs, qz = Mathf.Abs(p.z - b.z) - hs;
            float ox = Mathf.Max(qx, 0f), oz = Mathf.Max(qz, 0f);
            // Example: p lying 1.5 along x from the centre of a square of half size 1 gives 0.5.
            return Mathf.Sqrt(ox * ox + oz * oz) + Mathf.Min(Mathf.Max(qx, qz), 0f);
        }

        /// Pushes a circle out of every void cell and pillar body it overlaps, along the contact
        /// normal, so a body slides round corners as well as along edges.
        Vector3 PushOut(Vector3 p, float radius)
        {
            Vector2Int c = CellOf(p);
            int reach = Mathf.CeilToInt(radius / Cell) + 1;
            for (int j = c.y - reach; j <= c.y + reach; j++)
                for (int i = c.x - reach; i <= c.x + reach; i++)
                {
                    float hs;
                    if (!Walkable(i, j)) hs = Cell * 0.5f;
                    else if (_pillar[i, j]) hs = PillarHalf;
                    else continue;
                    Vector3 b = Center(i, j);
                    float cx = Mathf.Clamp(p.x, b.x - hs, b.x + hs), cz = Mathf.Clamp(p.z, b.z - hs, b.z + hs);
                    float dx = p.x - cx, dz = p.z - cz, d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d >= radius) continue;
                    // Outside the square, push along the line from the nearest point until the gap
                    // is the radius plus 1e-4.
                    if (d > 1e-5f) { p.x += dx / d * (radius - d + 1e-4f); p.z += dz / d * (radius - d + 1e-4f); }
                    else
                    {
                        // With the centre inside the square, push out across whichever axis is
                        // shallower.
                        float ex = hs - Mathf.Abs(p.x - b.x), ez = hs - Mathf.Abs(p.z - b.z);
                        if (ex < ez) p.x = b.x + Mathf.Sign(p.x - b.x) * (hs + radius + 1e-4f);
                        else p.z = b.z + Mathf.Sign(p.z - b.z) * (hs + radius + 1e-4f);
                    }
                }
            return p;
        }

        // ----- sight and shots ---------------------------------------

        /// Neither a wall nor a pillar between a and b.
        public bool LineOfSight(Vector3 a, Vector3 b)
        {
            return !SegmentHitsWall(a, b) && !SegmentHitsPillar(a, b);
        }

        /// The segment crosses void (or leaves the deck).
        public bool SegmentHitsWall(Vector3 a, Vector3 b)
        {
            return WallT(a, b) <= 1f;
        }

        public bool SegmentHitsPillar(Vector3 a, Vector3 b)
        {
            return PillarT(a, b) <= 1f;
        }

        /// Where a shot from a to b first meets a wall edge or a pillar body: pillars are cover.
        public bool SegmentWallHit(Vector3 a, Vector3 b, out Vector3 hit)
        {
            float t = Mathf.Min(WallT(a, b), PillarT(a, b));
            hit = t <= 1f ? a + (b - a) * t : b;
            return t <= 1f;
        }

        /// Fraction of a->b where the segment enters the first void cell; > 1 when it never does.
        float WallT(Vector3 a, Vector3 b)
        {
            // Works in cell units, stepping cell by cell along the segment, always into whichever
            // boundary is crossed first.
            float ux = (a.x + Half) / Cell, uz = (a.z + Half) / Cell;
            float dx = (b.x - a.x) / Cell, dz = (b.z - a.z) / Cell;
            // NaN input or a start off walkable ground counts as blocked at once.
            if (float.IsNaN(ux + uz + dx + dz)) return 0f;
            int i = Mathf.FloorToInt(ux), j = Mathf.FloorToInt(uz);
            if (!Walkable(i, j)) return 0f;
            int sx = dx > 0f ? 1 : -1, sz = dz > 0f ? 1 : -1;
            float tMaxX = dx != 0f ? ((sx > 0 ? i + 1 : i) - ux) / dx : float.MaxValue;
            float tMaxZ = dz != 0f ? ((sz > 0 ? j + 1 : j) - uz) / dz : float.MaxValue;
            float tDX = dx != 0f ? Mathf.Abs(1f / dx) : float.MaxValue;
            float tDZ = dz != 0f ? Mathf.Abs(1f / dz) : float.MaxValue;
            // 4 * N steps is more than any walk inside the grid needs, and leaving the grid
            // returns earlier because off-grid cells are not walkable.
            for (int k = 0; k < 4 * N; k++)
            {
                float t;
                if (tMaxX < tMaxZ) { t = tMaxX; i += sx; tMaxX += tDX; }
                else { t = tMaxZ; j += sz; tMaxZ += tDZ; }
                // Passing b without meeting void returns 2, which means clear.
                if (t > 1f) return 2f;
                if (!Walkable(i, j)) return t;
            }
            return 0f;
        }

        /// Fraction of a->b where the segment enters the first pillar body; > 1 when it never does.
        float PillarT(Vector3 a, Vector3 b)
        {
            // 2 means no pillar hit. t0 is where the segment enters a body, and it is 0 when a
            // starts inside one.
            float best = 2f;
            float dx = b.x - a.x, dz = b.z - a.z;
            foreach (Vector2Int c in _pillars)
            {
                Vector3 m = Center(c.x, c.y);
                float t0 = 0f, t1 = 1f;
                if (!Slab(a.x, dx, m.x - PillarHalf, m.x + PillarHalf, ref t0, ref t1)) continue;
                if (!Slab(a.z, dz, m.z - PillarHalf, m.z + PillarHalf, ref t0, ref t1)) continue;
                if (t0 < best) best = t0;
            }
            return best;
        }

        static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            // A segment parallel to this axis hits only if it already lies within the slab.
            if (Mathf.Abs(d) < 1e-9f) return o >= lo && o <= hi;
            float ta = (lo - o) / d, tb = (hi - o) / d;
            if (ta > tb) { float s = ta; ta = tb; tb = s; }
            if (ta > t0) t0 = ta;
            if (tb < t1) t1 = tb;
            return t0 <= t1;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        /// Distance on the deck plane, height ignored.
        public static float GroundDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // ----- flow --------------------------------------------------

        /// Breadth-first distances over walkable cells from the target's cell. Pillar cells get
        /// a distance but no path runs through them.
        public void RebuildFlow(Vector3 target)
        {
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++) _dist[i, j] = -1;
            _flowTarget = target;
            Vector2Int start = CellOf(target);
            // A target off walkable ground seeds from the nearest open cell instead. With none,
            // every distance stays -1.
            if (!Walkable(start.x, start.y)) start = CellOf(NearestWalkable(target));
            _flowCell = start;
            if (!Walkable(start.x, start.y)) return;
            Queue<Vector2Int> q = new Queue<Vector2Int>();
            _dist[start.x, start.y] = 0;
            q.Enqueue(start);
            while (q.Count > 0)
            {
                Vector2Int c = q.Dequeue();
                for (int k = 0; k < 4; k++)
                {
                    int i = c.x + DX[k], j = c.y + DZ[k];
                    if (!Walkable(i, j) || _dist[i, j] >= 0) continue;
                    _dist[i, j] = _dist[c.x, c.y] + 1;
                    // Pillar cells get a distance but are not expanded, so no path runs through
                    // one. Steps are four-way only, so distances count orthogonal moves.
                    if (!_pillar[i, j]) q.Enqueue(new Vector2Int(i, j));
                }
            }
        }

        /// The way an enemy at p follows toward the target round walls: toward the centre of
        /// the neighbouring cell nearest along the flow (diagonals only past two open sides).
        /// Zero off the field.
        public Vector3 FlowDir(Vector3 p)
        {
            Vector2Int c = CellOf(p);
            if (!In(c.x, c.y) || _dist[c.x, c.y] < 0) return Vector3.zero;
            Vector3 to;
            // In the target's own cell, steer straight at the target point rather than a cell
            // centre.
            if (c == _flowCell) to = _flowTarget - p;
            else
            {
                int best = int.MaxValue; Vector3 goal = p;
                for (int k = 0; k < 8; k++)
                {
                    int i = c.x + DX[k], j = c.y + DZ[k];
                    if (!Walkable(i, j) || _dist[i, j] < 0) continue;
                    // Pillar neighbours are skipped unless the target stands on that pillar cell.
                    if (_pillar[i, j] && !(i == _flowCell.x && j == _flowCell.y)) continue;
                    // A diagonal needs both orthogonal cells beside it open, so enemies don't cut
                    // a wall or pillar corner.
                    if (k >= 4 && (!Open(c.x + DX[k], c.y) || !Open(c.x, c.y + DZ[k]))) continue;
                    // The strict < keeps the first of equal cells in DX order, so orthogonal moves
                    // win ties.
                    if (_dist[i, j] < best) { best = _dist[i, j]; goal = Center(i, j); }
                }
                to = goal - p;
            }
            to.y = 0f;
            return to.sqrMagnitude > 1e-8f ? to.normalized : Vector3.zero;
        }

        // ----- dump --------------------------------------------------

        /// A readable picture of the deck and its flow field, written at deploy.
        public void WriteDump(string path, Vector3 playerPos)
        {
            StringBuilder sb = new StringBuilder();
            Vector2Int pc = CellOf(playerPos), pad = CellOf(PadSpawn);
            sb.Append("ARENA ").Append(Name).Append('\n');
            sb.Append(Note).Append('\n');
            sb.Append("walkable=").Append(WalkableCells()).Append(" reachable=").Append(ReachableCells())
              .Append(" spawnCells=").Append(SpawnCells.Count).Append('\n');
            sb.Append("player=").Append(playerPos.x.ToString("0.0")).Append(',').Append(playerPos.z.ToString("0.0"))
              .Append(" cell=").Append(pc.x).Append(',').Append(pc.y)
              .Append(" pad=").Append(PadSpawn.x.ToString("0.0")).Append(',').Append(PadSpawn.z.ToString("0.0"))
              .Append(" cell=").Append(pad.x).Append(',').Append(pad.y).Append('\n');
            sb.Append("legend: # void  . ground  = bridge  O pillar  P player  X pad; north is up\n\n");
            // Rows run from high j down, so +z prints at the top. The player mark overwrites the
            // pad's.
            for (int j = N - 1; j >= 0; j--)
            {
                for (int i = 0; i < N; i++)
                {
                    char ch = !_ground[i, j] ? '#' : _pillar[i, j] ? 'O' : _bridge[i, j] ? '=' : '.';
                    if (i == pad.x && j == pad.y) ch = 'X';
                    if (i == pc.x && j == pc.y) ch = 'P';
                    sb.Append(ch);
                }
                sb.Append('\n');
            }
            sb.Append("\nflow: cells to the player (-- not reached)\n");
            for (int j = N - 1; j >= 0; j--)
            {
                for (int i = 0; i < N; i++)
                    sb.Append(!_ground[i, j] ? "   " : _dist[i, j] < 0 ? " --" : _dist[i, j].ToString().PadLeft(3));
                sb.Append('\n');
            }
            try { File.WriteAllText(path, sb.ToString()); }
            catch (System.Exception e) { Trace.Log("ARENA dump failed: " + e.Message); }
        }
    }
}
