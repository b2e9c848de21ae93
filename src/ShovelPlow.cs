using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SnowDay;

// The Snow Shovel plows. Blocking with it and walking forward through deep
//        snow sends the game's own snow_walk op to each snow grid point with
//        snow in a strip Shovel width wide just in front of you; the game that
//        looks after that ground banks the snow ahead of the shovel and to its
//        sides, by PushMath's shovel rule. A swing into deep snow shoves
//        instead: the game's snow_shovel stroke is swapped for a stand-in for
//        that call only, and the same op goes to each spot of a strip in front.
//        Which swing shoves and which collects Snow is Shovel swing's choice.

internal static class ShovelPlow
{
    internal static ConfigEntry<bool>        Plow;       // blocking with the Snow Shovel in deep snow plows a path
    internal static ConfigEntry<bool>        Shove;      // a normal swing from the Snow Shovel shoves the snow ahead
    internal static ConfigEntry<bool>        Pose;       // while you block, your game draws you pushing the shovel like a plow
    internal static ConfigEntry<float>       Width;      // metres the plow clears and the shove takes
    internal static ConfigEntry<ShovelSwing> Swing;      // what a normal swing does while Shove is on: shove, or Collect Snow

    private static GameObject               s_walkOp;               // the game's own snow_walk ground op: the prefab a plow's sends hang on
    private static GameObject               s_standIn;              // what a shove swaps in for the game's stroke (no op, nothing to collect)
    private static GameObject               s_holder;               // holds the stand-in off-scene until it is picked
    private static bool                     s_opsLogged;
    private static bool                     s_opsMissing;           // logged once
    private static string                   s_itemsText;            // the item list the sets below were made from
    private static HashSet<string>          s_items = new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<int>             s_itemHashes = new();   // their stable hashes, as VisEquipment holds them
    private static Sending                  s_sending;              // what is sending the op in progress (None: not this game's plow or shove)

    private enum Sending { None, Plow, Shove }

