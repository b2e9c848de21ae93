using System;
using System.Collections.Generic;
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
        private bool m_reported;

        /// <summary>A setting the server decides for everybody (admins only, synced by Jotunn).</summary>
        internal static ConfigDescription Host(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>A setting each player keeps for themselves.</summary>
        internal static ConfigDescription Mine(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range);

        private void Awake()
        {
            Log = Logger;
            Logs.Enabled = Config.Bind("9 - Look and logs", "Logs", true, Mine(
                "Write what Snow Day does to the log (repeated lines held back). Off: only warnings and changes of settings."));
            HouseSnow.Bind(Config);

            m_harmony = new Harmony(Guid);
            HouseSnow.Apply(m_harmony);
            SnowItem.Apply();

            CommandManager.Instance.AddConsoleCommand(new SnowDayCommand());
            Logs.Always("Snow Day " + Version + " started.");
        }

        private void Start()
        {
            if (m_reported) return;
            m_reported = true;
            OtherMods.Report();
        }

        private void Update()
        {
            Logs.Tick();
        }

        private void OnDestroy()
        {
            m_harmony?.UnpatchAll(Guid);
        }

        /// <summary>Every part's status: its first line a short summary, then the details.</summary>
        internal static IEnumerable<string> Status()
        {
            foreach (string line in HouseSnow.Status()) yield return line;
        }

        /// <summary>`snowday`: every part's status.</summary>
        private sealed class SnowDayCommand : ConsoleCommand
        {
            public override string Name => "snowday";
            public override string Help => "Snow Day's status";

            public override void Run(string[] args)
            {
                IEnumerable<string> lines;
                try { lines = Status(); }
                catch (Exception e) { lines = new[] { "snowday: " + e.Message }; }
                foreach (string line in lines) Console.instance?.Print(line);
            }
        }
    }
}
