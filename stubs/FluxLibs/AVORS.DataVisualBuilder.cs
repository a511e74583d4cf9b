// Stand-in for the maker's AVORS.DataVisualBuilder library (not published): the names of the
// particle-lidar products, as they stand in CSV file names and on check boxes.
using LidarWare.Tools;

namespace AVORS.DataVisualBuilder
{
    public static class PMTDataTypeNameConverter
    {
        /// <summary>
        /// 算法的名称，可用于文件名
        /// </summary>
        public static string GetAlgrithmStringName(this Algrithm a)
        {
            switch (a)
            {
                case Algrithm.PR2Quasi: return "A通道距离校正信号";
                case Algrithm.PR2SolarS: return "B通道距离校正信号";
                case Algrithm.DPR: return "退偏比";
                case Algrithm.PM10: return "PM10";
                case Algrithm.ExtAerosol: return "气溶胶消光系数";
                case Algrithm.AOD: return "光学厚度";
                case Algrithm.ExtDust: return "沙尘消光系数";
                case Algrithm.PBL: return "边界层高度";
                case Algrithm.Cloudbase: return "云底高度";
                case Algrithm.RawDataCHA: return "A通道原始数据";
                case Algrithm.ExtSpherical: return "球形粒子消光系数";
                case Algrithm.BackScattering: return "后向散射系数";
                case Algrithm.RawDataCHB: return "B通道原始数据";
                case Algrithm.CHASNR: return "A通道信噪比";
                case Algrithm.PM2Dot5: return "PM2.5";
                case Algrithm.Visibility: return "能见度";
                case Algrithm.CHBSNR: return "B通道信噪比";
                case Algrithm.TotalPRDerivative: return "总距离校正信号导数";
                default: return a.ToString();
            }
        }
    }
}
