/*
 * Checks how deep snow is drawn on terrain. Clear shovels a round spot with the game's cultivate
 * terrain op, which lowers the snow in the coarse paint mask. Bound reads the finer map that the
 * mod binds to the terrain material as _ClearedMaskTex, so its softened edges can be compared with
 * the coarse mask, under the default and hires4 looks. The grass fact checks that clutter is left
 * out under deep snow and comes back where it is shovelled.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    [Collection("world")]
    public sealed class LookTests
    {
        private readonly World m_world;
        public LookTests(World world) { m_world = world; }

        // Shovels the snow off a round spot, as the game's terrain ops do.
        private static void Clear(Vector3 spot, float radius)
        {
            TerrainComp.GetAndCreate(Heightmap.FindHeightmap(spot)).DoOperation(spot, Vector3.zero, new TerrainOp.Settings
                { m_paintType = TerrainModifier.PaintType.Cultivate, m_paintRadius = radius, m_paintStrength = -1f, m_paintExp = 0f });
        }

        // The snow (green, 0..255) of the map bound as _ClearedMaskTex, at fine pixel (x, y).
        private static int Bound(Heightmap hm, int x, int y, out Texture2D tex)
        {
            // Reads the private material instance through Harmony's field accessor, then the
            // texture bound on it.
            tex = (Texture2D)AccessTools.FieldRefAccess<Heightmap, Material>("m_materialInstance")(hm).GetTexture("_ClearedMaskTex");
            // GetPixels32 runs row by row, so pixel (x, y) is at y × width + x.
            return tex.GetPixels32()[y * tex.width + x].g;
        }

        [Fact]
        public void DeepSnowEdgesAreDrawnFromAFinerSoftenedMap()
        {
            // A hole 2.5 m round at mask point (19, 19) of the terrain at (64, 64); (22, 19) is the wall beside it.
            Heightmap hm = Heightmap.FindHeightmap(new Vector3(64f, 0f, 64f));
            Clear(new Vector3(50.5f, 0f, 50.5f), 2.5f);
            m_world.Host.Frames(5);
            // The coarse mask's green from 0..1 to 0..255, rounded.
            int wall = (int)(hm.GetPaintMask(22, 19).g * 255f + 0.5f);
            // 4x + 2 lies inside the fine pixels for coarse point x.
            int soft = Bound(hm, 4 * 22 + 2, 4 * 19 + 2, out Texture2D tex);
            Assert.Equal("sylero_sd_snowmask", tex.name);
            Assert.Equal(260, tex.width);
            // Softened, the wall reads more than 20 below the coarse value, while the middle of
            // the hole stays near empty.
            Assert.True(soft < wall - 20, soft + " vs " + wall);
            Assert.True(Bound(hm, 4 * 19 + 2, 4 * 19 + 2, out _) <= 13);

            Assert.StartsWith("Look: hires4", m_world.Host.Run("snowday look hires4")[0]);
            m_world.Host.Frames(5);
            // In hires4 the wall is not softened and reads at least the coarse value; the look
            // then goes back to the setting's mode.
            Assert.True(Bound(hm, 4 * 22 + 2, 4 * 19 + 2, out _) >= wall);
            m_world.Host.Run("snowday look setting");
            m_world.Host.Frames(5);
        }

        [Fact]
        public void GrassIsLeftOutUnderDeepSnowAndShowsWhereItIsShovelled()
        {
            ClutterSystem clutter = ClutterSystem.instance;
            Vector3 spot = new Vector3(-50.5f, WorldGenerator.GroundHeight, 50.5f);
            // No grass at first under the deep snow, and grass after one frame once the spot is
            // shovelled.
            Assert.DoesNotContain(spot, clutter.m_grass);
            Clear(spot, 1.5f);
            m_world.Host.Frames(1);
            Assert.Contains(spot, clutter.m_grass);
        }
    }
}
