// Snow blocks: packed-snow blocks you can build with, which melt near heat.
// Each costs four snow per cubic metre and, like ice, holds up overhangs and domes.
//
// What each part built here has to do:
//   - its shape is a real mesh, not a scaled cube: a wedge slopes 45 degrees and an arch has a
//     round opening. The arch's collision is made of box-like strips under its curve, so the
//     doorway stays open.
//   - it snaps at the corners of its box and at the middle of its long edges
//   - it melts near fires and other heat, and slowly anywhere outside the Deep North and the Mountains
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SnowDay
{
    // ---- pure geometry and timing, no engine ----

    // One type of block: its prefab, texts, cost key, shape, size and build categories.
    internal sealed class BlockSpec
    {
        internal readonly string Prefab, Key, Name, Description, CostKey;
        internal readonly BlockShape Shape;
        internal readonly float X, Y, Z; // x across and y up in metres, z deep. A wedge's z is the run of its slope.
        internal readonly string[] Usage;

        internal BlockSpec(string prefab, string key, string name, string description, string costKey, BlockShape shape, float x, float y, float z, params string[] usage)
        {
            Prefab = prefab; Key = key; Name = name; Description = description;
            CostKey = costKey; Shape = shape; X = x; Y = y; Z = z; Usage = usage;
        }

        // A wedge is half its block, an arch is the block minus its half-round opening.
        internal float Volume
        {
            get
            {
                if (Shape == BlockShape.Wedge) return X * Y * Z / 2f;
                if (Shape == BlockShape.Arch) return X * Y * Z - (float)Math.PI * (X / 2f) * SnowBlockMath.ArchOpening / 2f * Z;
                return X * Y * Z;
            }
        }

        // Four snow per cubic metre, never below one.
        internal int DefaultCost { get { return Math.Max(1, (int)Math.Round(Volume * SnowBlockMath.SnowPerCubicMetre)); } }

        // How far heat has to reach: half the block's longest horizontal side.
        internal float HeatReach { get { return Math.Max(X, Z) / 2f; } }
    }

    internal static class SnowBlockMath
    {
        internal const float SnowPerCubicMetre = 4f;

        // Height of the round opening under an arch.
        internal const float ArchOpening = 1f;
        // Segments of the arch's curve in its mesh.
        internal const int ArchSegments = 24;
        // Collider strips under the arch's curve.
        internal const int ArchColliderStrips = 12;

        // Tail of every block's description.
        private const string Melts = " Melts near fires and other heat, and slowly anywhere outside the Deep North and the Mountains.";

        // Melted health is written in steps of a fortieth of the maximum.
        internal const int WriteSteps = 40;

        // Heat beats the biome; a known warm biome melts slowly.
        internal static Warmth Decide(bool nearHeat, bool biomeKnown, bool biomeCold)
        {
            if (nearHeat) return Warmth.Heat;
            return (biomeKnown && !biomeCold) ? Warmth.WarmBiome : Warmth.None;
        }

        // How fast a block of a given health melts, or zero where nothing melts it.
        internal static float MeltPerSecond(Warmth w, float maxHealth, float heatSeconds, float warmSeconds)
        {
            if (w == Warmth.None || maxHealth <= 0f) return 0f;
            float seconds = w == Warmth.Heat ? heatSeconds : warmSeconds;
            return seconds > 0f ? maxHealth / seconds : 0f;
        }

        // How much melts this check, with the elapsed time capped at maxElapsed.
        internal static float MeltStep(float perSecond, float elapsed, float maxElapsed)
        {
            if (perSecond <= 0f || elapsed <= 0f) return 0f;
            return perSecond * Math.Min(elapsed, Math.Max(0f, maxElapsed));
        }

        // How much must be owed before a write happens at all: a fortieth of the maximum health.
        internal static float WriteQuantum(float maxHealth) { return Math.Max(0.0001f, maxHealth / WriteSteps); }

        internal enum MeltAction { None, Write, Remove }

        // One tick against one block. Melt owed but not yet written is kept in pending and written
        // once a whole step is owed; the block is removed when its health would reach zero.
        internal static MeltAction MeltCheck(float perSecond, float elapsed, float maxElapsed,
            float health, float maxHealth, ref float pending, out float left)
        {
            left = health;
            if (perSecond <= 0f) return MeltAction.None;
            pending += MeltStep(perSecond, elapsed, maxElapsed);
            if (health - pending <= 0.0001f)
            {
                left = 0f;
                return MeltAction.Remove;
            }
            if (pending < WriteQuantum(maxHealth)) return MeltAction.None;
            left = health - pending;
            pending = 0f;
            return MeltAction.Write;
        }

        // Quarters melted, 0 to 4, rounded down.
        internal static int Quarter(float health, float maxHealth)
        {
            if (maxHealth <= 0f) return 4;
            float gone = 1f - Math.Max(0f, Math.Min(1f, health / maxHealth));
            return Math.Min(4, (int)Math.Floor(gone * 4f + 0.0001f));
        }

        // Biome names separated by commas, semicolons, spaces or bars, trimmed and de-duplicated
        // ignoring case. Keeps empties out.
        internal static List<string> BiomeNames(string text)
        {
            var names = new List<string>();
            foreach (string part in (text ?? "").Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string n = part.Trim();
                if (n.Length > 0 && !names.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase))) names.Add(n);
            }
            return names;
        }

        // Durations for the log lines: seconds (whole numbers, unit attached), minutes and hours to one decimal.
        internal static string Duration(float seconds)
        {
            if (seconds <= 0f) return "never";
            if (seconds < 600f) return Math.Round(seconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " s";
            if (seconds < 7200f) return Math.Round(seconds / 60f, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " min";
            return Math.Round(seconds / 3600f, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " h";
        }

        // ----- meshes ------------------------------------------------------------------------------

        internal sealed class MeshData
        {
            internal readonly List<float> P = new List<float>(), N = new List<float>(), UV = new List<float>();
            internal readonly List<int> T = new List<int>();
            internal int Count { get { return P.Count / 3; } }
            internal int Vertex(float x, float y, float z, float nx, float ny, float nz, float u, float v)
            {
                P.Add(x); P.Add(y); P.Add(z); N.Add(nx); N.Add(ny); N.Add(nz); UV.Add(u); UV.Add(v);
                return Count - 1;
            }
            // (nx, ny, nz) is the way the surface must face. The cross product decides, swapping
            // two indices when it faces the other way.
            internal void Tri(int a, int b, int c, float nx, float ny, float nz)
            {
                var e = Cross(a, b, c);
                if (e[0] * nx + e[1] * ny + e[2] * nz < 0f) { int s = b; b = c; c = s; }
                T.Add(a); T.Add(b); T.Add(c);
            }
            internal float[] Cross(int a, int b, int c)
            {
                float ax = P[b * 3] - P[a * 3], ay = P[b * 3 + 1] - P[a * 3 + 1], az = P[b * 3 + 2] - P[a * 3 + 2];
                float bx = P[c * 3] - P[a * 3], by = P[c * 3 + 1] - P[a * 3 + 1], bz = P[c * 3 + 2] - P[a * 3 + 2];
                return new[] { ay * bz - az * by, az * bx - ax * bz, ax * by - ay * bx };
            }
            // A flat quad as two triangles with its own four vertices.
            internal void Quad(float[] p0, float[] p1, float[] p2, float[] p3, float nx, float ny, float nz)
            {
                int a = Flat(p0, nx, ny, nz), b = Flat(p1, nx, ny, nz), c = Flat(p2, nx, ny, nz), d = Flat(p3, nx, ny, nz);
                Tri(a, b, c, nx, ny, nz);
                Tri(a, c, d, nx, ny, nz);
            }
            // One flat triangle with its own three vertices.
            internal void Triangle(float[] p0, float[] p1, float[] p2, float nx, float ny, float nz)
            {
                Tri(Flat(p0, nx, ny, nz), Flat(p1, nx, ny, nz), Flat(p2, nx, ny, nz), nx, ny, nz);
            }
            private int Flat(float[] p, float nx, float ny, float nz)
            {
                float ax = Math.Abs(nx), ay = Math.Abs(ny), az = Math.Abs(nz);
                float u, v;
                if (ax >= ay && ax >= az) { u = p[2]; v = p[1]; }
                else if (ay >= az) { u = p[0]; v = p[2]; }
                else { u = p[0]; v = p[1]; }
                return Vertex(p[0], p[1], p[2], nx, ny, nz, u, v);
            }
        }

        private static float[] V(float x, float y, float z) { return new[] { x, y, z }; }

        // A plain box: 24 vertices, every face its own.
        internal static MeshData BoxMesh(float x, float y, float z)
        {
            float hx = x / 2f, hz = z / 2f;
            var m = new MeshData();
            m.Quad(V(-hx, 0, -hz), V(hx, 0, -hz), V(hx, 0, hz), V(-hx, 0, hz), 0, -1, 0);
            m.Quad(V(-hx, y, -hz), V(hx, y, -hz), V(hx, y, hz), V(-hx, y, hz), 0, 1, 0);
            m.Quad(V(-hx, 0, -hz), V(hx, 0, -hz), V(hx, y, -hz), V(-hx, y, -hz), 0, 0, -1);
            m.Quad(V(-hx, 0, hz), V(hx, 0, hz), V(hx, y, hz), V(-hx, y, hz), 0, 0, 1);
            m.Quad(V(-hx, 0, -hz), V(-hx, 0, hz), V(-hx, y, hz), V(-hx, y, -hz), -1, 0, 0);
            m.Quad(V(hx, 0, -hz), V(hx, 0, hz), V(hx, y, hz), V(hx, y, -hz), 1, 0, 0);
            return m;
        }

        // A ramp: flat underside, an upright back, two triangular ends on the x=+-x/2 planes and
        // one sloped face. Front edge at y=0, back edge at y.
        internal static MeshData WedgeMesh(float x, float y, float z)
        {
            float hx = x / 2f, hz = z / 2f;
            var m = new MeshData();
            m.Quad(V(-hx, 0, -hz), V(hx, 0, -hz), V(hx, 0, hz), V(-hx, 0, hz), 0f, -1f, 0f);
            m.Quad(V(-hx, 0, hz), V(hx, 0, hz), V(hx, y, hz), V(-hx, y, hz), 0f, 0f, 1f);
            float len = (float)Math.Sqrt(z * z + y * y);
            float ny = z / len, nz = -y / len;
            // u runs across the slope, v along it from the front edge to the back edge.
            int d0 = m.Vertex(-hx, 0, -hz, 0, ny, nz, -hx, 0);
            int d1 = m.Vertex(hx, 0, -hz, 0, ny, nz, hx, 0);
            int d2 = m.Vertex(hx, y, hz, 0, ny, nz, hx, len);
            int d3 = m.Vertex(-hx, y, hz, 0, ny, nz, -hx, len);
            m.Tri(d0, d1, d2, 0f, ny, nz);
            m.Tri(d0, d2, d3, 0f, ny, nz);
            m.Triangle(V(-hx, 0, -hz), V(-hx, 0, hz), V(-hx, y, hz), -1f, 0f, 0f);
            m.Triangle(V(hx, 0, -hz), V(hx, 0, hz), V(hx, y, hz), 1f, 0f, 0f);
            return m;
        }

        // Point i of count on the opening's curve: half an ellipse x wide and ArchOpening high,
        // t=0 at +x/2 on the ground, t=PI at -x/2 on the ground.
        internal static void ArchPoint(float x, int i, int count, out float px, out float py)
        {
            double t = Math.PI * i / count;
            px = (float)(x / 2f * Math.Cos(t));
            py = (float)(ArchOpening * Math.Sin(t));
            if (i == 0 || i == count) py = 0f; // pin both ends to the ground
        }

        // An arch: front and back faces that follow the opening, a flat top and flat sides, and
        // the curved underside of the opening.
        internal static MeshData ArchMesh(float x, float y, float z)
        {
            float hx = x / 2f, hz = z / 2f;
            var m = new MeshData();
            int n = ArchSegments;
            for (int i = 0; i < n; i++)
            {
                float x0, y0, x1, y1;
                ArchPoint(x, i, n, out x0, out y0);
                ArchPoint(x, i + 1, n, out x1, out y1);
                m.Quad(V(x0, y0, hz), V(x1, y1, hz), V(x1, y, hz), V(x0, y, hz), 0, 0, 1);
                m.Quad(V(x0, y0, -hz), V(x1, y1, -hz), V(x1, y, -hz), V(x0, y, -hz), 0, 0, -1);
            }
            m.Quad(V(-hx, y, -hz), V(hx, y, -hz), V(hx, y, hz), V(-hx, y, hz), 0, 1, 0);
            m.Quad(V(hx, 0, -hz), V(hx, 0, hz), V(hx, y, hz), V(hx, y, -hz), 1, 0, 0);
            m.Quad(V(-hx, 0, -hz), V(-hx, 0, hz), V(-hx, y, hz), V(-hx, y, -hz), -1, 0, 0);
            // The underside of the opening: u runs along the curve, v across the depth.
            float rx = hx, ry = ArchOpening, lastX = 0f, lastY = 0f, u = 0f;
            int prev0 = -1, prev1 = -1;
            for (int i = 0; i <= n; i++)
            {
                float px, py;
                ArchPoint(x, i, n, out px, out py);
                if (i > 0) u += (float)Math.Sqrt((px - lastX) * (px - lastX) + (py - lastY) * (py - lastY));
                // Normals point into the opening, away from the snow.
                float nx = -px / (rx * rx), ny = -py / (ry * ry);
                float nlen = (float)Math.Sqrt(nx * nx + ny * ny);
                if (nlen < 1e-6f) { nx = 0f; ny = -1f; nlen = 1f; } // no direction: point down
                nx /= nlen; ny /= nlen;
                int a0 = m.Vertex(px, py, hz, nx, ny, 0, u, hz);
                int a1 = m.Vertex(px, py, -hz, nx, ny, 0, u, -hz);
                if (i > 0)
                {
                    float tx = (m.N[a0 * 3] + m.N[prev0 * 3]) / 2f, ty = (m.N[a0 * 3 + 1] + m.N[prev0 * 3 + 1]) / 2f;
                    m.Tri(prev0, a0, a1, tx, ty, 0);
                    m.Tri(prev0, a1, prev1, tx, ty, 0);
                }
                prev0 = a0; prev1 = a1;
                lastX = px; lastY = py;
            }
            return m;
        }

        // Collider strips for the arch: one eight-corner block per segment of the curve, from the
        // curve up to the top, the full depth.
        internal static List<float[]> ArchHulls(float x, float y, float z)
        {
            float h = z / 2f;
            var hulls = new List<float[]>();
            int n = ArchColliderStrips;
            for (int i = 0; i < n; i++)
            {
                float x0, y0, x1, y1;
                ArchPoint(x, i, n, out x0, out y0);
                ArchPoint(x, i + 1, n, out x1, out y1);
                hulls.Add(new float[] { x0, y0, -h, x1, y1, -h, x1, y, -h, x0, y, -h,
                    x0, y0, h, x1, y1, h, x1, y, h, x0, y, h });
            }
            return hulls;
        }

        // A mesh of one eight-corner block: six quad faces, each two triangles wound to face away
        // from the block's centre.
        internal static MeshData HullMesh(float[] c)
        {
            var m = new MeshData();
            float hx = 0, hy = 0, hz = 0;
            for (int i = 0; i < 8; i++) { hx += c[i * 3] / 8f; hy += c[i * 3 + 1] / 8f; hz += c[i * 3 + 2] / 8f; }
            for (int i = 0; i < 8; i++) m.Vertex(c[i * 3], c[i * 3 + 1], c[i * 3 + 2], 0, 0, 0, 0, 0);
            foreach (var f in HullFaces)
            {
                float cx = 0, cy = 0, cz = 0;
                foreach (int i in f) { cx += c[i * 3] / 4f; cy += c[i * 3 + 1] / 4f; cz += c[i * 3 + 2] / 4f; }
                m.Tri(f[0], f[1], f[2], cx - hx, cy - hy, cz - hz);
                m.Tri(f[0], f[2], f[3], cx - hx, cy - hy, cz - hz);
            }
            return m;
        }

        // The six faces of an eight-corner block, as corner indices.
        internal static readonly int[][] HullFaces =
        {
            new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
            new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 }
        };

        // ---- the shapes -----------------------------------------------------------------------------
        //
        // Six blocks: a full and a half block, a wall, a floor slab, a 45 degree slope and an arch.
        internal static readonly BlockSpec[] Blocks =
        {
            new BlockSpec("sylero_sd_SnowBlock", "snowblock", "Snow block", "A block of packed snow, 1 m on each side. Like ice it holds up overhangs and domes, for snow caves and igloos." + Melts, "Snow block cost", BlockShape.Box, 1f, 1f, 1f, "Building", "Wall"),
            new BlockSpec("sylero_sd_SnowHalfBlock", "snowhalfblock", "Half snow block", "Half a snow block: 1 m wide and deep, half a metre high." + Melts, "Half block cost", BlockShape.Box, 1f, 0.5f, 1f, "Building", "Wall"),
            new BlockSpec("sylero_sd_SnowWall", "snowwall", "Snow wall", "A wall of packed snow, 2 m wide, 1 m high and half a metre thick." + Melts, "Snow wall cost", BlockShape.Box, 2f, 1f, 0.5f, "Building", "Wall"),
            new BlockSpec("sylero_sd_SnowFloor", "snowfloor", "Snow floor", "A slab of packed snow, 2 x 2 m and a quarter of a metre thick, for floors and roofs." + Melts, "Snow floor cost", BlockShape.Box, 2f, 0.25f, 2f, "Building", "Floor", "Roof"),
            new BlockSpec("sylero_sd_SnowSlope", "snowslope", "Snow slope", "A 45 degree wedge of packed snow, 1 m on each side, rising away from you: ramps and roof edges." + Melts, "Snow slope cost", BlockShape.Wedge, 1f, 1f, 1f, "Building", "Roof"),
            new BlockSpec("sylero_sd_SnowArch", "snowarch", "Snow arch", "A snow arch 2 m wide and 1.5 m high with a round opening underneath: set it between two columns of blocks for a doorway." + Melts, "Snow arch cost", BlockShape.Arch, 2f, 1.5f, 1f, "Building", "Architecture"),
        };

        // Snap points for one block, in its local space: the eight corners of its box, plus the
        // middle of each edge at least 2 m long, except along the bottom of an arch, where its
        // opening is. A slope has its four base corners and the two top corners at its back.
        internal static List<float[]> SnapPoints(BlockSpec s)
        {
            float hx = s.X / 2f, hz = s.Z / 2f, top = s.Y;
            var p = new List<float[]>();
            if (s.Shape == BlockShape.Wedge)
            {
                p.Add(V(-hx, 0, -hz));
                p.Add(V(hx, 0, -hz));
                p.Add(V(hx, 0, hz));
                p.Add(V(-hx, 0, hz));
                p.Add(V(-hx, top, hz));
                p.Add(V(hx, top, hz));
                return p;
            }
            foreach (float y in new float[] { 0, top })
                foreach (float sx in new[] { -hx, hx })
                    foreach (float sz in new[] { -hz, hz })
                    {
                        p.Add(V(sx, y, sz));
                    }
            foreach (float y in new float[] { 0, top })
            {
                if (s.X >= 1.99f && (s.Shape != BlockShape.Arch || y != 0f))
                {
                    p.Add(V(0, y, -hz));
                    p.Add(V(0, y, hz));
                }
                if (s.Z >= 1.99f)
                {
                    p.Add(V(-hx, y, 0));
                    p.Add(V(hx, y, 0));
                }
            }
            return p;
        }

    }
}
