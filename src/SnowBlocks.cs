/*
 * Builds six snow building pieces by copying the game's ice cube once the game's prefabs load.
 * Each copy loses its renderers, colliders and children and gets a generated mesh, colliders and
 * snap points from SnowBlockMath before it is registered with the hammer. Bind must run before
 * Apply, because Apply subscribes to the bound settings' change events. Those events, config sync
 * and piece registration all lead to ApplyRules, which pushes costs, workbench, enabled state and
 * health onto the prefabs and onto loaded blocks. A Harmony postfix on
 * WearNTear.GetMaterialProperties replaces the support values of Ice-type snow pieces, and
 * SupportOf calls that method by reflection, with and without the postfix, to report what snow
 * pieces and other ice get. The chosen look is painted onto the prefabs and onto every loaded
 * SnowBlock in SnowBlock.s_all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// Snow blocks: six pieces in the hammer's Deep North tab — a block (1 m), a half snow block, a
    /// snow wall (2 x 1 m), a snow floor (2 x 2 m), a snow slope (a 45 degree wedge) and a snow arch
    /// (2 m wide, for doorways) — for snow caves and igloos, each its own prefab under its own name.
    /// Each is a copy of the game's ice cube with its own mesh, collider and snap points, and while
    /// Keep ice support is on it holds weight with the game's own ice values, whatever other mods
    /// set for ice.
    /// </summary>
    internal static class SnowBlocks
    {
        /// <summary>
        /// Config section for every setting here; the console reply after a look command writes
        /// this section name out by hand, so renaming it means changing that text too.
        /// </summary>
        internal const string Section = "6 - Snow blocks";

        /// <summary>
        /// The piece every snow piece is copied from: the game's ice cube.
        /// </summary>
        internal const string BasePiece = "piece_icecube";

        /// <summary>
        /// The snow lantern, whose packed-snow material is the first choice for the blocks' look.
        /// </summary>
        internal const string Lantern = "piece_snowlantern";

        /// <summary>
        /// The game's ice support values: the postfix writes them over whatever ran before it, and
        /// IsIce compares readings against them; the help text and the support report also spell
        /// out 1000, 100, 0.125 and 0.333 as literal text.
        /// </summary>
        internal const float IceMax = 1000f;
        internal const float IceMin = 100f;
        internal const float IceAcross = 0.3333333f;
        internal const float IceUp = 0.125f;

        /// <summary>
        /// Appended to the support report only when the measured max support is zero or less, or
        /// below min support.
        /// </summary>
        private const string NoSupport = ": snow blocks never fall, even in mid-air, and other pieces resting only on snow blocks get no support and fall (AzuWearNTearPatches does this to ice; Snow blocks keep ice support on prevents it)";

        /// <summary>
        /// Null until Bind runs; Apply dereferences them to subscribe to SettingChanged, so Bind
        /// has to come first.
        /// </summary>
        internal static ConfigEntry<bool>
            Enabled,
            NeedWorkbench,
            KeepIceSupport;

        /// <summary>
        /// Pushed onto the prefabs by ApplyRule and onto loaded blocks by HealthOnLoaded, which
        /// divides by it; the bound range of 1 to 10000 keeps it above zero.
        /// </summary>
        internal static ConfigEntry<float> Health;

        /// <summary>
        /// One cost per BlockSpec, filled by BindCost in the order of SnowBlockMath.Blocks, so
        /// index i names the same piece in Costs, Prefabs and s_meshes.
        /// </summary>
        internal static readonly ConfigEntry<int>[] Costs = new ConfigEntry<int>[SnowBlockMath.Blocks.Length];

        /// <summary>
        /// How the blocks look: auto (the snow lantern's packed snow, else the snow on the ice cube),
        /// "ice" (the game's ice painted white), or the name of any material in the game.
        /// </summary>
        internal static ConfigEntry<string> Look;

        /// <summary>
        /// Registered prefab per kind; an entry stays null if making that kind failed or before the
        /// game's prefabs load, and the loops below skip nulls.
        /// </summary>
        internal static readonly GameObject[] Prefabs = new GameObject[SnowBlockMath.Blocks.Length];

        /// <summary>
        /// WearNTear of each made prefab, compared by identity so the support postfix finds prefabs
        /// quickly; placed copies are not in it and are recognised by their SnowBlock component
        /// instead.
        /// </summary>
        internal static readonly HashSet<WearNTear> s_snowWear = new HashSet<WearNTear>(new ByReference());

        /// <summary>
        /// Tried in this order when the look is auto; the first one Unusable accepts is used.
        /// </summary>
        private static readonly string[] AutoLooks = { "snowlantern_mat", "snow_flat" };
        /// <summary>
        /// Generated mesh per kind, built once by MeshOf and shared by the render model and, for
        /// the wedge, the collider.
        /// </summary>
        private static readonly Mesh[] s_meshes = new Mesh[SnowBlockMath.Blocks.Length];
        /// <summary>
        /// Keys of the form block-first-&lt;prefab&gt; already reported by Placed, so each kind is
        /// logged once per session.
        /// </summary>
        private static readonly HashSet<string> s_firstPlaced = new HashSet<string>();

        /// <summary>
        /// s_ice and s_cap are the first ice body and roof snow materials met on the ice cube while
        /// Reshape still sees its renderers; Tinted copies s_ice once into s_tinted, and Find can
        /// return s_cap.
        /// </summary>
        private static Material s_ice;
        private static Material s_cap;
        private static Material s_tinted;
        /// <summary>
        /// Material Paint puts on blocks; null when Pick found nothing, and then Paint does
        /// nothing.
        /// </summary>
        private static Material s_current;
        /// <summary>
        /// Console override set by the look command; while not null it wins over the config value,
        /// and a config change clears it.
        /// </summary>
        private static string s_sessionLook;
        /// <summary>
        /// Name and reason used in logs and status lines; these starting texts show only before Add
        /// chooses a look.
        /// </summary>
        private static string s_lookName = "not chosen yet";
        private static string s_lookWhy = "the pieces are made when the game's prefabs load";
        /// <summary>
        /// Last rules summary logged, so ApplyRules logs again only when the summary text changes.
        /// </summary>
        private static string s_lastRules;
        private static bool s_reported;
        /// <summary>
        /// Pieces made successfully; ApplyRules, Registered and the support report after a setting
        /// change do nothing while it is 0.
        /// </summary>
        private static int s_made;
        private static int s_placed;
        /// <summary>
        /// Accessor for the piece's health share field, looked up lazily by HealthShare; the flag
        /// makes the lookup happen once, even when it fails.
        /// </summary>
        private static AccessTools.FieldRef<WearNTear, float> s_healthShare;
        private static bool s_healthShareLooked;
        /// <summary>
        /// Set only when PatchAll succeeds; the support report says the setting couldn't be set up
        /// otherwise.
        /// </summary>
        private static bool s_supportPatched;
        /// <summary>
        /// While true the postfix leaves values alone, which lets SupportOf read what the game and
        /// other patches give ice.
        /// </summary>
        private static bool s_bypass;
        /// <summary>
        /// Times the postfix replaced support values this session, shown in the console status.
        /// </summary>
        private static int s_supportSet;
        /// <summary>
        /// Reflection handle for WearNTear.GetMaterialProperties, found on first use and shared by
        /// SupportOf and Patchers.
        /// </summary>
        private static MethodInfo s_matProps;

        /// <summary>
        /// Binds every setting of this section; Apply relies on all of them being non-null.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Section, "Snow blocks", true, SnowDayPlugin.Host(
                "Adds six snow pieces to the hammer's Deep North tab for snow caves and igloos: Snow block (1 m), Half snow block, Snow wall (2 x 1 m), Snow floor (2 x 2 m), Snow slope (a 45 degree wedge) and Snow arch (2 m wide, for doorways). They cost Snow from the Snow Shovel, hold weight like the game's ice (overhangs and domes), can be placed in deep snow, and give all their Snow back when you take them down with the hammer. They melt near heat and outside the cold biomes (see 7 - Melting). Off: they can't be built; snow blocks already built stay.", null));
            NeedWorkbench = cfg.Bind(Section, "Snow blocks need a workbench", false, SnowDayPlugin.Host(
                "On: snow pieces can only be built near a workbench, like most building pieces. Off: they can be built anywhere.", null));
            // The default is IceMin, so a fresh config gives snow pieces 100 health where the ice
            // cube has 10.
            Health = cfg.Bind(Section, "Snow block health", IceMin, SnowDayPlugin.Host(
                "Health of every snow piece at full strength (the game's ice cube has 10, so one hit broke a snow block). Hits wear it down as for any piece; melting still takes a full block away in its melt time (see 7 - Melting), and repairing it with the hammer packs it full again. Applies to all six snow pieces, those already built too (when they load or the setting changes).",
                new AcceptableValueRange<float>(1f, 10000f)));
            KeepIceSupport = cfg.Bind(Section, "Snow blocks keep ice support", true, SnowDayPlugin.Host(
                "On: snow pieces always hold weight with the game's own ice values (max support 1000, min 100, loss 0.125 a metre up, 0.333 across), whatever other mods set for ice. AzuWearNTearPatches gives ice no support at all (with Structural Integrity Control on or off), so snow blocks would float in mid-air and pieces resting on them would break. Other pieces and the game's own ice blocks keep what other mods give them. Off: snow pieces get whatever the game and other mods give ice.", null));
            // The index order must match SnowBlockMath.Blocks; BindCost only warns if a key
            // doesn't match the spec's CostKey and still binds it for that index.
            BindCost(cfg, 0, "Snow block cost");
            BindCost(cfg, 1, "Half block cost");
            BindCost(cfg, 2, "Snow wall cost");
            BindCost(cfg, 3, "Snow floor cost");
            BindCost(cfg, 4, "Snow slope cost");
            BindCost(cfg, 5, "Snow arch cost");
            Look = cfg.Bind(Section, "Snow block look", "auto", SnowDayPlugin.Mine(
                "How snow blocks look on your screen (nothing else changes). auto: the game's packed snow from its snow lantern, or if that can't be used, the snow that lies on top of the game's ice cube and on roofs. ice: the game's ice painted white. Or the name of any material in the game, for example snow_flat, snow, snow_rooftop, snowlump or snow_wall. Try them in game with the console command 'snowday blocks look <name>' (until you quit), then put the one you like here.", null));
        }

        /// <summary>
        /// Wires translations, Jotunn's load and registration events, every setting's change event
        /// and the Harmony patches of this class; nothing is built here, that waits for Add.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            // Keys are stored without the leading $; the PieceConfig in Add names them with it, as
            // Jotunn localization tokens.
            Dictionary<string, string> tokens = new Dictionary<string, string>();
            foreach (BlockSpec spec in SnowBlockMath.Blocks)
            {
                tokens["piece_sylero_sd_" + spec.Key] = spec.Name;
                tokens["piece_sylero_sd_" + spec.Key + "_description"] = spec.Description;
            }
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation("English", tokens);

            // Add unsubscribes itself on its first call, so the pieces are made once.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            PieceManager.OnPiecesRegistered += Registered;
            // A config sync from a server reruns ApplyRules so costs, health and the workbench
            // rule follow the synced values.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyRules();
            Enabled.SettingChanged += (s, e) => ApplyRules();
            NeedWorkbench.SettingChanged += (s, e) => ApplyRules();
            Health.SettingChanged += (s, e) => ApplyRules();
            // Ice support takes its own path, because loaded blocks also have to drop the support
            // they have cached.
            KeepIceSupport.SettingChanged += (s, e) => SupportChanged();
            foreach (ConfigEntry<int> cost in Costs)
                cost.SettingChanged += (s, e) => ApplyRules();

            try
            {
                // PatchAll on this type applies the one [HarmonyPatch] method in it, the support
                // postfix; if that throws, the pieces still get made, only without kept support.
                harmony.PatchAll(typeof(SnowBlocks));
                s_supportPatched = true;
            }
            catch (Exception ex)
            {
                Logs.Warn("blocks-support-patch",
                    "Snow blocks: keeping ice support couldn't be set up (" + ex.Message +
                    "), so snow pieces get whatever the game and other mods give ice.", 60f);
            }

            // Clearing the console override first lets the new config value take effect, then the
            // look is chosen again and painted on prefabs and loaded blocks.
            Look.SettingChanged += (s, e) =>
            {
                s_sessionLook = null;
                ChooseLook();
                int painted = ApplyLook();
                Logs.Always("Snow blocks: look is now " + s_lookName + " (" + s_lookWhy + "), on " +
                    painted + " loaded blocks.");
            };
        }

        /// <summary>
        /// Binds the cost of Blocks[i] into Costs[i] with the spec's default; the range 1 to 100
        /// means each piece costs at least one Snow.
        /// </summary>
        private static void BindCost(ConfigFile cfg, int i, string key)
        {
            BlockSpec spec = SnowBlockMath.Blocks[i];
            if (key != spec.CostKey)
                SnowDayPlugin.Log?.LogWarning("Snow blocks: cost setting " + key + " is bound for " +
                    spec.Name + " (" + spec.CostKey + ").");
            Costs[i] = cfg.Bind(Section, key, spec.DefaultCost, SnowDayPlugin.Host(
                "Snow needed to build one " + spec.Name + " (" + Size(spec) +
                "). Taking it down with the hammer gives it all back. The defaults are 4 Snow for each cubic metre of snow in the piece.",
                new AcceptableValueRange<int>(1, 100)));
        }

        /// <summary>
        /// Text of a piece's size, e.g. dimensions 2, 1 and 0.5 give "2 x 1 x 0.5 m" with the 0.##
        /// format; wedge and arch shapes get a word added.
        /// </summary>
        internal static string Size(BlockSpec s)
        {
            return Snow.F(s.X, "0.##") + " x " + Snow.F(s.Y, "0.##") + " x " + Snow.F(s.Z, "0.##") + " m" +
                (s.Shape == BlockShape.Wedge ? " wedge" : s.Shape == BlockShape.Arch ? " arch" : "");
        }

        /// <summary>
        /// Runs once when the game's prefabs are available: copies the ice cube for each spec,
        /// reshapes, paints and prices it, and hands it to PieceManager.
        /// </summary>
        private static void Add()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Add;
            try
            {
                // Without the ice cube there is nothing to copy, so no piece is made and s_made
                // stays 0, which later makes ApplyRules and Registered do nothing.
                if (!PrefabManager.Instance.GetPrefab(BasePiece))
                {
                    Logs.Warn("blocks-base",
                        "Snow blocks: the game's ice cube (piece_icecube) wasn't found, so there are no snow blocks.", 10f);
                    return;
                }
                for (int i = 0; i < SnowBlockMath.Blocks.Length; i++)
                {
                    BlockSpec spec = SnowBlockMath.Blocks[i];
                    // Each kind has its own try, so a failure skips only that kind and the others
                    // are still made.
                    try
                    {
                        PieceConfig config = new PieceConfig
                        {
                            Name = "$piece_sylero_sd_" + spec.Key,
                            Description = "$piece_sylero_sd_" + spec.Key + "_description",
                            PieceTable = PieceTables.Hammer,
                            Category = PieceCategories.DeepNorth,
                            Usage = spec.Usage,
                            Enabled = Enabled.Value
                        };
                        // Copies the ice cube under the spec's prefab name, with the localization
                        // tokens registered in Apply.
                        CustomPiece piece = new CustomPiece(spec.Prefab, BasePiece, config);
                        if (!piece.PiecePrefab || !piece.Piece)
                        {
                            Logs.Warn("blocks-make", "Snow blocks: the copy of the ice cube for " + spec.Name +
                                " didn't work, so it can't be built.", 10f);
                            continue;
                        }
                        // Reshape has to run before ChooseLook: it captures the ice cube's
                        // materials into s_ice and s_cap before destroying them, and the auto and
                        // ice looks read those.
                        Reshape(piece.PiecePrefab, spec, i);
                        // A look is chosen when the first piece is made, and again on later pieces
                        // while no material has been found.
                        if (!s_current)
                            ChooseLook();
                        Paint(piece.PiecePrefab);
                        string iconWhy;
                        // Rendered after Paint, so the icon shows the chosen look.
                        piece.Piece.m_icon = Icon(piece.PiecePrefab, out iconWhy);
                        Prefabs[i] = piece.PiecePrefab;
                        WearNTear wear = piece.PiecePrefab.GetComponent<WearNTear>();
                        if (wear)
                            s_snowWear.Add(wear);
                        // Rules go on before AddPiece so the piece is registered with a cost; if
                        // the Snow item isn't ready yet the piece stays disabled until Registered
                        // runs ApplyRules again.
                        ApplyRule(i, SnowDrop(), NeedWorkbench.Value ? Workbench() : null);
                        PieceManager.Instance.AddPiece(piece);
                        s_made++;
                        Logs.Always("Snow blocks: " + spec.Prefab + " (" + spec.Name + ", " + Size(spec) + ", " +
                            Costs[i].Value + " Snow" +
                            (wear ? ", " + wear.m_materialType + " support, health " + Snow.F(wear.m_health, "0") : "") +
                            ", icon " + iconWhy + ") made for the hammer's Deep North tab.");
                    }
                    catch (Exception ex)
                    {
                        Logs.Warn("blocks-make", "Snow blocks: making " + spec.Name +
                            " failed, so it can't be built: " + ex, 10f);
                    }
                }
                Logs.Always("Snow blocks: " + s_made + " of " + SnowBlockMath.Blocks.Length +
                    " snow pieces made; look " + s_lookName + " (" + s_lookWhy + ").");
            }
            catch (Exception ex)
            {
                Logs.Warn("blocks-make", "Snow blocks: making the snow pieces failed: " + ex, 10f);
            }
        }

        /// <summary>
        /// Replaces the copied ice cube's visuals and physics with the spec's shape and sets the
        /// piece and wear fields for snow; kind is the spec's index.
        /// </summary>
        private static void Reshape(GameObject prefab, BlockSpec s, int kind)
        {
            Piece piece = prefab.GetComponent<Piece>();
            WearNTear wear = prefab.GetComponent<WearNTear>();

            // Materials are read here, before the renderers go; a renderer on the WearNTear snow
            // object gives the roof snow material, any other the ice body, and the first of each
            // found across all pieces is kept.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material material = renderer.sharedMaterial;
                if (!material)
                    continue;
                if (wear && ReferenceEquals(renderer.gameObject, wear.m_snow))
                {
                    if (!s_cap)
                        s_cap = material;
                }
                else if (!s_ice)
                    s_ice = material;
            }

            // The layer of the first solid collider is reused for the new model, collider and snap
            // point objects; failing that the piece layer, then the prefab's own layer.
            int layer = -1;
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider && !collider.isTrigger)
                {
                    layer = collider.gameObject.layer;
                    break;
                }
            }
            if (layer < 0)
                layer = LayerMask.NameToLayer("piece");
            if (layer < 0)
                layer = prefab.layer;

            // DestroyImmediate removes these at once, so the components and children added below
            // don't sit next to the old ones.
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            foreach (Collider collider in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (Renderer renderer in prefab.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(renderer);
            foreach (MeshFilter filter in prefab.GetComponents<MeshFilter>())
                UnityEngine.Object.DestroyImmediate(filter);
            // Children are removed from the last index down, since each immediate destroy shrinks
            // childCount.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);

            Mesh mesh = MeshOf(kind, s);
            GameObject model = new GameObject("model") { layer = layer };
            model.transform.SetParent(prefab.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>();

            GameObject colliders = new GameObject("collider") { layer = layer };
            colliders.transform.SetParent(prefab.transform, false);
            // The box is centred half its height up, so the piece's origin lies on its bottom
            // face; e.g. a height of 1 gives a centre 0.5 up.
            if (s.Shape == BlockShape.Box)
            {
                BoxCollider box = colliders.AddComponent<BoxCollider>();
                box.size = new Vector3(s.X, s.Y, s.Z);
                box.center = new Vector3(0f, s.Y / 2f, 0f);
            }
            else if (s.Shape == BlockShape.Wedge)
            {
                // A wedge is convex, so the render mesh itself serves as a convex collider.
                MeshCollider wedge = colliders.AddComponent<MeshCollider>();
                wedge.sharedMesh = mesh;
                wedge.convex = true;
            }
            else
            {
                // An arch has an opening and is not convex, so it is split into convex hulls from
                // SnowBlockMath, each a MeshCollider named with a running index.
                int hullIndex = 0;
                foreach (float[] hull in SnowBlockMath.ArchHulls(s.X, s.Y, s.Z))
                {
                    MeshCollider part = colliders.AddComponent<MeshCollider>();
                    part.sharedMesh = ToMesh(SnowBlockMath.HullMesh(hull), s.Prefab + "_hull" + hullIndex++);
                    part.convex = true;
                }
            }

            foreach (float[] point in SnowBlockMath.SnapPoints(s))
            {
                // Snap points are inactive child objects tagged snappoint, placed at the spec's
                // local positions.
                GameObject snap = new GameObject("_snappoint") { tag = "snappoint", layer = layer };
                snap.transform.SetParent(prefab.transform, false);
                snap.transform.localPosition = new Vector3(point[0], point[1], point[2]);
                snap.SetActive(false);
            }

            // All three wear states show the one model, and the wet, snow, fragment and non-solid
            // renderer references are cleared, since the children they pointed at were destroyed
            // above.
            if (wear)
            {
                wear.m_new = model;
                wear.m_worn = model;
                wear.m_broken = model;
                wear.m_wet = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
                wear.m_fragmentRoots = new GameObject[0];
                wear.m_autoCreateFragments = false;
                wear.m_nonSolidRenderers?.Clear();
                // The Ice material type is what the support postfix checks for, together with the
                // SnowBlock marker.
                wear.m_materialType = WearNTear.MaterialType.Ice;
                wear.m_requiredBiome = Heightmap.Biome.None;
            }
            // Lets snow pieces go anywhere, deep snow included, and rotate; the SnowBlock
            // component added after this block records the kind index, which the console status
            // uses to count loaded blocks by kind.
            if (piece)
            {
                piece.m_allowedInDeepSnow = true;
                piece.m_onlyInBiome = Heightmap.Biome.None;
                piece.m_groundPiece = false;
                piece.m_groundOnly = false;
                piece.m_canRotate = true;
            }
            (prefab.GetComponent<SnowBlock>() ?? prefab.AddComponent<SnowBlock>()).m_kind = kind;
        }

        /// <summary>
        /// Builds each kind's mesh once from SnowBlockMath, choosing the wedge, arch or box builder
        /// by shape, and caches it in s_meshes.
        /// </summary>
        private static Mesh MeshOf(int kind, BlockSpec s)
        {
            if (s_meshes[kind])
                return s_meshes[kind];
            SnowBlockMath.MeshData data = s.Shape == BlockShape.Wedge ? SnowBlockMath.WedgeMesh(s.X, s.Y, s.Z)
                : s.Shape == BlockShape.Arch ? SnowBlockMath.ArchMesh(s.X, s.Y, s.Z)
                : SnowBlockMath.BoxMesh(s.X, s.Y, s.Z);
            Mesh mesh = ToMesh(data, s.Prefab + "_mesh");
            // Tangents are worked out after the normals and uvs exist, which RecalculateTangents
            // reads.
            mesh.RecalculateTangents();
            return s_meshes[kind] = mesh;
        }

        /// <summary>
        /// Turns SnowBlockMath's flat arrays into a Unity mesh; bounds are recalculated after the
        /// vertices are set.
        /// </summary>
        private static Mesh ToMesh(SnowBlockMath.MeshData d, string name)
        {
            int count = d.Count;
            Vector3[] vertices = new Vector3[count];
            Vector3[] normals = new Vector3[count];
            Vector2[] uvs = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                // P and N hold three floats per vertex and UV two, so vertex 2 reads P[6], P[7],
                // P[8] and UV[4], UV[5].
                vertices[i] = new Vector3(d.P[i * 3], d.P[i * 3 + 1], d.P[i * 3 + 2]);
                normals[i] = new Vector3(d.N[i * 3], d.N[i * 3 + 1], d.N[i * 3 + 2]);
                uvs[i] = new Vector2(d.UV[i * 2], d.UV[i * 2 + 1]);
            }
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = d.T.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Tries three pictures in turn, a 128 by 128 isometric render, the Snow item's first icon,
        /// then a blank sprite, and adds each step to why for the log.
        /// </summary>
        private static Sprite Icon(GameObject prefab, out string why)
        {
            try
            {
                Sprite rendered = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128,
                    Height = 128
                });
                if (rendered)
                {
                    why = "rendered";
                    return rendered;
                }
                why = "not rendered (nothing to see)";
            }
            catch (Exception ex)
            {
                why = "not rendered (" + ex.GetType().Name + ": " + ex.Message + ")";
            }

            Sprite snowIcon = null;
            try
            {
                // Any failure while reading the Snow item's icon counts as no icon and falls
                // through to the blank picture.
                ItemDrop snow = SnowItem.Prefab ? SnowItem.Prefab.GetComponent<ItemDrop>() : null;
                Sprite[] icons = snow ? snow.m_itemData.m_shared.m_icons : null;
                if (icons != null && icons.Length != 0)
                    snowIcon = icons[0];
            }
            catch (Exception)
            {
            }
            if (snowIcon)
            {
                why += ", the Snow picture instead";
                return snowIcon;
            }
            why += ", a blank picture instead";
            // Sprite over the whole built-in white texture with its pivot in the centre.
            Texture2D white = Texture2D.whiteTexture;
            return Sprite.Create(white, new Rect(0f, 0f, white.width, white.height), new Vector2(0.5f, 0.5f));
        }

        private static void ChooseLook()
        {
            // The console override, when set, wins over the config value.
            s_current = Pick(s_sessionLook ?? Look.Value, out s_lookName, out s_lookWhy);
        }

        /// <summary>
        /// "ice" gives the tinted ice; any other non-empty value but "auto" is looked up by name
        /// and used even if Unusable objects, with the objection only noted; a name not found logs
        /// a warning and falls through to auto.
        /// </summary>
        private static Material Pick(string wanted, out string name, out string why)
        {
            string look = (wanted ?? "").Trim();
            if (look.Equals("ice", StringComparison.OrdinalIgnoreCase))
            {
                Material tinted = Tinted();
                name = "ice";
                why = "the game's ice painted white" +
                    (tinted ? ", " + Describe(tinted) : ", but there was no ice material either");
                return tinted;
            }
            if (look.Length > 0 && !look.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                string from;
                Material chosen = Find(look, out from);
                if (chosen)
                {
                    name = chosen.name;
                    string problem = Unusable(chosen);
                    why = "as set: " + from + ", " + Describe(chosen) + (problem != null ? "; note: it " + problem : "");
                    return chosen;
                }
                Logs.Warn("look-missing", "Snow blocks: there is no material called " + look +
                    " in the game, so the look is auto.", 60f);
            }

            // Each auto candidate that fails is recorded with its reason, so the log explains why
            // a later one or the fallback was used.
            List<string> skipped = new List<string>();
            foreach (string candidate in AutoLooks)
            {
                string from;
                Material material = Find(candidate, out from);
                string problem = Unusable(material);
                if (problem == null)
                {
                    name = candidate;
                    why = "auto: " + from + ", " + Describe(material) +
                        (skipped.Count > 0 ? "; skipped " + string.Join(", ", skipped.ToArray()) : "");
                    return material;
                }
                skipped.Add(candidate + " (" + problem + ")");
            }
            // When every auto candidate fails, tinted ice is the fallback; it is null if no ice
            // material was captured, and then nothing gets painted.
            Material fallback = Tinted();
            name = "ice";
            why = "auto: skipped " + string.Join(", ", skipped.ToArray()) + ", so the game's ice painted white" +
                (fallback ? ", " + Describe(fallback) : "");
            return fallback;
        }

        /// <summary>
        /// Resolves a material name: snowlantern_mat is searched on the lantern's renderers,
        /// snow_flat is served by the captured roof snow when its name matches, and anything else,
        /// or either of these when not found that way, goes to Jotunn's material cache, where an
        /// exception counts as not found.
        /// </summary>
        private static Material Find(string name, out string from)
        {
            from = "the game's material " + name;
            if (name.Equals("snowlantern_mat", StringComparison.OrdinalIgnoreCase))
            {
                from = "the packed snow of the game's snow lantern (piece_snowlantern)";
                GameObject lantern = PrefabManager.Instance.GetPrefab(Lantern);
                if (lantern)
                {
                    foreach (Renderer renderer in lantern.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material material in renderer.sharedMaterials)
                        {
                            // Names are compared without the " (Instance)" suffix, so a material
                            // instance still matches.
                            if (material && BaseName(material.name).Equals("snowlantern_mat", StringComparison.OrdinalIgnoreCase))
                                return material;
                        }
                    }
                }
            }
            if (name.Equals("snow_flat", StringComparison.OrdinalIgnoreCase) && s_cap &&
                BaseName(s_cap.name).Equals("snow_flat", StringComparison.OrdinalIgnoreCase))
            {
                from = "the snow on top of the game's ice cube (its roof snow)";
                return s_cap;
            }
            try
            {
                return PrefabManager.Cache.GetPrefab<Material>(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// E.g. "snow_flat (Instance)" gives "snow_flat"; null gives an empty string.
        /// </summary>
        private static string BaseName(string n)
        {
            return (n ?? "").Replace(" (Instance)", "").Trim();
        }

        /// <summary>
        /// Returns null for a usable material, else a reason that reads after "it", e.g. "is
        /// see-through (render queue 3000)".
        /// </summary>
        private static string Unusable(Material m)
        {
            if (!m)
                return "not found";
            if (!m.shader)
                return "has no shader";
            // Unity's transparent queues start at 2500, so anything from there up would make
            // blocks see-through.
            if (m.renderQueue >= 2500)
                return "is see-through (render queue " + m.renderQueue + ")";
            // Counts as glowing only when emission is on and the emission colour's strongest
            // channel is above 0.05.
            if (m.IsKeywordEnabled("_EMISSION") && m.HasProperty("_EmissionColor") &&
                m.GetColor("_EmissionColor").maxColorComponent > 0.05f)
                return "glows";
            return null;
        }

        private static string Describe(Material m)
        {
            if (!m)
                return "none";
            return "shader " + (m.shader ? m.shader.name : "none") + ", render queue " + m.renderQueue;
        }

        /// <summary>
        /// Builds once a copy of the captured ice material with a near-white colour, low smoothness
        /// and no metal, so the game's own ice keeps its look; null when no ice material was
        /// captured.
        /// </summary>
        private static Material Tinted()
        {
            if (s_tinted)
                return s_tinted;
            if (!s_ice)
                return null;
            Material tinted = new Material(s_ice) { name = "sylero_sd_snow_ice" };
            if (tinted.HasProperty("_Color"))
                tinted.color = new Color(0.94f, 0.96f, 1f, 1f);
            if (tinted.HasProperty("_Glossiness"))
                tinted.SetFloat("_Glossiness", 0.15f);
            if (tinted.HasProperty("_Smoothness"))
                tinted.SetFloat("_Smoothness", 0.15f);
            if (tinted.HasProperty("_Metallic"))
                tinted.SetFloat("_Metallic", 0f);
            // A transparent copy is switched to opaque blending, source one, destination zero and
            // depth writes on, and moved to queue 2000, so the blocks are solid.
            if (tinted.renderQueue >= 2500)
            {
                if (tinted.HasProperty("_SrcBlend"))
                    tinted.SetInt("_SrcBlend", 1);
                if (tinted.HasProperty("_DstBlend"))
                    tinted.SetInt("_DstBlend", 0);
                if (tinted.HasProperty("_ZWrite"))
                    tinted.SetInt("_ZWrite", 1);
                tinted.DisableKeyword("_ALPHABLEND_ON");
                tinted.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                tinted.renderQueue = 2000;
            }
            return s_tinted = tinted;
        }

        /// <summary>
        /// Puts the current material on each MeshRenderer under the object, inactive children too.
        /// </summary>
        private static void Paint(GameObject go)
        {
            if (!go || !s_current)
                return;
            foreach (MeshRenderer renderer in go.GetComponentsInChildren<MeshRenderer>(true))
                renderer.sharedMaterial = s_current;
        }

        /// <summary>
        /// Paints the prefabs first so new placements use the look, then each loaded block; the
        /// count returned covers loaded blocks only.
        /// </summary>
        private static int ApplyLook()
        {
            foreach (GameObject prefab in Prefabs)
                Paint(prefab);
            int painted = 0;
            foreach (SnowBlock block in SnowBlock.s_all)
            {
                if (block)
                {
                    Paint(block.gameObject);
                    painted++;
                }
            }
            return painted;
        }

        /// <summary>The snow the blocks are made from.</summary>
        private static ItemDrop SnowDrop()
        {
            // Falls back to looking up the Snow item by name in ObjectDB; null while neither is
            // available, which leaves the pieces unbuildable.
            ItemDrop snow = SnowItem.Prefab ? SnowItem.Prefab.GetComponent<ItemDrop>() : null;
            if (!snow && ObjectDB.instance)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab("sylero_sd_Snow");
                snow = item ? item.GetComponent<ItemDrop>() : null;
            }
            return snow;
        }

        /// <summary>The game's workbench, when builds near one are required.</summary>
        private static CraftingStation Workbench()
        {
            // A missing workbench returns null, which ApplyRule stores as no crafting station, so
            // the pieces can be built anywhere.
            GameObject bench = PrefabManager.Instance.GetPrefab("piece_workbench");
            CraftingStation station = bench ? bench.GetComponent<CraftingStation>() : null;
            if (!station)
                Logs.Warn("blocks-bench",
                    "Snow blocks: the game's workbench wasn't found, so snow pieces need none.", 60f);
            return station;
        }

        /// <summary>
        /// Sets one prefab's enabled state, cost, workbench and health; kinds that failed to be
        /// made are skipped.
        /// </summary>
        private static void ApplyRule(int i, ItemDrop snow, CraftingStation bench)
        {
            Piece piece = Prefabs[i] ? Prefabs[i].GetComponent<Piece>() : null;
            if (!piece)
                return;
            // With no Snow item the piece is disabled and its requirement list is empty.
            piece.m_enabled = Enabled.Value && snow;
            // A single Snow requirement with no extra per level, and m_recover set so taking the
            // piece down returns the Snow.
            piece.m_resources = snow
                ? new[]
                {
                    new Piece.Requirement
                    {
                        m_resItem = snow,
                        m_amount = Costs[i].Value,
                        m_amountPerLevel = 0,
                        m_recover = true
                    }
                }
                : new Piece.Requirement[0];
            piece.m_craftingStation = bench;
            // Only the prefab's health changes here; blocks already placed are updated by
            // HealthOnLoaded.
            WearNTear wear = Prefabs[i].GetComponent<WearNTear>();
            if (wear)
                wear.m_health = Health.Value;
        }

        /// <summary>
        /// Reapplies all rules to the prefabs and loaded blocks; called on any setting change,
        /// config sync and registration, and errors are logged, not thrown.
        /// </summary>
        internal static void ApplyRules()
        {
            try
            {
                if (s_made == 0)
                    return;
                ItemDrop snow = SnowDrop();
                CraftingStation bench = NeedWorkbench.Value ? Workbench() : null;
                for (int i = 0; i < Prefabs.Length; i++)
                    ApplyRule(i, snow, bench);
                int healed = HealthOnLoaded();
                // The summary covers buildability, the six costs in
                // block/half/wall/floor/slope/arch order, the workbench rule and health.
                string rules = (Enabled.Value
                        ? snow ? "buildable" : "NOT buildable: there is no Snow item"
                        : "not buildable (Snow blocks is off)") +
                    ", costs " + string.Join("/", Costs.Select(c => c.Value.ToString()).ToArray()) +
                    " Snow (block/half/wall/floor/slope/arch), " +
                    (bench ? "near a workbench" : "no workbench needed") +
                    ", health " + Snow.F(Health.Value, "0.#") + " (the game's ice cube: 10)";
                if (healed > 0)
                    Logs.Info("blocks-health", "Snow blocks: " + healed + " loaded snow blocks now have " +
                        Snow.F(Health.Value, "0.#") + " health at full strength" +
                        (Game.m_worldLevel > 0 ? " (more with the world level, as every piece)" : "") + ".", 10f);
                // Logged only when the summary differs from the last one, and as a warning when
                // there is no Snow item.
                if (rules != s_lastRules)
                {
                    s_lastRules = rules;
                    if (!snow)
                        Logs.Warn("blocks-nosnow", "Snow blocks: " + rules + ".", 60f);
                    else
                        Logs.Always("Snow blocks: " + rules + ".");
                }
            }
            catch (Exception ex)
            {
                Logs.Warn("blocks-rules", "Snow blocks: applying the costs failed: " + ex.Message, 60f);
            }
        }

        /// <summary>
        /// Sets full health on loaded snow blocks and returns how many changed.
        /// </summary>
        private static int HealthOnLoaded()
        {
            int changed = 0;
            float health = Health.Value;
            // Adds the world level bonus like the game: health × (1 + level × multiplier); e.g.
            // 100 health, level 2 and multiplier 0.5 give 100 + 2 × 0.5 × 100 = 200.
            if (Game.m_worldLevel > 0 && Game.instance)
                health += Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier * health;
            foreach (SnowBlock block in SnowBlock.s_all)
            {
                WearNTear wear = block ? block.m_wear : null;
                // Skips blocks without a valid network view and blocks already within 0.001 of the
                // target.
                if (!wear || !block.m_nview || !block.m_nview.IsValid() ||
                    Mathf.Abs(wear.m_health - health) < 0.001f)
                    continue;
                wear.m_health = health;
                // Health stored in the ZDO, full when none is stored, sets the health share
                // clamped to 0..1; e.g. 50 stored against a new 200 gives 0.25.
                float current = block.m_nview.GetZDO().GetFloat(ZDOVars.s_health, health);
                if (HealthShare() != null)
                    s_healthShare(wear) = Mathf.Clamp01(current / health);
                changed++;
            }
            return changed;
        }

        private static AccessTools.FieldRef<WearNTear, float> HealthShare()
        {
            if (s_healthShareLooked)
                return s_healthShare;
            s_healthShareLooked = true;
            try
            {
                // If the field isn't found, loaded blocks keep their old share until something
                // updates them, as the warning says.
                s_healthShare = AccessTools.FieldRefAccess<WearNTear, float>("m_healthPercentage");
            }
            catch (Exception ex)
            {
                Logs.Warn("blocks-health-share", "Snow blocks: the game's health share of a piece wasn't found (" +
                    ex.Message + "); loaded blocks show their new health once they are hit, melted or repaired.", 60f);
            }
            return s_healthShare;
        }

        /// <summary>
        /// Priority Last puts this postfix after others on the method, so its values are the ones
        /// the game reads.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterMaterialProperties(WearNTear __instance, ref float maxSupport, ref float minSupport,
            ref float horizontalLoss, ref float verticalLoss)
        {
            // Leaves values alone while SupportOf measures other mods, for non-Ice pieces, and
            // when the setting is off or not bound yet.
            if (s_bypass || ReferenceEquals(__instance, null) ||
                __instance.m_materialType != WearNTear.MaterialType.Ice ||
                KeepIceSupport == null || !KeepIceSupport.Value)
                return;
            // Prefabs match through s_snowWear, placed copies through their SnowBlock component;
            // other ice pieces keep what they were given.
            if (!s_snowWear.Contains(__instance))
            {
                SnowBlock block;
                if (!__instance || !__instance.TryGetComponent(out block))
                    return;
            }
            maxSupport = IceMax;
            minSupport = IceMin;
            horizontalLoss = IceAcross;
            verticalLoss = IceUp;
            s_supportSet++;
        }

        /// <summary>
        /// Reads the support a snow piece gets by calling GetMaterialProperties on the first made
        /// prefab's WearNTear; with ours false the bypass hides the postfix, so the result is what
        /// the game and other patches give ice.
        /// </summary>
        private static bool SupportOf(bool ours, out float max, out float min, out float across, out float up, out string error)
        {
            max = min = across = up = 0f;
            error = null;
            WearNTear wear = Prefabs.Where(p => p != null)
                .Select(p => p.GetComponent<WearNTear>())
                .FirstOrDefault(x => x != null);
            if (!wear)
            {
                error = "no snow piece made";
                return false;
            }
            // The earlier bypass value is saved and restored in finally, so a failed call can't
            // leave the postfix switched off.
            bool bypass = s_bypass;
            s_bypass = !ours;
            try
            {
                if (s_matProps == null)
                    s_matProps = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
                // The four slots come back filled because the method's parameters are out or ref
                // values, which reflection writes back into the array.
                object[] args = new object[4];
                s_matProps.Invoke(wear, args);
                max = (float)args[0];
                min = (float)args[1];
                across = (float)args[2];
                up = (float)args[3];
                return true;
            }
            catch (Exception ex)
            {
                // Reflection wraps the method's own exception, so the inner one is reported when
                // present.
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                error = inner.GetType().Name + ": " + inner.Message;
                return false;
            }
            finally
            {
                s_bypass = bypass;
            }
        }

        private static bool IsIce(float max, float min, float across, float up)
        {
            // Across is compared with a 0.0001 tolerance, enough for a value stored as 0.3333333.
            return Mathf.Approximately(max, IceMax) && Mathf.Approximately(min, IceMin) &&
                Mathf.Abs(across - IceAcross) < 0.0001f && Mathf.Approximately(up, IceUp);
        }

        private static string Values(float max, float min, float across, float up)
        {
            return "max " + Snow.F(max, "0.##") + ", min " + Snow.F(min, "0.##") + ", loss " +
                Snow.F(up, "0.###") + " a metre up, " + Snow.F(across, "0.###") + " across";
        }

        /// <summary>
        /// Lists the Harmony owners of patches on GetMaterialProperties other than this mod's own
        /// id, without duplicates; empty text when there are none or on error.
        /// </summary>
        private static string Patchers()
        {
            try
            {
                if (s_matProps == null)
                    s_matProps = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
                Patches patches = Harmony.GetPatchInfo(s_matProps);
                if (patches == null)
                    return "";
                string[] owners = patches.Owners.Where(o => o != "sylero.SnowDay").Distinct().ToArray();
                return owners.Length != 0 ? " (patched by " + string.Join(", ", owners) + ")" : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Builds the support report: the values snow pieces get, whether they are the game's ice
        /// values, the setting's state, and what ice gets without the postfix.
        /// </summary>
        internal static string SupportText(out bool none)
        {
            none = false;
            float max, min, across, up;
            string error;
            if (!SupportOf(true, out max, out min, out across, out up, out error))
                return "Snow blocks: support not known (" + error + ")";
            // None means no support at all: a max of zero or less, or a max below the min.
            none = max <= 0f || max < min;
            bool ice = IsIce(max, min, across, up);
            string text = "Snow blocks: snow pieces get support " + Values(max, min, across, up) +
                (ice ? " (the game's own Ice values)" : " (not the game's own Ice: 1000, 100, 0.125, 0.333)") +
                "; Snow blocks keep ice support is " + (KeepIceSupport.Value ? "on" : "off") +
                (s_supportPatched ? "" : " but couldn't be set up");
            // Read again with the postfix bypassed, to tell whether another mod changes ice and
            // whether snow pieces are shielded from that.
            float otherMax, otherMin, otherAcross, otherUp;
            string otherError;
            if (SupportOf(false, out otherMax, out otherMin, out otherAcross, out otherUp, out otherError))
            {
                if (IsIce(otherMax, otherMin, otherAcross, otherUp))
                    text += ". No other mod changes ice's support";
                else
                    text += ". Another mod changes ice's support" + Patchers() + " to " +
                        Values(otherMax, otherMin, otherAcross, otherUp) +
                        (KeepIceSupport.Value && s_supportPatched
                            ? "; that stays for the game's own ice blocks and other ice pieces, not for snow pieces"
                            : "; snow pieces get that too");
            }
            if (none)
                text += NoSupport;
            return text;
        }

        /// <summary>
        /// After the ice support setting changes, makes loaded blocks work out their support again
        /// and logs the new report.
        /// </summary>
        private static void SupportChanged()
        {
            int cleared = 0;
            int refilled = 0;
            try
            {
                MethodInfo clear = AccessTools.Method(typeof(WearNTear), "ClearCachedSupport");
                MethodInfo getMax = AccessTools.Method(typeof(WearNTear), "GetMaxSupport");
                AccessTools.FieldRef<WearNTear, float> support = AccessTools.FieldRefAccess<WearNTear, float>("m_support");
                foreach (SnowBlock block in SnowBlock.s_all)
                {
                    if (!block || !block.m_wear || clear == null)
                        continue;
                    // Blocks this game owns start from their new max support, both in the field
                    // and in the ZDO, so a value cached under the old setting doesn't carry over.
                    if (getMax != null && block.m_nview && block.m_nview.IsValid() && block.m_nview.IsOwner())
                    {
                        float full = (float)getMax.Invoke(block.m_wear, null);
                        support(block.m_wear) = full;
                        block.m_nview.GetZDO().Set(ZDOVars.s_support, full);
                        refilled++;
                    }
                    // Clearing the cache makes the next support check ask GetMaterialProperties
                    // again with the current setting.
                    clear.Invoke(block.m_wear, null);
                    cleared++;
                }
            }
            catch (Exception ex)
            {
                Logs.Warn("blocks-support-clear",
                    "Snow blocks: making loaded blocks work out their support again failed: " + ex.Message, 60f);
            }
            if (s_made == 0)
                return;
            bool none;
            string text = SupportText(out none) + " (" + cleared + " loaded blocks look again, " + refilled +
                " of them run by this game start from full support)";
            if (none)
            {
                Logs.Warn("blocks-support", text + ".", 60f);
                return;
            }
            Logs.Always(text + ".");
        }

        /// <summary>
        /// Reapplies rules each time pieces are registered, then reports once per session how many
        /// snow pieces reached the hammer's table and what support they get.
        /// </summary>
        private static void Registered()
        {
            ApplyRules();
            if (s_reported || s_made == 0)
                return;
            s_reported = true;
            try
            {
                PieceTable table = PieceManager.Instance.GetPieceTable(PieceTables.Hammer);
                int listed = table ? Prefabs.Count(p => p != null && table.m_pieces.Contains(p)) : 0;
                Piece first = Prefabs.Where(p => p != null).Select(p => p.GetComponent<Piece>()).FirstOrDefault();
                Logs.Always("Snow blocks: " + listed + " of " + s_made + " snow pieces are in the hammer's list" +
                    (first ? ", tab " + first.m_category : "") +
                    (!table ? " (the hammer's piece table wasn't found)" : "") + ".");
                bool none;
                string text = SupportText(out none);
                if (none)
                    Logs.Warn("blocks-support", text + ".", 60f);
                else
                    Logs.Always(text + ".");
            }
            catch (Exception ex)
            {
                Logs.Warn("blocks-reg", "Snow blocks: checking the hammer's list failed: " + ex.Message, 60f);
            }
        }

        /// <summary>
        /// Counts each placement, then logs the first block of each kind this session with what the
        /// melting rules say will happen to it there.
        /// </summary>
        internal static void Placed(SnowBlock b)
        {
            s_placed++;
            if (!b || b.m_spec == null)
                return;
            string key = "block-first-" + b.m_spec.Prefab;
            if (!s_firstPlaced.Add(key))
                return;
            Vector3 centre = b.Centre;
            string why;
            Warmth warmth = Melting.WarmthAt(centre, b.m_spec.HeatReach, out why);
            Logs.Once(key, "Snow blocks: first " + b.m_spec.Name + " placed this session, at " + Snow.Pos(centre) +
                " height " + Snow.M(b.transform.position.y) + ": " + Melting.Fate(warmth, why) + ".");
        }

        /// <summary>
        /// Matches the object's prefab name against the specs; null for anything that isn't a snow
        /// piece.
        /// </summary>
        internal static BlockSpec SpecOf(GameObject go)
        {
            string name = Utils.GetPrefabName(go);
            return SnowBlockMath.Blocks.FirstOrDefault(s => s.Prefab == name);
        }

        /// <summary>
        /// Console command: "look" with no argument lists the current look and loaded snow, ice and
        /// frost materials; with an argument it sets a look until quit; anything else prints the
        /// full status.
        /// </summary>
        internal static IEnumerable<string> Command(string sub, string arg)
        {
            List<string> lines = new List<string>();
            if ((sub ?? "").Equals("look", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(arg))
                {
                    lines.Add("Snow blocks look like " + s_lookName + " (" + s_lookWhy + ").");
                    SortedDictionary<string, string> found = new SortedDictionary<string, string>();
                    // Up to 40 materials whose names contain snow, ice or frost, sorted and kept
                    // once per base name, each with its shader, queue and any problem.
                    foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
                    {
                        string name = material ? BaseName(material.name) : "";
                        string lower = name.ToLowerInvariant();
                        if (name.Length == 0 || found.ContainsKey(name))
                            continue;
                        if (lower.Contains("snow") || lower.Contains("ice") || lower.Contains("frost"))
                        {
                            string problem = Unusable(material);
                            found[name] = Describe(material) + (problem != null ? ", " + problem : "");
                            if (found.Count >= 40)
                                break;
                        }
                    }
                    lines.Add("Snow, ice and frost materials loaded now: " +
                        (found.Count == 0
                            ? "none"
                            : string.Join("; ", found.Select(kv => kv.Key + " (" + kv.Value + ")").ToArray())) + ".");
                    lines.Add("Try one: snowday blocks look <name>, or auto, or ice.");
                    return lines;
                }
                // The console look is kept in s_sessionLook, so it outlasts later ChooseLook calls
                // until the config value changes.
                s_sessionLook = arg.Trim();
                ChooseLook();
                int painted = ApplyLook();
                lines.Add("Snow blocks now look like " + s_lookName + " (" + s_lookWhy + "), on " + painted +
                    " loaded blocks, until you quit. To keep it, set Snow block look = " + s_sessionLook +
                    " in 6 - Snow blocks.");
                return lines;
            }

            foreach (string line in Status())
                lines.Add(line);
            int[] byKind = new int[SnowBlockMath.Blocks.Length];
            int owned = 0;
            foreach (SnowBlock block in SnowBlock.s_all)
            {
                if (!block || !block.m_nview || !block.m_nview.IsValid())
                    continue;
                // Only kinds within the spec range are counted, so a block with an unset kind
                // can't index past the array.
                if (block.m_kind >= 0 && block.m_kind < byKind.Length)
                    byKind[block.m_kind]++;
                if (block.m_nview.IsOwner())
                    owned++;
            }
            lines.Add("Loaded snow blocks: " + string.Join(", ",
                    SnowBlockMath.Blocks.Select((s, i) => s.Name + " " + byKind[i]).ToArray()) +
                "; " + owned + " owned by this game.");
            bool none;
            lines.Add(SupportText(out none) + "; set on " + s_supportSet + " support checks this session.");
            foreach (string line in Melting.Status())
                lines.Add(line);
            lines.Add("Also: snowday blocks look [auto|ice|<material name>].");
            return lines;
        }

        /// <summary>The snow blocks' status lines for the console.</summary>
        internal static IEnumerable<string> Status()
        {
            yield return "snow blocks " + Snow.OnOff(Enabled.Value) +
                " (" + s_made + " pieces, health " + Snow.F(Health.Value, "0.#") +
                ", ice support " + (KeepIceSupport.Value ? "kept" : "as other mods set it") +
                ", look " + s_lookName + (NeedWorkbench.Value ? ", near a workbench" : "") + ")";
            yield return "Snow blocks: costs " + string.Join("/",
                    Costs.Select(c => c.Value.ToString()).ToArray()) +
                " Snow (block/half/wall/floor/slope/arch); " + s_placed + " placed this session; " +
                SnowBlock.s_all.Count + " loaded; look: " + s_lookWhy + ".";
        }

        /// <summary>
        /// Compares WearNTear by object identity and hashes with the runtime hash, not with Unity's
        /// own equality for objects.
        /// </summary>
        private sealed class ByReference : IEqualityComparer<WearNTear>
        {
            public bool Equals(WearNTear a, WearNTear b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(WearNTear w)
            {
                return RuntimeHelpers.GetHashCode(w);
            }
        }
    }
}
