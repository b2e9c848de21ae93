using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace SnowDay {
  /// Solid snow: 0.5 m density samples in chunks of 16³, shaped by
  /// SnowShaping, with the settings of 5 - Solid snow. Each chunk is a networked
  /// object keeping its samples in its ZDO; the player who shapes sends the
  /// stroke to the others, whose games make it to the chunks they have loaded.
  internal static class SolidSnow {
    internal const string Section = "5 - Solid snow";
    internal const string PrefabName = "sylero_sd_SnowChunk";
    internal const string DataKey = "sylero_sd_vox";
    internal const string EditRpc = "sylero_sd_SnowEdit";
    // Seconds between melts, chunks drawn again each frame, and the texture's
    // repeats a metre.
    private const float MeltEvery = 5f;
    private const int DrawsPerFrame = 8;
    private const float UvScale = 0.25f;

    internal static ConfigEntry<bool> Shaping;
    internal static ConfigEntry<KeyboardShortcut> ModeKey, ShapeKey, ToolKey;
    internal static ConfigEntry<KeyCode> SizeKey, ExactKey;
    internal static ConfigEntry<float> StartRadius, MostRadius;
    internal static ConfigEntry<bool> Flattening, Smoothing, Shapes;
    internal static ConfigEntry<float> FlattenSnap, SmoothStrength, SquareTurn;
    internal static ConfigEntry<bool> SquareGrid;
    internal static ConfigEntry<float> PerCubicMetre;
    internal static ConfigEntry<SolidSnowPlaces> Places;
    internal static ConfigEntry<bool> NeverBury, OverPieces;
    internal static ConfigEntry<int> MostChunksPerZone;
    internal static ConfigEntry<bool> LiftPlayer, LiftItems;
    internal static ConfigEntry<float> EditsPerSecond;
    internal static ConfigEntry<bool> PlacedFalls;
    internal static ConfigEntry<PlacedSnowFall> FallHow;
    internal static ConfigEntry<bool> ShowHint, ShowBrush, KeyHintsOn, CameraOutOfSnow;

    /// The loaded chunks, by SnowVoxel.Key.
    internal static readonly Dictionary<long, SnowChunk> Chunks = new Dictionary<long, SnowChunk>();
    /// The chunks' layer, -1 until known.
    internal static int SnowLayer = -1;
    /// The networked chunk prefab, null until made.
    internal static GameObject Prefab;

    // Chunks to draw again; reused buffers for drawing and for the samples
    // around a chunk.
    private static readonly HashSet<long> s_redraw = new HashSet<long>();
    private static readonly SnowMeshBuffers s_buffers = new SnowMeshBuffers();
    private static readonly byte[] s_pad = new byte[SnowVoxel.P * SnowVoxel.P * SnowVoxel.P];
    private static readonly byte[] s_none = new byte[SnowVoxel.Count];
    private static readonly List<Vector3> s_verts = new List<Vector3>(), s_normals = new List<Vector3>();
    private static readonly List<Vector2> s_uvs = new List<Vector2>();
    private static readonly List<int> s_tris = new List<int>();
    private static float s_nextMelt;
    private static string s_look = "not made yet";

    // Totals for the status line.
    private static int s_made, s_removed, s_sent, s_received, s_refused, s_drawn;
    private static long s_melted;

    internal struct Plan {
      internal long Sum, Added, Removed;
      internal int Chunks, NewChunks, ZoneChunks;
    }

    internal static void Bind(ConfigFile cfg) {
      Shaping = cfg.Bind(Section, "Snow shaping", true, SnowDayPlugin.Host(
        "With a shovel in hand, the mode key turns shaping on: pile up, dig, flatten and smooth solid snow, paid for with Snow."));
      ModeKey = cfg.Bind(Section, "Shaping key", new KeyboardShortcut(KeyCode.G), SnowDayPlugin.Mine(
        "Turns shaping on and off while a shovel is in hand."));
      ShapeKey = cfg.Bind(Section, "Shape key", new KeyboardShortcut(KeyCode.H), SnowDayPlugin.Mine(
        "Changes the brush's shape (ball, square, pile)."));
      ToolKey = cfg.Bind(Section, "Tool key", new KeyboardShortcut(KeyCode.J), SnowDayPlugin.Mine(
        "Switches the secondary attack between flatten and smooth."));
      SizeKey = cfg.Bind(Section, "Brush size key", KeyCode.LeftAlt, SnowDayPlugin.Mine(
        "Hold it and turn the mouse wheel to size the brush."));
      ExactKey = cfg.Bind(Section, "Exact placement key", KeyCode.LeftShift, SnowDayPlugin.Mine(
        "Hold it to place piled-up snow right at the brush, without falling."));
      StartRadius = cfg.Bind(Section, "Brush size", 1f, SnowDayPlugin.Mine(
        "The brush's radius when shaping starts, in metres.", new AcceptableValueRange<float>(0.5f, 4f)));
      MostRadius = cfg.Bind(Section, "Largest brush", 3f, SnowDayPlugin.Host(
        "The largest brush radius, in metres.", new AcceptableValueRange<float>(0.5f, 3f)));
      Flattening = cfg.Bind(Section, "Flattening", true, SnowDayPlugin.Host(
        "The secondary attack flattens snow to the plane under the aim; off: it digs."));
      Smoothing = cfg.Bind(Section, "Smoothing", true, SnowDayPlugin.Host(
        "The tool key switches the secondary attack to smoothing."));
      Shapes = cfg.Bind(Section, "Brush shapes", true, SnowDayPlugin.Host(
        "Square and pile brushes besides the ball."));
      FlattenSnap = cfg.Bind(Section, "Flatten snap", 10f, SnowDayPlugin.Mine(
        "Flattening snaps to level ground within this many degrees.", new AcceptableValueRange<float>(0f, 45f)));
      SmoothStrength = cfg.Bind(Section, "Smooth strength", 0.5f, SnowDayPlugin.Mine(
        "How much one smoothing stroke evens out.", new AcceptableValueRange<float>(0.1f, 1f)));
      SquareTurn = cfg.Bind(Section, "Square turn", 15f, SnowDayPlugin.Mine(
        "The square brush turns in steps of this many degrees.", new AcceptableValueRange<float>(0f, 90f)));
      SquareGrid = cfg.Bind(Section, "Square grid", false, SnowDayPlugin.Mine(
        "The square brush keeps to a grid of its own size."));
      PerCubicMetre = cfg.Bind(Section, "Snow a m³", 4f, SnowDayPlugin.Host(
        "Snow items a cubic metre of solid snow costs, and gives back when dug.", new AcceptableValueRange<float>(0f, 20f)));
      Places = cfg.Bind(Section, "Where", SolidSnowPlaces.Anywhere, SnowDayPlugin.Host(
        "Where solid snow can be piled up."));
      NeverBury = cfg.Bind(Section, "Never bury anyone", true, SnowDayPlugin.Host(
        "Snow isn't piled up where it would bury a player or creature."));
      OverPieces = cfg.Bind(Section, "Over pieces", false, SnowDayPlugin.Host(
        "Snow can be piled up over building pieces."));
      MostChunksPerZone = cfg.Bind(Section, "Most chunks per zone", 200, SnowDayPlugin.Host(
        "The most solid snow chunks (8 m cubes) in one zone of 64 m.", new AcceptableValueRange<int>(1, 4096)));
      LiftPlayer = cfg.Bind(Section, "Lift the player", true, SnowDayPlugin.Host(
        "Snow piled up under you lifts you onto it."));
      LiftItems = cfg.Bind(Section, "Lift items", true, SnowDayPlugin.Host(
        "Snow piled up under dropped items lifts them onto it."));
      EditsPerSecond = cfg.Bind(Section, "Edits per second", 5f, SnowDayPlugin.Host(
        "The most shaping strokes a player makes each second.", new AcceptableValueRange<float>(1f, 20f)));
      PlacedFalls = cfg.Bind(Section, "Placed snow falls", true, SnowDayPlugin.Host(
        "Piled-up snow falls onto what is below it (see FallHow)."));
      FallHow = cfg.Bind(Section, "FallHow", PlacedSnowFall.SquaresDropWholeRestSettles, SnowDayPlugin.Host(
        "How placed snow falls: whole, or settling column by column."));
      ShowHint = cfg.Bind(Section, "Show hint", true, SnowDayPlugin.Mine("A hint beside the crosshair while shaping."));
      ShowBrush = cfg.Bind(Section, "Show brush", true, SnowDayPlugin.Mine("The brush drawn where it aims."));
      KeyHintsOn = cfg.Bind(Section, "Key hints", true, SnowDayPlugin.Mine("The shaping keys in the game's key hints."));
      CameraOutOfSnow = cfg.Bind(Section, "Keep camera out of snow", true, SnowDayPlugin.Mine(
        "The camera never goes into solid snow."));
    }

    internal static void Apply(Harmony h) {
      h.PatchAll(typeof(SolidSnow));
      PrefabManager.OnVanillaPrefabsAvailable += MakePrefab;
    }

    // The chunk prefab, registered so that chunks saved in the world load.
    private static void MakePrefab() {
      PrefabManager.OnVanillaPrefabsAvailable -= MakePrefab;
      try {
        SnowLayer = LayerMask.NameToLayer("piece");
        var holder = new GameObject("sylero_sd_chunk_holder");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        var go = new GameObject(PrefabName);
        go.transform.SetParent(holder.transform, false);
        go.layer = SnowLayer;
        var view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        view.m_type = ZDO.ObjectType.Default;
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = Look();
        go.AddComponent<MeshCollider>();
        go.AddComponent<SnowChunk>();
        PrefabManager.Instance.AddPrefab(go);
        Prefab = go;
        Logs.Always("Solid snow: chunk prefab " + PrefabName + " made (8 m cubes of 0.5 m samples on layer piece, drawn with " + s_look + ").");
      } catch (Exception e) {
        Logs.Warn("solid-prefab", "Solid snow: making the chunk prefab failed, so snow can't be shaped: " + e, 10f);
      }
    }

    // The first look whose shader suits a snow surface: the snow lantern's
    // snow, else a plain white material.
    private static Material Look() {
      foreach (string step in ShapingMath.LookSteps("auto")) {
        Material m = null;
        if (step == "lantern") {
          GameObject lantern = PrefabManager.Instance.GetPrefab("piece_snowlantern");
          MeshRenderer r = lantern != null ? lantern.GetComponentInChildren<MeshRenderer>() : null;
          m = r != null ? r.sharedMaterial : null;
        } else if (step == "standard" || step == "plain") {
          m = new Material(Shader.Find(step == "standard" ? "Standard" : "Diffuse")) { name = "sylero_sd_snow", color = Color.white };
        }
        if (m == null) continue;
        string problem = ShapingMath.ShaderProblem(m.shader != null ? m.shader.name : null, m.renderQueue);
        if (problem != null) continue;
        s_look = step + " (" + m.name + ", " + m.shader.name + ")";
        return m;
      }
      s_look = "no material";
      return null;
    }

    // Each player's game hears the others' strokes.
    [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
    private static void AfterZNetAwake() {
      ZRoutedRpc.instance?.Register<ZPackage>(EditRpc, OnEdit);
    }

    /// Density 0 to 255 there (solid from 128), 0 where no chunk is: the eight
    /// samples around it, weighed by nearness.
    internal static float DensityAt(Vector3 p) {
      if (Chunks.Count == 0) return 0f;
      float fx = p.x / SnowVoxel.Voxel, fy = p.y / SnowVoxel.Voxel, fz = p.z / SnowVoxel.Voxel;
      int x = Mathf.FloorToInt(fx), y = Mathf.FloorToInt(fy), z = Mathf.FloorToInt(fz);
      float tx = fx - x, ty = fy - y, tz = fz - z, sum = 0f;
      for (int i = 0; i < 8; i++) {
        float w = ((i & 1) != 0 ? tx : 1f - tx) * ((i & 2) != 0 ? ty : 1f - ty) * ((i & 4) != 0 ? tz : 1f - tz);
        if (w > 0f) sum += w * Sample(x + (i & 1), y + ((i >> 1) & 1), z + ((i >> 2) & 1));
      }
      return sum;
    }

    /// Which way the snow's surface faces there, null where the density is even.
    internal static Vector3? SnowNormalAt(Vector3 p) {
      float h = SnowVoxel.Voxel;
      var n = new Vector3(DensityAt(p - Vector3.right * h) - DensityAt(p + Vector3.right * h),
        DensityAt(p - Vector3.up * h) - DensityAt(p + Vector3.up * h),
        DensityAt(p - Vector3.forward * h) - DensityAt(p + Vector3.forward * h));
      return n.sqrMagnitude < 1e-6f ? (Vector3?)null : n.normalized;
    }

    /// The terrain's height there, NaN where none is loaded.
    internal static float Ground(float x, float z) {
      Heightmap hm = Heightmap.FindHeightmap(new Vector3(x, 0f, z));
      return hm != null && hm.GetWorldHeight(new Vector3(x, 0f, z), out float h) ? h : float.NaN;
    }

    /// The top of the highest solid snow in the column of samples (ix, iz),
    /// looked for from top down to floor; NaN where there is none.
    internal static float SnowTopBelow(int ix, int iz, float top, float floor) {
      if (Chunks.Count == 0) return float.NaN;
      float v = SnowVoxel.Voxel;
      int iy = Mathf.FloorToInt(top / v), above = Sample(ix, iy + 1, iz);
      for (; iy * v >= floor; iy--) {
        int d = Sample(ix, iy, iz);
        if (d >= SnowVoxel.Solid) return (iy + Mathf.Clamp01((d - SnowVoxel.Iso) / Math.Max(1f, d - above))) * v;
        above = d;
      }
      return float.NaN;
    }

    internal static bool AreaLoaded(Vector3 p) => Heightmap.FindHeightmap(p) != null;

    internal static Plan Measure(VolumeOp op, Vector3 c, float r, float strength, Vector3 n)
      => Stroke(op, c, r, strength, n, null, false, false, out int made, null);

    internal static void SettledPlan(VolumeOp op, Vector3 c, float r, Vector3 n, ShapingMath.FallPlan cols, out Plan plan) {
      plan = Stroke(op, c, r, 1f, n, cols, false, false, out int made, null);
    }

    /// Whether p is solid once the stroke is made; with cols, the stroke's
    /// shape stands lowered by the fall of p's column.
    internal static bool SolidAfter(VolumeOp op, Vector3 p, Vector3 c, float r, float strength, Vector3 n, ShapingMath.FallPlan cols) {
      float fall = cols != null ? cols.At(Mathf.RoundToInt(p.x / SnowVoxel.Voxel), Mathf.RoundToInt(p.z / SnowVoxel.Voxel)) : 0f;
      float ground = Ground(p.x, p.z);
      float floorAbove = float.IsNaN(ground) ? float.PositiveInfinity : p.y - (ground - SnowVoxel.UnderGround);
      Vector3 d = p + Vector3.up * fall - c;
      return SnowVoxel.PointValue(op, (int)DensityAt(p), d.x, d.y, d.z, r, strength, n.x, n.y, n.z, floorAbove) >= SnowVoxel.Solid;
    }

    /// Makes the stroke here (new chunks where snow is added outside any, made
    /// the number of them) and sends it to the other players.
    internal static Plan Do(VolumeOp op, Vector3 c, float r, float strength, Vector3 n, out int made) {
      var parts = op == VolumeOp.Smooth ? new List<KeyValuePair<Vector3, int[]>>() : null;
      Plan plan = Stroke(op, c, r, strength, n, null, true, true, out made, parts);
      if (plan.Chunks == 0) return plan;
      if (parts == null) Send(SnowWire.Edit(op, c, r, strength, n));
      else SendParts(parts);
      return plan;
    }

    /// An add settled column by column onto what is below it: its samples
    /// are sent as they came out, since the others can't work the fall out.
    internal static Plan DoSettled(VolumeOp op, Vector3 c, float r, Vector3 n, ShapingMath.FallPlan fall, out int made) {
      var parts = new List<KeyValuePair<Vector3, int[]>>();
      Plan plan = Stroke(op, c, r, 1f, n, fall, true, true, out made, parts);
      SendParts(parts);
      return plan;
    }

    // A stroke over every chunk it reaches, counted, or written (make: with new
    // chunks for snow added outside the loaded ones). A smooth, or an add
    // settling by cols, comes out as lists of changed samples, kept in parts
    // when asked for; every chunk is worked out before any is written.
    private static Plan Stroke(VolumeOp op, Vector3 c, float r, float strength, Vector3 n, ShapingMath.FallPlan cols,
      bool write, bool make, out int made, List<KeyValuePair<Vector3, int[]>> parts) {
      var plan = new Plan();
      var done = new List<(SnowChunk chunk, int[] changes, SampleBox box)>();
      var fresh = new List<(int cx, int cy, int cz, byte[] d)>();
      made = 0;
      SnowVoxel.Extent(op, r, out float side, out float down, out float up);
      down += cols != null ? cols.Most : 0f;
      for (int cy = SnowVoxel.ChunkOf(c.y - down); cy <= SnowVoxel.ChunkOf(c.y + up); cy++) {
        for (int cz = SnowVoxel.ChunkOf(c.z - side); cz <= SnowVoxel.ChunkOf(c.z + side); cz++) {
          for (int cx = SnowVoxel.ChunkOf(c.x - side); cx <= SnowVoxel.ChunkOf(c.x + side); cx++) {
            SnowChunk chunk = At(cx, cy, cz);
            if (chunk == null && (op == VolumeOp.Smooth || SnowVoxel.IsDig(op) || !make && write)) continue;
            byte[] d = chunk != null ? chunk.D : write ? new byte[SnowVoxel.Count] : s_none;
            long added, removed;
            int[] changes = null;
            var box = new SampleBox();
            if (op == VolumeOp.Smooth) {
              changes = SnowVoxel.SmoothChanges(Pad(cx, cy, cz), cx, cy, cz, c.x, c.y, c.z, r, strength, Ground, out added, out removed);
            } else if (cols != null) {
              changes = SnowVoxel.SettledChanges(d, cx, cy, cz, op, c.x, c.y, c.z, r, n.x, n.z, (gx, gz) => cols.At(gx, gz), cols.Most,
                Ground, out added, out removed);
            } else {
              SnowVoxel.Brush(d, cx, cy, cz, op, c.x, c.y, c.z, r, strength, n.x, n.y, n.z, Ground, write, ref box, out added, out removed);
            }
            if (added == 0 && removed == 0) continue;
            plan.Added += added;
            plan.Removed += removed;
            plan.Chunks++;
            if (chunk == null) plan.NewChunks++;
            if (changes != null && parts != null) parts.AddRange(SnowWire.Parts(cx, cy, cz, changes));
            if (!write) continue;
            if (chunk == null) {
              SnowVoxel.SetChanges(d, changes, true, ref box, out added, out removed);
              fresh.Add((cx, cy, cz, d));
            } else {
              done.Add((chunk, changes, box));
            }
          }
        }
      }
      plan.Sum = plan.Added - plan.Removed;
      if (plan.NewChunks > 0) plan.ZoneChunks = ZoneChunks(SnowVoxel.ChunkOf(c.x), SnowVoxel.ChunkOf(c.z));
      foreach (var e in done) {
        SampleBox box = e.box;
        SnowVoxel.SetChanges(e.chunk.D, e.changes, true, ref box, out long added, out long removed);
        Changed(e.chunk, box);
      }
      foreach (var e in fresh) {
        var go = UnityEngine.Object.Instantiate(Prefab, new Vector3(e.cx, e.cy, e.cz) * SnowVoxel.ChunkSize, Quaternion.identity);
        SnowChunk chunk = go.GetComponent<SnowChunk>();
        Array.Copy(e.d, chunk.D, SnowVoxel.Count);
        Changed(chunk, Whole());
        made++;
        s_made++;
      }
      return plan;
    }

    private static SnowChunk At(int cx, int cy, int cz) => Chunks.TryGetValue(SnowVoxel.Key(cx, cy, cz), out SnowChunk c) ? c : null;

    // One sample by its place on the world's 0.5 m grid, 0 where no chunk is.
    private static int Sample(int gx, int gy, int gz) {
      int n = SnowVoxel.N, cx = SnowVoxel.ChunkOf(gx * SnowVoxel.Voxel), cy = SnowVoxel.ChunkOf(gy * SnowVoxel.Voxel), cz = SnowVoxel.ChunkOf(gz * SnowVoxel.Voxel);
      SnowChunk c = At(cx, cy, cz);
      return c == null ? 0 : c.D[SnowVoxel.Index(gx - cx * n, gy - cy * n, gz - cz * n)];
    }

    // A chunk's samples with the border of its neighbours around them.
    private static byte[] Pad(int cx, int cy, int cz) {
      for (int i = 0; i < 27; i++) {
        int dx = i % 3 - 1, dz = i / 3 % 3 - 1, dy = i / 9 - 1;
        SnowChunk c = At(cx + dx, cy + dy, cz + dz);
        SnowVoxel.Gather(c != null ? c.D : null, dx, dy, dz, s_pad);
      }
      return s_pad;
    }

    private static SampleBox Whole() {
      var box = new SampleBox();
      box.Add(0, 0, 0);
      box.Add(SnowVoxel.N - 1, SnowVoxel.N - 1, SnowVoxel.N - 1);
      return box;
    }

    // The chunks loaded in the game zone of chunk column (cx, cz).
    private static int ZoneChunks(int cx, int cz) {
      int zx = SnowVoxel.ZoneOf(cx), zz = SnowVoxel.ZoneOf(cz), count = 0;
      foreach (long k in Chunks.Keys) {
        SnowVoxel.Unkey(k, out int x, out int y, out int z);
        if (SnowVoxel.ZoneOf(x) == zx && SnowVoxel.ZoneOf(z) == zz) count++;
      }
      return count;
    }

    // A chunk's samples changed within box: drawn again with the neighbours
    // the change reaches, and saved by its owner, or removed once empty.
    internal static void Changed(SnowChunk chunk, SampleBox box) {
      Redraw(chunk, box);
      if (!chunk.Owned) return;
      if (SnowVoxel.Removable(chunk.D)) {
        s_removed++;
        ZNetScene.instance.Destroy(chunk.gameObject);
        return;
      }
      chunk.Save();
    }

    // The chunk and the neighbours a change within box reaches are drawn again.
    private static void Redraw(SnowChunk chunk, SampleBox box)
      => SnowVoxel.Touched(box, (dx, dy, dz) => s_redraw.Add(SnowVoxel.Key(chunk.X + dx, chunk.Y + dy, chunk.Z + dz)));

    // A chunk loaded; of two copies of one (two players made it at once)
    // every game keeps the one of lower ZDO id, which takes the other's snow,
    // and the other's owner removes the other.
    internal static void Joined(SnowChunk chunk) {
      if (Chunks.TryGetValue(chunk.Key, out SnowChunk had)) {
        ZDOID a = chunk.Id, b = had.Id;
        bool first = a.UserID != b.UserID ? a.UserID < b.UserID : a.ID < b.ID;
        SnowChunk keep = first ? chunk : had, other = first ? had : chunk;
        Chunks[chunk.Key] = keep;
        var box = new SampleBox();
        SnowVoxel.Merge(keep.D, other.D, ref box);
        Changed(keep, first ? Whole() : box);
        if (other.Owned) ZNetScene.instance.Destroy(other.gameObject);
        return;
      }
      Chunks[chunk.Key] = chunk;
      Redraw(chunk, Whole());
    }

    internal static void Left(SnowChunk chunk) {
      if (!Chunks.TryGetValue(chunk.Key, out SnowChunk had) || !ReferenceEquals(had, chunk)) return;
      Chunks.Remove(chunk.Key);
      Redraw(chunk, Whole());
    }

    private static void Send(ZPackage pkg) {
      if (ZRoutedRpc.instance == null) return;
      ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, EditRpc, pkg);
      s_sent++;
    }

    private static void SendParts(List<KeyValuePair<Vector3, int[]>> parts) {
      foreach (KeyValuePair<Vector3, int[]> part in parts) Send(SnowWire.Smooth(part.Key, SnowWire.PartRadius, 1f, part.Value));
    }

    // A stroke from another player, checked and made to the chunks loaded
    // here; a list of samples goes to the one chunk it names.
    internal static void OnEdit(long sender, ZPackage pkg) {
      if (sender == ZDOMan.GetSessionID()) return;   // our own, made already
      if (!SnowWire.ReadEdit(pkg, Mathf.Max(MostRadius.Value, SnowWire.PartRadius), out VolumeOp op, out Vector3 c, out float r,
          out float strength, out Vector3 n, out int[] changes)) {
        s_refused++;
        Logs.Warn("solid-edit-bad", "Solid snow: a shaping stroke from player " + sender + " didn't read right (another version?); left out.", 60f);
        return;
      }
      s_received++;
      if (changes == null) {
        Stroke(op, c, r, strength, n, null, true, false, out int made, null);
        return;
      }
      int cx = SnowVoxel.ChunkOf(c.x), cy = SnowVoxel.ChunkOf(c.y), cz = SnowVoxel.ChunkOf(c.z);
      SnowChunk chunk = At(cx, cy, cz);
      if (chunk == null || !SnowVoxel.ChangesInside(changes, cx, cy, cz, c.x, c.y, c.z, r)) return;
      var box = new SampleBox();
      SnowVoxel.SetChanges(chunk.D, changes, true, ref box, out long added, out long removed);
      Changed(chunk, box);
    }

    internal static void Tick(float dt) {
      if (s_redraw.Count > 0) {
        foreach (long k in s_redraw.Take(DrawsPerFrame).ToList()) {
          s_redraw.Remove(k);
          if (Chunks.TryGetValue(k, out SnowChunk chunk)) Draw(chunk);
        }
      }
      if (Time.time >= s_nextMelt) {
        s_nextMelt = Time.time + MeltEvery;
        foreach (SnowChunk chunk in Chunks.Values.ToList()) Melt(chunk);
      }
    }

    // The chunk's surface from SnowVoxel's mesher, drawn and collided with.
    private static void Draw(SnowChunk chunk) {
      SnowMeshBuffers b = s_buffers;
      Vector3 o = chunk.transform.position;
      SnowVoxel.Mesh(Pad(chunk.X, chunk.Y, chunk.Z), o.x, o.y, o.z, UvScale, b);
      s_verts.Clear();
      s_normals.Clear();
      s_uvs.Clear();
      s_tris.Clear();
      for (int i = 0; i < b.Verts; i++) {
        s_verts.Add(new Vector3(b.Pos[i * 3], b.Pos[i * 3 + 1], b.Pos[i * 3 + 2]));
        s_normals.Add(new Vector3(b.Nrm[i * 3], b.Nrm[i * 3 + 1], b.Nrm[i * 3 + 2]));
        s_uvs.Add(new Vector2(b.Uv[i * 2], b.Uv[i * 2 + 1]));
      }
      for (int i = 0; i < b.Indices; i++) s_tris.Add(b.Idx[i]);
      Mesh m = chunk.Mesh;
      m.Clear();
      m.SetVertices(s_verts);
      m.SetNormals(s_normals);
      m.SetUVs(0, s_uvs);
      m.SetTriangles(s_tris, 0);
      m.RecalculateBounds();
      chunk.Collider.sharedMesh = null;
      chunk.Collider.sharedMesh = m;
      chunk.Collider.enabled = b.Indices > 0;
      s_drawn++;
    }

    // The owner melts a chunk where Melting says it is warm: all of it in a
    // warm biome, near heat the samples the heat reaches.
    private static void Melt(SnowChunk chunk) {
      if (chunk == null || !chunk.Owned) return;
      Vector3 o = chunk.transform.position;
      float half = SnowVoxel.ChunkSize / 2f;
      Warmth w = Melting.WarmthAt(o + Vector3.one * half, half * 1.75f, out string why);
      float seconds = Melting.MeltSeconds(w);
      if (seconds <= 0f) return;
      chunk.MeltDue += SnowVoxel.MeltUnits(60f / seconds) * MeltEvery;
      int amount = (int)chunk.MeltDue;
      if (amount == 0) return;
      chunk.MeltDue -= amount;
      Func<int, int, int, bool> melts = null;
      if (w == Warmth.Heat) melts = (x, y, z) => EffectArea.IsPointInsideArea(o + new Vector3(x, y, z) * SnowVoxel.Voxel, EffectArea.Type.Heat, Melting.HeatRadius) != null;
      var box = new SampleBox();
      s_melted -= SnowVoxel.Melt(chunk.D, Pad(chunk.X, chunk.Y, chunk.Z), chunk.X, chunk.Y, chunk.Z, amount, melts, Ground, ref box);
      if (box.Any) Changed(chunk, box);
    }

    internal static IEnumerable<string> Status() {
      long sum = 0;
      foreach (SnowChunk chunk in Chunks.Values) sum += SnowVoxel.Sum(chunk.D);
      yield return "solid snow: " + Chunks.Count + " chunks loaded (" + Snow.F(SnowVoxel.Volume(sum), "0.0") + " m³), " + s_made + " made, "
        + s_removed + " emptied and removed, " + s_drawn + " times drawn, " + s_sent + " strokes sent, " + s_received + " received ("
        + s_refused + " unreadable), " + Snow.F(SnowVoxel.Volume(s_melted), "0.0") + " m³ melted; drawn with " + s_look;
    }
  }
}
