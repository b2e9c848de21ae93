/*
 * Keeps one world-wide build-up amount from 0 to 1 for the Deep North snow, and turns changes of
 * its step into terrain repaints. On the host, Tick calls Search until the persistent world object
 * holding the amount is found or made. After that, HostTick calls Weather about once a second: it
 * turns elapsed game time into snowfall seconds by replaying the game's own weather pick for each
 * weather spell, scales that by the season factor, may melt the snow in summer, and writes the
 * amount back to that object. Publish and Send push the amount, the snowing flag and the weather
 * name to clients over a routed RPC, and clients keep asking through AskTick until the first
 * answer comes. All state lives in static fields, and ResetWorld clears it whenever ZNet.instance
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// How far the snow in the Deep North has built up, from 0 (the game's own) to 1 (full, Snow height).
    ///
    /// The host counts the in-game time it snows in the Deep North (the game's own weather spells), scaled by
    /// Seasonality's seasons when it is there, advances the build-up by it, keeps it in the world's save and
    /// sends it to every client. In summer it can melt back towards the game's own (Summer melt time).
    /// Each new step of the build-up repaints the loaded Deep North terrain.
    /// </summary>
    internal static class SnowBuildup
    {
        /// <summary>
        /// The same name is given to the prefab registered in MakePrefab and, through its stable
        /// hash, to the world object that Search looks for or creates, so the saved object is found
        /// again when the world loads next time.
        /// </summary>
        internal const string PrefabName = "sylero_sd_WorldSnow";
        /// <summary>
        /// Float key in the world object's data where the amount is saved; Search reads it and
        /// HostTick and Publish write it.
        /// </summary>
        internal const string AmountKey = "sylero_sd_buildup";
        /// <summary>
        /// Both RPC names are registered in AfterZNetAwake, and host and client must use the same
        /// strings for the messages to arrive.
        /// </summary>
        internal const string AmountRpc = "sylero_sd_Buildup";
        internal const string AskRpc = "sylero_sd_BuildupAsk";
        /// <summary>
        /// First int of every amount package. RPC_Amount drops packages that carry any other value,
        /// so a change to the layout in Send needs a new number here.
        /// </summary>
        private const int Format = 1;
        /// <summary>
        /// Position given to the world object created in Search; the code only ever reads and
        /// writes its AmountKey value.
        /// </summary>
        private static readonly Vector3 StatePos = new Vector3(0f, -500f, 0f);
        /// <summary>
        /// Least real time, in seconds, between two publishes triggered by a step change in
        /// HostTick; several log lines also use it as their throttle.
        /// </summary>
        private const float PublishEvery = 30f;
        /// <summary>
        /// Least real time between two writes of the amount to the world object, and also the gap
        /// between two asks from a client that has no answer yet.
        /// </summary>
        private const float SaveEvery = 10f;
        /// <summary>
        /// Real seconds between two Weather calls on the host.
        /// </summary>
        private const float WeatherEvery = 1f;

        internal static ConfigEntry<float> Days;
        internal static ConfigEntry<float> RoofEdge;
        internal static ConfigEntry<bool> Trodden;
        /// <summary>
        /// Factors passes these to BuildupMath in the order winter, fall, spring, summer, which
        /// matches SeasonNames.
        /// </summary>
        internal static ConfigEntry<float> Winter, Fall, Spring, Summer;
        internal static ConfigEntry<float> MeltDays;
        internal static ConfigEntry<bool> NoRoofBuildup;
        internal static ConfigEntry<bool> LowerOld;

        /// <summary>
        /// Counts the roof rule as on while Bind hasn't run yet, because then the entry is still
        /// null.
        /// </summary>
        internal static bool RoofRule => NoRoofBuildup == null || NoRoofBuildup.Value;
        /// <summary>The step of the build-up the terrain is drawn at now.</summary>
        internal static int Level => s_level;
        /// <summary>
        /// The step the terrain is drawn at. It changes only through SetLevel, or through
        /// ResetWorld, which sets it to 0 without counting a jump.
        /// </summary>
        private static int s_level;
        /// <summary>
        /// Stores the new step and bumps JumpVersion when the step moves by more than JumpSteps
        /// while the amount is known. Example: a host whose save holds step 12 reaches this from
        /// Publish after Search has set s_known, so the move from 0 to 12 is a jump.
        /// </summary>
        private static void SetLevel(int level, string why)
        {
            // more than JumpSteps steps at once is a jump, not build-up progress
            if (Math.Abs(level - s_level) > JumpSteps && s_known)
            {
                JumpVersion++;
                // Throttled by the Logs key, so a burst of jumps gives only a few lines.
                Logs.Info("buildup-jump", "Build-up: jumped from step " + s_level + " to " + level + " (" + why + "); changed ground keeps its snow and follows from here.", Logs.Every);
            }
            s_level = level;
        }

        /// <summary>
        /// The amount, clamped to 0..1 wherever it is set from outside: from the save, from the
        /// host's package, or from the cheat command.
        /// </summary>
        internal static float Amount => s_amount;
        internal static bool Known => s_known;
        /// <summary>
        /// Largest change of step still treated as ordinary build-up; bigger moves go through the
        /// jump path in SetLevel.
        /// </summary>
        internal const int JumpSteps = 5;
        /// <summary>
        /// Bumps on every jump of more than five steps (including the first build-up a client hears of).
        /// </summary>
        internal static int JumpVersion;

        /// <summary>
        /// Creates every entry of the Deep snow section and hooks their change handlers. It must
        /// run before Tick, Status or Command read any .Value; Command checks Days for null to
        /// notice when it never ran.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Used through FullSeconds, which turns these days and the day length into the seconds
            // of snowfall needed from 0 to full.
            Days = cfg.Bind("1 - Deep snow", "Build-up time", 30f, SnowDayPlugin.Host(
                "How long it has to snow in the Deep North for untouched snow to build up from the game's own depth (about 1.1 to 1.4 m) to Snow height, in in-game days (one day is 30 minutes). Only snowfall counts: time while the Deep North's weather snows, whether or not anyone is there, including time skipped by sleeping; clear weather doesn't count, and nothing counts while the world isn't running. With 30 that is 15 hours of snowfall: if it snows in half of the 20-minute weather spells, about 30 hours of play (with Seasonality's seasons it depends on the season, see Build-up in winter). At start the log says how often the Deep North's weather snows in your game (line 'Build-up: the Deep North's weather'). A change counts from then on; the snow built up so far stays.",
                new AcceptableValueRange<float>(0.5f, 120f)));
            RoofEdge = cfg.Bind("1 - Deep snow", "Snow under roof edges", 1f, SnowDayPlugin.Host(
                "Snow doesn't build up under a roof (with No build-up under roofs on): ground with any building piece above it or lying on it (roofs, floors, walls, beams; the game's own roof test, so pieces the game lets rain through don't count) keeps the game's own snow, and snow SnowDay had put there before is taken back down to it. Within this many metres of open sky it still builds up, as if blown in under the eaves. 0: none under any roof.",
                new AcceptableValueRange<float>(0f, 5f)));
            NoRoofBuildup = cfg.Bind("1 - Deep snow", "No build-up under roofs", true, SnowDayPlugin.Host(
                "Snow doesn't build up on ground under a roof, and ground the game changed there (trails, shovelled spots, banks) that is above the game's own snow is lowered to it (see Snow under roof edges). Off: ground under roofs builds up like open ground, and changed ground there keeps its snow and rises with the build-up from then on (refill still never fills trails under roofs back in, see Refill)."));
            LowerOld = cfg.Bind("1 - Deep snow", "Lower old snow from 1.0.0", true, SnowDayPlugin.Host(
                "SnowDay 1.0.0 drew untouched Deep North snow at Snow height at once and saved the snow of trails, banks and refilled spots up to it; 1.1.0 starts untouched snow at the game's own depth, so those saved spots would stand above it as ridges. On: once per piece of terrain (64 m), the game that looks after it lowers every changed spot whose snow is above what 1.1.0 draws there now (the build-up so far, under roofs and in tree wells too) down to it, and marks that piece of terrain done in the world's save. Spots below it (trails, holes) are left for the build-up to fill. Terrain changed first with 1.1.0 is marked done when it is made. Needs Deep snow on. Off: saved snow stays as 1.0.0 left it."));
            Trodden = cfg.Bind("1 - Deep snow", "Build-up on trodden ground", true, SnowDayPlugin.Host(
                "Ground the game changed (trails, shovelled spots, banks) rises with the build-up too, by as much as the untouched snow around it rose, never above it, so trails and shovelled spots slowly fill in again while it snows, also next to houses. Never on paths or paved ground, near fires, on the game's villages' own cleared ground, under roofs or where someone stands; a spot changed less than Refill delay ago waits. The game of the player who looks after that piece of terrain adds the snow and saves it like a shovel stroke. Off: changed ground keeps its snow (Refill still fills trails back in, away from buildings)."));
            Winter = cfg.Bind("1 - Deep snow", "Build-up in winter", 2f, SnowDayPlugin.Host(
                "With RustyMods Seasonality: how fast the snow builds up while it snows in winter, times the speed set by Build-up time (2 = twice as fast). With the four defaults (2, 1, 1, 0) a year of four equal seasons builds up as much as Build-up time says for a year without seasons. Without Seasonality there are no seasons and Build-up time alone counts.",
                new AcceptableValueRange<float>(0f, 3f)));
            Fall = cfg.Bind("1 - Deep snow", "Build-up in fall", 1f, SnowDayPlugin.Host(
                "With Seasonality: how fast the snow builds up while it snows in fall (1 = as Build-up time says).",
                new AcceptableValueRange<float>(0f, 3f)));
            Spring = cfg.Bind("1 - Deep snow", "Build-up in spring", 1f, SnowDayPlugin.Host(
                "With Seasonality: how fast the snow builds up while it snows in spring (1 = as Build-up time says).",
                new AcceptableValueRange<float>(0f, 3f)));
            Summer = cfg.Bind("1 - Deep snow", "Build-up in summer", 0f, SnowDayPlugin.Host(
                "With Seasonality: how fast the snow builds up while it snows in summer (0 = not at all; see Summer melt time).",
                new AcceptableValueRange<float>(0f, 3f)));
            MeltDays = cfg.Bind("1 - Deep snow", "Summer melt time", 0f, SnowDayPlugin.Host(
                "With Seasonality: in summer the built-up snow slowly melts back towards the game's own depth (never below it), from full to none in this many in-game days of summer, whatever the weather; trails and banks above the snow around them come down with it. With 60, a summer of Seasonality's own 5 hours (10 in-game days) takes back a sixth of full, so the snow takes years of seasons to get full (the log's 'Build-up: the Deep North's weather' line works it out for your seasons). 0: summer never melts it, the build-up only waits.",
                new AcceptableValueRange<float>(0f, 365f)));
            // One handler for each season entry; these only log, and the new factor is read fresh
            // by the next Weather call through Factors.
            foreach (ConfigEntry<float> entry in new[] { Winter, Fall, Spring, Summer })
                entry.SettingChanged += (_, __) => Logs.Always("Build-up: seasons now " + SeasonsText() + ".");
            MeltDays.SettingChanged += (_, __) => Logs.Always("Build-up: summer melt time now " + Snow.F(MeltDays.Value, "0.#") + " in-game days.");
            // TreeWells puts its own entries in the same config file, among these.
            TreeWells.Bind(cfg);
            // A new edge distance changes which ground counts as under a roof, so UnderRoof sorts
            // its ground again.
            RoofEdge.SettingChanged += (_, __) => UnderRoof.Reclassify();
            Days.SettingChanged += (_, __) => Logs.Always("Build-up: now " + Describe() + ".");
            Trodden.SettingChanged += (_, __) => Logs.Always("Build-up: on trodden ground " + Snow.OnOff(Trodden.Value) + ".");
            // Turning the rule off bumps JumpVersion, because changed ground under roofs starts
            // following the build-up from here instead of being lowered. The SnowDepth
            // invalidation repaints loaded terrain in both directions.
            NoRoofBuildup.SettingChanged += (_, __) =>
            {
                // switched off: changed ground under roofs follows the build-up from here
                if (!NoRoofBuildup.Value) JumpVersion++;
                SnowDepth.Invalidate("No build-up under roofs " + Snow.OnOff(NoRoofBuildup.Value), true);
                Logs.Always("Build-up: no build-up under roofs " + Snow.OnOff(NoRoofBuildup.Value) + (NoRoofBuildup.Value
                    ? ": ground under roofs keeps the game's own snow, changed ground there above it is lowered to it."
                    : ": ground under roofs builds up like open ground; changed ground there keeps its snow and rises with the build-up from now on.")
                    + " Loaded Deep North terrain is repainted.");
            };
            LowerOld.SettingChanged += (_, __) => Logs.Always("Old snow: lower old snow from 1.0.0 " + Snow.OnOff(LowerOld.Value) + ".");
        }

        /// <summary>
        /// Looks up the game's private SelectWeightedEnvironment through reflection before patching
        /// anything. That way a game without it throws here, before any patch or subscription is
        /// made, instead of failing later inside Pick.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            s_select = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment", new[] { typeof(List<EnvEntry>) });
            if (s_select == null) throw new MissingMethodException("EnvMan.SelectWeightedEnvironment");
            // Applies this class's Harmony attributes, which is the ZNet.Awake postfix below.
            h.PatchAll(typeof(SnowBuildup));
            h.PatchAll(typeof(UnderRoof));
            // The prefab can only be made once the game's own prefabs are available, so this waits
            // for Jotunn's event.
            PrefabManager.OnVanillaPrefabsAvailable += MakePrefab;
        }

        /// <summary>Describes the build-up for logs and the status panel.</summary>
        internal static string Describe()
            => Snow.F(s_amount * 100f, "0.#") + " % of the way to Snow height, " + Snow.F(Days.Value, "0.#") + " in-game days of snowfall from the game's own snow to full";

        /// <summary>
        /// Builds the network prefab that lets the world object keep the amount in the save. It
        /// runs once and unsubscribes itself first, so a second firing of the event adds nothing.
        /// </summary>
        private static void MakePrefab()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= MakePrefab;
            try
            {
                // an inactive holder keeps the prefab itself from waking up
                GameObject holder = new GameObject("sylero_sd_world_holder");
                holder.SetActive(false);
                // Keeps the holder, and with it the prefab, alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(holder);
                GameObject g = new GameObject(PrefabName);
                g.transform.SetParent(holder.transform, false);
                var view = g.AddComponent<ZNetView>();
                // Persistent, so the game keeps objects of this prefab in the world's save.
                view.m_persistent = true;
                view.m_type = ZDO.ObjectType.Default;
                view.m_distant = false;
                PrefabManager.Instance.AddPrefab(g);
                // Only read by Search's log, which says whether the build-up can be saved.
                s_prefab = g;
                Logs.Always("Build-up: world prefab " + PrefabName + " made (it holds how far the snow has built up in the world's save).");
            }
            catch (Exception e)
            {
                // On failure the build-up still runs; Search logs that it won't be saved.
                Logs.Warn("buildup-prefab", "Build-up: making the world prefab failed, so the build-up isn't saved with the world: " + e.Message, Logs.Every);
            }
        }

        /// <summary>New game session: a new network, possibly another world file, so search again.</summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void AfterZNetAwake()
        {
            // A new ZNet means a new session, so everything is cleared before the RPCs are
            // registered; the next Tick then finds that ZNet.instance matches s_world and doesn't
            // reset again.
            ResetWorld();
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.Register<ZPackage>(AmountRpc, RPC_Amount);
            rpc.Register(AskRpc, RPC_Ask);
            // Appends to the existing new-peer delegate, so other handlers already registered keep
            // being called.
            rpc.m_onNewPeer = (Action<long>)Delegate.Combine(rpc.m_onNewPeer, (Action<long>)OnNewPeer);
        }

        /// <summary>
        /// The host pushes the amount to a peer that just joined, but only once Search has made it
        /// known; until then the client's AskTick keeps asking.
        /// </summary>
        private static void OnNewPeer(long peer)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer() && s_known)
                Send(peer);
        }

        /// <summary>
        /// Only the host answers, and only once the amount is known; otherwise the asking client
        /// simply tries again later.
        /// </summary>
        private static void RPC_Ask(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (s_known) Send(sender);
        }

        /// <summary>
        /// Package layout: format int, amount float, snowing bool, weather name string, read back
        /// in that order by RPC_Amount. Publish and Weather pass 0L, which ZRoutedRpc treats as
        /// everybody.
        /// </summary>
        private static void Send(long target)
        {
            var pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(s_amount);
            pkg.Write(s_snowing);
            // A null name goes out as an empty string, since ReadString on the other side expects
            // a string.
            pkg.Write(s_env ?? "");
            ZRoutedRpc.instance?.InvokeRoutedRPC(target, AmountRpc, pkg);
        }

        /// <summary>
        /// Client side only. The host is the source of the amount, so it ignores these packages,
        /// and so does a call without a package.
        /// </summary>
        private static void RPC_Amount(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || pkg == null) return;
            int format = pkg.ReadInt();
            if (format != Format)
            {
                Logs.Warn("buildup-format", "Build-up: the host sent its build-up in a form this version doesn't read (" + format + "); the snow stays at " + Snow.F(s_amount * 100f, "0") + " %.", 300f);
                return;
            }
            // Clamped again on receipt, so a bad value can never put the terrain outside 0..1.
            float amount = BuildupMath.Clamp01(pkg.ReadSingle());
            bool snowing = pkg.ReadBool();
            string env = pkg.ReadString();
            // Taken before s_known is set, so it means this is the first answer in this session.
            bool first = !s_known;
            s_known = true;
            s_amount = amount;
            s_snowing = snowing;
            s_env = env;
            int level = BuildupMath.Level(amount);
            // Only a new step, or the very first answer, triggers a repaint. Amount changes within
            // the same step just update the value and the log.
            if (level != s_level || first)
            {
                // Counts as a jump even when the step equals the 0 the terrain was drawn at,
                // because a client joining meets ground that may already follow another step.
                if (first) JumpVersion++; // the first build-up heard of counts as a jump
                SetLevel(level, "the host's");
                SnowDepth.Invalidate("the host's build-up " + Snow.F(amount * 100f, "0.#") + " %");
            }
            // The step count of 50 is written into the text here and does not come from
            // BuildupMath.
            Logs.Info("buildup-sync", "Build-up: the host says " + Snow.F(amount * 100f, "0.#") + " % (step " + level + " of " + 50 + "), "
                + (snowing ? "it snows in the Deep North ('" + env + "')" : "no snow falls in the Deep North ('" + env + "')") + (first ? " (on joining)" : "") + ".", PublishEvery);
        }

        /// <summary>
        /// Clears every per-world field. It is called from AfterZNetAwake and from Tick whenever
        /// ZNet.instance differs from the one seen last.
        /// </summary>
        private static void ResetWorld()
        {
            s_world = ZNet.instance;
            s_amount = 0f;
            s_known = false;
            s_snowing = false;
            s_env = "?";
            s_zdo = null;
            s_searchDone = false;
            // Restarts the game's iterative prefab lookup from its beginning.
            s_searchAt = 0;
            s_found.Clear();
            // -1 means no time counted yet; Search sets it, and Weather starts counting from then.
            s_lastT = -1.0;
            s_spells.Clear();
            s_spellEnv.Clear();
            s_catchSpells.Clear();
            s_reported = false;
            // -1 holds Summary back until a minute has passed and given it a starting amount.
            s_minStart = -1f;
            // Far in the past, so the first publish and save after loading are never held back by
            // the timers.
            s_lastPublish = -1000000000f;
            s_lastSave = -1000000000f;
            s_askAt = 0f;
            // Repaints only if the terrain was drawn at a nonzero step; setting s_level directly
            // skips SetLevel, so leaving a world is not counted as a jump.
            if (s_level != 0)
            {
                s_level = 0;
                SnowDepth.Invalidate("a new world");
            }
        }

        /// <summary>Plugin update: search for the world's data, count snowfall, repaint progress, ask the host.</summary>
        internal static void Tick(float dt)
        {
            // Catches world changes that don't run ZNet.Awake again, such as leaving to the menu,
            // where ZNet.instance becomes null.
            if (!ReferenceEquals(ZNet.instance, s_world)) ResetWorld();
            UnderRoof.Tick(dt);
            TreeWells.Tick(dt);
            // Runs before the null check so the minute counters of the other parts are taken and
            // reset even without a game.
            Summary();
            if (ZNet.instance == null) return;
            // Reads the season before HostTick, so the Weather call in the same tick uses the
            // current season's factor.
            SeasonTick();
            // Once per season; SeasonTick clears s_reported when the season changes so the weather
            // list is logged again.
            if (!s_reported && EnvMan.instance != null) Report();
            if (ZNet.instance.IsServer())
                HostTick(dt);
            else
                AskTick();
        }

        /// <summary>
        /// Client side: asks the host every SaveEvery seconds of real time until the first answer
        /// sets s_known.
        /// </summary>
        private static void AskTick()
        {
            if (s_known || ZRoutedRpc.instance == null) return;
            float now = Time.realtimeSinceStartup;
            if (now < s_askAt) return;
            // The next ask time is set before the server peer is looked up, so a missing server
            // peer also waits the full gap.
            s_askAt = now + SaveEvery;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            long target = server != null ? server.m_uid : 0L;
            // No server peer with an id yet, so there is nobody to ask.
            if (target == 0L) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, AskRpc);
            Logs.Info("buildup-ask", "Build-up: asked the host how far the snow has built up.", 60f);
        }

        /// <summary>On the host only: read the Deep North weather, advance and save the build-up, publish it.</summary>
        private static void HostTick(float dt)
        {
            // Nothing is counted until Search has finished. Because Search sets s_lastT to the
            // time the world was found, no snowfall is counted for the time before that.
            if (!s_searchDone)
            {
                Search();
                return;
            }
            // Counts down frame time, so Weather runs about once per WeatherEvery seconds however
            // fast the frames come.
            s_weatherIn -= dt;
            if (s_weatherIn <= 0f)
            {
                s_weatherIn = WeatherEvery;
                Weather();
            }
            float now = Time.realtimeSinceStartup;
            // Publishes when the amount has reached another step than the one drawn and
            // PublishEvery seconds have passed. A step reached 10 s after the last publish waits
            // another 20 s, and the terrain shows the old step until then.
            if (BuildupMath.Level(s_amount) != s_level && now - s_lastPublish >= PublishEvery)
                Publish(false, "it snowed");
            // Writes at most every SaveEvery seconds and only when the saved value differs. The
            // default of -1 in GetFloat forces a write when the key is missing.
            if (s_zdo != null && now - s_lastSave >= SaveEvery && Math.Abs(s_zdo.GetFloat(AmountKey, -1f) - s_amount) > 1e-6f)
            {
                s_zdo.Set(AmountKey, s_amount);
                s_lastSave = now;
            }
        }

        /// <summary>
        /// Looks for world objects of the build-up prefab, resuming the game's iterative search at
        /// s_searchAt with at most 20 calls per tick, so a large world is searched over several
        /// frames.
        /// </summary>
        private static void Search()
        {
            var zdos = ZDOMan.instance;
            if (zdos == null) return;
            bool done = false;
            for (int i = 0; i < 20 && !done; i++)
                done = zdos.GetAllZDOsWithPrefabIterative(PrefabName, s_found, ref s_searchAt);
            if (!done) return;
            s_searchDone = true;
            // If copies exist, the one with the highest amount is used; the others are left as
            // they are and not written to.
            float best = -1f;
            foreach (var z in s_found)
            {
                if (z == null) continue;
                // A copy without the key reads as 0.
                float a = z.GetFloat(AmountKey, 0f);
                if (a > best) { best = a; s_zdo = z; }
            }
            if (s_zdo != null)
            {
                s_amount = BuildupMath.Clamp01(best);
                Logs.Always("Build-up: this world's snow has built up " + Snow.F(s_amount * 100f, "0.#") + " % of the way to Snow height (kept in the world's save"
                    + (s_found.Count > 1 ? "; " + s_found.Count + " copies found, the highest used" : "") + ").");
            }
            else
            {
                // No copy found: a new object is created with the prefab's stable hash and made
                // persistent, so the world's next save keeps it.
                int hash = PrefabName.GetStableHashCode();
                s_zdo = zdos.CreateNewZDO(StatePos, hash);
                s_zdo.SetPrefab(hash);
                s_zdo.Persistent = true;
                s_zdo.Type = ZDO.ObjectType.Default;
                s_zdo.Set(AmountKey, 0f);
                s_amount = 0f;
                Logs.Always("Build-up: this world has no build-up yet; it starts at the game's own snow"
                    + (s_prefab == null ? " (the world prefab is missing, so it won't be saved)" : "") + ".");
            }
            // The list is only needed during the search, so it is emptied to drop the references.
            s_found.Clear();
            s_known = true;
            // Snowfall counting starts now, at the world's current game time.
            s_lastT = ZNet.instance.GetTimeSeconds();
            // Forced, so the terrain is painted for the loaded amount even when the step is 0, and
            // every client is told.
            Publish(true, "the world loaded");
        }

        /// <summary>Counts snowfall time: the game's own weather spells, in the Deep North sectors where players are.</summary>
        private static void Weather()
        {
            // Host only, called from HostTick. It reads the game time, counts the snowing seconds
            // since the last call, advances or melts the amount and updates the current weather
            // state.
            EnvMan env = EnvMan.instance;
            ZNet net = ZNet.instance;
            if (env == null || net == null) return;
            double now = net.GetTimeSeconds();
            // On the first call, or when game time has gone backwards, counting restarts from now
            // and nothing is added for this call.
            if (s_lastT < 0.0 || now < s_lastT)
            {
                s_lastT = now;
            }
            // At least 1, so the spell index below never divides by zero.
            long duration = Math.Max(1L, env.m_environmentDuration);
            // Sectors must run before any SpellSnows call, because it clears the per-spell caches
            // when the set of sectors changes.
            Sectors();
            // A gap longer than 86400 game seconds counts only its last 86400.
            double from = Math.Max(s_lastT, now - 86400d); // sleeping skips the ticks: count what the spells say
            // BuildupMath counts the seconds in [from, now] whose weather spell SpellSnows reports
            // as snowing, so a sleep that skips hours still counts the spells it passed over.
            double snow = BuildupMath.SnowSeconds(from, now, duration, SpellSnows);
            s_lastT = now;
            // Spell index of the current time; for example, with a spell length of 1200 s and a
            // time of 3700 s it is spell 3.
            long spell = (long)now / duration;
            bool snowing = SpellSnows(spell);
            // SpellSnows, just called for this spell, stored the names of the environments it
            // picked.
            string envName = s_spellEnv.TryGetValue(spell, out string name) ? name : "?";
            bool changed = snowing != s_snowing || envName != s_env;
            s_snowing = snowing;
            s_env = envName;
            // Index 0..3 in SeasonNames order; a season that is unknown or missing gives a
            // negative index, which SeasonFactor handles.
            int season = BuildupMath.SeasonIndex(s_season);
            // With Deep snow off, snowfall neither advances the amount nor shows up in the
            // counters.
            if (snow > 0d && SnowDepth.On.Value)
            {
                float factor = BuildupMath.SeasonFactor(season, Factors());
                // A factor of 0, the summer default, leaves the amount waiting.
                if (factor > 0f) s_amount = BuildupMath.Advance(s_amount, snow * factor, FullSeconds());
                s_minSnow += (float)snow;
                s_totalSnow += snow;
            }
            // Index 3 is summer. Melting uses the elapsed time, now - from, whatever the weather.
            if (season == 3 && MeltDays.Value > 0f && SnowDepth.On.Value && s_amount > 0f)
            {
                float before = s_amount;
                s_amount = BuildupMath.Melt(s_amount, now - from, MeltDays.Value, env.m_dayLengthSec);
                // Melted fraction for the minute line and the session total in Command.
                s_minMelt += before - s_amount;
                s_totalMelt += before - s_amount;
            }
            if (changed)
            {
                Logs.Info("buildup-weather", "Build-up: the Deep North's weather is now '" + envName + "': "
                    + (snowing ? "it snows, so the snow builds up (" + Describe() + ")." : "no snow falls, so the build-up waits (" + Snow.F(s_amount * 100f, "0.#") + " % so far)."), PublishEvery);
                // Clients hear of a weather change right away, not only at the next step.
                if (s_known) Send(0L);
            }
        }

        /// <summary>
        /// Seconds of snowfall from 0 to full for the Days setting; it falls back to a 1800 s day
        /// while EnvMan isn't there.
        /// </summary>
        private static float FullSeconds()
        {
            EnvMan env = EnvMan.instance;
            return BuildupMath.FullSeconds(Days.Value, env != null ? env.m_dayLengthSec : 1800f);
        }

        private static float[] Factors() => new[] { Winter.Value, Fall.Value, Spring.Value, Summer.Value };

        internal static string Season => s_season;
        /// <summary>The season factor now, of the season the configs say.</summary>
        internal static float SeasonFactorNow => BuildupMath.SeasonFactor(BuildupMath.SeasonIndex(s_season), Factors());

        // Seasonality's own numbers, used read-only: its setting for the season now and its season lengths.
        internal static ConfigEntryBase FindSeasonEntry(Assembly asm, ConfigFile cfg, out object durations)
        {
            durations = null;
            ConfigEntryBase entry = null;
            // Reads Seasonality's static fields by reflection, public or not, and never writes to
            // them.
            System.Type configs = asm?.GetType("Seasonality.Configs");
            if (configs != null)
            {
                entry = configs.GetField("m_season", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntryBase;
                durations = configs.GetField("m_durations", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
            }
            // Fallback: the first enum entry named Season in Seasonality's own config file.
            if (entry == null && cfg != null)
                foreach (ConfigDefinition def in cfg.Keys)
                    if (def.Key == "Season" && cfg[def].SettingType.IsEnum) { entry = cfg[def]; break; }
            return entry;
        }

        /// <summary>Length in in-game days per season (winter, fall, spring, summer), read from Seasonality's season length config values; null when they are not there or not in its shape.</summary>
        internal static float[] SeasonDays(object durations, float dayLengthSec)
        {
            // Anything that isn't a dictionary gives null, and YearText then shows only the
            // factors.
            System.Collections.IDictionary dict = durations as System.Collections.IDictionary;
            if (dict == null) return null;
            float[] days = new float[4];
            int found = 0;
            foreach (System.Collections.DictionaryEntry pair in dict)
            {
                // The key's string is mapped through the same season index as everywhere else;
                // unknown keys are skipped.
                int i = BuildupMath.SeasonIndex(pair.Key?.ToString());
                if (i < 0) continue;
                if (pair.Value is ConfigEntryBase value && value.BoxedValue is Vector3 length)
                {
                    // The Vector3 is read as days, hours and minutes of real time, divided by the
                    // day length (at least 60 s). Example: (0, 5, 0) with 1800 s days is 18000 /
                    // 1800 = 10 in-game days.
                    days[i] = (length.x * 86400f + length.y * 3600f + length.z * 60f) / Math.Max(60f, dayLengthSec);
                    found++;
                }
            }
            // All four seasons are needed; with fewer, no year can be worked out.
            if (found != 4) return null;
            return days;
        }

        /// <summary>Reads Seasonality's season value once a second (none when it isn't there).</summary>
        private static void SeasonTick()
        {
            // Once given up, it stays off for the rest of the process, as nothing here resets
            // s_seasonGaveUp.
            if (s_seasonGaveUp) return;
            float now = Time.realtimeSinceStartup;
            if (now < s_seasonLookAt) return;
            // Checks once a second of real time at most.
            s_seasonLookAt = now + 1f;
            if (s_seasonEntry == null)
            {
                // Without the mod there are no seasons, and s_season stays null.
                if (!OtherMods.Has("RustyMods.Seasonality"))
                {
                    s_seasonGaveUp = true;
                    Logs.Once("buildup-noseasons", "Build-up: no Seasonality, so no seasons: the snow builds up at the same speed all year (Build-up time).");
                    return;
                }
                // The Has check above makes this key present in the plugin table.
                PluginInfo plugin = Chainloader.PluginInfos["RustyMods.Seasonality"];
                // Reflection into another mod's types may throw; a failure counts like not found
                // and is tried again.
                try { s_seasonEntry = FindSeasonEntry(plugin?.Instance?.GetType().Assembly, plugin?.Instance?.Config, out s_durations); }
                catch (Exception e) { Logs.Warn("buildup-season", "Build-up: reading Seasonality's season failed: " + e.Message, 300f); }
                if (s_seasonEntry == null)
                {
                    // About 30 one-second tries before it gives up and runs without seasons.
                    if (++s_seasonTries >= 30)
                    {
                        s_seasonGaveUp = true;
                        Logs.Warn("buildup-season", "Build-up: Seasonality " + OtherMods.VersionOf("RustyMods.Seasonality")
                            + " is there but its season setting (Seasonality.Configs.m_season) couldn't be found, so the snow builds up at the same speed all year.", 1000000000f);
                    }
                    return;
                }
                Logs.Always("Build-up: seasons from Seasonality " + OtherMods.VersionOf("RustyMods.Seasonality") + " (its setting 'Season', Seasonality.Configs.m_season): now "
                    + s_seasonEntry.BoxedValue + "; " + SeasonsText() + ".");
            }
            // The season as text, through the boxed enum's ToString.
            string season = s_seasonEntry.BoxedValue?.ToString();
            if (season == s_season) return;
            string was = s_season;
            s_season = season;
            // The first reading just stores the season: nothing has changed, so there is no line
            // and the caches stay.
            if (was == null) return; // the first reading: nothing changed, so no line
            // The weather picked per spell is worked out again, since the environment list the
            // game offers may differ with the new season.
            s_spells.Clear();
            s_spellEnv.Clear();
            s_catchSpells.Clear();
            s_reported = false; // the weather list is reported again for the new season
            int i = BuildupMath.SeasonIndex(season);
            Logs.Always("Build-up: the season is now " + season + " (Seasonality, was " + was + "): "
                + (i < 0 ? "a season SnowDay doesn't know, so the snow builds up as without seasons" : "while it snows in the Deep North the snow builds up x" + Snow.F(SeasonFactorNow, "0.##") + " (Build-up in " + SeasonNames[i] + ")"
                + (i == 3 && MeltDays.Value > 0f ? "; summer melts it back towards the game's own over " + Snow.F(MeltDays.Value, "0.#") + " in-game days" : ""))
                + " (" + Snow.F(s_amount * 100f, "0.#") + " % built up now).");
        }

        /// <summary>
        /// Text for the log lines and the status panel, built from the current config values.
        /// </summary>
        internal static string SeasonsText()
            => "build-up x" + Snow.F(Winter.Value, "0.##") + " in winter, x" + Snow.F(Fall.Value, "0.##") + " in fall, x" + Snow.F(Spring.Value, "0.##") + " in spring, x" + Snow.F(Summer.Value, "0.##") + " in summer"
               + (MeltDays.Value > 0f ? ", summer melts it over " + Snow.F(MeltDays.Value, "0.#") + " in-game days" : ", no summer melt");

        /// <summary>
        /// Short season text for the minute line and the panel; "yet" is shown while the lookup is
        /// still trying.
        /// </summary>
        private static string SeasonNow()
        {
            if (s_season == null) return "no season" + (s_seasonGaveUp ? "" : " yet");
            int i = BuildupMath.SeasonIndex(s_season);
            return s_season + " x" + Snow.F(SeasonFactorNow, "0.##") + (i == 3 && MeltDays.Value > 0f ? ", melting" : "");
        }

        /// <summary>The Deep North sectors the weather is read in: where anybody is, or a plain Deep North sector when nobody is there.</summary>
        private static void Sectors()
        {
            // Rebuilt on every Weather call from where players are now.
            s_sectors.Clear();
            WorldGenerator wg = WorldGenerator.instance;
            if (wg != null)
            {
                Player me = Player.m_localPlayer;
                // The host's own player, if it plays, counts as well as the peers.
                if (me != null) AddSector(wg, me.transform.position);
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer != null) AddSector(wg, peer.m_refPos);
            }
            // With nobody in the Deep North, a plain Deep North sector without a position stands
            // in, so snowfall still counts.
            if (s_sectors.Count == 0)
            {
                if (s_plainNorth == null) s_plainNorth = new BiomeSector(null, Heightmap.Biome.DeepNorth);
                s_sectors.Add(s_plainNorth);
            }
            // another set of sectors changes what a spell is worth
            int sig = s_sectors.Count;
            // Combines the sector count and the hashes into one number, so a change in the set of
            // sectors shows up as a new value.
            foreach (BiomeSector s in s_sectors) sig = sig * 31 + s.GetHashCode();
            if (sig != s_sectorSig)
            {
                s_sectorSig = sig;
                // A spell's answer depends on the sectors, so the per-spell caches are dropped.
                // The catch-up cache is kept per sector and is not touched.
                s_spells.Clear();
                s_spellEnv.Clear();
            }
        }

        /// <summary>
        /// Adds the sector at this point only if both the Deep North test and the biome lookup
        /// agree, and only once.
        /// </summary>
        private static void AddSector(WorldGenerator wg, Vector3 p)
        {
            if (!WorldGenerator.IsDeepnorth(p.x, p.z) || wg.GetBiome(p) != Heightmap.Biome.DeepNorth) return;
            BiomeSector s = wg.GetBiomeSector(p);
            if (s != null && s.Biome == Heightmap.Biome.DeepNorth && !s_sectors.Contains(s)) s_sectors.Add(s);
        }

        /// <summary>True when this spell's picked environment (in any loaded sector) lists snow.</summary>
        private static bool SpellSnows(long spell)
        {
            EnvMan env = EnvMan.instance;
            // A forced debug environment bypasses the cache and isn't stored in it, so ending the
            // force gives the real weather back at once.
            bool isForced = !string.IsNullOrEmpty(env.m_debugEnv);
            if (!isForced && s_spells.TryGetValue(spell, out bool hit)) return hit;
            bool snows = false;
            string name = "";
            if (isForced) // forced environment
            {
                EnvSetup forced = env.m_environments.FirstOrDefault(e => e != null && e.m_name == env.m_debugEnv);
                snows = forced != null && forced.m_snowBuildup > 0f;
                name = env.m_debugEnv + " (forced)";
            }
            else foreach (BiomeSector sector in s_sectors)
            {
                EnvSetup picked = Pick(env, spell, sector);
                if (picked != null)
                {
                    if (picked.m_snowBuildup > 0f) snows = true;
                    // Names are added once each, tested by substring, for the log and the RPC.
                    if (!name.Contains(picked.m_name)) name += (name.Length > 0 ? ", " : "") + picked.m_name;
                }
            }
            // A small cache: past 16 entries both maps are emptied.
            if (s_spells.Count > 16) { s_spells.Clear(); s_spellEnv.Clear(); }
            if (!isForced) s_spells[spell] = snows;
            s_spellEnv[spell] = name.Length > 0 ? name : "none";
            return snows;
        }

        /// <summary>The game's own pick for this spell in this sector, with the game's random stream untouched.</summary>
        private static EnvSetup Pick(EnvMan env, long spell, BiomeSector sector)
        {
            // Saves Unity's global random state, then seeds it with the spell index, so the
            // weighted pick comes out the same for a spell each time, and puts the state back in
            // finally so other uses of the random stream see no change.
            UnityEngine.Random.State state = UnityEngine.Random.state;
            try
            {
                UnityEngine.Random.InitState((int)spell);
                var candidates = env.GetAvailableEnvironments(sector);
                if (candidates == null || candidates.Count == 0) return null;
                // Reflection call to the game's weighted pick, resolved in Apply.
                return s_select.Invoke(env, new object[] { candidates }) as EnvSetup;
            }
            catch (Exception e)
            {
                // Counted as no snow, and the warning is throttled to one every 300 s.
                Logs.Warn("buildup-pick", "Build-up: the Deep North's weather couldn't be worked out (" + e.GetType().Name + ": " + e.Message + "), so it counts as no snow.", 300f);
                return null;
            }
            finally { UnityEngine.Random.state = state; }
        }

        /// <summary>How long it snowed between from and to in the Deep North sector around this point.
        /// cap: the most weather spells to look at. looked/every: spells checked and the stride used.
        /// period: the length of a weather spell.</summary>
        internal static double SnowfallAt(Vector3 at, double from, double to, double cap, out int looked, out int every, out long period)
        {
            // The out values are set before any early return.
            looked = 0;
            every = 1;
            period = 0;
            EnvMan env = EnvMan.instance;
            if (env == null || to <= from) return 0.0;
            period = Math.Max(1L, env.m_environmentDuration);
            BiomeSector sector = NorthSector(at);
            // Each sector gets its own cache, made on first use.
            if (!s_catchSpells.TryGetValue(sector, out Dictionary<long, bool> known)) s_catchSpells[sector] = known = new Dictionary<long, bool>();
            // Cleared in full once it passes 4096 spells.
            if (known.Count > 4096) known.Clear();
            // RefillMath walks the spells between from and to up to cap and reports how many it
            // looked at and the stride.
            return RefillMath.SnowSince(from, to, period, spell => SnowsIn(env, spell, sector, known), cap, out looked, out every);
        }

        /// <summary>The Deep North sector the spot stands in, or a plain Deep North sector when there is none.</summary>
        private static BiomeSector NorthSector(Vector3 p)
        {
            // Same Deep North tests as AddSector, with the shared plain sector as fallback.
            WorldGenerator wg = WorldGenerator.instance;
            if (wg != null && WorldGenerator.IsDeepnorth(p.x, p.z) && wg.GetBiome(p) == Heightmap.Biome.DeepNorth)
            {
                BiomeSector s = wg.GetBiomeSector(p);
                if (s != null && s.Biome == Heightmap.Biome.DeepNorth) return s;
            }
            if (s_plainNorth == null) s_plainNorth = new BiomeSector(null, Heightmap.Biome.DeepNorth);
            return s_plainNorth;
        }

        /// <summary>True when the game picks snow from this weather spell in that Deep North sector.</summary>
        private static bool SnowsIn(EnvMan env, long spell, BiomeSector sector, Dictionary<long, bool> known)
        {
            // A forced environment decides alone and isn't cached, the same as in SpellSnows.
            if (!string.IsNullOrEmpty(env.m_debugEnv))
            {
                EnvSetup forced = env.m_environments.FirstOrDefault(e => e != null && e.m_name == env.m_debugEnv);
                return forced != null && forced.m_snowBuildup > 0f;
            }
            if (known.TryGetValue(spell, out bool hit)) return hit;
            EnvSetup picked = Pick(env, spell, sector);
            bool snows = picked != null && picked.m_snowBuildup > 0f;
            known[spell] = snows;
            return snows;
        }

        /// <summary>Sets step and value, saves them, refreshes the Deep North terrain (every step) and tells everybody.</summary>
        private static void Publish(bool force, string why)
        {
            // crossed is taken before SetLevel overwrites s_level.
            int level = BuildupMath.Level(s_amount);
            bool crossed = level != s_level;
            SetLevel(level, why);
            s_lastPublish = Time.realtimeSinceStartup;
            // Repaints on a new step or on a forced publish (world loaded, cheat set).
            if (crossed || force) SnowDepth.Invalidate("build-up " + Snow.F(s_amount * 100f, "0.#") + " %");
            // Saves now and restarts the save timer, so HostTick doesn't write the same value
            // again right away.
            if (s_zdo != null) { s_zdo.Set(AmountKey, s_amount); s_lastSave = s_lastPublish; }
            // Every client gets the amount at once.
            Send(0L);
            if (crossed)
                Logs.Info("buildup-step", "Build-up: " + Snow.F(s_amount * 100f, "0.#") + " % (" + why + "): the untouched snow is now " + SnowDepth.Describe()
                    + "; every game repaints its loaded Deep North terrain.", 60f);
        }

        private static void Report()
        {
            // Set first, so a failure isn't tried again on every tick; only a season change clears
            // it.
            s_reported = true;
            EnvMan env = EnvMan.instance;
            try
            {
                if (s_plainNorth == null) s_plainNorth = new BiomeSector(null, Heightmap.Biome.DeepNorth);
                var candidates = env.GetAvailableEnvironments(s_plainNorth);
                if (candidates == null || candidates.Count == 0)
                {
                    Logs.Warn("buildup-noenv", "Build-up: the game has no weather list for the Deep North, so it never counts as snowing there.", 1000000000f);
                    return;
                }
                var parts = new List<string>();
                var weights = new float[candidates.Count];
                var snows = new bool[candidates.Count];
                for (int i = 0; i < candidates.Count; i++)
                {
                    EnvEntry entry = candidates[i];
                    if (entry == null) continue;
                    bool replaced = entry.m_ashlandsOverride || entry.m_deepnorthOverride;
                    // Override entries get weight 0 in the share, but they are still listed.
                    weights[i] = replaced ? 0f : entry.m_weight; // an override stands instead
                    snows[i] = entry.m_env != null && entry.m_env.m_snowBuildup > 0f;
                    parts.Add((entry.m_env != null ? entry.m_env.m_name : entry.m_environment) + " " + Snow.F(entry.m_weight, "0.##") + (replaced ? " (override)" : "")
                        + (snows[i] ? " (snow " + Snow.F(entry.m_env.m_snowBuildup, "0.##") + ")" : " (no snow)"));
                }
                // BuildupMath turns the weights and snow flags into the share of spells that snow.
                float share = BuildupMath.SnowShare(weights, snows);
                // Hours of play for the Days setting at that share; 0 share gives infinity, shown
                // as forever.
                float hours = BuildupMath.PlayHours(Days.Value, env.m_dayLengthSec, share);
                Logs.Always("Build-up: the Deep North's weather (the game's list" + (OtherMods.Has("RustyMods.Seasonality") ? ", after Seasonality" + (s_season != null ? ", " + s_season : "") : "") + "): "
                    + string.Join(", ", parts.ToArray()) + ". It snows in " + Snow.F(share * 100f, "0") + " % of the "
                    + Snow.F(env.m_environmentDuration / 60f, "0.#") + "-minute weather spells, so " + Snow.F(Days.Value, "0.#") + " days of snowfall ("
                    + Snow.F(FullSeconds() / 3600f, "0.#") + " h) take about " + (float.IsInfinity(hours) ? "forever (it never snows there)" : Snow.F(hours, "0.#") + " h of play") + " (day " + env.m_dayLengthSec + " s)"
                    + (s_season != null ? " without seasons; " + YearText(share, env.m_dayLengthSec) : "") + ".");
            }
            catch (Exception e) { Logs.Warn("buildup-report", "Build-up: reading the Deep North's weather failed: " + e.Message, 1000000000f); }
        }

        /// <summary>
        /// Net change per year as a fraction of full. Example: 0.25 means full after 1 / 0.25 = 4
        /// years; seasons of 10 days each with an 1800 s day make a year of 40 × 1800 / 3600 = 20
        /// h, so about 80 h of play.
        /// </summary>
        private static string YearText(float share, float dayLengthSec)
        {
            float[] days = SeasonDays(s_durations, dayLengthSec);
            if (days == null) return "with seasons: " + SeasonsText();
            float change = BuildupMath.YearChange(days, Factors(), share, Days.Value, MeltDays.Value);
            float year = days.Sum() * dayLengthSec / 3600f;
            return "with Seasonality's seasons (winter " + Snow.F(days[0], "0.#") + ", fall " + Snow.F(days[1], "0.#")
                + ", spring " + Snow.F(days[2], "0.#") + ", summer " + Snow.F(days[3], "0.#") + " in-game days, a year " + Snow.F(year, "0.#") + " h of play) and " + SeasonsText()
                + ": about " + (change >= 0f ? "+" : "") + Snow.F(change * 100f, "0") + " % of full a year, " + (change > 0.0001f ? "so full after about " + Snow.F(1f / change, "0.#") + " years (" + Snow.F(year / change, "0") + " h of play)" : "so it never gets full (summer melts at least what the rest of the year builds up)");
        }

        /// <summary>One line a minute: build-up, season, weather, terrain, roofs, trees, changed ground and banks.</summary>
        private static void Summary()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextSummary) return;
            // Counters are taken once a minute of real time, whether or not a line is written.
            s_nextSummary = now + 60f;
            // The amount at the start of this minute becomes the base for the next one.
            float startedWith = s_minStart;
            s_minStart = s_amount;
            float minute = s_minSnow;
            s_minSnow = 0f;
            float melted = s_minMelt;
            s_minMelt = 0f;
            // These take and reset the other parts' minute counters even on minutes when no line
            // is written.
            string terrain = SnowDepth.TakeMinute();
            string roofs = UnderRoof.TakeMinute();
            string built = SnowRefill.TakeBuildupMinute();
            string banks = SnowPush.TakeBankMinute();
            string trees = TreeWells.TakeMinute();
            // startedWith below 0 is the first minute after a reset, with nothing to compare to
            // yet.
            if (ZNet.instance == null || SnowDepth.On == null || !SnowDepth.On.Value || startedWith < 0f) return; // no game, Deep snow off, or nothing counted yet
            bool moved = Math.Abs(s_amount - startedWith) > 1e-6f;
            // A quiet minute with no change, no snow and no terrain work writes no line.
            if (!moved && minute <= 0f && terrain.StartsWith("no ", StringComparison.Ordinal) && built.StartsWith("none", StringComparison.Ordinal) && !s_snowing) return;
            bool server = ZNet.instance.IsServer();
            Logs.Info("buildup-minute", "Build-up: " + Snow.F(s_amount * 100f, "0.0") + " %"
                + (moved ? " (" + (s_amount >= startedWith ? "+" : "") + Snow.F((s_amount - startedWith) * 100f, "0.0") + " in the last minute)" : "")
                + "; season " + SeasonNow() + (melted > 0f ? " (" + Snow.F(melted * 100f, "0.00") + " % melted)" : "")
                + "; weather " + (s_snowing ? "snowing" : "not snowing") + " ('" + s_env + "')"
                + (server ? ", " + Snow.F(minute / 60f, "0.0") + " min of snowfall counted" : ", the host's")
                + "; untouched snow " + SnowDepth.Describe()
                + "; " + terrain + "; roofs: " + roofs + "; trees: " + trees + "; changed ground: " + built + "; banks: " + banks + ".", 50f);
        }

        internal static IEnumerable<string> Status()
        {
            // Config overview line for the status panel.
            yield return "build-up " + Snow.F(s_amount * 100f, "0.#") + " % (" + Snow.F(Days.Value, "0.#") + " days of snowfall to full, "
                + (RoofRule ? "none under roofs, snow under roof edges " + Snow.M(RoofEdge.Value) : "under roofs too (No build-up under roofs off)")
                + ", trodden ground " + Snow.OnOff(Trodden.Value) + ", season " + SeasonNow() + ", tree wells " + TreeWells.Describe()
                + ", lower old snow from 1.0.0 " + Snow.OnOff(LowerOld.Value) + ")";
            yield return "Build-up: " + Describe() + "; " + (s_known ? "" : "not known yet; ")
                + (s_snowing ? "it snows in the Deep North ('" + s_env + "')" : "no snow falls in the Deep North ('" + s_env + "')")
                + "; season " + SeasonNow() + " (" + SeasonsText() + ")"
                + "; " + UnderRoof.Describe() + "; 'snowday buildup' shows more.";
            yield return TreeWells.Status() + ".";
            Player me = Player.m_localPlayer;
            // Only with a local player, since the roof test needs a position.
            if (me != null) yield return "Build-up where you stand: " + UnderRoof.Here(me.transform.position);
        }

        internal static IEnumerable<string> Command(string arg)
        {
            var lines = new List<string>();
            // Days still null means Bind never ran.
            if (Days == null) { lines.Add("Build-up: not running (it could not be set up; the log says why)."); return lines; }
            // The optional argument is applied first, so the report below shows the new value.
            if (!string.IsNullOrEmpty(arg)) lines.AddRange(Set(arg));
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            float fullSeconds = BuildupMath.FullSeconds(Days.Value, EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f);
            // Snowfall still needed at a factor of 1. Example: amount 0.4 with 54000 s to full
            // leaves 0.6 × 54000 = 32400 s, shown as 540 min.
            float leftFullSeconds = (1f - s_amount) * fullSeconds;
            lines.Add("Build-up: " + Snow.F(s_amount * 100f, "0.0") + " % of the way from the game's own snow to Snow height " + Snow.M(SnowDepth.Height.Value)
                + " (the terrain shows step " + s_level + " of " + 50 + "); " + Snow.F(Days.Value, "0.#")
                + " in-game days of snowfall in all, " + Snow.F(leftFullSeconds / 60f, "0") + " min of snowfall to go" + (s_season != null ? " at the season's speed x1 (now x" + Snow.F(SeasonFactorNow, "0.##") + ")" : "")
                + (SnowDepth.On.Value ? "" : "; Deep snow is off, so the game's own snow shows and nothing builds up") + ".");
            lines.Add("Season: " + SeasonNow() + " (" + SeasonsText() + ")" + (s_season != null ? "; summer melt so far this session " + Snow.F((float)s_totalMelt * 100f, "0.#") + " %" : "") + ".");
            lines.Add("Weather: " + (s_snowing ? "it snows in the Deep North" : "no snow falls in the Deep North") + " ('" + s_env + "')"
                + (server ? "; snowfall counted this session " + Snow.F((float)(s_totalSnow / 60d), "0.0") + " min" : s_known ? "; the host's game counts it" : "; the host hasn't answered yet")
                + (EnvMan.instance != null ? "; your weather here '" + (EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "?") + "' (snow buildup " + Snow.F(EnvMan.instance.GetSnowBuildup(), "0.00") + ")" : "") + ".");
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                Vector3 pos = me.transform.position;
                float g = Snow.GAt(pos);
                lines.Add("Snow here: " + Snow.M(SnowMath.HeightOfG(g)) + "; the game's own here " + Snow.M(SnowMath.HeightOfG(SnowDepth.GameG(pos))) + (Snow.DeepSnowHere(pos) ? "" : " (not the Deep North)") + ".");
                lines.Add("Roof here: " + UnderRoof.Here(pos));
                lines.Add("Trees here: " + TreeWells.Here(pos) + ".");
            }
            lines.Add("Under roofs: " + UnderRoof.Describe() + ". " + TreeWells.Status() + ". Terrain: " + SnowDepth.StaleCount() + " loaded pieces still to repaint.");
            lines.Add(SnowRefill.OldStatus());
            // A client only mirrors the host's amount.
            if (!server) lines.Add("Only the host's game keeps the build-up; 'snowday buildup <0-1>' (with devcommands) works there.");
            return lines;
        }

        private static IEnumerable<string> Set(string arg)
        {
            // Only with devcommands on, only on the host, and only with a number.
            if (!Terminal.m_cheat) return new[] { "snowday buildup <0-1> is a cheat: switch on devcommands first." };
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return new[] { "snowday buildup <0-1> works on the host's game only (it keeps the build-up)." };
            // Parsed with the invariant culture after a trailing % is trimmed, so "40%", "40" and
            // "0.4" all read as numbers.
            if (!float.TryParse(arg.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                return new[] { "snowday buildup: '" + arg + "' isn't a number (0 to 1, or 0% to 100%)." };
            // Any "%" or a value above 1 is taken as percent: "40" and "40%" both give 0.4, "1"
            // stays full, "1%" gives 0.01.
            if (arg.Contains("%") || value > 1f) value /= 100f;
            float was = s_amount;
            s_amount = BuildupMath.Clamp01(value);
            // Forced, so every game repaints even when the step stays the same.
            Publish(true, "set with snowday buildup");
            Logs.Always("Build-up: set from " + Snow.F(was * 100f, "0.#") + " % to " + Snow.F(s_amount * 100f, "0.#") + " % with 'snowday buildup' (cheat).");
            // Same jump rule as SetLevel, used only to choose the message.
            bool jump = Math.Abs(BuildupMath.Level(s_amount) - BuildupMath.Level(was)) > JumpSteps;
            return new[] { "Build-up set to " + Snow.F(s_amount * 100f, "0.#") + " % (was " + Snow.F(was * 100f, "0.#") + " %); every game repaints its Deep North terrain now."
                + (jump ? " A jump of more than 10 % leaves trails and shovelled spots as they are (set it in smaller steps to see them follow)."
                        : " Trails and shovelled spots under open sky follow (they keep it if you set it lower again).") };
        }

        /// <summary>
        /// Reflected Seasonality entry and its season lengths, found by SeasonTick.
        /// </summary>
        private static ConfigEntryBase s_seasonEntry;
        private static object s_durations;
        private static bool s_seasonGaveUp;
        private static int s_seasonTries;
        private static float s_seasonLookAt;
        private static string s_season;
        private static float s_minMelt;
        private static double s_totalMelt;
        private static float s_amount;
        private static bool s_known;
        private static bool s_snowing;
        private static float s_weatherIn;
        private static float s_askAt;
        /// <summary>
        /// ZNet this state belongs to; Tick compares it to spot a new world.
        /// </summary>
        private static ZNet s_world;
        private static GameObject s_prefab;
        /// <summary>
        /// The world object holding the saved amount, null until Search has finished.
        /// </summary>
        private static ZDO s_zdo;
        private static bool s_searchDone;
        private static int s_searchAt;
        /// <summary>
        /// The game's weighted environment pick, resolved once in Apply.
        /// </summary>
        private static MethodInfo s_select;
        private static BiomeSector s_plainNorth;
        /// <summary>
        /// Combined hash of the last sector set; a change clears the spell caches.
        /// </summary>
        private static int s_sectorSig;
        private static bool s_reported;
        private static float s_minSnow;
        private static float s_nextSummary;
        private static double s_totalSnow;

        private static readonly string[] SeasonNames = { "winter", "fall", "spring", "summer" };
        private static string s_env = "?";
        private static float s_lastPublish = -1000000000f;
        private static float s_lastSave = -1000000000f;
        private static double s_lastT = -1.0;
        // the world's data lookup
        private static readonly List<ZDO> s_found = new List<ZDO>();
        // per weather spell: whether it snows, and the environments picked
        private static readonly Dictionary<long, bool> s_spells = new Dictionary<long, bool>();
        private static readonly Dictionary<long, string> s_spellEnv = new Dictionary<long, string>();
        private static readonly List<BiomeSector> s_sectors = new List<BiomeSector>();
        /// <summary>
        /// -1 until Summary takes its first reading after a reset.
        /// </summary>
        private static float s_minStart = -1f;
        // the catch-up count: per Deep North sector, spell to snows, limited to 4096 entries
        private static readonly Dictionary<BiomeSector, Dictionary<long, bool>> s_catchSpells = new Dictionary<BiomeSector, Dictionary<long, bool>>();
    }
}
