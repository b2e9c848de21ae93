/*
 * Places fire pits and floors through the player in deep snow and checks the house-snow settings:
 * whether a floor may go into the snow, clearing the snow under a new fire and a margin round it,
 * and fires melting the snow near them over time. Each fact sets the switches it depends on first,
 * so it does not rely on what an earlier fact left.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    [Collection("world")]
    public sealed class HouseTests
    {
        private readonly World m_world;
        public HouseTests(World world) { m_world = world; }

        private static Piece Prefab(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();

        [Fact]
        public void BuildInDeepSnowDecidesWhetherAFloorGoesIntoTheSnow()
        {
            Player player = m_world.Host.Player;
            Vector3 spot = new Vector3(-20f, WorldGenerator.GroundHeight, 20f);
            HouseSnow.BuildInDeepSnow.Value = false;
            // With building in deep snow off, the floor is refused with the MoreSnow status.
            Assert.False(player.TryPlacePiece(Prefab("wood_floor"), spot, Quaternion.identity));
            Assert.Equal(Player.PlacementStatus.MoreSnow, player.GetPlacementStatus());
            HouseSnow.BuildInDeepSnow.Value = true;
            Assert.True(player.TryPlacePiece(Prefab("wood_floor"), spot, Quaternion.identity));
        }

        [Fact]
        public void AFirePlacedInDeepSnowClearsTheSnowUnderItAndTheMargin()
        {
            Vector3 spot = new Vector3(20f, WorldGenerator.GroundHeight, -20f);
            float before = World.G(spot);
            // Melting is off, so the only change is the clearing done on placement.
            HouseSnow.FiresMelt.Value = false;
            Assert.True(m_world.Host.Player.TryPlacePiece(Prefab("fire_pit"), spot, Quaternion.identity));
            m_world.Host.Frames(1);
            // The pit is 1.6 m across: cleared to its edge plus the 0.5 m margin, the snow slopes back beyond.
            Assert.Equal(0f, World.G(spot));
            // The pit's 0.8 m radius plus the 0.5 m margin is 1.3 m, so 1.2 m out is cleared,
            // while at 4 m the snow is as before.
            Assert.Equal(0f, World.G(spot + new Vector3(1.2f, 0f, 0f)));
            Assert.Equal(before, World.G(spot + new Vector3(4f, 0f, 0f)));
        }

        [Fact]
        public void FiresMeltSnowOffStopsTheGamesOwnMelt()
        {
            Vector3 spot = new Vector3(-20f, WorldGenerator.GroundHeight, -20f);
            // Clearing is off, so the snow 2 m out changes only by melting.
            HouseSnow.ClearUnderFires.Value = false;
            HouseSnow.FiresMelt.Value = false;
            m_world.Host.Player.TryPlacePiece(Prefab("fire_pit"), spot, Quaternion.identity);
            Vector3 near = spot + new Vector3(2f, 0f, 0f);
            float before = World.G(near);
            m_world.Host.Frames(600);
            // With fire melt off, 600 frames leave it unchanged; with it on, the same wait lowers
            // it.
            Assert.Equal(before, World.G(near));
            HouseSnow.FiresMelt.Value = true;
            m_world.Host.Frames(600);
            Assert.True(World.G(near) < before);
            HouseSnow.ClearUnderFires.Value = true;
        }
    }
}
