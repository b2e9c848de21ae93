/*
 * Builds a static index of the loaded meshes and box colliders, sorted by name into door frames,
 * door leaves, festive decor, native trees, wet surfaces and railings, and uses it to place
 * holiday props. RefreshIndex has to run before TryDoor, DressDoor, NativeTreePresent or TryTree,
 * because all of them read the shared lists and the entrance array it fills. TryDoor turns an
 * entrance into a DoorSite, which holds the opening's floor point, outward direction, width,
 * height and seed. DressDoor then raycasts for wall beside the opening to hang a wreath, and
 * gathers straight railing spans for up to two garlands. TryTree probes rings around the main
 * entrance and then the ship for flat, dry and uncluttered ground.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace SnowDay
{
    internal static class Placement
    {
        /// <summary>
        /// Meshes named as door frames; TryDoor merges the ones that fit an opening to measure it.
        /// </summary>
        static readonly List<MeshRenderer> frames = new();
        /// <summary>
        /// Meshes whose direct parent is named as a fire exit door, used when no frame fits.
        /// </summary>
        static readonly List<MeshRenderer> leaves = new();
        /// <summary>
        /// Every enabled mesh under a festive-named object; OccupiedByFestive tests new placements
        /// against these so they keep clear of existing decor.
        /// </summary>
        static readonly List<MeshRenderer> festive = new();
        static readonly List<MeshRenderer> nativeTrees = new();
        static readonly List<MeshRenderer> wetSurfaces = new();
        static readonly List<MeshRenderer> railMeshes = new();
        static readonly List<BoxCollider> railBoxes = new();
        /// <summary>
        /// Replaced on every refresh and never null, so loops over it need no null check on the
        /// array itself.
        /// </summary>
        static EntranceTeleport[] entrances = Array.Empty<EntranceTeleport>();

        /// <summary>
        /// Mask for every ray and overlap here: the default layers minus players, enemies, props
        /// and the listed UI-like layers, so probes hit level geometry.
        /// </summary>
        static readonly int fixedLayers = Physics.DefaultRaycastLayers & ~LayerMask.GetMask("Player", "Enemies", "Props", "PlayerRagdoll", "ScanNode", "MapRadar", "UI");
        /// <summary>
        /// Reused result buffer for the overlap in TreeFits; a completely full buffer is treated as
        /// too crowded.
        /// </summary>
        static readonly Collider[] treeSpace = new Collider[64];
        static readonly List<GameObject> sceneRoots = new();
        /// <summary>
        /// Two end points of one garland.
        /// </summary>
        readonly struct Span
        {
            internal readonly Vector3 A, B;
            internal Vector3 Middle => (A + B) * 0.5f;
            internal Span(Vector3 a, Vector3 b) { A = a; B = b; }
        }
        static bool Has(string text, string part) => text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// Objects whose names start with either prefix are skipped during indexing and mounting,
        /// so props already placed under such names are not measured or hung on.
        /// </summary>
        static bool OwnObject(Transform t) => t.name.StartsWith("SnowDay", StringComparison.OrdinalIgnoreCase) || t.name.StartsWith("Snow Day", StringComparison.OrdinalIgnoreCase);
        static bool FestiveName(string name) => Has(name, "xmas") || Has(name, "christmas") || Has(name, "wreath") || Has(name, "garland");
        /// <summary>
        /// A bare "water" counts unless it is part of tidewater, watertower or waterdam:
        /// "Water_Plane" is wet, "WaterTower_01" is not.
        /// </summary>
        static bool WetName(string name) => Has(name, "puddle") || Has(name, "ocean") || Has(name, "quicksand") || Has(name, "TideWater_Outside") ||
            (Has(name, "water") && !Has(name, "tidewater") && !Has(name, "watertower") && !Has(name, "waterdam"));
        /// <summary>
        /// "TrainRail" contains "rail" but is rejected because it also contains "train".
        /// </summary>
        static bool RailName(string s) => (Has(s, "rail") || Has(s, "banister") || Has(s, "balustrade")) && !Has(s, "train") && !Has(s, "railroad") && !Has(s, "crane");
        internal static void ClearIndex()
        {
            frames.Clear(); leaves.Clear(); festive.Clear(); nativeTrees.Clear(); wetSurfaces.Clear(); railMeshes.Clear(); railBoxes.Clear(); sceneRoots.Clear();
            Array.Clear(treeSpace, 0, treeSpace.Length);
            entrances = Array.Empty<EntranceTeleport>();
        }
        internal static void RefreshIndex()
        {
            // The index is rebuilt from nothing each time, so objects that were removed since the
            // last refresh drop out.
            ClearIndex(); entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            foreach (var mesh in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
            {
                if (!mesh.enabled) continue;
                Transform t = mesh.transform; bool owned = false, festiveAncestor = false, native = false;
                // Walks from the mesh itself up to the scene root. Any festive name on the way
                // flags the mesh, and an own-prefix object stops the walk and discards the mesh.
                for (Transform up = t; up; up = up.parent)
                {
                    if (OwnObject(up)) { owned = true; break; }
                    if (FestiveName(up.name)) festiveAncestor = true;
                    if (Has(up.name, "xmastree") || Has(up.name, "christmastree") || Has(up.name, "christmas tree") || Has(up.name, "xmas_tree")) native = true;
                }
                if (owned) continue;
                // Festive meshes are not classified any further, so a decorated frame or railing
                // is never measured or hung on.
                if (festiveAncestor) { festive.Add(mesh); if (native) nativeTrees.Add(mesh); continue; }
                string n = mesh.name;
                // Frames and leaves are exclusive, but the wet and rail tests run independently,
                // so one mesh can land in several lists.
                if (Has(n, "doorframe") || Has(n, "door_frame") || Has(n, "door frame") || Has(n, "doorjamb") || Has(n, "doortrim")) frames.Add(mesh);
                else if (t.parent && Has(t.parent.name, "fireexitdoor")) leaves.Add(mesh);
                if (WetName(n)) wetSurfaces.Add(mesh);
                if (RailName(n) || (t.parent && RailName(t.parent.name))) railMeshes.Add(mesh);
            }
            foreach (var box in UnityEngine.Object.FindObjectsOfType<BoxCollider>())
            {
                // Only enabled, solid boxes that have no rigidbody are kept.
                if (!box.enabled || box.isTrigger || box.attachedRigidbody) continue;
                for (Transform up = box.transform; up; up = up.parent)
                {
                    // The first own-prefix or festive ancestor ends the search, so rail names
                    // above it do not count. Catwalk boxes are treated as railings too.
                    if (OwnObject(up) || FestiveName(up.name)) break;
                    if (RailName(up.name) || Has(up.name, "catwalk")) { railBoxes.Add(box); break; }
                }
            }
        }

        /// <summary>
        /// Transforms the eight corners of the renderer's local bounds into world space and
        /// rewrites each relative to center in a (right, up, front) frame. The result is an
        /// axis-aligned box with x across the opening, y height from center and z depth along
        /// front. Example: a corner at center plus 1 right and 2 up becomes (1, 2, 0).
        /// </summary>
        static Bounds Project(MeshRenderer r, Vector3 center, Vector3 right, Vector3 front)
        {
            Bounds bounds = r.localBounds; Bounds b = new(); bool first = true;
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i pick the corner's signs; i = 5 (binary 101) gives (1,
                // -1, 1).
                Vector3 corner = new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                Vector3 d = r.transform.TransformPoint(bounds.center + Vector3.Scale(corner, bounds.extents)) - center;
                Vector3 p = new(Vector3.Dot(d, right), d.y, Vector3.Dot(d, front));
                // The first corner seeds a zero-size box, so the origin is not accidentally
                // included.
                if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
            }
            return b;
        }
        /// <summary>
        /// A piece belongs to the opening if its center is within 0.53 of the door plane, within
        /// 0.75 vertically of center and within 0.57 widths sideways. It also has to be at most
        /// 1.35 widths wide, 0.63 to 1.36 heights tall and under 1.5 deep. Example with w = 2 and h
        /// = 3: |x| &lt; 1.14, width ≤ 2.7, height 1.89 to 4.08.
        /// </summary>
        static bool Fits(Bounds b, float w, float h) =>
            Mathf.Abs(b.center.z) < 0.53f && Mathf.Abs(b.center.y) < 0.75f && Mathf.Abs(b.center.x) < w * 0.57f &&
            b.size.x <= w * 1.35f && b.size.y >= h * 0.63f && b.size.y <= h * 1.36f && b.size.z < 1.5f;

        /// <summary>
        /// Polynomial hash with multiplier 31 over the moon name's characters, the seed and the
        /// position rounded to tenths. The same door on the same moon therefore always gets the
        /// same seed. unchecked lets overflow wrap, and a null moon hashes like an empty one.
        /// </summary>
        internal static int StableSeed(string moon, int seed, Vector3 location)
        {
            unchecked
            {
                int hash = 17;
                string safeMoon = moon ?? "";
                for (int i = 0; i < safeMoon.Length; i++)
                {
                    hash = hash * 31 + safeMoon[i];
                }
                hash = hash * 31 + seed;
                hash = hash * 31 + Mathf.RoundToInt(location.x * 10f);
                hash = hash * 31 + Mathf.RoundToInt(location.y * 10f);
                return hash * 31 + Mathf.RoundToInt(location.z * 10f);
            }
        }

        /// <summary>
        /// Measures an entrance's opening. It first tries the entrance's box collider, otherwise a
        /// default opening around the entrance point. It then refines the result with fitting frame
        /// meshes, else the largest fitting door leaf, else the collider alone. It fails if the
        /// entrance is inactive or has no entrance point.
        /// </summary>
        internal static bool TryDoor(EntranceTeleport e, string moon, int mapSeed, out DoorSite site)
        {
            site = default;
            if (!e || !e.isActiveAndEnabled) return false;
            BoxCollider col = e.GetComponent<BoxCollider>();
            if (!col) col = e.GetComponentInChildren<BoxCollider>();
            Transform point = e.entrancePoint;
            if (!point) return false;

            Transform dt = col ? col.transform : e.transform;
            Vector3 c = col ? dt.TransformPoint(col.center) : e.transform.position,
                    size = col ? col.size : Vector3.one;
            Vector3 cx = dt.TransformVector(Vector3.right * size.x),
                    cy = dt.TransformVector(Vector3.up * size.y),
                    cz = dt.TransformVector(Vector3.forward * size.z);
            // The shorter of the box's x and z edges is taken as the doorway's depth, and its
            // flattened direction becomes the opening's normal.
            Vector3 depthEdge = cx.sqrMagnitude < cz.sqrMagnitude ? cx : cz;
            Vector3 normal = Vector3.ProjectOnPlane(depthEdge, Vector3.up).normalized;
            Vector3 toPoint = Vector3.ProjectOnPlane(point.position - c, Vector3.up);
            if (toPoint.sqrMagnitude < 0.01f) toPoint = Vector3.ProjectOnPlane(point.forward, Vector3.up);
            // The normal is turned to point toward the entrance point. If that point sits on the
            // center, the point's own forward direction decides instead.
            if (Vector3.Dot(normal, toPoint) < 0) normal = -normal;
            Vector3 across = Vector3.Cross(Vector3.up, normal);
            // Projecting both horizontal box edges onto the across-axis measures the width
            // correctly even when the box is rotated about the vertical.
            float width = Mathf.Abs(Vector3.Dot(cx, across)) +
                          Mathf.Abs(Vector3.Dot(cz, across));
            float height = Mathf.Abs(cy.y);
            // The box is accepted as the opening if it is 1 to 7 tall and 0.65 to 7 wide, its
            // depth edge is below max(0.85, 0.68 × width), and its up edge is within about 41° of
            // vertical.
            bool collider = col && height > 1f && height < 7f && width is > 0.65f and < 7f &&
                            depthEdge.magnitude < Mathf.Max(0.85f, width * 0.68f) &&
                            Mathf.Abs(Vector3.Dot(cy.normalized, Vector3.up)) > 0.75f;
            if (!collider)
            {
                // Without a usable box collider, derive the opening from the entrance point.
                if (toPoint.sqrMagnitude < 0.02f) return false;
                normal = toPoint.normalized;
                across = Vector3.Cross(Vector3.up, normal);
                // Fallback center: the entrance's horizontal position, 1.4 above the entrance
                // point, with an assumed 3.2 by 2.9 opening.
                c = new Vector3(e.transform.position.x, point.position.y + 1.4f, e.transform.position.z);
                width = 3.2f; height = 2.9f;
            }

            // All fitting frame meshes within 5 units merge into one box that spans the whole
            // frame.
            Bounds frameBounds = default; bool any = false;
            foreach (var mesh in frames)
                if (Nearby(mesh, c, 5f))
                {
                    Bounds b = Project(mesh, c, across, normal);
                    if (Fits(b, width, height)) { if (!any) { frameBounds = b; any = true; } else frameBounds.Encapsulate(b); }
                }
            Vector3 baseFloor = default; float best = 0;
            Bounds leaf = default;
            foreach (var mesh in leaves)
                if (Nearby(mesh, c, 5f))
                {
                    Bounds b = Project(mesh, c, across, normal);
                    // The best leaf is the largest-area fitting one that is at least 0.65 widths
                    // wide.
                    if (Fits(b, width, height) && b.size.x >= width * 0.65f && b.size.x * b.size.y > best)
                    { leaf = b; best = b.size.x * b.size.y; }
                }
            // Frames win if their merged width is at least 0.77 collider widths (1 with the
            // fallback) and below 1.36 widths. For width 2 that means 1.54 to 2.72. The floor goes
            // at the frame's bottom center, on its outward face.
            if (any && frameBounds.size.x >= (collider ? width * 0.77f : 1f) &&
                frameBounds.size.x < width * 1.36f)
            {
                baseFloor = c + across * frameBounds.center.x + Vector3.up * frameBounds.min.y + normal * frameBounds.max.z;
                width = frameBounds.size.x; height = frameBounds.size.y;
            }
            else if (best > 0)
            {
                // Height comes from the leaf. Width stays the collider's unless the fallback is in
                // use, in which case it becomes the leaf width plus 0.12. The floor is nudged
                // outward by 0.08, or by a quarter of the depth edge if that is smaller.
                height = leaf.size.y; if (!collider) width = leaf.size.x + 0.12f;
                baseFloor = c + across * leaf.center.x + Vector3.up * leaf.min.y +
                            normal * Mathf.Min(0.08f, depthEdge.magnitude * 0.25f);
            }
            else
            {
                // A zero normal, which happens when the depth edge has no horizontal part, is
                // rejected here.
                if (!collider || normal.sqrMagnitude < 0.8f) return false;
                baseFloor = c - Vector3.up * (height * 0.5f);
                float drop = point.position.y - baseFloor.y;
                // If the box bottom is within 0.35 of the entrance point's height, the floor snaps
                // to that point and the height absorbs the change. Example: a bottom 0.2 below the
                // point raises the floor by 0.2 and cuts the height by 0.2, so the top stays put.
                if (Mathf.Abs(drop) < 0.35f) { height -= drop; baseFloor.y = point.position.y; }
                baseFloor += normal * Mathf.Min(0.08f, depthEdge.magnitude * 0.25f);
            }

            // Exits also mix in the map seed, while building entrances add a constant; StableSeed
            // then mixes in the moon and position.
            int doorId = unchecked(e.entranceId * 397 + (e.isEntranceToBuilding ? 3 : mapSeed * 31 + 7));
            site = new DoorSite(baseFloor, normal, width, height, StableSeed(moon, doorId, e.transform.position));
            return true;
        }

        /// <summary>
        /// SqrDistance is zero when the point lies inside the world bounds, so overlapping meshes
        /// always count.
        /// </summary>
        static bool Nearby(MeshRenderer mesh, Vector3 point, float radius) =>
            mesh && mesh.enabled && mesh.gameObject.activeInHierarchy && mesh.bounds.SqrDistance(point) < radius * radius;

        static bool OccupiedByFestive(Vector3 point, float radius)
        {
            foreach (var mesh in festive)
                if (Nearby(mesh, point, radius)) return true;
            return false;
        }

        internal static void DressDoor(HolidayProps props, Transform root, EntranceTeleport e, DoorSite site)
        {
            // Horizontal axis across the opening, which DressDoor uses to reach the walls on
            // either side.
            Vector3 right = Vector3.Cross(Vector3.up, site.Front);

            // The seed's low bit picks the first side to try; the loop flips hSide for the single
            // retry on the other side.
            float hSide = (site.Seed & 1) == 0 ? 1f : -1f;
            for (int attempt = 0; attempt < 2; attempt++, hSide = -hSide)
            {
                // Probe height is min(2.1, 0.71 × height), offset half the width plus 0.69 past
                // the edge. For width 2 and height 3 that is 2.1 up and 1.69 sideways.
                Vector3 wall = site.Floor + Vector3.up * Mathf.Min(2.1f, site.Height * 0.71f) + right * (hSide * (site.Width * 0.5f + 0.69f));
                // The wall must be hit at the spot and 0.31 to either side, with the two flanking
                // hits within 0.13 along front so the surface is nearly flat. The spot must also
                // be clear of decor and more than 1.6 from any other entrance. The wreath then
                // sits 0.065 proud of the hit.
                if (MountPoint(wall, site.Front, out Vector3 wreath) && !OccupiedByFestive(wreath, 1f) &&
                    MountPoint(wall - right * 0.31f, site.Front, out Vector3 left) &&
                    MountPoint(wall + right * 0.31f, site.Front, out Vector3 rightPoint) &&
                    Mathf.Abs(Vector3.Dot(left - rightPoint, site.Front)) <= 0.13f &&
                    !NearOtherDoor(wreath, e, 1.6f))
                { props.Wreath(root, wreath + site.Front * 0.065f, site.Front, site.Seed); break; }
            }

            var spans = new List<Span>();
            foreach (var mesh in railMeshes)
            {
                // Only railings within 9 units (81 is 9 squared) are tried, and meshes under a
                // rigidbody are skipped.
                if (!Nearby(mesh, site.Floor, 9f) || mesh.GetComponentInParent<Rigidbody>()) continue;
                TrySpan(mesh.transform, mesh.localBounds, site, spans);
            }
            foreach (var box in railBoxes)
            {
                if (!box || !box.enabled || !box.gameObject.activeInHierarchy || box.bounds.SqrDistance(site.Floor) > 81f) continue;
                TrySpan(box.transform, new Bounds(box.center, box.size), site, spans);
            }
            // Nearest midpoint first; exact ties fall back to start coordinates, so equal-distance
            // spans always sort into the same order.
            spans.Sort((a, b) =>
            {
                int distance = (a.Middle - site.Floor).sqrMagnitude.CompareTo((b.Middle - site.Floor).sqrMagnitude);
                if (distance != 0) return distance;
                int x = a.A.x.CompareTo(b.A.x); if (x != 0) return x;
                int z = a.A.z.CompareTo(b.A.z); return z != 0 ? z : a.A.y.CompareTo(b.A.y);
            });
            int placed = 0; Span previous = default;
            foreach (var span in spans)
            {
                // The second garland must keep 0.75 from the first span at its ends and its
                // middle, so two overlapping rail pieces do not both get one.
                if (placed > 0 && (NearSpan(span.A, previous) || NearSpan(span.Middle, previous) || NearSpan(span.B, previous))) continue;
                // A span whose midpoint is nearer another entrance is left to that entrance. Each
                // garland's seed is offset by 397 per placement.
                if (OtherDoorCloser(span.Middle, e) || OccupiedByFestive(span.Middle, 1.30f) ||
                    OccupiedByFestive(span.A, 0.6f) || OccupiedByFestive(span.B, 0.6f)) continue;
                props.Garland(root, span.A, span.B, site.Seed + placed * 397);
                if (++placed == 2) break;
                previous = span;
            }
        }

        /// <summary>
        /// Casts back toward the wall from 0.58 in front of near over 1.35, so surfaces from 0.58
        /// ahead to 0.77 behind near are found. The hit must face front within about 37°, have no
        /// rigidbody, and not belong to a named fixture, decor or an own-prefix object.
        /// </summary>
        static bool MountPoint(Vector3 near, Vector3 front, out Vector3 at)
        {
            at = default;
            if (!Physics.Raycast(near + front * 0.58f, -front, out RaycastHit hit, 1.35f, fixedLayers, QueryTriggerInteraction.Ignore) ||
                Vector3.Dot(hit.normal, front) < 0.8f || hit.collider.attachedRigidbody) return false;
            for (Transform t = hit.collider.transform; t; t = t.parent)
                if (Has(t.name, "ladder") || Has(t.name, "glass") || Has(t.name, "sign") || Has(t.name, "lever") ||
                    Has(t.name, "terminal") || Has(t.name, "switch") || FestiveName(t.name) || OwnObject(t)) return false;
            at = hit.point;
            return true;
        }

        /// <summary>
        /// With own null every active entrance counts, which TryTree relies on.
        /// </summary>
        static bool NearOtherDoor(Vector3 pos, EntranceTeleport own, float radius)
        {
            foreach (var other in entrances)
                if (other && other != own && other.isActiveAndEnabled &&
                    (other.transform.position - pos).sqrMagnitude < radius * radius) return true;
            return false;
        }
        static bool OtherDoorCloser(Vector3 point, EntranceTeleport owner)
        {
            float own = (point - owner.transform.position).sqrMagnitude;
            foreach (var other in entrances)
                if (other && other != owner && other.isActiveAndEnabled)
                {
                    float d = (point - other.transform.position).sqrMagnitude;
                    // Ties go to the lower entranceId, so exactly one entrance claims a span that
                    // is equally far from two.
                    if (d < own || (d == own && other.entranceId < owner.entranceId)) return true;
                }
            return false;
        }
        static bool NearSpan(Vector3 p, Span s)
        {
            Vector3 seg = s.B - s.A;
            // Closest point on the segment, with the parameter clamped to its ends. Spans from
            // TrySpan are at least 1.12 long, so the division is nonzero.
            Vector3 q = s.A + seg * Mathf.Clamp01(Vector3.Dot(seg, p - s.A) / seg.sqrMagnitude);
            return (p - q).sqrMagnitude < 0.75f * 0.75f;
        }

        static void TrySpan(Transform t, Bounds local, DoorSite door, List<Span> result)
        {
            Vector3 center = t.TransformPoint(local.center), ax = t.TransformVector(Vector3.right * local.size.x),
                ay = t.TransformVector(Vector3.up * local.size.y), az = t.TransformVector(Vector3.forward * local.size.z);
            // The three swaps leave ax as the longest edge, ay as the more vertical of the other
            // two and az as the thickness.
            if (ay.sqrMagnitude > ax.sqrMagnitude) (ax, ay) = (ay, ax);
            if (az.sqrMagnitude > ax.sqrMagnitude) (ax, az) = (az, ax);
            if (Mathf.Abs(az.normalized.y) > Mathf.Abs(ay.normalized.y)) (az, ay) = (ay, az);
            float length = ax.magnitude;
            // Keeps long, thin, nearly level pieces: length 1.3 to 32, rise at most 0.56 of the
            // length, thickness at most 0.52, and an upright edge rising at most 1.7.
            if (length < 1.3f || length > 32 || Mathf.Abs(ax.y) > length * 0.56f || az.magnitude > 0.52f || Mathf.Abs(ay.y) > 1.7f) return;
            Vector3 right = ax / length, side = Vector3.Cross(Vector3.up, right).normalized;
            // The garland runs up to 3 long, leaving 0.09 at each end, and limit is how far its
            // center may slide from the rail's center. Example: length 5 gives board 3 and limit
            // 0.96.
            float board = Mathf.Min(3f, length - 0.18f), limit = (length - board) * 0.5f - 0.04f;
            Vector3 planned = door.Floor + door.Front * 0.9f;
            // side is made to point from the spot 0.9 in front of the door toward the rail's
            // center.
            if (Vector3.Dot(side, center - planned) < 0) side = -side;
            // The start point is the rail's upper face, slid along the rail toward the spot in
            // front of the door within limit.
            Vector3 point = center + ay * (ay.y >= 0 ? 0.5f : -0.5f) + right * Mathf.Clamp(Vector3.Dot(planned - center, right), -limit, limit);
            if ((point - door.Floor).sqrMagnitude > 81f || OccupiedByFestive(point, 1.1f)) return;
            // Ground must lie 0.5 to 1.85 below a start 0.12 above the top, on the door side. That
            // means the rail stands 0.38 to 1.73 above a walkable, static surface.
            if (!Physics.Raycast(point - side * 0.52f + Vector3.up * 0.12f, Vector3.down, out RaycastHit hit, 1.85f, fixedLayers, QueryTriggerInteraction.Ignore) ||
                hit.distance < 0.5f || hit.normal.y < 0.55f || hit.collider.attachedRigidbody) return;
            // The garland hangs on the rail's far face from the door, 0.035 out from it and 0.06
            // below the top.
            Vector3 onSurface = point + side * (az.magnitude * 0.5f + 0.035f) - Vector3.up * 0.06f;
            result.Add(new Span(onSurface - right * (board * 0.5f), onSurface + right * (board * 0.5f)));
        }

        internal static bool NativeTreePresent(Scene moon)
        {
            if (!moon.IsValid() || !moon.isLoaded) return false;
            sceneRoots.Clear();
            moon.GetRootGameObjects(sceneRoots);
            foreach (GameObject root in sceneRoots)
            {
                if (!root.activeInHierarchy) continue;
                // Fixed root and child name pairs are checked first; after that, any indexed
                // native tree mesh that is live in this scene counts.
                string anchorName = root.name switch
                {
                    "XmasTidewater" => "Xmas_Entrance",
                    "GordionDressing" => "Xmas_Hall",
                    "GordionYard" => "Xmas_Tree",
                    _ => null,
                };
                Transform anchor = anchorName is null ? null : root.transform.Find(anchorName);
                if (anchor && anchor.gameObject.activeInHierarchy) return true;
            }
            foreach (var mesh in nativeTrees)
                if (mesh && mesh.enabled && mesh.gameObject.activeInHierarchy && mesh.gameObject.scene == moon)
                    return true;
            return false;
        }

        internal static bool TryTree(Scene moon, Transform ship, EntranceTeleport main, int seed, out Vector3 point)
        {
            point = default;
            if (!ship || !moon.IsValid() || !moon.isLoaded) return false;
            StartOfRound round = StartOfRound.Instance;
            // A flooded level gets no tree at all.
            if (round && round.currentLevel && round.currentLevel.currentWeather == LevelWeatherType.Flooded) return false;

            Vector3 home = ship.position, portal = main && main.entrancePoint ? main.entrancePoint.position : home;
            // Rings 0 and 1 circle the main entrance at 6.5 and 9, and rings 2 and 3 circle the
            // ship at 14 and 18; with no main entrance only the ship rings run. Each ring has ten
            // samples 36° apart from a seeded bearing, shifted 17° per ring. Example: seed 725
            // gives 5°, so ring 1, sample 2 lands at 94°.
            float bearing = ((uint)seed % 360u) * Mathf.Deg2Rad;
            for (int ring = main ? 0 : 2; ring < 4; ring++)
            {
                bool anchoredToMainDoor = ring < 2;
                Vector3 anchor = ring < 2 ? portal : home;
                float radius = anchoredToMainDoor ? (ring == 0 ? 6.5f : 9f) :
                               (ring == 2 ? 14f : 18f);
                for (int sample = 0; sample < 10; sample++)
                {
                    float angle = bearing + (sample * 36 + ring * 17) * Mathf.Deg2Rad;
                    Vector3 probe = anchor + radius * new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                    // Probes within 3.4 of the straight walk between ship and main entrance are
                    // skipped.
                    if (main && NearApproach(probe, home, portal)) continue;
                    // Ground must be 4.5 from every entrance and 5 from the ship bounds (25 is 5
                    // squared), with no decor within 3.5 of a point 1 above it.
                    if (!TryGround(moon, probe, 4.5f, 11f, out Vector3 ground) ||
                        NearOtherDoor(ground, null, 4.5f) ||
                        (round && round.shipBounds && round.shipBounds.bounds.SqrDistance(ground) < 25f) ||
                        OccupiedByFestive(ground + Vector3.up, 3.5f) || !TreeFits(moon, ground)) continue;
                    point = ground; return true;
                }
            }
            return false;
        }

        static bool NearApproach(Vector3 probe, Vector3 a, Vector3 b)
        {
            // Comparison is horizontal only; the Max guards a zero-length segment when the
            // entrance point equals the ship position.
            a.y = b.y = probe.y;
            Vector3 segment = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(probe - a, segment) / Mathf.Max(segment.sqrMagnitude, 0.001f));
            return (probe - (a + segment * t)).sqrMagnitude < 3.4f * 3.4f;
        }

        static bool Hazard(Transform item)
        {
            for (Transform t = item; t; t = t.parent)
            {
                string n = t.name;
                if (WetName(n) || Has(n, "spike") || Has(n, "turret") || Has(n, "landmine") ||
                    Has(n, "killtrigger") || Has(n, "killplane") || Has(n, "lava") ||
                    Has(n, "electri") || Has(n, "steamvalve")) return true;
            }
            // Checks the item and its ancestors by name, then by the quicksand and kill
            // components.
            return item.GetComponentInParent<QuicksandTrigger>() || item.GetComponentInParent<KillLocalPlayer>();
        }

        static bool TryGround(Scene moon, Vector3 probe, float lift, float depth, out Vector3 ground)
        {
            ground = default;
            // Casts down from lift above the probe over depth. The hit must be nearly flat (about
            // 20° at most), in the moon's scene, without a rigidbody and not a hazard.
            if (!Physics.Raycast(probe + Vector3.up * lift, Vector3.down, out RaycastHit hit, depth, fixedLayers, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < 0.94f || hit.collider.gameObject.scene != moon || hit.collider.attachedRigidbody ||
                Hazard(hit.collider.transform)) return false;
            ground = hit.point; return true;
        }

        static bool TreeFits(Scene moon, Vector3 ground)
        {
            for (int i = 0; i < 4; i++)
            {
                // Four corners 0.72 out on each axis must find ground within 0.18 of the center
                // height, between 0.65 above and 0.6 below it.
                Vector3 sample = ground + new Vector3((i & 1) == 0 ? -0.72f : 0.72f, 0, (i & 2) == 0 ? -0.72f : 0.72f);
                if (!TryGround(moon, sample, 0.65f, 1.25f, out Vector3 local) || Mathf.Abs(local.y - ground.y) > 0.18f) return false;
            }
            foreach (var mesh in wetSurfaces)
            {
                if (!mesh || !mesh.enabled || !mesh.gameObject.activeInHierarchy || mesh.gameObject.scene != moon) continue;
                Bounds b = mesh.bounds;
                // Rejects ground within 1 unit horizontally of a thin wet surface's bounds (at
                // most 2 tall) and no more than 0.3 above its top.
                if (b.size.y <= 2f && ground.y <= b.max.y + 0.3f && ground.x > b.min.x - 1f && ground.x < b.max.x + 1f &&
                    ground.z > b.min.z - 1f && ground.z < b.max.z + 1f) return false;
            }
            // The capsule spans 1.15 to 1.92 above the ground with radius 0.91 and includes
            // triggers. A full buffer may hide unchecked colliders, so it fails.
            int count = Physics.OverlapCapsuleNonAlloc(ground + Vector3.up * 1.15f, ground + Vector3.up * 1.92f, 0.91f, treeSpace, fixedLayers, QueryTriggerInteraction.Collide);
            if (count == treeSpace.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider c = treeSpace[i];
                // Triggers and colliders with a rigidbody are tolerated unless they are hazards;
                // any other solid collider blocks the tree.
                if (Hazard(c.transform) || (!c.isTrigger && !c.attachedRigidbody)) return false;
            }
            return true;
        }

    }
}
