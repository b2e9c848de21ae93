using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SnowDay;

/// <summary>
/// How the <b>Plow</b> (<see cref="ShovelPlow.Pose"/>) drawing goes: while a player is blocking with the Snow Shovel,
/// each frame after the game's animation the spine is leant a few degrees toward the way the player is facing, and
/// both arms are solved with two-bone IK so the blade's end rests on the snow in front of the feet and the left hand
/// holds the shaft below the grip. Only the look: the block, its stamina and its hits are the game's.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class PlowPose : MonoBehaviour
{
    internal const float Lean = 18f;          // degrees the chest is leant forward when plowing fully
    internal const float BladeAhead = 1.15f;  // how far in front of the feet (toward the way you're facing) the blade's corner is held
    internal const float BladeUp = 0.05f;     // and how far above the feet
    internal const float GripHeight = 0.5f;   // where in the player's height the right hand grips
    internal const float GripAhead = 0.3f;    // and how far in front of them it grips
    internal const float GripSide = 0.1f;     // to the right of the body, so the hand isn't held straight out in front
    internal const float LeftDown = 0.4f;     // how far down the shaft from the grip the left hand holds it
    internal const float Blend = 0.15f;       // seconds to fade in / out

    private static GameObject? s_go;
    private static bool s_failed;
    private static bool s_boneWarned;
    private static int s_rigsMade;
    private static int s_frames;
    private static int s_measured;
    private static int s_spineKept;

    private static readonly Dictionary<Player, Rig> s_rigs = new Dictionary<Player, Rig>();
    private static readonly List<Player> s_gone = new List<Player>();
    private static readonly HashSet<string> s_who = new HashSet<string>();

    internal static void Begin()
    {
        if (s_go != null) return;
        s_go = new GameObject("sylero_sd_plow_pose");
        Object.DontDestroyOnLoad(s_go);
        s_go.AddComponent<PlowPose>();
        Logs.Always($"Plow pose: chosen: SnowDay bends the bones of every player it sees blocking with the Snow Shovel (with Plow on), after the game's own animation each " +
            $"frame, on each game: the body leans {Snow.F(Lean, "0")}° into the shovel, the right hand turns it to point down and forward with its blade {Snow.M(BladeAhead)} in front of " +
            $"the feet on the snow, and the left hand takes the shaft lower down. The game has no plowing animation, and the other games only see the animator states the game " +
            $"itself sends (ZSyncAnimation), so each game draws it from what it already gets: that the player blocks and holds the Snow Shovel. Only the look: the block, its " +
            $"stamina and hits are the game's. Plow pose (each player's own) is {Snow.OnOff(ShovelPlow.Pose.Value)} here; a game without 1.4.1 draws the game's block pose.");
    }

    internal static string StatusText()
        => $"plow pose {Snow.OnOff(ShovelPlow.Pose.Value)}: drawn {s_frames} frames this session for {s_rigsMade} players{(s_who.Count > 0 ? $" ({string.Join(", ", s_who.ToArray())})" : "")}, " +
            $"{s_measured} shovels measured, {s_spineKept} frames whose lean was put back first (the animation hadn't redrawn the spine)";

    /// <summary>Is this player blocking with the Snow Shovel (and is the pose on)?</summary>
    private static bool Wanted(Player p, VisEquipment? vis)
    {
        if (ShovelPlow.Pose == null || !ShovelPlow.Pose.Value || ShovelPlow.Plow == null || !ShovelPlow.Plow.Value) return false;              // The pose is the watching game's own setting.
        if (p == null || p.IsDead() || !p.IsBlocking()) return false;
        if (p == Player.m_localPlayer && SnowShaping.Active) return false;       // While shaping, the game's own pose is kept.
        return ShovelPlow.ShovelInHand(p, vis);
    }

    /// <summary>Drawn after the game's animation, so the bones handed to the renderer are these.</summary>
    private void LateUpdate()
    {
        if (s_failed) return;
        try
        {
        float dt = Time.deltaTime;
        List<Player> players = Player.GetAllPlayers();
        for (int i = 0; i < players.Count; i++)
        {
            Player p = players[i];
            if (p == null) continue;
            s_rigs.TryGetValue(p, out Rig? rig);
            VisEquipment? vis = rig != null ? rig.Vis : p.GetComponent<VisEquipment>();
            bool wanted = Wanted(p, vis);
            if (!wanted && rig == null) continue;
            if (rig == null) { s_rigs[p] = rig = new Rig { P = p, Vis = vis }; s_rigsMade++; }
            rig.Weight = Mathf.Clamp01(rig.Weight + (wanted ? dt : -dt) / Blend);
            if (rig.Weight <= 0) continue;
            Pose(rig);
        }
        // Forget players who've gone or have faded out.
        s_gone.Clear();
        foreach (KeyValuePair<Player, Rig> kv in s_rigs)
            if (kv.Key == null || (kv.Value.Weight <= 0 && !Wanted(kv.Key, kv.Value.Vis))) s_gone.Add(kv.Key!);
        foreach (Player? gone in s_gone) s_rigs.Remove(gone);
        }
        catch (System.Exception e) { s_failed = true; Logs.Warn("pose-fail", $"Plow pose: drawing it failed, so players blocking with the Snow Shovel show the game's block pose for the rest of this session: {e}", 600); }
    }

    private static void Pose(Rig rig)
    {
        Player p = rig.P;
        if (!rig.BonesSearched) FindBones(rig);
        if (rig.Spine == null && rig.Right == null) return;

        float w = Mathf.SmoothStep(0, 1, rig.Weight);
        Transform ch = p.transform;
        Vector3 feet = ch.position;
        Vector3 fwd = ch.forward; fwd.y = 0;
        if (fwd.sqrMagnitude < 1e-6f) return;
        fwd.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, fwd);            // the player's right

        rig.Frames++;
        s_frames++;

        // If the animation hasn't rewritten the spine since last frame (it still holds what this rig wrote),
        // the lean is put back first so it doesn't add up.
        if (rig.Spine != null)
        {
            if (rig.SpineSet && rig.Spine.localRotation == rig.SpineAfter)
            {
                rig.Spine.localRotation = rig.SpineBefore;
                rig.SpineKept++; s_spineKept++;
                if (rig.SpineKept == 1) Logs.Info("pose-spine", $"Plow pose: the game's animation hadn't redrawn {p.GetPlayerName()}'s spine since the last frame (it updates with the " +
                    $"physics steps, or the player is out of sight), so the lean was put back first and doesn't add up.", 60f);
            }
            rig.SpineBefore = rig.Spine.localRotation;
            rig.Spine.rotation = Quaternion.AngleAxis(Lean * w, right) * rig.Spine.rotation;   // chest into the shovel
            rig.SpineAfter = rig.Spine.localRotation;
            rig.SpineSet = true;
        }

        if (rig.Right == null || rig.Left == null || !Measure(rig)) return;      // arms: the game's, exactly

        Transform rh = rig.Right[2];
        float ph = Mathf.Clamp(p.GetHeight(), 1f, 3f);                          // the model's height (clamped against odd values)

        // Where the pose wants: the grip to the right in front of the body, the blade corner on the snow in front of the feet.
        Vector3 tipTarget = feet + fwd * BladeAhead + Vector3.up * BladeUp;
        Vector3 gripTarget = feet + Vector3.up * (GripHeight * ph) + fwd * GripAhead + right * GripSide;
        Vector3 dir = tipTarget - gripTarget; if (dir.sqrMagnitude < 1e-6f) return;
        dir.Normalize();

        // The right hand's orientation: the shaft (grip → blade corner) along the line to the snow.
        Vector3 gripNow = rh.TransformPoint(rig.GripInHand);
        Vector3 shaftNow = rh.TransformPoint(rig.TipInHand) - gripNow; float reach = shaftNow.magnitude;
        if (reach < BladeUp) return;

        Vector3 tipHold = tipTarget - dir * reach;                              // blade corner at reach from the grip
        Quaternion to = Quaternion.FromToRotation(shaftNow, dir);
        Quaternion handW = Quaternion.Slerp(rh.rotation, to * rh.rotation, w);
        Vector3 handP = Vector3.Lerp(rh.position, tipHold - to * (gripNow - rh.position), w);   // keep the grip on the hand

        SolveArm(rig.Right, handP, right - fwd * GripAhead + Vector3.down * .5f);   // upper arm, forearm to this hand position (elbow down-and-out)
        rh.rotation = handW;

        // The left hand along the shaft below the grip, never farther down than 60% of the shaft.
        Vector3 gripW = rh.TransformPoint(rig.GripInHand);
        Vector3 shaftW = rh.TransformPoint(rig.TipInHand) - gripW;
        if (shaftW.sqrMagnitude < 1e-6f) return;
        Vector3 handT = gripW + shaftW.normalized * Mathf.Min(LeftDown, reach * .6f);
        SolveArm(rig.Left, Vector3.Lerp(rig.Left[2].position, handT, w), -right - fwd * GripAhead + Vector3.down * .5f);

        // Logged once per rig: where the blade is held now, and how far the right hand is from where it was sent.
        if (rig.Frames == 30)
        {
            Vector3 tipW = rh.TransformPoint(rig.TipInHand);
            Logs.Info("pose-check", $"Plow pose: {p.GetPlayerName()}'s Snow Shovel blade drawn {Snow.M(Vector3.Dot(tipW - feet, fwd))} in front of the feet, " +
                $"{Snow.M(tipW.y - feet.y)} above them (wanted {Snow.M(BladeAhead)} and {Snow.M(BladeUp)}), right hand " +
                $"{Snow.M(Vector3.Distance(rh.position, handP))} from where it was sent; the animation hadn't redrawn the spine in " +
                $"{rig.SpineKept} of these 30 frames.", 120f);
        }
    }

    /// <summary>Looks the bones up once per player: from the game's own humanoid rig when there is one;
    /// otherwise by name.</summary>
    private static void FindBones(Rig rig)
    {
        rig.BonesSearched = true;
        try
        {
            Animator? anim = rig.P.GetComponentInChildren<Animator>();
            if (anim != null && anim.isHuman)
            {
                rig.Spine = anim.GetBoneTransform(HumanBodyBones.Spine);
                rig.Right = Chain(anim.GetBoneTransform(HumanBodyBones.RightUpperArm), anim.GetBoneTransform(HumanBodyBones.RightLowerArm), anim.GetBoneTransform(HumanBodyBones.RightHand));
                rig.Left = Chain(anim.GetBoneTransform(HumanBodyBones.LeftUpperArm), anim.GetBoneTransform(HumanBodyBones.LeftLowerArm), anim.GetBoneTransform(HumanBodyBones.LeftHand));
            }
            Transform root = anim != null ? anim.transform : rig.P.transform;
            if (rig.Spine == null) rig.Spine = Find(root, "Spine1") ?? Find(root, "Spine");
            if (rig.Right == null) rig.Right = Chain(Find(root, "RightArm"), Find(root, "RightForeArm"), Find(root, "RightHand"));
            if (rig.Left == null) rig.Left = Chain(Find(root, "LeftArm"), Find(root, "LeftForeArm"), Find(root, "LeftHand"));
            if ((rig.Right == null || rig.Left == null || rig.Spine == null) && !s_boneWarned)
            {
                s_boneWarned = true;
                Logs.Warn("pose-bones", $"Plow pose: some bones weren't found (spine {(rig.Spine != null ? "found" : "missing")}, right arm {(rig.Right != null ? "found" : "missing")}, left arm {(rig.Left != null ? "found" : "missing")}); the pose does what it can without them.", 600f);
            }
            s_who.Add(rig.P.GetPlayerName());
            Logs.Info("pose-rig", $"Plow pose: drawing {rig.P.GetPlayerName()}{(rig.P == Player.m_localPlayer ? " (you)" : "")}: bones {(anim != null && anim.isHuman ? "from the game's humanoid rig" : "found by name")} " +
                $"(spine {(rig.Spine != null ? rig.Spine.name : "-")}, right arm {(rig.Right != null ? rig.Right[0].name + "/" + rig.Right[1].name + "/" + rig.Right[2].name : "-")}, " +
                $"left arm {(rig.Left != null ? rig.Left[0].name + "/" + rig.Left[1].name + "/" + rig.Left[2].name : "-")}).", 60f);
        }
        catch (System.Exception e) { rig.Spine = null; rig.Right = rig.Left = null; Logs.Warn("pose-bones-fail", $"Plow pose: looking up the bones failed: {e.Message}", 600f); }
    }

    private static Transform[]? Chain(Transform? upper, Transform? lower, Transform? hand)
    {
        if (upper == null || lower == null || hand == null) return null;
        return lower.IsChildOf(upper) && hand.IsChildOf(lower) ? new[] { upper, lower, hand } : null;
    }

    private static Transform? Find(Transform root, string name)
    {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            string n = t.name; int c = n.LastIndexOf(':'); if (c >= 0) n = n.Substring(c + 1);   // ignore a name prefix
            if (string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase)) return t;
        }
        return null;
    }

    /// <summary>Where the shovel's grip and blade corner are, in the right hand's own frame: the item's two
    /// ends along its long axis — whichever end has a wider face is the blade — taken at the middle of the
    /// other two axes. Measured once per item.</summary>
    private static bool Measure(Rig rig)
    {
        GameObject? item = rig.Vis != null ? ShovelPlow.RightInstance(rig.Vis) : null;
        if (item == null) return false;
        if (item == rig.Item) return rig.Aligned;

        rig.Item = item; rig.Aligned = false;
        Transform hand = rig.Right![2];
        Transform it = item.transform;
        if (!it.IsChildOf(hand))
            { Logs.Info("pose-item", $"Plow pose: {rig.P.GetPlayerName()}'s shovel isn't held by the hand bone ({(it.parent != null ? it.parent.name : "-")}), so only the lean is drawn.", 600f); return false; }

        // Every mesh of the item, folded into one bounding box along the item's own axes.
        Bounds box = default; bool any = false; bool readable = true;
        List<KeyValuePair<Mesh, Matrix4x4>> geo = new();
        foreach (Renderer r in item.GetComponentsInChildren<Renderer>(false))
        {
            if (r == null || !r.enabled) continue;
            Mesh? mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            Matrix4x4 m = it.worldToLocalMatrix * r.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)                                      // the mesh's box, transformed corner by corner
            {
                Vector3 c = m.MultiplyPoint3x4(mesh.bounds.center + Vector3.Scale(mesh.bounds.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1)));
                if (!any) { box = new Bounds(c, Vector3.zero); any = true; } else box.Encapsulate(c);
            }
            geo.Add(new KeyValuePair<Mesh, Matrix4x4>(mesh, m));
            if (!mesh.isReadable) readable = false;
        }
        if (!any) return false;

        // The long axis: the axis of the longest dimension.
        Vector3 ext = box.size;
        int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
        float lo = box.min[axis], hi = box.max[axis];
        float length = hi - lo;

        // How wide the mesh is at each end along the long axis — the blade is the end with the wider face.
        // Only when the mesh is readable.
        const float Band = .15f;
        float aLo = 0f, aHi = 0f;                                            // the widths of the two end bands
        if (readable && length > .01f)
        {
            float loA = float.MaxValue, hiA = float.MinValue, loB = float.MaxValue, hiB = float.MinValue;
            float tLoA = float.MaxValue, tHiA = float.MinValue, tLoB = float.MaxValue, tHiB = float.MinValue;
            int a1 = (axis + 1) % 3, a2 = (axis + 2) % 3;
            foreach (KeyValuePair<Mesh, Matrix4x4> g in geo)
                foreach (Vector3 v in g.Key.vertices)
                {
                    Vector3 c = g.Value.MultiplyPoint3x4(v);
                    if (c[axis] <= lo + Band * length) { loA = Mathf.Min(loA, c[a1]); hiA = Mathf.Max(hiA, c[a1]); loB = Mathf.Min(loB, c[a2]); hiB = Mathf.Max(hiB, c[a2]); }
                    else if (c[axis] >= hi - Band * length) { tLoA = Mathf.Min(tLoA, c[a1]); tHiA = Mathf.Max(tHiA, c[a1]); tLoB = Mathf.Min(tLoB, c[a2]); tHiB = Mathf.Max(tHiB, c[a2]); }
                }
            if (hiA >= loA) aLo = Mathf.Max(hiA - loA, hiB - loB);           // the lo-end band's width: the two axes' larger part
            if (tHiA >= tLoA) aHi = Mathf.Max(tHiA - tLoA, tHiB - tLoB);
        }

        int bladeEnd = PlowMath.BladeEnd(lo, hi, aLo, aHi);
        // The blade's corner: the blade's end on the long axis, the middle of the box on the others.
        Vector3 corner = box.center; corner[axis] = bladeEnd > 0 ? hi : lo;
        rig.GripInHand = hand.InverseTransformPoint(it.position);            // where the grip sits now, in the hand's frame
        rig.TipInHand = hand.InverseTransformPoint(it.TransformPoint(corner));
        rig.Aligned = true; s_measured++;

        string ax = "xyz"[axis].ToString();
        Logs.Info("pose-measure", $"Plow pose: {rig.P.GetPlayerName()}'s shovel model ({item.name}, {geo.Count} meshes) is " +
            $"{Snow.F(length * it.lossyScale[axis], "0.00")} m long along its own {ax}, held at {Snow.F(lo, "0.00")} to {Snow.F(hi, "0.00")} from its ends; blade taken as its {(bladeEnd > 0 ? "+" : "-")}{ax} end " +
            $"({(aLo > 0 && aHi > 0 ? $"wider there by its mesh: {Snow.F(bladeEnd > 0 ? aHi : aLo, "0.00")} against {Snow.F(bladeEnd > 0 ? aLo : aHi, "0.00")}" : readable ? "the ends are as wide, so the end farther from the hand" : "its mesh can't be read, so the end farther from the hand")}), " +
            $"{Snow.M(Vector3.Distance(it.position, it.TransformPoint(corner)))} from the grip.", 600f);
        return true;
    }

    /// <summary>Two-bone IK: rotates the upper arm and forearm so the wrist is at <paramref name="target"/>;
    /// the elbow is turned toward <paramref name="pole"/>.</summary>
    private static void SolveArm(Transform[] arm, Vector3 target, Vector3 pole)
    {
        Transform a = arm[0], b = arm[1], c = arm[2];
        Vector3 A = a.position, B = b.position, C = c.position;
        float lAB = (B - A).magnitude, lBC = (C - B).magnitude;
        if (lAB < 1e-4f || lBC < 1e-4f) return;
        float dAT = Mathf.Clamp((target - A).magnitude, Mathf.Abs(lAB - lBC) + 1e-3f, lAB + lBC - 1e-3f);
        float a0 = Angle(C - A, B - A), b0 = Angle(A - B, C - B);
        float a1 = Mathf.Acos(Mathf.Clamp((lBC * lBC - lAB * lAB - dAT * dAT) / (-2 * lAB * dAT), -1, 1));
        float b1 = Mathf.Acos(Mathf.Clamp((dAT * dAT - lAB * lAB - lBC * lBC) / (-2 * lAB * lBC), -1, 1));
        Vector3 n = Vector3.Cross(C - A, B - A);                   // the bend plane, from how the arm is held now; the pole if it's straight
        if (n.sqrMagnitude < 1e-8f) n = Vector3.Cross(C - A, pole);
        if (n.sqrMagnitude < 1e-8f) return;
        n.Normalize();
        b.rotation = Quaternion.AngleAxis((b1 - b0) * Mathf.Rad2Deg, n) * b.rotation;
        a.rotation = Quaternion.AngleAxis((a1 - a0) * Mathf.Rad2Deg, n) * a.rotation;
        a.rotation = Quaternion.FromToRotation(c.position - A, target - A) * a.rotation;
        // Turn the arm about the shoulder-to-target line so the elbow points toward the pole.
        Vector3 shaft = target - A; if (shaft.sqrMagnitude < 1e-8f) return;
        shaft.Normalize();
        Vector3 elbow = Vector3.ProjectOnPlane(b.position - A, shaft);
        Vector3 pick = Vector3.ProjectOnPlane(pole, shaft);
        if (elbow.sqrMagnitude < 1e-8f || pick.sqrMagnitude < 1e-8f) return;
        a.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(elbow, pick, shaft), shaft) * a.rotation;
    }

    private static float Angle(Vector3 u, Vector3 v)
    {
        float m = u.magnitude * v.magnitude;
        return m < 1e-8f ? 0f : Mathf.Acos(Mathf.Clamp(Vector3.Dot(u, v) / m, -1, 1));
    }

    private void OnDestroy() => s_rigs.Clear();

    private sealed class Rig
    {
        internal Player P = null!;
        internal VisEquipment? Vis;                              // the player's equipment visuals
        internal bool BonesSearched;                             // whether the bones were looked up
        internal Transform? Spine;                               // the spine bone that is leant
        internal Transform[]? Right, Left;
        internal GameObject? Item;                               // the shovel these were measured on
        internal bool Aligned;                                   // whether the grip/tip were measured on that item
        internal Vector3 GripInHand, TipInHand;                  // the grip and the blade corner in the right hand's own frame
        internal float Weight;                                   // 0..1
        internal int Frames;
        internal Quaternion SpineBefore, SpineAfter;             // what this rig wrote to the bone last frame, to tell whether the skeleton was redrawn since
        internal bool SpineSet;
        internal int SpineKept;
    }
}
