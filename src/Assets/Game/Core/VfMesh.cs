/*
 * Builds meshes from raw vertex and index arrays: an octahedron whose faces each have their own
 * corners, a shard made by stretching that octahedron, and a flat ring of quads on Y=0. Each
 * method returns a new Mesh, with normals and bounds recalculated after the geometry is set.
 */
using UnityEngine;

namespace Meltavik
{
    /// <summary>Procedural polyhedral meshes: crystal pickups and hotspot gems
    /// are facet-lit octahedra, not default-lit spheres. Each call builds a
    /// new mesh.</summary>
    public static class VfMesh
    {
        /// <summary>Regular octahedron: 8 tris, 3 verts of its own each, so every facet
        /// is lit flat.</summary>
        public static Mesh Octahedron()
        {
            var m = new Mesh { name = "VfOctahedron" };
            var corners = new[]
            {
                new Vector3(0, 1, 0), new Vector3(0, -1, 0),
                new Vector3(1, 0, 0), new Vector3(-1, 0, 0),
                new Vector3(0, 0, 1), new Vector3(0, 0, -1),
            };
            var faces = new[]
            {
                0, 4, 2, 0, 2, 5, 0, 5, 3, 0, 3, 4,
                1, 2, 4, 1, 4, 3, 1, 3, 5, 1, 5, 2,
            };
            var verts = new Vector3[faces.Length];
            var tris = new int[faces.Length];
            // Each of the 24 index entries gets its own vertex copy, so RecalculateNormals cannot
            // average across faces and every facet keeps one flat normal.
            for (int i = 0; i < faces.Length; i++) { verts[i] = corners[faces[i]]; tris[i] = i; }
            m.vertices = verts;
            m.triangles = tris;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Octahedron stretched into a taller crystal shard.</summary>
        public static Mesh Shard()
        {
            var m = Octahedron();
            var v = m.vertices;
            for (int i = 0; i < v.Length; i++)
                v[i] = new Vector3(v[i].x * 0.62f, v[i].y * 1.35f, v[i].z * 0.62f);
            m.vertices = v;
            // Normals are recomputed because stretching changes each facet's angle.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Flat annulus on the ground plane (Y=0), for ground telegraphs.</summary>
        public static Mesh Ring(int segments = 24, float inner = 0.86f, float outer = 1f)
        {
            var m = new Mesh { name = "VfRing" };
            // Two vertices per segment, inner then outer at the same angle; e.g. 24 segments give
            // 48 vertices and 144 indices.
            var verts = new Vector3[segments * 2];
            var tris = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                float a = i / (float)segments * Mathf.PI * 2f;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                verts[i * 2] = new Vector3(cx * inner, 0f, cz * inner);
                verts[i * 2 + 1] = new Vector3(cx * outer, 0f, cz * outer);
            }
            for (int i = 0; i < segments; i++)
            {
                // n wraps to 0 on the last segment so the final quad closes the ring; each segment
                // emits two triangles that link its inner/outer pair to the next pair.
                int n = (i + 1) % segments, o = i * 6;
                tris[o] = i * 2; tris[o + 1] = n * 2; tris[o + 2] = i * 2 + 1;
                tris[o + 3] = i * 2 + 1; tris[o + 4] = n * 2; tris[o + 5] = n * 2 + 1;
            }
            m.vertices = verts;
            m.triangles = tris;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
