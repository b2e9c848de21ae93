using System;
using System.Collections.Generic;
using Xunit;

namespace SnowDay.Tests
{
    public sealed class BuildupMathTests
    {
        // Two trunks in zone (1, 0) on its grid points x 32 and 34, z 34: a wide well and a narrow one.
        private static readonly List<TreeSpot> Spots = new List<TreeSpot>
        {
            new TreeSpot(63.5f, 1.5f, 4f),
            new TreeSpot(65.5f, 1.5f, 1f),
        };

        [Fact]
        public void LevelIsTheFloorOfFiftyStepsInsideNoneToFull()
        {
            Assert.Equal(4, BuildupMath.Level(0.099f));
            Assert.Equal(50, BuildupMath.Level(1.5f));
            Assert.Equal(0, BuildupMath.Level(-0.5f));
        }

        [Fact]
        public void SnowSecondsCountsTheSnowingSpellsPartsInsideTheStretch()
        {
            // Spells of 100 s; 1 and 3 snow, and none outside 1 to 3 may be asked.
            Func<long, bool> odd = k => k >= 1 && k <= 3 ? k % 2 == 1 : throw new ArgumentOutOfRangeException(nameof(k));
            Assert.Equal(50d + 20d, BuildupMath.SnowSeconds(150, 320, 100, odd));
            Assert.Equal(50d, BuildupMath.SnowSeconds(150, 300, 100, odd));
        }

        [Fact]
        public void AdvanceAndMeltStayBetweenNoneAndFull()
        {
            Assert.Equal(0.75f, BuildupMath.Advance(0.25f, 600, 1200f), 5);
            Assert.Equal(1f, BuildupMath.Advance(0.9f, 600, 1200f));
            // Six of sixty 30-minute days take off a tenth; an unread day length counts as 30 minutes.
            Assert.Equal(0.4f, BuildupMath.Melt(0.5f, 10800, 60f, 1800f), 5);
            Assert.Equal(0.4f, BuildupMath.Melt(0.5f, 10800, 60f, 0f), 5);
            Assert.Equal(0f, BuildupMath.Melt(0.05f, 10800, 60f, 1800f));
        }

        [Fact]
        public void WellGridRisesSmoothlyFromTheNearestTrunkAndIsNullWhereNoWellReaches()
        {
            byte[] grid = BuildupMath.WellGrid(1, 0, Spots);
            Assert.Equal(65 * 65, grid.Length);
            Assert.Equal(0, grid[34 * 65 + 32]);
            Assert.Equal(0, grid[34 * 65 + 34]);   // the narrow well, inside the wide one
            Assert.Equal(40, grid[34 * 65 + 33]);  // a quarter of the wide well's radius out
            Assert.Equal(255, grid[34 * 65 + 36]); // its edge
            Assert.Equal(255, grid[0]);
            Assert.Null(BuildupMath.WellGrid(0, 1, Spots));
        }

        [Fact]
        public void OpenIsOneOutsideTheMapsAndLowAtATrunk()
        {
            var set = new TreeSet(new Dictionary<long, byte[]> { [BuildupMath.Key(1, 0)] = BuildupMath.WellGrid(1, 0, Spots) }, 1);
            Assert.Equal(1f, TreeSet.Empty.Open(63.5f, 1.5f));
            Assert.Equal(1f, set.Open(95.9f, 31.9f)); // past the zone's last grid point
            Assert.Equal(0f, set.Open(63.5f, 1.5f));
            Assert.Equal(20f / 255f, set.Open(64f, 1.5f), 5);
        }
    }
}
