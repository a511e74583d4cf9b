/*
 * Averages several wind profiles height level by height level, using the vector method described
 * below. PrepareToSum zeroes the reused buffers and opens a round. Each Sum call adds one
 * profile's east and north components under a lock. Generate closes the round and turns the
 * averaged components back into direction and speed in WindData. Calls must follow the order
 * PrepareToSum, Sum repeatedly, then Generate: Sum is ignored before the first PrepareToSum and
 * after Generate, and Generate does nothing again until the next PrepareToSum.
 */
using System;
using Flux.Data;
using Wind.Data;
using Helper = LidarWare.Tools.Helper;

namespace FluxDataVisual.App
{
    public class WindDataAvgGenerator
    {
        /***
         * 下面使用矢量平均方法：
         *              t=1
         * fx(h)=1/n * Σ speed(t,h) * sin(direction(t,h))
         *              t=n
         * 
         * fy(h)=1/n * Σ speed(t,h) * cos(direction(t,h))
         * 
         * direction(h) = atan2(fx(h),fy(h));
         * speed(h) = sqrt(fx(h)*fx(h)+fy(h)*fy(h));
         * 式中
         *  n               --单元时次内风廓线数据有效个数；
         *  t               --样本数据的次序；
         *  direction(h) --t时刻的平均风向；
         *  atan2(fx(h),fy(h))     --逆正切函数，取值为 -pi~pi。
         *  speed(t,h)    --t时刻的风速；
         * 后处理程序应计算h高度处，n个矢量风速数据的各风速u和风向d分量。
         * 对u的平均值和d的平均值应进行后处理计算；
         * 分量求和采用矢量法，根据u和d，分别计算东西风分量u和南北风分量v，求出平均值。
         * 对平均后的东西风分量和南北风分量采用矢量法计算出平均风速和风向。
         * *****/
        //记录每个高度上的平局次数
        int[] _avgTimes;
        //东西风分量累加
        double[] _fxData;
        //南北风分量累加
        double[] _fyData;
        //高度
        float[] _height;
        //风向
        float[] _windDirection;
        //风速
        float[] _windSpeed;
        //风的数据
        WindSimpleData[] _windData;
        //本次求和的高度层数
        int _levelCount;

        /// <summary>
        /// _isGenerated makes Generate run once per round, and _isInProgress decides whether Sum
        /// accepts data.
        /// </summary>
        bool _isGenerated = false;
        bool _isInProgress = false;
        object _progressLock = new object();
        /// <summary>
        /// 平均风数据
        /// </summary>
        public WindSimpleData[] WindData
        {
            get
            {
                return _windData;
            }
        }
        /// <summary>
        /// 准备求风的平均
        /// </summary>
        public void PrepareToSum()
        {
            // Buffers are zeroed, not reallocated, so their capacity carries over between rounds.
            // Resetting _levelCount lets a round with fewer levels produce a shorter output.
            _isGenerated = false;
            if (_avgTimes != null)
                Helper.ZeroMe(_avgTimes);
            if (_fxData != null)
                Helper.ZeroMe(_fxData);
            if (_fyData != null)
                Helper.ZeroMe(_fyData);
            if (_height != null)
                Helper.ZeroMe(_height);
            if (_windDirection != null)
                Helper.ZeroMe(_windDirection);
            if (_windSpeed != null)
                Helper.ZeroMe(_windSpeed);
            _levelCount = 0;
            _isInProgress = true;
        }
        /// <summary>
        /// 求和
        /// </summary>
        /// <param name="wd"></param>
        public void Sum(WindData wd)
        {
            lock (_progressLock)
            {
                if (!_isInProgress)
                    return;
                // The buffers grow to the deepest profile seen and never shrink. Array.Resize
                // keeps the sums already accumulated this round.
                if (_height == null || _height.Length < wd.Datas.Length)
                {
                    Array.Resize(ref _height, wd.Datas.Length);
                    Array.Resize(ref _avgTimes, wd.Datas.Length);
                    Array.Resize(ref _fxData, wd.Datas.Length);
                    Array.Resize(ref _fyData, wd.Datas.Length);
                    Array.Resize(ref _windDirection, wd.Datas.Length);
                    Array.Resize(ref _windSpeed, wd.Datas.Length);
                    
                }
                _levelCount = Math.Max(_levelCount, wd.Datas.Length);
                for (int i = 0; i < wd.Datas.Length; i++)
                {
                    _height[i] = wd.Datas[i].Range;
                    // A NaN speed is left out of that level's sum and count, but the level's
                    // height is still recorded.
                    if (!float.IsNaN(wd.Datas[i].WindSpeed))
                    {
                        _avgTimes[i]++;
                        // Direction is in degrees, and sine gives the east component while cosine
                        // gives the north one, e.g. 10 m/s at 90° adds fx = 10 and fy ≈ 0.
                        _fxData[i] += wd.Datas[i].WindSpeed * Math.Sin(wd.Datas[i].WindDirection * Math.PI / 180);
                        _fyData[i] += wd.Datas[i].WindSpeed * Math.Cos(wd.Datas[i].WindDirection * Math.PI / 180);
                    }
                }
            }
        }

        // 求矢量平均值
        public void Generate()
        {
            if (_isGenerated)
                return;
            lock (_progressLock)
            {
                _isInProgress = false;
                if (_height != null)
                {
                    int len = _levelCount;
                    // The output array and its element objects are reused across rounds, so anyone
                    // holding an earlier WindData sees the values overwritten.
                    if (_windData == null || _windData.Length != len)
                        _windData = new WindSimpleData[len];
                    float direction, speed;
                    double fx, fy;
                    for (int i = 0; i < len; i++)
                    {
                        if (_avgTimes[i] != 0)
                        {
                            fx = _fxData[i] / _avgTimes[i];
                            fy = _fyData[i] / _avgTimes[i];
                            // Atan2 returns −180 to 180, and negatives are shifted into 0–360,
                            // e.g. fx = −1, fy = 1 gives −45, which becomes 315, at speed √2 ≈
                            // 1.41.
                            direction = (float)(Math.Atan2(fx, fy) * 180.0 / Math.PI);
                            if (direction < 0)
                                direction += 360;
                            speed = (float)Math.Sqrt(Math.Pow(fx, 2) + Math.Pow(fy, 2));
                        }
                        else
                        {
                            // A level with no valid samples gets NaN for both direction and speed.
                            direction = float.NaN;
                            speed = float.NaN;
                        }
                        if (_windData[i] == null)
                            _windData[i] = new WindSimpleData();
                        _windData[i].Range = _height[i];
                        _windData[i].WindDirection = direction;
                        _windData[i].WindSpeed = speed;
                    }
                }
            }
            _isGenerated = true;
        }
    }
}
