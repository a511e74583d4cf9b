// Stand-in for the maker's LidarWare.Tools library (not published): the helpers, enums and
// particle-lidar record that the program calls, and nothing more.
using System;
using Flux.DAU.Data;
using Flux.Data;

namespace LidarWare.Tools
{
    public static class Helper
    {
        /// <summary>
        /// 清零数组
        /// </summary>
        public static void ZeroMe<T>(T[] array)
        {
            Array.Clear(array, 0, array.Length);
        }

        /// <summary>
        /// 光子数转为二进制
        /// </summary>
        public static byte[] ToBinary(this int[] data)
        {
            byte[] bytes = new byte[data.Length * sizeof(int)];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// 解开通量原始数据中的颗粒物与风廓线部分
        /// </summary>
        public static FluxRawDataEx ToExRowData(this FluxRawData raw)
        {
            return new FluxRawDataEx()
            {
                AcquiredAt = raw.AcquiredAt,
                A = ToIntArray(raw.AerosolData.A),
                B = ToIntArray(raw.AerosolData.B),
                Wind = WindSimpleDataHelper.ToWindSimpleDataArray(raw.WindDataBin),
                PMTResolution = raw.AerosolData.Resolution,
                PMTNumberOfPhoton = raw.AerosolData.NumberOfPhoton,
                PMTLaserEnergy = raw.AerosolData.Energy,
                SideAngle = raw.SideAngle,
                Temperature = raw.Temperature,
                BAR = raw.BAR,
                Humidity = raw.Humidity
            };
        }

        private static int[] ToIntArray(byte[] bytes)
        {
            int[] data = new int[bytes.Length / sizeof(int)];
            Buffer.BlockCopy(bytes, 0, data, 0, data.Length * sizeof(int));
            return data;
        }
    }

    /// <summary>
    /// 颗粒物解算参数
    /// </summary>
    public class AlgrithmParams
    {
        public static readonly AlgrithmParams Default = new AlgrithmParams();
    }

    /// <summary>
    /// 计算消光系数的方法
    /// </summary>
    public enum ExtMethod
    {
        ExtLidarMethod,
        Em0,
        MethodModel,
        ByBetaPerSr,
        Segmental,
        Combine
    }

    /// <summary>
    /// 计算颗粒物浓度的方法
    /// </summary>
    public enum PMMethod
    {
        StandardCoef,
        Fernald,
        ExtMethod,
        ByPM25,
        M14_Func,
        R
    }

    /// <summary>
    /// 颗粒物雷达的数据产品
    /// </summary>
    [Flags]
    public enum Algrithm
    {
        None = 0,
        PR2Quasi = 1,
        PR2SolarS = 2,
        DPR = 4,
        PM10 = 8,
        ExtAerosol = 16,
        AOD = 32,
        ExtDust = 64,
        PBL = 128,
        Cloudbase = 256,
        RawDataCHA = 512,
        ExtSpherical = 1024,
        BackScattering = 2048,
        RawDataCHB = 4096,
        CHASNR = 8192,
        PM2Dot5 = 16384,
        Visibility = 32768,
        CHBSNR = 65536,
        TotalPRDerivative = 1048576
    }

    /// <summary>
    /// 颗粒物雷达的一条原始数据
    /// </summary>
    public class LidarRawData
    {
        public DateTime AcquiredAt { get; set; }
        public float AtomPressure { get; set; }
        public float Humidity { get; set; }
        public float Temperature { get; set; }
        public float InnerHumidity { get; set; }
        public float InnerTemperature { get; set; }
        public float LaserTemperature { get; set; }
        public GeoLocation Location { get; set; }
        /// <summary>A通道光子数</summary>
        public int[] A { get; set; }
        /// <summary>B通道光子数</summary>
        public int[] B { get; set; }
        public int NumberOfPhoton { get; set; }
        public float Energy { get; set; }
        /// <summary>距离分辨率(m)</summary>
        public float Resolution { get; set; }
    }

    /// <summary>
    /// 地理位置
    /// </summary>
    public class GeoLocation
    {
        public GeoLocation(float latitude, float longitude, float altitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public float Latitude { get; set; }
        public float Longitude { get; set; }
        public float Altitude { get; set; }
    }
}
