using System;
using System.Collections.Generic;
using UnityEngine;

namespace SnowDay
{
    internal static class ShapingMath
    {
        internal enum PlaneKind { Floor, Ceiling, Wall, Slope }

        internal enum Shape
        {
            Ball,
            Square,
            Pile
        }

        internal const float CharacterGraze = 0.25f;
        internal const float MostLift = 3f;
        internal const float MostFall = 64f;

        /// <summary>
        /// Depth of the aim point along the view direction, measured from the camera.
        /// </summary>
        internal static float EyeDepth(Vector3 camPos, Vector3 camDir, Vector3 eye)
        {
            return Math.Max(0f, Dot(eye - camPos, camDir));
        }

        /// <summary>
        /// The free-hand target: along the view ray, one reach beyond the aim point's depth.
        /// </summary>
        internal static Vector3 FreeAim(Vector3 camPos, Vector3 camDir, float eyeDepth, float reach)
        {
            return camPos + camDir * (eyeDepth + reach);
        }

        /// <summary>
        /// Is a point within reach of the eye?
        /// </summary>
        internal static bool WithinReach(Vector3 eye, Vector3 point, float reach)
        {
            return (point - eye).sqrMagnitude <= reach * reach;
        }

        /// <summary>
        /// Snap a surface normal onto the nearest floor, wall, ceiling, or keep it freehand.
        /// snapDegrees is how far off horizontal or vertical a normal may be and still snap.
        /// </summary>
        internal static Vector3 Snap(Vector3 n, float snapDegrees, out PlaneKind kind)
        {
            n = Unit(n);
            float d = Math.Max(0f, Math.Min(45f, snapDegrees)) * Mathf.Deg2Rad;
            float flat = (float)Math.Cos(d);
            float upright = (float)Math.Sin(d);
            if (snapDegrees > 0f && n.y >= flat) { kind = PlaneKind.Floor; return new Vector3(0, 1, 0); }
            if (snapDegrees > 0f && n.y <= -flat) { kind = PlaneKind.Ceiling; return new Vector3(0, -1, 0); }
            if (snapDegrees > 0f && Math.Abs(n.y) <= upright)
            {
                float h = (float)Math.Sqrt(n.x * n.x + n.z * n.z);
                if (h > 1e-4f)
                {
                    kind = PlaneKind.Wall;
                    return new Vector3(n.x / h, 0f, n.z / h);
                }
            }
            kind = PlaneKind.Slope;
            return n;
        }

