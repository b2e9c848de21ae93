/*
 * Runs the snow-shaping mode for the local player. Tick is called each frame: it switches the mode
 * on and off, sizes the brush from the wheel, casts the aim ray, and five times a second
 * re-evaluates in Look what each of the three keys would do here, for the crosshair hint and the
 * brush preview. Harmony patches on Player.SetControls latch the attack, block and secondary
 * presses and hide them from the game; Edits consumes them at the configured rate and runs Add,
 * Dig, Flatten or Smooth through SolidSnow, paying or refunding Snow items via Pay. Other patches
 * hold the camera zoom still while the size key is held, push the camera out of solid snow, and
 * swap the game's combat key hints for a panel of its own. All state lives in static fields shared
 * by these paths, and the counters feed StatusText.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SnowDay {
  /// Shape solid snow: with the shovel in hand and shaping on, the attack keys
  /// pile up, dig and flatten or smooth with a ball, square or pile brush, paid
  /// for with the Snow carried.
  internal static class SnowShaping {
    /// <summary>
    /// Set only by Enter and Leave; every patch and the per-frame work in Tick return early while
    /// it is false.
    /// </summary>
    internal static bool Active;

    // Brush size: the scroll wheel, while its key is held.
    private static float s_radius = -1f;
    /// <summary>
    /// Fractional Snow carried between edits by SnowVoxel.Settle. Only Pay passes it by ref; Look
    /// and Check work on a local copy, so previews never move it.
    /// </summary>
    private static float s_credit;

    // Attack, block and secondary attack: presses latched until the next edit,
    // held keys as last seen.
    private static bool s_pressAdd, s_pressDig, s_pressMid;
    /// <summary>
    /// Overwritten on every SetControls call. Edits clears them when no call has arrived for 0.25
    /// s.
    /// </summary>
    private static bool s_holdAdd, s_holdDig, s_holdMid;
    /// <summary>
    /// Time.time of the last SetControls call seen while shaping; Edits uses it to tell stale holds
    /// from real ones.
    /// </summary>
    private static float s_lastControls;
    /// <summary>
    /// Times in Time.time seconds. Setting s_nextLook to 0 forces a fresh Look on the next Tick;
    /// many switches do that so the hint follows at once.
    /// </summary>
    private static float s_nextEdit, s_nextScroll, s_nextLook;
    /// <summary>
    /// Frame on which BrushSize last saw the wheel turn with the size key held; the camera patches
    /// compare it with Time.frameCount.
    /// </summary>
    private static int s_scrollFrame;

    // The prefab names of the items that count as shovels.
    private static HashSet<string> s_items;
    /// <summary>
    /// Kept even while the Shapes option is off; CurrentShape then falls back to the ball without
    /// losing this choice.
    /// </summary>
    private static ShapingMath.Shape s_shape = ShapingMath.Shape.Ball;
    /// <summary>
    /// Can go stale when the flatten or smooth options change; read it through Mid, which corrects
    /// it.
    /// </summary>
    private static VolumeOp s_mid = VolumeOp.Dig;
    /// <summary>
    /// Refreshed every Tick and again just before an edit, so an edit never uses an aim from an
    /// earlier frame.
    /// </summary>
    private static AimInfo s_aim;
    // Why each thing would be refused here, or null when it would happen.
    private const string FullAlready = "Full of snow here already";
    private const string FlatAlready = "Flat already";
    private const string SmoothAlready = "Smooth already";
    private const string NoSnowToDig = "No solid snow there to dig";
    private const string AimAtSurface = "Aim at snow or the ground to flatten";
    /// <summary>
    /// Set by Look: null means the key would act here, otherwise one of the texts above or a
    /// refusal from Check.
    /// </summary>
    private static string s_addWhy, s_digWhy, s_midWhy;
    /// <summary>
    /// True only when Check refused the add, not for FullAlready; it tints the preview red and puts
    /// the reason under the hint.
    /// </summary>
    private static bool s_addBlocked;
    /// <summary>
    /// Snow per key as Look worked it out; s_midSnow is negative when the secondary tool would give
    /// Snow back.
    /// </summary>
    private static int s_addCost, s_digGain, s_midSnow;
    private static int s_have;
    /// <summary>
    /// Feet height the player would be lifted to by that key's edit; NaN when no lift is needed.
    /// </summary>
    private static float s_addLift = float.NaN, s_midLift = float.NaN;
    // Crosshair hint: the brush, what each key would cost or give here, and the keys.
    private static string s_hint = "";
    /// <summary>
    /// Suffix for the pile-up cost in the hint, telling whether the snow stays at the brush, falls
    /// or settles.
    /// </summary>
    private static string s_addFalls = "";
    // The last refusal, shown under the hint for a few seconds.
    private static string s_lastWhy;
    /// <summary>
    /// Time.time until which s_lastWhy is shown; Refuse sets it 3 s ahead.
    /// </summary>
    private static float s_lastWhyUntil;

    // Brush preview: whatever the next edit would use, while shaping is active.
    private static GameObject s_ghost;
    private static Material s_ghostMat;
    private static MeshFilter s_ghostFilter;
    /// <summary>
    /// Meshes the preview swaps between; all are made once by MakeGhost.
    /// </summary>
    private static Mesh s_ballMesh, s_boxMesh, s_pileMesh;

    // Aim and the refusal checks: reused buffers.
    private static readonly Collider[] s_hits = new Collider[128];
    private static readonly RaycastHit[] s_rays = new RaycastHit[64];
    /// <summary>
    /// -1 is the sentinel Masks checks: all six masks are filled together on its first call.
    /// </summary>
    private static int s_aimMask = -1, s_charMask, s_itemMask, s_pieceMask, s_standMask, s_snowMask;

    // Totals for the status line.
    private static int s_adds, s_digs, s_flats, s_smooths, s_refused;
    /// <summary>
    /// Running totals for StatusText; never reset.
    /// </summary>
    private static int s_snowTaken, s_snowGiven, s_lifted, s_selfLifts;
    /// <summary>
    /// Counts aim logs, so the first dozen actions are always logged and later ones only once a
    /// minute.
    /// </summary>
    private static int s_actionLogs;
    private static int s_falls, s_settled;
    private static float s_fellMost;
    /// <summary>
    /// Volumes in m³: adds, digs, and the parts flatten and smooth filled and took.
    /// </summary>
    private static float s_volAdded, s_volDug, s_volFlatFill, s_volFlatTake, s_volSmoothIn, s_volSmoothOut;
    // Exact placement key: held, and the adds placed with it.
    private static bool s_exactHeld;
    /// <summary>
    /// Adds placed with the exact placement key held, for StatusText.
    /// </summary>
    private static int s_exactAdds;

    // Brush size key and the wheel: while the key is held the camera's zoom is
    // held still.
    private static bool s_zoomPaused;
    /// <summary>
    /// Camera zoom sensitivity saved by BeforeCamera and restored by CameraZoomBack in the same
    /// frame.
    /// </summary>
    private static float s_zoomSens;
    /// <summary>
    /// Per-minute counts for ZoomSummary: frames the key was held, frames with the wheel turning,
    /// and distances put back.
    /// </summary>
    private static int s_zoomFrames, s_zoomWheel, s_zoomFallback;
    private static float s_nextZoomSummary;
    // Camera against solid snow: checks, and a summary once a minute.
    private static int s_camChecks, s_camStopped, s_camMoved;
    /// <summary>
    /// Reset to float.MaxValue each minute so Mathf.Min finds that minute's nearest hit.
    /// </summary>
    private static float s_camNearest = float.MaxValue;
    private static float s_camMovedMost;
    private static float s_nextCamCheck, s_nextCamSummary;

    // Key hints: a panel of our own built from the game's combat hints, shown in
    // their place.
    private static GameObject s_keysRoot;
    /// <summary>
    /// The KeyHints instance the panel was built under; a different instance makes AfterKeyHints
    /// rebuild it.
    /// </summary>
    private static KeyHints s_keysFor;
    /// <summary>
    /// Text form of the rows last built, compared each update to decide whether the panel needs
    /// rebuilding.
    /// </summary>
    private static string s_keysShown;
    /// <summary>
    /// Set once when building or showing the panel throws; from then on the panel is not tried
    /// again and the crosshair hint lists the keys.
    /// </summary>
    private static bool s_keysBroken;
    /// <summary>
    /// True while the panel is shown or waiting behind other hints; Hint leaves out its own key
    /// line while it is true.
    /// </summary>
    private static bool s_keysInPanel;
    /// <summary>
    /// Vertical offset between rows of the panel, in the UI's units; row i is raised by i times
    /// this.
    /// </summary>
    private const float RowStep = 44f;
    /// <summary>
    /// Reads the private m_enabled field of KeyHints through Harmony's AccessTools, since the game
    /// offers no public way to read it.
    /// </summary>
    private static readonly AccessTools.FieldRef<KeyHints, bool> HintsEnabled
      = AccessTools.FieldRefAccess<KeyHints, bool>("m_enabled");

    // Where piled-up snow lands: the last plan, the stroke it was made for, and
    // what working it out costs.
    private static Stroke s_fallFor;
    /// <summary>
    /// Cached fall plan for s_fallFor; Edits sets it to null after every edit so the next stroke
    /// plans afresh.
    /// </summary>
    private static ShapingMath.FallPlan s_fallPlan;
    /// <summary>
    /// Time.time of the last planning; Fallen plans again at most every 0.05 s for previews.
    /// </summary>
    private static float s_fallAt;
    /// <summary>
    /// Buffer for Support's downward casts, separate from s_rays, which holds the aim ray's hits.
    /// </summary>
    private static readonly RaycastHit[] s_downRays = new RaycastHit[64];
    private static readonly Stopwatch s_fallWatch = new Stopwatch();
    /// <summary>
    /// Per-minute cost figures for FallCost: runs, columns planned and milliseconds.
    /// </summary>
    private static int s_fallRuns, s_fallCols;
    private static double s_fallMs, s_fallMaxMs;
    private static float s_fallNextLog;
    private static Mesh s_fallMesh;
    private static ShapingMath.FallPlan s_fallMeshFor;
    /// <summary>
    /// The settle preview mesh is rebuilt only when the plan object or the stroke centre differs
    /// from these.
    /// </summary>
    private static Vector3 s_fallMeshC;
    /// <summary>
    /// After one failure MakeGhost is not tried again, and shaping goes on without a preview.
    /// </summary>
    private static bool s_ghostFailed;

    /// <summary>
    /// Fills the set of shovel prefab names from the shovel item setting ("Shovel" when that entry
    /// is null) and rebuilds it on every setting change. It must run before CantShape, which reads
    /// s_items without a null check.
    /// </summary>
    internal static void Bind() {
      s_items = SnowMath.NameList(ShovelCollect.Items?.Value ?? "Shovel");
      if (ShovelCollect.Items != null) {
        ShovelCollect.Items.SettingChanged += (s, e) => s_items = SnowMath.NameList(ShovelCollect.Items.Value);
      }
    }

    /// <summary>
    /// Takes StartRadius on its first read, then clamps to 0.5 … MostRadius on every read without
    /// writing back. Example: s_radius 3 with MostRadius lowered to 2 gives 2, and 3 comes back if
    /// the limit is raised again.
    /// </summary>
    internal static float Radius {
      get {
        if (s_radius < 0) s_radius = SolidSnow.StartRadius.Value;
        return Mathf.Clamp(s_radius, 0.5f, SolidSnow.MostRadius.Value);
      }
    }

    // Secondary attack's tool: flatten when flattening is on, else dig;
    // smoothing adds a second. Config may have changed between ticks, so
    // re-check each time.
    private static List<VolumeOp> MidTools() {
      // The first tool is flatten when flattening is on, else dig; smooth is appended when
      // smoothing is on, so the list holds one or two entries.
      var tools = new List<VolumeOp> { SolidSnow.Flattening.Value ? VolumeOp.Flatten : VolumeOp.Dig };
      if (SolidSnow.Smoothing.Value) tools.Add(VolumeOp.Smooth);
      return tools;
    }
    private static VolumeOp Mid {
      get {
        var tools = MidTools();
        // For example, with smoothing switched off while Smooth was chosen, the list no longer
        // holds it and the tool falls back to the first entry.
        if (!tools.Contains(s_mid)) s_mid = tools[0];
        return s_mid;
      }
    }
    private static ShapingMath.Shape CurrentShape => SolidSnow.Shapes.Value ? s_shape : ShapingMath.Shape.Ball;
    /// <summary>
    /// Lower-case names used in logs and the key panel.
    /// </summary>
    private static string ShapeName(ShapingMath.Shape s) {
      switch (s) {
        case ShapingMath.Shape.Pile:
          return "pile";
        case ShapingMath.Shape.Square:
          return "square";
        default:
          return "ball";
      }
    }

    private static string ToolName(VolumeOp op) {
      switch (op) {
        case VolumeOp.Smooth:
          return "smooth";
        case VolumeOp.Flatten:
          return "flatten";
        default:
          return "dig";
      }
    }

    // Take the attack and block keys while shaping: latch the presses for the
    // edits and hide every press and release from the game, so the shovel
    // doesn't swing. Local player only.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls)), HarmonyPrefix]
    private static void Controls(Player __instance, ref bool attack, ref bool attackHold,
      ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold) {
      // Presses are ORed in and stay latched until Edits consumes them, so a press lasting one
      // frame isn't lost. Holds are overwritten with each call.
      if (!Active || __instance != Player.m_localPlayer) return;
      s_lastControls = Time.time;
      if (attack) s_pressAdd = true;
      if (block) s_pressDig = true;
      if (secondaryAttack) s_pressMid = true;
      s_holdAdd = attackHold;
      s_holdDig = blockHold;
      s_holdMid = secondaryAttackHold;
      // Clearing all six refs means the game sees no attack or block input at all while shaping,
      // so the shovel neither swings nor blocks.
      attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
    }

    // While the brush size key is held, the wheel sizes the brush: the camera's
    // zoom sensitivity is zero for the frame and put back by the finalizer; the
    // postfix puts the distance back should it change anyway.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera"), HarmonyPrefix]
    private static void BeforeCamera(GameCamera __instance, float ___m_distance, out float __state) {
      // __state carries the distance from before UpdateCamera into AfterCamera, which compares it.
      __state = ___m_distance;
      // Reset each frame so the finalizer restores the sensitivity only when this prefix zeroed
      // it.
      s_zoomPaused = false;
      if (!Active || __instance == null || !SizeKeyHeld()) return;
      s_zoomSens = __instance.m_zoomSens;
      __instance.m_zoomSens = 0f;
      s_zoomPaused = true;
      s_zoomFrames++;
      // The wheel turned with the size key held this frame; only these frames are counted and
      // logged.
      if (s_scrollFrame == Time.frameCount) {
        s_zoomWheel++;
        Logs.Once("shape-zoom-held",
          "Shaping: the brush size key is held, so the mouse wheel sizes the brush and the camera's zoom is held still (1.3.0: before, the camera zoomed for one frame and jumped back, which looked like shaking).");
      }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera"), HarmonyFinalizer]
    private static void CameraZoomBack(GameCamera __instance) {
      // As a finalizer it runs even when UpdateCamera throws, so the saved sensitivity always
      // comes back.
      if (!s_zoomPaused) return;
      s_zoomPaused = false;
      if (__instance != null) __instance.m_zoomSens = s_zoomSens;
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera"), HarmonyPostfix]
    private static void AfterCamera(GameCamera __instance, ref float ___m_distance, float __state, bool ___m_freeFly) {
      // Only on frames where the wheel sized the brush: any change above 0.0001 m is undone and
      // counted, however it came about.
      if (s_scrollFrame == Time.frameCount && Active && Math.Abs(___m_distance - __state) > 0.0001f) {
        s_zoomFallback++;
        Logs.Info("shape-zoom-fallback", "Shaping: the camera distance changed from " + Snow.M(__state) + " to " + Snow.M(___m_distance)
          + " on a frame the wheel sized the brush, although its zoom was held still; put back.", 30f);
        ___m_distance = __state;
      }
      // Runs on every camera update, shaping or not, so the minute summaries keep their rhythm.
      ZoomSummary();
      // Skipped when the option is off, no snow chunks exist, or the camera flies freely; a
      // failure is logged at most once a minute and never stops the camera update.
      if (SolidSnow.CameraOutOfSnow == null || !SolidSnow.CameraOutOfSnow.Value || SolidSnow.Chunks.Count == 0 || ___m_freeFly) return;
      try {
        CameraGuard(__instance);
      } catch (Exception e) {
        Logs.Warn("shape-camera-fail", "Camera: the solid snow check failed: " + e.GetType().Name + ": " + e.Message, 60f);
      }
    }

    // Camera against solid snow: a camera inside it is moved out towards the
    // eyes; every half second, count whether snow lies between eyes and camera.
    private static void CameraGuard(GameCamera cam) {
      // Nothing is done in build mode or without eyes, and only for the local player.
      Player p = Player.m_localPlayer;
      if (p == null || p.m_eye == null || p.InPlaceMode()) return;
      Masks();
      Transform t = cam.transform;
      Vector3 eye = p.m_eye.position, pos = t.position;
      Vector3 line = pos - eye;
      float dist = line.magnitude;
      // Cameras closer than 0.05 m or farther than 30 m from the eyes are left alone.
      if (dist < 0.05f || dist > 30f) return;
      // Only a camera whose own point is solid gets moved; one merely looking through snow is only
      // counted below.
      if (SolidSnow.DensityAt(pos) >= SnowVoxel.Solid) {
        Vector3 dir = line / dist;
        // Reach walks back towards the eyes 0.1 m at a time while the density there is at least
        // 107.5.
        float reach = dist;
        while (reach > 0.1f && SolidSnow.DensityAt(eye + dir * reach) >= 107.5f) reach -= 0.1f;
        // An extra 0.15 m margin, but never nearer than 0.1 m to the eyes. Example: snow from 2.45
        // m outward on a 4 m line stops the walk near 2.4 m, and the camera ends near 2.25 m.
        reach = Mathf.Max(0.1f, reach - 0.15f);
        t.position = eye + dir * reach;
        s_camMoved++;
        s_camMovedMost = Mathf.Max(s_camMovedMost, dist - reach);
        Logs.Info("shape-camera-in", "Camera: it was inside solid snow " + Snow.M(dist) + " from your eyes; moved to " + Snow.M(reach) + ", out of the snow.", 30f);
      }
      float now = Time.time;
      // The line check runs at most twice a second; only hits on SnowChunk colliders on the snow
      // mask count.
      if (now >= s_nextCamCheck) {
        s_nextCamCheck = now + 0.5f;
        s_camChecks++;
        RaycastHit hit;
        if (Physics.Linecast(eye, pos, out hit, s_snowMask, QueryTriggerInteraction.Ignore) && hit.collider != null
            && hit.collider.GetComponent<SnowChunk>() != null) {
          s_camStopped++;
          s_camNearest = Mathf.Min(s_camNearest, hit.distance);
        }
      }
      if (now >= s_nextCamSummary) {
        // The first pass only schedules the next summary, so nothing is logged for a partial first
        // minute.
        bool first = s_nextCamSummary == 0f;
        s_nextCamSummary = now + 60;
        if (!first && (s_camStopped > 0 || s_camMoved > 0)) {
          Logs.Info("shape-camera", "Camera: in the last minute solid snow was between your eyes and the camera in " + s_camStopped + " of " + s_camChecks + " checks"
            + (s_camStopped > 0 ? " (nearest " + Snow.M(s_camNearest) + " from your eyes; the camera stops there as it does at the ground)" : "")
            + "; the camera was inside snow and moved out " + s_camMoved + " times" + (s_camMoved > 0 ? " (by up to " + Snow.M(s_camMovedMost) + ")" : "") + ".", 50f);
        }
        // Counters reset every minute whether or not a summary was written.
        s_camMoved = s_camStopped = s_camChecks = 0;
        s_camNearest = float.MaxValue;
        s_camMovedMost = 0;
      }
    }

    /// <summary>
    /// A size key set to None disables brush sizing, and the wheel always zooms.
    /// </summary>
    private static bool SizeKeyHeld() { var k = SolidSnow.SizeKey.Value; return k != KeyCode.None && Input.GetKey(k); }

    private static void ZoomSummary() {
      // Uses real time, so the summaries keep going while game time is paused.
      float now = Time.realtimeSinceStartup;
      if (now < s_nextZoomSummary) return;
      // The first call only schedules; counters are reset every minute even when nothing is
      // logged.
      bool first = s_nextZoomSummary == 0f;
      s_nextZoomSummary = now + 60;
      if (!first && (s_zoomWheel > 0 || s_zoomFallback > 0)) {
        Logs.Info("shape-zoom", "Shaping: in the last minute the brush size key was held for " + s_zoomFrames + " frames, "
          + s_zoomWheel + " of them with the wheel turning (the brush was sized; the camera's zoom was held still, so it didn't move)"
          + (s_zoomFallback > 0 ? "; " + s_zoomFallback + " times the camera distance still changed and was put back afterwards (another mod zooming?)" : "") + ".", 50f);
      }
      s_zoomFallback = s_zoomWheel = s_zoomFrames = 0;
    }

    // Crosshair hint: shown where the game shows no hover name.
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair"), HarmonyPostfix]
    private static void AfterCrosshair(Hud __instance) {
      // Needs the mode, the hint option, a hover text field and a non-empty hint.
      if (!Active || !SolidSnow.ShowHint.Value || __instance.m_hoverName == null) return;
      if (s_hint.Length == 0) return;
      if (__instance.m_hoverName.text.Length > 0) return;   // a piece or creature name is shown
      // The hint replaces the empty hover name each frame after the game has set it.
      __instance.m_hoverName.text = s_hint;
    }

    // Key hints: while shaping, our own panel takes the place of the game's
    // combat hints; while the game shows other hints (inventory, chat) it stays
    // hidden. If it can't be made, the crosshair hint lists the keys instead.
    [HarmonyPatch(typeof(KeyHints), "UpdateHints"), HarmonyPostfix]
    private static void AfterKeyHints(KeyHints __instance) {
      // Reset each update; it ends true only when the panel is shown or deliberately waiting,
      // which tells Hint whether to list keys itself.
      s_keysInPanel = false;
      // After one failure the panel stays off for the rest of the session.
      if (s_keysBroken) return;
      try {
        // With a gamepad active the panel is hidden; Hint then lists the gamepad keys by the
        // crosshair.
        if (!Active || !SolidSnow.KeyHintsOn.Value || !HintsEnabled(__instance) || ZInput.IsGamepadActive() || __instance.m_combatHints == null) {
          if (s_keysRoot != null && s_keysRoot.activeSelf) s_keysRoot.SetActive(false);
          return;
        }
        // Inactive combat hints mean the game shows other hints. Ours hide too, yet count as in
        // the panel so the crosshair doesn't list keys meanwhile.
        if (!__instance.m_combatHints.activeSelf) {
          if (s_keysRoot != null && s_keysRoot.activeSelf) {
            s_keysRoot.SetActive(false);
            Logs.Info("shape-keys-wait", "Shaping: key hints at the bottom right hidden while the game shows other hints (inventory "
              + (InventoryGui.IsVisible() ? "open" : "closed") + ", chat window "
              + (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible() ? "open" : "closed") + "); they come back with the game's combat hints.", 60f);
          }
          s_keysInPanel = true;
          return;
        }
        var rows = KeyRows();
        // Every label and key name goes into this text, so a renamed key or a switched tool
        // changes it and makes the panel rebuild.
        string key = string.Join("/", rows.Select(row => string.Join("|", row.Select(r => r.Key + "=" + r.Value).ToArray())).ToArray());
        if (s_keysRoot == null || s_keysFor != __instance || key != s_keysShown) BuildKeys(__instance, rows, key);
        if (__instance.m_combatHints.activeSelf) __instance.m_combatHints.SetActive(false);
        if (!s_keysRoot.activeSelf) s_keysRoot.SetActive(true);
        s_keysInPanel = true;
      } catch (Exception e) {
        // Any exception destroys the panel and sets the broken flag, so later updates return at
        // once.
        s_keysBroken = true;
        if (s_keysRoot != null) UnityEngine.Object.Destroy(s_keysRoot);
        s_keysRoot = null;
        Logs.Warn("shape-keys-fail", "Shaping: the key hints at the bottom right couldn't be made (" + e.Message + "); the small text by the crosshair lists the keys instead.", 600f);
      }
    }

    /// <summary>
    /// The first row always holds the five basic entries; a second row is added only when shapes,
    /// the exact key or a second tool apply.
    /// </summary>
    internal static List<List<KeyValuePair<string, string>>> KeyRows() {
      var rows = new List<List<KeyValuePair<string, string>>>();
      VolumeOp mid = Mid;
      rows.Add(new List<KeyValuePair<string, string>> {
        Pair("Pile up snow", Key("$KEY_Attack")),
        Pair("Dig", Key("$KEY_Block")),
        Pair(mid == VolumeOp.Smooth ? "Smooth" : mid == VolumeOp.Flatten ? "Flatten" : "Dig", Key("$KEY_SecondaryAttack")),
        Pair("Brush size + wheel", KeyName(SolidSnow.SizeKey.Value)),
        Pair("Stop shaping", ShortcutName(SolidSnow.ModeKey.Value)),
      });
      var extra = new List<KeyValuePair<string, string>>();
      if (SolidSnow.Shapes.Value) extra.Add(Pair("Shape: " + ShapeName(CurrentShape), ShortcutName(SolidSnow.ShapeKey.Value)));
      if (ExactShown()) extra.Add(Pair("Place at the brush: hold", KeyName(SolidSnow.ExactKey.Value)));
      List<VolumeOp> tools = MidTools();
      // The next tool is the current index plus one, modulo the list. Example: tools [Flatten,
      // Smooth] with Smooth chosen gives index (1 + 1) % 2 = 0, so "Switch to flatten".
      if (tools.Count > 1) extra.Add(Pair("Switch to " + ToolName(tools[(tools.IndexOf(mid) + 1) % tools.Count]), ShortcutName(SolidSnow.ToolKey.Value)));
      if (extra.Count > 0) rows.Add(extra);
      return rows;
    }

    private static KeyValuePair<string, string> Pair(string label, string key) => new KeyValuePair<string, string>(label, key);

    /// <summary>
    /// Rebuilds the whole panel from copies of the game's own hint objects so it keeps their look.
    /// The old panel is destroyed first.
    /// </summary>
    private static void BuildKeys(KeyHints kh, List<List<KeyValuePair<string, string>>> rows, string key) {
      if (s_keysRoot != null) UnityEngine.Object.Destroy(s_keysRoot);
      s_keysRoot = null;
      // Looks for the Keyboard container and its PrimaryAttack entry. Failing the name, it takes
      // the first child with both a Text and a Key.
      Transform keyboard = kh.m_combatHints.transform.Find("Keyboard");
      Transform combat = keyboard != null ? keyboard.Find("PrimaryAttack") : null;
      if (combat == null && keyboard != null) foreach (Transform c in keyboard) {   // a future prefab name
        if (c.Find("Text") != null && FindKey(c) != null) { combat = c; break; }
      }
      // Thrown so AfterKeyHints marks the panel broken and falls back to the crosshair key list.
      if (keyboard == null || combat == null) throw new Exception("the game's combat hints weren't found");

      // Stretched over the KeyHints area with a bottom-right pivot, so the cloned rows keep their
      // original anchoring.
      s_keysRoot = new GameObject("sylero_sd_ShapingHints", typeof(RectTransform));
      var root = (RectTransform)s_keysRoot.transform;
      root.SetParent(kh.transform, false);
      root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
      root.pivot = new Vector2(1f, 0f);                 // the panel's own corner
      root.offsetMin = root.offsetMax = Vector2.zero;
      for (int i = 0; i < rows.Count; i++) {
        // Each row clones the whole Keyboard container, so it takes the game's layout, then drops
        // the original entries.
        var block = UnityEngine.Object.Instantiate(keyboard.gameObject, s_keysRoot.transform, false);
        block.name = "Row" + i;
        foreach (Transform child in block.transform.Cast<Transform>().ToList()) {
          // Deactivated before Destroy because Unity destroys objects only at the end of the
          // frame, and until then they would still show and take layout space.
          child.gameObject.SetActive(false);
          UnityEngine.Object.Destroy(child.gameObject);
        }
        var row = (RectTransform)block.transform;
        // Row 0 stays where the game's hints sit; each further row moves up RowStep.
        row.offsetMin += new Vector2(0f, i * RowStep);
        row.offsetMax += new Vector2(0f, i * RowStep);
        block.SetActive(true);
        foreach (var pair in rows[i]) {
          // Each entry clones the combat entry template; its label and key texts are set only when
          // their components are found.
          var entry = UnityEngine.Object.Instantiate(combat.gameObject, block.transform, false);
          entry.name = pair.Key;
          entry.SetActive(true);
          var text = entry.transform.Find("Text");
          var keyText = FindKey(entry.transform);
          TMPro.TMP_Text label = text != null ? text.GetComponent<TMPro.TMP_Text>() : null;
          TMPro.TMP_Text keyLabel = keyText != null ? keyText.GetComponent<TMPro.TMP_Text>() : null;
          if (label != null) label.text = pair.Key;
          if (keyLabel != null) keyLabel.text = pair.Value;
        }
      }
      s_keysFor = kh;
      s_keysShown = key;
      Logs.Info("shape-keys", "Shaping: key hints at the bottom right: " + string.Join(" / ", rows.Select(row => string.Join(", ", row.Select(r => r.Key + " " + r.Value).ToArray())).ToArray()) + ".", 300f);
    }

    // The first active child named Key with a text, searched through active
    // children only.
    private static Transform FindKey(Transform t) {
      // Depth-first: the first matching child wins before its later siblings are searched.
      foreach (Transform c in t) {
        if (c.name == "Key" && c.GetComponent<TMPro.TMP_Text>() != null && c.gameObject.activeSelf) return c;
        Transform found = c.gameObject.activeSelf ? FindKey(c) : null;
        if (found != null) return found;
      }
      return null;
    }

    /// <summary>
    /// Uses the game's localization of the key token; falls back to the token stripped of "$KEY_"
    /// when localization is missing, throws, or returns empty, an untranslated "$" token or a
    /// MISSING marker. Example: "$KEY_Block" → "Block".
    /// </summary>
    private static string Key(string token) {
      try {
        string v = Localization.instance != null ? Localization.instance.Localize(token) : null;
        if (!string.IsNullOrEmpty(v) && !v.StartsWith("$", StringComparison.Ordinal) && !v.Contains("MISSING")) return v;
      } catch { }
      return token.Replace("$KEY_", "");
    }

    /// <summary>
    /// None shows as "-"; otherwise the game's display name, or the enum name when that lookup
    /// fails or returns an untranslated token.
    /// </summary>
    private static string KeyName(KeyCode k) {
      if (k == KeyCode.None) return "-";
      try {
        string name = ZInput.KeyCodeToDisplayName(k);
        if (!string.IsNullOrEmpty(name) && !name.StartsWith("$KeyCode", StringComparison.Ordinal)) return name;
      } catch { }
      return k.ToString();
    }

    private static string ShortcutName(KeyboardShortcut k) {
      // Modifiers first, then the main key, joined by " + ".
      return string.Join(" + ", k.Modifiers.Select(KeyName).Concat(new[] { KeyName(k.MainKey) }).ToArray());
    }

    // Switching on and off, and the per-frame work.
    internal static void Tick(float dt) {
      // cant has three meanings: null means shaping may start, "" means not now with no message,
      // and any other text is shown to the player.
      Player p = Player.m_localPlayer;
      string cant = CantShape(p);
      // The mode key toggles: off when active; on only when CantShape allows; otherwise a message
      // when there is one.
      if (KeyPressed(SolidSnow.ModeKey)) {
        if (Active) {
          Leave(p, "you switched it off");
        } else if (cant == null) {
          Enter(p);
        } else if (p != null && cant.Length > 0) {
          p.Message(MessageHud.MessageType.Center, cant, 0, null);
        } else if (p != null && (p.IsAttached() || p.IsRiding())) {
          Logs.Info("shape-key-seated", "Shaping: the mode key was pressed while sitting or riding; left to the game and other mods (no message).", 30f);
        }
      }
      // Conditions checked every frame: putting the shovel away, dying, sitting and so on end the
      // mode with a generic reason when CantShape gave no text.
      if (Active && cant != null) {
        Leave(p, cant.Length > 0 ? cant : "the shovel was put away, or you died, slept, teleported, sat down or got on a mount");
      }
      // The preview is hidden on every inactive tick, which also covers leaving.
      if (!Active) { Ghost(false); return; }

      // The switches and the exact key run before Look, so their s_nextLook reset takes effect in
      // this same Tick.
      Switches();
      WatchExactKey();
      float now = Time.time;
      BrushSize(now);
      // Aim is taken every frame for the preview, while the costlier Look is throttled.
      s_aim = Aim(p);
      if (now >= s_nextLook) {
        // Look five times a second: what each key would do here, for the hint
        // and the preview.
        s_nextLook = now + 0.2f;
        Look(p);
      }
      // Edits takes its own fresh aim before acting; the preview is drawn after it, with the aim
      // from this frame.
      Edits(p, now);
      Ghost(SolidSnow.ShowBrush.Value && s_aim.Ok);
    }

    // Shape cycle and the secondary attack's tool.
    private static void Switches() {
      // The shape key does nothing while shapes are off, and the chosen shape is kept.
      if (SolidSnow.Shapes.Value && KeyPressed(SolidSnow.ShapeKey)) {
        s_shape = ShapingMath.Next(s_shape);
        s_nextLook = 0f;
        Logs.Info("shape-shape", "Shaping: brush shape " + ShapeName(s_shape) + " (" + ShortcutName(SolidSnow.ShapeKey.Value) + ").", 30f);
      }
      if (KeyPressed(SolidSnow.ToolKey)) {
        List<VolumeOp> tools = MidTools();
        if (tools.Count > 1) {
          // Mid corrects a stale tool before the index is taken, so IndexOf never returns -1 here.
          s_mid = tools[(tools.IndexOf(Mid) + 1) % tools.Count];
          s_nextLook = 0f;
          Logs.Info("shape-tool", "Shaping: the secondary attack now " + (s_mid == VolumeOp.Smooth ? "smooths" : s_mid == VolumeOp.Flatten ? "flattens" : "digs")
            + " (" + ShortcutName(SolidSnow.ToolKey.Value) + ").", 30f);
        }
      }
    }

    // Exact placement key: while it's held, piled-up snow stays where the brush
    // is instead of falling. Not while a menu, the inventory or the chat has the
    // keyboard.
    private static bool ExactShown() => SolidSnow.PlacedFalls.Value && SolidSnow.ExactKey != null
      && SolidSnow.ExactKey.Value != KeyCode.None;
    /// <summary>
    /// Reads the exact key every frame; with an open menu, inventory, map, console, text input,
    /// store or focused chat it counts as released.
    /// </summary>
    private static void WatchExactKey() {
      bool held = ExactShown() && Input.GetKey(SolidSnow.ExactKey.Value);
      if (held && (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()
          || InventoryGui.IsVisible() || StoreGui.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))) held = false;
      // Only changes go further: a new state forces a Look, since the fall plan and the hint
      // change with it, and only a press is logged.
      if (held == s_exactHeld) return;
      s_exactHeld = held;
      s_nextLook = 0f;
      if (held) Logs.Info("shape-exact-key",
        "Shaping: exact placement key held (" + KeyName(SolidSnow.ExactKey.Value) + "): piling up places the " + ShapeName(CurrentShape) + " exactly at the brush, without falling.", 60f);
    }

    private static string CantShape(Player p)
    {
      // No player: no shaping and no message.
      if (p == null) return "";
      ItemDrop.ItemData cur = p.GetCurrentWeapon();
      // Any tool other than a listed shovel returns "" before the server and readiness checks, so
      // switching weapons never shows a message.
      if (cur == null || cur.m_dropPrefab == null || !s_items.Contains(cur.m_dropPrefab.name)) return "";  // any other tool: no message
      // Dead, teleporting, in a cutscene, sleeping, sitting or riding: no message.
      if (p.IsDead() || p.IsTeleporting() || p.InCutscene() || p.IsSleeping()) return "";
      if (p.IsAttached() || p.IsRiding()) return "";
      // From here on the texts are shown to a shovel holder pressing the mode key, in order:
      // server setting, solid snow, Snow item, build mode.
      if (!SolidSnow.Shaping.Value) return "Snow shaping is off on this server";
      if (SolidSnow.Prefab == null) return "Solid snow isn't ready";
      if (SnowItem.Prefab == null) return "The Snow item is missing, so snow can't be shaped";
      if (p.InPlaceMode()) return "Not while building";
      return null;
    }

    private static bool KeyPressed(ConfigEntry<KeyboardShortcut> key) {
      try {
        // IsDown is true only on the frame the shortcut goes down; a None main key or an exception
        // counts as not pressed.
        if (key == null || key.Value.MainKey == KeyCode.None || !key.Value.IsDown()) return false;
      } catch {
        return false;
      }
      // The same UI checks as the exact key, so typing or browsing menus never toggles shaping.
      if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible()) return false;
      Chat chat = Chat.instance;
      return chat == null || !chat.HasFocus();
    }

    private static void Enter(Player p)
    {
      Active = true;
      // Clears latched input so a press from before the mode started doesn't cause an edit at
      // once.
      s_holdMid = s_holdDig = s_holdAdd = s_pressMid = s_pressDig = s_pressAdd = false;
      // A fresh Look and no old refusal, so the first hint matches the current aim.
      s_nextLook = 0f;
      s_lastWhy = null;
      p.Message(MessageHud.MessageType.Center, "Snow shaping on", 0, null);
      Logs.Info("shape-mode", "Shaping: on (" + ShapeName(CurrentShape) + " brush " + Snow.M(Radius)
        + ", secondary attack " + ToolName(Mid)
        + ", " + Snow.F(SolidSnow.PerCubicMetre.Value, "0.##") + " Snow a m³, " + Have(p) + " Snow carried; keys: "
        + string.Join(" / ", KeyRows().Select(row => string.Join(", ", row.Select(r => r.Key + " " + r.Value).ToArray())).ToArray()) + ").", 10f);
      // Checked on each entry, since the key settings or debug mode may have changed since the
      // last one.
      DebugKeyCheck();
    }

    // The game's own debug-mode keys (Z fly, B no build cost, K kill all
    // enemies, L remove drops) still work while devcommands and debug mode are
    // on; a shaping key set to one of them does both.
    internal static readonly KeyCode[] DebugKeys = { KeyCode.Z, KeyCode.B, KeyCode.K, KeyCode.L };
    private static void DebugKeyCheck()
    {
      // Only main keys of the mode, shape and tool shortcuts are compared; modifiers and the size
      // and exact keys are not.
      var named = new List<string>();
      foreach (ConfigEntry<KeyboardShortcut> key in new[] { SolidSnow.ModeKey, SolidSnow.ShapeKey, SolidSnow.ToolKey }) {
        if (key != null && Array.IndexOf(DebugKeys, key.Value.MainKey) >= 0) {
          named.Add(key.Definition.Key + " " + key.Value.MainKey);
        }
      }
      if (named.Count == 0) return;
      bool cheats = Player.m_debugMode && Console.instance != null && Console.instance.IsCheatsEnabled();
      string why = "Shaping: " + string.Join(", ", named.ToArray())
        + " is also one of the game's own debug-mode keys (Z fly, B no build cost, K kill all enemies, L remove drops), which work while devcommands and debug mode are on (now "
        + (cheats ? "on: pressing it does both" : "off") + "); another key can be set in 5 - Solid snow.";
      // A warning every 300 s while cheats make it bite, otherwise logged once.
      if (cheats) Logs.Warn("shape-debugkey", why, 300);
      else Logs.Once("shape-debugkey", why);
    }

    private static void Leave(Player p, string why)
    {
      Active = false;
      // Input and the exact key are cleared so nothing carries into the next session of the mode.
      s_holdMid = s_holdDig = s_holdAdd = s_pressMid = s_pressDig = s_pressAdd = false;
      s_exactHeld = false;
      // The crosshair hint belongs to the mode.
      s_hint = "";
      Ghost(false);
      // No message when the player is gone; the reason is still logged.
      if (p != null) p.Message(MessageHud.MessageType.Center, "Snow shaping off", 0, null);
      Logs.Info("shape-mode", "Shaping: off (" + why + ").", 10f);
    }

    // The brush size key: while it's held, turning the wheel sizes the brush
    // instead of zooming the camera (the zoom is held still; see BeforeCamera).
    private static void BrushSize(float now)
    {
      KeyCode key = SolidSnow.SizeKey.Value;
      // Brush sizing needs the size key held and a non-zero wheel reading.
      if (key == KeyCode.None || !Input.GetKey(key)) return;
      float wheel = ZInput.GetMouseScrollWheel();
      if (Mathf.Abs(wheel) < 0.0001f) return;
      // Recorded before the 0.08 s rate check, so the camera's zoom stays held on every wheel
      // frame even when this step is skipped.
      s_scrollFrame = Time.frameCount;
      if (now < s_nextScroll) return;
      s_nextScroll = now + 0.08f;
      float before = Radius;
      // 0.25 m per step, clamped. Example: at 0.5 m, turning the wheel down stays 0.5, so nothing
      // is logged though a Look is still forced.
      s_radius = Mathf.Clamp(before + (wheel > 0 ? 0.25f : -0.25f), 0.5f, SolidSnow.MostRadius.Value);
      s_nextLook = 0f;
      if (Math.Abs(s_radius - before) > 0.001f) {
        Logs.Info("shape-size", "Shaping: brush " + Snow.M(s_radius) + ".", 10f);
      }
    }

    // ---- aim: where the camera's ray meets the world ------------------------
    // Layer masks, made once.
    private static void Masks()
    {
      // Built once; s_aimMask stays -1 only until the first call.
      if (s_aimMask != -1) return;
      s_aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
      s_charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
      s_itemMask = LayerMask.GetMask("item");
      s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
      s_standMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
      // Solid snow's layer; CameraGuard also checks for a SnowChunk, since other pieces share it.
      s_snowMask = LayerMask.GetMask("piece");  // solid snow's layer
    }

    private static AimInfo Aim(Player p)
    {
      // What and Collider start empty so logs never show null; Ok stays false without a camera or
      // eyes.
      var aim = new AimInfo { What = "", Collider = "" };
      GameCamera cam = GameCamera.instance;
      if (cam == null || p.m_eye == null) return aim;
      Masks();
      Transform t = cam.transform;
      Vector3 pos = t.position;
      Vector3 fwd = t.forward;
      Vector3 eye = p.m_eye.position;
      // EyeDepth is how far along the view the eyes lie; the ray starts there so things between
      // camera and player never count.
      float eyeDepth = ShapingMath.EyeDepth(pos, fwd, eye);
      // Reach is at least 3 m, or the player's placement distance when larger.
      float reach = Mathf.Max(3f, p.m_maxPlaceDistance);
      Vector3 from = pos + fwd * eyeDepth;     // the ray starts level with the eyes: nothing between the camera and you counts
      aim.CamBehind = eyeDepth;
      // The cast runs 3 m past reach; hits are then filtered by distance from the eyes, not from
      // the ray's start.
      int n = Physics.RaycastNonAlloc(from, fwd, s_rays, reach + 3f, s_aimMask, QueryTriggerInteraction.Ignore);
      int best = -1;
      Transform self = p.transform.root;
      for (int i = 0; i < n; i++) {
        Collider col = s_rays[i].collider;
        if (col == null || col.transform.root == self) continue;      // not yourself
        if (!ShapingMath.WithinReach(eye, s_rays[i].point, reach)) continue;
        // The nearest hit left after dropping the player's own colliders and those out of reach.
        if (best < 0 || s_rays[i].distance < s_rays[best].distance) best = i;
      }
      // With nothing in reach the aim is still Ok but Free, with the normal facing the camera;
      // flatten refuses it and a square then faces as on level ground.
      if (best < 0) {
        // Nothing within reach: the brush floats in the air.
        aim.Ok = true;
        aim.Free = true;
        aim.Point = ShapingMath.FreeAim(pos, fwd, eyeDepth, reach);
        aim.Normal = -fwd;
        aim.Dist = reach;
        aim.What = "nothing within " + Snow.M(reach) + " (in the air)";
        return aim;
      }
      RaycastHit h = s_rays[best];
      aim.Ok = true;
      aim.Point = h.point;
      aim.Normal = h.normal;
      aim.Dist = Vector3.Distance(eye, h.point);
      aim.Collider = h.collider.name;
      aim.Layer = h.collider.gameObject.layer;
      // Checked in order: solid snow, a building piece, the ground heightmap, then anything else
      // by its root prefab name.
      if (h.collider.GetComponentInParent<SnowChunk>() != null) {
        aim.OnSnow = true;
        aim.What = "solid snow";
        // On snow the normal comes from the snow field when it can give one, else the collider's
        // own normal stays.
        Vector3? slope = SolidSnow.SnowNormalAt(h.point);
        if (slope.HasValue) aim.Normal = slope.Value;
      }
      else if (h.collider.GetComponentInParent<Piece>() != null) {
        aim.OnPiece = true;
        aim.What = Utils.GetPrefabName(h.collider.GetComponentInParent<Piece>().gameObject);
      }
      else if (h.collider.GetComponent<Heightmap>() != null) {
        aim.OnGround = true;
        aim.What = "ground";
        // On ground under deep snow the point rises by the depth, recorded in Lifted, which Square
        // uses later.
        if (Snow.DeepSnowHere(aim.Point)) {
          float dep = Snow.DepthAt(aim.Point);
          if (dep > 0) {             // the ray meets the ground under deep snow: put the brush on top of it
            aim.Point.y += dep;
            aim.Lifted = dep;
            aim.What = "deep snow";
          }
        }
      }
      else {
        aim.What = Utils.GetPrefabName(h.collider.transform.root.gameObject);
      }
      return aim;
    }

    // ---- strokes: what each key would do at the aim ------------------------
    private static Stroke AddStroke(bool fresh = false) {
      float r = Radius;
      var st = new Stroke { Op = ShapingMath.AddOp(CurrentShape), R = r, Strength = 1f, N = Vector3.up, C = s_aim.Point };
      switch (CurrentShape) {
        case ShapingMath.Shape.Square:
          Square(ref st, false);
          break;
        case ShapingMath.Shape.Pile:
          break;
        default:
          // A ball against a piece is pushed out along the normal by its radius plus 0.05 m, so it
          // touches the piece instead of enclosing it.
          if (s_aim.OnPiece) st.C = s_aim.Point + s_aim.Normal * (r + 0.05f);   // a ball rests against a piece
          break;
      }
      // Falling adjusts the centre, or adds a column plan, after the shape placed it.
      Fallen(ref st, fresh);
      return st;
    }

    // Placed snow falls onto what is below it, whole or column by column. The
    // plan is kept for the same stroke and worked out again at most every
    // 0.05 s, or always for an actual add.
    private static void Fallen(ref Stroke st, bool fresh) {
      // Only when falling is on, the op is one that falls, and the exact key isn't held.
      if (!SolidSnow.PlacedFalls.Value || !ShapingMath.Falls(st.Op)) return;
      if (s_exactHeld) return;
      bool whole = ShapingMath.DropsWhole(SolidSnow.FallHow.Value, st.Op);
      // same means the cached plan fits this stroke exactly: op, centre, radius, normal and
      // whole-or-columns all match.
      bool same = !fresh && s_fallPlan != null && s_fallPlan.Whole == whole && s_fallFor.Op == st.Op && s_fallFor.C == st.C
        && s_fallFor.R == st.R && s_fallFor.N == st.N;
      // Plan again when the stroke changed and it is a real add, there is no plan, or 0.05 s have
      // passed since the last planning.
      if (!same && (fresh || s_fallPlan == null || Time.time - s_fallAt >= 0.05f)) {
        Masks();
        // Kept only when the cached plan was for this same stroke: the log below then shows what
        // changed underneath between preview and add.
        ShapingMath.FallPlan before = s_fallPlan != null && s_fallPlan.Whole == whole && s_fallFor.Op == st.Op && s_fallFor.C == st.C
          && s_fallFor.R == st.R && s_fallFor.N == st.N ? s_fallPlan : null;
        s_fallWatch.Restart();
        // PlanFall calls Support for each column; the time it takes is measured for the minute
        // summary.
        s_fallPlan = ShapingMath.PlanFall(st.Op, st.C, st.R, st.N, whole, Support);
        FallCost(s_fallWatch.Elapsed.TotalMilliseconds, s_fallPlan.Columns);
        if (before != null && (before.Fell != s_fallPlan.Fell || Math.Abs(before.Most - s_fallPlan.Most) > 0.001f || Math.Abs(before.Least - s_fallPlan.Least) > 0.001f)) {
          Logs.Info("shape-fall-again", "Shaping: where the snow lands was worked out again for the add: the snow under it changed since the last plan for the same aim ("
            + before.Fell + " columns falling up to " + Snow.M(before.Most) + " then, " + s_fallPlan.Fell + " up to " + Snow.M(s_fallPlan.Most) + " now).", 30f);
        }
        s_fallFor = st;
        s_fallAt = Time.time;
        same = true;
      }
      // Changed but throttled: the last planned stroke is used whole, centre included, so the
      // preview lags at most 0.05 s.
      if (!same) st = s_fallFor;
      ShapingMath.FallPlan plan = s_fallPlan;
      // A plan with no columns leaves the stroke as it is.
      if (plan.Columns == 0) return;
      st.Fall = plan;
      // A uniform fall moves the whole shape down by the smallest fall. Example: Least 1.2 and C.y
      // 10 give C.y 8.8 and Drop 1.2.
      if (plan.Uniform) {
        st.Drop = plan.Least;
        st.C.y -= plan.Least;
      }
    }

    /// <summary>
    /// Gathers planning cost and logs an average once a minute; the first call only starts the
    /// clock.
    /// </summary>
    private static void FallCost(double ms, int columns) {
      s_fallRuns++;
      s_fallMs += ms;
      s_fallCols += columns;
      if (ms > s_fallMaxMs) s_fallMaxMs = ms;
      float now = Time.realtimeSinceStartup;
      if (s_fallNextLog == 0f) { s_fallNextLog = now + 60f; return; }
      if (now < s_fallNextLog) return;
      s_fallNextLog = now + 60f;
      Logs.Info("shape-fall-cost", "Shaping: where piled-up snow lands was worked out " + s_fallRuns + " times in the last minute, "
        + Snow.F((float)(s_fallMs / s_fallRuns), "0.00") + " ms each (slowest " + Snow.F((float)s_fallMaxMs, "0.00") + " ms), "
        + (s_fallCols / s_fallRuns) + " columns each; brush " + Snow.M(Radius) + ".", 50f);
      s_fallRuns = s_fallCols = 0;
      s_fallMs = s_fallMaxMs = 0d;
    }

    // The highest support of a column between bottom and top: ground (with deep
    // snow on it), solid snow, or anything standing that isn't a tree or you.
    private static float Support(float x, float z, float bottom, float top, out string what) {
      // The result is capped at bottom: anything reaching the column's bottom returns bottom at
      // once, meaning no fall. NaN means nothing was found.
      what = null;
      float best = float.NegativeInfinity;
      float ground = SolidSnow.Ground(x, z);
      if (!float.IsNaN(ground)) {
        // Ground height plus deep snow depth, when deep snow lies there.
        float surface = ground;
        what = "ground";
        var at = new Vector3(x, ground, z);
        if (Snow.DeepSnowHere(at)) {
          float dep = Snow.DepthAt(at);
          if (dep > 0f) {
            surface += dep;
            what = "deep snow";
          }
        }
        if (surface >= bottom) return bottom;
        best = surface;
      }
      // Voxel column indices by rounding the world position to the voxel grid.
      int ix = Mathf.RoundToInt(x / SnowVoxel.Voxel), iz = Mathf.RoundToInt(z / SnowVoxel.Voxel);
      // The snow search runs down from top to the best support so far, or MostFall below bottom
      // when there is none.
      float snow = SolidSnow.SnowTopBelow(ix, iz, top, float.IsNegativeInfinity(best) ? bottom - ShapingMath.MostFall : best);
      if (!float.IsNaN(snow)) {
        if (snow >= bottom) {
          what = "solid snow";
          return bottom;
        }
        if (snow > best) {
          best = snow;
          what = "solid snow";
        }
      }
      // The ray starts 0.05 m above top and ends at the best support so far, so it only looks for
      // something higher.
      float from = top + 0.05f;
      float length = from - (float.IsNegativeInfinity(best) ? bottom - ShapingMath.MostFall : best);
      int n = Physics.RaycastNonAlloc(new Vector3(x, from, z), Vector3.down, s_downRays, length, s_standMask, QueryTriggerInteraction.Ignore);
      Transform self = Player.m_localPlayer != null ? Player.m_localPlayer.transform.root : null;
      float hit = float.NegativeInfinity;
      string hitWhat = null;
      for (int i = 0; i < n; i++) {
        Collider col = s_downRays[i].collider;
        // Skips the player, the ground, solid snow (both handled above), trees and logs, and any
        // hit no higher than the best one so far.
        if (col == null || col.transform.root == self || col.GetComponent<Heightmap>() != null || col.GetComponentInParent<SnowChunk>() != null
            || col.GetComponentInParent<TreeBase>() != null || col.GetComponentInParent<TreeLog>() != null || s_downRays[i].point.y <= hit) continue;
        hit = s_downRays[i].point.y;
        Piece piece = col.GetComponentInParent<Piece>();
        hitWhat = piece != null ? Utils.GetPrefabName(piece.gameObject) : Utils.GetPrefabName(col.transform.root.gameObject);
      }
      // Something standing beats the ground and snow only when it is higher; its name replaces
      // theirs.
      if (hit > best) {
        what = hitWhat;
        if (hit >= bottom) return bottom;
        best = hit;
      }
      return float.IsNegativeInfinity(best) ? float.NaN : best;
    }

    private static string FallText(Stroke st) {
      ShapingMath.FallPlan plan = st.Fall;
      // Empty when no column fell, so logs and the hint add nothing.
      if (plan == null || plan.Fell == 0) return "";
      // Supports are listed by how many columns landed on each, most first.
      string onto = string.Join(", ", plan.Onto.OrderByDescending(e => e.Value).Select(e => e.Key + " " + e.Value).ToArray());
      // A uniform fall is reported by its single drop; otherwise by how many of the columns fell
      // and the range of their falls.
      if (plan.Uniform) return "fell " + Snow.M(st.Drop) + (plan.Whole ? " whole" : "") + " onto " + onto;
      return "settled: " + plan.Fell + " of " + plan.Columns + " columns fell " + Snow.F(plan.Least, "0.0#") + " to " + Snow.M(plan.Most) + " (onto " + onto + ")";
    }

    private static Stroke DigStroke() {
      // Digging never falls: only a square brush changes the centre and facing.
      var st = new Stroke { Op = ShapingMath.DigOp(CurrentShape), R = Radius, Strength = 1f, N = Vector3.up, C = s_aim.Point };
      if (CurrentShape == ShapingMath.Shape.Square) Square(ref st, true);
      return st;
    }

    private static Stroke MidStroke(out ShapingMath.PlaneKind kind, out float turned) {
      kind = ShapingMath.PlaneKind.Slope;
      turned = 0f;
      VolumeOp op = Mid;
      var st = new Stroke { Op = op, R = Radius, Strength = 1f, N = Vector3.up, C = s_aim.Point };
      if (op == VolumeOp.Flatten) {
        // The surface normal is snapped by the flatten snap setting; kind names the plane chosen
        // and turned is the angle from the real surface.
        st.N = ShapingMath.Snap(s_aim.Normal, SolidSnow.FlattenSnap.Value, out kind);
        turned = ShapingMath.Angle(s_aim.Normal, st.N);
      } else if (op == VolumeOp.Smooth) {
        // Smooth strength is kept within 0.1 … 1.
        st.Strength = Mathf.Clamp(SolidSnow.SmoothStrength.Value, 0.1f, 1f);
      }
      return st;
    }

    // A square faces the view, on the surface's grid; one added on level ground
    // sits on the lowest ground under its corners.
    private static void Square(ref Stroke st, bool dig) {
      // Without a camera the world's forward direction stands in for the view.
      Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
      Vector3 view = cam != null ? cam.forward : Vector3.forward;
      // A free aim counts as level ground, so a square in the air faces as on flat ground.
      Vector3 facing = ShapingMath.SquareFacing(s_aim.Free ? Vector3.up : s_aim.Normal, view, SolidSnow.SquareTurn.Value);
      Vector3 surface = s_aim.Free ? Vector3.up : s_aim.Normal;
      bool onGround = s_aim.OnGround && !dig;
      st.N = facing;
      // Added on the ground, a square is sunk 0.3 m into it; digging and other surfaces get no
      // sink.
      st.C = ShapingMath.SquareCentre(s_aim.Point, surface, st.R, facing, dig, SolidSnow.SquareGrid.Value, onGround ? 0.3f : 0f);
      // Only for a square whose face points up: it samples the ground at the centre and at the
      // four corners and sets it on the lowest one.
      if (onGround && ShapingMath.SquareFace(surface, facing).y > 0.5f) {
        var side = new Vector3(facing.z, 0f, -facing.x);
        float lowest = float.MaxValue;
        for (int i = 0; i < 5; i++) {
          // i = 1 … 4 gives the corners: (1&1) gives -R along facing and i < 3 gives +R to the
          // side, so the four sign pairs come out (-,+), (+,+), (-,-), (+,-).
          Vector3 at = st.C + (i == 0 ? Vector3.zero : facing * ((i & 1) == 0 ? st.R : -st.R) + side * (i < 3 ? st.R : -st.R));
          float g = SolidSnow.Ground(at.x, at.z);
          if (!float.IsNaN(g)) lowest = Mathf.Min(lowest, g);
        }
        // The bottom lands 0.3 m under the lowest ground plus any deep snow. Example: R 1, lowest
        // 20, Lifted 0 gives C.y 20.7 and bottom 19.7.
        if (lowest < float.MaxValue) st.C.y = lowest + s_aim.Lifted + st.R - 0.3f;
      }
    }

    // ---- refusals and costs, for the hint ------------------------------------
    private static void Look(Player p) {
      // Every result is reset first, so a key left unchecked can't keep an old cost.
      s_have = Have(p);
      s_addWhy = s_digWhy = s_midWhy = null;
      s_addBlocked = false;
      s_addCost = s_digGain = s_midSnow = 0;
      s_addLift = s_midLift = float.NaN;
      // Without an aim the hint shows only the brush and the Snow carried.
      if (!s_aim.Ok) {
        s_hint = Hint();
        return;
      }
      Stroke add = AddStroke();
      // At the brush, settling with its most fall, a uniform fall, or nothing when no column fell.
      s_addFalls = s_exactHeld ? " (at the brush)" : add.Fall == null || add.Fall.Fell == 0 ? ""
        : add.Settles ? " (settles, up to " + Snow.F(add.Fall.Most, "0.#") + " m)" : " (falls " + Snow.F(add.Drop, "0.#") + " m)";
      SolidSnow.Plan addPlan;
      s_addWhy = Check(p, add, out addPlan, out s_addCost, out s_addLift);
      s_addBlocked = s_addWhy != null;
      // Not blocked but nothing to add: "full" is shown in the hint, yet not in red and not under
      // it.
      if (s_addWhy == null && addPlan.Sum <= 0) s_addWhy = FullAlready;

      Stroke dig = DigStroke();
      // Digging is only measured, not checked, so it is refused only when there is no snow.
      SolidSnow.Plan digPlan = SolidSnow.Measure(dig.Op, dig.C, dig.R, 1f, dig.N);
      float credit = s_credit;
      // A dig's sum is negative, so Settle comes out negative and its negation is the Snow gained,
      // floored at 0. The credit copy leaves s_credit untouched.
      s_digGain = Math.Max(0, -SnowVoxel.Settle(SnowVoxel.Volume(digPlan.Sum), SolidSnow.PerCubicMetre.Value, ref credit));
      if (digPlan.Sum == 0) s_digWhy = NoSnowToDig;

      ShapingMath.PlaneKind kind;
      float turned;
      Stroke mid = MidStroke(out kind, out turned);
      // Flatten needs a surface; in the air it is refused without measuring.
      if (mid.Op == VolumeOp.Flatten && s_aim.Free) {
        s_midWhy = AimAtSurface;
      } else {
        SolidSnow.Plan midPlan;
        s_midWhy = Check(p, mid, out midPlan, out s_midSnow, out s_midLift);
        // A check that passes with nothing to add or remove still refuses, naming the current
        // tool.
        if (s_midWhy == null && midPlan.Added == 0 && midPlan.Removed == 0) {
          s_midWhy = mid.Op == VolumeOp.Smooth ? SmoothAlready : mid.Op == VolumeOp.Flatten ? FlatAlready : NoSnowToDig;
        }
      }
      s_hint = Hint();
    }

    // Why a stroke that adds snow can't happen here, or null; with its plan, the
    // Snow it costs and where you'd be lifted to (NaN: not lifted).
    private static string Check(Player p, Stroke st, out SolidSnow.Plan plan, out int snow, out float lift) {
      lift = float.NaN;
      // Settling strokes are measured per column; uniform or non-falling ones by their shape.
      ShapingMath.FallPlan cols = st.Columns;
      if (cols != null) SolidSnow.SettledPlan(st.Op, st.C, st.R, st.N, cols, out plan);
      else plan = SolidSnow.Measure(st.Op, st.C, st.R, st.Strength, st.N);
      float credit = s_credit;
      // Snow cost from the measured net volume, on a copy of the credit; negative means Snow
      // given.
      snow = SnowVoxel.Settle(SnowVoxel.Volume(plan.Sum), SolidSnow.PerCubicMetre.Value, ref credit);
      // Nothing added means nothing to refuse: digs and net removals always pass.
      if (plan.Added == 0) return null;

      string biome = "";
      bool deepNorth = false, mountain = false;
      if (WorldGenerator.instance != null) {
        Heightmap.Biome b = WorldGenerator.instance.GetBiome(st.C);
        biome = b.ToString();
        deepNorth = b == Heightmap.Biome.DeepNorth;
        mountain = b == Heightmap.Biome.Mountain;
      }
      // Which places allow snow comes from the Places setting, with the biome at the stroke
      // centre.
      bool allowed = SnowVoxel.AllowedIn(SolidSnow.Places.Value, deepNorth, mountain);
      string who = null;
      // Others are checked only when NeverBury is on; pieces only when snow over pieces is off.
      bool buries = SolidSnow.NeverBury.Value && OtherBuried(p, st, out who);
      bool pieces = !SolidSnow.OverPieces.Value && PieceIn(st);
      // One call decides among server setting, place, burying others, pieces, chunk limits per
      // zone and Snow carried; the first reason found is returned.
      string why = SnowVoxel.AddRefusal(SolidSnow.Shaping.Value, allowed, biome, buries, who, pieces, SolidSnow.OverPieces.Value,
        plan.NewChunks, plan.ZoneChunks, SolidSnow.MostChunksPerZone.Value, Math.Max(0, snow), Have(p));
      if (why != null) return why;

      Vector3 feet = p.transform.position;
      // Self-burial is checked against the fallen shape. With LiftPlayer on, it looks for the
      // height where the player would stand clear.
      if (ShapingMath.Buries(q => ShapingMath.InsideFallen(st.Op, q, st.C, st.R, st.N, cols), feet, p.GetHeight(), p.GetRadius())) {
        string bury = "That would bury you: step back or aim further away";
        if (SolidSnow.LiftPlayer.Value) {
          float to = ShapingMath.LiftTo(y => SolidSnow.SolidAfter(st.Op, new Vector3(feet.x, y, feet.z), st.C, st.R, st.Strength, st.N, cols),
            feet.y, p.GetHeight(), ShapingMath.MostLift, 0.1f);
          // A real lift into something other than snow is refused; otherwise the add passes with
          // the lift, NaN when the rise is under 0.01 m.
          if (!float.IsNaN(to) && to - feet.y > 0.01f && Blocked(p, new Vector3(feet.x, to + 0.05f, feet.z))) {
            bury = "No room for you on top of that snow";
          } else if (!float.IsNaN(to)) {
            lift = to - feet.y > 0.01f ? to + 0.05f : float.NaN;
            return null;
          }
        }
        // With NeverBury off, burying yourself is allowed: the add passes without a lift.
        if (SolidSnow.NeverBury.Value) return bury;
      }
      return null;
    }

    private static bool OtherBuried(Player me, Stroke st, out string who) {
      who = null;
      float reach, low, high;
      SnowVoxel.Extent(st.Op, st.R, out reach, out low, out high);
      ShapingMath.FallPlan cols = st.Columns;
      float fall = cols != null ? cols.Most : 0f;
      Func<Vector3, float> inside = q => ShapingMath.InsideFallen(st.Op, q, st.C, st.R, st.N, cols);
      // The sphere is lowered by half the largest fall and widened by it plus 2.5 m, so characters
      // under the falling snow are found too.
      int n = Physics.OverlapSphereNonAlloc(st.C - Vector3.up * (fall * 0.5f), reach + fall * 0.5f + 2.5f, s_hits, s_charMask, QueryTriggerInteraction.Ignore);
      for (int i = 0; i < n; i++) {
        Character c = s_hits[i] != null ? s_hits[i].GetComponentInParent<Character>() : null;
        if (c == null || c == me || c.IsDead()) continue;
        float r = c.GetRadius();
        if (!ShapingMath.BuriesBody(inside, c.transform.position, c.GetHeight(), r)) continue;
        who = c.GetHoverName();
        // Logged at most every 30 s; the first buried character found ends the search.
        if (Logs.Due("shape-bury-other", 30f)) {
          Logs.Info("shape-bury-other", "Shaping: " + ShapeOpName(st.Op) + " waits: " + who + " would be "
            + Snow.M(ShapingMath.BuryDepth(inside, c.transform.position, c.GetHeight(), r) + r) + " inside the new snow (body radius "
            + Snow.M(r) + "; more than " + Snow.M(ShapingMath.CharacterGraze) + " counts as burying).", 30f);
        }
        return true;
      }
      return false;
    }

    private static string ShapeOpName(VolumeOp op) => op == VolumeOp.Flatten ? "flatten" : "pile up";

    // A building piece inside the stroke: any for a ball or square added, else
    // one reaching more than 0.15 m into it.
    private static bool PieceIn(Stroke st) {
      // The brush shrinks by 0.15 m first; a radius of 0.15 m or less, or smoothing, never counts
      // pieces.
      float r = st.R - 0.15f;
      if (r <= 0f || st.Op == VolumeOp.Smooth) return false;
      int n;
      if (st.Op == VolumeOp.Add) {
        n = Physics.OverlapSphereNonAlloc(st.C, r, s_hits, s_pieceMask, QueryTriggerInteraction.Ignore);
      } else if (st.Op == VolumeOp.AddBox) {
        // The box has half extents r, turned to the square's facing.
        n = Physics.OverlapBoxNonAlloc(st.C, Vector3.one * r, s_hits, Quaternion.LookRotation(st.N, Vector3.up), s_pieceMask, QueryTriggerInteraction.Ignore);
      } else {
        float reach, low, high;
        SnowVoxel.Extent(st.Op, st.R, out reach, out low, out high);
        n = Physics.OverlapSphereNonAlloc(st.C, reach, s_hits, s_pieceMask, QueryTriggerInteraction.Ignore);
      }
      for (int i = 0; i < n; i++) {
        Collider col = s_hits[i];
        if (col == null || col.GetComponentInParent<Piece>() == null) continue;
        // Adds take any piece found; other ops test how deep the nearest point of the piece lies
        // in the shape.
        if (st.Op == VolumeOp.Add || st.Op == VolumeOp.AddBox) return true;
        var mesh = col as MeshCollider;
        // Unity's ClosestPoint does not support non-convex mesh colliders, so their bounds stand
        // in.
        Vector3 near = mesh != null && !mesh.convex ? col.bounds.ClosestPoint(st.C) : col.ClosestPoint(st.C);
        if (ShapingMath.Inside(st.Op, near, st.C, st.R, st.N) > 0.15f) return true;
      }
      return false;
    }

    // Something other than snow or yourself where you would stand.
    private static bool Blocked(Player p, Vector3 feet) {
      // A capsule at 0.9 of the player's radius, from just above the feet to the head; snow and
      // the player's own colliders don't block.
      float r = p.GetRadius() * 0.9f;
      float height = p.GetHeight();
      Vector3 low = feet + Vector3.up * (r + 0.05f);
      Vector3 high = feet + Vector3.up * Mathf.Max(r + 0.05f, height - r);
      int n = Physics.OverlapCapsuleNonAlloc(low, high, r, s_hits, s_standMask, QueryTriggerInteraction.Ignore);
      Transform self = p.transform.root;
      for (int i = 0; i < n; i++) {
        Collider col = s_hits[i];
        if (col == null || col.transform.root == self || col.GetComponentInParent<SnowChunk>() != null) continue;
        return true;
      }
      return false;
    }

    private static int Have(Player p) {
      Inventory inv = p != null ? p.GetInventory() : null;
      if (inv == null) return 0;
      // Counts the Snow item by its name token across the inventory.
      return inv.CountItems("$item_sylero_sd_snow", -1, true);
    }

    private static string Hint() {
      // Rich-text hint: a square shows its side, 2r; the ball and pile show r. Example: r 1.25
      // shows "Square 2.5 m".
      float r = Radius;
      ShapingMath.Shape shape = CurrentShape;
      VolumeOp mid = Mid;
      var sb = new StringBuilder(256);
      sb.Append("<size=70%><color=#dfe7ee>");
      sb.Append(shape == ShapingMath.Shape.Square ? "Square " + Snow.F(2f * r, "0.#") + " m"
        : (shape == ShapingMath.Shape.Pile ? "Pile " : "Ball ") + Snow.F(r, "0.##") + " m").Append("</color><color=#a9b6c2>");
      if (s_aim.Ok) {
        sb.Append("   pile up ").Append(s_addWhy == null ? s_addCost + " Snow" + (float.IsNaN(s_addLift) ? "" : " (lifts you)") + s_addFalls : "-");
        sb.Append(" · dig ").Append(s_digWhy == null ? "+" + s_digGain + " Snow" : "-");
        // The secondary tool shows a cost, or "+" with the Snow it gives back when its measured
        // snow is negative.
        sb.Append(" · ").Append(ToolName(mid)).Append(' ').Append(s_midWhy == null
          ? (s_midSnow >= 0 ? s_midSnow + " Snow" : "+" + (-s_midSnow) + " Snow") + (float.IsNaN(s_midLift) ? "" : " (lifts you)") : "-");
      }
      sb.Append("   (").Append(s_have).Append(" Snow)</color>");
      // Keys are listed here only when the panel isn't handling them, with gamepad tokens when a
      // pad is active.
      if (!s_keysInPanel) {
        bool pad = ZInput.IsGamepadActive();
        sb.Append("\n<color=#a9b6c2>").Append(Key(pad ? "$KEY_JoyAttack" : "$KEY_Attack")).Append(" pile up · ")
          .Append(Key(pad ? "$KEY_JoyBlock" : "$KEY_Block")).Append(" dig · ")
          .Append(Key(pad ? "$KEY_JoySecondaryAttack" : "$KEY_SecondaryAttack")).Append(' ').Append(ToolName(mid)).Append(" · ")
          .Append(KeyName(SolidSnow.SizeKey.Value)).Append(" + wheel size · ");
        if (SolidSnow.Shapes.Value) sb.Append(ShortcutName(SolidSnow.ShapeKey.Value)).Append(" shape · ");
        if (ExactShown()) sb.Append("hold ").Append(KeyName(SolidSnow.ExactKey.Value)).Append(" place at the brush · ");
        if (MidTools().Count > 1) sb.Append(ShortcutName(SolidSnow.ToolKey.Value)).Append(" flatten/smooth · ");
        sb.Append(ShortcutName(SolidSnow.ModeKey.Value)).Append(" stop</color>");
      }
      // A refusal from the last 3 s wins; otherwise a blocked add's reason.
      string why = Time.time < s_lastWhyUntil && s_lastWhy != null ? s_lastWhy : s_addBlocked ? s_addWhy : null;
      if (why != null) sb.Append("\n<color=#e6a4a0>").Append(why).Append("</color>");
      sb.Append("</size>");
      // The whole text passes through the game's localization, which replaces the $ key tokens.
      return Loc(sb.ToString());
    }

    private static string Loc(string text) {
      if (Localization.instance == null) return text;
      return Localization.instance.Localize(text);
    }

    // ---- the three actions ---------------------------------------------------
    private static void Edits(Player p, float now) {
      // Holds are trusted only while SetControls keeps arriving.
      if (now - s_lastControls > 0.25f) s_holdAdd = s_holdDig = s_holdMid = false;   // no controls lately: nothing is held
      // A press acts at once; a held key repeats only when the next edit is due.
      bool add = s_pressAdd || s_holdAdd && now >= s_nextEdit;
      bool dig = s_pressDig || s_holdDig && now >= s_nextEdit;
      bool mid = s_pressMid || s_holdMid && now >= s_nextEdit;
      // Presses are consumed every tick, whether they act or not.
      s_pressAdd = s_pressDig = s_pressMid = false;
      if (!add && !dig && !mid) return;
      // A press before the next edit is due is dropped, not delayed.
      if (now < s_nextEdit) {
        Logs.Info("shape-rate", "Shaping: an edit came sooner than Edits per second allows (" + Snow.F(SolidSnow.EditsPerSecond.Value, "0.#") + "); skipped.", 30f);
        return;
      }
      // Edits per second is floored at 0.5, so the gap is at most 2 s. Example: 4 per second gives
      // 0.25 s.
      s_nextEdit = now + 1f / Mathf.Max(0.5f, SolidSnow.EditsPerSecond.Value);
      // A fresh aim, since the one from this frame may predate camera movement.
      s_aim = Aim(p);
      // With several keys at once, dig wins over the secondary tool, which wins over piling up.
      string action = dig ? "dig" : mid ? ToolName(Mid) : s_exactHeld ? "pile up at the brush" : "pile up";
      LogAim(action);
      if (!s_aim.Ok) {
        Refuse(action, "No view to aim with", p.transform.position);
        return;
      }
      try {
        if (dig) {
          Dig(p, DigStroke());
        } else if (mid) {
          ShapingMath.PlaneKind kind;
          float turned;
          Stroke st = MidStroke(out kind, out turned);
          if (st.Op == VolumeOp.Flatten) Flatten(p, st, kind, turned);
          else if (st.Op == VolumeOp.Smooth) Smooth(p, st);
          else Dig(p, st);
        } else {
          Add(p);
        }
      } catch (Exception e) {
        Logs.Warn("shape-fail", "Shaping: " + action + " failed: " + e.GetType().Name + ": " + e.Message, 30f);
      }
      // After any edit, the hint and the fall plan are worked out again, since the snow changed.
      s_nextLook = 0f;
      s_fallPlan = null;
    }

    private static void LogAim(string action) {
      // The first 12 actions are always logged; after that at most once a minute.
      if (s_actionLogs >= 12 && !Logs.Due("shape-aim", 60f)) return;
      s_actionLogs++;
      AimInfo a = s_aim;
      string where = !a.Ok ? "no aim (no camera)"
        : a.Free ? "the view met " + a.What + "; the brush floats at " + Snow.Pos(a.Point) + ", height " + Snow.M(a.Point.y)
        : "the view met " + a.What + " (" + a.Collider + ", layer " + LayerMask.LayerToName(a.Layer) + ") " + Snow.M(a.Dist) + " from your eyes at "
          + Snow.Pos(a.Point) + ", height " + Snow.M(a.Point.y) + ", surface facing (" + Snow.F(a.Normal.x, "0.00") + ", " + Snow.F(a.Normal.y, "0.00")
          + ", " + Snow.F(a.Normal.z, "0.00") + ")" + (a.Lifted > 0f ? ", brush lifted " + Snow.M(a.Lifted) + " onto the deep snow" : "")
          + (a.OnPiece ? ", on a building piece" : "");
      Logs.Info("shape-aim", "Shaping aim (" + action + ", " + ShapeName(CurrentShape) + " brush " + Snow.M(Radius) + "): " + where
        + "; the camera was " + Snow.M(a.CamBehind) + " behind your eyes (anything nearer than that is skipped).", 0f);
    }

    private static void Refuse(string action, string why, Vector3 at) {
      s_refused++;
      s_lastWhy = why;
      s_lastWhyUntil = Time.time + 3f;
      // The hint is rebuilt now so the reason shows at once, not at the next Look.
      s_hint = Hint();
      Logs.Info("vol-refused", "Shaping: " + action + " refused at " + Snow.Pos(at) + ", height " + Snow.M(at.y) + " (" + s_aim.What + "): " + why + ".", 10f);
    }

    private static string Describe(Stroke st) {
      switch (st.Op) {
        case VolumeOp.AddBox:
        case VolumeOp.DigBox:
          // The heading comes from the facing's x and z through atan2, in degrees.
          return "square " + Snow.M(2f * st.R) + " facing " + Snow.F(Mathf.Atan2(st.N.x, st.N.z) * Mathf.Rad2Deg, "0") + "°";
        case VolumeOp.AddPile:
          return "pile " + Snow.M(st.R) + " high, " + Snow.M(4f * st.R) + " across";
        case VolumeOp.DigPile:
          return "hollow " + Snow.M(st.R) + " deep, " + Snow.M(4f * st.R) + " across";
        default:
          return "ball " + Snow.M(st.R);
      }
    }

    private static void Add(Player p) {
      // Everything is checked again for the real add: the preview may be stale, and the fall plan
      // is worked out fresh.
      Stroke st = AddStroke(true);
      SolidSnow.Plan plan;
      int planned;
      float lift;
      string why = Check(p, st, out plan, out planned, out lift);
      if (why == null && plan.Sum <= 0) why = FullAlready;
      if (why != null) {
        Refuse("pile up", why, st.C);
        return;
      }
      int made;
      // Settling strokes are applied column by column; others as a plain edit.
      SolidSnow.Plan done = st.Settles ? SolidSnow.DoSettled(st.Op, st.C, st.R, st.N, st.Fall, out made) : SolidSnow.Do(st.Op, st.C, st.R, 1f, st.N, out made);
      float vol = SnowVoxel.Volume(done.Sum);
      // Payment follows the volume actually changed, which can differ from the planned cost shown
      // in the log.
      int paid = Pay(p, vol);
      s_adds++;
      s_volAdded += vol;
      // The lift and the item lifting come after the snow is in place.
      string lifted = LiftMe(p, lift);
      int items = SolidSnow.LiftItems.Value ? LiftItems(st) : 0;
      string fell = FallText(st);
      bool exact = s_exactHeld && SolidSnow.PlacedFalls.Value;
      Logs.Info("vol-edit", "Shaping: added " + Snow.F(vol, "0.0") + " m³ (" + Describe(st) + ") at " + Snow.Pos(st.C) + ", height " + Snow.M(st.C.y)
        + " (" + s_aim.What + "), " + done.Chunks + " chunks (" + made + " new): -" + paid + " Snow (planned " + planned + ", credit " + Snow.F(s_credit, "0.00") + ")"
        + (items > 0 ? ", " + items + " items lifted onto it" : "") + lifted + (fell.Length > 0 ? "; it " + fell : "")
        + (exact ? "; placed exactly at the brush (exact placement key held)" : "") + ".", 10f);
      if (exact) {
        s_exactAdds++;
        Logs.Info("shape-exact", "Shaping: the " + Describe(st) + " was placed exactly where the brush is, at " + Snow.Pos(st.C) + ", height " + Snow.M(st.C.y)
          + " (exact placement key " + KeyName(SolidSnow.ExactKey.Value) + " held; it didn't fall onto what is below it).", 10f);
      }
      if (st.Fall != null && st.Fall.Fell > 0) {
        s_falls++;
        s_fellMost = Math.Max(s_fellMost, st.Fall.Most);
        if (st.Settles) s_settled++;
        Logs.Info("shape-fall", "Shaping: the " + Describe(st) + " " + fell + (st.Settles ? "; sent as values (" + done.Chunks + " chunks)" : "; sent as a plain edit, lower") + ".", 30f);
      }
    }

    private static void Dig(Player p, Stroke st) {
      int made;
      // Digging is applied without a check; only an edit that changed nothing is refused.
      SolidSnow.Plan done = SolidSnow.Do(st.Op, st.C, st.R, 1f, st.N, out made);
      if (done.Sum == 0) {
        Refuse("dig", "No solid snow there to dig (the shovel's normal swing takes deep snow)", st.C);
        return;
      }
      // A dig's sum is negative, so vol comes out positive; Pay gets it negated so Snow is given,
      // and gained flips the sign back.
      float vol = -SnowVoxel.Volume(done.Sum);
      int gained = -Pay(p, -vol);
      s_digs++;
      s_volDug += vol;
      Logs.Info("vol-edit", "Shaping: dug " + Snow.F(vol, "0.0") + " m³ (" + Describe(st) + ") at " + Snow.Pos(st.C) + ", height " + Snow.M(st.C.y)
        + " (" + s_aim.What + "), " + done.Chunks + " chunks: +" + gained + " Snow (credit " + Snow.F(s_credit, "0.00") + ").", 10f);
    }

    private static void Flatten(Player p, Stroke st, ShapingMath.PlaneKind kind, float turned) {
      // Checked again here, since Edits can reach this with a free aim.
      if (s_aim.Free) {
        Refuse("flatten", AimAtSurface, st.C);
        return;
      }
      SolidSnow.Plan plan;
      int planned;
      float lift;
      string why = Check(p, st, out plan, out planned, out lift);
      if (why == null && plan.Added == 0 && plan.Removed == 0) why = FlatAlready;
      if (why != null) {
        Refuse("flatten", why, st.C);
        return;
      }
      int made;
      SolidSnow.Plan done = SolidSnow.Do(VolumeOp.Flatten, st.C, st.R, 1f, st.N, out made);
      float vol = SnowVoxel.Volume(done.Sum);
      // Flattening pays its net change: negative when it took more than it filled, so Snow comes
      // back.
      int paid = Pay(p, vol);
      s_flats++;
      s_volFlatFill += SnowVoxel.Volume(done.Added);
      s_volFlatTake += SnowVoxel.Volume(done.Removed);
      string lifted = LiftMe(p, lift);
      Vector3 n = st.N;
      Logs.Info("vol-flatten", "Shaping: flattened at " + Snow.Pos(st.C) + ", height " + Snow.M(st.C.y) + " (" + s_aim.What + "), brush " + Snow.M(st.R) + ": "
        + kind.ToString().ToLowerInvariant() + " facing (" + Snow.F(n.x, "0.00") + ", " + Snow.F(n.y, "0.00") + ", " + Snow.F(n.z, "0.00") + ")"
        + (turned > 0.5f ? ", turned " + Snow.F(turned, "0") + "° from the surface's own slope" : "")
        + "; filled " + Snow.F(SnowVoxel.Volume(done.Added), "0.0") + " m³, took " + Snow.F(SnowVoxel.Volume(done.Removed), "0.0") + " m³ (net "
        + Snow.F(vol, "+0.0;-0.0;0") + "), " + done.Chunks + " chunks (" + made + " new): " + (paid >= 0 ? "-" + paid : "+" + (-paid))
        + " Snow (planned " + planned + ", credit " + Snow.F(s_credit, "0.00") + ")" + lifted + ".", 10f);
    }

    private static void Smooth(Player p, Stroke st) {
      SolidSnow.Plan plan;
      int planned;
      float lift;
      string why = Check(p, st, out plan, out planned, out lift);
      if (why == null && plan.Added == 0 && plan.Removed == 0) why = SmoothAlready;
      if (why != null) {
        Refuse("smooth", why, st.C);
        return;
      }
      int made;
      // Smoothing passes its strength; flatten and dig always use 1.
      SolidSnow.Plan done = SolidSnow.Do(VolumeOp.Smooth, st.C, st.R, st.Strength, st.N, out made);
      float vol = SnowVoxel.Volume(done.Sum);
      int paid = Pay(p, vol);
      s_smooths++;
      s_volSmoothIn += SnowVoxel.Volume(done.Added);
      s_volSmoothOut += SnowVoxel.Volume(done.Removed);
      Logs.Info("vol-smooth", "Shaping: smoothed at " + Snow.Pos(st.C) + ", height " + Snow.M(st.C.y) + " (" + s_aim.What + "), brush " + Snow.M(st.R)
        + ", strength " + Snow.F(st.Strength, "0.##") + ": raised " + Snow.F(SnowVoxel.Volume(done.Added), "0.0") + " m³, lowered "
        + Snow.F(SnowVoxel.Volume(done.Removed), "0.0") + " m³ (net " + Snow.F(vol, "+0.00;-0.00;0") + "), " + done.Chunks + " chunks: "
        + (paid < 0 ? "+" + (-paid) : "-" + paid) + " Snow (planned " + planned + ", credit " + Snow.F(s_credit, "0.00") + ").", 10f);
    }

    // Takes the Snow a change costs, or gives what it frees; returns what was
    // taken (negative: given).
    private static int Pay(Player p, float volume) {
      // The real credit moves here; a positive result is removed from the inventory.
      int snow = SnowVoxel.Settle(volume, SolidSnow.PerCubicMetre.Value, ref s_credit);
      if (snow > 0) {
        p.GetInventory().RemoveItem("$item_sylero_sd_snow", snow, -1, true);
        s_snowTaken += snow;
        return snow;
      }
      int given = 0;
      // Gives in as many calls as it takes; a call that gives nothing ends it, so the return can
      // be less than owed.
      while (given < -snow) {
        int n = SnowItem.Give(p, -snow - given);
        if (n <= 0) break;
        given += n;
      }
      s_snowGiven += given;
      return -given;
    }

    private static string LiftMe(Player p, float y) {
      // No lift, or a rise of 0.01 m or less, leaves the player where they are.
      if (float.IsNaN(y)) return "";
      Vector3 at = p.transform.position;
      float up = y - at.y;
      if (up <= 0.01f) return "";
      var to = new Vector3(at.x, y, at.z);
      p.transform.position = to;
      Rigidbody body = p.GetComponent<Rigidbody>();
      // The rigidbody is moved too and stopped, so physics doesn't carry the old motion into the
      // snow.
      if (body != null) {
        body.position = to;
        body.velocity = Vector3.zero;
      }
      s_selfLifts++;
      return ", you were lifted " + Snow.M(up) + " onto it";
    }

    // Items inside the new snow are moved up onto it.
    private static int LiftItems(Stroke st) {
      float reach, low, high;
      SnowVoxel.Extent(st.Op, st.R, out reach, out low, out high);
      ShapingMath.FallPlan cols = st.Columns;
      float fall = cols != null ? cols.Most : 0f;
      // The same widened search as for burying others, without the extra 2.5 m.
      int n = Physics.OverlapSphereNonAlloc(st.C - Vector3.up * (fall * 0.5f), reach + fall * 0.5f, s_hits, s_itemMask, QueryTriggerInteraction.Ignore);
      int lifted = 0;
      for (int i = 0; i < n; i++) {
        ItemDrop item = s_hits[i] != null ? s_hits[i].GetComponentInParent<ItemDrop>() : null;
        if (item == null) continue;
        Vector3 at = item.transform.position;
        if (ShapingMath.InsideFallen(st.Op, at, st.C, st.R, st.N, cols) <= 0f) continue;
        ZNetView nview = item.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) continue;
        // Ownership is claimed before moving the item, as only the owner's changes are kept.
        if (!nview.IsOwner()) nview.ClaimOwnership();
        // Steps up 0.25 m until more than 0.1 m outside the shape or past its top, then adds 0.3 m
        // so the item rests above.
        float y = at.y;
        while (y < st.C.y + high && ShapingMath.InsideFallen(st.Op, new Vector3(at.x, y, at.z), st.C, st.R, st.N, cols) > -0.1f) y += 0.25f;
        var to = new Vector3(at.x, y + 0.3f, at.z);
        item.transform.position = to;
        Rigidbody body = item.GetComponent<Rigidbody>();
        if (body != null) {
          body.position = to;
          body.velocity = Vector3.zero;
        }
        lifted++;
      }
      s_lifted += lifted;
      return lifted;
    }

    // ---- brush preview -------------------------------------------------------
    private static void Ghost(bool show) {
      if (!show) {
        if (s_ghost != null && s_ghost.activeSelf) s_ghost.SetActive(false);
        return;
      }
      if (s_ghost == null && !MakeGhost()) return;
      if (!s_ghost.activeSelf) s_ghost.SetActive(true);
      ShapingMath.PlaneKind kind;
      float turned;
      // The preview follows the held key: dig, the secondary tool, else piling up.
      Stroke st = s_holdDig ? DigStroke() : s_holdMid ? MidStroke(out kind, out turned) : AddStroke();
      Transform t = s_ghost.transform;
      t.position = st.C;
      // The settle mesh is already in world space, so the transform is reset.
      if (st.Settles) {
        SetMesh(FallMesh(st));
        t.position = Vector3.zero;
        t.rotation = Quaternion.identity;
        t.localScale = Vector3.one;
      } else {
        switch (st.Op) {
          case VolumeOp.AddBox:
          case VolumeOp.DigBox:
            SetMesh(s_boxMesh);
            t.rotation = Quaternion.LookRotation(st.N, Vector3.up);
            t.localScale = Vector3.one * (2f * st.R);
            break;
          case VolumeOp.AddPile:
          case VolumeOp.DigPile:
            SetMesh(s_pileMesh);
            t.rotation = Quaternion.identity;
            // A dig pile is the pile mesh flipped downward, a hollow.
            t.localScale = new Vector3(st.R, st.Op == VolumeOp.DigPile ? -st.R : st.R, st.R);
            break;
          default:
            SetMesh(s_ballMesh);
            t.rotation = Quaternion.identity;
            // The unit sphere and cube primitives are 1 across, so a scale of 2R gives radius R.
            t.localScale = Vector3.one * (2f * st.R);
            break;
        }
      }
      // Red only for the pile-up preview when the add is blocked; dig and the secondary tool stay
      // pale blue.
      Color color = !s_holdDig && !s_holdMid && s_addBlocked ? new Color(1f, 0.55f, 0.5f, 0.14f) : new Color(0.8f, 0.9f, 1f, 0.12f);
      if (s_ghostMat != null && s_ghostMat.color != color) s_ghostMat.color = color;
    }

    // Snow settling column by column: a mesh of its top and bottom, in world
    // space, made again only when the plan or the centre changes.
    private static Mesh FallMesh(Stroke st) {
      // Reused while the plan object and centre are the same.
      if (s_fallMesh != null && s_fallMeshFor == st.Fall && s_fallMeshC == st.C) return s_fallMesh;
      if (s_fallMesh == null) {
        s_fallMesh = new Mesh { name = "sylero_sd_settled" };
        s_fallMesh.MarkDynamic();
      }
      var index = new Dictionary<long, int>();
      var verts = new List<Vector3>();
      foreach (KeyValuePair<long, float> col in st.Fall.Cols) {
        // The key holds x in its high 32 bits and z in its low 32.
        int cx = (int)(col.Key >> 32);
        int cz = (int)(uint)(col.Key & 0xFFFFFFFFL);
        float x = cx * SnowVoxel.Voxel, z = cz * SnowVoxel.Voxel;
        float low, high;
        // Columns outside the shape are left out, and their neighbours then get no quads.
        if (!ShapingMath.ColumnSpan(st.Op, x - st.C.x, z - st.C.z, st.R, st.N, out low, out high)) continue;
        index[col.Key] = verts.Count;
        // Two vertices per column, top then bottom, each lowered by that column's fall.
        verts.Add(new Vector3(x, st.C.y + high - col.Value, z));
        verts.Add(new Vector3(x, st.C.y + low - col.Value, z));
      }
      var tris = new List<int>();
      // A quad only where the right, ahead and diagonal neighbours exist; s = 0 builds the top
      // surface, s = 1 the bottom.
      foreach (KeyValuePair<long, int> v in index) {
        int cx = (int)(v.Key >> 32);
        int cz = (int)(uint)(v.Key & 0xFFFFFFFFL);
        int right, ahead, diagonal;
        if (index.TryGetValue(ShapingMath.ColKey(cx + 1, cz), out right) && index.TryGetValue(ShapingMath.ColKey(cx, cz + 1), out ahead)
            && index.TryGetValue(ShapingMath.ColKey(cx + 1, cz + 1), out diagonal)) {
          for (int s = 0; s < 2; s++) {
            tris.Add(v.Value + s);
            tris.Add(ahead + s);
            tris.Add(right + s);
            tris.Add(right + s);
            tris.Add(ahead + s);
            tris.Add(diagonal + s);
          }
        }
      }
      s_fallMesh.Clear();
      s_fallMesh.SetVertices(verts);
      s_fallMesh.SetTriangles(tris, 0);
      s_fallMesh.RecalculateBounds();
      s_fallMeshFor = st.Fall;
      s_fallMeshC = st.C;
      return s_fallMesh;
    }

    private static void SetMesh(Mesh m) {
      if (s_ghostFilter != null && m != null && s_ghostFilter.sharedMesh != m) s_ghostFilter.sharedMesh = m;
    }

    private static bool MakeGhost() {
      if (s_ghostFailed) return false;
      try {
        // The sphere's collider is removed so the preview never blocks the aim ray or the snow
        // checks.
        s_ghost = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        s_ghost.name = "sylero_sd_brush";
        Collider col = s_ghost.GetComponent<Collider>();
        if (col != null) UnityEngine.Object.DestroyImmediate(col);
        // Kept across scene loads; the meshes and material are made only once.
        UnityEngine.Object.DontDestroyOnLoad(s_ghost);
        s_ghostFilter = s_ghost.GetComponent<MeshFilter>();
        s_ballMesh = s_ghostFilter.sharedMesh;
        // A temporary cube lends its mesh and is then destroyed.
        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        s_boxMesh = cube.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.Destroy(cube);
        s_pileMesh = PileMesh();
        // Tries UI/Default, then Sprites/Default, then Unlit/Transparent.
        Shader shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
        // Render queue 3100 draws it with the transparent geometry, after opaque objects.
        s_ghostMat = new Material(shader) { name = "sylero_sd_brush", renderQueue = 3100, color = new Color(0.8f, 0.9f, 1f, 0.12f) };
        MeshRenderer renderer = s_ghost.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = s_ghostMat;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        Logs.Once("shape-ghost", "Shaping: brush preview drawn with " + (shader != null ? shader.name : "no shader") + " (ball, square and pile).");
        return true;
      } catch (Exception e) {
        s_ghostFailed = true;
        Logs.Warn("shape-ghost-fail", "Shaping: the brush preview couldn't be made (" + e.Message + "); shaping works without it.", 60f);
        return false;
      }
    }

    // A pile of height 1: 12 rings of 32 points out to 2 across the radius, a
    // top point and a flat bottom.
    private static Mesh PileMesh() {
      // Vertex 0 is the bottom centre. Rings 1 to 12 span radius 2·ring/12 at PileTop's height,
      // and the outer ring is forced to 0.
      float across = 2f;
      var verts = new List<Vector3> { Vector3.zero };
      var tris = new List<int>();
      float slope;
      for (int ring = 1; ring <= 12; ring++) {
        float r = across * ring / 12f;
        float y = SnowVoxel.PileTop(r, 1f, out slope);
        if (ring == 12) y = 0f;
        for (int i = 0; i < 32; i++) {
          float a = i * Mathf.PI * 2f / 32f;
          verts.Add(new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r));
        }
      }
      // The apex is added after the rings, at PileTop's centre height.
      int top = verts.Count;
      verts.Add(new Vector3(0f, SnowVoxel.PileTop(0f, 1f, out slope), 0f));
      // 1 + 11·32 = 353, the first vertex of ring 12.
      int outer = 1 + 11 * 32;
      // Two fans per segment: apex to ring 1, and the bottom centre to the outer ring, which
      // closes the flat bottom.
      for (int i = 0; i < 32; i++) {
        tris.Add(top);
        tris.Add(1 + i);
        tris.Add(1 + (i + 1) % 32);
        tris.Add(0);
        tris.Add(outer + (i + 1) % 32);
        tris.Add(outer + i);
      }
      // Strips between each ring and the next outer one, two triangles per segment.
      for (int ring = 1; ring < 12; ring++) {
        for (int i = 0; i < 32; i++) {
          int a = 1 + (ring - 1) * 32 + i;
          int b = 1 + (ring - 1) * 32 + (i + 1) % 32;
          int c = 1 + ring * 32 + i;
          int d = 1 + ring * 32 + (i + 1) % 32;
          tris.Add(a);
          tris.Add(c);
          tris.Add(b);
          tris.Add(b);
          tris.Add(c);
          tris.Add(d);
        }
      }
      var mesh = new Mesh { name = "sylero_sd_pile" };
      mesh.SetVertices(verts);
      mesh.SetTriangles(tris, 0);
      mesh.RecalculateNormals();
      mesh.RecalculateBounds();
      return mesh;
    }

    /// <summary>
    /// One line for the status command: the mode, brush and tool, then running totals since load
    /// and the current credit.
    /// </summary>
    internal static string StatusText() {
      return "shaping " + (Active ? "on" : "off") + ", " + ShapeName(CurrentShape) + " brush " + Snow.M(Radius) + ", secondary attack " + ToolName(Mid) + ", "
        + s_adds + " adds (" + Snow.F(s_volAdded, "0.0") + " m³), " + s_digs + " digs (" + Snow.F(s_volDug, "0.0") + " m³), "
        + s_flats + " flattens (filled " + Snow.F(s_volFlatFill, "0.0") + ", took " + Snow.F(s_volFlatTake, "0.0") + " m³), "
        + s_smooths + " smooths (raised " + Snow.F(s_volSmoothIn, "0.0") + ", lowered " + Snow.F(s_volSmoothOut, "0.0") + " m³), "
        + s_snowTaken + " Snow taken, " + s_snowGiven + " given, " + s_refused + " refused, " + s_selfLifts + " times lifted onto snow, "
        + s_lifted + " items lifted, " + s_falls + " adds came down (" + s_settled + " column by column, up to " + Snow.M(s_fellMost)
        + "; placed snow falls " + (SolidSnow.PlacedFalls.Value ? SolidSnow.FallHow.Value.ToString() : "off") + "), "
        + s_exactAdds + " adds placed exactly at the brush (" + KeyName(SolidSnow.ExactKey.Value) + "), credit " + Snow.F(s_credit, "0.00")
        + "; no snowmen since 1.4.1; " + SnowmanFaces.StatusText();
    }

    /// <summary>
    /// A brush edit: C is the centre, N the normal or square facing, R the radius, Strength the
    /// smoothing, Fall the plan and Drop a uniform fall.
    /// </summary>
    private struct Stroke {
      internal VolumeOp Op;
      internal Vector3 C;
      internal Vector3 N;
      internal float R;
      internal float Strength;
      internal ShapingMath.FallPlan Fall;
      internal float Drop;
      // Falls column by column rather than as a whole.
      internal bool Settles => Fall != null && !Fall.Uniform;
      /// <summary>
      /// The column plan only for settling strokes; a uniform fall has already moved C.
      /// </summary>
      internal ShapingMath.FallPlan Columns => Settles ? Fall : null;
    }

    /// <summary>
    /// Where the view meets the world: Free means nothing in reach, Lifted the deep snow depth
    /// added, CamBehind the camera's distance behind the eyes.
    /// </summary>
    private struct AimInfo {
      internal bool Ok;
      internal bool Free;
      internal bool OnSnow;
      internal bool OnPiece;
      internal bool OnGround;
      internal Vector3 Point;
      internal Vector3 Normal;
      internal float Dist;
      internal float CamBehind;
      internal float Lifted;
      internal string What;
      internal string Collider;
      internal int Layer;
    }
  }
}
