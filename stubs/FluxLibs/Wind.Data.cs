// Stand-in for the maker's Wind.Data library (not published): the wind lidar's profiles and their packing.
using System;
using System.IO;
using LidarWare.Tools;

namespace Wind.Data
{
    /// <summary>
    /// 一条风廓线
    /// </summary>
    public class WindData
    {
        public DateTime AcquiredTime { get; set; }
        public WindRawData[] Datas { get; set; }
        public GeoLocation Location { get; set; }
    }

    public class WindRawData
    {
        public float Range { get; set; }
        public float WindSpeed { get; set; }
        public float WindDirection { get; set; }
        public float WindSNR { get; set; }
        public float VerticalAirFlow { get; set; }
    }

    /// <summary>
    /// 打包的风廓线
    /// </summary>
    public class WindDataBin
    {
        public DateTime AcquiredTime { get; set; }
        public byte[] Data { get; set; }
        public GeoLocation Location { get; set; }
    }

    public static class WindDataHelper
    {
        public static byte[] ToBinary(WindRawData[] datas)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                foreach (WindRawData d in datas)
                {
                    w.Write(d.Range);
                    w.Write(d.WindSpeed);
                    w.Write(d.WindDirection);
                    w.Write(d.WindSNR);
                    w.Write(d.VerticalAirFlow);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static WindRawData[] ToWindRawDataArray(byte[] data)
        {
            WindRawData[] datas = new WindRawData[data.Length / 20];
            using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
            {
                for (int i = 0; i < datas.Length; i++)
                    datas[i] = new WindRawData() { Range = r.ReadSingle(), WindSpeed = r.ReadSingle(), WindDirection = r.ReadSingle(), WindSNR = r.ReadSingle(), VerticalAirFlow = r.ReadSingle() };
            }
            return datas;
        }
    }
}
