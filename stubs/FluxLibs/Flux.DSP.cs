// Stand-in for the maker's Flux.DSP library (not published): the particle flux across the side of a profile.
using System;
using Flux.Data;

namespace Flux.DSP
{
    public static class FLXDSP
    {
        /// <summary>
        /// 计算每层风的颗粒物通量
        /// </summary>
        /// <param name="pm">颗粒物浓度廓线</param>
        /// <param name="pmResolution">颗粒物廓线的距离分辨率(m)</param>
        /// <param name="wind">风廓线</param>
        /// <param name="sideAngle">侧面的方位角(度)</param>
        /// <param name="inout">每层的通量，穿过侧面的风分量乘以该层高度的浓度</param>
        /// <param name="res">风廓线的层间距(m)</param>
        public static void ComputeFluxInout(float[] pm, float pmResolution, WindSimpleData[] wind, float sideAngle, float[] inout, out float res)
        {
            for (int i = 0; i < wind.Length; i++)
            {
                int bin = (int)Math.Round(wind[i].Range / pmResolution) - 1;
                if (float.IsNaN(wind[i].WindSpeed) || float.IsNaN(wind[i].WindDirection) || bin < 0 || bin >= pm.Length)
                    inout[i] = float.NaN;
                else
                    inout[i] = (float)(pm[bin] * wind[i].WindSpeed * Math.Sin((wind[i].WindDirection - sideAngle) * Math.PI / 180));
            }
            res = wind.Length > 1 ? wind[1].Range - wind[0].Range : float.NaN;
        }
    }
}
