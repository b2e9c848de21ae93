/*
 * Draws small wooden snowshoe frames under a character's feet while the leg slot holds the
 * Snowshoes prefab and the Frames setting is on. The Harmony postfix on
 * VisEquipment.SetLegEquipped and Refresh, run after a setting change, both detach a
 * VisEquipment's frames before attaching new ones, so s_on maps each drawn VisEquipment to the
 * objects made for it. On first use Attach builds one mesh and one material that every frame
 * shares. It then parents a child object to each humanoid foot bone, placed from the bind pose so
 * the frame follows the animated foot. Once the material fails, s_failed stops all later drawing.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace SnowDay
{
    // Snowshoe frames under the feet of a player wearing the Snowshoes (with
    // "Frames" on). The frame is a small wooden mesh built here and hung on
    // each foot bone, level with the ground under the player. It is taken off
    // again whenever the legs change.
    [HarmonyPatch]
    internal static class ShoeLook
    {
        /// <summary>
        /// Name given to each frame GameObject and to the shared mesh and material.
        /// </summary>
        const string FrameName = "sylero_sd_snowshoe_frame";
        internal const float Front = 0.3f;     // frame reach ahead of the foot
        internal const float Back = 0.32f;     // and behind it
        /// <summary>
        /// Together with Front and Back this gives a frame of 0.62 m by 0.2 m, the size Attach
        /// logs.
        /// </summary>
        internal const float HalfWidth = 0.1f;
        internal const float Band = 0.02f;     // width of the rim
        internal const float Outward = 0.04f;  // each frame's shift away from the body's middle

        static Mesh s_mesh;
        static Material s_mat;
        /// <summary>
        /// Set when no frame material can be made; from then on Attach returns at once for the rest
        /// of the session.
        /// </summary>
        static bool s_failed;
        /// <summary>
        /// Counts detailed attach logs, so only the first six are written.
        /// </summary>
        static int s_told;
        /// <summary>
        /// Where the material came from, for the attach log; empty until FrameMaterial succeeds.
        /// </summary>
        static string s_matText = "";
        /// <summary>
        /// Each VisEquipment with frames, mapped to its left [0] and right [1] frame objects; a
        /// slot stays null when that foot was skipped.
        /// </summary>
        static readonly Dictionary<VisEquipment, GameObject[]> s_on = new Dictionary<VisEquipment, GameObject[]>();
        /// <summary>
        /// Reads the game's private leg hash, so Refresh can see what is worn without waiting for
        /// an equip call.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, int> LegHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");

        /// <summary>
        /// Counts tracked entries, including ones whose feet were skipped or whose VisEquipment is
        /// destroyed but not yet pruned.
        /// </summary>
        internal static int Drawn => s_on.Count;

        /// <summary>
        /// __result false means the legs did not change, so the frames already there are left
        /// alone.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "SetLegEquipped"), HarmonyPostfix]
        static void AfterLegs(VisEquipment __instance, int hash, bool __result)
        {
            if (!__result || __instance == null) return;
            try
            {
                // Old frames come off first, so switching to other legs clears them; the hash != 0
                // test keeps a zero hash from ever counting as the Snowshoes.
                Detach(__instance);
                if (hash != 0 && hash == Snowshoes.PrefabHash
                    && Snowshoes.Frames != null && Snowshoes.Frames.Value)
                    Attach(__instance);
            }
            catch (System.Exception e)
            {
                // Failures are logged and swallowed so that drawing cannot disturb the game's
                // equip call.
                Logs.Warn("shoe-frames-fail", "Snowshoes: drawing the frames on the feet failed: "
                    + e.GetType().Name + ": " + e.Message, 60f);
            }
        }

        // Redraws the frames on every player after the setting changes.
        internal static void Refresh()
        {
            try
            {
                // Drops entries for destroyed VisEquipment before walking the live players.
                Prune();
                foreach (Player p in Player.GetAllPlayers())
                {
                    VisEquipment v = p != null ? p.GetComponent<VisEquipment>() : null;
                    if (v == null) continue;
                    bool on = Snowshoes.PrefabHash != 0 && LegHash(v) == Snowshoes.PrefabHash;
                    // Detach then Attach leaves each player with a fresh pair when frames are on
                    // and none when off.
                    Detach(v);
                    if (on && Snowshoes.Frames.Value) Attach(v);
                }
                Logs.Always("Snowshoes: frames on feet " + Snow.OnOff(Snowshoes.Frames.Value)
                    + " (" + s_on.Count + " players drawn with them now).");
            }
            catch (System.Exception e)
            {
                Logs.Warn("shoe-frames-fail", "Snowshoes: redrawing the frames failed: " + e.Message, 60f);
            }
        }

        /// <summary>
        /// Unity's overloaded == makes a destroyed VisEquipment compare equal to null. The keys are
        /// gathered into a list first because a dictionary can't be changed while it is enumerated.
        /// </summary>
        static void Prune()
        {
            List<VisEquipment> gone = new List<VisEquipment>();
            foreach (KeyValuePair<VisEquipment, GameObject[]> p in s_on)
                if (p.Key == null) gone.Add(p.Key);
            foreach (VisEquipment v in gone) s_on.Remove(v);
        }

        static void Detach(VisEquipment v)
        {
            GameObject[] made;
            // Does nothing for a VisEquipment that was never drawn; null slots from skipped feet
            // are passed over.
            if (!s_on.TryGetValue(v, out made)) return;
            foreach (GameObject go in made)
                if (go != null) Object.Destroy(go);
            s_on.Remove(v);
        }

        static void Attach(VisEquipment v)
        {
            if (s_failed) return;
            // Going past 64 entries triggers a prune, so dead keys don't pile up.
            if (s_on.Count > 64) Prune();
            SkinnedMeshRenderer body = v.m_bodyModel;
            Animator anim = v.GetComponentInChildren<Animator>(true);
            // Needs a skinned body with a mesh to supply bind poses, and a humanoid Animator to
            // find the foot bones.
            if (body == null || body.sharedMesh == null || anim == null || !anim.isHuman)
            {
                Logs.Info("shoe-frames-skip", "Snowshoes: no frames drawn on " + Who(v) + ": "
                    + (body == null || body.sharedMesh == null ? "no body model" : "no humanoid animator") + ".", 60f);
                return;
            }
            Mesh mesh = FrameMesh();
            Material mat = FrameMaterial();
            if (mesh == null || mat == null) return;
            Matrix4x4[] binds = body.sharedMesh.bindposes;
            Transform[] bones = body.bones;
            Transform root = v.transform;
            GameObject[] made = new GameObject[2];
            string text = "";
            // Side 0 is the left foot and 1 the right; a foot that can't be placed is logged and
            // skipped, and the other may still be drawn.
            for (int side = 0; side < 2; side++)
            {
                Transform foot = anim.GetBoneTransform(side == 0 ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);
                // The foot has to be one of the skinned bones, because its bind pose is looked up
                // by the same index in bindposes.
                int index = foot != null && bones != null ? System.Array.IndexOf(bones, foot) : -1;
                if (index < 0 || index >= binds.Length)
                {
                    Logs.Info("shoe-frames-skip", "Snowshoes: no " + (side == 0 ? "left" : "right") + " frame on "
                        + Who(v) + ": its foot bone isn't one of the body's skinned bones.", 60f);
                    continue;
                }
                // The foot bone as it stands in the bind pose, in world space.
                Matrix4x4 rest = body.transform.localToWorldMatrix * binds[index].inverse;
                Vector3 ankle = rest.MultiplyPoint3x4(Vector3.zero);
                Vector3 up = root.up;
                // Ankle height above the root along the root's up axis, measured in the rest pose.
                float height = Vector3.Dot(ankle - root.position, up);
                // Clamped to 0..Front (0.3 m): a height of -0.02 is used as 0 and one of 0.5 as
                // 0.3, and the log below marks either as UNEXPECTED.
                float used = Mathf.Clamp(height, 0f, Front);
                // Straight below the ankle by the used height and shifted 0.04 m outward (left
                // along -right, right along +right), facing the root's forward with the root's up.
                Matrix4x4 pose = Matrix4x4.TRS(ankle - up * used + root.right * (side == 0 ? -Outward : Outward),
                    Quaternion.LookRotation(root.forward, up), Vector3.one);
                // Expresses that pose relative to the foot's rest pose. As a child of the foot
                // with this local transform, the frame sits level below the ankle at rest and then
                // moves with the foot's animation.
                Matrix4x4 local = rest.inverse * pose;
                GameObject go = new GameObject(FrameName) { layer = foot.gameObject.layer };
                go.transform.SetParent(foot, false);
                go.transform.localPosition = local.GetColumn(3);
                go.transform.localRotation = local.rotation;
                // The local matrix takes in the inverse of any scale in the rest pose, and this
                // scale carries it over.
                go.transform.localScale = local.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                made[side] = go;
                text += (side == 0 ? "left " : "; right ") + foot.name + ": ankle " + Snow.M(height)
                    + " above the feet when standing"
                    + (System.Math.Abs(height - used) > 0.001f ? " (UNEXPECTED, used " + Snow.M(used) + ")" : "")
                    + ", frame at local " + Fmt(go.transform.localPosition)
                    + " scale " + Snow.F(go.transform.localScale.x, "0.###");
            }
            // The entry is stored even when both feet were skipped, so Detach and Drawn still see
            // it.
            s_on[v] = made;
            // The post-increment lets the counts 0 to 5 through, which allows six detailed logs at
            // most.
            if (s_told++ < 6)
                Logs.Info("shoe-frames", "Snowshoes: frames drawn under "
                    + (Who(v) == "you" ? "your feet" : "the feet of " + Who(v))
                    + " (" + Snow.F(Front + Back, "0.00") + " x " + Snow.F(2f * HalfWidth, "0.00") + " m, "
                    + s_matText + "): " + text + ".", 0f);
        }

        /// <summary>
        /// Gives "you" for the local player, the player's name for other players, the object's name
        /// when there is no Player, and "?" for null.
        /// </summary>
        static string Who(VisEquipment v)
        {
            Player p = v != null ? v.GetComponent<Player>() : null;
            if (p == null) return v != null ? v.name : "?";
            return p == Player.m_localPlayer ? "you" : p.GetPlayerName();
        }

        static string Fmt(Vector3 v) =>
            "(" + Snow.F(v.x, "0.###") + ", " + Snow.F(v.y, "0.###") + ", " + Snow.F(v.z, "0.###") + ")";

        // The trousers' own item material dyed brown, or a plain shader if
        // they have none.
        static Material FrameMaterial()
        {
            // Cached after the first success; after a failure, s_failed stops Attach before this
            // is reached again.
            if (s_mat != null) return s_mat;
            try
            {
                Material source = null;
                string from = "";
                if (Snowshoes.Prefab != null)
                {
                    // Takes the first MeshRenderer under the item prefab that has a material,
                    // counting inactive ones.
                    foreach (MeshRenderer r in Snowshoes.Prefab.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (r != null && r.sharedMaterial != null)
                        {
                            source = r.sharedMaterial;
                            from = "the trousers' item material " + source.name;
                            break;
                        }
                    }
                }
                if (source == null)
                {
                    // Falls back to a built-in shader found by name; if neither is found, frames
                    // are given up for the session.
                    Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
                    if (shader == null)
                    {
                        s_failed = true;
                        Logs.Warn("shoe-frames-fail", "Snowshoes: no material for the frames, so none are drawn.", 1e9f);
                        return null;
                    }
                    source = new Material(shader);
                    from = "the plain " + shader.name + " shader";
                }
                // The tint goes on a copy, so the item's shared material keeps its colour; it is
                // applied only when the shader has _Color.
                s_mat = new Material(source) { name = FrameName };
                if (s_mat.HasProperty("_Color"))
                    s_mat.color = new Color(0.55f, 0.38f, 0.22f, 1f);
                s_matText = from + " (" + s_mat.shader.name + "), dyed brown";
                return s_mat;
            }
            catch (System.Exception e)
            {
                s_failed = true;
                Logs.Warn("shoe-frames-fail", "Snowshoes: the frames' material couldn't be made ("
                    + e.Message + "), so none are drawn.", 1e9f);
                return null;
            }
        }

        // Half the frame's width at z along it: a round toe ahead, narrowing
        // to a point at the heel.
        internal static float Width(float z)
        {
            // The toe is where the round front begins: 0.3 - 0.1 = 0.2. Ahead of it, a circle of
            // radius 0.1 centred at z = 0.2 gives 0.087 at z = 0.25 and 0 at the tip. Behind it,
            // the half width grows from 0 at the heel with exponent 0.8, giving for example 0.068
            // at z = 0 and meeting 0.1 at the toe.
            float toe = Front - HalfWidth;
            if (z > Front || z < -Back) return 0f;
            if (z >= toe)
                return Mathf.Sqrt(Mathf.Max(0f, HalfWidth * HalfWidth - (z - toe) * (z - toe)));
            return HalfWidth * Mathf.Pow((z + Back) / (toe + Back), 0.8f);
        }

        // The frame: a rim, two cross bars and a woven deck between them.
        static Mesh FrameMesh()
        {
            if (s_mesh != null) return s_mesh;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            List<Vector3> outer = new List<Vector3>();
            List<Vector3> inner = new List<Vector3>();
            const int Steps = 28;
            for (int i = 0; i <= Steps; i++)
            {
                float z = -Back + (Front + Back) * i / Steps;
                float w = Width(z);
                // The inner edge is clamped to 0.05 m in from the heel and one rim width in from
                // the toe, so the rim closes at both ends; steps 0 to 2 all land on z = -0.27.
                float zi = Mathf.Clamp(z, -Back + 0.05f, Front - Band);
                outer.Add(new Vector3(w, 0f, z));
                inner.Add(new Vector3(Mathf.Max(0f, Width(zi) - Band), 0f, zi));
            }
            // s = -1 and +1 mirror the half outline across x = 0 to make both sides.
            for (int s = -1; s <= 1; s += 2)
            {
                for (int i = 0; i < Steps; i++)
                {
                    Vector3 a = Mirror(outer[i], s);
                    Vector3 b = Mirror(outer[i + 1], s);
                    Vector3 c = Mirror(inner[i], s);
                    Vector3 d = Mirror(inner[i + 1], s);
                    // The rim is 3 cm thick, and each slice gets a top, a bottom and two walls.
                    Vector3 down = new Vector3(0f, -0.03f, 0f);
                    Quad(verts, uvs, tris, a, b, d, c, Vector3.up);
                    Quad(verts, uvs, tris, a + down, c + down, d + down, b + down, Vector3.down);
                    // Wall facing is the slice direction crossed with up, flipped with s so both
                    // mirrored halves match; the inner wall takes the opposite facing.
                    Vector3 side = Vector3.Cross(b - a, Vector3.up) * s;
                    Quad(verts, uvs, tris, a, a + down, b + down, b, side);
                    Quad(verts, uvs, tris, c, d, d + down, c + down, -side);
                }
            }
            // Two cross bars at z = 0.13 and -0.1 stop 1 cm short of the outline and reach from
            // 0.4 cm under the top down to the rim's bottom.
            foreach (float z in new float[] { 0.13f, -0.1f })
            {
                float w = Width(z) - 0.01f;
                Box(verts, uvs, tris, new Vector3(-w, -0.03f, z - 0.012f), new Vector3(w, -0.004f, z + 0.012f));
            }
            // Six slats fill 55% of each 0.23/6 ≈ 3.8 cm slot between the bars and are at least 1
            // cm half wide; the first runs from z -0.1 to about -0.079.
            for (int i = 0; i < 6; i++)
            {
                float z0 = -0.1f + 0.23f * i / 6f;
                float z1 = -0.1f + 0.23f * (i + 0.55f) / 6f;
                float w = Mathf.Max(0.01f, Mathf.Min(Width(z0), Width(z1)) - Band);
                Box(verts, uvs, tris, new Vector3(-w, -0.016f, z0), new Vector3(w, -0.01f, z1));
            }
            // A spine 1.2 cm wide runs down the middle from bar to bar.
            Box(verts, uvs, tris, new Vector3(-0.006f, -0.016f, -0.1f), new Vector3(0.006f, -0.01f, 0.13f));
            s_mesh = new Mesh { name = FrameName };
            s_mesh.SetVertices(verts);
            s_mesh.SetUVs(0, uvs);
            s_mesh.SetTriangles(tris, 0);
            // Quad adds four fresh vertices per face, so the recalculated normals stay flat on
            // each face.
            s_mesh.RecalculateNormals();
            s_mesh.RecalculateBounds();
            return s_mesh;
        }

        static Vector3 Mirror(Vector3 v, int s) => new Vector3(v.x * s, v.y, v.z);

        // Adds a quad a-b-c-d, wound so that it faces `facing`.
        static void Quad(List<Vector3> verts, List<Vector2> uvs, List<int> tris,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing)
        {
            // Dropped when both corner pairs coincide. This happens on the inner heel walls, where
            // the clamped inner points repeat.
            if ((a - b).sqrMagnitude < 1e-10f && (c - d).sqrMagnitude < 1e-10f) return;
            int first = verts.Count;
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            verts.Add(d);
            foreach (Vector3 v in new Vector3[] { a, b, c, d })
                uvs.Add(new Vector2(v.x * 4f + v.y * 4f, v.z * 4f));
            // If the first triangle is degenerate, the other triangle gives the normal; the
            // winding is reversed when that normal points against facing.
            Vector3 normal = Vector3.Cross(b - a, c - a);
            if (normal.sqrMagnitude < 1e-12f) normal = Vector3.Cross(c - a, d - a);
            if (Vector3.Dot(normal, facing) < 0f)
            {
                tris.Add(first); tris.Add(first + 2); tris.Add(first + 1);
                tris.Add(first); tris.Add(first + 3); tris.Add(first + 2);
            }
            else
            {
                tris.Add(first); tris.Add(first + 1); tris.Add(first + 2);
                tris.Add(first); tris.Add(first + 2); tris.Add(first + 3);
            }
        }

        static void Box(List<Vector3> verts, List<Vector2> uvs, List<int> tris, Vector3 lo, Vector3 hi)
        {
            Vector3 a = lo;
            Vector3 b = new Vector3(hi.x, lo.y, lo.z);
            Vector3 c = new Vector3(lo.x, hi.y, lo.z);
            Vector3 d = new Vector3(hi.x, hi.y, lo.z);
            Vector3 e = new Vector3(lo.x, lo.y, hi.z);
            Vector3 f = new Vector3(hi.x, lo.y, hi.z);
            Vector3 g = new Vector3(lo.x, hi.y, hi.z);
            Vector3 h = hi;
            Quad(verts, uvs, tris, c, g, h, d, Vector3.up);
            Quad(verts, uvs, tris, a, b, f, e, Vector3.down);
            Quad(verts, uvs, tris, a, c, d, b, Vector3.back);
            Quad(verts, uvs, tris, e, f, h, g, Vector3.forward);
            Quad(verts, uvs, tris, a, e, g, c, Vector3.left);
            Quad(verts, uvs, tris, b, d, h, f, Vector3.right);
        }
    }
}
