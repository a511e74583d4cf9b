// Stand-in for the maker's Flux.Data library (not published): the unpacked flux record and its wind levels.
using System;
using System.IO;

namespace Flux.Data
{
    /// <summary>
    /// 解开的通量数据
    /// </summary>
    public class FluxRawDataEx
    {
        public DateTime AcquiredAt { get; set; }
        public int[] A { get; set; }
        public int[] B { get; set; }
        public WindSimpleData[] Wind { get; set; }
        public float PMTResolution { get; set; }
        public int PMTNumberOfPhoton { get; set; }
        public float PMTLaserEnergy { get; set; }
        public float SideAngle { get; set; }
        public float Temperature { get; set; }
        public float BAR { get; set; }
        public float Humidity { get; set; }
    }

    /// <summary>
    /// 一层的水平风
    /// </summary>
    public class WindSimpleData
    {
        public float Range { get; set; }
        public float WindDirection { get; set; }
        public float WindSpeed { get; set; }
    }

    public static class WindSimpleDataHelper
    {
        public static byte[] ToBinary(this WindSimpleData[] datas)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                foreach (WindSimpleData d in datas)
                {
                    w.Write(d.Range);
                    w.Write(d.WindDirection);
                    w.Write(d.WindSpeed);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static WindSimpleData[] ToWindSimpleDataArray(byte[] data)
        {
            WindSimpleData[] datas = new WindSimpleData[data.Length / 12];
            using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
            {
                for (int i = 0; i < datas.Length; i++)
                    datas[i] = new WindSimpleData() { Range = r.ReadSingle(), WindDirection = r.ReadSingle(), WindSpeed = r.ReadSingle() };
            }
            return datas;
        }
    }
}
