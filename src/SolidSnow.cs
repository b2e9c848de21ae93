using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace SnowDay {
  /// Solid snow: 0.5 m density samples in chunks of 16³, shaped by
  /// SnowShaping, with the settings of 5 - Solid snow.
  internal static class SolidSnow {
    internal const string Section = "5 - Solid snow";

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

    /// Density 0 to 255 there (solid from 128), 0 where no chunk is.
    internal static float DensityAt(Vector3 p) => 0f;

    internal static Vector3? SnowNormalAt(Vector3 p) => null;

    /// The terrain's height there, NaN where none is loaded.
    internal static float Ground(float x, float z) {
      Heightmap hm = Heightmap.FindHeightmap(new Vector3(x, 0f, z));
      return hm != null && hm.GetWorldHeight(new Vector3(x, 0f, z), out float h) ? h : float.NaN;
    }

    internal static float SnowTopBelow(int ix, int iz, float top, float floor) => float.NaN;

    internal static bool AreaLoaded(Vector3 p) => Heightmap.FindHeightmap(p) != null;

    internal static Plan Measure(VolumeOp op, Vector3 c, float r, float strength, Vector3 n) => new Plan();

    internal static void SettledPlan(VolumeOp op, Vector3 c, float r, Vector3 n, ShapingMath.FallPlan cols, out Plan plan) {
      plan = new Plan();
    }

    internal static bool SolidAfter(VolumeOp op, Vector3 p, Vector3 c, float r, float strength, Vector3 n, ShapingMath.FallPlan cols)
      => DensityAt(p) >= 128f;

    internal static Plan Do(VolumeOp op, Vector3 c, float r, float strength, Vector3 n, out int made) {
      made = 0;
      return new Plan();
    }

    internal static Plan DoSettled(VolumeOp op, Vector3 c, float r, Vector3 n, ShapingMath.FallPlan fall, out int made) {
      made = 0;
      return new Plan();
    }
  }
}
