using System;
using System.Collections.Generic;
using UnityEngine;

namespace SnowDay
{
    // ===================================================================
    // Packing and reading of snow edits sent between client and server.
    // An edit is one byte for the op, then the centre (vector3), the
    // radius and the strength (floats), then the direction for ops that
    // have one. A smooth adds the voxels the client changed, each packed
    // into three bytes (two for its id, one for its band).
    // ===================================================================
    internal static class SnowWire
    {
        internal const int EditBytes      = sizeof(byte) + sizeof(float) * 5;
        internal const int FlattenBytes   = SnowWire.EditBytes + sizeof(float) * 3;
        // The direction, where the volume cares about it.
        internal const int DirectedBytes  = SnowWire.EditBytes + sizeof(float) * 3;
        internal const int SmoothBytes    = SnowWire.EditBytes + sizeof(int);
        // The largest radius a Clear may have.
        internal const float MostClearRadius = 256f;
        internal const float PartRadius = 3f;

        internal static ZPackage Edit(VolumeOp op, Vector3 centre, float radius, float strength)
        {
        	return SnowWire.Edit(op, centre, radius, strength, Vector3.up);
        }

        internal static ZPackage Edit(VolumeOp op, Vector3 centre, float radius, float strength,
            Vector3 normal)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)op);
            pkg.Write(centre);
            pkg.Write(radius);
            pkg.Write(strength);
            if (SnowVoxel.Directed(op)) pkg.Write(normal);
            return pkg;
        }

        internal static bool ReadEdit(ZPackage pkg, float mostRadius,
            out VolumeOp op, out Vector3 centre, out float radius, out float strength)
        {
        	Vector3 normal;
        	return ReadEdit(pkg, mostRadius, out op, out centre, out radius, out strength, out normal);
        }

        internal static bool ReadEdit(ZPackage pkg, float mostRadius,
            out VolumeOp op, out Vector3 centre, out float radius, out float strength,
            out Vector3 normal)
        {
        	int[] changes;
        	return ReadEdit(pkg, mostRadius, out op, out centre, out radius, out strength, out normal, out changes);
        }

        // Splits a chunk's changes by octant: each octant that holds any
        // change becomes one part, with a point inside that octant and the
        // changes that fall in it, in octant order.
        internal static List<KeyValuePair<Vector3, int[]>> Parts(
            int cx, int cy, int cz, int[] changes)
        {
            List<int>[] groups = new List<int>[8];
            foreach (int change in changes)
            {
                int i = change & 65535;
                int lx = i % SnowVoxel.N;
                int ly = i / (SnowVoxel.N * SnowVoxel.N);
                int lz = i / SnowVoxel.N % SnowVoxel.N;
                int mid = 8;
                int group = (lx >= mid ? 1 : 0) + (ly >= mid ? 2 : 0) + (lz >= mid ? 4 : 0);
                List<int> bucket = groups[group];
                if (bucket == null) { bucket = new List<int>(); groups[group] = bucket; }
                bucket.Add(change);
            }
            List<KeyValuePair<Vector3, int[]>> parts =
                new List<KeyValuePair<Vector3, int[]>>();
            float half = 4f;
            float pull = 1.75f;
            for (int g = 0; g < 8; g++)
            {
                List<int> bucket = groups[g];
                if (bucket == null) continue;
                Vector3 at = new Vector3(cx * SnowVoxel.ChunkSize + (((g & 1) != 0) ? half : 0f) + pull,
                    cy * SnowVoxel.ChunkSize + (((g & 2) != 0) ? half : 0f) + pull,
                    cz * SnowVoxel.ChunkSize + (((g & 4) != 0) ? half : 0f) + pull);
                parts.Add(new KeyValuePair<Vector3, int[]>(at, bucket.ToArray()));
            }
            return parts;
        }

        internal static ZPackage Smooth(Vector3 centre, float radius, float strength, int[] changes)
        {
            ZPackage pkg = SnowWire.Edit(VolumeOp.Smooth, centre, radius, strength);
            byte[] blob = new byte[changes.Length * 3];
            for (int n = 0; n < changes.Length; n++)
            {
                blob[n * 3] = (byte)(changes[n] & 0xFF);
                blob[n * 3 + 1] = (byte)((changes[n] >> 8) & 0xFF);
                blob[n * 3 + 2] = (byte)((changes[n] >> 16) & 0xFF);
            }
            pkg.Write(blob);
            return pkg;
        }

        // Reads an edit back and checks it: a known op; a finite unit
        // direction where the op has one (level unless it flattens); a
        // finite centre; a radius above zero and no bigger than allowed;
        // a strength in (0;1]; and, for a smooth, a byte block of whole
        // 3-byte changes with every id in range.
        internal static bool ReadEdit(ZPackage pkg, float mostRadius,
            out VolumeOp op, out Vector3 centre, out float radius, out float strength,
            out Vector3 normal, out int[] changes)
        {
            normal = Vector3.up;
            changes = null;
            op = (VolumeOp)pkg.ReadByte();
            centre = pkg.ReadVector3();
            radius = pkg.ReadSingle();
            strength = pkg.ReadSingle();
            if (!SnowVoxel.Known(op)) return false;
            if (SnowVoxel.Directed(op))
            {
                normal = pkg.ReadVector3();
                if (!SnowWire.Finite(normal)) return false;
                float len = Mathf.Sqrt(normal.x * normal.x + normal.y * normal.y
                    + normal.z * normal.z);
                if (len < 0.99f || len > 1.01f) return false;
                if (op != VolumeOp.Flatten && normal.y != 0f) return false;
            }
            if (!SnowWire.Finite(centre)) return false;
            if (float.IsNaN(radius) || radius <= 0f
                || radius > (op == VolumeOp.Clear ? SnowWire.MostClearRadius : mostRadius)) return false;
            if (float.IsNaN(strength) || strength <= 0f || strength > 1f) return false;
            if (op == VolumeOp.Smooth)
            {
                byte[] blob;
                try { blob = pkg.ReadByteArray(); }
                catch (Exception) { return false; }
                if (blob == null || blob.Length % 3 != 0
                    || blob.Length / 3 > SnowVoxel.Count) return false;
                changes = new int[blob.Length / 3];
                for (int n = 0; n < changes.Length; n++)
                {
                    int id = blob[n * 3] | (blob[n * 3 + 1] << 8);
                    if (id >= SnowVoxel.Count) return false;
                    changes[n] = id | (blob[n * 3 + 2] << 16);
                }
            }
            return true;
        }

        // Vector3 takes floats, which can be NaN or Infinity off the wire.
        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        // Wraps a merged blob for sending.
        internal static ZPackage Merge(byte[] blob)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(blob);
            return pkg;
        }
    }
}
