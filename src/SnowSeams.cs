using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;

namespace SnowDay;

// Finds where neighbouring near terrain pieces' snow masks don't meet along the edge they share (cracks), and where
// their ground heights themselves don't meet, counts both and keeps the worst of each for the summary. The first few
// of each kind are logged in detail.
internal static class SnowSeams
{
    internal const int Tolerance = 13;
    private const int DetailFirst = 10;
    internal const float GroundTolerance = 0.05f;
    private const int GroundDetailFirst = 5;
    internal static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
    internal static readonly int[] DZ = { 0, 0, 1, -1, 1, -1, 1, -1 };
    // The index of each direction's opposite in DX/DZ.
    internal static readonly int[] Opposite = { 1, 0, 3, 2, 7, 6, 5, 4 };
    private static AccessTools.FieldRef<Heightmap, Texture2D> s_mask;
    // The terrain compiler's own data, to say what changed: its paint mask, which cells a terrain op touched, the
    // compiler's width, and whether a cell's height was changed.
    private static AccessTools.FieldRef<TerrainComp, Color[]> s_tcMask;
    private static AccessTools.FieldRef<TerrainComp, bool[]> s_tcModified;
    private static AccessTools.FieldRef<TerrainComp, int> s_tcWidth;
    private static AccessTools.FieldRef<TerrainComp, bool[]> s_tcModHeight;
    private static int s_details;
    private static int s_groundDetails;
    private static bool s_lodLogged;
    private static byte[] s_line = new byte[0];
    private static byte[] s_own = new byte[0];

    internal static int Pairs;
    internal static int BadPairs;
    internal static int BadPoints;
    internal static int WorstByte;
    internal static Vector3 WorstAt;
    internal static int GroundPairs;
    internal static int GroundPoints;
    internal static float GroundWorst;
    internal static Vector3 GroundWorstAt;

