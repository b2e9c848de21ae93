// Stand-in for UnityEngine's physics: colliders answer queries by their world boxes (axis-aligned bounds
// of their shape under the transform), a ray or sphere meets a non-convex mesh collider's triangles, the layers are the game's,
// and the ray, sphere, box and capsule queries test those boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Raycast, SphereCast and Linecast all go through Cast, which runs Hit on each enabled
    /// collider that All passes by layer mask and trigger rule, then sorts the hits nearest first.
    /// The NonAlloc forms copy as many sorted hits as the caller's array holds and return that
    /// count. The overlap queries filter the same collider set.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds Local => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds
        {
            get
            {
                Bounds l = Local, b = new Bounds(transform.TransformPoint(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(l.center + Vector3.Scale(l.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        /// <summary>
        /// Unity gives the nearest point on the collider's own shape; this stub gives it on the
        /// world box, so near a sphere's or capsule's rounded edge the two differ.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float max) => Physics.Hit(this, ray.origin, ray.direction, 0f, max, out hit);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        internal override Bounds Local => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        internal override Bounds Local => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        internal override Bounds Local => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds Local => sharedMesh != null ? sharedMesh.bounds : base.Local;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class PhysicsMaterial : Object { }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        /// <summary>
        /// Unity gives the hit rigidbody's transform when there is one; this stub always gives the
        /// collider's own.
        /// </summary>
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
                "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
                "hitbox", "character_noenv", "vehicle", "", "", "", "smoke", "viewblock", "character_net", "weapon",
                "blocker", "pathblocker", "Hidden", "skybox" };
            for (int i = 0; i < names.Length; i++) s_names[i] = names[i];
        }
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();
        public const int DefaultRaycastLayers = -5;

        /// <summary>
        /// With UseGlobal, triggers are left out here; Unity's default (Physics.queriesHitTriggers
        /// is true) includes them.
        /// </summary>
        private static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q)
            => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || q == QueryTriggerInteraction.Collide));

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) s_ignored.Add((a, b)); else s_ignored.Remove((a, b));
        }
        /// <summary>
        /// Always false here, unlike Unity, which reads the layer collision matrix.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int a, int b) => false;

        /// <summary>A ray (a sphere when radius > 0) against one collider's world box.</summary>
        internal static bool Hit(Collider c, Vector3 origin, Vector3 dir, float radius, float max, out RaycastHit hit)
        {
            hit = default;
            dir = dir.normalized;
            Bounds b = c.bounds;
            // Unity sweeps the real sphere; here the box grows by the radius on every side, so its
            // corners are met early.
            b.Expand(radius * 2f);
            float tMin = 0f, tMax = max;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i]) return false;
                    continue;
                }
                float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (c is MeshCollider m && !m.convex && m.sharedMesh != null) return HitMesh(m, origin, dir, radius, max, out hit);
            if (axis < 0) return false; // starts inside: Unity reports no hit for a ray that begins inside
            Vector3 n = Vector3.zero;
            n[axis] = dir[axis] > 0f ? -1f : 1f;
            hit = new RaycastHit { collider = c, distance = tMin, point = origin + dir * tMin - n * radius, normal = n };
            return true;
        }

        /// <summary>A ray against a mesh collider's triangles (Möller–Trumbore), the nearest one hit; a sphere meets
        /// each triangle moved towards it by its radius.</summary>
        private static bool HitMesh(MeshCollider c, Vector3 origin, Vector3 dir, float radius, float max, out RaycastHit hit)
        {
            hit = default;
            Vector3[] v = c.sharedMesh.m_vertices;
            int[] t = c.sharedMesh.m_triangles;
            // the ray in the mesh's own space: its distances stay the world's
            Vector3 o = c.transform.InverseTransformPoint(origin), l = c.transform.InverseTransformPoint(origin + dir) - o;
            float best = max, r = radius * l.magnitude;
            Vector3 near = Vector3.zero;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], e1 = v[t[i + 1]] - a, e2 = v[t[i + 2]] - a, q = Vector3.Cross(l, e2), toward = Vector3.Cross(e1, e2);
                // The normal is turned to face the ray, so both sides of a triangle are hit,
                // whereas Unity misses back faces by default.
                if (Vector3.Dot(toward, l) > 0f) toward = -toward;
                if (r > 0f) a += toward.normalized * r;
                float det = Vector3.Dot(e1, q);
                if (Mathf.Abs(det) < 1e-8f) continue;
                Vector3 s = o - a, x = Vector3.Cross(s, e1);
                float u = Vector3.Dot(s, q) / det, w = Vector3.Dot(l, x) / det, d = Vector3.Dot(e2, x) / det;
                if (u < 0f || w < 0f || u + w > 1f || d < 0f || d > best) continue;
                best = d;
                near = toward.normalized;
            }
            if (near == Vector3.zero) return false;
            Vector3 n = c.transform.TransformDirection(near);
            hit = new RaycastHit { collider = c, distance = best, point = origin + dir * best - n * radius, normal = n };
            return true;
        }

        private static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in All(mask, q))
                if (Hit(c, origin, dir, radius, max, out RaycastHit h)) hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 dir, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, dir, max, mask, q).Length > 0;
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = Cast(origin, 0f, dir, max, mask, q);
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max, int mask)
            => Raycast(origin, dir, out hit, max, mask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers)
            => Raycast(ray.origin, ray.direction, out hit, max, mask);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 dir, RaycastHit[] results, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, 0f, dir, max, mask, q), results);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(a, b - a, out hit, (b - a).magnitude, mask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = Cast(origin, radius, dir, max, mask, q);
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float max, int mask)
            => SphereCast(origin, radius, dir, out hit, max, mask, QueryTriggerInteraction.UseGlobal);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 dir, RaycastHit[] results, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, radius, dir, max, mask, q), results);

        /// <summary>
        /// Unity tests the real shapes; these overlaps compare world boxes, and a rotated box or a
        /// capsule first becomes its axis-aligned box.
        /// </summary>
        private static int Overlap(Bounds area, Collider[] results, int mask, QueryTriggerInteraction q)
            => Fill(All(mask, q).Where(c => c.bounds.Intersects(area)).ToArray(), results);
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(All(mask, q).Where(c => c.bounds.SqrDistance(p) <= r * r).ToArray(), results);
        public static int OverlapBoxNonAlloc(Vector3 centre, Vector3 halfExtents, Collider[] results, Quaternion rot, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Bounds box = new Bounds(centre, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(centre + rot * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return Overlap(box, results, mask, q);
        }
        public static int OverlapCapsuleNonAlloc(Vector3 a, Vector3 b, float r, Collider[] results, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Bounds box = new Bounds(a, Vector3.one * r * 2f);
            box.Encapsulate(new Bounds(b, Vector3.one * r * 2f));
            return Overlap(box, results, mask, q);
        }
    }
}
