/*
 * Loads snowman faces as a saved world would: a ZDO is given a shape, a size and a paid cost, and
 * ZNetScene makes the object from it. The facts then check that removing a face with the hammer,
 * or losing the solid snow behind it, drops that paid cost as items at the spot. PickUp lists the
 * drops within 3 m as a sorted string and destroys them, so no later fact finds them.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    [Collection("world")]
    public sealed class FaceTests
    {
        private readonly World m_world;
        public FaceTests(World world) { m_world = world; }

        // A face as a world saved it, loaded by the game.
        private static SnowmanFace Load(Vector3 at, string paid)
        {
            // ZNetScene finds the prefab for a ZDO by this stable hash of the prefab name.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, SnowmanFaces.PrefabName.GetStableHashCode());
            zdo.Set(SnowmanFaces.ShapeKey, 1);
            zdo.Set(SnowmanFaces.SizeKey, new Vector3(1.2f, 0.5f, 0.8f));
            zdo.Set(SnowmanFaces.PaidKey, paid);
            ZNetScene.instance.CreateObjects();
            return ZNetScene.instance.FindInstance(zdo).GetComponent<SnowmanFace>();
        }

        // The items dropped near a spot, by prefab, taken away.
        private static string PickUp(Vector3 at)
        {
            ItemDrop[] drops = Object.FindObjectsOfType<ItemDrop>().Where(d => (d.transform.position - at).magnitude < 3f).ToArray();
            // Sorted, so the result does not depend on search order: "Wood:3, Stone:2" comes back
            // as "Stone:2,Wood:3".
            string found = string.Join(",", drops.Select(d => Utils.GetPrefabName(d.gameObject) + ":" + d.m_itemData.m_stack).OrderBy(s => s));
            foreach (ItemDrop d in drops) Object.Destroy(d.gameObject);
            return found;
        }

        [Fact]
        public void ASavedFaceLoadsAndTheHammerGivesItsCostBack()
        {
            Vector3 at = new Vector3(-70f, WorldGenerator.GroundHeight + 1f, 70f);
            SnowmanFace face = Load(at, "Wood:3, Stone:2");
            // Element 2 of the layout is the nose, placed for the saved size.
            Assert.Equal(SnowmanMath.Layout(false, 1.2f, 0.5f, 0.8f)[2].At, face.transform.Find("nose").localPosition);
            Assert.Contains("The hammer takes them off and gives back 3 ", face.GetHoverText());
            m_world.Host.Player.RemovePiece(face.GetComponent<Piece>());
            Assert.Equal("Stone:2,Wood:3", PickUp(at));
        }

        [Fact]
        public void AFaceFallsOffOnceTheSnowBehindItIsGone()
        {
            Vector3 at = new Vector3(-67f, WorldGenerator.GroundHeight + 1f, 67f), middle = at + Vector3.up * 0.6f;
            // A 1.5 m ball of solid snow fills the space behind the face.
            SolidSnow.Do(VolumeOp.Add, middle, 1.5f, 1f, Vector3.up, out int made);
            SnowmanFace face = Load(at, "Wood:1");
            int fell = SnowmanFaces.FellOff;
            m_world.Host.Frames(500);
            Assert.True(face);
            SolidSnow.Do(VolumeOp.Dig, middle, 2.5f, 1f, Vector3.up, out made);
            // The wider 2.5 m dig takes every chunk away.
            Assert.Empty(SolidSnow.Chunks);
            // The first check without the snow waits; the second drops the face's cost.
            m_world.Host.Frames(150);
            Assert.True(face);
            m_world.Host.Frames(150);
            Assert.False(face);
            Assert.Equal(fell + 1, SnowmanFaces.FellOff);
            // Only the 1 Wood the face was paid with drops.
            Assert.Equal("Wood:1", PickUp(at));
        }
    }
}
