// Stand-in for the maker's DSP library (not published). DataProcesser.C0 stands in for the maker's
// lidar inversion, which is not rebuilt: it works every product out plainly from the counts,
// resolution, photon count and energy it is given (a Klett inversion with a fixed lidar ratio).
using System;
using LidarWare.Tools;

namespace DSP
{
    /// <summary>
    /// 大气透过率的归一方式：按激光能量E0归一
    /// </summary>
    public enum AtmoTransMode
    {
        E0L
    }

    /// <summary>
    /// 一条颗粒物数据的解算结果
    /// </summary>
    public class ProcessResult
    {
        public float[] CHARAW, CHBRAW, CHAPR2, CHBPR2, CHASNR, CHBSNR, DPR, TotalPRDerivative;
        public float[] ExtAerosol, ExtDust, ExtSpherical, BackScattering, PM10, PM2Dot5, Visibility;
        /// <summary>光学厚度</summary>
        public float AOD;
        /// <summary>两个边界层高度(m)</summary>
        public float[] PBL;
        /// <summary>至多四个云底高度(m)</summary>
        public float[] Cloudbase;

        public static ProcessResult Create(int length, bool fillNaN)
        {
            Func<int, float[]> create = n =>
            {
                float[] array = new float[n];
                if (fillNaN)
                    for (int i = 0; i < n; i++) array[i] = float.NaN;
                return array;
            };
            return new ProcessResult()
            {
                CHARAW = create(length), CHBRAW = create(length), CHAPR2 = create(length), CHBPR2 = create(length),
                CHASNR = create(length), CHBSNR = create(length), DPR = create(length), TotalPRDerivative = create(length),
                ExtAerosol = create(length), ExtDust = create(length), ExtSpherical = create(length),
                BackScattering = create(length), PM10 = create(length), PM2Dot5 = create(length), Visibility = create(length),
                AOD = float.NaN, PBL = create(2), Cloudbase = create(4)
            };
        }
    }

    public static class DataProcesser
    {
        const double LidarRatio = 50;          // sr
        const double MinSNR = 3;
        const double ReferenceExtinction = 0.02; // km^-1, at the far end of the profile
        const double PM2Dot5Factor = 1000 / 4.0; // ug/m3 per km^-1 (mass extinction 4 m2/g)
        const double PM10Factor = 1000 / 2.5;    // ug/m3 per km^-1 (mass extinction 2.5 m2/g)

        /// <summary>
        /// 解算一条颗粒物数据
        /// </summary>
        /// <param name="blindBins">不解算的近端距离门数</param>
        /// <param name="elevation">仰角(度)</param>
        /// <param name="computeAerosol">是否解算消光、颗粒物、边界层与云</param>
        /// <param name="maxHeight">解算光学厚度与边界层的最大高度(m)</param>
        /// <param name="dustDPR">沙尘的退偏比</param>
        /// <param name="sphericalDPR">球形粒子的退偏比</param>
        public static void C0(ExtMethod extMethod, PMMethod pmMethod, int[] a, int[] b, float resolution, int numberOfPhoton,
            float energy, int blindBins, float elevation, float temperature, float pressure, float humidity,
            AlgrithmParams algParams, ref ProcessResult result, bool computeAerosol,
            AtmoTransMode mode = AtmoTransMode.E0L, float maxHeight = 3000, float dustDPR = 0.25f, float sphericalDPR = 0.06f)
        {
            int n = a.Length;
            double bgA = Background(a), bgB = Background(b);
            double norm = Math.Max(1, numberOfPhoton) * (mode == AtmoTransMode.E0L && energy > 0 ? energy : 1);
            double sin = Math.Sin(elevation * Math.PI / 180);
            double[] pr2 = new double[n];
            for (int i = blindBins; i < n; i++)
            {
                double r = (i + 1) * resolution, sa = a[i] - bgA, sb = b[i] - bgB;
                result.CHARAW[i] = a[i];
                result.CHBRAW[i] = b[i];
                result.CHAPR2[i] = (float)(sa * r * r / norm);
                result.CHBPR2[i] = (float)(sb * r * r / norm);
                result.CHASNR[i] = a[i] > 0 ? (float)(sa / Math.Sqrt(a[i])) : float.NaN;
                result.CHBSNR[i] = b[i] > 0 ? (float)(sb / Math.Sqrt(b[i])) : float.NaN;
                result.DPR[i] = sa > 0 ? (float)(sb / sa) : float.NaN;
                pr2[i] = result.CHAPR2[i] + result.CHBPR2[i];
                if (i > blindBins)
                    result.TotalPRDerivative[i] = (float)((pr2[i] - pr2[i - 1]) / resolution);
            }
            if (!computeAerosol)
                return;

            // Klett：从最大高度以下最远的有效距离门向近端积分
            double dr = resolution / 1000.0, integral = 0;
            int top = Math.Min(n - 1, (int)(maxHeight / sin / resolution) - 1);
            int m = top;
            while (m > blindBins && !(result.CHASNR[m] >= MinSNR && pr2[m] > 0)) m--;
            result.AOD = 0;
            for (int i = m; i >= blindBins && pr2[m] > 0; i--)
            {
                if (pr2[i] <= 0)
                    continue;
                integral += 2 * pr2[i] * dr;
                double ext = pr2[i] / (pr2[m] / ReferenceExtinction + integral);
                double dpr = double.IsNaN(result.DPR[i]) ? sphericalDPR : result.DPR[i];
                double dust = Math.Max(0, Math.Min(1, (dpr - sphericalDPR) * (1 + dustDPR) / ((dustDPR - sphericalDPR) * (1 + dpr))));
                result.ExtAerosol[i] = (float)ext;
                result.ExtDust[i] = (float)(ext * dust);
                result.ExtSpherical[i] = (float)(ext * (1 - dust));
                result.BackScattering[i] = (float)(ext / LidarRatio);
                result.PM2Dot5[i] = (float)(ext * PM2Dot5Factor);
                result.PM10[i] = (float)(ext * PM10Factor);
                result.Visibility[i] = (float)(3.912 / ext);
                result.AOD += (float)(ext * dr * sin);
            }

            // 边界层：距离校正信号下降最快的高度，及其上方下降最快的高度
            int pbl = SteepestFall(pr2, blindBins + 1, m);
            if (pbl > 0)
            {
                result.PBL[0] = (float)((pbl + 1) * resolution * sin);
                int upper = SteepestFall(pr2, pbl + 2, m);
                if (upper > 0)
                    result.PBL[1] = (float)((upper + 1) * resolution * sin);
            }

            // 云底：有效信号陡增到前一距离门的四倍以上
            for (int i = blindBins + 1, k = 0; i < n && k < result.Cloudbase.Length; i++)
            {
                if (result.CHASNR[i] >= MinSNR && pr2[i - 1] > 0 && pr2[i] > 4 * pr2[i - 1])
                    result.Cloudbase[k++] = (float)((i + 1) * resolution * sin);
            }
        }

        static double Background(int[] counts)
        {
            int tail = Math.Max(1, counts.Length / 10);
            double sum = 0;
            for (int i = counts.Length - tail; i < counts.Length; i++) sum += counts[i];
            return sum / tail;
        }

        static int SteepestFall(double[] pr2, int from, int to)
        {
            int index = -1;
            double fall = 0;
            for (int i = from; i <= to; i++)
            {
                if (pr2[i - 1] - pr2[i] > fall)
                {
                    fall = pr2[i - 1] - pr2[i];
                    index = i;
                }
            }
            return index;
        }
    }
}
