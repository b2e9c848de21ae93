/*
 * Tests of the snowshoes, run against the one shared World so each test acts on the same host
 * player and terrain. The constructor puts a fresh pair in the inventory and turns the player
 * north. Dispose releases the controls, takes the pair off and out of the inventory, returns the
 * player to the origin and puts the speed setting back. Each test builds on WearAt, which places
 * and equips, and Walk, which holds forward for a number of frames and then lets go.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    /// <summary>
    /// Classes in this collection share a single World instance, and xUnit does not run them in
    /// parallel, so each one must undo what it changes.
    /// </summary>
    [Collection("world")]
    public sealed class ShoeTests : IDisposable
    {
        private readonly World m_world;
        private readonly Player m_player;
        /// <summary>
        /// The item instance AddItem returned; Dispose unequips and removes this same instance.
        /// </summary>
        private readonly ItemDrop.ItemData m_shoes;

        // a new pair of snowshoes in the local player's inventory, facing north
        public ShoeTests(World world)
        {
            m_world = world;
            m_player = world.Host.Player;
            m_shoes = m_player.GetInventory().AddItem(Snowshoes.Prefab, 1);
            m_player.transform.rotation = Quaternion.identity;
        }

        public void Dispose()
        {
            // Zero movement with every flag false, so no input carries into the next test on the
            // shared player.
            m_player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            m_player.UnequipItem(m_shoes);
            m_player.GetInventory().RemoveItem(m_shoes);
            m_player.transform.position = new Vector3(0f, WorldGenerator.GroundHeight, 0f);
            // Two frames let the reset position and unequip take effect before the next test
            // starts.
            m_world.Host.Frames(2);
            // The first test lowers SpeedPercent to 50; this puts it back to 90, the value the
            // other tests start from.
            Snowshoes.SpeedPercent.Value = 90f;
        }

        // puts the shoes on at a spot in deep snow and lets them take the player up
        private void WearAt(float x, float z)
        {
            m_player.transform.position = new Vector3(x, WorldGenerator.GroundHeight, z);
            m_player.EquipItem(m_shoes);
            // Thirty frames give the shoes time to lift the player onto the snow before any test
            // reads the position.
            m_world.Host.Frames(30);
        }

        private void Walk(int frames)
        {
            // With the rotation reset to identity, forward is +z, so the walk runs north.
            m_player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false);
            m_world.Host.Frames(frames);
            m_player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
        }

        /// <summary>
        /// Writes a recipe as name:amount pairs joined by commas in resource order, e.g.
        /// Wood:4,LeatherScraps:4, so a whole recipe compares as one string.
        /// </summary>
        private static string Resources(Recipe r) => string.Join(",", r.m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount));

        [Fact]
        public void TheSnowshoesAreMadeFromTrousersWithTheirRecipeAndHoldTheWearerOnTopAtTheirSpeed()
        {
            Assert.Equal("ArmorLeatherLegs", Snowshoes.MadeFrom);
            Recipe recipe = ObjectDB.instance.GetRecipe(m_shoes);
            Assert.Equal("Wood:4,LeatherScraps:4", Resources(recipe));
            // The finally block puts On and RecipeText back even if an assertion fails, because
            // the settings outlive this test.
            try
            {
                Snowshoes.RecipeText.Value = "Stone:2";
                Assert.Equal("Stone:2", Resources(recipe));
                // An amount that does not parse leaves the default resources in place and logs a
                // warning that quotes the text.
                Snowshoes.RecipeText.Value = "Stone:two";
                Assert.Equal("Wood:4,LeatherScraps:4", Resources(recipe));
                Assert.Contains(m_world.Host.Log, l => l.Contains("Warning") && l.Contains("'Stone:two'"));
                Snowshoes.On.Value = false;
                Assert.False(recipe.m_enabled);
            }
            finally
            {
                Snowshoes.On.Value = true;
                Snowshoes.RecipeText.Value = Snowshoes.DefaultRecipe;
            }
            Assert.True(recipe.m_enabled);
            string tooltip = ItemDrop.ItemData.GetTooltip(m_shoes, 1, false, 0f, 1, true);
            // Splitting on the phrase and skipping the first piece leaves one piece per
            // occurrence, so Single means the phrase appears exactly once.
            Assert.Single(tooltip.Split("On deep snow").Skip(1));

            WearAt(70f, 20f);
            Vector3 at = m_player.transform.position;
            // Assert.Same checks the player last stood on the shoe floor's collider, not on the
            // terrain.
            Assert.Same(ShoeFloor.Col, m_player.GetLastGroundCollider());
            // Expected height: ground height, plus the snow height derived from the mask green at
            // that spot, plus the shoe raise, to two decimals.
            Assert.Equal(WorldGenerator.GroundHeight + SnowMath.HeightOfG(World.G(at)) + ShoeMath.Raise, at.y, 2);
            Snowshoes.SpeedPercent.Value = 50f;
            Walk(10);
            // At 50 % the speed is half of m_speed; for example an m_speed of 7 gives 3.5, checked
            // to three decimals.
            Assert.Equal(m_player.m_speed * 0.5f, m_player.GetVelocity().magnitude, 3);
        }

        [Fact]
        public void WalkingOnTopLeavesLightFootprintsAndWearsTheShoesByTheDistance()
        {
            WearAt(75f, -20f);
            Vector3 from = m_player.transform.position;
            // A point 0.5 m east of the walk line and 4.5 m north of the start, which the walk
            // passes over.
            float before = World.G(new Vector3(75.5f, 0f, -15.5f));
            Walk(100);
            float walked = m_player.transform.position.z - from.z;
            float max = m_shoes.GetMaxDurability();
            // Wear is linear in distance: max durability spread over WearKm kilometres. For
            // example max 100 and WearKm 2 lose 0.05 per metre, so 20 m leaves 99.
            Assert.Equal(max - max / (Snowshoes.WearKm.Value * 1000f) * walked, m_shoes.m_durability, 1);
            float path = World.G(new Vector3(75.5f, 0f, -15.5f));
            // A light print lowers the green by at least 0.01 and at most 0.15.
            Assert.InRange(path, before - 0.15f, before - 0.01f);
            // A point 3 m further east is compared with the pre-walk value at the path point, so
            // this relies on even snow at both and shows nothing was banked there.
            Assert.Equal(before, World.G(new Vector3(78.5f, 0f, -15.5f)));
        }

        [Fact]
        public void TheShoesHangAFrameUnderEachFootTakenOffWhenTheLegsChange()
        {
            Animator body = m_player.GetComponentInChildren<Animator>();
            WearAt(-75f, -20f);
            foreach (HumanBodyBones bone in new[] { HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot })
            {
                Transform foot = body.GetBoneTransform(bone);
                // Exactly one mesh filter hangs under each foot bone: the frame.
                MeshFilter frame = Assert.Single(foot.GetComponentsInChildren<MeshFilter>());
                Assert.True(frame.transform.position.y < foot.position.y);
            }
            ItemDrop.ItemData trousers = m_player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("ArmorLeatherLegs"), 1);
            Assert.Equal("$item_legs_leather", trousers.m_shared.m_name);   // the trousers the shoes are made from stay trousers
            // Equipping other legs removes the frames; only the left foot is checked afterwards.
            m_player.EquipItem(trousers);
            Assert.Empty(body.GetBoneTransform(HumanBodyBones.LeftFoot).GetComponentsInChildren<MeshFilter>());
            m_player.UnequipItem(trousers);
            m_player.GetInventory().RemoveItem(trousers);
        }
    }
}
