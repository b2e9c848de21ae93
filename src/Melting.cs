using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace SnowDay
{
    // Warmth melts snow blocks down. Near anything that gives off heat a block at full
    // health melts away in about HeatSeconds, in every biome. Outside the cold biomes,
    // with no heat near, it melts in about WarmMinutes. In the cold biomes it keeps.
    // Melting lowers the block's health in its ZDO and tells everyone of the change;
    // a block whose health runs out is removed through WearNTear.Destroy, with the
    // chosen leftover effect in place of its own destroyed effect. Only the block's
    // owner melts it. A summary of the last minute is logged once a minute.
    public static class Melting
    {
        internal const string Section = "7 - Melting";
        internal const float CheckSeconds = 5f;      // how often each snow block is checked, per block
        internal const float HeatRadius = 0.5f;      // a fire licks a block's surface, not its middle
        // The game's splash effect; what a melted block leaves when the player asked for
        // water. It is looked up by name on first use and used only if found.
        internal const string WaterEffectName = "fx_land_water";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> HeatSeconds;
        internal static ConfigEntry<float> WarmMinutes;
        internal static ConfigEntry<string> ColdBiomes;
        internal static ConfigEntry<MeltLeftover> Leftover;

        // WearNTear.Destroy(HitData, bool), invoked as Destroy(null, true).
        static MethodInfo s_destroy;
        static EffectList s_none;     // what a melted block leaves with "Nothing" chosen
        static EffectList s_water;    // what it leaves with "Water": the game's splash, or none
        static bool s_waterLooked;

        // Review state. s_cold is what ParseCold read from the config, as a biome mask;
        // s_coldText is the names it understood, for the log line and the menu row; the
        // summary's counters reset every minute.
        static Heightmap.Biome s_cold = Heightmap.Biome.DeepNorth | Heightmap.Biome.Mountain;
        static string s_coldText = "DeepNorth, Mountain";
        static int s_next;            // round-robin position through the block list
        static int s_minute;          // the summary's clock, one tick a minute
        static float s_allow;         // checks saved up (Melting.Tick)
        static float s_maxElapsed = 15f;  // a block's largest elapsed share
        static float s_nextSummary;   // real seconds; 0 so the first tick prints
        static readonly Dictionary<string, int> s_reasons = new Dictionary<string, int>();
        static int s_looked;          // snow blocks checked this minute, by this game
        static int s_kept;            // checked, but in a cold biome and not near heat
        static int s_heat;            // times a block found near heat this minute
        static int s_warm;            // times a block found in a warm spot, no heat near it
        static int s_removed;         // melted away by this game this minute
        static long s_removedTotal;   // since the session began
        static long s_writes;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Section, "Snow blocks melt", true, SnowDayPlugin.Host(
                "Snow blocks melt away near fires and other heat, and slowly anywhere outside " +
                "the cold biomes (see Cold biomes). Melting wears a block's health down by the " +
                "same amount every few seconds, so a block at full health is gone after the melt " +
                "time below; the hammer's health bar shows how far it has gone, and repairing it " +
                "with the hammer packs it full again. A block that has melted away leaves nothing " +
                "to pick up. Snow in your inventory and in chests never melts. The game of the " +
                "player who owns a block (usually whoever is nearest) does the melting." +
                " Off: snow blocks never melt."));
            HeatSeconds = cfg.Bind(Section, "Melt time near heat", 600f, SnowDayPlugin.Host(
                "Seconds for a snow block at full health to melt away when it is near a burning " +
                "fire, brazier, hearth, torch or anything else that gives off heat (the same heat " +
                "that warms you up). That warmth reaches about 8 m from a campfire or fire pit, " +
                "13 m from a hearth, 15 m from a bonfire, 5 to 8 m from a brazier, 6 m from a " +
                "sconce and 3 m from a standing wood torch; a block melts when that warmth comes " +
                "within half the block's size of its middle. Heat melts snow blocks in every " +
                "biome, the Deep North too. 600: a fire inside an igloo takes it down in about " +
                "10 minutes. 0: heat never melts them.",
                new AcceptableValueRange<float>(0f, 3600f)));
            WarmMinutes = cfg.Bind(Section, "Melt time in warm places", 30f, SnowDayPlugin.Host(
                "Minutes for a snow block at full health to melt away anywhere outside the cold " +
                "biomes when there is no heat near it. 0: outside the cold biomes they keep too, " +
                "unless there is heat.",
                new AcceptableValueRange<float>(0f, 1440f)));
            ColdBiomes = cfg.Bind(Section, "Cold biomes", "DeepNorth, Mountain", SnowDayPlugin.Host(
                "Biomes where snow blocks and solid snow never melt on their own (only heat melts " +
                "them there), separated by commas. The game's names: Meadows, BlackForest, Swamp, " +
                "Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean. The biome is the one " +
                "the world was made with at that exact spot, so at a biome's edge snow blocks and " +
                "solid snow keep or melt alike."));
            Leftover = cfg.Bind(Section, "Melted blocks leave", MeltLeftover.Water, SnowDayPlugin.Host(
                "Water: a snow block that melts away ends with a small splash of water (shown on " +
                "the game of the player who melted it). Nothing: it simply disappears. Either way " +
                "there is nothing to pick up."));
        }

        internal static void Apply(Harmony h)
        {
            s_destroy = AccessTools.Method(typeof(WearNTear), "Destroy",
                new Type[] { typeof(HitData), typeof(bool) });
            if (s_destroy == null) throw new MissingMethodException("WearNTear.Destroy(HitData, bool) not found");
            s_none = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };

            ParseCold();
            ColdBiomes.SettingChanged += delegate
            {
                ParseCold();
                Logs.Always("Melting: cold biomes (snow blocks and solid snow) are now " + s_coldText + ".");
            };
            Enabled.SettingChanged += delegate
            { Logs.Always("Melting: snow blocks melt " + Snow.OnOff(Enabled.Value) + "."); };
            HeatSeconds.SettingChanged += delegate
            { Logs.Always("Melting: melt time near heat is now " + SnowBlockMath.Duration(HeatSeconds.Value) + "."); };
            WarmMinutes.SettingChanged += delegate
            { Logs.Always("Melting: melt time in warm places is now " + SnowBlockMath.Duration(WarmMinutes.Value * 60f) + "."); };
        }

        // Reads the names and keeps the ones the game knows, as one mask.
        // Names it doesn't know are left out, with a warning.
        static void ParseCold()
        {
            Heightmap.Biome mask = 0;
            List<string> good = new List<string>();
            List<string> bad = new List<string>();
            foreach (string name in SnowBlockMath.BiomeNames(ColdBiomes.Value))
            {
                Heightmap.Biome b;
                if (Enum.TryParse(name, true, out b) && b != 0)
                { mask |= b; good.Add(b.ToString()); }
                else bad.Add(name);
            }
            s_cold = mask;
            s_coldText = good.Count == 0 ? "none" : string.Join(", ", good.ToArray());
            if (bad.Count > 0)
                Logs.Warn("cold-names", "Melting: Cold biomes has names the game doesn't know, "
                    + "left out: " + string.Join(", ", bad.ToArray())
                    + " (the game's names: Meadows, BlackForest, Swamp, Mountain, Plains, "
                    + "Mistlands, AshLands, DeepNorth, Ocean).", 60f);
        }

        // --- Review surface ---------------------------------------------------------

        // The cold biomes as the config reads them now, for the menu row and for checks.
        internal static string ColdText { get { return s_coldText; } }

        // Why a block at `pos` melts (or doesn't): a heat area within the radius warms it;
        // else the cold biomes keep it, and anywhere else it melts too.
        public static Warmth WarmthAt(Vector3 pos, out string why) { return WarmthAt(pos, HeatRadius, out why); }
        public static Warmth WarmthAt(Vector3 pos, float radius, out string why)
        {
            EffectArea area = EffectArea.IsPointInsideArea(pos, EffectArea.Type.Heat, Mathf.Max(0f, radius));
            if (area != null)
            {
                why = "heat from " + HeatName(area);
                return Warmth.Heat;
            }
            Heightmap.Biome biome;
            bool cold = ColdAt(pos, out biome);
            why = BiomeWhy(cold, biome);
            return SnowBlockMath.Decide(false, biome != 0, cold);
        }

        // The world's biome at `pos` and whether the cold biomes list keeps it; an unknown
        // biome counts as cold.
        public static bool ColdAt(Vector3 pos, out Heightmap.Biome biome)
        {
            biome = BiomeAt(pos);
            return biome == 0 || (s_cold & biome) != 0;
        }

        // The world's biome at `pos` from the generator; without one, what the game's
        // heightmaps say.
        internal static Heightmap.Biome BiomeAt(Vector3 pos)
        {
            return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.FindBiome(pos);
        }

        internal static string BiomeWhy(bool cold, Heightmap.Biome biome)
        {
            return biome == 0 ? "biome not known here" : (cold ? "cold biome " : "warm biome ") + biome;
        }

        // The heat area's source as a prefab name: the nearest ZNetView up the parents,
        // else the root object.
        private static string HeatName(EffectArea area)
        {
            Transform t = area.transform;
            ZNetView nv = t.GetComponentInParent<ZNetView>();
            return Utils.GetPrefabName(nv != null ? nv.gameObject : t.root.gameObject);
        }

        // Melt seconds for this warmth, under the current config: near heat HeatSeconds,
        // outside the cold biomes WarmMinutes; in the cold biomes and where Melting is off
        // it never melts.
        internal static float MeltSeconds(Warmth w)
        {
            if (!Enabled.Value || w == Warmth.None) return 0f;
            return w == Warmth.Heat ? HeatSeconds.Value : WarmMinutes.Value * 60f;
        }

        internal static string Fate(Warmth w, string why)
        {
            if (!Enabled.Value) return "melting is off, so it keeps";
            float s = MeltSeconds(w);
            if (w == Warmth.None) return "it keeps (" + why + ")";
            if (s <= 0f) return "it keeps (" + why + ", but that melt time is 0)";
            return "it melts away in about " + SnowBlockMath.Duration(s) + " (" + why + ")";
        }

        // --- The melt -----------------------------------------------------------------

        // One check pass: the frame's share of an allowance of checks (saved up to at most
        // 200), spent round-robin from where the last frame stopped.
        internal static void Tick(float dt)
        {
            Summary();
            if (!Enabled.Value || ZNet.instance == null) return;
            List<SnowBlock> list = SnowBlock.s_all;
            int count = list.Count;
            if (count == 0) return;
            float rate = SnowMath.RoofRate(count, CheckSeconds, 200f);
            s_allow = Mathf.Min(s_allow + dt * rate, 200f);
            int budget = Mathf.Min((int)s_allow, count);
            s_allow -= budget;
            s_maxElapsed = Mathf.Max(15f, 2f * count / rate);
            float mark = UnityEngine.Time.time;
            for (int spent = 0; spent < budget && list.Count > 0; spent++)
            {
                if (s_next >= list.Count) s_next = 0;
                Check(list[s_next++], mark);
            }
        }

        static void Check(SnowBlock b, float now)
        {
            if (b == null || b.m_spec == null) return;
            ZNetView view = b.m_nview;
            WearNTear wear = b.m_wear;
            if (view == null || wear == null || !view.IsValid()) return;
            // Only the owner melts a block; anyone else forgets its timing.
            if (!view.IsOwner()) { b.m_lastCheck = -1f; b.m_pending = 0f; return; }
            float elapsed = b.m_lastCheck < 0f
                ? 0f : now - b.m_lastCheck;
            b.m_lastCheck = now;
            s_looked++;

            Warmth w = WarmthAt(b.Centre, b.m_spec.HeatReach, out string why);
            float mine = wear.m_health;
            float melt = SnowBlockMath.MeltPerSecond(w, mine, HeatSeconds.Value,
                WarmMinutes.Value * 60f);
            if (melt <= 0f) { s_kept++; return; }  // cold biome, no heat: this game keeps it
            if (b.m_minute != s_minute)
            {
                b.m_minute = s_minute;
                if (w == Warmth.Heat) s_heat++; else s_warm++;
                string reason = w == Warmth.Heat ? why.Replace("heat from ", "near heat: ") : why.Replace("warm biome ", "in ");
                s_reasons.TryGetValue(reason, out int n); s_reasons[reason] = n + 1;
            }
            // The melt works from the lower of the ZDO's health and the block's own.
            ZDO zdo = view.GetZDO();
            float was = Mathf.Min(zdo.GetFloat(ZDOVars.s_health, mine), mine);
            SnowBlockMath.MeltAction act = SnowBlockMath.MeltCheck(melt, elapsed, s_maxElapsed, was, mine, ref b.m_pending,
                out float next);
            if (act == SnowBlockMath.MeltAction.Remove) { MeltAway(b, why); return; }
            if (act != SnowBlockMath.MeltAction.Write) return;
            zdo.Set(ZDOVars.s_health, next);
            view.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", next);
            s_writes++;
            int q = SnowBlockMath.Quarter(next, mine);
            if (b.m_quarter < 0)
                Logs.Info("melt-start", "Melting: " + b.m_spec.Name + " at " + Snow.Pos(b.transform.position)
                    + " is melting (" + why + "): " + Snow.F(melt * CheckSeconds, "0.###") + " of its " + Snow.F(mine, "0")
                    + " health every " + Snow.F(CheckSeconds, "0") + " s, so a full block goes in "
                    + SnowBlockMath.Duration(mine / melt) + "; " + Snow.F(next, "0.0") + " health left.", 10f);
            if (q != b.m_quarter)
            {
                if (b.m_quarter >= 0 && q > b.m_quarter)
                    Logs.Info("melt-step", "Melting: " + b.m_spec.Name + " at " + Snow.Pos(b.transform.position)
                        + " is " + (q * 25) + " % melted (" + why + "; " + Snow.F(next, "0.0")
                        + " of " + Snow.F(mine, "0") + " health left).", 10f);
                b.m_quarter = q;
            }
        }

        // Removes it for good through the game's own Destroy, with the chosen leftover
        // swapped in for m_destroyedEffect around the call and put back at once.
        static void MeltAway(SnowBlock b, string why)
        {
            WearNTear wear = b.m_wear;
            Vector3 at = b.transform.position;
            string name = b.m_spec.Name;
            EffectList was = wear.m_destroyedEffect;
            EffectList shown = Leftover.Value == MeltLeftover.Water ? WaterEffect() : null;
            wear.m_destroyedEffect = shown ?? s_none;
            try
            {
                s_destroy.Invoke(wear, new object[] { null, true }); s_removed++; s_removedTotal++;
                Logs.Info("melt-gone", "Melting: " + name + " at " + Snow.Pos(at) + " melted away (" + why + ")"
                    + (shown != null ? ", leaving a little water." : ", leaving nothing."), 10f);
            }
            catch (Exception e)
            {
                Exception unwrapped = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Logs.Warn("melt-fail", "Melting: removing the melted " + name + " at " + Snow.Pos(at)
                    + " failed: " + unwrapped.GetType().Name + ": " + unwrapped.Message, 60f);
            }
            finally { if (wear != null) wear.m_destroyedEffect = was; }
        }

        // The game's water splash, looked up once; null when it isn't there.
        static EffectList WaterEffect()
        {
            if (!s_waterLooked)
            {
                s_waterLooked = true;
                GameObject g = null;
                try { g = PrefabManager.Instance.GetPrefab(WaterEffectName); }
                catch (Exception) { }
                if (g != null) s_water = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData
                    { m_prefab = g, m_enabled = true, m_variant = -1 } } };
                Logs.Always("Melting: " + (g != null
                    ? "melted snow blocks leave the game's fx_land_water splash"
                    : "the game's fx_land_water splash wasn't found, so melted snow blocks just disappear") + ".");
            }
            return s_water;
        }

        // Once a minute: how many snow blocks melted this minute and why, how many melted
        // away, and how many checks this game made.
        static void Summary()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextSummary) return;
            s_nextSummary = now + 60f;
            if (s_heat + s_warm + s_removed > 0)
            {
                string what = string.Join(", ", s_reasons.OrderByDescending(kv => kv.Value).Take(6)
                    .Select(kv => kv.Key + " " + kv.Value).ToArray());
                Logs.Info("melt-minute", "Melting: " + (s_heat + s_warm).ToString() + " snow blocks melting "
                    + "in the last minute (" + s_heat + " near heat, " + s_warm + " in warm places"
                    + (what.Length > 0 ? "; " + what : "") + "), " + s_removed + " melted away; "
                    + s_looked + " checks by this game, " + s_kept + " of them where snow keeps.", 50f);
            }
            s_removed = s_warm = s_heat = s_kept = s_looked = 0; s_reasons.Clear();
            s_minute++;
        }

        // --- Read-back --------------------------------------------------------------

        // Lines about melting: in effect (or off) with its times and cold biomes, this
        // session's counts and how many loaded blocks this game melts, the leftover, and
        // what a block would do where the local player stands.
        internal static IEnumerable<string> Status()
        {
            yield return Enabled.Value
                ? "melting on (near heat " + SnowBlockMath.Duration(HeatSeconds.Value)
                  + ", warm places " + SnowBlockMath.Duration(WarmMinutes.Value * 60f) + ", cold " + s_coldText + ")"
                : "melting off";
            int owned = 0;
            foreach (SnowBlock b in SnowBlock.s_all)
                if (b != null && b.m_nview != null && b.m_nview.IsValid() && b.m_nview.IsOwner()) owned++;
            yield return "Melting: " + s_removedTotal + " snow blocks melted away this session ("
                + s_writes + " health updates); " + owned + " of " + SnowBlock.s_all.Count
                + " loaded snow blocks are melted by this game; melted blocks leave "
                + (Leftover.Value == MeltLeftover.Water ? "a little water" : "nothing") + ".";
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                string why; Warmth w = WarmthAt(p.transform.position, out why);
                yield return "Melting where you stand: " + w + " (" + why + "): a snow block here "
                    + Fate(w, why) + ".";
            }
        }
    }
}