        internal static float Angle(Vector3 a, Vector3 b)
        {
            a = Unit(a);
            b = Unit(b);
            return (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, Dot(a, b)))) * 180d / Math.PI);
        }

        internal static Vector3 Unit(Vector3 n)
        {
            float m = (float)Math.Sqrt(n.x * n.x + n.y * n.y + n.z * n.z);
            return m < 1e-6f ? new Vector3(0, 1, 0) : new Vector3(n.x / m, n.y / m, n.z / m);
        }

        /// <summary>
        /// Depth the point p lies inside the volume. Positive means inside.
        /// </summary>
        internal static float Inside(VolumeOp op, Vector3 p, Vector3 c, float r, Vector3 n)
        {
            Vector3 d = p - c;
            switch (op)
            {
                case VolumeOp.Add: return r - d.magnitude;
                case VolumeOp.AddBox: return -SnowVoxel.BoxDistance(d.x, d.y, d.z, r, n.x, n.z);
                case VolumeOp.AddPile: return -SnowVoxel.PileDistance(d.x, d.y, d.z, r);
                case VolumeOp.Flatten: return Math.Min(r - d.magnitude, -Dot(d, n));
                default: return float.NegativeInfinity;
            }
        }

        /// <summary>
        /// Deepest the volume reaches into the space a character occupies at these feet,
        /// sampled over its height. Positive means buried.
        /// </summary>
        internal static float BuryDepth(VolumeOp op, Vector3 feet, float height, float radius, Vector3 c, float r, Vector3 n)
        {
            return BuryDepth(delegate(Vector3 p) { return Inside(op, p, c, r, n); }, feet, height, radius);
        }

        internal static float BuryDepth(Func<Vector3, float> inside, Vector3 feet, float height, float radius)
        {
            float lo = Math.Min(radius, height * 0.5f);
            float hi = Math.Max(lo, height - radius);
            float worst = float.NegativeInfinity;
            for (int i = 0; i <= 6; i++)
            {
                Vector3 p = feet + new Vector3(0f, lo + (hi - lo) * i / 6f, 0f);
                worst = Math.Max(worst, inside(p));
            }
            return worst;
        }
        internal static bool Buries(VolumeOp op, Vector3 feet, float height, float radius, Vector3 c, float r, Vector3 n)
        {
            return BuryDepth(op, feet, height, radius, c, r, n) > CharacterGraze;
        }

        internal static bool Buries(Func<Vector3, float> inside, Vector3 feet, float height, float radius)
        {
            return BuryDepth(inside, feet, height, radius) > CharacterGraze;
        }

        /// <summary>
        /// True when the volume reaches into a character's body, its radius counted in.
        /// </summary>
        internal static bool BuriesBody(Func<Vector3, float> inside, Vector3 feet, float height, float radius)
        {
            return BuryDepth(inside, feet, height, radius) + Math.Max(0f, radius) > CharacterGraze;
        }

        internal static bool BuriesBody(VolumeOp op, Vector3 feet, float height, float radius,
            Vector3 c, float r, Vector3 n)
        {
            return BuryDepth(op, feet, height, radius, c, r, n)
                + Math.Max(0f, radius) > CharacterGraze;
        }

        /// <summary>
        /// The lowest feet height, stepping up from feetY by step no further than mostLift,
        /// at which the body's bottom, middle and top are all clear. NaN when none is.
        /// </summary>
        internal static float LiftTo(Func<float, bool> solid, float feetY, float height, float mostLift, float step)
        {
            if (step <= 0f) step = 0.1f;
            for (float lift = 0f; lift <= mostLift + 1e-4f; lift += step)
            {
                float bottom = feetY + lift;
                if (!solid(bottom + 0.05f)
                    && !solid(bottom + height * 0.5f)
                    && !solid(bottom + height - 0.05f))
                    return bottom;
            }
            return float.NaN;
        }

        internal static VolumeOp AddOp(Shape s)
        {
            switch (s)
            {
                case Shape.Pile: return VolumeOp.AddPile;
                case Shape.Square: return VolumeOp.AddBox;
                default: return VolumeOp.Add;
            }
        }

        internal static VolumeOp DigOp(Shape s)
        {
            switch (s)
            {
                case Shape.Pile: return VolumeOp.DigPile;
                case Shape.Square: return VolumeOp.DigBox;
                default: return VolumeOp.Dig;
            }
        }

        internal static Shape Next(Shape s)
        {
            switch (s)
            {
                case Shape.Square: return Shape.Pile;
                case Shape.Ball: return Shape.Square;
                default: return Shape.Ball;
            }
        }

        /// <summary>
        /// The square's horizontal facing: the surface's own where the surface is steep,
        /// otherwise the view's horizontal direction. Snapped to multiples of step degrees
        /// when step is set.
        /// </summary>
        internal static Vector3 SquareFacing(Vector3 surface, Vector3 view, float step)
        {
            Vector3 f = Math.Abs(surface.y) < 0.7f
                ? new Vector3(surface.x, 0f, surface.z)
                : new Vector3(view.x, 0f, view.z);
            if (f.x * f.x + f.z * f.z < 1e-6f) f = new Vector3(0f, 0f, 1f);
            double yaw = Math.Atan2(f.x, f.z);
            if (step > 0.01f)
            {
                double snap = step * Math.PI / 180d;
                yaw = Math.Round(yaw / snap) * snap;
            }
            return new Vector3((float)Math.Sin(yaw), 0f, (float)Math.Cos(yaw));
        }

        internal static Vector3 SquareFace(Vector3 n, Vector3 f)
        {
            Vector3 r = new Vector3(f.z, 0f, -f.x);
            float fw = Dot(n, f);
            float rt = Dot(n, r);
            float up = n.y;
            if (Math.Abs(up) >= Math.Abs(fw) && Math.Abs(up) >= Math.Abs(rt))
                return new Vector3(0f, up >= 0f ? 1f : -1f, 0f);
            if (Math.Abs(fw) >= Math.Abs(rt)) return fw >= 0f ? f : -f;
            return rt >= 0f ? r : -r;
        }

        internal static Vector3 OnGrid(Vector3 c, float r, Vector3 f)
        {
            float unit = 2f * r;
            float fwd = c.x * f.x + c.z * f.z;
            float rgt = c.z * f.x - c.x * f.z;
            fwd = ((float)Math.Floor(fwd / unit) + 0.5f) * unit;
            rgt = ((float)Math.Floor(rgt / unit) + 0.5f) * unit;
            return new Vector3(fwd * f.x - rgt * f.z, c.y, fwd * f.z + rgt * f.x);
        }

        /// <summary>
        /// Centre of the cube set against the aimed face: moved out by r (in, when digging),
        /// sunk on an upward face when building, and snapped to the grid when asked.
        /// </summary>
        internal static Vector3 SquareCentre(Vector3 aim, Vector3 n, float r, Vector3 f, bool dig, bool grid, float sink)
        {
            Vector3 u = SquareFace(n, f);
            Vector3 c = aim + u * (dig ? -r : r);
            if (!dig && u.y > 0.5f) c.y -= sink;
            return grid ? OnGrid(c, r, f) : c;
        }

        internal static bool Falls(VolumeOp op)
        {
            return op == VolumeOp.Add || op == VolumeOp.AddBox || op == VolumeOp.AddPile;
        }

        internal static bool DropsWhole(PlacedSnowFall how, VolumeOp op)
        {
            return how == PlacedSnowFall.AllDropWhole
                || (how == PlacedSnowFall.SquaresDropWholeRestSettles && op == VolumeOp.AddBox);
        }

        internal static long ColKey(int gx, int gz)
        {
            return ((long)gx << 32) | (uint)gz;
        }

        /// <summary>
        /// The vertical span [lo, hi] the placed shape occupies above and below its own centre
        /// in the column at (dx, dz) -- its horizontal offset from that centre -- or false where
        /// the shape has no snow there.
        /// </summary>
        internal static bool ColumnSpan(VolumeOp op, float dx, float dz, float r, Vector3 f,
            out float lo, out float hi)
        {
            lo = hi = 0f;
            switch (op)
            {
                case VolumeOp.AddBox:
                    {
                        float u = dx * f.x + dz * f.z, v = dz * f.x - dx * f.z;
                        if (Math.Abs(u) >= r || Math.Abs(v) >= r) return false;
                        lo = -r; hi = r; return true;
                    }
                case VolumeOp.AddPile:
                    {
                        float unused;
                        float top = SnowVoxel.PileTop((float)Math.Sqrt(dx * dx + dz * dz), r, out unused), floor = -0.5f * r;
                        if (top <= floor) return false;
                        lo = floor; hi = top; return true;
                    }
                case VolumeOp.Add:
                    {
                        float reach = r * r - dx * dx - dz * dz;
                        if (reach <= 0f) return false;
                        float half = (float)Math.Sqrt(reach);
                        lo = -half; hi = half; return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// How far each column of a raised shape falls onto what supports it.
        /// </summary>
        internal sealed class FallPlan
        {
            internal int Columns;
            internal int Fell;
            internal float Most;
            internal float Least;
            internal bool Whole;
            // How far each column falls, and what the columns came to rest on, counted.
            internal readonly Dictionary<long, float> Cols = new Dictionary<long, float>();
            internal readonly Dictionary<string, int> Onto = new Dictionary<string, int>();
            internal bool Uniform { get { return Columns == 0 || Most - Least < 1e-4f; } }

            internal float At(int gx, int gz)
            {
                float v;
                return Cols.TryGetValue(ColKey(gx, gz), out v) ? v : 0f;
            }
        }

        internal delegate float SupportFn(float x, float z, float bottom, float top, out string what);

        /// <summary>
        /// Settle a raised shape. support is called once per column, with the shape's bottom
        /// and top there; it returns the height of whatever supports the column, or NaN.
        /// </summary>
        internal static FallPlan PlanFall(VolumeOp op, Vector3 c, float r, Vector3 f, bool whole, SupportFn support)
        {
            FallPlan plan = new FallPlan();
            plan.Whole = whole;
            float span;
            float unusedA, unusedB;
            int maxGz, maxGx, minGx, minGz;
            SnowVoxel.Extent(op, r, out span, out unusedA, out unusedB);
            minGx = (int)Math.Ceiling((c.x - span) / SnowVoxel.Voxel);
            maxGx = (int)Math.Floor((c.x + span) / SnowVoxel.Voxel);
            minGz = (int)Math.Ceiling((c.z - span) / SnowVoxel.Voxel);
            maxGz = (int)Math.Floor((c.z + span) / SnowVoxel.Voxel);
            Dictionary<long, float> raw = new Dictionary<long, float>();
            Dictionary<long, string> what = new Dictionary<long, string>();
            float greatest = 0f;
            float least = float.MaxValue;
            for (int gz = minGz; gz <= maxGz; gz++)
            for (int gx = minGx; gx <= maxGx; gx++)
            {
                float cx = gx * SnowVoxel.Voxel, cz = gz * SnowVoxel.Voxel;
                float lo, hi;
                if (!ColumnSpan(op, cx - c.x, cz - c.z, r, f, out lo, out hi)) continue;
                float bottom = c.y + lo, top = c.y + hi;
                string underfoot;
                float on = support(cx, cz, bottom, top, out underfoot);
                float drop = float.IsNaN(on) ? 0f : Math.Max(0f, Math.Min(MostFall, bottom - on));
                long at = ColKey(gx, gz);
                raw[at] = drop;
                what[at] = underfoot;
                plan.Columns++;
                greatest = Math.Max(greatest, drop);
                least = Math.Min(least, drop);
            }
            if (plan.Columns == 0) return plan;
            if (whole)
            {
                // Everything falls by the least drop of all columns.
                foreach (System.Collections.Generic.KeyValuePair<long, string> col in
                    new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, string>>(what))
                    if (raw[col.Key] - least < 1e-4f) Count(plan.Onto, col.Value);
                foreach (long key in new System.Collections.Generic.List<long>(raw.Keys)) raw[key] = least;
                greatest = least;
                plan.Fell = least > 1e-3f ? plan.Columns : 0;
            }
            else
                foreach (System.Collections.Generic.KeyValuePair<long, float> col in raw)
                    if (col.Value > 1e-3f) { plan.Fell++; Count(plan.Onto, what[col.Key]); }
            plan.Most = greatest;
            plan.Least = least;
            for (int gz = minGz; gz <= maxGz; gz++)
            for (int gx = minGx; gx <= maxGx; gx++)
            {
                long at = ColKey(gx, gz);
                float own;
                if (raw.TryGetValue(at, out own)) { plan.Cols[at] = own; continue; }
                // Cells the shape does not reach take the fall of their nearest measured column.
                float nearestDist = float.MaxValue;
                float nearestFall = least;
                if (!whole)
                    for (int dz = -3; dz <= 3; dz++)
                        for (int dx = -3; dx <= 3; dx++)
                        {
                            float v;
                            if (raw.TryGetValue(ColKey(gx + dx, gz + dz), out v))
                            {
                                int dist = dx * dx + dz * dz;
                                if (dist < nearestDist) { nearestDist = dist; nearestFall = v; }
                            }
                        }
                plan.Cols[at] = nearestFall;
            }
            return plan;
        }

        private static void Count(Dictionary<string, int> counts, string key)
        {
            key = string.IsNullOrEmpty(key) ? "nothing" : key;
            int c; counts[key] = counts.TryGetValue(key, out c) ? c + 1 : 1;
        }

        /// <summary>
        /// The depth a point reaches into the shape -- positive is inside -- once the shape
        /// has been lowered by the fall of the column the point is over.
        /// </summary>
        internal static float InsideFallen(VolumeOp op, Vector3 p, Vector3 c, float r, Vector3 n, FallPlan fall)
        {
            if (fall == null) return Inside(op, p, c, r, n);
            int gx = (int)Math.Round(p.x / SnowVoxel.Voxel), gz = (int)Math.Round(p.z / SnowVoxel.Voxel);
            float by = fall.At(gx, gz);
            return Inside(op, new Vector3(p.x, p.y + by, p.z), c, r, n);
        }

        // ---- looks ------------------------------------------------------------------------

        internal static readonly string[] AutoLook = { "lantern", "standard", "piece", "plain" };

        internal static List<string> LookSteps(string setting)
        {
            string named = (setting ?? "").Trim();
            List<string> steps = new List<string>();
            if (named.Equals("made", StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 1; i < AutoLook.Length; i++) steps.Add(AutoLook[i]);
                return steps;
            }
            if (named.Length > 0 && !named.Equals("auto", StringComparison.OrdinalIgnoreCase))
                steps.Add("named:" + named);
            steps.AddRange(AutoLook);
            return steps;
        }

        /// <summary>
        /// Why a candidate would not serve as the snow's material, or null if it would.
        /// </summary>
        internal static string ShaderProblem(string shader, int renderQueue)
        {
            if (string.IsNullOrEmpty(shader)) return "has no shader";
            string s = shader.ToLowerInvariant();
            if (s.Contains("snow mesh")) return "grows snow upward out of the mesh (" + shader + ")";
            if (s.Contains("particle") || s.Contains("lux")) return "is a particle shader (" + shader + ")";
            if (s.StartsWith("ui/") || s.StartsWith("sprites/") || s.Contains("unlit/transparent"))
                return "is a flat see-through shader (" + shader + ")";
            if (s.Contains("heightmap")) return "is the terrain's shader (" + shader + ")";
            if (s.Contains("vegetation") || s.Contains("water") || s.Contains("hidden"))
                return "is made for something else (" + shader + ")";
            if (renderQueue >= 2450) return "is see-through or cut out (render queue " + renderQueue + ")";
            return null;
        }

        internal static string TextureProblem(string name, bool isPlainTexture, int width, int height)
        {
            if (!isPlainTexture) return "isn't a plain picture";
            string n = (name ?? "").ToLowerInvariant();
            if (n.Contains("nrm") || n.Contains("normal") || n.Contains("bump") ||
                n.EndsWith("_n") || n.Contains("_n_") || n.EndsWith("_nm"))
                return "is a normal map, not a picture (" + name + ")";
            if (n.Contains("bark") || n.Contains("wood")) return "is a wood picture (" + name + ")";
            if (width < 8 || height < 8) return "is too small (" + width + "x" + height + ")";
            return null;
        }

        private static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    }
}
