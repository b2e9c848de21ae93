/*
 * Checks the deep snow layer in the live world: snowfall build-up, saving and sending it, how
 * untouched ground is drawn, and less snow under roofs and at tree trunks. xUnit makes a new
 * instance for each fact, and the constructor turns cheats on for the console commands. Place
 * records what a fact adds, and Dispose destroys it after the fact, sets the build-up back to none
 * and waits in Settle until no terrain is stale, so the next fact starts from plain ground.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    [Collection("world")]
    public sealed class DeepSnowTests : IDisposable
    {
        private readonly World m_world;
        /// <summary>
        /// Everything Place instantiates, destroyed in Dispose.
        /// </summary>
        private readonly List<GameObject> m_placed = new List<GameObject>();

        public DeepSnowTests(World world)
        {
            m_world = world;
            Terminal.m_cheat = true;
        }

        // the build-up back to none, the terrain drawn again, devcommands off
        public void Dispose()
        {
            foreach (GameObject go in m_placed) ZNetScene.instance.Destroy(go);
            // The buildup command needs cheats, so they are on just for it.
            Terminal.m_cheat = true;
            m_world.Host.Run("snowday buildup 0");
            Terminal.m_cheat = false;
            Settle();
        }

        private void Settle()
        {
            m_world.Host.Frames(50);
            // Waits frame by frame, at most 1000 times, until no terrain awaits redrawing; the
            // assert fails the fact if the limit runs out first.
            for (int i = 0; i < 1000 && SnowDepth.StaleCount() > 0; i++) m_world.Host.Frames(1);
            Assert.Equal(0, SnowDepth.StaleCount());
        }

        private GameObject Place(string prefab, Vector3 at)
        {
            // Instantiated directly rather than placed by the player, so no placement rules or
            // costs apply.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            m_placed.Add(go);
            return go;
        }

        private static float Ground => WorldGenerator.GroundHeight;
        /// <summary>
        /// The snow value that the configured full depth gives.
        /// </summary>
        private static float Full => SnowMath.GOfHeight(SnowDepth.Height.Value);

        [Fact]
        public void SnowfallRaisesTheBuildupWhichIsSavedSentAndSetByCheat()
        {
            // Without cheats the command is refused, and its reply mentions cheat.
            Terminal.m_cheat = false;
            Assert.Contains("cheat", m_world.Host.Run("snowday buildup 50%")[0]);
            Terminal.m_cheat = true;
            m_world.Host.Run("snowday buildup 0");
            SnowBuildup.Days.Value = 0.5f;   // 900 s of snowfall to full with the game's 1800 s days
            EnvMan.instance.m_debugEnv = "Snow";
            try
            {
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 225d);   // and 12 s of frames
                // 225 s of 900 is a quarter, and the frames add a little, hence 0.25 to 0.28.
                m_world.Host.Frames(600);
                Assert.InRange(SnowBuildup.Amount, 0.25f, 0.28f);
                Assert.StartsWith("Build-up: 2", m_world.Host.Run("snowday buildup")[0]);

                // a new session of the same world reads it back from the world's object
                GameObject main = ZNet.instance.gameObject;
                // With the weather Clear no more snow falls, so the same amount after the restart
                // can only come from what was saved.
                UnityEngine.Object.DestroyImmediate(ZNet.instance);
                main.AddComponent<ZNet>();
                EnvMan.instance.m_debugEnv = "Clear";
                m_world.Host.Frames(100);
                Assert.InRange(SnowBuildup.Amount, 0.25f, 0.28f);

                // a client takes the host's
                ZNet.s_isServer = false;
                ZPackage pkg = new ZPackage();
                // The amount 0.8 gives level 40, the floor of 0.8 × 50.
                pkg.Write(1); pkg.Write(0.8f); pkg.Write(true); pkg.Write("Snow");
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, SnowBuildup.AmountRpc, pkg);
                Assert.Equal(0.8f, SnowBuildup.Amount);
                Assert.Equal(40, SnowBuildup.Level);
            }
            finally
            {
                // Put back even when an assert fails, since later facts share the server flag, the
                // weather and the day setting.
                ZNet.s_isServer = true;
                EnvMan.instance.m_debugEnv = "";
                SnowBuildup.Days.Value = 30f;
            }
        }

        [Fact]
        public void UntouchedSnowIsDrawnAtTheBuildupAndTheGamesOwnWhenOff()
        {
            Vector3 spot = new Vector3(-10.5f, Ground, 10.5f);
            Settle();
            Assert.Equal(0.6f, World.G(spot), 3);
            m_world.Host.Run("snowday buildup 50%");
            Settle();
            // At 50% the drawn snow is halfway between the game's 0.6 and full, while GameG still
            // gives the game's own value.
            Assert.Equal((0.6f + Full) / 2f, World.G(spot), 2);
            Assert.Equal(0.6f, SnowDepth.GameG(spot), 3);
            // where the game's own snow is thin it stays
            WorldGenerator.DeepNorthSnow = 0.2f;
            try
            {
                // The cached depths are marked stale so the thinner game snow is read again.
                SnowDepth.Invalidate("thin snow");
                Settle();
                Assert.Equal(0.2f, World.G(spot), 3);
            }
            finally { WorldGenerator.DeepNorthSnow = 0.6f; }
            // With the feature off the game's own snow is drawn although the build-up is still
            // 50%.
            SnowDepth.On.Value = false;
            try
            {
                Settle();
                Assert.Equal(0.6f, World.G(spot), 3);
            }
            finally { SnowDepth.On.Value = true; }
        }

        [Fact]
        public void RoofedGroundKeepsTheGamesSnowButItsEdgesBuildUp()
        {
            // a 4 x 4 m roof 3 m up: its middle is more than 1 m from open sky
            for (int i = 0; i < 4; i++)
                Place("wood_floor", new Vector3(-40f + (i % 2 == 0 ? -1f : 1f), Ground + 3f, 40f + (i < 2 ? -1f : 1f)));
            m_world.Host.Run("snowday buildup 100%");
            m_world.Host.Frames(150);
            Settle();
            Assert.Equal(0.6f, World.G(new Vector3(-40.5f, Ground, 40.5f)), 3);
            // the game's heightmap builder asks the world generator from its own thread
            Color built = Task.Factory.StartNew(() => { WorldGenerator.instance.GetHeight(-40.5f, 40.5f, out Color m); return m; }, TaskCreationOptions.LongRunning).Result;
            Assert.Equal(0.6f, built.g, 3);
            // A point within a metre of the roof's edge builds up to full, as does open ground
            // outside it.
            Assert.Equal(Full, World.G(new Vector3(-41.5f, Ground, 41.5f)), 3);
            Assert.Equal(Full, World.G(new Vector3(-44.5f, Ground, 40.5f)), 3);
            Assert.StartsWith("under a roof at", UnderRoof.Here(new Vector3(-40.5f, Ground, 40.5f)));
        }

        [Fact]
        public void ATreeTrunkHasLessSnowAroundIt()
        {
            Place("Pinetree_01", new Vector3(30.5f, Ground, -29.5f));
            m_world.Host.Run("snowday buildup 100%");
            m_world.Host.Frames(300);
            Settle();
            // The game's 0.6 turned into a height, cut to the trunk share and turned back into a
            // snow value.
            float trunk = SnowMath.GOfHeight(TreeWells.TrunkShare * SnowMath.HeightOfG(0.6f));
            Assert.Equal(trunk, World.G(new Vector3(30.5f, Ground, -29.5f)), 2);
            float near = World.G(new Vector3(31.5f, Ground, -29.5f));
            // A metre out the snow lies strictly between the trunk's and full; 4 m out it is full.
            Assert.InRange(near, trunk + 0.01f, Full - 0.01f);
            Assert.Equal(Full, World.G(new Vector3(34.5f, Ground, -29.5f)), 3);
        }
    }
}
