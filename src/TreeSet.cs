using System;
using System.Collections.Generic;

namespace SnowDay
{
    // The published tree-well maps by zone key; never changed once made, so any thread may read it.
    internal sealed class TreeSet
    {
        internal static readonly TreeSet Empty = new TreeSet(new Dictionary<long, byte[]>(), 0);

        private readonly Dictionary<long, byte[]> m_wells;

        internal TreeSet(Dictionary<long, byte[]> wells, int version)
        {
            m_wells = wells;
            Version = version;
        }

        internal int Count => m_wells.Count;
        internal int Version { get; }

        // How open the snow is there: 1 out of any well, 0 at a trunk, between the map's points blended.
        internal float Open(float x, float z)
        {
            int zx = BuildupMath.ZoneOf(x), zz = BuildupMath.ZoneOf(z);
            if (!m_wells.TryGetValue(BuildupMath.Key(zx, zz), out var grid)) return 1f;
            float fx = x - BuildupMath.PointWorld(0, zx), fz = z - BuildupMath.PointWorld(0, zz);
            int i = Math.Min(63, (int)fx), j = Math.Min(63, (int)fz);
            float tx = Math.Min(1f, fx - i), tz = Math.Min(1f, fz - j);
            float a = grid[j * 65 + i] + (grid[j * 65 + i + 1] - grid[j * 65 + i]) * tx;
            float b = grid[(j + 1) * 65 + i] + (grid[(j + 1) * 65 + i + 1] - grid[(j + 1) * 65 + i]) * tx;
            return (a + (b - a) * tz) / 255f;
        }
    }
}
