using System;

namespace SnowDay
{
    // The pure decisions behind which roofs are checked and which get snow,
    // kept apart so they can be tested without a running game.
    internal static class RoofMath {
        // The check grid: Grid x Grid points across a piece's top.
        internal const int Grid = 4;
        internal const float Gap = 0.03f;
        internal const float Depth = 0.25f;
        // A ray is traced this far up from each point to ask whether the sky can see it.
        internal const float RayLength = 100f;
        internal const float Probe = 0.5f;
        // The smallest write a roof takes.
        internal const float WriteStep = 0.05f;
        // A minute, in seconds.
        internal const float Minute = 60f;
        internal const int SkyPerFrame = 4;
        // A settled answer lives this long, scattered 75% to 125% (KeepFor).
        internal const float SkyKeepSeconds = 120f;
        // The xz size of one cell the colliders are bucketed into.
        internal const float ChangeCell = 8f;

        // The centre of cell i of n across [min, max].
        internal static float GridCoord(float min, float max, int i, int n) {
            return min + (max - min) * (i + 0.5f) / n;
        }

        // A hit covers the point unless it is the piece itself, leaky or a trigger.
        internal static bool Covers(bool own, bool leaky, bool trigger) {
            return !own && !leaky && !trigger;
        }

        // The open points a piece needs: a share of its total, rounded up, at least one.
        internal static int NeededOpen(int total, float sharePercent) {
            if (total <= 0) return 0;
            float ask = Clamp(sharePercent, 1f, 100f)
                / 100f;
            int need = (int)Math.Ceiling(total * ask - 0.0001);
            return Math.Max(1, Math.Min(total, need));
        }

        // A roof with at least its share of points open is under the sky.
        internal static bool Open(int openPoints, int total, float sharePercent) {
            return total > 0 && openPoints >= NeededOpen(total, sharePercent);
        }

        // The snow step for one piece this frame. Vanilla leaves every piece alone; Off and heat clear;
        // On builds sky-open pieces up to 1.
        internal static RoofStep Decide(RoofSnowMode mode, bool eligible, bool open, bool heat,
            float snow, bool never, bool startWhite, bool snowing) {
            if (mode == RoofSnowMode.Vanilla || !eligible) return RoofStep.None;
            if (mode == RoofSnowMode.Off || heat) return snow > 0f ? RoofStep.Clear : RoofStep.None;
            if (!open) return RoofStep.None;
            if (never && startWhite) return RoofStep.FirstSnow;
            if (snow >= 1f) return RoofStep.None;
            if (!snowing) return RoofStep.None;
            return RoofStep.BuildUp;
        }

        // Seconds of snow for a full roof: `days` game days, with 1800 seconds when the day length
        // cannot be read; 0 when off.
        internal static float FillSeconds(float days, float dayLengthSec) {
            if (days <= 0f) return 0f;
            return days * (dayLengthSec >= Minute ? dayLengthSec : 1800f);
        }

        // The share of a full roof a stretch of snow makes.
        internal static float Gain(float snowSeconds, float fillSeconds) {
            if (snowSeconds <= 0f) return 0f;
            if (fillSeconds <= 0f) return 1f;
            return snowSeconds / fillSeconds;
        }

        internal static float Owed(float clock, float pieceClock, float most) {
            return Clamp(clock - pieceClock, 0f, Math.Max(0f, most));
        }

        internal static float MostOwed(float checkSeconds) {
            return Math.Max(Minute, 3f * checkSeconds);
        }

        // What to write of the pending snow: the rest up to 1, else nothing under WriteStep.
        internal static float ToWrite(float snow, float pending) {
            if (pending <= 0f) return 0f;
            float room = 1f - snow;
            if (room <= 0f) return 0f;
            if (pending >= room) return room;
            if (pending < WriteStep - 1e-6f) return 0f;
            return pending;
        }

        internal static float MinutesToShow(float fillSeconds) {
            return fillSeconds * Depth / Minute;
        }

        internal static float MinutesToFull(float fillSeconds) {
            return fillSeconds / Minute;
        }

        // Snow above Depth mapped to 0..1, scaled by the share setting.
        internal static float SnowLevel(float snow, float percent) {
            return Clamp01((snow - Depth) / 0.75f) * Clamp(percent, 100f, 200f) / 100f;
        }

        // Pieces to check per second, at least one and at most `most`.
        internal static float Rate(int pieces, float intervalSeconds, float most = 250f) {
            return Math.Min(most, Math.Max(1f, pieces / Math.Max(1f, intervalSeconds)));
        }

        internal static float KeepFor(int seed) {
            return SkyKeepSeconds * (0.75f + 0.5f * ((seed & 1023) / 1023f));
        }

        // The key of the ChangeCell square holding (x, z).
        internal static long Cell(float x, float z) {
            return (long)(int)Math.Floor(x / ChangeCell) << 32 | (uint)(int)Math.Floor(z / ChangeCell);
        }

        internal static long CellAt(float x, float z, int dx, int dz) {
            return (long)((int)Math.Floor(x / ChangeCell) + dx) << 32 | (uint)((int)Math.Floor(z / ChangeCell) + dz);
        }

        internal static float Clamp01(float v) {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        internal static float Clamp(float v, float lo, float hi) {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }
    }
}
