/*
 * Tests WindDataAvgGenerator, which averages wind profiles level by level as vectors: PrepareToSum
 * starts a mean, Sum adds a profile, Generate computes it, and WindData then holds the result. The
 * cases cover the speed and direction of the vector mean, levels with only NaN speeds, restarting,
 * and profiles of unequal length.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using FluxDataVisual.App;
using Wind.Data;
using Xunit;

namespace FluxDataVisual.Tests
{
    public class WindDataAvgGeneratorTests
    {
        public WindDataAvgGeneratorTests()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// 一条风廓线，每个 (风速, 风向) 一层，层间距50米
        /// </summary>
        private static WindData Profile(params float[] speedAndDirection)
        {
            // An odd trailing value is dropped by the integer division.
            return new WindData()
            {
                Datas = Enumerable.Range(0, speedAndDirection.Length / 2).Select(i => new WindRawData()
                {
                    Range = (i + 1) * 50,
                    WindSpeed = speedAndDirection[2 * i],
                    WindDirection = speedAndDirection[2 * i + 1]
                }).ToArray()
            };
        }

        private static WindDataAvgGenerator Mean(params WindData[] profiles)
        {
            var generator = new WindDataAvgGenerator();
            generator.PrepareToSum();
            foreach (var p in profiles)
                generator.Sum(p);
            generator.Generate();
            return generator;
        }

        [Fact]
        public void VectorMeanOfSeveralProfiles()
        {
            // Averaging 10 at 0° and 10 at 90° as vectors gives components of 5 and 5, so the
            // speed is √50 ≈ 7.071, not 10, at 45°.
            var mean = Mean(Profile(10, 0), Profile(10, 90)).WindData;

            Assert.Equal(50f, mean[0].Range);
            Assert.Equal(7.071, mean[0].WindSpeed, 3);
            Assert.Equal(45.0, mean[0].WindDirection, 3);
        }

        [Fact]
        public void MeanWestOfNorthLiesBetween0And360()
        {
            // 340° and 0° average to 350°, not −10°, so the direction stays within 0 to 360.
            var mean = Mean(Profile(10, 340), Profile(10, 0)).WindData;

            Assert.Equal(350.0, mean[0].WindDirection, 3);
        }

        [Fact]
        public void LevelWithOnlyNaNSpeedsIsNaN()
        {
            // Level 1 has only NaN speeds, so its speed and direction are NaN while its Range is
            // still set.
            var mean = Mean(Profile(10, 90, float.NaN, 90), Profile(20, 90, float.NaN, 180)).WindData;

            Assert.Equal(15.0, mean[0].WindSpeed, 3);
            Assert.True(float.IsNaN(mean[1].WindSpeed));
            Assert.True(float.IsNaN(mean[1].WindDirection));
            Assert.Equal(100f, mean[1].Range);
        }

        [Fact]
        public void PrepareToSumStartsANewMean()
        {
            var generator = Mean(Profile(10, 90));
            generator.PrepareToSum();
            generator.Sum(Profile(4, 270));
            generator.Generate();

            Assert.Equal(4.0, generator.WindData[0].WindSpeed, 3);
            Assert.Equal(270.0, generator.WindData[0].WindDirection, 3);
        }

        [Fact]
        public void ProfilesOfAnotherLengthKeepTheirOwnLevels()
        {
            // The second level comes only from the second profile, so its mean is 4, not 4 halved
            // by the shorter profile.
            var generator = Mean(Profile(10, 90), Profile(10, 90, 4, 180));

            Assert.Equal(2, generator.WindData.Length);
            Assert.Equal(10.0, generator.WindData[0].WindSpeed, 3);
            Assert.Equal(4.0, generator.WindData[1].WindSpeed, 3);
            Assert.Equal(100f, generator.WindData[1].Range);

            generator.PrepareToSum();
            // After the restart the result has one level, so the earlier second level is not kept.
            generator.Sum(Profile(6, 0));
            generator.Generate();

            Assert.Single(generator.WindData);
            Assert.Equal(6.0, generator.WindData[0].WindSpeed, 3);
        }
    }
}
