// Stand-in for the maker's Flux.DAU.Data library (not published): the flux device's records.
using System;
using LidarWare.Tools;

namespace Flux.DAU.Data
{
    /// <summary>
    /// 通量雷达的一条原始数据
    /// </summary>
    public class FluxRawData
    {
        public DateTime AcquiredAt { get; set; }
        public float BAR { get; set; }
        public float Humidity { get; set; }
        public float Temperature { get; set; }
        public float SideAngle { get; set; }
        public float DevHumidity { get; set; }
        public float DevTemperature { get; set; }
        public float LaserTemperature { get; set; }
        public GeoLocation Location { get; set; }
        public AerosolPartData AerosolData { get; set; }
        /// <summary>打包的风廓线(WindSimpleData[])</summary>
        public byte[] WindDataBin { get; set; }
    }

    /// <summary>
    /// 颗粒物部分，光子数打包为二进制
    /// </summary>
    public class AerosolPartData
    {
        public byte[] A { get; set; }
        public byte[] B { get; set; }
        public int NumberOfPhoton { get; set; }
        public float Energy { get; set; }
        public float Resolution { get; set; }
    }

    public class FluxLidarInfo
    {
        public Guid DevID { get; set; }
    }
}
