using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// Snowshoes: an item made from a cheap recipe at the workbench, worn in the legs slot instead of
    /// trousers. Armour 2 (like the game's leather trousers), their look kept, repaired at a workbench.
    /// In the Deep North they hold the player on top of the deep snow, at a speed of their own, leaving
    /// light footprints and wearing out with the distance walked. The item is made from the game's
    /// trousers at start, its recipe is set once the items are registered and whenever the setting
    /// changes, and it can't be made while Snowshoes is switched off.
    /// </summary>
    internal static class Snowshoes
    {
        /// <summary>The config section.</summary>
        internal const string Section = "1 - Deep snow";

        /// <summary>What the item is called (prefab name and translation key).</summary>
        internal const string PrefabName = "sylero_sd_Snowshoes";
        internal const string NameToken = "$item_sylero_sd_snowshoes";
        internal const string DescriptionToken = "$item_sylero_sd_snowshoes_description";

        /// <summary>The armour they add while worn (the game's leather trousers add 2).</summary>
        internal const float Armour = 2f;

        /// <summary>How heavy they are (the game's knee-high boots are 3).</summary>
        internal const float Weight = 3f;

        /// <summary>What a pair costs at the workbench: kept when a recipe fails to read, shown when reset.</summary>
        internal const string DefaultRecipe = "Wood:4,LeatherScraps:4";

        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<bool> WalkOnTop;
        internal static ConfigEntry<string> RecipeText;
        internal static ConfigEntry<float> SpeedPercent;
        internal static ConfigEntry<float> TrailDepth;
        internal static ConfigEntry<float> WearKm;
        internal static ConfigEntry<bool> Frames;

        /// <summary>The item, once it has been made; null while it isn't there.</summary>
        internal static GameObject Prefab;
        internal static int PrefabHash;

        /// <summary>The item, so its recipe can be set once its workbench piece exists.</summary>
        private static CustomItem s_item;
        private static string s_recipeRules = "";

        /// <summary>The footprint ops, one per footprint depth.</summary>
        private static readonly GameObject[] s_stepOps = new GameObject[ShoeMath.StepDepths.Length];

        /// <summary>Whether the player is standing on top of the snow with the snowshoes on.</summary>
        private static bool s_onTop;

        /// <summary>Their position when the mod's update last ran, to measure how far they moved.</summary>
        private static Vector3 s_lastPos;
        private static bool s_havePos;

        /// <summary>The distance walked since the last footprint, when the player got on top and how far they walked there, and when the next footprint may come.</summary>
        private static float s_stepWalked;
        private static float s_topSince;
        private static float s_topWalked;
        private static float s_nextStepAt;

        /// <summary>The world the state above belongs to.</summary>
        private static ZNet s_world;

        /// <summary>The player whose walk is being worked out on the snowshoes' floor, to set their speed.</summary>
        private static Character s_slow;

        /// <summary>A landing on the floor: the game's deep-snow walk object, held back while it lands.</summary>
        private static GameObject s_landObj;
        private static Character s_lander;

        /// <summary>The last minute, for the summary in the log.</summary>
        private static float s_minTop;
        private static float s_minWalked;
        private static float s_minLift;
        private static float s_nextSummary;
        private static int s_minSteps;
        private static int s_minStepSkipped;
        private static int s_minLandings;
        private static int s_minSlowed;
        private static int s_minShovel;

        /// <summary>The session, for the status.</summary>
        private static long s_totalSteps;
        private static long s_totalLandings;
        private static long s_totalStarts;
        private static float s_totalWalked;
        private static float s_mostLift;

        /// <summary>Whether the snowshoes have already warned they are worn out.</summary>
        private static bool s_wornOutTold;

        /// <summary>Why the snowshoes aren't holding the player up, or empty.</summary>
        private static string s_why = "";

        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind(Section, "Snowshoes", true, SnowDayPlugin.Host(
                "Snowshoes can be made at a workbench (level 1, see Snowshoe recipe) and are worn in the "
                + "legs slot instead of trousers. In the Deep North they hold you on top of the deep snow "
                + "(see Snowshoes walk on top). They are leg armour of their own: armour 2"
                + " (like the game's leather trousers), the leather trousers' look, repaired at a workbench. "
                + "Off: they can't be made any more, and snowshoes already made are plain leg armour (you "
                + "wade as without them)."));
            WalkOnTop = cfg.Bind(Section, "Snowshoes walk on top", true, SnowDayPlugin.Host(
                "Wearing snowshoes in the Deep North you walk on top of the deep snow instead of wading "
                + "through it: the snow doesn't slow you (only Snowshoe speed % does), you don't sink, you "
                + "dig no trail (only light footprints, see Snowshoe trail depth) and push no snow aside into "
                + "banks. Running, sneaking and jumping work as on the ground. Only on foot: not while riding "
                + "(the mount wades as before), sitting, swimming or flying. A building piece or solid snow "
                + "under the snow still holds you as before: you stand on a floor buried in the snow, not on "
                + "the snow above it. Where you are deeper in the snow than its top (you put them on in deep "
                + "snow, or step up out of a trail or a shovelled yard), the snow takes you up as you walk, "
                + "never steeper than a 45 degree slope. Each player's own game holds them up; other players "
                + "see them on top. Off: snowshoes are plain leg armour."));
            RecipeText = cfg.Bind(Section, "Snowshoe recipe", DefaultRecipe, SnowDayPlugin.Host(
                "What a pair of snowshoes costs at a workbench (level 1): item names as the game knows them "
                + "(prefab names, as in spawn commands) with amounts, separated by commas. The default, "
                + DefaultRecipe + ", is a frame of bent wood laced with leather: cheap, so both of you can "
                + "make a pair as soon as you reach the deep snow. Names the game doesn't know are left out "
                + "and named in the log (if none is left, snowshoes can't be made); empty: free."));
            SpeedPercent = cfg.Bind(Section, "Snowshoe speed %", 90f, SnowDayPlugin.Host(
                "How fast you go on top of deep snow wearing snowshoes, as a share of your speed on bare "
                + "ground: walking, running and sneaking alike. 100 = as fast as on bare ground. Off the "
                + "snow (on the ground, on floors) snowshoes don't change your speed.", new AcceptableValueRange<float>(10f, 150f)));
            TrailDepth = cfg.Bind(Section, "Snowshoe trail depth", 0.1f, SnowDayPlugin.Host(
                "Snowshoes leave light footprints in deep snow: a shallow dent about this many metres deep "
                + "(in steps of 5 cm) where you walk. Walking the same way again and again never makes them "
                + "more than about twice that deep below the untouched snow, so they never dig a path. "
                + "Other players see them too, and the snow fills them back in while it snows (see Refill). "
                + "0: no footprints.", new AcceptableValueRange<float>(0f, 0.3f)));
            WearKm = cfg.Bind(Section, "Snowshoe wear", 5f, SnowDayPlugin.Host(
                "Snowshoes wear out as you walk on top of deep snow: this many kilometres from new to worn "
                + "out (the world's durability setting counts too). Worn out, they no longer hold you up "
                + "until you repair them at a workbench. Hits wear them like any leg armour. 0: walking "
                + "never wears them.", new AcceptableValueRange<float>(0f, 100f)));
            Frames = cfg.Bind(Section, "Snowshoe frames on feet", true, SnowDayPlugin.Mine(
                "Draws a snowshoe frame (bent wood laced with leather) under each foot of every player wearing "
                + "snowshoes, on your screen. Off: only the snowshoes' trousers show (the game's leather "
                + "trousers' look)."));
            On.SettingChanged += (s, e) => { ApplyRecipe("Snowshoes changed"); Logs.Always("Snowshoes: " + (On.Value ? "on" : "off (can't be made, worn ones are plain leg armour)") + "."); };
            WalkOnTop.SettingChanged += (s, e) => Logs.Always("Snowshoes: walking on top of deep snow " + Snow.OnOff(WalkOnTop.Value) + ".");
            RecipeText.SettingChanged += (s, e) => ApplyRecipe("Snowshoe recipe changed");
            SpeedPercent.SettingChanged += (s, e) => Logs.Always("Snowshoes: speed on top of the snow " + Snow.F(SpeedPercent.Value, "0") + " % of bare ground.");
            TrailDepth.SettingChanged += (s, e) => Logs.Always("Snowshoes: footprints " + StepText() + ".");
            WearKm.SettingChanged += (s, e) => Logs.Always("Snowshoes: " + WearText() + ".");
            Frames.SettingChanged += (s, e) => ShoeLook.Refresh();
        }

        internal static void Apply(Harmony h)
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string lang = "English";
            loc.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { NameToken.TrimStart('$'), "Snowshoes" },
                { DescriptionToken.TrimStart('$'), "Frames of bent wood laced with leather, worn on the feet in "
                    + "place of trousers. In the deep snow of the Deep North they hold you up on top of the "
                    + "snow instead of letting you wade through it." }
            });

            PrefabManager.OnVanillaPrefabsAvailable += Make;
            ItemManager.OnItemsRegistered += Registered;

            h.PatchAll(typeof(Snowshoes));
            try { h.PatchAll(typeof(ShoeTooltip)); }
            catch (Exception e) { Logs.Warn("shoe-tooltip", "Snowshoes: the tooltip lines couldn't be added ("
                + e.Message + "); the item's description still says what they do."); }
            try { h.PatchAll(typeof(ShoeFloor)); }
            catch (Exception e) { Logs.Warn("shoe-nav", "Snowshoes: the creatures' navmesh guard couldn't be "
                + "set up (" + e.Message + "); if their navmesh is built from the blocker layer, they may plan "
                + "paths over the snowshoes' floor."); }
            try { h.PatchAll(typeof(ShoeLook)); }
            catch (Exception e) { Logs.Warn("shoe-frames", "Snowshoes: the frames on the feet couldn't be set up ("
                + e.Message + "); snowshoes show as trousers only."); }
        }

        /// <summary>The game's trousers the snowshoes are copied from, the first one found.</summary>
        private static readonly string[] Bases = { "ArmorLeatherLegs", "ArmorRagsLegs", "ArmorTrollLeatherLegs" };

        /// <summary>
        /// Copies the game's leather trousers into the snowshoes. The copy is a new kind of item: its
        /// look (model, icon, everything else) is the trousers' own.
        /// </summary>
        private static void Make()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Make;
            MakeOps();

            try
            {
                string from = Bases.FirstOrDefault(n =>
                {
                    GameObject p = PrefabManager.Instance.GetPrefab(n);
                    ItemDrop i = p != null ? p.GetComponent<ItemDrop>() : null;
                    return i != null && i.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs;
                });
                if (from == null)
                {
                    Logs.Warn("shoe-item", "Snowshoes: none of the game's trousers (" + string.Join(", ", Bases)
                        + ") was found, so there are no snowshoes.");
                    return;
                }

                ItemConfig cfg = new ItemConfig
                {
                    Name = NameToken,
                    Description = DescriptionToken,
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 1,
                    Amount = 1,
                    Weight = Weight,
                    // A placeholder: set again once the items are registered.
                    Requirements = StartRequirements()
                };
                Sprite icon = LoadIcon("snowshoes.png");
                if (icon != null) cfg.Icons = new[] { icon };

                s_item = new CustomItem(PrefabName, from, cfg);
                ItemDrop d = s_item.ItemDrop;
                if (d == null)
                {
                    Logs.Warn("shoe-item", "Snowshoes: the copy of " + from + " has no ItemDrop, so there are no snowshoes.");
                    return;
                }

                ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
                string was = "armour " + Snow.F(s.m_armor, "0.#") + " +" + Snow.F(s.m_armorPerLevel, "0.#") + " a level, "
                    + s.m_maxQuality + " levels, weight " + Snow.F(s.m_weight, "0.#")
                    + (string.IsNullOrEmpty(s.m_setName) ? "" : ", set " + s.m_setName)
                    + (s.m_equipStatusEffect != null ? ", effect " + s.m_equipStatusEffect.name : "")
                    + (s.m_movementModifier != 0f ? ", movement " + Snow.F(s.m_movementModifier * 100f, "0") + " %" : "");

                // Legs of their own: armour 2, the leather trousers' look, repaired at a workbench; no
                // effects of the trousers'.
                s.m_itemType = ItemDrop.ItemData.ItemType.Legs;
                s.m_armor = Armour;
                s.m_armorPerLevel = 0f;
                s.m_maxQuality = 1;
                s.m_durabilityPerLevel = 0f;
                s.m_useDurability = true;
                s.m_canBeReparied = true;
                s.m_movementModifier = 0f;
                s.m_setName = "";
                s.m_setSize = 0;
                s.m_setStatusEffect = null;
                s.m_equipStatusEffect = null;
                s.m_damageModifiers = new List<HitData.DamageModPair>();
                s.m_teleportable = true;
                s.m_weight = Weight;

                ItemManager.Instance.AddItem(s_item);
                Prefab = s_item.ItemPrefab;
                PrefabHash = Prefab.name.GetStableHashCode();
                MadeFrom = from;
                Logs.Always("Snowshoes: item " + PrefabName + " made from the game's " + from + " (its look kept), legs slot, armour "
                    + Snow.F(Armour, "0") + ", durability " + Snow.F(s.m_maxDurability, "0") + ", weight "
                    + Snow.F(Weight, "0.#") + ", icon " + (icon != null ? "snowshoes.png" : "the trousers'")
                    + "; made at a workbench (level 1), repaired there (the game's " + from + ": " + was + ").");
            }
            catch (Exception e) { Logs.Warn("shoe-item", "Snowshoes: making the item failed, so there are no snowshoes: " + e); }
        }

        /// <summary>The recipe to start with, in case the item is made before the recipe can be set (it is set at once as soon as the items are registered).</summary>
        private static RequirementConfig[] StartRequirements()
        {
            List<KeyValuePair<string, int>> cost = SnowmanMath.ParseCost(RecipeText.Value, null);
            if (cost.Count == 0) cost = SnowmanMath.ParseCost(DefaultRecipe, null);
            return cost.Select(e => new RequirementConfig { Item = e.Key, Amount = e.Value, AmountPerLevel = 0, Recover = true }).ToArray();
        }

        /// <summary>Once the items exist: set the recipe, and again whenever the recipe setting changes.</summary>
        private static void Registered()
        {
            EnsureOps();
            ApplyRecipe("items registered");
        }

        /// <summary>
        /// Sets the item's workbench recipe from the setting, if the workbench piece exists (before that,
        /// the start recipe applies, from the item's own config).
        /// </summary>
        internal static void ApplyRecipe(string why)
        {
            try
            {
                Recipe r = s_item?.Recipe?.Recipe;
                if (r == null || ObjectDB.instance == null) return; // the workbench piece isn't there yet: Registered() will call this again

                List<string> left = new List<string>();
                List<KeyValuePair<string, int>> cost = SnowmanMath.ParseCost(RecipeText.Value, left);
                if (cost.Count == 0 && left.Count > 0) cost = SnowmanMath.ParseCost(DefaultRecipe, null); // a recipe that fails to read keeps the default
                List<Piece.Requirement> built = new List<Piece.Requirement>();
                foreach (KeyValuePair<string, int> e in cost)
                {
                    ItemDrop item = SnowmanFaces.Item(e.Key);
                    if (item == null) { left.Add("'" + e.Key + "' (no such item)"); continue; } // the log says which name is wrong
                    built.Add(new Piece.Requirement { m_resItem = item, m_amount = e.Value, m_amountPerLevel = 0, m_recover = true });
                }
                ShoeMath.RecipeState state = ShoeMath.RecipeOf(RecipeText.Value, built.Count);
                r.m_resources = built.ToArray();
                r.m_enabled = On.Value && state != ShoeMath.RecipeState.Broken; // Broken: only unknown items, which never exist: hide it rather than let it cost nothing
                string rules = !On.Value
                    ? "can't be made (Snowshoes is off)"
                    : state == ShoeMath.RecipeState.Broken
                        ? "can't be made: none of the items in Snowshoe recipe is known (" + RecipeText.Value + ")"
                        : "made at a workbench (level 1) from " + (built.Count == 0 ? "nothing (free)"
                            : SnowmanMath.CostText(cost.Where(e => SnowmanFaces.Item(e.Key) != null).ToList(), SnowmanFaces.Shown));
                if (left.Count > 0) rules += "; left out of Snowshoe recipe: " + string.Join(", ", left);
                if (rules == s_recipeRules) return;
                s_recipeRules = rules;
                if (state == ShoeMath.RecipeState.Broken || left.Count > 0)
                    Logs.Warn("shoe-recipe", "Snowshoes: " + rules + " (" + why + ").", 10f);
                else Logs.Always("Snowshoes: " + rules + " (" + why + ").");
            }
            catch (Exception e) { Logs.Warn("shoe-recipe", "Snowshoes: setting the recipe failed: " + e.Message, 60f); }
        }

        // ------------------------------------------------------------------------------------------ the footprints

        /// <summary>
        /// One snow operation per footprint depth, made once, kept under an inactive holder: paints the
        /// snow down by that depth.
        /// </summary>
        private static void MakeOps()
        {
            try
            {
                GameObject holder = new GameObject("sylero_sd_shoe_step_holder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                for (int i = 0; i < ShoeMath.StepDepths.Length; i++)
                {
                    GameObject go = new GameObject(ShoeMath.StepName(i));
                    go.transform.SetParent(holder.transform, false);
                    TerrainOp t = go.AddComponent<TerrainOp>();
                    t.m_settings = new TerrainOp.Settings
                    {
                        m_level = false, m_raise = false, m_smooth = false, m_paintCleared = true,
                        m_paintHeightCheck = false, m_paintType = TerrainModifier.PaintType.Cultivate,
                        m_paintRadius = ShoeMath.StepRadius, m_paintStrength = ShoeMath.StepStrength(ShoeMath.StepDepths[i]),
                        m_paintExp = ShoeMath.StepExp, m_paintCurve = null, m_rotation = false, m_sides = false,
                        m_addMedianMax = 0f, m_centerMultiplicationFactor = 0f, m_pointMultiplicationFactor = 0f, m_halfOffset = false
                    };
                    t.m_onPlacedEffect = new EffectList();
                    t.m_spawnOnPlaced = null;
                    PrefabManager.Instance.AddPrefab(go);
                    s_stepOps[i] = go;
                }
                Logs.Always("Snowshoes: " + s_stepOps.Length + " footprint snow ops made ("
                    + string.Join(", ", ShoeMath.StepDepths.Select(d => Snow.F(d * 100f, "0") + " cm").ToArray())
                    + " deep, " + Snow.M(ShoeMath.StepRadius) + " round).");
            }
            catch (Exception e)
            {
                Logs.Warn("shoe-ops", "Snowshoes: making the footprint ops failed, so snowshoes leave no footprints: " + e.Message, 1e9f);
            }
        }

        /// <summary>
        /// Adds the footprint ops to ObjectDB's terrain op list and hash lookup where it doesn't know
        /// them yet, so they can be applied. Idempotent; false while ObjectDB or the ops aren't there.
        /// </summary>
        private static bool EnsureOps()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || s_stepOps[0] == null || db.m_terrainOps == null) return false;
            int added = 0;
            foreach (GameObject go in s_stepOps)
            {
                if (go == null) return false;
                if (!db.TryGetTerrainOp(go.name, out _))
                {
                    TerrainOp t = go.GetComponent<TerrainOp>();
                    if (!db.m_terrainOps.Contains(t)) db.m_terrainOps.Add(t);
                    db.m_terrainOpsByHash[db.GetPrefabHash(go)] = t;
                    added++;
                }
            }
            if (added > 0) Logs.Once("shoe-ops-registered", "Snowshoes: " + added + " footprint snow ops added to the game's list (the terrain's owner needs them to apply a footprint).");
            return true;
        }

        private static Sprite LoadIcon(string file)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SnowDay." + file))
                {
                    if (stream == null) { Logs.Warn("shoe-icon", "Snowshoes: " + file + " is missing from the mod, so they show the trousers' picture."); return null; }
                    byte[] data = new byte[stream.Length];
                    int got = 0;
                    while (got < data.Length)
                    {
                        int read = stream.Read(data, got, data.Length - got);
                        if (read <= 0) break;
                        got += read;
                    }
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "sylero_sd_snowshoes_icon" };
                    if (!ImageConversion.LoadImage(tex, data)) return null;
                    return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e) { Logs.Warn("shoe-icon", "Snowshoes: their picture could not be loaded: " + e.Message); return null; }
        }

        // ------------------------------------------------------------------------------------------ the walking

        /// <summary>The item in the game's legs slot.</summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");

        internal static string MadeFrom = "";

        internal static bool IsShoes(ItemDrop.ItemData item) =>
            item != null && item.m_shared != null && item.m_shared.m_name == NameToken;

        /// <summary>The snowshoes a person is wearing, or null.</summary>
        internal static ItemDrop.ItemData Worn(Humanoid h)
        {
            if (h == null) return null;
            ItemDrop.ItemData leg = LegItem(h);
            return IsShoes(leg) ? leg : null;
        }

        /// <summary>Why the snowshoes aren't holding a player up right now, or null when they are.</summary>
        private static string Why(Player p, ItemDrop.ItemData shoes)
        {
            if (!On.Value) return "Snowshoes is off on this server";
            if (!WalkOnTop.Value) return "Snowshoes walk on top is off on this server";
            if (shoes == null) return "not wearing snowshoes";
            if (shoes.m_shared.m_useDurability && shoes.m_durability <= 0f) return "the snowshoes are worn out (repair them at a workbench)";
            if (p.IsDead()) return "dead";
            if (p.IsRiding()) return "riding (the mount wades)";
            if (p.IsAttached()) return "sitting or holding on to something";
            if (p.InWater() || p.IsSwimming()) return "in water";
            if (p.IsDebugFlying()) return "flying (debug)";
            if (p.IsTeleporting() || p.InCutscene() || p.InIntro()) return "teleporting";
            Vector3 at = p.transform.position;
            if (!WorldGenerator.IsDeepnorth(at.x, at.z) && p.GetCurrentBiome() != Heightmap.Biome.DeepNorth) return "outside the Deep North";
            return null;
        }

        /// <summary>
        /// Each frame: keeps the floor under the local player while the snowshoes hold them up, notes
        /// when they get on or off the snow, and wears the snowshoes and leaves footprints as they walk.
        /// </summary>
        internal static void Tick(float dt)
        {
            if (!ReferenceEquals(ZNet.instance, s_world))
            {
                s_world = ZNet.instance;
                ShoeFloor.Forget();
                s_onTop = false;
                s_havePos = false;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                ShoeFloor.Off();
                s_onTop = false;
                s_havePos = false;
                Summary(null);
                return;
            }

            float now = Time.time;
            ItemDrop.ItemData shoes = Worn(player);
            string why = Why(player, shoes);
            if (why == null)
            {
                try
                {
                    if (!ShoeFloor.Keep(player, now))
                        why = ShoeFloor.Col == null ? "there is no floor in this game (see the start of the log)" : "no deep snow within reach";
                }
                catch (Exception e)
                {
                    why = "the floor failed";
                    ShoeFloor.Off();
                    Logs.Warn("shoe-floor-fail", "Snowshoes: making the floor under you failed: " + e.GetType().Name + ": " + e.Message, 30f);
                }
            }
            else ShoeFloor.Off();
            s_why = why ?? "";

            Vector3 pos = player.transform.position;
            Collider ground = player.GetLastGroundCollider();
            bool onTop = why == null && ShoeFloor.Active && ground != null && ground == ShoeFloor.Col;
            if (onTop != s_onTop) Turned(player, onTop, ground, pos, why);
            s_onTop = onTop;

            float moved = 0f;
            if (s_havePos)
            {
                float dx = pos.x - s_lastPos.x;
                float dz = pos.z - s_lastPos.z;
                moved = Mathf.Sqrt(dx * dx + dz * dz);
                if (moved > ShoeMath.MostStep) moved = 0f; // a teleport or a jump in position, not a walk
            }
            s_lastPos = pos;
            s_havePos = true;

            if (onTop)
            {
                s_minTop += dt;
                if (player.IsOnGround() && moved > 0f)
                {
                    s_minWalked += moved;
                    s_topWalked += moved;
                    s_totalWalked += moved;
                    Wear(player, shoes, moved);
                    Footprint(pos, moved, now);
                }
                float lift = pos.y - Snow.GroundAt(pos);
                s_minLift = Math.Max(s_minLift, lift);
                s_mostLift = Math.Max(s_mostLift, lift);
            }
            Summary(shoes);
        }

        /// <summary>Logs getting on top of the snow or off it, and why.</summary>
        private static void Turned(Player p, bool onTop, Collider ground, Vector3 pos, string why)
        {
            if (onTop)
            {
                s_totalStarts++;
                s_topSince = Time.time;
                s_topWalked = 0f;
                float under = Snow.GroundAt(pos);
                Logs.Info("shoe-top", "Snowshoes: on top of the snow at " + Snow.Pos(pos) + ": held " + Snow.M(pos.y - under)
                    + " above the ground (snow there " + Snow.M(Snow.DepthAt(pos)) + " deep, drawn from the paint; "
                    + ShoeFloor.LastBuild + ").", 20f);
                return;
            }
            string because = why ?? (ground == null ? "in the air"
                : "now on " + (ground.GetComponent<Heightmap>() != null
                    ? "the ground (no deep snow there, or a hole for a piece)"
                    : Utils.GetPrefabName(ground.transform.root.gameObject)));
            Logs.Info("shoe-off", "Snowshoes: off the snow at " + Snow.Pos(pos) + " after " + Snow.F(Time.time - s_topSince, "0")
                + " s and " + Snow.M(s_topWalked) + " on top: " + because + ".", 20f);
        }

        /// <summary>Wears the snowshoes by the distance walked on top of the snow, and says once when they are worn out.</summary>
        private static void Wear(Player p, ItemDrop.ItemData shoes, float moved)
        {
            if (shoes == null || !shoes.m_shared.m_useDurability || WearKm.Value <= 0f) return;
            float max = shoes.GetMaxDurability();
            float perMetre = ShoeMath.WearPerMetre(max, WearKm.Value, Game.m_durabilityRate);
            if (perMetre <= 0f || shoes.m_durability <= 0f) return;
            shoes.m_durability = Mathf.Max(0f, shoes.m_durability - perMetre * moved);
            if (shoes.m_durability > 0f) { s_wornOutTold = false; return; }
            if (s_wornOutTold) return;
            s_wornOutTold = true;
            p.Message(MessageHud.MessageType.TopLeft, "Snowshoes worn out: repair them at a workbench", 0, null, false);
            Logs.Info("shoe-worn", "Snowshoes: worn out at " + Snow.Pos(p.transform.position) + " (durability " + Snow.F(max, "0")
                + " lasts " + Snow.F(WearKm.Value, "0.#") + " km on snow; world durability rate " + Snow.F(Game.m_durabilityRate, "0.##")
                + "); they hold you up again once repaired.", 10f);
        }

        /// <summary>Leaves a light footprint every metre or so, where the snow isn't trodden down already.</summary>
        private static void Footprint(Vector3 pos, float moved, float now)
        {
            int i = ShoeMath.StepIndex(TrailDepth.Value);
            if (i < 0) return;
            s_stepWalked += moved;
            if (s_stepWalked < ShoeMath.StepEvery || now < s_nextStepAt) return;
            s_stepWalked = 0f;
            s_nextStepAt = now + 0.2f;
            GameObject op = EnsureOps() ? s_stepOps[i] : null;
            if (op == null) return;
            if (!Snow.DeepSnowHere(pos) || WorldGenerator.instance == null) return;
            float g = Snow.GAt(pos);
            WorldGenerator.instance.GetHeight(pos.x, pos.z, out Color untouched);
            if (!ShoeMath.FootprintDue(g, untouched.g, ShoeMath.StepDepths[i]))
            {
                s_minStepSkipped++;
                return;
            }
            UnityEngine.Object.Instantiate(op, new Vector3(pos.x, Snow.GroundAt(pos), pos.z), Quaternion.identity);
            s_minSteps++;
            s_totalSteps++;
            Logs.Info("shoe-step", "Snowshoes: footprint " + op.name + " at " + Snow.Pos(pos) + " (snow g " + Snow.F(g, "0.00")
                + ", untouched " + Snow.F(untouched.g, "0.00") + ").", 60f);
        }

        // ------------------------------------------------------------------------------------------ the game's patches

        /// <summary>Marks the local player's walk on the snowshoes' floor, so its speed can be set.</summary>
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPrefix]
        private static void BeforeWalking(Character __instance, Collider ___m_lastGroundCollider)
        {
            s_slow = null;
            if (!s_onTop || ShoeFloor.Col == null || !ReferenceEquals(__instance, Player.m_localPlayer)
                || !ReferenceEquals(___m_lastGroundCollider, ShoeFloor.Col)) return;
            s_slow = __instance;
        }

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyFinalizer]
        private static void AfterWalking()
        {
            s_slow = null;
        }

        /// <summary>Sets the speed on top of the snow (Snowshoe speed %).</summary>
        [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement")]
        [HarmonyPostfix]
        private static void SpeedOnSnow(Humanoid __instance, ref float __result)
        {
            if (s_slow == null || !ReferenceEquals(__instance, s_slow)) return;
            __result *= ShoeMath.SpeedFactor(SpeedPercent.Value);
            s_minSlowed++;
        }

        /// <summary>A landing on the snowshoes' floor from a height digs no trail: the game's deep-snow walk object is held back while it lands.</summary>
        [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
        [HarmonyPrefix]
        private static void BeforeLanding(Character __instance, bool ___m_groundContact, Collider ___m_lowestContactCollider, float ___m_maxAirAltitude)
        {
            s_lander = null;
            if (!___m_groundContact || ShoeFloor.Col == null || !ReferenceEquals(___m_lowestContactCollider, ShoeFloor.Col)) return;
            if (___m_maxAirAltitude - __instance.transform.position.y <= 0.8f || __instance.m_deepSnowWalkObj == null) return;
            s_lander = __instance;
            s_landObj = __instance.m_deepSnowWalkObj;
            __instance.m_deepSnowWalkObj = null;
        }

        [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
        [HarmonyFinalizer]
        private static void AfterLanding(Character __instance)
        {
            if (!ReferenceEquals(s_lander, __instance)) return;
            __instance.m_deepSnowWalkObj = s_landObj;
            s_lander = null;
            s_landObj = null;
            s_minLandings++;
            s_totalLandings++;
            Logs.Info("shoe-land", "Snowshoes: landed on top of the snow at " + Snow.Pos(__instance.transform.position) + " without digging a trail.", 30f);
        }

        /// <summary>The shovel's stroke reaches down into the snow the player stands on top of.</summary>
        [HarmonyPatch(typeof(Attack), "GetSnowShovelPoint")]
        [HarmonyPostfix]
        private static void ShovelFromTop(Humanoid ___m_character, ref Vector3 __result)
        {
            if (!s_onTop || ___m_character == null || ShoeFloor.Col == null || !ReferenceEquals(___m_character, Player.m_localPlayer)) return;
            if (!ReferenceEquals(___m_character.GetLastGroundCollider(), ShoeFloor.Col)) return;
            Vector3 at = ___m_character.transform.position;
            float lift = at.y - Snow.GroundAt(at);
            if (lift <= 0.05f) return;
            __result.y -= lift;
            s_minShovel++;
            Logs.Info("shoe-shovel", "Snowshoes: the shovel's stroke at " + Snow.Pos(__result) + " reaches down " + Snow.M(lift) + " into the snow you stand on.", 60f);
        }

        // ------------------------------------------------------------------------------------------ the texts

        internal static string StepText()
        {
            int i = ShoeMath.StepIndex(TrailDepth.Value);
            return i >= 0 ? "light, " + Snow.F(ShoeMath.StepDepths[i] * 100f, "0") + " cm deep" : "none";
        }

        internal static string WearText() =>
            WearKm.Value > 0f ? "wear out after " + Snow.F(WearKm.Value, "0.#") + " km on snow" : "never wear out from walking";

        internal static string TooltipLines()
        {
            if (!On.Value || !WalkOnTop.Value)
                return "\n\n<color=orange>Walking on top of the snow is off on this server</color>: they are only leg armour.";
            return "\n\n<color=orange>On deep snow</color> in the Deep North you walk on top instead of wading, at "
                + Snow.F(SpeedPercent.Value, "0") + " % of your speed, "
                + (ShoeMath.StepIndex(TrailDepth.Value) < 0 ? "leaving no footprints." : "leaving only light footprints.")
                + "\nNot while riding, sitting or swimming. A floor buried in the snow still holds you.\nThey "
                + WearText() + "; repair them at a workbench.";
        }

        /// <summary>Once a minute: what the snowshoes did in the last minute, then the counts start again.</summary>
        private static void Summary(ItemDrop.ItemData shoes)
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextSummary) return;
            bool first = s_nextSummary == 0f;
            s_nextSummary = now + 60f;
            if (!first && (s_minTop > 0f || ShoeFloor.MinBuilds > 0))
            {
                Logs.Info("shoe-minute", "Snowshoes, last minute: on top " + Snow.F(s_minTop, "0") + " s, walked " + Snow.M(s_minWalked)
                    + " on snow (held up to " + Snow.M(s_minLift) + " above the ground), " + s_minSteps + " footprints ("
                    + s_minStepSkipped + " skipped: trodden already or too little snow), " + s_minLandings
                    + " landings without a trail, speed set on " + s_minSlowed + " steps, " + s_minShovel + " shovel strokes reaching down; "
                    + (shoes != null && shoes.m_shared.m_useDurability
                        ? "durability " + Snow.F(shoes.m_durability, "0") + "/" + Snow.F(shoes.GetMaxDurability(), "0") + "; " : "")
                    + "floor made " + ShoeFloor.MinBuilds + " times (" + ShoeFloor.MinCooks + " re-cooked, "
                    + Snow.F(ShoeFloor.MinBuilds > 0 ? (float)(ShoeFloor.MinMs / ShoeFloor.MinBuilds) : 0f, "0.00") + " ms each, most "
                    + Snow.F((float)ShoeFloor.MinMostMs, "0.00") + " ms; " + ShoeFloor.MinBlocked
                    + " times a piece or solid snow left holes, " + ShoeFloor.MinCapped + " times the snow was cut back to a climb).", 50f);
            }
            s_minTop = s_minWalked = s_minLift = 0f;
            s_minSteps = s_minStepSkipped = s_minLandings = s_minSlowed = s_minShovel = 0;
            ShoeFloor.MinBuilds = ShoeFloor.MinCooks = ShoeFloor.MinBlocked = ShoeFloor.MinCapped = 0;
            ShoeFloor.MinMs = ShoeFloor.MinMostMs = 0d;
        }

        /// <summary>The settings, the item, the local player and this session, for the status.</summary>
        internal static IEnumerable<string> Status()
        {
            yield return "snowshoes " + (On.Value ? "on" : "off") + ", walk on top " + Snow.OnOff(WalkOnTop.Value) + " (speed "
                + Snow.F(SpeedPercent.Value, "0") + " %, footprints " + StepText() + ", " + WearText() + "), recipe "
                + (RecipeText.Value.Trim().Length > 0 ? RecipeText.Value.Trim() : "free");
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData shoes = Worn(player);
            yield return "Snowshoes: item " + (Prefab != null ? PrefabName + " from the game's " + MadeFrom : "not made") + "; "
                + (s_recipeRules.Length > 0 ? s_recipeRules : "recipe not set yet") + "; you: "
                + (player == null ? "no player"
                    : shoes == null ? "not wearing them"
                    : "wearing them (durability " + Snow.F(shoes.m_durability, "0") + "/" + Snow.F(shoes.GetMaxDurability(), "0") + "), "
                        + (s_onTop ? "on top of the snow" : "not on top: " + (s_why.Length > 0 ? s_why : "not standing on the snow")))
                + "; floor " + (ShoeFloor.Active ? ShoeFloor.LastBuild : "off") + " (layer: " + ShoeFloor.LayerText + "); this session "
                + s_totalStarts + " times on top, " + Snow.M(s_totalWalked) + " walked on snow, held up to " + Snow.M(s_mostLift)
                + " above the ground, " + s_totalSteps + " footprints, " + s_totalLandings + " landings without a trail, floor made "
                + ShoeFloor.Builds + " times (" + ShoeFloor.Cooks + " re-cooked, " + ShoeFloor.NavHides + " times kept out of a navmesh build).";
        }
    }
}
