using System;
using System.Collections.Generic;

namespace SnowDay
{
    // Plain arithmetic for the plow: which grid spots the board covers, which way it is
    // pushing, and when a tally is sent again. No game objects, so it can be tested on
    // its own.
    internal static class PlowMath
    {
        internal struct Spot { internal int I, J; internal float Along, Side; }

        // How far ahead of the body the board's window starts and ends, plowing and shoving.
        internal const float PlowNear = 0.2f, PlowFar = 1.6f;
        internal const float ShoveNear = 0.4f, ShoveFar = 1.9f;

        // Below these the body counts as still.
        internal const float MinG = 0.03f, MinSpeed = 0.3f;

        // How long before a tally is sent again, for the local player and for others.
        internal const float ResendLocal = 0.25f, ResendRemote = 0.6f;

        // The most ops a second, plowing and shoving.
        internal const int MostOpsPerSecond = 20;
        internal const int MostShoveOps = 16;

        // Whether a tally is due to be sent again: only while the body is moving, once
        // the resend time for this player has passed.
        internal static bool SendAgain(float since, bool local, float gNow)
        {
            return gNow >= MinG && since >= (local ? ResendLocal : ResendRemote);
        }

        // Forward by default: crouching turns it around.
        internal static bool Shoves(ShovelSwing normal, bool crouching, bool shoveOn)
        {
            return shoveOn && ((normal == ShovelSwing.Shove) != crouching);
        }

        internal static bool Crouched(bool toggled, bool pose) { return toggled || pose; }

        // Whether the body's velocity goes along its facing by at least 0.3.
        internal static bool MovingForward(float vx, float vz, float fx, float fz)
        {
            double n = Math.Sqrt(fx * fx + fz * fz);
            if (n < 1e-6) return false;
            return (vx * fx + vz * fz) / n >= MinSpeed;
        }

        // Which end of the board goes first: the clearly wider end when the widths differ
        // by more than 15 % of the larger, else the deeper end.
        internal static int BladeEnd(float min, float max, float widthAtMin, float widthAtMax)
        {
            if (widthAtMin > 0f && widthAtMax > 0f
                && Math.Abs(widthAtMax - widthAtMin) > 0.15f * Math.Max(widthAtMax, widthAtMin))
                return widthAtMax > widthAtMin ? 1 : -1;
            return Math.Abs(max) >= Math.Abs(min) ? 1 : -1;
        }

        internal static float CubicMetres(float g, float scale) { return PushMath.CubicMetres(g, scale); }

        // The grid spots the window covers, inclusive at both ends of the along interval,
        // whose squares the blade's band reaches; written into the caller's list when one
        // is given, nearest first.
        internal static List<Spot> Window(float px, float pz, float fx, float fz,
            float width, float near, float far, float scale, float ox, float oz)
        {
            return Window(px, pz, fx, fz, width, near, far, scale, ox, oz, new List<Spot>());
        }
        internal static List<Spot> Window(float px, float pz, float fx, float fz,
            float width, float near, float far, float scale, float ox, float oz,
            List<Spot> list)
        {
            list.Clear();
            double n = Math.Sqrt(fx * fx + fz * fz);
            if (n < 1e-6 || scale <= 0f || far < near) return list;
            float dx = (float)(fx / n), dz = (float)(fz / n);   // along, with the push
            float half = Math.Max(0f, width) * 0.5f + scale * 0.5f;  // the blade's band
            float reach = Math.Max(Math.Abs(far), Math.Abs(near)) + half + scale;
            int i0 = (int)Math.Floor((px - reach - ox) / scale), i1 = (int)Math.Ceiling((px + reach - ox) / scale);
            int j0 = (int)Math.Floor((pz - reach - oz) / scale), j1 = (int)Math.Ceiling((pz + reach - oz) / scale);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    float x = ox + i * scale - px, z = oz + j * scale - pz;
                    float along = x * dx + z * dz, side = z * dx - x * dz;
                    if (along < near - 0.0001f || along > far + 0.0001f || Math.Abs(side) > half + 0.0001f) continue;
                    list.Add(new Spot { I = i, J = j, Along = along, Side = side });
                }
            // What the blade reaches first: nearest along, then nearest the middle.
            list.Sort(Nearer);
            return list;
        }

        static readonly System.Comparison<Spot> Nearer = delegate(Spot a, Spot b)
        {
            return a.Along == b.Along ? Math.Abs(a.Side).CompareTo(Math.Abs(b.Side)) : a.Along.CompareTo(b.Along);
        };

        // The spot index of a world coordinate: the nearest grid centre.
        internal static int Index(float w, float origin, float scale)
        {
            return (int)Math.Floor((w - origin) / scale + 0.5f);
        }
    }
}
