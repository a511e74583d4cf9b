// Stand-in for the records that the maker's cloud services and the flux device serve: one record a
// minute, generated from the device name and the record's time, so that the same query always
// gives the same records. Shared by the FLXMX, ComponentMX, ComponentExMX and FluxDAUClient stand-ins.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Flux.DAU.Data;
using Flux.Data;
using LidarWare.Tools;
using Wind.Data;

namespace FluxCloud
{
    public static class RecordSource
    {
        const int Bins = 300;
        const float Resolution = 15f;     // m
        const float WindLevelStep = 50f;  // m
        const int WindLevels = 60;

        /// <summary>
        /// 由设备名得到的设备编号
        /// </summary>
        public static Guid DevID(string devName)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(devName)));
        }

        /// <summary>
        /// 颗粒物雷达在该时刻的数据
        /// </summary>
        public static LidarRawData PMT(string devName, DateTime at)
        {
            Random random = RandomFor(devName, at);
            double day = DayPhase(at);
            double pbl = 900 + 500 * Math.Sin(day);
            double depolarization = 0.08 + 0.05 * Math.Cos(day);
            int[] a = new int[Bins], b = new int[Bins];
            for (int i = 0; i < Bins; i++)
            {
                double r = (i + 1) * Resolution;
                double aerosol = r < pbl ? 1 : Math.Exp(-(r - pbl) / 300);
                double overlap = 1 - Math.Exp(-r / 300);
                double signal = 2e9 * overlap * (0.2 + aerosol) * Math.Exp(-4e-4 * r) / (r * r);
                a[i] = Noisy(random, 20 + signal);
                b[i] = Noisy(random, 5 + signal * depolarization);
            }
            return new LidarRawData()
            {
                AcquiredAt = at,
                AtomPressure = (float)(1013 + 5 * Math.Cos(day)),
                Humidity = (float)(60 - 20 * Math.Sin(day)),
                Temperature = (float)(15 + 8 * Math.Sin(day)),
                InnerHumidity = 30,
                InnerTemperature = 25,
                LaserTemperature = 28,
                Location = Location(devName),
                A = a,
                B = b,
                NumberOfPhoton = 1000,
                Energy = 20,
                Resolution = Resolution
            };
        }

        /// <summary>
        /// 风廓线雷达在该时刻的数据，每50米一层
        /// </summary>
        public static WindRawData[] Wind(string devName, DateTime at)
        {
            Random random = RandomFor(devName, at);
            double day = DayPhase(at);
            double turn = DevID(devName).GetHashCode() % 90;
            return Enumerable.Range(1, WindLevels).Select(level => new WindRawData()
            {
                Range = level * WindLevelStep,
                WindSpeed = (float)(3 + level * 0.1 + 2 * Math.Sin(day) + random.NextDouble()),
                WindDirection = (float)((360 + 180 + turn + 90 * Math.Sin(day) + level + 10 * random.NextDouble()) % 360),
                WindSNR = (float)(30 - level * 0.4),
                VerticalAirFlow = (float)(random.NextDouble() - 0.5)
            }).ToArray();
        }

        public static WindDataBin WindBin(string devName, DateTime at)
        {
            return new WindDataBin() { AcquiredTime = at, Data = WindDataHelper.ToBinary(Wind(devName, at)), Location = Location(devName) };
        }

        /// <summary>
        /// 通量雷达在该时刻的数据：颗粒物与风廓线打包在一起
        /// </summary>
        public static FluxRawData Flux(string devName, DateTime at)
        {
            LidarRawData pmt = PMT(devName, at);
            WindSimpleData[] wind = Wind(devName, at).Select(w => new WindSimpleData() { Range = w.Range, WindDirection = w.WindDirection, WindSpeed = w.WindSpeed }).ToArray();
            return new FluxRawData()
            {
                AcquiredAt = at,
                BAR = pmt.AtomPressure,
                Humidity = pmt.Humidity,
                Temperature = pmt.Temperature,
                SideAngle = 45,
                DevHumidity = pmt.InnerHumidity,
                DevTemperature = pmt.InnerTemperature,
                LaserTemperature = pmt.LaserTemperature,
                Location = pmt.Location,
                AerosolData = new AerosolPartData() { A = pmt.A.ToBinary(), B = pmt.B.ToBinary(), NumberOfPhoton = pmt.NumberOfPhoton, Energy = pmt.Energy, Resolution = pmt.Resolution },
                WindDataBin = wind.ToBinary()
            };
        }

        static GeoLocation Location(string devName)
        {
            byte[] id = DevID(devName).ToByteArray();
            return new GeoLocation(30 + id[0] / 25.6f, 110 + id[1] / 25.6f, 50 + id[2]);
        }

        static double DayPhase(DateTime at)
        {
            return (at.TimeOfDay.TotalHours - 9) / 24 * 2 * Math.PI;
        }

        static Random RandomFor(string devName, DateTime at)
        {
            return new Random(DevID(devName).GetHashCode() ^ (int)(at.Ticks / TimeSpan.TicksPerMinute));
        }

        static int Noisy(Random random, double count)
        {
            return Math.Max(0, (int)(count + Math.Sqrt(count) * (random.NextDouble() * 2 - 1)));
        }
    }

    /// <summary>
    /// 按分钟逐条取出一台设备一个时段的数据
    /// </summary>
    public class RecordQuery<T> where T : class
    {
        private readonly Func<string, DateTime, T> _create;
        private DateTime _next, _end;

        public RecordQuery(Func<string, DateTime, T> create)
        {
            _create = create;
        }

        public string DevName { get; set; }

        public void Begin(DateTime from, DateTime to)
        {
            _next = new DateTime(from.Ticks - from.Ticks % TimeSpan.TicksPerMinute);
            if (_next < from) _next = _next.AddMinutes(1);
            _end = to;
        }

        /// <summary>
        /// 下一条数据，取完后为 null
        /// </summary>
        public T Next()
        {
            if (_next >= _end)
                return null;
            T record = _create(DevName, _next);
            _next = _next.AddMinutes(1);
            return record;
        }
    }
}