    private static readonly Dictionary<long, Sent> s_sent = new();   // grid points sent for, with the time and whether this game's own code ran the op
    private static readonly List<PlowMath.Spot> s_spots = new();     // the window, reused
    private static readonly List<long> s_old = new();                // prune, reused
    private static bool                     s_ready;                // blocking with an accepted shovel here
    private static bool                     s_plowing;              // the same test, on walking
    private static bool                     s_ownerHere;            // the last send's answer for a deep-snow node near the player
    private static Vector3                  s_lastPos;              // where the player was at the previous tick
    private static float                    s_budget;               // sends the plow may still make
    private static float                    s_nextLook;             // the next plow tick, 50 ms after the last
    private static float                    s_runMetres;            // of the run behind the pose right now
    private static float                    s_runSnow;              // m³ cleared in the run, from the snow the terrain here saw before each send, 1 m grid
    private static int                      s_runSpots;             // grid points cleared
    private static int                      s_runAgain;             // cleared before in the last seconds
    private static float                    s_nextPrune;            // pruning s_sent, every 5 seconds
    private static int                      s_standInWoke;          // the stand-in has gone off during the swing being wrapped now
    private static int                      s_shoves;               // shoves since start
    private static float                    s_minMetres;            // plowed in the minute being reported
    private static float                    s_minPlowSnow;          // m³ cleared in that minute
    private static float                    s_minShoveSnow;         // m³ shoved in that minute
    private static float                    s_nextSummary;          // when the minute ends and it is reported
    private static int                      s_minAgain;             // spots in the minute cleared before
    private static int                      s_minPlowSpots;         // plowed spots in the minute
    private static int                      s_minShoves;            // shoves in the minute
    private static int                      s_minShoveSpots;        // shoved spots in the minute
    private static int                      s_minLocal;             // sends run by this game in the minute
    private static int                      s_minRemote;            // sends handed to another player's code
    private static int                      s_minNoTerrain;         // swings that reached no ground
    private static int                      s_minOwnOps;            // pushes banked by this game in the minute
    private static int                      s_minOwnSpots;          // spots those moved
    private static int                      s_minOtherOps;          // of those, pushes for another player
    private static float                    s_minOwnTaken;          // m³ taken by this game's pushes
    private static float                    s_minOwnBanked;         // banked in front (m³)
    private static float                    s_minOwnSpilled;        // spilled further out (m³)
    private static float                    s_minOwnLost;           // lost (m³): nowhere for them
    private static float                    s_minOtherTaken;        // (m³)
    private static float                    s_totalMetres;          // whole session: plowed
    private static float                    s_totalSnow;            // m³ cleared
    private static int                      s_totalSpots;           // grid points cleared
    private static int                      s_totalShoves;          // shoves
    internal static void Bind(ConfigFile cfg)
    {
        Plow = cfg.Bind("4 - Shovel", "Plow", true, SnowDayPlugin.Host(
            "Hold block with the Snow Shovel (not while snow shaping) and walk forward through deep snow in the Deep North: the shovel plows a path as wide as Shovel width just in front of you, down to the ground, and pushes the snow into low banks beside it (ahead of the shovel and to its sides, never back into the path; the same banks as Push snow aside under 1 - Deep snow: never on paths, under or next to buildings, under roofs or near fires, and snow that doesn't fit goes a little further out; with Push snow aside off, or Attacks left out of Push aside from, the path is still cleared and its snow just disappears). Snow pushed ahead is pushed on as you walk, so a small heap is left where you stop. Standing still or walking backwards plows nothing; running isn't possible while blocking. Blocking still blocks hits as the game's block does. Off: blocking with the Snow Shovel is only the game's block."));
        Shove = cfg.Bind("4 - Shovel", "Shove", true, SnowDayPlugin.Host(
            "A swing of the Snow Shovel into deep snow (not while snow shaping) shoves the snow in front of you, a strip Shovel width wide and about 1.5 m long, forward and to the sides: a heap ahead and banks beside, instead of the game's big round stroke. The swing, its stamina and the snow on roofs are the game's. Collecting Snow is then the other swing (see Shovel swing: by default a swing made while crouching). Off: every swing is the game's stroke and collects Snow, as before."));
        Width = cfg.Bind("4 - Shovel", "Shovel width", 1f, SnowDayPlugin.Host(
            "How wide a path the plow clears and how wide a strip a shove takes, in metres. The game keeps deep snow on a 1 m grid, so 1 clears two rows of it a metre apart (sometimes three): a flat path about 1 m wide whose sides slope up to the snow over the next metre; 2 clears three rows.",
            new AcceptableValueRange<float>(1, 4)));
        Swing = cfg.Bind("4 - Shovel", "Shovel swing", ShovelSwing.Shove, SnowDayPlugin.Mine(
            "What a normal swing of the Snow Shovel does while Shove is on: Shove pushes the snow in front of you forward and to the sides; Collect puts Snow in your inventory (Collect snow) and moves the snow as the game does. A swing made while crouching does the other one."));
        Pose = cfg.Bind("4 - Shovel", "Plow pose", true, SnowDayPlugin.Mine(
            "While a player blocks with the Snow Shovel (and Plow is on), your game draws them pushing it like a plow: leaning in, the shovel held low in front of them with its blade on the snow, instead of the game's block pose. For every player you see, you included; only the look. Off: the game's block pose."));
        Plow.SettingChanged += (s, e) => Logs.Always("Plow and shove: now " + Describe() + ".");
        Shove.SettingChanged += (s, e) => Logs.Always("Plow and shove: now " + Describe() + ".");
        Width.SettingChanged += (s, e) => Logs.Always("Plow and shove: now " + Describe() + ".");
    }

    internal static void Apply(Harmony h)
    {
        h.PatchAll(typeof(ShovelPlow));
        PlowPose.Begin();
    }

    internal static string Describe() => "plow " + Snow.OnOff(Plow.Value) + ", shove " + (Shove.Value ? "on (a " + (Swing.Value == ShovelSwing.Shove ? "normal" : "crouched") + " swing shoves, a " + (Swing.Value == ShovelSwing.Shove ? "crouched" : "normal") + " one collects)" : "off") + ", " + Snow.M(Width.Value) + " wide, plow pose " + Snow.OnOff(Pose.Value);

