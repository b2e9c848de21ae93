/*
 * Holds a square grid of snow-cover samples laid over the ground in x and z, from an origin with a
 * fixed cell size, and answers what lies at a world point. Each cell holds two half-precision
 * values. Sample blends the four surrounding cells bilinearly, but keeps the nearest cell's first
 * value wherever the blend strays too far from it. Dispose destroys the texture handed in with the
 * samples.
 */
using System;
using UnityEngine;

namespace SnowDay
{
    internal sealed class CoverGrid : IDisposable
    {
        private readonly Texture2D texture;
        private readonly ushort[] samples;
        private readonly int side;
        private readonly Vector2 origin;
        private readonly float step;

        internal CoverGrid(Texture2D texture, ushort[] samples, int side, Vector2 origin, float step)
        {
            this.texture = texture;
            this.samples = samples;
            this.side = side;
            this.origin = origin;
            this.step = step;
        }

        private Vector2 At(int x, int z)
        {
            // Cells run row by row in z, with two ushorts each. For example, on a side of 4, cell
            // (3,1) starts at 2*(1*4+3)=14. Neighbours past an edge clamp to the edge cell.
            int at = 2 * (Mathf.Clamp(z, 0, side - 1) * side + Mathf.Clamp(x, 0, side - 1));
            return new Vector2(Mathf.HalfToFloat(samples[at]), Mathf.HalfToFloat(samples[at + 1]));
        }

        internal bool Sample(Vector3 point, out Vector2 value)
        {
            value = default(Vector2);
            float gx = (point.x - origin.x) / step, gz = (point.z - origin.y) / step;
            // Points off the grid return false with a zero value. The negated test also rejects
            // NaN coordinates.
            if (!(gx >= 0f && gz >= 0f && gx < side && gz < side)) return false;
            // Where the cover stops is hard, and feathering it makes the spongy districts into holes.
            float nearest = At((int)gx, (int)gz).x;
            // The half-cell shift treats each sample as sitting at its cell's centre for the
            // blend.
            gx -= 0.5f; gz -= 0.5f;
            int x0 = Mathf.FloorToInt(gx), y0 = Mathf.FloorToInt(gz);
            Vector2 lower = Vector2.Lerp(At(x0, y0), At(x0 + 1, y0), gx - x0);
            Vector2 upper = Vector2.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), gx - x0);
            value = Vector2.Lerp(lower, upper, gz - y0);
            // Only x is snapped back. For example, with a nearest value of 1 and a blend of 0.4,
            // the gap of 0.6 exceeds 0.48 on a grid with steps of 1 or less, so x stays 1.
            if (Mathf.Abs(value.x - nearest) >= (step <= 1f ? 0.48f : 1.35f)) value.x = nearest;
            return true;
        }

        public void Dispose()
        {
            if (texture) UnityEngine.Object.Destroy(texture);
        }
    }
}
