/*
 * Checks the mod's logging on the captured log. Repeats of one key are held back after the first
 * few, disabled logging writes nothing, the held-back count is summed once the summary is due, and
 * a plugin loaded under a known mod id is reported with its version. OtherPlugin carries that id
 * and version 1.2.3 so that BepInEx's Chainloader can load it.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace SnowDay.Tests
{
    [BepInPlugin(OtherMods.HearthBelow, OtherMods.HearthBelow, "1.2.3")]
    public sealed class OtherPlugin : BaseUnityPlugin { }

    [Collection("world")]
    public sealed class LogTests
    {
        private readonly World m_world;
        public LogTests(World world) { m_world = world; }

        [Fact]
        public void RepeatedLinesAreHeldBackAndSummedAndOtherModsNamed()
        {
            List<string> log = m_world.Host.Log;
            Assert.Contains(log, l => l.Contains("Other mods: none that SnowDay works with."));
            int before = log.Count;
            for (int i = 0; i < 50; i++) Logs.Info("test-line", "Test: line " + i);
            // 50 lines under one key add only 5 to the log, leaving 45 held back, the count the
            // summary names.
            Assert.Equal(5, log.Count - before);
            Logs.Enabled.Value = false;
            Logs.Info("test-off", "Test: off");
            Logs.Enabled.Value = true;
            Assert.Equal(5, log.Count - before);

            // the minute is up: the held-back lines are summed once
            AccessTools.StaticFieldRefAccess<float>(typeof(Logs), "s_nextSummary") = 0f;
            m_world.Host.Frames(1);
            Assert.Contains(log, l => l.Contains("repeated lines held back in the last minute (") && l.Contains("test-line 45"));

            BaseUnityPlugin other = Chainloader.Load(typeof(OtherPlugin));
            OtherMods.Report();
            // The plugin is unregistered and destroyed after the report, so later facts see no
            // other mods.
            Chainloader.PluginInfos.Remove(OtherMods.HearthBelow);
            UnityEngine.Object.DestroyImmediate(other);
            Assert.Contains(log, l => l.Contains(" 1.2.3 found; nothing in this version depends on it"));
        }
    }
}