    private static void Items()
    {
        string text = ShovelCollect.Items != null ? ShovelCollect.Items.Value : "Shovel";
        if (string.Equals(text, s_itemsText, StringComparison.Ordinal)) return;
        s_itemsText = text;
        s_items = SnowMath.NameList(text);
        s_itemHashes = new HashSet<int>(s_items.Select(n => n.GetStableHashCode()));
    }

    private static readonly AccessTools.FieldRef<VisEquipment, int> RightItem = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
    internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

    internal static bool ShovelInHand(Player p, VisEquipment vis)
    {
        if (p == null || vis == null) return false;
        Items();
        return s_itemHashes.Contains(RightItem(vis));
    }

    private static bool ShovelWeapon(ItemDrop.ItemData weapon)
    {
        Items();
        GameObject prefab = weapon != null ? weapon.m_dropPrefab : null;
        return prefab != null && s_items.Contains(prefab.name);
    }

    // Both need the game's snow_walk op prefab, from ObjectDB's m_terrainOps.
    private static bool Ready()
    {
        if (s_walkOp != null) return true;
        ObjectDB odb = ObjectDB.instance;
        if (odb == null || odb.m_terrainOps == null) return false;
        TerrainOp op = odb.m_terrainOps.FirstOrDefault(o => o != null && o.gameObject.name == "snow_walk");
        if (op == null)
        {
            if (!s_opsMissing)
            {
                s_opsMissing = true;
                Logs.Warn("plow-noop", "Plow and shove: the game's snow_walk snow op wasn't found, so the Snow Shovel neither plows nor shoves (its swing collects Snow as before).", 600f);
            }
            return false;
        }
        s_walkOp = op.gameObject;
        TerrainOp.Settings st = op.m_settings;
        if (!s_opsLogged)
        {
            s_opsLogged = true;
            Logs.Always("Plow and shove: " + Describe() + ". Both send the game's own snow_walk op (paint radius " + Snow.M(st.m_paintRadius) + ", strength " + Snow.F(st.m_paintStrength, "0.#") + (st.m_sides ? ", sideways" : "") + (st.m_rotation ? ", sent with its direction" : "") + ": it clears the one 1 m snow grid point it lands on) to each grid point with snow in their strip, made as a player's attack, so it travels as " + PushMath.CloneName(PushFrom.Attacks, "snow_walk") + ", a name every SnowDay game knows (no new network names); the game that looks after the terrain banks that snow ahead of the shovel and to its sides (a 1.4.0 game: to the sides). A shove swaps the game's own stroke (snow_shovel, the big round one) for that call only.");
        }
        return true;
    }

