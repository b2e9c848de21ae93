using System.Linq;
using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    [Collection("world")]
    public sealed class ShapingTests
    {
        private readonly World m_world;
        public ShapingTests(World world) { m_world = world; }

        private static int Carried(Player p) => p.GetInventory().CountItems(SnowItem.NameToken);
        private static long Total() => SolidSnow.Chunks.Values.Sum(c => SnowVoxel.Sum(c.D));

        private void Press(KeyCode key)
        {
            Input.Press(key, true);
            m_world.Host.Frames(1);
            Input.Press(key, false);
        }

        // One stroke: the attack key (or the block key), then time for the next stroke.
        private void Stroke(bool dig)
        {
            m_world.Host.Player.SetControls(Vector3.zero, !dig, false, false, false, dig, false, false, false, false, false);
            m_world.Host.Frames(20);
        }

        private static void RemoveChunks()
        {
            foreach (SnowChunk c in SolidSnow.Chunks.Values.ToList()) ZNetScene.instance.Destroy(c.gameObject);
        }

        [Fact]
        public void PilingUpPaysInSnowAndDiggingGivesItBack()
        {
            Player player = m_world.Host.Player;
            Vector3 was = player.transform.position;
            Transform oldEye = player.m_eye;
            player.transform.position = new Vector3(-70f, WorldGenerator.GroundHeight, -70f);
            // Eyes 1.7 m up looking ahead and a little up, a camera behind them, a shovel in hand.
            Transform eye = new GameObject("Eye").transform;
            eye.SetParent(player.transform, false);
            eye.localPosition = Vector3.up * 1.7f;
            eye.rotation = Quaternion.Euler(-20f, 0f, 0f);
            player.m_eye = eye;
            SnowCamera.Smooth.Value = false;   // the camera stays on the line from the eyes
            ItemDrop.ItemData shovel = player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Shovel"), 1);
            player.EquipItem(shovel);
            Press(KeyCode.G);
            Assert.True(SnowShaping.Active);
            m_world.Host.Frames(5);   // the hint by the crosshair, and the shaping keys in place of the combat hints
            Assert.NotEmpty(Hud.instance.m_hoverName.text);
            Assert.False(KeyHints.instance.m_combatHints.activeSelf);

            // Without Snow the pile is refused (aimed at the ground, the brush goes onto the deep snow over it);
            // with Snow, the ball falls onto the deep snow and is paid for.
            eye.rotation = Quaternion.Euler(35f, 0f, 0f);
            m_world.Host.Frames(1);
            Stroke(false);
            Assert.Contains(m_world.Host.Log, l => l.Contains("refused") && l.Contains("Not enough Snow"));
            Assert.Contains(m_world.Host.Log, l => l.Contains("the view met deep snow") && l.Contains("onto the deep snow"));
            eye.rotation = Quaternion.Euler(-20f, 0f, 0f);
            m_world.Host.Frames(1);
            Assert.Empty(SolidSnow.Chunks);
            SnowItem.Give(player, 100);
            Stroke(false);
            float volume = SnowVoxel.Volume(Total());
            Assert.InRange(100 - Carried(player), volume * 4f - 1f, volume * 4f + 1f);
            Assert.InRange(volume, 3f, 6f);
            Vector3 aim = eye.position + eye.forward * 5f;
            float top = WorldGenerator.GroundHeight + SnowDay.Snow.DepthAt(aim);
            Assert.True(SolidSnow.DensityAt(new Vector3(aim.x, top + 0.5f, aim.z)) >= 128f);
            Assert.True(SolidSnow.DensityAt(aim) < 128f);

            // Digging where the view meets the drawn snow takes it away and gives its Snow back.
            int before = Carried(player);
            eye.rotation = Quaternion.identity;
            m_world.Host.Frames(30);
            Stroke(true);
            Assert.Contains(m_world.Host.Log, l => l.Contains("view met solid snow"));
            float dug = volume - SnowVoxel.Volume(Total());
            Assert.True(dug > 1f);
            Assert.InRange(Carried(player) - before, dug * 4f - 1f, dug * 4f + 1f);

            Press(KeyCode.G);
            Assert.False(SnowShaping.Active);
            player.UnequipItem(shovel);
            player.GetInventory().RemoveItem(shovel.m_shared.m_name, 1);
            player.GetInventory().RemoveItem(SnowItem.NameToken, 1000);
            RemoveChunks();
            SnowCamera.Smooth.Value = true;
            Object.DestroyImmediate(eye.gameObject);
            player.m_eye = oldEye;
            player.transform.position = was;
        }

        [Fact]
        public void AChunkSurvivesAReloadAndAnotherPlayersPileReachesIt()
        {
            Vector3 c = new Vector3(67f, 34f, -67f);
            SolidSnow.Do(VolumeOp.Add, c, 1.5f, 1f, Vector3.up, out int made);
            Assert.Equal(1, made);
            float density = SolidSnow.DensityAt(c);
            Assert.Equal(255f, density);

            // The chunk objects go as when the zone unloads; the game makes them again from their ZDOs.
            foreach (SnowChunk chunk in SolidSnow.Chunks.Values.ToList()) Object.Destroy(chunk.gameObject);
            Assert.Equal(0f, SolidSnow.DensityAt(c));
            ZNetScene.instance.CreateObjects();
            Assert.Equal(density, SolidSnow.DensityAt(c));

            // A pile another player made beside it arrives as their stroke and is made here too.
            Vector3 pile = c + new Vector3(3f, 0f, 0f);
            Assert.True(SolidSnow.DensityAt(pile) < 128f);
            SolidSnow.OnEdit(ZDOMan.GetSessionID() + 1, new ZPackage(SnowWire.Edit(VolumeOp.AddPile, pile, 1f, 1f).GetArray()));
            Assert.True(SolidSnow.DensityAt(pile) >= 128f);
            RemoveChunks();
        }

        [Fact]
        public void OfTwoCopiesOfAChunkTheLowerIdIsKeptWithBothSnowsAndOursRemoved()
        {
            // Another player's copy (the lower id) loads here after ours, made at once in the same chunk.
            Vector3 c = new Vector3(67f, 34f, -67f), d = c + new Vector3(3f, 0f, 0f);
            SolidSnow.Do(VolumeOp.Add, c, 1f, 1f, Vector3.up, out int made);
            ZDO theirs = SolidSnow.Chunks.Values.Single().GetComponent<ZNetView>().GetZDO();
            theirs.SetOwner(ZDOMan.GetSessionID() + 1);
            Object.Destroy(SolidSnow.Chunks.Values.Single().gameObject);
            SolidSnow.Do(VolumeOp.Add, d, 1f, 1f, Vector3.up, out made);
            ZDO ours = SolidSnow.Chunks.Values.Single().GetComponent<ZNetView>().GetZDO();
            ZNetScene.instance.CreateObjects();
            Assert.Same(theirs, SolidSnow.Chunks.Values.Single().GetComponent<ZNetView>().GetZDO());
            Assert.False(ours.IsValid());
            Assert.True(SolidSnow.DensityAt(c) >= 128f && SolidSnow.DensityAt(d) >= 128f);
            RemoveChunks();
        }

        [Fact]
        public void SolidSnowMeltsInAWarmBiomeAndKeepsInTheDeepNorth()
        {
            Vector3 warm = new Vector3(WorldGenerator.WarmFromX + 100f, 44f, 4f), cold = new Vector3(500f, 44f, -100f);
            long Sum(Vector3 p) => SnowVoxel.Sum(SolidSnow.Chunks[SnowVoxel.Key(SnowVoxel.ChunkOf(p.x), SnowVoxel.ChunkOf(p.y), SnowVoxel.ChunkOf(p.z))].D);
            float minutes = Melting.WarmMinutes.Value;
            Melting.WarmMinutes.Value = 0.05f;
            SolidSnow.Do(VolumeOp.Add, warm, 1.5f, 1f, Vector3.up, out int made);
            SolidSnow.Do(VolumeOp.Add, cold, 1.5f, 1f, Vector3.up, out made);
            long warmBefore = Sum(warm), coldBefore = Sum(cold);
            m_world.Host.Frames(300);
            Assert.True(Sum(warm) < warmBefore);
            Assert.Equal(coldBefore, Sum(cold));
            Melting.WarmMinutes.Value = minutes;
            RemoveChunks();
        }
    }
}
