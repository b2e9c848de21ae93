/*
 * Tests of the shovel: plowing while blocking, shoving and collecting swings, extra snow from a
 * roof in reach, and the plow pose. The constructor adds and equips a shovel and turns the player
 * north. Every input goes through Controls, which sets the controls and runs one frame, and the
 * tests then read the terrain's snow through World.G. Dispose releases the input, removes the
 * shovel and any collected snow, returns the player to the origin and puts the swing setting back
 * to Shove.
 */
using System;
using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    /// <summary>
    /// Shares the one World with the other test classes, so everything changed here is undone in
    /// Dispose.
    /// </summary>
    [Collection("world")]
    public sealed class ShovelTests : IDisposable
    {
        private readonly World m_world;
        private readonly Player m_player;
        private readonly ItemDrop.ItemData m_shovel;

        // the local player with a shovel in hand, facing north
        public ShovelTests(World world)
        {
            m_world = world;
            m_player = world.Host.Player;
            m_shovel = m_player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Shovel"), 1);
            m_player.EquipItem(m_shovel);
            m_player.transform.rotation = Quaternion.identity;
        }

        public void Dispose()
        {
            Controls(Vector3.zero);
            m_player.UnequipItem(m_shovel);
            m_player.GetInventory().RemoveItem(m_shovel);
            // Takes out the snow that collecting swings put in the inventory, so snow counts start
            // from zero in the next test.
            m_player.GetInventory().RemoveItem(SnowItem.NameToken, 100);
            m_player.transform.position = new Vector3(0f, WorldGenerator.GroundHeight, 0f);
            // The second test switches Swing to Collect; the other tests expect Shove.
            ShovelPlow.Swing.Value = ShovelSwing.Shove;
        }

        // the controls, then a frame for the terrain to show what they did
        private void Controls(Vector3 move, bool attack = false, bool block = false, bool crouch = false)
        {
            // Only move, attack, block and crouch are set: attack is the second flag, block the
            // seventh and crouch the ninth, and the rest stay false.
            m_player.SetControls(move, attack, false, false, false, false, block, false, crouch, false, false);
            m_world.Host.Frames(1);
        }

        private void Stand(float x, float z)
        {
            m_player.transform.position = new Vector3(x, WorldGenerator.GroundHeight, z);
            m_world.Host.Frames(2);
        }

        private static Vector3 At(float x, float z) => new Vector3(x, WorldGenerator.GroundHeight, z);

        // the snow of the grid points within 5 m of c
        private static float Sum(Vector3 c)
        {
            // Adds 11 × 11 = 121 points at 1 m steps, so comparing totals before and after shows
            // whether snow was only moved and not lost.
            float s = 0f;
            for (int x = -5; x <= 5; x++)
                for (int z = -5; z <= 5; z++) s += World.G(c + new Vector3(x, 0f, z));
            return s;
        }

        [Fact]
        public void BlockingWithTheShovelAndWalkingForwardPlowsAPathAndBanksItsSnowBeside()
        {
            Stand(60f, -70f);
            // A point 4.5 m ahead, on the path the plow will cross.
            float before = World.G(At(60.5f, -65.5f));
            Controls(Vector3.forward, block: true);
            // The controls stay as set, so the plowing walk continues for another 100 frames.
            m_world.Host.Frames(100);
            Controls(Vector3.zero);
            // the path's two rows of grid points cleared down near the ground, the snow banked on both sides
            Assert.True(World.G(At(59.5f, -65.5f)) < 0.1f);
            Assert.True(World.G(At(60.5f, -65.5f)) < 0.1f);
            // Both points beside the path must gain at least 0.05 over the starting depth.
            Assert.True(World.G(At(58.5f, -65.5f)) > before + 0.05f);
            Assert.True(World.G(At(61.5f, -65.5f)) > before + 0.05f);
        }

        [Fact]
        public void ASwingShovesTheSnowAheadAndShovelSwingWithCrouchingChoosesWhichSwing()
        {
            Stand(-60f, -70f);
            // A point 1.5 m ahead, within one swing.
            float before = World.G(At(-60.5f, -68.5f));
            float all = Sum(At(-60.5f, -68.5f));
            Controls(Vector3.zero, attack: true);
            Assert.True(World.G(At(-60.5f, -68.5f)) < before - 0.1f);
            // The total over the 121 points is unchanged to two decimals.
            Assert.Equal(all, Sum(At(-60.5f, -68.5f)), 2);   // what the strokes took went into the banks
            // A point 2 m to the west ends up deeper than the snow was before.
            Assert.True(World.G(At(-62.5f, -68.5f)) > before);
            // with Collect chosen, the crouched swing shoves and the plain one collects
            ShovelPlow.Swing.Value = ShovelSwing.Collect;
            // A fresh spot 10 m north, so the strokes above don't affect it; before from the first
            // spot serves as its depth too.
            Stand(-60f, -60f);
            Controls(Vector3.zero, attack: true, crouch: true);
            Assert.True(World.G(At(-60.5f, -58.5f)) < before - 0.1f);
            Assert.Equal(0, m_player.GetInventory().CountItems(SnowItem.NameToken));
        }

        [Fact]
        public void ASwingThatCollectsGivesSnowAndAsMuchAgainFromASnowyRoofInReach()
        {
            Inventory inventory = m_player.GetInventory();
            Stand(-70f, 70f);
            // Swing is back at Shove here, so the crouched swing is the one that collects.
            Controls(Vector3.zero, attack: true, crouch: true);
            Assert.Equal(ShovelCollect.PerSwing.Value, inventory.CountItems(SnowItem.NameToken));
            // a shoving swing collects nothing
            Controls(Vector3.zero, attack: true);
            Assert.Equal(ShovelCollect.PerSwing.Value, inventory.CountItems(SnowItem.NameToken));

            // A wood floor 10 m north of the first spot, raised half a metre, with its snow
            // build-up set to 1.
            GameObject roof = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), At(-70f, 80f) + Vector3.up * 0.5f, Quaternion.identity);
            roof.GetComponent<WearNTear>().m_snowBuildup = 1f;
            try
            {
                Stand(-70f, 78f);
                Controls(Vector3.zero, attack: true, crouch: true);
                // The swing before the roof already gave PerSwing; the ground gives PerSwing again
                // and the roof as much once more. For example PerSwing 5 gives 5 + 5 + 5 = 15.
                Assert.Equal(3 * ShovelCollect.PerSwing.Value, inventory.CountItems(SnowItem.NameToken));
            }
            finally { ZNetScene.instance.Destroy(roof); }
        }

        [Fact]
        public void ThePlowPoseLeansTheSpineAndPutsTheBladeOnTheSnowAhead()
        {
            Stand(70f, 70f);
            Transform spine = m_player.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Spine);
            Controls(Vector3.zero, block: true);
            m_world.Host.Frames(30);
            Controls(Vector3.zero);
            // The spine tilts from vertical by Lean degrees, within one degree either way.
            Assert.InRange(Vector3.Angle(spine.up, Vector3.up), PlowPose.Lean - 1f, PlowPose.Lean + 1f);
            // A positive z for the spine's up means the lean is forward, to the north.
            Assert.True(spine.up.z > 0f);
            Transform blade = ShovelPlow.RightInstance(m_player.GetComponent<VisEquipment>()).transform;
            // A point 1.2 m along the blade's local z, taken relative to the player's position.
            Vector3 tip = blade.TransformPoint(new Vector3(0f, 0f, 1.2f)) - m_player.transform.position;
            Assert.InRange(tip.z, PlowPose.BladeAhead - 0.1f, PlowPose.BladeAhead + 0.1f);
            // The tip sits BladeAhead metres ahead, within 0.1 m, and no more than 0.2 m above the
            // player's position.
            Assert.InRange(tip.y, 0f, 0.2f);
        }
    }
}
