/*
 * Starts Snow Day inside the game and wires its parts together. Awake stores the log, binds every
 * part's settings, then patches each part through one shared Harmony instance, and registers the
 * Snow item, the snowman-face hook and the `snowday` console command. Each frame, Update hands the
 * same frame time to the parts in a fixed order and lets Logs tick last. OnDestroy clears the look
 * and removes the patches. Status and Command gather the parts' text lines, which the console
 * command prints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// The plug-in the game's loader starts: binds each part's settings, patches the game, ticks the
    /// parts every frame and answers the `snowday` console command.
    /// </summary>
    [BepInPlugin(Guid, "Snow Day", Version)]
    [BepInDependency("com.jotunn.jotunn")]
    [SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
    public class SnowDayPlugin : BaseUnityPlugin
    {
        public const string Guid = "sylero.SnowDay";
        internal const string Version = "1.1.0";

        internal static ManualLogSource Log;

        private Harmony m_harmony;
        /// <summary>
        /// Makes OtherMods.Report run only on the first Start of this plug-in instance.
        /// </summary>
        private bool m_reported;

        /// <summary>A setting the server decides for everybody (admins only, synced by Jotunn).</summary>
        internal static ConfigDescription Host(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>A setting each player keeps for themselves.</summary>
        internal static ConfigDescription Mine(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range);

        private void Awake()
        {
            // Log and the Logs switch are set before any part is bound or patched, so those later
            // steps already have both in place.
            Log = Logger;
            Logs.Enabled = Config.Bind("9 - Look and logs", "Logs", true, Mine(
                "Write what Snow Day does to the log (repeated lines held back). Off: only warnings and changes of settings."));
            SnowDepth.Bind(Config);
            SnowBuildup.Bind(Config);
            SnowPush.Bind(Config);
            Wading.Bind(Config);
            Snowshoes.Bind(Config);
            HouseSnow.Bind(Config);
            ShovelPlow.Bind(Config);
            ShovelCollect.Bind(Config);
            // Unlike the other parts, SnowShaping binds without being given the ConfigFile.
            SnowShaping.Bind();
            SolidSnow.Bind(Config);
            SnowBlocks.Bind(Config);
            Melting.Bind(Config);
            SnowRefill.Bind(Config);
            SnowLook.Bind(Config);
            SnowCamera.Bind(Config);

            // The Harmony id is the plug-in's Guid, and OnDestroy passes that same id to
            // UnpatchAll so only these patches are removed.
            m_harmony = new Harmony(Guid);
            Apply("deep snow", SnowDepth.Apply);
            Apply("build-up", SnowBuildup.Apply);
            Apply("banks", SnowPush.Apply);
            Apply("refill", SnowRefill.Apply);
            Apply("wading", Wading.Apply);
            Apply("snowshoes", Snowshoes.Apply);
            Apply("houses", HouseSnow.Apply);
            Apply("plow", ShovelPlow.Apply);
            Apply("collect", ShovelCollect.Apply);
            // SnowShaping has no Apply method of its own, so its patch attributes are applied
            // directly with PatchAll.
            Apply("shaping", h => h.PatchAll(typeof(SnowShaping)));
            Apply("solid snow", SolidSnow.Apply);
            Apply("snow blocks", SnowBlocks.Apply);
            Apply("melting", Melting.Apply);
            Apply("look", SnowLook.Apply);
            Apply("camera", SnowCamera.Apply);
            // These two are set up outside Apply because they hook Jotunn's vanilla-prefab event
            // rather than patching through Harmony.
            SnowItem.Apply();
            PrefabManager.OnVanillaPrefabsAvailable += SnowmanFaces.MakePrefab;

            CommandManager.Instance.AddConsoleCommand(new SnowDayCommand());
            Logs.Always("Snow Day " + Version + " started.");
        }

        /// <summary>Patches one part; a part the game can't take is left off and the others go on.</summary>
        private void Apply(string part, Action<Harmony> apply)
        {
            // An exception from one part is logged under a key made from that part's name and then
            // swallowed, so the Apply calls after it still run. Any patches that part made before
            // it threw are not undone here.
            try { apply(m_harmony); }
            catch (Exception e) { Logs.Warn("apply-" + part, "Snow Day: " + part + " could not be set up, so it is off: " + e); }
        }

        private void Start()
        {
            if (m_reported) return;
            m_reported = true;
            OtherMods.Report();
        }

        private void Update()
        {
            // Every part gets the same frame time, in this order each frame: build-up first and
            // camera last among the parts, then Logs.Tick.
            float dt = Time.deltaTime;
            SnowBuildup.Tick(dt);
            SnowDepth.Tick(dt);
            SnowRefill.Tick(dt);
            SnowPush.Tick(dt);
            Wading.Tick(dt);
            ShovelPlow.Tick(dt);
            SnowShaping.Tick(dt);
            SolidSnow.Tick(dt);
            Snowshoes.Tick(dt);
            Melting.Tick(dt);
            SnowLook.Tick(dt);
            SnowCamera.Tick(dt);
            Logs.Tick();
        }

        private void OnDestroy()
        {
            SnowLook.Cleanup();
            // The null check covers a plug-in destroyed before Awake created the Harmony instance.
            m_harmony?.UnpatchAll(Guid);
        }

        /// <summary>Every part's status: its first line a short summary, then the details.</summary>
        internal static IEnumerable<string> Status()
        {
            // The lines come out part by part in this array's order. SnowShaping returns a single
            // string, so it is wrapped in an array to fit.
            IEnumerable<string>[] parts =
            {
                SnowBuildup.Status(), SnowRefill.Status(), SnowPush.Status(), Wading.Status(), HouseSnow.Status(), ShovelPlow.Status(),
                ShovelCollect.Status(), new[] { SnowShaping.StatusText() }, SolidSnow.Status(), Snowshoes.Status(), SnowBlocks.Status(),
                SnowLook.Status(), SnowCamera.Status(),
            };
            foreach (IEnumerable<string> part in parts)
                foreach (string line in part) yield return line;
        }

        /// <summary>`snowday`: every part's status; `snowday buildup|blocks|look ...`: that part's command.</summary>
        internal static IEnumerable<string> Command(string[] args)
        {
            // This holds the words after the second argument. For example, `snowday blocks look
            // Snow Man` gives args[1] = "look" and rest = "Snow Man".
            string rest = args.Length > 2 ? string.Join(" ", args, 2, args.Length - 2) : null;
            // The word is lowercased, so matching ignores case. No arguments, or an unknown word,
            // gives the full status.
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : "")
            {
                // Build-up receives every word after "buildup", joined with spaces, or null when
                // there are none.
                case "buildup": return SnowBuildup.Command(args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : null);
                case "blocks": return SnowBlocks.Command(args.Length > 1 ? args[1] : null, rest);
                case "look": return SnowLook.Command(args.Length > 1 ? args[1] : null);
                default: return Status();
            }
        }

        private sealed class SnowDayCommand : ConsoleCommand
        {
            public override string Name => "snowday";
            public override string Help => "Snow Day's status; snowday buildup [value], snowday blocks [look [name]], snowday look [mode]";

            public override void Run(string[] args)
            {
                IEnumerable<string> lines;
                // ToList runs the lazy iterators inside the try, so an exception raised while the
                // lines are being produced becomes one printed message. Without it, the exception
                // would surface in the foreach below.
                try { lines = Command(args).ToList(); }
                catch (Exception e) { lines = new[] { "snowday: " + e.Message }; }
                // Nothing is printed when Console.instance is null.
                foreach (string line in lines) Console.instance?.Print(line);
            }
        }
    }
}
