using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    [Collection("world")]
    public sealed class CameraTests
    {
        private readonly World m_world;
        public CameraTests(World world) { m_world = world; }

        [Fact]
        public void SmoothCameraEasesInStaysAboveDeepSnowAndOutOfSolidSnow()
        {
            Assert.Contains(m_world.Host.Log, l => l.Contains("3 of its sphere casts and 1 ray swapped"));
            // Eyes 1.8 m up looking a little up, so the game's camera, 4 m behind, goes down into the snow.
            Player player = m_world.Host.Player;
            Transform was = player.m_eye;
            Transform eye = new GameObject("Eye").transform;
            eye.position = player.transform.position + Vector3.up * 1.8f;
            eye.rotation = Quaternion.Euler(-20f, 0f, 0f);
            player.m_eye = eye;
            GameObject cam = GameCamera.instance.gameObject;
            float Distance() => (cam.transform.position - eye.position).magnitude;
            float top = WorldGenerator.GroundHeight + SnowMath.HeightOfG(World.G(Vector3.zero));

            m_world.Host.Frames(1);
            Assert.InRange(Distance(), 3.5f, 3.9f);
            m_world.Host.Frames(60);
            Assert.InRange(Distance(), 1f, 2f);
            Assert.True(cam.transform.position.y > top + 0.3f);

            // Off: the game's own snow check eases the camera in, and leaves it in the snow.
            SnowCamera.Smooth.Value = false;
            m_world.Host.Frames(60);
            Assert.True(cam.transform.position.y < top);
            SnowCamera.Smooth.Value = true;

            // Looking level, solid snow where the camera would be: it is kept out of it
            eye.rotation = Quaternion.identity;
            m_world.Host.Frames(60);
            Assert.Equal(4f, Distance(), 2);
            SolidSnow.Do(VolumeOp.Add, eye.position - eye.forward * 4f, 1.5f, 1f, Vector3.up, out _);
            m_world.Host.Frames(30);
            Assert.True(SolidSnow.DensityAt(cam.transform.position) < 107.5f);
            Assert.InRange(Distance(), 1.5f, 2.5f);
            foreach (SnowChunk chunk in System.Linq.Enumerable.ToList(SolidSnow.Chunks.Values)) ZNetScene.instance.Destroy(chunk.gameObject);

            // Where the snow is shovelled off, looking steeply up: the ground behind stops the camera, as in the game.
            Vector3 bare = new Vector3(85.5f, WorldGenerator.GroundHeight, 85.5f);
            TerrainComp.GetAndCreate(Heightmap.FindHeightmap(bare)).DoOperation(bare, Vector3.zero, new TerrainOp.Settings
                { m_paintType = TerrainModifier.PaintType.Cultivate, m_paintRadius = 6f, m_paintStrength = -1f, m_paintExp = 0f });
            eye.position = bare + Vector3.up * 1.8f;
            eye.rotation = Quaternion.Euler(-60f, 0f, 0f);
            m_world.Host.Frames(60);
            Assert.InRange(Distance(), 1.5f, 2.1f);
            Object.DestroyImmediate(eye.gameObject);
            player.m_eye = was;
        }
    }
}
