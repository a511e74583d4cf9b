/*
 * Checks the CSV rows that ExportFunc writes for flux, integrated flux, particle products and
 * wind, by calling each writer and reading the file back as GB2312 text. xUnit builds a new
 * instance for each test, so each test gets its own empty temp folder, which Dispose deletes with
 * its contents. The invariant culture makes numbers come out as 1.5 and NaN.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using AVORS.DataVisualBuilder;
using DSP;
using Flux.Data;
using FluxDataVisual.App;
using LidarWare.Tools;
using Xunit;

namespace FluxDataVisual.Tests
{
    public class ExportFuncTests : IDisposable
    {
        private static readonly DateTime At = new DateTime(2026, 12, 10, 8, 30, 0);
        private static readonly Encoding GB2312 = Encoding.GetEncoding("GB2312");
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "FluxDataVisual.Tests", Guid.NewGuid().ToString("N"));

        public ExportFuncTests()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string[] Lines(string fileName)
        {
            return File.ReadAllLines(fileName, GB2312);
        }

        [Fact]
        public void OutputFluxDataAppendsOneLine()
        {
            string file = Path.Combine(_dir, "PM25通量.csv");
            // The header goes in first to show that each call appends a row after it instead of
            // replacing the file.
            File.WriteAllText(file, "时间/高度(m),50,100\r\n", GB2312);

            // A NaN level is written as NaN, not dropped, so each row keeps a column per height.
            ExportFunc.OutputFluxData(file, At, new[] { 1.5f, float.NaN });
            ExportFunc.OutputFluxData(file, At.AddMinutes(1), new[] { 2f, 3f });

            Assert.Equal(new[] { "时间/高度(m),50,100", "2026-12-10 08:30:00,1.5,NaN", "2026-12-10 08:31:00,2,3" }, Lines(file));
        }

        [Fact]
        public void IntegralModeSumsTheLevelsInRangeWithoutNaNAndWritesPM2Dot5First()
        {
            string file = Path.Combine(_dir, "传输总通量.csv");

            // With range 100 and spacing 50, only two levels count. The first series sums to 1,
            // skipping NaN, and the second to 2 + 3 = 5; the second sum comes first in the row.
            ExportFunc.OutputFluxDataWithIntegralMode(file, 100, At, 50f, new[] { 1f, float.NaN, 100f }, 50f, new[] { 2f, 3f, 100f });

            Assert.Equal(new[] { "2026-12-10 08:30:00,5,1" }, Lines(file));
        }

        [Fact]
        public void IntegralModeCountsTheLevelsOfAFractionalSpacing()
        {
            string file = Path.Combine(_dir, "传输总通量.csv");
            float[] flx = { 1f, 1f, 1f, 1f, 1f, 1f };

            // Spacing 2.5 fits four levels in 10, giving 4. Spacing 0.5 fits twenty, but the array
            // has only six, giving 6.
            ExportFunc.OutputFluxDataWithIntegralMode(file, 10, At, 2.5f, flx, 0.5f, flx);

            Assert.Equal(new[] { "2026-12-10 08:30:00,6,4" }, Lines(file));
        }

        [Fact]
        public void OutputPMTDataWritesOneFileForEachSelectedAlgorithm()
        {
            string folder = Path.Combine(_dir, "out");
            ProcessResult result = ProcessResult.Create(2, true);
            result.PM10 = new[] { 10f, 20f };
            // DPR is filled but not selected, so it gets no file.
            result.DPR = new[] { 0.1f, 0.2f };

            // The file name is the product name, an underscore and the date as yyyyMMdd; a null
            // time resolution adds nothing.
            ExportFunc.OutputPMTData(folder, Algrithm.PM10 | Algrithm.AOD, At, null, result);

            string pm10 = string.Format("{0}\\{1}_20261210.csv", folder, Algrithm.PM10.GetAlgrithmStringName());
            string aod = string.Format("{0}\\{1}_20261210.csv", folder, Algrithm.AOD.GetAlgrithmStringName());
            Assert.Equal(new[] { "2026-12-10 08:30:00,10,20" }, Lines(pm10));
            Assert.Equal(new[] { "2026-12-10 08:30:00,0" }, Lines(aod));
            Assert.Equal(2, Directory.GetFiles(_dir).Length);
        }

        [Fact]
        public void OutputPMTDataNamesTheTimeResolution()
        {
            string folder = Path.Combine(_dir, "out");
            ProcessResult result = ProcessResult.Create(1, true);
            result.PM2Dot5 = new[] { 7f };

            // A resolution of 10 adds _10Min before the date.
            ExportFunc.OutputPMTData(folder, Algrithm.PM2Dot5, At, 10, result);

            string file = string.Format("{0}\\{1}_10Min_20261210.csv", folder, Algrithm.PM2Dot5.GetAlgrithmStringName());
            Assert.Equal(new[] { "2026-12-10 08:30:00,7" }, Lines(file));
        }

        [Fact]
        public void OutputWindDataWritesDirectionAndSpeedRows()
        {
            string direction = Path.Combine(_dir, "风向.csv");
            string speed = Path.Combine(_dir, "风速.csv");
            var wind = new[]
            {
                new WindSimpleData() { Range = 50, WindDirection = 90, WindSpeed = 3.5f },
                new WindSimpleData() { Range = 100, WindDirection = 180, WindSpeed = 4f }
            };

            // Each file gets one row: the time, a label, then one value per level in array order.
            ExportFunc.OutputWindData(direction, speed, At, wind);

            Assert.Equal(new[] { "2026-12-10 08:30:00,水平风向,90,180" }, Lines(direction));
            Assert.Equal(new[] { "2026-12-10 08:30:00,水平风速,3.5,4" }, Lines(speed));
        }
    }
}
