/*
 * Tests of trails in deep snow: players and creatures push snow into banks without losing any,
 * wading slows a walker, snowfall fills trails back in, trodden ground rises with the build-up,
 * and old saved snow is lowered on load. Snow is read through World.G, and sums over squares of
 * points show that snow was only moved. Each creature the tests place goes into m_placed, and
 * Dispose destroys them and returns the player to the origin. At 50 frames a second (3000 frames
 * are a minute elsewhere), 50 frames are a second and 500 are ten. Settings the tests change are
 * put back in finally blocks, since the World is shared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    [Collection("world")]
    public sealed class TrailTests : IDisposable
    {
        private readonly World m_world;
        /// <summary>
        /// Creatures placed by a test, destroyed in Dispose.
        /// </summary>
        private readonly List<GameObject> m_placed = new List<GameObject>();
        private static float Ground => WorldGenerator.GroundHeight;

        public TrailTests(World world) { m_world = world; }

        public void Dispose()
        {
            foreach (GameObject go in m_placed) ZNetScene.instance.Destroy(go);
            // One frame of Walk with a zero direction moves the player to the origin and leaves
            // the controls released.
            Walk(m_world.Host.Player, new Vector3(0f, Ground, 0f), Vector3.zero, 1);
        }

        private void Walk(Character who, Vector3 from, Vector3 dir, int frames)
        {
            who.transform.position = from;
            // Players move through SetControls and other characters through SetMoveDir; after the
            // frames Walk stops each the same way.
            if (who is Player p) p.SetControls(dir, false, false, false, false, false, false, false, false, false, false);
            else who.SetMoveDir(dir);
            m_world.Host.Frames(frames);
            if (who is Player q) q.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            else who.SetMoveDir(Vector3.zero);
        }

        // the snow of the grid points in a square of half-size r around c
        private static float Sum(Vector3 c, int r)
        {
            // Adds (2r + 1)² points at 1 m steps; r = 10 gives 441 points.
            float s = 0f;
            for (int x = -r; x <= r; x++)
                for (int z = -r; z <= r; z++) s += World.G(c + new Vector3(x, 0f, z));
            return s;
        }

        [Fact]
        public void WalkingPushesTheSnowItTakesIntoBanksBesideTheTrail()
        {
            // mid lies 6 m east of the start, on the trail the walk makes.
            Vector3 start = new Vector3(-70.5f, Ground, -60.5f), mid = start + new Vector3(6f, 0f, 0f);
            float before = Sum(mid, 10);
            Walk(m_world.Host.Player, start, Vector3.right, 200);
            float trail = 0f, bank = 0f;
            // Seven points on the trail line and seven more 2 m to the north, beside it.
            for (int x = -3; x <= 3; x++) { trail += World.G(mid + new Vector3(x, 0f, 0f)); bank += World.G(mid + new Vector3(x, 0f, 2f)); }
            // Seven untouched points at 0.6 sum to 4.2, so the trail must be below 4.1 and the
            // bank above 4.22.
            Assert.True(trail < 7 * 0.6f - 0.1f);
            Assert.True(bank > 7 * 0.6f + 0.02f);
            // The 441-point total is unchanged to one decimal: the walk moved snow and lost none.
            Assert.Equal(before, Sum(mid, 10), 1);
        }

        [Fact]
        public void TwoWolvesWalkingInStepBankAllTheSnowTheyTake()
        {
            // mid is halfway between the two wolves' lines, 6 m apart, and 4 m along them.
            Vector3 start = new Vector3(-10.5f, Ground, 50.5f), mid = start + new Vector3(3f, 0f, 4f);
            float before = Sum(mid, 10);
            foreach (float dx in new[] { 0f, 6f })
            {
                GameObject wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), start + new Vector3(dx, 0f, 0f), Quaternion.identity);
                m_placed.Add(wolf);
                wolf.GetComponent<Character>().SetMoveDir(Vector3.forward);
            }
            m_world.Host.Frames(100);
            // Even where the two trails' banks meet, the total is kept.
            Assert.Equal(before, Sum(mid, 10), 1);
        }

        [Fact]
        public void DeepSnowSlowsAWalkerByTheWadingSetting()
        {
            Player p = m_world.Host.Player;
            Vector3 start = new Vector3(-80.5f, Ground, 70.5f);
            Walk(p, start, Vector3.right, 50);
            float slowed = p.transform.position.x - start.x;
            // Turning both wading settings off gives the unslowed distance; the finally block puts
            // them back to 100 and 25.
            Wading.SlowdownPercent.Value = 0f;
            Wading.ExtraSlowdown.Value = 0f;
            // A lane 4 m north, in fresh snow.
            try { Walk(p, start + new Vector3(0f, 0f, 4f), Vector3.right, 50); }
            finally { Wading.SlowdownPercent.Value = 100f; Wading.ExtraSlowdown.Value = 25f; }
            // Unslowed, 50 frames, one second, cover m_speed metres to one decimal.
            Assert.Equal(p.m_speed, p.transform.position.x - start.x, 1);
            // With the settings on, the walker covers between half and nine tenths of that.
            Assert.InRange(slowed, 0.5f * p.m_speed, 0.9f * p.m_speed);

            // a wolf, which the game doesn't slow, is slowed like a player while the player rides it (its own trail left out)
            Character wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf")).GetComponent<Character>();
            m_placed.Add(wolf.gameObject);
            p.Ride(wolf);
            Wading.CreatureTrails.Value = false;
            try { Walk(wolf, start + new Vector3(0f, 0f, 8f), Vector3.right, 50); }
            finally { p.Ride(null); Wading.CreatureTrails.Value = true; }
            // The ridden wolf must fall in the same range as the player did.
            Assert.InRange(wolf.transform.position.x - start.x, 0.5f * p.m_speed, 0.9f * p.m_speed);
        }

        [Fact]
        public void ACreatureWithoutATrailOfItsOwnGetsOne()
        {
            Vector3 start = new Vector3(60.5f, Ground, 60.5f);
            GameObject wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), start, Quaternion.identity);
            m_placed.Add(wolf);
            Walk(wolf.GetComponent<Character>(), start, Vector3.forward, 200);
            // Four metres along its walk the snow is below 0.55, under the about 0.6 untouched
            // depth seen in the other tests.
            Assert.True(World.G(start + new Vector3(0f, 0f, 4f)) < 0.55f);
        }

        // Digs a trail at the spot and gives back its snow.
        private float Trail(Vector3 spot)
        {
            // The prefab digs a trail where it is placed; two frames let the terrain take the
            // change before it is read.
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("snow_walk_huge"), spot, Quaternion.identity);
            m_world.Host.Frames(2);
            return World.G(spot);
        }

        // Runs while it snows with these refill settings, and puts them back.
        private static void Snowing(float delay, float days, Action run)
        {
            // Sets the delay and days, forces the Snow environment through m_debugEnv, and in
            // finally clears it and restores 10 and 1.
            SnowRefill.Delay.Value = delay;
            SnowRefill.Days.Value = days;
            EnvMan.instance.m_debugEnv = "Snow";
            try { run(); }
            finally { EnvMan.instance.m_debugEnv = ""; SnowRefill.Delay.Value = 10f; SnowRefill.Days.Value = 1f; }
        }

        [Fact]
        public void ATrailFillsBackInWhileItSnows()
        {
            Vector3 spot = new Vector3(70.5f, Ground, -70.5f);
            float trail = Trail(spot);
            Assert.True(trail < 0.3f);
            Snowing(0f, 0.1f, () =>   // 180 s of snowfall fills it
            {
                // Net time jumps 24 s, and the 1600 frames add about 32 s more.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 24d);
                m_world.Host.Frames(1600);
            });
            // The trail gains at least 0.05 but does not pass 0.6.
            Assert.InRange(World.G(spot), trail + 0.05f, 0.6f);
        }

        [Fact]
        public void AnOldTrailFillsBackInWhileAnotherSpotOfItsTerrainKeepsChanging()
        {
            Vector3 spot = new Vector3(-85.5f, Ground, 10.5f);
            float trail = Trail(spot);
            Snowing(1f, 0.1f, () =>   // a minute's delay: the trail is past it, the steps 40 m away never are
            {
                // A 60 s jump puts the trail past the one-minute delay.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 60d);
                for (int i = 0; i < 3; i++)
                {
                    // a step 40 m away every 10 s
                    UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("snow_walk"), spot + new Vector3(40f, 0f, i), Quaternion.identity);
                    // Each 500 frames is about 10 s.
                    m_world.Host.Frames(500);
                }
            });
            // The trail refilled although other spots of its terrain kept changing.
            Assert.True(World.G(spot) > trail + 0.05f);
        }

        [Fact]
        public void SnowfallOwedForMoreThanOneStepIsGivenInTheNextSteps()
        {
            Vector3 spot = new Vector3(20.5f, Ground, 80.5f);
            float trail = Trail(spot);
            Snowing(0f, 0.5f, () =>   // a step is at most 90 s of snowfall, 180 s are owed at most
            {
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 180d);   // away while it snowed
                // About 40 s of frames for the owed snowfall to be given out.
                m_world.Host.Frames(2000);
            });
            Assert.True(World.G(spot) > trail + 0.11f);   // two full steps of 6 %
        }

        private static TerrainComp Paint(Vector3 spot, float strength)
        {
            // Applies a cultivate paint of the given strength within 0.6 m of the spot and returns
            // the terrain component, so a test can reach its ZDO.
            TerrainComp tc = TerrainComp.GetAndCreate(Heightmap.FindHeightmap(spot));
            tc.DoOperation(spot, Vector3.zero, new TerrainOp.Settings
                { m_paintType = TerrainModifier.PaintType.Cultivate, m_paintRadius = 0.6f, m_paintStrength = strength, m_paintExp = 0f });
            return tc;
        }

        [Fact]
        public void TroddenGroundRisesWithTheBuildupButNotAboveTheSnowAround()
        {
            Vector3 trail = new Vector3(-20.5f, Ground, -70.5f), bank = new Vector3(-24.5f, Ground, -70.5f);
            // The trail is lowered by 0.1 and the bank raised by 0.01, from 0.6 to 0.5 and 0.61.
            Paint(trail, -0.1f);
            Paint(bank, 0.01f);
            SnowRefill.Delay.Value = 0f;
            EnvMan.instance.m_debugEnv = "Clear";
            // The buildup command needs cheats on; finally turns them off again.
            Terminal.m_cheat = true;
            try
            {
                m_world.Host.Run("snowday buildup 8%");   // 4 steps: a rise, not a jump
                m_world.Host.Frames(400);
                float full = World.G(trail + new Vector3(3f, 0f, 0f));
                Assert.InRange(full, 0.61f, 0.7f);
                // The trail rises by as much as the untouched snow: with full 0.65 it reads 0.5 +
                // 0.05 = 0.55.
                Assert.Equal(0.5f + full - 0.6f, World.G(trail), 3);
                // The bank started at 0.61 and ends level with the snow around, not above it.
                Assert.Equal(full, World.G(bank), 3);
            }
            finally
            {
                // Resets the build-up, then 400 frames let it settle before the next test.
                m_world.Host.Run("snowday buildup 0");
                Terminal.m_cheat = false;
                SnowRefill.Delay.Value = 10f;
                EnvMan.instance.m_debugEnv = "";
                m_world.Host.Frames(400);
            }
        }

        [Fact]
        public void SnowSavedBy100IsLoweredOnceWhenItsTerrainLoads()
        {
            Vector3 spot = new Vector3(-40.5f, Ground, -80.5f);
            // Painting 0.3 raises the spot from 0.6 to 0.9; the ZDO is kept so its terrain data
            // can be copied.
            ZDO saved = Paint(spot, 0.3f).GetComponent<ZNetView>().GetZDO();
            // Destroys the terrain object, then rebuilds objects from their ZDOs and runs 500
            // frames so the terrain loads again.
            void Reload()
            {
                UnityEngine.Object.Destroy(TerrainComp.FindTerrainCompiler(spot).gameObject);   // the terrain unloads, and loads again from its save
                m_world.Host.Frames(1);
                ZNetScene.instance.CreateObjects();
                m_world.Host.Frames(500);
            }
            Reload();   // made by this version, unloaded before SnowDay saved it: kept
            Assert.Equal(0.9f, World.G(spot), 3);
            ZDOMan.instance.DestroyZDO(saved);   // the same snow saved by 1.0.0: a record without the done mark
            // The new record copies only the TCData bytes, position and prefab.
            ZDOMan.instance.CreateNewZDO(saved.GetPosition(), saved.GetPrefab()).Set("TCData", saved.GetByteArray("TCData"));
            Reload();
            // The same data now loads lowered, from 0.9 to 0.6.
            Assert.Equal(0.6f, World.G(spot), 3);
            // The status text reports one piece of terrain handled.
            Assert.Contains("1 pieces of terrain done", SnowRefill.OldStatus());
        }
    }
}
