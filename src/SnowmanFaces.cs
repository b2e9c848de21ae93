using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SnowDay
{
    // ===================================================================
    // The snowman face and arms piece: coal eyes, a carrot nose and
    // branch arms, drawn from the game's own models (with plain stand-ins
    // where a model can't be used). No new faces are made; the prefab
    // stays registered so faces already in the world remain, and the
    // hammer can take them off.
    // ===================================================================
    internal static class SnowmanFaces
    {
        internal const string PrefabName = "sylero_sd_SnowmanFace";
        internal const string ShapeKey   = "sylero_sd_fshape";
        internal const string SizeKey    = "sylero_sd_fsize";
        internal const string PaidKey    = "sylero_sd_fpaid";
        internal const string HoverName  = "Snowman face and arms";
        internal const float  CheckEvery  = 3f;
        internal const float  FirstCheckAfter = 5f;

        internal static GameObject Prefab;
        internal static int TakenOff = 0;
        internal static int FellOff = 0;
        internal static string LookInfo = "not made yet";
        internal static readonly List<SnowmanFace> Loaded = new List<SnowmanFace>();

        internal static void MakePrefab()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= SnowmanFaces.MakePrefab;
            try
            {
                int layer = LayerMask.NameToLayer("piece_nonsolid");
                GameObject holder = new GameObject("sylero_sd_face_holder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                GameObject go = new GameObject(SnowmanFaces.PrefabName);
                go.transform.SetParent(holder.transform, false);
                if (layer >= 0) go.layer = layer;
                ZNetView net = go.AddComponent<ZNetView>();
                net.m_persistent = true;
                net.m_type = ZDO.ObjectType.Default;
                net.m_distant = false;
                Piece piece = go.AddComponent<Piece>();
                piece.m_name = SnowmanFaces.HoverName;
                piece.m_description = "A snowman's coal eyes, carrot nose and stick arms.";
                piece.m_canBeRemoved = true;
                piece.m_resources = new Piece.Requirement[0];
                piece.m_returnResourceHeightOffset = 0.3f;
                // Monsters don't pick the face as a target.
                piece.m_randomTarget = false;
                piece.m_primaryTarget = false;
                go.AddComponent<SnowmanFace>();
                PrefabManager.Instance.AddPrefab(go);
                SnowmanFaces.Prefab = go;
                List<string> looks = new List<string>();
                SnowmanFaces.Look eye   = SnowmanFaces.TryLook("eyes",
                    new Func<SnowmanFaces.Look>(SnowmanFaces.Eye), looks);
                SnowmanFaces.Look nose  = SnowmanFaces.TryLook("nose",
                    new Func<SnowmanFaces.Look>(SnowmanFaces.Nose), looks);
                SnowmanFaces.Look arm   = SnowmanFaces.TryLook("arms",
                    new Func<SnowmanFaces.Look>(SnowmanFaces.Arm), looks);
                foreach (string name in SnowmanMath.FaceNames)
                {
                    SnowmanFaces.Look look = name.StartsWith("eye", StringComparison.Ordinal) ? eye
                        : name == "nose" ? nose : arm;
                    try { SnowmanFaces.Part(go.transform, name, look, layer); }
                    catch (Exception e)
                    {
                        looks.Add(name + " not drawn (" + e.GetType().Name + ": " + e.Message + ")");
                        if (go.transform.Find(name) == null)
                            new GameObject(name).transform.SetParent(go.transform, false);
                    }
                }
                SnowmanFaces.LookInfo = string.Join("; ", looks.ToArray());
                Logs.Always("Snowmen: face and arms prefab sylero_sd_SnowmanFace made ("
                    + SnowmanFaces.LookInfo + "), on layer piece_nonsolid (the hammer takes it"
                    + " off; nothing rests on it; monsters "
                    + (piece.m_randomTarget || piece.m_primaryTarget
                        ? "may pick it as a target" : "don't pick it as a target") + ").");
                Logs.Always("Snowmen: making snowmen was removed in 1.4.1 (Left Shift now places"
                    + " piled-up snow right at the brush). The face and arms prefab"
                    + " sylero_sd_SnowmanFace stays registered, so faces already in the world stay: the"
                    + " hammer takes them off and gives back what they cost, and they still fall off"
                    + " when the snow behind them is dug away or melts.");
            }
            catch (Exception e) { Logs.Warn("face-prefab", "Snowmen: making the face and arms prefab"
                + " failed, so snowmen are plain snow: " + e, 10f); }
        }

        // One look, or a note of why it could not be made.
        private static Look TryLook(string what, Func<Look> make, List<string> looks)
        {
            try { Look l = make(); looks.Add(what + " " + l.From); return l; }
            catch (Exception e) { looks.Add(what + " not drawn (" + e.GetType().Name + ": " + e.Message + ")"); return null; }
        }

        // What a face part is built from: the mesh and its materials, the
        // chain of transforms from the prefab root down to the mesh, its
        // box in the prefab, its long axis, which end is the tip, and a
        // note of where it came from.
        private sealed class Look
        {
            internal Mesh Mesh;
            internal Material[] Mats;
            internal Bounds Box;
            internal int Axis;
            internal string From;
            internal readonly List<Transform> Chain = new List<Transform>();
            internal Vector3 StandInScale = Vector3.one;
            internal float Tip = 1f;
        }

        private static Look Eye()
        {
            // Coal, or a coal pile, else a dark ball.
            Look coal = SnowmanFaces.FromPrefab("Coal", null, out string why)
                ?? SnowmanFaces.FromPrefab("coal_pile", null, out string cwhy);
            if (coal != null) return coal;
            return SnowmanFaces.StandIn(PrimitiveType.Sphere, Vector3.one,
                SnowmanFaces.MaterialOf("coal_pile") ?? SnowmanFaces.Plain(new Color(0.08f, 0.08f, 0.08f)),
                "a stand-in ball (" + why + ")");
        }

        private static Look Nose()
        {
            // The carrot itself without its leaves, else an orange capsule.
            Look l = SnowmanFaces.FromPrefab("Carrot", (MeshRenderer r) =>
                SnowmanFaces.MatName(r).StartsWith("carrot", StringComparison.OrdinalIgnoreCase)
                && !SnowmanFaces.Leafy(r), out string why);
            if (l != null)
            {
                SnowmanFaces.Long(l);
                // The tip is the end away from the leaves; without leaves
                // to go by, a fixed end of the long axis is taken.
                GameObject prefab = PrefabManager.Instance.GetPrefab("Carrot");
                MeshRenderer leaves = prefab == null ? null
                    : prefab.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.enabled
                        && SnowmanFaces.ActiveIn(r.transform, prefab.transform)
                        && SnowmanFaces.Leafy(r));
                Bounds leavesBox = leaves == null ? default
                    : SnowmanFaces.BoxOf(leaves, prefab.transform);
                if (leaves != null
                    && Math.Abs(leavesBox.center[l.Axis] - l.Box.center[l.Axis]) > 0.0001f)
                {
                    l.Tip = leavesBox.center[l.Axis] > l.Box.center[l.Axis] ? -1f : 1f;
                    l.From += ", tip away from its leaves";
                }
                else
                {
                    l.Tip = l.Axis == 2 ? -1f : 1f;
                    l.From += ", leaves not found: tip taken as its "
                        + (l.Tip < 0f ? "-" : "+") + "xyz"[l.Axis] + " end";
                }
                return l;
            }
            Look stand = SnowmanFaces.StandIn(PrimitiveType.Capsule, new Vector3(0.25f, 1f, 0.25f),
                SnowmanFaces.MaterialOf("Carrot") ?? SnowmanFaces.Plain(new Color(0.95f, 0.45f, 0.1f)),
                "a stand-in (" + why + ")");
            SnowmanFaces.Long(stand);
            return stand;
        }

        private static Look Arm()
        {
            // A branch, or a wooden torch, else a plain stick.
            Look l = SnowmanFaces.FromPrefab("Pickable_Branch", null, out string why)
                ?? SnowmanFaces.FromPrefab("piece_groundtorch_wood", null, out string twhy);
            if (l == null)
                l = SnowmanFaces.StandIn(PrimitiveType.Cylinder, new Vector3(0.12f, 1f, 0.12f),
                    SnowmanFaces.MaterialOf("wood_pole") ?? SnowmanFaces.Plain(new Color(0.35f, 0.24f, 0.14f)),
                    "a stand-in stick (" + why + ")");
            SnowmanFaces.Long(l);
            return l;
        }

        // A renderer's material name, "" when it has none.
        private static string MatName(MeshRenderer r)
        {
            return r.sharedMaterial == null ? "" : r.sharedMaterial.name;
        }

        // Whether a renderer draws leaves, by its material or mesh name.
        private static bool Leafy(MeshRenderer r)
        {
            string mat = SnowmanFaces.MatName(r).ToLowerInvariant();
            MeshFilter f = r.GetComponent<MeshFilter>();
            string mesh = f != null && f.sharedMesh != null ? f.sharedMesh.name.ToLowerInvariant() : "";
            return mat.Contains("blast") || mat.Contains("leaf")
                || mesh.Contains("fern") || mesh.Contains("leaf");
        }

        // Every object between a renderer and the prefab root switched on.
        private static bool ActiveIn(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent) if (!t.gameObject.activeSelf) return false;
            return t == root;
        }

        // Snow mesh, particle, UI, sprite and hidden shaders don't count.
        private static bool UsableShader(Material m)
        {
            if (m == null || m.shader == null) return false;
            string s = m.shader.name.ToLowerInvariant();
            return !s.Contains("snow mesh")
                && !s.Contains("particle") && !s.StartsWith("ui/", StringComparison.Ordinal)
                && !s.StartsWith("sprites/", StringComparison.Ordinal) && !s.Contains("hidden");
        }

        // The prefab's active mesh with the most vertices whose materials
        // all have usable shaders (and that `want` accepts, if given).
        private static Look FromPrefab(string prefab, Func<MeshRenderer, bool> want, out string why)
        {
            GameObject root = PrefabManager.Instance.GetPrefab(prefab);
            if (root == null) { why = prefab + " not found"; return null; }
            MeshRenderer best = null;
            int bestCount = -1;
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!r.enabled || !SnowmanFaces.ActiveIn(r.transform, root.transform)) continue;
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0
                    || mats.Any(m => !SnowmanFaces.UsableShader(m))) continue;
                if (want != null && !want(r)) continue;
                int count = f.sharedMesh.vertexCount;
                if (count > bestCount) { bestCount = count; best = r; }
            }
            if (best == null) { why = prefab + " has no mesh to use"; return null; }
            why = null;
            Look l = new Look { Mesh = best.GetComponent<MeshFilter>().sharedMesh,
                Mats = best.sharedMaterials,
                Box = SnowmanFaces.BoxOf(best, root.transform) };
            for (Transform t = best.transform; t != null && t != root.transform; t = t.parent)
                l.Chain.Insert(0, t);
            l.From = "from " + prefab + " (mesh " + l.Mesh.name + ", "
                + string.Join("/", l.Mats.Select(m => m.name + " " + m.shader.name).ToArray())
                + ", " + Snow.F(l.Box.size.x, "0.00") + " x " + Snow.F(l.Box.size.y, "0.00")
                + " x " + Snow.F(l.Box.size.z, "0.00") + " m in the game)";
            return l;
        }

        // Where a renderer's mesh sits in the root's space: its corners
        // pushed through the renderer's local-to-root matrix.
        private static Bounds BoxOf(MeshRenderer r, Transform root)
        {
            MeshFilter f = r.GetComponent<MeshFilter>();
            Bounds b = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            Matrix4x4 m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
            Bounds result = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int n = 0; n < 8; n++)
                result.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((n & 1) != 0 ? 1f : -1f, (n & 2) != 0 ? 1f : -1f, (n & 4) != 0 ? 1f : -1f))));
            return result;
        }

        // A primitive shape for when a model can't be taken.
        private static Look StandIn(PrimitiveType type, Vector3 scale, Material mat, string from)
        {
            GameObject primitive = GameObject.CreatePrimitive(type);
            Mesh shared = primitive.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(primitive);
            Bounds b = shared.bounds;
            return new Look { Mesh = shared, Mats = new[] { mat },
                StandInScale = scale,
                Box = new Bounds(Vector3.Scale(b.center, scale), Vector3.Scale(b.size, scale)),
                From = from };
        }

        // The first usable, leafless material of a prefab, if any.
        private static Material MaterialOf(string prefab)
        {
            GameObject root = PrefabManager.Instance.GetPrefab(prefab);
            if (root == null) return null;
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                if (r.sharedMaterial != null && SnowmanFaces.UsableShader(r.sharedMaterial)
                    && !SnowmanFaces.Leafy(r)) return r.sharedMaterial;
            return null;
        }

        // A plain coloured material, or a wooden one when no shader is found.
        private static Material Plain(Color c)
        {
            Shader shader = Shader.Find("Standard")
                ?? Shader.Find("Diffuse") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null) return SnowmanFaces.MaterialOf("wood_pole")
                ?? SnowmanFaces.MaterialOf("piece_chest_wood");
            Material m = new Material(shader);
            m.name = "sylero_sd_face_standin";
            m.color = c;
            return m;
        }

        // Where the mesh is longest, for scaling and for which end is which.
        private static void Long(Look l)
        {
            Vector3 s = l.Box.size;
            l.Axis = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
        }

        // One part of the face: a holder named after the part, and under
        // it the model scaled to unit size. An eye is scaled whole to fit
        // a unit cube around its centre; a long part is turned so its tip
        // points along the holder's z axis, scaled to unit length along
        // its long axis and moved so its other end sits at the holder.
        private static void Part(Transform root, string name, Look l, int layer)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(root, false);
            if (l == null) return;
            GameObject unit = new GameObject("unit");
            unit.transform.SetParent(holder.transform, false);
            bool eye = name.StartsWith("eye", StringComparison.Ordinal);
            Bounds b = l.Box;
            if (eye)
            {
                float extent = Mathf.Max(0.0001f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
                unit.transform.localScale = Vector3.one / extent;
                unit.transform.localPosition = -b.center / extent;
            }
            else
            {
                float extent = Mathf.Max(0.0001f, b.size[l.Axis]);
                Vector3 target = Vector3.zero; target[l.Axis] = l.Tip;
                Vector3 at = b.center; at[l.Axis] = l.Tip > 0f ? b.min[l.Axis] : b.max[l.Axis];
                Quaternion q = Quaternion.FromToRotation(target, Vector3.forward);
                unit.transform.localRotation = q;
                unit.transform.localScale = Vector3.one / extent;
                unit.transform.localPosition = -(q * (at / extent));
            }
            // The model's own chain of transforms is copied under the unit,
            // so the mesh sits where it did in its prefab.
            Transform mount = unit.transform;
            if (l.Chain.Count == 0)
            {
                GameObject m = new GameObject("look");
                m.transform.SetParent(mount, false);
                m.transform.localScale = l.StandInScale;
                mount = m.transform;
            }
            else foreach (Transform t in l.Chain)
            {
                GameObject m = new GameObject(t.name);
                m.transform.SetParent(mount, false);
                m.transform.localPosition = t.localPosition;
                m.transform.localRotation = t.localRotation;
                m.transform.localScale = t.localScale;
                mount = m.transform;
            }
            mount.gameObject.AddComponent<MeshFilter>().sharedMesh = l.Mesh;
            MeshRenderer mr = mount.gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterials = l.Mats;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // A box collider around the model, at least a twentieth of its
            // largest size each way, so the hammer can find the piece.
            BoxCollider col = unit.AddComponent<BoxCollider>();
            float grow = 0.05f * Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            col.center = b.center;
            col.size = new Vector3(Mathf.Max(grow, b.size.x),
                Mathf.Max(grow, b.size.y), Mathf.Max(grow, b.size.z));
            if (layer >= 0)
                foreach (Transform t in holder.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = layer;
        }

        internal static ItemDrop Item(string prefab)
        {
            GameObject root = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return root != null ? root.GetComponent<ItemDrop>() : null;
        }

        // What the item is called in the player's language; the prefab
        // name stands in where the item has no name, and the raw name
        // where there is no Localization yet.
        internal static string Shown(string prefab)
        {
            ItemDrop i = SnowmanFaces.Item(prefab);
            string word = i != null ? i.m_itemData.m_shared.m_name : null;
            if (string.IsNullOrEmpty(word)) return prefab;
            return Localization.instance != null ? Localization.instance.Localize(word) : word;
        }

        // The items a face cost, read back from what it stored as paid;
        // items the game doesn't know are left out.
        internal static Piece.Requirement[] Requirements(string paid)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> cost in SnowmanMath.ParseCost(paid, null))
            {
                ItemDrop item = SnowmanFaces.Item(cost.Key);
                if (item == null) continue;
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = cost.Value,
                    m_recover = true });
            }
            return list.ToArray();
        }

        internal static string StatusText()
        {
            return "snowman faces (no new ones since 1.4.1): " + SnowmanFaces.Loaded.Count
                + " loaded, " + SnowmanFaces.TakenOff + " taken off with the hammer and "
                + SnowmanFaces.FellOff + " fallen off this session";
        }
    }
}
