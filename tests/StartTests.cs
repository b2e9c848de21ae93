/*
 * Checks in one test that starting the plug-in wrote each config section, patched the named game
 * methods, registered its prefabs and the hammer piece, and that the snowday console command
 * answers for each topic. It ends with 3000 frames of play, which must run without an exception.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace SnowDay.Tests
{
    [Collection("world")]
    public sealed class StartTests
    {
        private readonly World m_world;
        public StartTests(World world) { m_world = world; }

        [Fact]
        public void StartBindsPatchesRegistersAndAnswersSnowday()
        {
            string cfg = File.ReadAllText(m_world.Host.ConfigFile);
            foreach (string section in new[] { "1 - Deep snow", "2 - Houses", "4 - Shovel", "5 - Solid snow", "6 - Snow blocks", "7 - Melting", "8 - Refill", "9 - Look and logs" })
                Assert.Contains("[" + section + "]", cfg);
            // No setup step may have logged that it could not be set up.
            Assert.DoesNotContain(m_world.Host.Log, l => l.Contains("could not be set up"));
            // Lists every method Harmony has patched as DeclaringType.Method, so the assertions
            // can match plain names.
            string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
            Assert.Contains("GameCamera.RayTestPoint", patched);
            Assert.Contains("Character.UpdateWalking", patched);
            Assert.Contains("Player.SetControls", patched);
            Assert.NotNull(ZNetScene.instance.GetPrefab(SnowItem.PrefabName));
            Assert.NotNull(ZNetScene.instance.GetPrefab("sylero_sd_SnowmanFace"));
            Assert.Contains(PieceManager.Instance.GetPieceTable(Jotunn.Configs.PieceTables.Hammer).m_pieces, p => p.name == "sylero_sd_SnowBlock");

            // Run returns the command's output lines; each topic must start one of them.
            var lines = m_world.Host.Run("snowday");
            foreach (string part in new[] { "Build-up: ", "Push aside: ", "Wading: ", "Houses: ", "Plow and shove: ", "Shovel: ", "shaping ", "Snowshoes: ", "Snow blocks: ", "Look: ", "Camera in snow: " })
                Assert.Contains(lines, l => l.StartsWith(part));
            // A topic argument narrows the reply, and its first line is that topic's.
            Assert.StartsWith("Build-up: ", m_world.Host.Run("snowday buildup")[0]);
            Assert.Contains(m_world.Host.Run("snowday blocks"), l => l.StartsWith("Melting: "));
            Assert.StartsWith("Look: ", m_world.Host.Run("snowday look setting")[0]);

            // a minute of play without an exception
            m_world.Host.Frames(3000);
        }
    }
}
