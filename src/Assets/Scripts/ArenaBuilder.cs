/*
 * Turns a layout index into an ArenaGrid and a scene object. Build picks one of three static
 * layout routines, which shape the grid through its fill, carve, pillar and bridge calls and set
 * the two spawn points. It then attaches an ArenaBuilder to a new root object and builds the
 * floor, railings, pillars and lamps from that same grid, all parented under the root. The layout
 * routine has to run before the geometry passes and before RebuildFlow, because all of them read
 * the cells and spawn points it sets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Meltavik
{
    /// Builds a walkable arena deck from one of three grid layouts: the
    /// floor, the railings along its edges, the cover pillars and the lamps.
    public class ArenaBuilder : MonoBehaviour
    {
        /// <summary>
        /// Kept in the same order as the cases in Build's switch, so LayoutNames[i] names the
        /// layout that Build(i) produces for i from 0 to 2.
        /// </summary>
        public static readonly string[] LayoutNames = { "CROSSFIRE", "FOUNDRY", "SPINE" };

        /// <summary>
        /// Set by Build before any Build* pass runs; every geometry method reads cells only through
        /// it.
        /// </summary>
        public ArenaGrid Grid;

        /// Build one layout by index and return its grid.
        public static ArenaGrid Build(int layoutIndex)
        {
            ArenaGrid g = new ArenaGrid();
            // Wraps any int into 0..2, including negatives, because C#'s % keeps the sign: -1 % 3
            // is -1, +3 gives 2, % 3 gives 2, so Spine; 4 gives 1, so Foundry.
            switch (((layoutIndex % 3) + 3) % 3)
            {
                case 0: Crossfire(g); break;
                case 1: Foundry(g); break;
                default: Spine(g); break;
            }
            // Runs after the layout routine has finished marking cells and before any geometry is
            // built.
            g.CollectSpawnCells();

            GameObject root = new GameObject("Deck — " + g.Name);
            ArenaBuilder b = root.AddComponent<ArenaBuilder>();
            b.Grid = g;
            b.BuildFloor();
            b.BuildRails();
            b.BuildPillars();
            b.BuildLights();
            // PlayerSpawn is set by the layout routine, so this call must come after it.
            g.RebuildFlow(g.PlayerSpawn);
            return g;
        }

        // ----- the three layouts -------------------------------------

        /// A plaza with four bridges: every route crosses the middle.
        static void Crossfire(ArenaGrid g)
        {
            g.Name = "CROSSFIRE";
            g.Note = "A plaza and four bridges. Every route crosses the middle.";
            // A central disc with four two-wide corridors. Each corridor starts 7 cells from
            // (18,18), at the disc's edge, and runs out to a pocket at row or column 2..6 or
            // 30..34.
            g.FillDisc(18, 18, 7);
            g.CarveCorridor(18, 11, 18, 6, 2);
            g.CarveCorridor(18, 25, 18, 30, 2);
            g.CarveCorridor(25, 18, 30, 18, 2);
            g.CarveCorridor(11, 18, 6, 18, 2);
            // Pockets at the bridge ends.
            g.FillRect(14, 2, 22, 6);
            g.FillRect(14, 30, 22, 34);
            g.FillRect(30, 14, 34, 22);
            g.FillRect(2, 14, 6, 22);
            // Pillars ring the plaza — cover for the one who holds it.
            g.SetPillar(15, 15);
            g.SetPillar(21, 15);
            g.SetPillar(15, 21);
            g.SetPillar(21, 21);
            // Marks a five-cell span (16..20) across each corridor, two cells deep. Rows 7 and 8
            // and rows 28 and 29 lie inside the north and south corridors, and the next loop does
            // the same for the east and west ones.
            for (int k = 16; k <= 20; k++)
            {
                g.SetBridge(k, 7); g.SetBridge(k, 8);
                g.SetBridge(k, 28); g.SetBridge(k, 29);
            }
            for (int k = 16; k <= 20; k++)
            {
                g.SetBridge(7, k); g.SetBridge(8, k);
                g.SetBridge(28, k); g.SetBridge(29, k);
            }
            // (18,32) falls inside the pocket from FillRect(14, 30, 22, 34), and the pad is in the
            // pocket on the opposite side, so the two ends are as far apart as the layout allows.
            g.PlayerSpawn = g.Center(18, 32);
            g.PadSpawn = g.Center(18, 4);
        }

        /// One hall and two bays: the doors are the chokepoint.
        static void Foundry(ArenaGrid g)
        {
            g.Name = "FOUNDRY";
            g.Note = "One hall, two bays. The doors are where it breaks.";
            // The hall spans 4..31 by 13..22. The two bays sit off opposite sides of it and touch
            // it at different ends.
            g.FillRect(4, 13, 31, 22);
            g.FillRect(7, 4, 14, 12);
            g.FillRect(21, 23, 28, 31);
            // Each door is a one-wide carve only one cell long (12 to 13, 22 to 23), joining a bay
            // edge to the hall edge.
            g.CarveCorridor(11, 12, 11, 13, 1);
            g.CarveCorridor(24, 22, 24, 23, 1);
            g.SetPillar(9, 15); g.SetPillar(14, 20);
            g.SetPillar(19, 15); g.SetPillar(27, 20);
            // Three-wide bridge marks (10..12 and 23..25) straddle each door, covering the last
            // bay row and the first hall row.
            for (int k = 10; k <= 12; k++) { g.SetBridge(k, 12); g.SetBridge(k, 13); }
            for (int k = 23; k <= 25; k++) { g.SetBridge(k, 22); g.SetBridge(k, 23); }
            // The player starts in the middle of the hall, and the pad sits inside the first bay.
            g.PlayerSpawn = g.Center(17, 17);
            g.PadSpawn = g.Center(10, 8);
        }

        /// Three rooms and two passes — a winding shape for evasion.
        static void Spine(ArenaGrid g)
        {
            g.Name = "SPINE";
            g.Note = "Three rooms, two passes. The pad is at the far end.";
            // The rooms are chained by one-wide carves in turn: down x=8, across y=10, then down
            // x=29. The player starts in the first room and the pad sits in the last, so reaching
            // it means passing through every room.
            g.FillRect(4, 25, 13, 34);
            g.CarveCorridor(8, 24, 8, 15, 1);
            g.FillRect(3, 7, 14, 14);
            g.CarveCorridor(14, 10, 23, 10, 1);
            g.FillRect(23, 5, 32, 16);
            g.CarveCorridor(29, 16, 29, 21, 1);
            g.FillRect(23, 21, 32, 30);
            g.SetPillar(6, 30); g.SetPillar(11, 30);
            g.SetPillar(6, 10); g.SetPillar(11, 12);
            g.SetPillar(26, 8); g.SetPillar(30, 13);
            g.SetPillar(25, 27); g.SetPillar(30, 23);
            // Each loop marks a three-wide band (the corridor line ±1) along one carved corridor's
            // span.
            for (int k = 15; k <= 24; k++) { g.SetBridge(7, k); g.SetBridge(8, k); g.SetBridge(9, k); }
            for (int k = 14; k <= 23; k++) { g.SetBridge(k, 9); g.SetBridge(k, 10); g.SetBridge(k, 11); }
            for (int k = 16; k <= 21; k++) { g.SetBridge(28, k); g.SetBridge(29, k); g.SetBridge(30, k); }
            g.PlayerSpawn = g.Center(8, 30);
            g.PadSpawn = g.Center(27, 25);
        }

        // ----- geometry ----------------------------------------------

        /// The floor, one quad per walkable cell, UVs in world units
        /// divided by 7.
        void BuildFloor()
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            // Half a cell, so each quad reaches from the cell center to its four edges.
            float h = 1f; // a cell spans 2 units
            for (int j = 0; j < 36; j++)
            for (int i = 0; i < 36; i++)
            {
                if (!Grid.Walkable(i, j)) continue;
                Vector3 c = Grid.Center(i, j);
                int b = verts.Count;
                // Corners go in the order (-,-), (-,+), (+,+), (+,-). With the index order below,
                // this winds clockwise as seen from above, so under Unity's front-face convention
                // the quad faces up.
                verts.Add(new Vector3(c.x - h, 0, c.z - h));
                verts.Add(new Vector3(c.x - h, 0, c.z + h));
                verts.Add(new Vector3(c.x + h, 0, c.z + h));
                verts.Add(new Vector3(c.x + h, 0, c.z - h));
                // The UVs come from world position, so the texture runs on across neighbouring
                // cells without seams. A cell centered at x=10 maps u from 9/7 to 11/7.
                uvs.Add(new Vector2((c.x - h) / 7f, (c.z - h) / 7f));
                uvs.Add(new Vector2((c.x - h) / 7f, (c.z + h) / 7f));
                uvs.Add(new Vector2((c.x + h) / 7f, (c.z + h) / 7f));
                uvs.Add(new Vector2((c.x + h) / 7f, (c.z - h) / 7f));
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
            }
            Mesh m = new Mesh { name = "Deck Surface" };
            // 32-bit indices lift the 65535-vertex limit of the default 16-bit format.
            m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            GameObject go = new GameObject("Deck Surface");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // If no GameBootstrap instance exists, the mesh is still built but gets no material.
            mr.sharedMaterial = GameBootstrap.I != null ? GameBootstrap.I.MatGround : null;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
        }

        /// Raised copings along every wall edge — the edge is readable.
        void BuildRails()
        {
            List<Vector3> railV = new List<Vector3>(), glowV = new List<Vector3>();
            List<int> railT = new List<int>(), glowT = new List<int>();
            float h = 1f; // a cell spans 2 units
            for (int j = 0; j < 36; j++)
            for (int i = 0; i < 36; i++)
            {
                if (!Grid.Walkable(i, j)) continue;
                Vector3 c = Grid.Center(i, j);
                // A rail is added on any side whose neighbour isn't walkable, so each wall edge
                // between a walkable and a non-walkable cell gets exactly one rail, placed on that
                // shared edge.
                if (!Grid.Walkable(i, j + 1))
                {
                    // The rail is 0.9 tall and centered at 0.55, so it spans 0.1 to 1.0. It is 2
                    // long, one cell edge, and 0.14 thick.
                    AddBox(railV, railT, new Vector3(c.x, 0.55f, c.z + h), new Vector3(2f, 0.9f, 0.14f));
                    // The glow strip is centered at 1.0, the rail's top, so it straddles the top
                    // face; it is half the rail's thickness.
                    AddBox(glowV, glowT, new Vector3(c.x, 1.0f, c.z + h), new Vector3(2f, 0.06f, 0.07f));
                }
                if (!Grid.Walkable(i, j - 1))
                {
                    AddBox(railV, railT, new Vector3(c.x, 0.55f, c.z - h), new Vector3(2f, 0.9f, 0.14f));
                    AddBox(glowV, glowT, new Vector3(c.x, 1.0f, c.z - h), new Vector3(2f, 0.06f, 0.07f));
                }
                if (!Grid.Walkable(i + 1, j))
                {
                    AddBox(railV, railT, new Vector3(c.x + h, 0.55f, c.z), new Vector3(0.14f, 0.9f, 2f));
                    AddBox(glowV, glowT, new Vector3(c.x + h, 1.0f, c.z), new Vector3(0.07f, 0.06f, 2f));
                }
                if (!Grid.Walkable(i - 1, j))
                {
                    AddBox(railV, railT, new Vector3(c.x - h, 0.55f, c.z), new Vector3(0.14f, 0.9f, 2f));
                    AddBox(glowV, glowT, new Vector3(c.x - h, 1.0f, c.z), new Vector3(0.07f, 0.06f, 2f));
                }
            }
            // Rails and glow are two meshes because they take different materials; neither casts
            // shadows.
            MeshObject("Railings", railV, railT, GameBootstrap.I != null ? GameBootstrap.I.MatPylon : null, false);
            MeshObject("Rail Glow", glowV, glowT,
                GameBootstrap.I != null ? GameBootstrap.I.GlowMaterial(new Color(0.26f, 0.78f, 1f), 0.85f) : null, false);
        }

        /// Cover pillars at the marked cells — and a glowing cap over each.
        void BuildPillars()
        {
            List<Vector3> bodyV = new List<Vector3>(), capC = new List<Vector3>();
            List<int> bodyT = new List<int>();
            for (int j = 0; j < 36; j++)
            for (int i = 0; i < 36; i++)
            {
                if (!Grid.Pillar(i, j)) continue;
                Vector3 c = Grid.Center(i, j);
                // The column is 5.2 tall and centered at 2.6, so it stands from 0 to 5.2. The
                // second box is a wider 0.36 plinth at its foot.
                AddBox(bodyV, bodyT, new Vector3(c.x, 2.6f, c.z), new Vector3(1.7f, 5.2f, 1.7f));
                AddBox(bodyV, bodyT, new Vector3(c.x, 0.18f, c.z), new Vector3(2.3f, 0.36f, 2.3f));
                // Cap positions are collected here and instanced after the combined pillar mesh,
                // because each cap is its own object with a glow sprite.
                capC.Add(new Vector3(c.x, 5.35f, c.z));
            }
            MeshObject("Pillars", bodyV, bodyT, GameBootstrap.I != null ? GameBootstrap.I.MatPylon : null, true);
            // The cap is a glowing ring mesh with a glow sprite on top.
            foreach (Vector3 cap in capC)
            {
                GameObject capGo = new GameObject("Pillar Cap");
                capGo.transform.SetParent(transform, false);
                capGo.transform.localPosition = cap;
                MeshRenderer mr = capGo.AddComponent<MeshRenderer>();
                capGo.AddComponent<MeshFilter>().sharedMesh = VfMesh.Ring(20, 0.82f, 1.0f);
                mr.sharedMaterial = GameBootstrap.I != null
                    ? GameBootstrap.I.GlowMaterial(new Color(1f, 0.55f, 0.22f), 1.1f) : null;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Scales the ring wider on both horizontal axes only.
                capGo.transform.localScale = new Vector3(1.5f, 1f, 1.5f);
                GlowSprite.Attach(capGo.transform, Vector3.zero, new Color(1f, 0.55f, 0.2f), 2.6f, 0.45f);
            }
        }

        void BuildLights()
        {
            // Seven lamps over the walkable deck — enough to read, not to glare.
            int made = 0;
            // Spaces lamps through the walkable cell count. With 700 walkable cells the stride is
            // 100, so lamps go on walkable cells whose row-major index j*36+i is a multiple of
            // 100. Max(1, …) keeps the stride above zero when there are fewer than seven walkable
            // cells, since % 0 would throw.
            int stride = Mathf.Max(1, Grid.WalkableCells() / 7);
            for (int j = 0; j < 36 && made < 7; j++)
            for (int i = 0; i < 36 && made < 7; i++)
            {
                if (!Grid.Walkable(i, j)) continue;
                // Only cells that are walkable and land on the stride get a lamp, and both loops
                // stop once seven are made, so a layout can end up with fewer than seven.
                if ((j * 36 + i) % stride != 0) continue;
                Vector3 c = Grid.Center(i, j);
                GameObject go = new GameObject("Deck Lamp");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(c.x, 7.2f, c.z);
                Light l = go.AddComponent<Light>();
                l.type = LightType.Point;
                // Even lamps are blue and odd ones violet, alternating in the order they are
                // placed.
                l.color = (made % 2 == 0) ? new Color(0.3f, 0.72f, 1f) : new Color(0.78f, 0.42f, 1f);
                l.intensity = 3.0f;
                l.range = 24f;
                l.shadows = LightShadows.None;
                made++;
            }
        }

        // ----- mesh pieces -------------------------------------------

        static void AddBox(List<Vector3> verts, List<int> tris, Vector3 center, Vector3 size)
        {
            // All eight corners are shared between faces. Bottom is 0..3 and top is 4..7, each
            // counter-clockwise in x/z from (-,-).
            float w = size.x * 0.5f, hh = size.y * 0.5f, d = size.z * 0.5f;
            int b = verts.Count;
            verts.Add(new Vector3(center.x - w, center.y - hh, center.z - d));
            verts.Add(new Vector3(center.x + w, center.y - hh, center.z - d));
            verts.Add(new Vector3(center.x + w, center.y - hh, center.z + d));
            verts.Add(new Vector3(center.x - w, center.y - hh, center.z + d));
            verts.Add(new Vector3(center.x - w, center.y + hh, center.z - d));
            verts.Add(new Vector3(center.x + w, center.y + hh, center.z - d));
            verts.Add(new Vector3(center.x + w, center.y + hh, center.z + d));
            verts.Add(new Vector3(center.x - w, center.y + hh, center.z + d));
            // Twelve triangles, two per face, adding 36 indices offset by the current vertex
            // count. Because corners are shared, RecalculateNormals averages normals across the
            // faces meeting at each corner.
            int[] idx = {
                0,2,3, 0,1,2, 4,6,5, 4,7,6, 0,5,1, 0,4,5,
                3,6,7, 3,2,6, 0,7,4, 0,3,7, 1,6,2, 1,5,6
            };
            for (int k = 0; k < idx.Length; k++) tris.Add(b + idx[k]);
        }

        void MeshObject(string name, List<Vector3> verts, List<int> tris, Material material, bool castShadows)
        {
            // Returns without making an object when nothing was collected, such as a layout with
            // no pillars.
            if (verts.Count == 0) return;
            Mesh m = new Mesh { name = name };
            m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = castShadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            // These meshes never receive shadows, unlike the floor.
            mr.receiveShadows = false;
        }
    }
}