    // The shovel stroke swap. For a swing of the local player's into the Deep
    //        North while Shove is on, the player's snow shovel strokes
    //        (m_snowShovelDefault and m_snowShovelStrong) are swapped for the
    //        stand-in below for that call only and put back after it.
    //        Other players' swings are left to their game.
    private static bool StandIn()
    {
        if (s_standIn != null) return true;
        try
        {
            s_holder = new GameObject("sylero_sd_shove_holder");
            s_holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_holder);
            GameObject go = new GameObject("sylero_sd_shove_standin");
            go.transform.SetParent(s_holder.transform, false);
            go.AddComponent<ShoveStandIn>();
            s_standIn = go;
            return true;
        }
        catch (Exception ex)
        {
            Logs.Warn("shove-standin", "Shove: the stand-in for the game's stroke couldn't be made (" + ex.Message + "); swings are the game's.", 600f);
            return false;
        }
    }

    internal static void StandInWoke() => s_standInWoke++;

    private struct SwingState { internal bool On; internal GameObject Default; internal GameObject Strong; }

    // Whether this swing, the local player's, shoves.
    internal static bool Shoves(Humanoid who)
    {
        if (Shove == null || !Shove.Value) return false;
        Player p = who as Player;
        if (p == null || p != Player.m_localPlayer) return false;
        if (s_walkOp == null && !Ready()) return false;
        return PlowMath.Shoves(Swing.Value, Crouched(p), true);
    }

    private static bool s_crouchSearched;
    private static AccessTools.FieldRef<Player, bool> s_crouchToggled;
    private static int s_crouchLogFrame = -1;

    private static bool Crouched(Player p)
    {
        if (!s_crouchSearched)
        {
            s_crouchSearched = true;
            try { s_crouchToggled = AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled"); }
            catch (Exception ex)
            {
                s_crouchToggled = null;
                Logs.Warn("swing-crouch-field", "Shovel swing: the game's crouch toggle (Player.m_crouchToggled) wasn't found (" + ex.Message + "); only the crouch pose counts, which the game drops during a swing, so a crouched swing may count as a normal one.", 600f);
            }
        }
        bool toggled = false;
        if (s_crouchToggled != null) { try { toggled = s_crouchToggled(p); } catch { s_crouchToggled = null; } }
        bool anim = p.IsCrouching();
        bool crouched = PlowMath.Crouched(toggled, anim);
        if (crouched && Time.frameCount != s_crouchLogFrame)
        {
            s_crouchLogFrame = Time.frameCount;
            Logs.Info("swing-crouch", "Shovel swing: crouched (the game's crouch toggle " + Snow.OnOff(toggled) + ", its crouch pose " + (anim ? "shown" : "not shown while the swing plays") + "), so this swing " + (PlowMath.Shoves(Swing.Value, true, true) ? "shoves" : "collects Snow") + ".", 30f);
        }
        return crouched;
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    [HarmonyPrefix]
    private static void BeforeSwing(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out SwingState __state)
    {
        __state = default;
        if (__instance == null || !__instance.m_snowShovel || __instance.m_snowShovelRadius <= 0f) return;
        if (!ShovelWeapon(___m_weapon) || !Shoves(___m_character) || SnowShaping.Active) return;
        if (EnvMan.instance == null || EnvMan.instance.GetCurrentBiome() != Heightmap.Biome.DeepNorth) return; // where snow grows
        if (!StandIn()) return;
        Player p = (Player)___m_character;
        __state.On = true;
        __state.Default = p.m_snowShovelDefault;
        __state.Strong = p.m_snowShovelStrong;
        p.m_snowShovelDefault = s_standIn;
        p.m_snowShovelStrong = s_standIn;
        s_standInWoke = 0;
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    [HarmonyPostfix]
    private static void AfterSwing(Humanoid ___m_character, SwingState __state)
    {
        if (!__state.On || ___m_character is not Player p) return;
        if (s_standInWoke == 0)
        {
            s_minNoTerrain++;
            Logs.Info("shove-none", "Shove: the swing at " + Snow.Pos(p.transform.position) + " reached no ground (the game's stroke found no terrain within its reach), so nothing was shoved.", 30f);
            return;
        }
        Restore(p, __state);
        try { DoShove(p); }
        catch (Exception ex) { Logs.Warn("shove-fail", "Shove: " + ex.GetType().Name + ": " + ex.Message, 60f); }
    }

    // Whatever happens in the swing, the player's strokes never stay on the
    // stand-in.
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    [HarmonyFinalizer]
    private static void RestoreSwing(Humanoid ___m_character, SwingState __state)
    {
        if (!__state.On || ___m_character is not Player p) return;
        Restore(p, __state);
    }

    private static void Restore(Player p, SwingState st)
    {
        if (p.m_snowShovelDefault == s_standIn) p.m_snowShovelDefault = st.Default;
        if (p.m_snowShovelStrong == s_standIn) p.m_snowShovelStrong = st.Strong;
    }

    private static void DoShove(Player p)
    {
        Vector3 at = p.transform.position;
        Vector3 f = Flat(p.transform.forward);
        Heightmap hm = Heightmap.FindHeightmap(at);
        if (hm == null || f == Vector3.zero) return;
        Grid(hm, out float scale, out float ox, out float oz);
        PlowMath.Window(at.x, at.z, f.x, f.z, Width.Value, PlowMath.ShoveNear, PlowMath.ShoveFar, scale, ox, oz, s_spots);
        int spots = 0, sent = 0;
        float swept = 0f;
        float vTaken = s_minOwnTaken, vBanked = s_minOwnBanked, vLost = s_minOwnLost, vSpilled = s_minOwnSpilled;
        int gone = 0;
        foreach (PlowMath.Spot sp in s_spots)
        {
            if (spots >= PlowMath.MostShoveOps) break;
            Vector3 gp = new(ox + sp.I * scale, 0f, oz + sp.J * scale);
            float depth = SnowAt(gp);
            if (depth < PlowMath.MinG) { gone++; continue; } // no snow here
            // Each spot goes to the game that looks after its ground, as the
            // plow's do.
            if (Send(gp, f, Sending.Shove)) sent++;
            swept += PlowMath.CubicMetres(depth, scale);
            spots++;
        }
        s_shoves++;
        s_totalShoves++;
        s_minShoves++;
        s_minShoveSpots += spots;
        s_minShoveSnow += swept;
        s_totalSpots += spots;
        s_totalSnow += swept;
        Logs.Info("shove", "Shove: a swing at " + Snow.Pos(at) + " facing " + Snow.F(Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, "0") + "° took the snow of " + spots + " spots on the 1 m snow grid (" + Snow.M(Width.Value) + " wide, " + Snow.F(PlowMath.ShoveNear, "0.#") + "–" + Snow.F(PlowMath.ShoveFar, "0.#") + " m in front; about " + Snow.F(swept, "0.0") + " m³ by the snow seen here" + (gone > 0 ? "; " + gone + " spots had no snow" : "") + ") and sent it on; " + (spots == 0 ? "nothing to shove." : sent == spots ? "this game looks after that ground and moved " + Snow.F(s_minOwnTaken - vTaken, "0.0") + " m³: " + Snow.F(s_minOwnBanked - vBanked, "0.0") + " m³ ahead and to the sides, " + Snow.F(s_minOwnSpilled - vSpilled, "0.0") + " m³ further out, " + Snow.F(s_minOwnLost - vLost, "0.0") + " m³ lost (no room)." : sent == 0 ? "another player's game looks after that ground and banks it there." : sent + " of them on ground this game looks after, the rest by another player's game."), 10f);
    }

    internal static void Tick(float dt)
    {
        Summary();
        Prune();
        if (s_walkOp == null && ZNet.instance != null && ObjectDB.instance != null && (Plow.Value || Shove.Value)) Ready();
        Player pl = Player.m_localPlayer;
        bool ready = PlowReady(pl);
        if (ready != s_ready)
        {
            s_ready = ready;
            if (ready) Logs.Info("plow-ready", "Plow: blocking with the Snow Shovel at " + Snow.Pos(pl.transform.position) + ": walk forward through deep snow to plow a " + Snow.M(Width.Value) + " path.", 30f);
        }
        // Plowing: ready, moving forward, and standing in deep snow.
        bool plowing = ready && PlowMath.MovingForward(pl.GetVelocity().x, pl.GetVelocity().z, pl.transform.forward.x, pl.transform.forward.z) && Snow.DeepSnowHere(pl.transform.position);
        if (plowing != s_plowing)
        {
            if (plowing)
            {
                s_runMetres = s_runSnow = 0f;
                s_runSpots = s_runAgain = 0;
                s_budget = 2f;
                s_lastPos = pl.transform.position;
                Logs.Info("plow-run", "Plow: started at " + Snow.Pos(pl.transform.position) + " (walking " + Snow.F(pl.GetVelocity().magnitude, "0.0") + " m/s, " + Snow.M(Width.Value) + " wide).", 10f);
            }
            else if (s_runMetres > 0.05f || s_runSpots > 0)
            {
                Logs.Info("plow-run", "Plow: stopped" + (pl != null ? " at " + Snow.Pos(pl.transform.position) : "") + " after " + Snow.M(s_runMetres) + ": " + s_runSpots + " spots on the 1 m snow grid cleared (about " + Snow.F(s_runSnow, "0.0") + " m³ by the snow seen here; " + s_runAgain + " of them again, for snow that came back)" + (s_ownerHere ? "; this game looks after that ground and banked it ahead and to the sides." : "; another player's game looks after that ground and banks it there."), 10f);
            }
            s_plowing = plowing;
        }
        if (!plowing) return;
        Vector3 at = pl.transform.position;
        // The path runs where the player faces right now; the window covers
        // 0.2 to 1.6 m in front.
        Vector3 f = Flat(pl.transform.forward);
        Vector3 moved = at - s_lastPos;
        moved.y = 0f;
        float advance = Mathf.Max(0f, Vector3.Dot(moved, f));
        s_lastPos = at;
        // Metres advanced along the facing.
        if (advance < 3f) { s_runMetres += advance; s_minMetres += advance; s_totalMetres += advance; } // a frame-long jump is not plowing
        s_budget = Mathf.Min(10f, s_budget + dt * PlowMath.MostOpsPerSecond);
        float now = Time.time;
        if (now < s_nextLook || s_budget < 1f) return;
        s_nextLook = now + 0.05f;
        Heightmap hm = Heightmap.FindHeightmap(at);
        if (hm == null) return;
        Grid(hm, out float scale, out float ox, out float oz);
        PlowMath.Window(at.x, at.z, f.x, f.z, Width.Value, PlowMath.PlowNear, PlowMath.PlowFar, scale, ox, oz, s_spots);
        foreach (PlowMath.Spot spot in s_spots)
        {
            if (s_budget < 1f) break;
            Vector3 gp = new(ox + spot.I * scale, 0f, oz + spot.J * scale);
            long key = ((long)Mathf.FloorToInt(gp.x / scale) << 32) | (uint)Mathf.FloorToInt(gp.z / scale);
            float depth = SnowAt(gp);
            if (depth < PlowMath.MinG) continue; // no snow here
            bool seen = s_sent.TryGetValue(key, out Sent last);
            if (seen && !PlowMath.SendAgain(now - last.At, last.Local, depth)) continue;
            if (seen) { s_runAgain++; s_minAgain++; }
            s_budget -= 1f;
            // This game's view of the snow is taken before the op is sent.
            s_ownerHere = Send(gp, f, Sending.Plow);
            s_sent[key] = new Sent { At = now, Local = s_ownerHere };
            float m3 = PlowMath.CubicMetres(depth, scale);
            s_runSpots++;
            s_runSnow += m3;
            s_minPlowSpots++;
            s_minPlowSnow += m3;
            s_totalSpots++;
            s_totalSnow += m3;
        }
    }

    private static bool PlowReady(Player p)
    {
        if (Plow == null || !Plow.Value || p == null || p.IsDead() || p.IsTeleporting() || p.InCutscene() || p.IsAttached() || p.IsRiding() || SnowShaping.Active || p.InPlaceMode() || p.InWater()) return false;
        if (!p.IsBlocking()) return false;
        if (!ShovelWeapon(p.GetCurrentWeapon())) return false;
        return s_walkOp != null || Ready();
    }

    // Sends the game's snow_walk op at a grid point, facing f; true if this
    // game's own code banked it (it looks after that ground).
    private static bool Send(Vector3 at, Vector3 f, Sending what)
    {
        at.y = Snow.GroundAt(at) + 0.2f; // just above the ground
        int before = s_minOwnOps;
        s_sending = what;
        try { SnowPush.MakeShovelOp(s_walkOp, at, Quaternion.LookRotation(f, Vector3.up)); }
        finally { s_sending = Sending.None; }
        bool local = s_minOwnOps > before;
        if (local) s_minLocal++; else s_minRemote++;
        return local;
    }

    // The shovel's ops bank their snow only where PushMath's shovel rule
    // allows it and plow or shove is on.
    internal static bool ShapesBank(PushFrom source, string baseName) => PushMath.ShovelPush(source, baseName) && Plow != null && (Plow.Value || Shove.Value);

    // Every shovel push this game banks arrives here; one not sent by this
    // game's own plow or shove is another player's.
    internal static void OwnerPushed(float taken, float banked, float spilled, float lost, int spots)
    {
        if (s_sending == Sending.None) { s_minOtherOps++; s_minOtherTaken += taken; }
        s_minOwnOps++;
        s_minOwnTaken += taken;
        s_minOwnBanked += banked;
        s_minOwnSpilled += spilled;
        s_minOwnLost += lost;
        s_minOwnSpots += spots;
    }

    private static void Grid(Heightmap hm, out float scale, out float ox, out float oz)
    {
        scale = hm.m_scale;
        Vector3 c = hm.transform.position;
        float r = (hm.m_width + 1) / 2f;
        ox = c.x - r * scale;
        oz = c.z - r * scale;
    }

    private static float SnowAt(Vector3 at) => Snow.DeepSnowHere(at) ? Snow.GAt(at) : 0f;

    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.zero; }

    // Every 5 seconds, grid points sent for 5 seconds ago or more go.
    private static void Prune()
    {
        float now = Time.time;
        if (now < s_nextPrune || s_sent.Count == 0) return;
        s_nextPrune = now + 5f;
        s_old.Clear();
        foreach (KeyValuePair<long, Sent> kv in s_sent)
            if (now - kv.Value.At >= 5f) s_old.Add(kv.Key);
        foreach (long key in s_old) s_sent.Remove(key);
    }

    private static void Summary()
    {
        float now = Time.realtimeSinceStartup;
        if (now < s_nextSummary) return;
        bool first = s_nextSummary == 0f;
        s_nextSummary = now + 60f;
        if (!first && (s_minPlowSpots > 0 || s_minShoves > 0 || s_minOwnOps > 0 || s_minMetres > 0.5f || s_minNoTerrain > 0))
            Logs.Info("plow-minute", "Plow and shove: in the last minute you plowed " + Snow.M(s_minMetres) + " (" + s_minPlowSpots + " spots cleared, " + s_minAgain + " of them again, about " + Snow.F(s_minPlowSnow, "0.0") + " m³ by the snow seen here) and shoved " + s_minShoves + " times (" + s_minShoveSpots + " spots, about " + Snow.F(s_minShoveSnow, "0.0") + " m³" + (s_minNoTerrain > 0 ? "; " + s_minNoTerrain + " swings reached no ground" : "") + "); " + s_minLocal + " spots on ground this game looks after, " + s_minRemote + " sent to another player's game (it banks them there). This game banked " + s_minOwnOps + " shovel pushes" + (s_minOtherOps > 0 ? " (" + s_minOtherOps + " from another player, " + Snow.F(s_minOtherTaken, "0.0") + " m³)" : "") + ": " + Snow.F(s_minOwnTaken, "0.0") + " m³ moved, " + Snow.F(s_minOwnBanked, "0.0") + " m³ banked ahead and to the sides on " + s_minOwnSpots + " spots, " + Snow.F(s_minOwnSpilled, "0.0") + " m³ of it spilled further out, " + Snow.F(s_minOwnLost, "0.0") + " m³ lost (no room).", 50f);
        s_minMetres = s_minPlowSnow = s_minShoveSnow = 0f;
        s_minPlowSpots = s_minAgain = s_minShoves = s_minShoveSpots = s_minLocal = s_minRemote = s_minNoTerrain = 0;
        s_minOwnOps = s_minOwnSpots = s_minOtherOps = 0;
        s_minOwnTaken = s_minOwnBanked = s_minOwnSpilled = s_minOwnLost = s_minOtherTaken = 0f;
    }

    internal static IEnumerable<string> Status()
    {
        yield return Describe();
        yield return "Plow and shove: " + Snow.M(s_totalMetres) + " plowed and " + s_totalShoves + " shoves this session, " + s_totalSpots + " spots cleared (about " + Snow.F(s_totalSnow, "0.0") + " m³ by the snow seen here); " + (s_walkOp != null ? "the game's snow_walk op found" : "the game's snow_walk op not found yet") + "; " + PlowPose.StatusText() + ".";
    }

    private struct Sent { internal float At; internal bool Local; }
}

/// The stand-in the game's snow shovel stroke is swapped for. When the game
/// makes an instance of it, Awake counts the swing as having reached ground
/// and destroys the instance, so nothing is left behind.
internal sealed class ShoveStandIn : MonoBehaviour
{
    private void Awake()
    {
        ShovelPlow.StandInWoke();
        Destroy(gameObject);
    }
}
