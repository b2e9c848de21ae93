/*
 * Checks SnowItem.Give on the shared player: it returns how many it put in, the snow is counted by
 * its own name token apart from Stone, and it stops once the inventory is full.
 */
using Xunit;

namespace SnowDay.Tests
{
    [Collection("world")]
    public sealed class SnowItemTests
    {
        private readonly World m_world;
        public SnowItemTests(World world) { m_world = world; }

        [Fact]
        public void GivePutsSnowIntoTheInventoryUntilItIsFull()
        {
            Inventory inventory = m_world.Host.Player.GetInventory();
            Assert.Equal(10, SnowItem.Give(m_world.Host.Player, 10));
            Assert.Equal(10, inventory.CountItems(SnowItem.NameToken));
            // the game's Stone, which Snow is made from, stays Stone
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 10);
            Assert.Equal(10, inventory.CountItems(SnowItem.NameToken));
            inventory.RemoveItem("$item_stone", 10);
            // 32 slots of 50: only what fits goes in.
            Assert.Equal(32 * 50 - 10, SnowItem.Give(m_world.Host.Player, 5000));
            // A full inventory takes nothing, and Give returns 0.
            Assert.Equal(0, SnowItem.Give(m_world.Host.Player, 1));
            inventory.RemoveItem(SnowItem.NameToken, 32 * 50);
        }
    }
}
