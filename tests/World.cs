using System;
using System.IO;
using SnowDay.Example;
using UnityEngine;
using Xunit;

namespace SnowDay.Tests
{
    /// <summary>One stand-in world with the plug-in started by the example's host, shared by the tests.</summary>
    public sealed class World : IDisposable
    {
        public Host Host { get; }

        public World()
        {
            string dir = Path.Combine(Path.GetTempPath(), "snowday-tests-" + Guid.NewGuid().ToString("N"));
            Host = Host.Start(dir);
        }

        /// <summary>The snow's mask green at a spot.</summary>
        public static float G(Vector3 p) => Heightmap.FindHeightmap(p).GetCultivationMask(p);

        public void Dispose() => Host.Stop();
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}
