/*
 * Tests the snow building pieces in the shared running world. Place puts a hammer piece down
 * through the player and returns the newest tracked block, and Health reads a block's health from
 * its ZDO. The facts check the config switches, cost, health and ice support, the look command and
 * melting, then the pure melt, warmth and cost maths. Facts in the "world" collection run one
 * after another against the same World, so each fact puts back the settings it changed before it
 * ends.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    [Collection("world")]
    public sealed class BlockTests
    {
        private readonly World m_world;
        public BlockTests(World world) { m_world = world; }

        /// <summary>
        /// Finds the piece by prefab name in the hammer's table as registered with Jotunn; First
        /// throws if no piece of that name is there.
        /// </summary>
        private static Piece Hammer(string name)
            => PieceManager.Instance.GetPieceTable(PieceTables.Hammer).m_pieces.First(p => p.name == name).GetComponent<Piece>();

        private SnowBlock Place(Vector3 at)
        {
            Assert.True(m_world.Host.Player.TryPlacePiece(Hammer("sylero_sd_SnowBlock"), at, Quaternion.identity));
            // Relies on a successful placement adding the new block to the end of SnowBlock.s_all,
            // so the last entry is the one just placed.
            return SnowBlock.s_all.Last();
        }

        /// <summary>
        /// Falls back to the WearNTear's configured health while no health has been written to the
        /// ZDO, so an unmelted block reads as full.
        /// </summary>
        private static float Health(SnowBlock b) => b.m_nview.GetZDO().GetFloat(ZDOVars.s_health, b.m_wear.m_health);

        // Another mod's patch that takes all support from ice.
        private static void NoIceSupport(WearNTear __instance, ref float maxSupport)
        {
            // As a Harmony postfix, __instance and maxSupport bind by name to the patched method's
            // instance and argument, so this zeroes the result for every ice material piece.
            if (__instance.m_materialType == WearNTear.MaterialType.Ice) maxSupport = 0f;
        }

        [Fact]
        public void SnowBlocksArePaidInSnowKeepIceSupportAndChangeTheirLook()
        {
            Player player = m_world.Host.Player;
            Inventory inventory = player.GetInventory();
            Vector3 at = new Vector3(40f, WorldGenerator.GroundHeight, 40f);
            SnowItem.Give(player, 10);
            // Passing true includes inactive children, so parts disabled on a prefab still count.
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 12 }, SnowBlocks.Prefabs.Select(p => p.GetComponentsInChildren<Collider>(true).Length));
            Assert.Equal(new[] { 8, 8, 12, 16, 6, 10 }, SnowBlocks.Prefabs.Select(p => p.GetComponentsInChildren<Transform>(true).Count(t => t.tag == "snappoint")));
            // Six distinct meshes for six prefabs means no two shapes share a mesh.
            Assert.Equal(6, SnowBlocks.Prefabs.Select(p => p.GetComponentInChildren<MeshFilter>(true).sharedMesh).Distinct().Count());

            SnowBlocks.Enabled.Value = false;
            Assert.False(player.TryPlacePiece(Hammer("sylero_sd_SnowBlock"), at, Quaternion.identity));
            SnowBlocks.Enabled.Value = true;
            // With a workbench required and none near, placement fails with the game's
            // missing-station status rather than a plain refusal.
            SnowBlocks.NeedWorkbench.Value = true;
            Assert.False(player.TryPlacePiece(Hammer("sylero_sd_SnowBlock"), at, Quaternion.identity));
            Assert.Equal(Player.PlacementStatus.ExtensionMissingStation, player.GetPlacementStatus());
            SnowBlocks.NeedWorkbench.Value = false;
            // From the 10 Snow given, a cost of 3 leaves 10 - 3 = 7 after one placement.
            SnowBlocks.Costs[0].Value = 3;
            SnowBlock block = Place(at);
            Assert.Equal(7, inventory.CountItems(SnowItem.NameToken));
            // The new health setting reaches a block that is already placed, not only later ones.
            SnowBlocks.Health.Value = 250f;
            Assert.Equal(250f, block.m_wear.m_health);

            Harmony other = new Harmony("test.noicesupport");
            // The foreign postfix acts on the real game method, so the stock ice cube falls to
            // zero support while the snow block keeps the ice maximum.
            other.Patch(AccessTools.Method(typeof(WearNTear), "GetMaterialProperties"), postfix: new HarmonyMethod(typeof(BlockTests), nameof(NoIceSupport)));
            Assert.Equal(0f, Hammer("piece_icecube").GetComponent<WearNTear>().GetMaxSupport());
            Assert.Equal(SnowBlocks.IceMax, block.m_wear.GetMaxSupport());
            Assert.Contains(m_world.Host.Run("snowday blocks"), l => l.StartsWith("Loaded snow blocks: Snow block 1,"));
            SnowBlocks.KeepIceSupport.Value = false;
            // With KeepIceSupport off the foreign patch gets through, and the snow block's support
            // falls to zero like the ice cube's.
            Assert.Equal(0f, block.m_wear.GetMaxSupport());
            SnowBlocks.KeepIceSupport.Value = true;
            // Unpatching by this id removes only the patches owned by the test's Harmony instance.
            other.UnpatchAll("test.noicesupport");

            MeshRenderer look = block.GetComponentInChildren<MeshRenderer>();
            Assert.Equal("snowlantern_mat", look.sharedMaterial.name);
            Assert.Contains("snowlantern_mat (", m_world.Host.Run("snowday blocks look")[1]);
            // Forcing the ice look changes the material on the placed block and on the prefab, so
            // later placements get it too.
            m_world.Host.Run("snowday blocks look ice");
            Assert.Equal("sylero_sd_snow_ice", look.sharedMaterial.name);
            Assert.Equal("sylero_sd_snow_ice", SnowBlocks.Prefabs[5].GetComponentInChildren<MeshRenderer>(true).sharedMaterial.name);

            // Resets the look, the cost to 4 and the health to 100, the values the other facts
            // expect, and removes the 7 Snow left.
            m_world.Host.Run("snowday blocks look auto");
            ZNetScene.instance.Destroy(block.gameObject);
            SnowBlocks.Costs[0].Value = 4;
            SnowBlocks.Health.Value = 100f;
            inventory.RemoveItem(SnowItem.NameToken, 7);
        }

        [Fact]
        public void SnowBlocksMeltNearAFireAndInWarmPlacesKeepInTheColdAndGoAtZero()
        {
            Player player = m_world.Host.Player;
            // Placement costs are off, so the fire and the blocks need no materials.
            player.SetNoPlacementCost(true);
            // At health 100 these give 100/60 health a second near heat and 100/120 a second in a
            // warm biome.
            Melting.HeatSeconds.Value = 60f;
            Melting.WarmMinutes.Value = 2f;
            Vector3 fireAt = new Vector3(500f, WorldGenerator.GroundHeight, 500f);
            Assert.True(player.TryPlacePiece(ZNetScene.instance.GetPrefab("fire_pit").GetComponent<Piece>(), fireAt, Quaternion.identity));
            GameObject fire = Piece.GetAllPieces().Last().gameObject;
            SnowBlock hot = Place(fireAt + new Vector3(2f, 0f, 0f));
            // Far from the fire and past WarmFromX, so only the warm-biome melt applies to this
            // block.
            SnowBlock warm = Place(new Vector3(WorldGenerator.WarmFromX + 100f, WorldGenerator.GroundHeight, 0f));
            SnowBlock cold = Place(new Vector3(500f, WorldGenerator.GroundHeight, -500f));

            // 30 s of frames: a block is checked every few seconds, so it has melted for 20 to 30 of them.
            m_world.Host.Frames(1500);
            // 20 to 30 s at 100/60 a second leaves between 100 - 50 = 50 and about 100 - 33.3 =
            // 66.7.
            Assert.InRange(Health(hot), 100f - 30f * 100f / 60f, 100f - 20f * 100f / 60f);
            // The displayed percentage follows the ZDO value, to 4 places.
            Assert.Equal(Health(hot) / 100f, hot.m_wear.GetHealthPercentage(), 4);
            // Half the rate: between 100 - 25 = 75 and about 100 - 16.7 = 83.3.
            Assert.InRange(Health(warm), 100f - 30f * 100f / 120f, 100f - 20f * 100f / 120f);
            Assert.Equal(100f, Health(cold));

            // Another 2000 frames, about 40 s at the 50 frames a second that 1500 frames for 30 s
            // implies, take the hot block past its 60 s; the == null check uses Unity's equality,
            // which is true once the object is destroyed.
            m_world.Host.Frames(2000);
            Assert.True(hot == null);
            Assert.Contains(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "fx_land_water(Clone)" && (g.transform.position - fireAt).magnitude < 3f);

            // The splash clones are destroyed so a later fact's search does not find this fact's.
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "fx_land_water(Clone)"))
                Object.Destroy(go);
            foreach (GameObject go in new[] { fire, warm.gameObject, cold.gameObject })
                ZNetScene.instance.Destroy(go);
            Melting.HeatSeconds.Value = 600f;
            Melting.WarmMinutes.Value = 30f;
            player.SetNoPlacementCost(false);
        }

        [Fact]
        public void MeltIsHeldUntilAFortiethIsOwedCappedAfterAGapAndRemovesAtZero()
        {
            float pending = 0f;
            // Trace: 2 owed is under a fortieth of 100 (2.5), so it is only held in pending; the
            // next call adds 1 to make 3, which is written as 100 - 3 = 97, and pending goes back
            // to 0.
            Assert.Equal(SnowBlockMath.MeltAction.None, SnowBlockMath.MeltCheck(1f, 2f, 15f, 100f, 100f, ref pending, out float left));
            Assert.Equal(SnowBlockMath.MeltAction.Write, SnowBlockMath.MeltCheck(1f, 1f, 15f, 100f, 100f, ref pending, out left));
            Assert.Equal((97f, 0f), (left, pending));
            // After a long gap the loss is capped at 15: 97 - 15 = 82.
            Assert.Equal(SnowBlockMath.MeltAction.Write, SnowBlockMath.MeltCheck(1f, 100f, 15f, 97f, 100f, ref pending, out left));
            Assert.Equal(82f, left);
            // 10 owed on 10 health reaches zero, so the block is removed rather than written.
            Assert.Equal(SnowBlockMath.MeltAction.Remove, SnowBlockMath.MeltCheck(1f, 10f, 15f, 10f, 100f, ref pending, out left));
            Assert.Equal(0f, left);
        }

        [Fact]
        public void HeatBeatsTheBiomeOnlyAKnownWarmBiomeMeltsAndAZeroTimeKeeps()
        {
            Assert.Equal(Warmth.Heat, SnowBlockMath.Decide(true, true, true));
            Assert.Equal(Warmth.WarmBiome, SnowBlockMath.Decide(false, true, false));
            Assert.Equal(Warmth.None, SnowBlockMath.Decide(false, false, false));
            // A zero time gives a rate of 0, so the block keeps rather than melting.
            Assert.Equal(0f, SnowBlockMath.MeltPerSecond(Warmth.WarmBiome, 100f, 600f, 0f));
        }

        [Fact]
        public void DefaultCostsAreFourSnowACubicMetreOfTheShape()
            => Assert.Equal(new[] { 4, 2, 4, 4, 2, 6 }, SnowBlockMath.Blocks.Select(b => b.DefaultCost));
    }
}
