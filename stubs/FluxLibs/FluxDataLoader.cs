// Stand-in for the maker's FluxDataLoader library (not published): the project that the load dialogs
// fill. It keeps a description file and one binary raw-data file in the project's folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DSP;
using Flux.DAU.Data;
using Flux.Data;
using LidarWare.Tools;

namespace FluxDataLoader
{
    /// <summary>
    /// 颗粒物通量分析项目
    /// </summary>
    public class PMFluxAnalystProject
    {
        public const string DescriptionFileName = "Project.flxprj";
        public const string RawDataFileName = "RawData.bin";

        private BinaryWriter _rawWriter;
        private readonly List<ProcessResult> _results = new List<ProcessResult>();

        public string ProjectName { get; set; }
        public string ProjectRoot { get; set; }
        public string DevName { get; set; }
        public Guid DevID { get; set; }
        public DateTime DataBeginTime { get; set; }
        public DateTime DataEndTime { get; set; }
        public string Comment { get; set; }
        public AlgrithmParams DefaultAlgrithmParams { get; set; }
        public bool UseDefaultAlgrithmParams { get; set; }
        public ExtMethod ExtinctionCoefficientMethod { get; set; }
        public PMMethod ParticulateMatterMethod { get; set; }

        public event EventHandler ComputeBegin;
        public event EventHandler ComputeEnd;
        public event EventHandler RawDataComputing;

        /// <summary>
        /// 创建项目目录并写入项目描述文件
        /// </summary>
        public void CreateNewProject()
        {
            Directory.CreateDirectory(ProjectRoot);
            File.WriteAllLines(Path.Combine(ProjectRoot, DescriptionFileName), new string[]
            {
                "ProjectName=" + ProjectName,
                "DevName=" + DevName,
                "DevID=" + DevID,
                "DataBeginTime=" + DataBeginTime.ToString("yyyy-MM-dd HH:mm:ss"),
                "DataEndTime=" + DataEndTime.ToString("yyyy-MM-dd HH:mm:ss"),
                "Comment=" + Comment,
                "UseDefaultAlgrithmParams=" + UseDefaultAlgrithmParams,
                "ExtinctionCoefficientMethod=" + ExtinctionCoefficientMethod,
                "ParticulateMatterMethod=" + ParticulateMatterMethod
            }, Encoding.UTF8);
        }

        public void BeginSaveRawData()
        {
            _rawWriter = new BinaryWriter(File.Create(Path.Combine(ProjectRoot, RawDataFileName)));
        }

        /// <summary>
        /// 保存一条原始数据的全部字段
        /// </summary>
        public void SaveRawData(FluxRawData raw)
        {
            _rawWriter.Write(raw.AcquiredAt.Ticks);
            foreach (float f in new float[] { raw.BAR, raw.Humidity, raw.Temperature, raw.SideAngle, raw.DevHumidity, raw.DevTemperature, raw.LaserTemperature })
                _rawWriter.Write(f);
            _rawWriter.Write(raw.Location != null);
            if (raw.Location != null)
            {
                _rawWriter.Write(raw.Location.Latitude);
                _rawWriter.Write(raw.Location.Longitude);
                _rawWriter.Write(raw.Location.Altitude);
            }
            WriteBytes(raw.AerosolData.A);
            WriteBytes(raw.AerosolData.B);
            _rawWriter.Write(raw.AerosolData.NumberOfPhoton);
            _rawWriter.Write(raw.AerosolData.Energy);
            _rawWriter.Write(raw.AerosolData.Resolution);
            WriteBytes(raw.WindDataBin);
        }

        public void EndSaveRawData()
        {
            _rawWriter.Close();
            _rawWriter = null;
        }

        /// <summary>
        /// 读回原始数据并逐条解算
        /// </summary>
        /// <param name="notify">是否发出 ComputeBegin、RawDataComputing 与 ComputeEnd 事件</param>
        public void LoadProject(bool notify)
        {
            _results.Clear();
            AlgrithmParams ap = DefaultAlgrithmParams ?? AlgrithmParams.Default;
            if (notify && ComputeBegin != null) ComputeBegin(this, EventArgs.Empty);
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(ProjectRoot, RawDataFileName))))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    FluxRawDataEx ex = ReadRawData(reader).ToExRowData();
                    ProcessResult result = ProcessResult.Create(ex.A.Length, true);
                    DataProcesser.C0(ExtinctionCoefficientMethod, ParticulateMatterMethod, ex.A, ex.B, ex.PMTResolution, ex.PMTNumberOfPhoton,
                        ex.PMTLaserEnergy, 0, 90, ex.Temperature, ex.BAR, ex.Humidity, ap, ref result, true);
                    _results.Add(result);
                    if (notify && RawDataComputing != null) RawDataComputing(this, EventArgs.Empty);
                }
            }
            if (notify && ComputeEnd != null) ComputeEnd(this, EventArgs.Empty);
        }

        private void WriteBytes(byte[] bytes)
        {
            _rawWriter.Write(bytes.Length);
            _rawWriter.Write(bytes);
        }

        private static FluxRawData ReadRawData(BinaryReader reader)
        {
            FluxRawData raw = new FluxRawData()
            {
                AcquiredAt = new DateTime(reader.ReadInt64()),
                BAR = reader.ReadSingle(),
                Humidity = reader.ReadSingle(),
                Temperature = reader.ReadSingle(),
                SideAngle = reader.ReadSingle(),
                DevHumidity = reader.ReadSingle(),
                DevTemperature = reader.ReadSingle(),
                LaserTemperature = reader.ReadSingle()
            };
            if (reader.ReadBoolean())
                raw.Location = new GeoLocation(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            raw.AerosolData = new AerosolPartData()
            {
                A = reader.ReadBytes(reader.ReadInt32()),
                B = reader.ReadBytes(reader.ReadInt32()),
                NumberOfPhoton = reader.ReadInt32(),
                Energy = reader.ReadSingle(),
                Resolution = reader.ReadSingle()
            };
            raw.WindDataBin = reader.ReadBytes(reader.ReadInt32());
            return raw;
        }
    }
}
