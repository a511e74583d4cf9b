/*
 * Appends text rows to result files, each row starting with an acquisition timestamp formatted as
 * "yyyy-MM-dd HH:mm:ss" and followed by comma-separated values. Every method is static and keeps
 * no state. Each write opens its target in append mode with GB2312 encoding, writes one line and
 * disposes the writer, so repeated calls for the same file add one row per call. The profile
 * exporter takes a flags mask and writes one file per selected value, with file names built from
 * an output directory and the acquisition date.
 */
using System;
using System.Linq;
using System.Text;
using Flux.Data;
using System.IO;
using System.Windows;
using DSP;
using FluxDataLoader;
using LidarWare.Tools;
using AVORS.DataVisualBuilder;
using Flux.DSP;

namespace FluxDataVisual.App
{
    public static class ExportFunc
    {
        /// <summary>
        /// Writes one row holding the timestamp followed by every element of flx in array order.
        /// </summary>
        public static void OutputFluxData(string fileName,DateTime acquiredAt, float[] flx)
        {
            using (StreamWriter swriter = new StreamWriter(fileName, true, Encoding.GetEncoding("GB2312")))
            {
                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", flx)));
            }
        }

        public static void OutputFluxDataWithIntegralMode(string fileName,int range, DateTime acquiredAt, float resFlxPM10, float[] flxPM10, float resFlxPM2dot5, float[] flxPM2dot5)
        {
            // Sums only the leading bins that fall within range. For example, range 1000 with
            // resolution 7.5 gives 133.33, which truncates to 133 elements. Take returns the whole
            // array if the count exceeds its length. NaN bins are filtered out so one gap does not
            // turn the whole sum into NaN.
            float flxSumPM10 = flxPM10.Take((int)(range / resFlxPM10)).Where((float f) => !float.IsNaN(f)).Sum();
            float flxSumPM2dot5 = flxPM2dot5.Take((int)(range / resFlxPM2dot5)).Where((float f) => !float.IsNaN(f)).Sum();
            using (StreamWriter sw = new StreamWriter(fileName, true, Encoding.GetEncoding("GB2312")))
            {
                // The column order is PM2.5 sum then PM10 sum, the reverse of the parameter order.
                sw.WriteLine(string.Format("{0},{1},{2}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), flxSumPM2dot5, flxSumPM10));
            }
        }

        /// <summary>
        /// fileName is used as a directory. Each defined Algrithm value whose bits overlap
        /// selectedAlgorithms gets its own dated file, and each receives one row per call.
        /// </summary>
        public static void OutputPMTData(string fileName, Algrithm selectedAlgorithms,DateTime acquiredAt,int? timeR,ProcessResult result)
        {
            // GetValues lists every defined member, so the loop checks each one against the mask
            // rather than decomposing the mask itself.
            Algrithm[] algorithms = (Algrithm[])Enum.GetValues(typeof(Algrithm));

            foreach (Algrithm a in algorithms)
            {
                if ((a & selectedAlgorithms) != 0)
                {
                    string algorithmName = PMTDataTypeNameConverter.GetAlgrithmStringName(a);
                    string fileNameFinal = string.Empty;
                    if (timeR != null)
                    {
                        // Format argument {3} is timeRange, placed before the date ({2}). With
                        // timeR 5 this gives "<dir>\<name>_5Min_<yyyyMMdd>.csv", one file per
                        // algorithm, interval and day.
                        fileNameFinal = string.Format("{0}\\{1}_{3}Min_{2}.csv", fileName, algorithmName, acquiredAt.ToString("yyyyMMdd"),timeR);
                    }
                    else
                    {
                        // Without an interval the name is "<dir>\<name>_<yyyyMMdd>.csv".
                        fileNameFinal = string.Format("{0}\\{1}_{2}.csv", fileName, algorithmName, acquiredAt.ToString("yyyyMMdd"));
                    }
                    // The file is opened, and created if absent, before the switch. A selected
                    // value that reaches the default branch therefore still leaves an existing
                    // file with no row appended.
                    using (StreamWriter swriter = new StreamWriter(fileNameFinal, true, Encoding.GetEncoding("GB2312")))
                    {
                        switch (a)
                        {
                            case Algrithm.PR2Quasi:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.CHAPR2)));
                                break;
                            case Algrithm.PR2SolarS:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.CHBPR2)));
                                break;
                            case Algrithm.DPR:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.DPR)));
                                break;
                            case Algrithm.PM10:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.PM10)));
                                break;
                            case Algrithm.ExtAerosol:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.ExtAerosol)));
                                break;
                            case Algrithm.ExtDust:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.ExtDust)));
                                break;
                            case Algrithm.ExtSpherical:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.ExtSpherical)));
                                break;
                            case Algrithm.AOD:
                                // AOD is a single value rather than an array, and NaN is written
                                // as 0.
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), float.IsNaN(result.AOD) ? 0f : result.AOD));
                                break;
                            case Algrithm.PBL:
                                // The replacement swaps the NaN text that float formatting
                                // produces under a Chinese culture for "-". Under other cultures
                                // NaN text passes through unchanged.
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.PBL).Replace("非数字","-")));
                                break;
                            case Algrithm.Cloudbase:
                                // Cloudbase gets the same NaN-to-dash substitution as PBL.
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.Cloudbase).Replace("非数字", "-")));
                                break;
                           case Algrithm.RawDataCHA:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.CHARAW)));
                                break;
                            case Algrithm.RawDataCHB:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.CHBRAW)));
                                break;
                            case Algrithm.BackScattering:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.BackScattering)));
                                break;
                            case Algrithm.PM2Dot5:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.PM2Dot5)));
                                break;
                            case Algrithm.Visibility:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.Visibility)));
                                break;
                            case Algrithm.CHASNR:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.CHASNR)));
                                break;
                            case Algrithm.CHBSNR:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.CHBSNR)));
                                break;
                            case Algrithm.TotalPRDerivative:
                                swriter.WriteLine(string.Format("{0},{1}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), string.Join(",", result.TotalPRDerivative)));
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the same record to two files: direction values to fileNameWD and speed values to
        /// fileNameWS. Each row is the timestamp, a fixed label column, then one value per element
        /// of datas in order, so both files keep matching column positions.
        /// </summary>
        public static void OutputWindData(string fileNameWD,string fileNameWS,DateTime acquiredAt,WindSimpleData[] datas)
        {
            using (StreamWriter swriter = new StreamWriter(fileNameWD, true, Encoding.GetEncoding("GB2312")))
            {
                swriter.WriteLine(string.Format("{0},{1},{2}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), "水平风向", string.Join(",", datas.Select(d => d.WindDirection))));
            }

            // This second write runs independently of the first. If the first write throws, the
            // speed row is not written.
            using (StreamWriter swriter = new StreamWriter(fileNameWS, true, Encoding.GetEncoding("GB2312")))
            {
                swriter.WriteLine(string.Format("{0},{1},{2}", acquiredAt.ToString("yyyy-MM-dd HH:mm:ss"), "水平风速", string.Join(",", datas.Select(d => d.WindSpeed))));
            }
        }
    }
}