    internal static void Init(AccessTools.FieldRef<Heightmap, Texture2D> mask)
    {
        s_mask = mask;
        try
        {
            s_tcMask = AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
            s_tcModified = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
            s_tcWidth = AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        }
        catch (Exception e)
        {
            s_tcMask = null;
            Logs.Warn("seam-init", "Seams: the game's terrain data can't be read (" + e.Message + "); cracks are still "
                + "counted, without what changed them.", 10f);
        }
        try { s_tcModHeight = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight"); }
        catch (Exception) { s_tcModHeight = null; }
    }

    // The near map next to hm along the direction (dx, dz) units (a unit is one of this map's edges), found from its
    // centre. Null with none loaded there, a distant one, one that isn't this width, or one whose centre is more than
    // a metre off.
    internal static Heightmap Neighbour(Heightmap hm, int dx, int dz)
    {
        float edge = hm.m_width * hm.m_scale;
        Vector3 centre = hm.transform.position + new Vector3(dx * edge, 0f, dz * edge);
        var other = Heightmap.FindHeightmap(centre);
        if (other == null || other == hm || other.IsDistantLod || other.m_width != hm.m_width)
        {
            return null;
        }
        Vector3 p = other.transform.position;
        if (Mathf.Abs(p.x - centre.x) > 1f || Mathf.Abs(p.z - centre.z) > 1f)
        {
            return null;
        }
        return other;
    }

    // The edge of nb's mask that it shares with the map on the other side of (dx, dz), read into line; true when the
    // line was read. `channel` picks the byte: 0 red, 1 green (default), 2 blue, anything else alpha.
    internal static bool FillLine(Heightmap nb, int n, int dx, int dz, byte[] line, int channel = 1)
    {
        Texture2D nbMask = s_mask?.Invoke(nb);
        if (nbMask == null || nbMask.width != n || nbMask.height != n)
        {
            return false;
        }
        NativeArray<Color32> pixels;
        try { pixels = nbMask.GetPixelData<Color32>(0); }
        catch (Exception) { return false; }
        if (pixels.Length < n * n)
        {
            return false;
        }
        int count = LookMath.SharedCount(n, dx, dz);
        for (int i = 0; i < count; i++)
        {
            LookMath.Shared(n, dx, dz, i, out _, out _, out int nx, out int ny);
            var c = pixels[ny * n + nx];
            line[i] = channel == 2 ? c.b : channel == 1 ? c.g : channel == 0 ? c.r : c.a;
        }
        return true;
    }

    // A scratch buffer of at least n bytes to read a line into.
    internal static byte[] Line(int n)
    {
        if (s_line.Length < n)
        {
            s_line = new byte[n];
        }
        return s_line;
    }

    // Counts the points on the edge a and b share where their terrain heights differ by more than GroundTolerance,
    // keeps the worst, and logs the first few such edges.
    private static void Ground(Heightmap a, Heightmap b, int n, int dx, int dz)
    {
        int shared = LookMath.SharedCount(n, dx, dz);
        int bad = 0, worst = -1;
        var worstDiff = 0f;
        float ha = a.transform.position.y, hb = b.transform.position.y;
        for (int i = 0; i < shared; i++)
        {
            LookMath.Shared(n, dx, dz, i, out int ax, out int ay, out int bx, out int by);
            float diff = Mathf.Abs((ha + a.GetHeight(ax, ay)) - (hb + b.GetHeight(bx, by)));
            if (diff > GroundTolerance) { bad++; }
            if (diff > worstDiff) { worstDiff = diff; worst = i; }
        }
        if (bad == 0)
        {
            return;
        }
        GroundPairs++;
        GroundPoints += bad;
        LookMath.Shared(n, dx, dz, worst, out int x, out int y, out int nx, out int ny);
        var w = World(a, x, y);
        if (worstDiff > GroundWorst)
        {
            GroundWorst = worstDiff;
            GroundWorstAt = w;
        }
        if (s_groundDetails >= GroundDetailFirst || Logs.Enabled is { Value: false })
        {
            return;
        }
        s_groundDetails++;
        SnowDayPlugin.Log?.LogInfo("Seams: the ground itself doesn't meet at " + Snow.Pos(w)
            + " between the terrain at " + Snow.Pos(a.transform.position) + " and at " + Snow.Pos(b.transform.position)
            + ": " + Snow.M(ha + a.GetHeight(x, y)) + " high in the first one's heights (" + HeightChanged(a, x, y)
            + ") and " + Snow.M(hb + b.GetHeight(nx, ny)) + " in the second one's (" + HeightChanged(b, nx, ny)
            + "); " + bad + " of the " + shared + " points on that edge differ by more than "
            + Snow.M(GroundTolerance) + ". This is the game's own terrain glitch (a terrain change "
            + "that reached only one side); SnowDay doesn't change the ground, so its snow can't close this crack.");
    }

    // Whether the compiled terrain changes at hm's point (x, y) include a changed height.
    private static string HeightChanged(Heightmap hm, int x, int y)
    {
        if (s_tcModHeight == null || s_tcWidth == null)
        {
            return "?";
        }
        var tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
        if (tc == null)
        {
            return "no terrain changes saved there";
        }
        bool[] modified = s_tcModHeight(tc);
        int compW = s_tcWidth(tc) + 1;
        int i = y * compW + x;
        if (modified == null || i < 0 || i >= modified.Length)
        {
            return "?";
        }
        return modified[i] ? "changed by a terrain op" : "untouched";
    }

    // The world position of hm's point (x, y).
    private static Vector3 World(Heightmap hm, int x, int y)
    {
        float half = hm.m_width * hm.m_scale * 0.5f;
        Vector3 c = hm.transform.position;
        return new Vector3(c.x - half + x * hm.m_scale, c.y, c.z - half + y * hm.m_scale);
    }

    private static string Detail(Heightmap a, Heightmap b, int x, int y, int nx, int ny, byte ga, byte gb,
        int bad, Vector3 w)
    {
        string at = "";
        if (WorldGenerator.instance != null)
        {
            WorldGenerator.instance.GetHeight(w.x, w.z, out Color mask);
            float untouched = SnowMath.HeightOfG(mask.g);
            at = "; untouched snow there would be " + Snow.M(untouched);
        }
        return "Seams: crack at " + Snow.Pos(w) + " between the terrain at " + Snow.Pos(a.transform.position)
            + " and at " + Snow.Pos(b.transform.position) + ": the snow there is "
            + Snow.M(SnowMath.HeightOfG(ga / 255f)) + " in the first one's map (" + Changed(a, x, y)
            + ") and " + Snow.M(SnowMath.HeightOfG(gb / 255f)) + " in the second one's ("
            + Changed(b, nx, ny) + ")" + at + "; " + bad + " of the 65 points on that edge differ by more than "
            + "10 cm.";
    }

    // Whether a terrain op touched hm's point (x, y), and the snow saved there if so.
    private static string Changed(Heightmap hm, int x, int y)
    {
        if (s_tcMask == null)
        {
            return "?";
        }
        var tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
        if (tc == null)
        {
            return "no terrain changes saved there";
        }
        bool[] modified = s_tcModified(tc);
        Color[] paint = s_tcMask(tc);
        int compW = s_tcWidth(tc) + 1;
        int i = y * compW + x;
        if (modified == null || paint == null || i < 0 || i >= modified.Length || i >= paint.Length)
        {
            return "?";
        }
        return modified[i] ? "changed by a terrain op, saved snow " + Snow.M(SnowMath.HeightOfG(paint[i].g)) : "untouched";
    }

    // Counts every eligible pair of neighbouring near pieces whose snow masks don't meet along their shared edge (and,
    // through Ground, whose ground doesn't), keeping the worst for the summary; the distant terrain is logged once.
    internal static void Scan(Func<Heightmap, bool> eligible)
    {
        Pairs = BadPairs = BadPoints = 0;
        WorstByte = 0;
        GroundPairs = GroundPoints = 0;
        GroundWorst = 0f;
        if (s_mask == null)
        {
            return;
        }
        if (!s_lodLogged)
        {
            LogLod();
        }
        foreach (var hm in Heightmap.GetAllHeightmaps())
        {
            if (!eligible(hm))
            {
                continue;
            }
            var nativeMask = s_mask(hm);
            int dim = nativeMask.width;
            if (dim < 4 || nativeMask.height != dim)
            {
                continue;
            }
            if (s_own.Length != dim * dim * 4)
            {
                s_own = new byte[dim * dim * 4];
            }
            NativeArray<Color32> pixels = nativeMask.GetPixelData<Color32>(0);
            if (pixels.Length < dim * dim)
            {
                continue;
            }
            for (int i = 0, j = 0; i < dim * dim; i++, j += 4)
            {
                var c = pixels[i];
                s_own[j] = c.r;
                s_own[j + 1] = c.g;
                s_own[j + 2] = c.b;
                s_own[j + 3] = c.a;
            }
            // Each pair once: only the +x and +z edges.
            for (int d = 0; d < 4; d += 2)
            {
                var other = Neighbour(hm, DX[d], DZ[d]);
                if (other == null || !eligible(other))
                {
                    continue;
                }
                var line = Line(dim);
                if (!FillLine(other, dim, DX[d], DZ[d], line))
                {
                    continue;
                }
                Pairs++;
                Ground(hm, other, dim, DX[d], DZ[d]);
                int bad = LookMath.Mismatch(s_own, dim, DX[d], DZ[d], line, 1, Tolerance,
                    out int most, out int at);
                if (bad == 0)
                {
                    continue;
                }
                BadPairs++;
                BadPoints += bad;
                LookMath.Shared(dim, DX[d], DZ[d], at, out int x, out int y, out int nx, out int ny);
                var w = World(hm, x, y);
                if (most > WorstByte)
                {
                    WorstByte = most;
                    WorstAt = w;
                }
                if (s_details < DetailFirst && Logs.Enabled is not { Value: false })
                {
                    s_details++;
                    SnowDayPlugin.Log?.LogInfo(Detail(hm, other, x, y, nx, ny, s_own[(y * dim + x) * 4 + 1], line[at], bad, w));
                }
            }
        }
    }

    // Whether the world is loaded enough to count its distant terrain: connected (ZNet), zones running, and a local
    // player in it.
    internal static bool WorldLoaded(bool znet, bool zones, bool player) => znet && zones && player;

    // How many scans had to wait for the world before the distant terrain was counted.
    internal static int LodWaits;

    private static void LogLod()
    {
        if (!WorldLoaded(ZNet.instance != null, ZoneSystem.instance != null, Player.m_localPlayer != null))
        {
            LodWaits++;
            Logs.Once("seam-lod-wait", "Seams: the distant terrain is counted once you are in a world (not yet: "
                + "the start screen, or still loading).");
            return;
        }
        s_lodLogged = true;
        try
        {
            int near = 0, far = 0;
            foreach (var hm in UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
            {
                if (hm.IsDistantLod)
                {
                    far++;
                }
                else
                {
                    near++;
                }
            }
            object hide = AccessTools.Method(typeof(Heightmap), "GetLodHideDistance")?.Invoke(null, null);
            Logs.Once("seam-lod", "Seams: " + near + " pieces of terrain loaded near you and " + far
                + " distant ones (the game's far terrain, hidden nearer than "
                + (hide is float d ? Snow.F(d, "0") + " m" : "its hide distance") + "). The far terrain's snow comes from "
                + "the same world generation (Snow height included), so it matches untouched snow; trails and other changes only exist on the "
                + "near terrain. Only the near terrain is checked for cracks"
                + (LodWaits > 0 ? " (counted once you were in the world; " + LodWaits + " scans waited for it)" : "") + ".");
        }
        catch (Exception e)
        {
            var inner = e is TargetInvocationException { InnerException: { } x } ? x : e;
            Logs.Warn("seam-lod", "Seams: could not count the distant terrain: " + inner.GetType().Name + ": "
                + inner.Message, 10f);
        }
    }
}
