/*
 * Exports raw records fetched from the configured cloud server for one device and time span into
 * per-day CSV files of flux, PMT algorithm results and wind, after the user picks options in this
 * window. BtnExport_Click reads and checks the form on the UI thread, then starts a worker thread
 * that runs ExportData. ExportData logs in, splits the span into one-day chunks and streams each
 * chunk's records. It either processes every record on its own or averages records over
 * timeR-minute buckets before calling the DSP routines and the ExportFunc writers. The check-box
 * handlers set the flags and FormatAcqAt that the worker reads while it writes. _isRunning and
 * _stopLoading are shared between the UI thread and the worker, which lets the export button also
 * stop a running export.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using DSP;

using BV = AVORS.DataVisualBuilder;
using AVORS.DataVisualBuilder;
using LidarWare.Tools;
using Microsoft.Win32;
using FLXMX;
using Flux.Data;
using Flux.DAU.Data;
using ComboBox = System.Windows.Controls.ComboBox;
using System.Collections.Concurrent;
using MessageBox = System.Windows.MessageBox;

namespace FluxDataVisual.App
{
    /// <summary>
    /// 选择导出数据的参数
    /// </summary> 
    public partial class ExportCloudDataDialog : Window
    {
        #region 内部变量和属性
        /// <summary>
        /// Raised by the export button while a worker is running. Both record loops in ExportData
        /// test it before each fetch, and the final 100% progress update is skipped when it is set.
        /// </summary>
        private bool _stopLoading = false;
        /// <summary>
        /// Set on the UI thread just before the worker starts and cleared by the worker as its last
        /// step. While it is true, a click on the export button is a stop request, not a new
        /// export.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// When true, flux goes to one total-flux file per day through
        /// ExportFunc.OutputFluxDataWithIntegralMode instead of separate PM2.5 and PM10 per-height
        /// files.
        /// </summary>
        private bool _isIntegral = false;
        private bool _isExportFlux = false;//是否需要导出通量数据
        private bool _isExportPMT = false;//是否需要导出PMT数据

        /// <summary>
        /// Backing field only; ExportData reads the ExtinctionCoefficientMethod property each time
        /// it calls DSP.DataProcesser.C0, so a change made during an export applies to later calls.
        /// </summary>
        private ExtMethod _extMethod = ExtMethod.Em0;

        public ExtMethod ExtinctionCoefficientMethod
        {
            get { return _extMethod; }
            set
            {
                if (_extMethod == value) return;
                _extMethod = value;
            }
        }

        /// <summary>
        /// Backing field for ParticulateMatterMethod, which is passed as the second argument of
        /// every DSP.DataProcesser.C0 call in ExportData.
        /// </summary>
        private PMMethod _pmMethod = PMMethod.Fernald;

        public PMMethod ParticulateMatterMethod
        {
            get { return _pmMethod; }
            set
            {
                if (_pmMethod == value) return;
                _pmMethod = value;
            }
        }
        #endregion

        #region 选择界面中的算法列表
        /// <summary>
        /// The algorithms offered as check boxes in ltvAlgorithems, in this order. Each box's Tag
        /// holds the enum value, so BtnExport_Click can OR the checked ones into SelectedAlgorithms
        /// as flags.
        /// </summary>
        private Algrithm[] NoneDignostic = new Algrithm[]
        {
            Algrithm.PM2Dot5, Algrithm.Visibility, Algrithm.PR2Quasi, Algrithm.PR2SolarS, Algrithm.ExtDust, Algrithm.ExtSpherical, Algrithm.PM10,
            Algrithm.ExtAerosol, Algrithm.DPR, Algrithm.TotalPRDerivative, Algrithm.BackScattering, Algrithm.PBL, Algrithm.Cloudbase, Algrithm.AOD,
        };
        #endregion

        #region 构造函数
        /// <summary>
        /// 初始化
        /// </summary>
        public ExportCloudDataDialog()
        {     
            InitializeComponent();

            // SelectedAlgorithms still holds the enum's default zero value while the constructor
            // runs, and any value ANDed with zero is zero, so every box starts unchecked.
            foreach (Algrithm alg in NoneDignostic)
            {
                CheckBox cbxAlg = new CheckBox()
                {
                    Content = alg.GetAlgrithmStringName(),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    Tag = alg,
                    IsChecked = (alg & SelectedAlgorithms) != 0,
                };                   
                ltvAlgorithems.Items.Add(cbxAlg);
            }
            // The greeting text is filled in by the Loaded handler once the window has been built.
            this.Loaded += new RoutedEventHandler(ExportCloudDataDialog_Loaded);
        }

        void ExportCloudDataDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // A short-lived proxy built from the configured server URL. Only CheckIDInfo and
            // UserName are used, to tell the user whether a login is needed before exporting.
            MXProxy mx = new MXProxy()
            { ServiceURL = Properties.Settings.Default.FluxCloudServer };
            if (mx.CheckIDInfo())
            {
                txtUserName.Text = string.Format("你好, {0}", mx.UserName);
            }
            else
            {
                txtUserName.Text = "需要您登录云端。";
            }
        }

        /// <summary>
        /// 是否只需要部分算法的数据
        /// </summary>
        public Algrithm SelectedAlgorithms { get; set; }

        #endregion

        #region 事件        

        /// <summary>
        /// 选中导出一体化数据
        /// </summary>       
        private void CbxIntegral_Checked(object sender, RoutedEventArgs e)
        {
            // Only the flag changes here; ExportData reads it at each write. Clearing the folder
            // box means BtnExport_Click's empty-path check refuses to export until a folder is
            // chosen again.
            _isIntegral = true;
            tbxFileName.Text = null;
        }

        /// <summary>
        /// 取消选中一体化模式
        /// </summary> 
        private void CbxIntegral_Unchecked(object sender, RoutedEventArgs e)
        {
            // Switches back to the separate PM2.5 and PM10 per-height files and, as on checking,
            // clears the chosen folder.
            _isIntegral = false;
            tbxFileName.Text = null;
        }

        /// <summary>
        /// 浏览选择保存数据目录
        /// </summary>       
        private void BtnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            // A WinForms folder picker used from WPF. The chosen folder becomes the fileName
            // argument of ExportData, which joins every output file name onto it with a backslash.
            System.Windows.Forms.FolderBrowserDialog sfd = new System.Windows.Forms.FolderBrowserDialog();
            sfd.Description = "请选择保存的路径";
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxFileName.Text = sfd.SelectedPath;
            }
        }

        /// <summary>
        /// 导出
        /// </summary>     
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // A click while a worker runs is a stop request: it raises _stopLoading and polls
            // every 500 ms until the worker clears _isRunning. The worker's control-restoring
            // dispatcher call is only queued, so it runs after this handler returns.
            if (_isRunning)
            {
                _stopLoading = true;
                while (_isRunning)
                {
                    Thread.Sleep(500);
                }
                return;
            }

            // Any empty field ends the click silently, with no message and no state change.
            if (string.IsNullOrEmpty(tbxDevName.Text) ||
                dtEndPicker.SelectedDateTime == null ||
                dtStartPicker.SelectedDateTime == null ||
                string.IsNullOrEmpty(txbRange.Text) ||
                string.IsNullOrEmpty(tbxFileName.Text)) return;

            string devName = tbxDevName.Text;
            string fileName = tbxFileName.Text;

            DateTime dtFrom = dtStartPicker.SelectedDateTime.Value;
            DateTime dtEnd = dtEndPicker.SelectedDateTime.Value;
            int range;
            // A non-integer range also ends the click silently. range is passed only to the
            // integral-flux writer.
            if (!int.TryParse(txbRange.Text, out range)) return;

            int i;
            // timeR becomes null when the box is empty or not an integer, and ExportData treats
            // null and 0 alike as one output row per raw record. E.g. "15" gives 15-minute
            // averages, while "abc" or "" gives per-record rows.
            bool isNumber = int.TryParse(txtTimeResolution.Text, out i);
            int? timeR = string.IsNullOrEmpty(txtTimeResolution.Text) || isNumber == false ? (int?)null : i;

            // Controls are locked here and unlocked by the worker through the dispatcher. The
            // caption change shows that the next click means stop.
            btnExport.Content = "停止";
            btnSelectFile.IsEnabled = false;
            dtEndPicker.IsEnabled = false;
            dtStartPicker.IsEnabled = false;
            // Reset before every run; a stop left over from the previous run would otherwise end
            // the new run's record loops at once.
            _stopLoading = false;
            _isRunning = true;

            #region 获取需要导出数据的算法
            // Rebuilt from the check boxes on every export, replacing whatever value the property
            // held. ExportData uses it to choose PMT header files and passes it to
            // ExportFunc.OutputPMTData.
            SelectedAlgorithms = Algrithm.None;
            foreach (var item in ltvAlgorithems.Items)
            {
                if (((CheckBox)item).IsChecked == true)
                {
                    SelectedAlgorithms = (SelectedAlgorithms | (Algrithm)((CheckBox)item).Tag);
                }
            }
            #endregion

            // The export runs on a plain background thread, so the UI thread stays free to run the
            // queued progress updates. The form values were copied into locals above, so the
            // worker does not read the text boxes or pickers.
            Thread thread = new Thread(param =>
            {
                try
                {
                    ExportData(fileName, devName, range, dtFrom, dtEnd, timeR);
                    // Also reached when ExportData returns early on a failed login or device
                    // access, because those paths return without throwing. /select makes Explorer
                    // open the parent of the output folder with the folder highlighted.
                    var processStartInfo = new ProcessStartInfo("Explorer.exe") { Arguments = "/e,/select," + fileName };
                    Process.Start(processStartInfo);
                }
                catch (Exception ex)
                {
                    // Any exception from ExportData or from starting Explorer is shown in a
                    // message box, and the worker still goes on to restore the controls and clear
                    // _isRunning.
                    MessageBox.Show(string.Format("导出通量CSV数据异常:\n{0}", ex));
                }
                // BeginInvoke queues the reset on the UI thread. _isRunning is cleared after the
                // reset is queued, which ends the polling loop of a pending stop request.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnExport.Content = "导出";
                    btnSelectFile.IsEnabled = true;
                    dtEndPicker.IsEnabled = true;
                    dtStartPicker.IsEnabled = true;
                }), new object[] { });
                _isRunning = false;
            });
            thread.Start();
        }

        /// <summary>
        /// 导出数据
        /// </summary>
        /// <param name="fileName">输出文件的目录</param>
        /// <param name="devName">设备号</param>
        /// <param name="range">计算高度</param>
        /// <param name="dtFrom">开始时间</param>
        /// <param name="dtEnd">结束时间</param>
        /// <param name="timeR">时间分辨率（分钟)</param>
        void ExportData(string fileName, string devName, int range, DateTime dtFrom, DateTime dtEnd, int? timeR)
        {
            // Connects through a fresh proxy. A login result other than Success, or a null from
            // AccessLidar for the device, ends the export with no files written and no message.
            MXProxy mx = new MXProxy()
            { ServiceURL = Properties.Settings.Default.FluxCloudServer };

            LoginResult result = mx.Connect();
            if (result != LoginResult.Success) return;//云端数据导出需要登录

            if (mx.Client.AccessLidar(devName, 1) == null) return;

            #region 导出数据
            // Computing parameters are fetched once, for dtEnd, and reused for every record and
            // bucket in the whole span. A null reply falls back to AlgrithmParams.Default.
            LidarWare.Tools.AlgrithmParams algParams = mx.Client.GetPMTComputingParams(dtEnd);
            if (algParams == null) algParams = LidarWare.Tools.AlgrithmParams.Default; //如果服务器返回null则使用默认值

            // The whole span in seconds, the denominator of the progress percentage. E.g. for a
            // two-day span of 172800 s, a record acquired 36 h after dtFrom shows 129600 / 172800
            // × 100 = 75%.
            double total = (dtEnd - dtFrom).TotalSeconds;
            // The number shown after the percentage. It is incremented inside the dispatcher
            // callbacks, so it counts the progress updates (buckets or records) as the UI thread
            // runs them.
            int k = 1;
            // Splits the span into one-day chunks. Each chunk is queried separately and written to
            // files named by the chunk's start date (yyyyMMdd). E.g. from 08:00 on day one to
            // 20:00 on day two gives [day one 08:00, day two 08:00) and [day two 08:00, 20:00), so
            // the first chunk's early hours of day two still land in day one's files.
            for (DateTime start = dtFrom; start < dtEnd; start = start.AddDays(1))
            {
                // True until the first bucket or record of this chunk is written. While it is
                // true, each output file is opened with append false, which creates or truncates
                // it, and only its header line is written, so a rerun over the same days replaces
                // those files.
                bool isFirstTime = true;                
                DateTime end = start.AddDays(1);
                if (end > dtEnd) end = dtEnd;

                //如果需要导出指定时间间隔的数据
                if (timeR != null && timeR != 0)
                {
                    // Averaging mode. These accumulators hold one bucket's running sums and are
                    // sized from the chunk's first record, so later records in the chunk must have
                    // A, B and Wind arrays no longer than that record's.
                    int[] sumA = null;
                    int[] sumB = null;
                    float timeResolution = 0f;//时间分辨率

                    float sumPmtLaserEnergy = 0;
                    float sumTemp = 0;
                    float sumBar = 0;
                    float sumHum = 0;

                    // Photon counts are summed and passed to C0 as a bucket total, while laser
                    // energy and the weather values are divided by count into means.
                    int numberOfPhoton = 0;
                    // Start time of the current bucket. It is recomputed on every record from
                    // fluxInfo and used as the timestamp of the bucket's output rows.
                    DateTime fromTime = DateTime.MinValue;
                    // The number of records folded into the current bucket. It stays 0 when the
                    // chunk returns no records, which lets the final-bucket block skip such a
                    // chunk.
                    int count = 0;

                    WindSimpleData[] SumOfPMTWind = null;
                    FluxRawDataEx fluxInfo = null;
                    double[] sumU = null;
                    double[] sumV = null;

                    // Divisor for the wind vector sums. It counts the records in the bucket where
                    // at least one height had a non-NaN speed, and all heights share it.
                    int fluxWindCount = 0;
                    // For each height, whether any record in the bucket had a non-NaN speed.
                    // Heights that stay false are written with NaN speed and NaN direction.
                    bool[] isWindValid = null;

                    //获取需要分析的原始数据
                    mx.Client.BeginQueryFluxRawData(start, end);
                    // Records are pulled one at a time until the query returns null or a stop is
                    // requested. After a stop the partial last bucket is still written by the
                    // block after the loop.
                    while (!_stopLoading)
                    {
                        Flux.DAU.Data.FluxRawData raw = mx.Client.GetNextFluxRawData();
                        if (raw == null) break;
                        // All later steps read this converted record: the A and B profiles, the
                        // wind per height, the PMT settings and the weather values.
                        FluxRawDataEx info = raw.ToExRowData();  //界面接收的对象                                                                   
                        //如果是第一次循环                         
                        if (fluxInfo == null)
                        {
                            // The first record only sizes the accumulators and becomes the bucket
                            // start. It then meets the end-of-bucket test with 0 minutes elapsed
                            // and falls into the summing branch, so the sums are zeros plus this
                            // record.
                            fluxInfo = info;
                            sumU = new double[fluxInfo.Wind.Length];
                            sumV = new double[fluxInfo.Wind.Length];
                            isWindValid = new bool[fluxInfo.Wind.Length];
                            sumA = new int[info.A.Length];
                            sumB = new int[info.B.Length];
                            SumOfPMTWind = new WindSimpleData[fluxInfo.Wind.Length];
                            timeResolution = fluxInfo.PMTResolution;
                        }

                        #region 判断是该时段的结束
                        // With FormatAcqAt the bucket start is floored to a multiple of timeR
                        // minutes within its hour, and seconds are dropped. E.g. a bucket starting
                        // 10:07:30 with timeR 5 gives 7 − 7 % 5 = 5, so fromTime is 10:05:00. With
                        // timeR of 60 or more the minute is below timeR and floors to the start of
                        // the hour.
                        if (FormatAcqAt == true)
                        {
                            var currentTime = fluxInfo.AcquiredAt;
                            int min = currentTime.Minute - (currentTime.Minute % timeR.Value);
                            fromTime = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, currentTime.Hour, min, 0);
                        }
                        else fromTime = fluxInfo.AcquiredAt;
                        // A bucket closes only when a record arrives strictly more than timeR
                        // minutes after fromTime, and that record starts the next bucket. E.g.
                        // with fromTime 10:05:00 and timeR 5, a record at 10:10:00 (5.0 min) is
                        // still summed, while one at 10:10:01 closes the bucket.
                        if ((info.AcquiredAt - fromTime).TotalMinutes > timeR.Value)
                        {
                            #region 导出该时段的数据
                            //去均值
                            sumPmtLaserEnergy /= count;
                            // These means divide by count, the number of records in the bucket,
                            // regardless of which records had valid wind.
                            sumTemp /= count;
                            sumBar /= count;
                            sumHum /= count;
                            //计算PM/气溶胶特性

                            ProcessResult pmCurrentTime = ProcessResult.Create(sumA.Length, true);
                            // The summed A and B profiles go into C0 together with the bucket's
                            // resolution, summed photon count and mean energy and weather. C0
                            // fills pmCurrentTime: its PM10 and PM2Dot5 profiles feed the flux
                            // step, and the whole result is written as PMT output. The literal
                            // arguments are the same in all three C0 calls.
                            DSP.DataProcesser.C0(ExtinctionCoefficientMethod, ParticulateMatterMethod, sumA, sumB, timeResolution, numberOfPhoton, sumPmtLaserEnergy,
                                0, 90, sumTemp, sumBar, sumHum, algParams, ref pmCurrentTime, true, AtmoTransMode.E0L, 3000, 0.25f, 0.06f);

                            // One slot per wind height, filled by ComputeFluxInout. The totals
                            // come back through the out parameters and are NaN until then.
                            float[] flxPM10 = new float[info.Wind.Length];
                            float[] flxPM2dot5 = new float[info.Wind.Length];

                            float resFlxPM10 = float.NaN;
                            float resFlxPM2dot5 = float.NaN;

                            //计算该时段通量、风速和风向的均值
                            for (int t = 0; t < SumOfPMTWind.Length; t++)
                            {
                                // Builds the bucket's mean wind per height from the vector sums,
                                // so direction is averaged as a vector, not as a plain mean of
                                // angles.
                                if (!isWindValid[t])
                                {
                                    SumOfPMTWind[t] = new WindSimpleData()
                                    {
                                        Range = fluxInfo.Wind[t].Range,
                                        WindDirection = float.NaN,
                                        WindSpeed = float.NaN,
                                    };
                                }
                                else
                                {
                                    sumU[t] /= fluxWindCount;
                                    sumV[t] /= fluxWindCount;
                                    // atan2(u, v) gives the angle from the v (cosine) axis toward
                                    // u, in degrees in (−180, 180]. Adding 360 to non-positive
                                    // values gives (0, 360]. E.g. speed 2 at 90° plus speed 2 at
                                    // 0° sum to u=2, v=2, and dividing by 2 gives u=v=1, direction
                                    // 45° and speed √2 ≈ 1.41. A result of exactly 0 becomes 360.
                                    double calWindDir = Math.Atan2(sumU[t], sumV[t]) / Math.PI * 180;
                                    if (calWindDir <= 0)
                                        calWindDir += 360;

                                    SumOfPMTWind[t] = new WindSimpleData()
                                    {
                                        Range = fluxInfo.Wind[t].Range,
                                        WindDirection = (float)calWindDir,//风向要大于0
                                        WindSpeed = (float)Math.Sqrt(Math.Pow(sumU[t], 2) + Math.Pow(sumV[t], 2)),
                                    };
                                }
                            }

                            // Both flux profiles are computed from the averaged wind, with the
                            // side angle of the record that closed the bucket.
                            Flux.DSP.FLXDSP.ComputeFluxInout(pmCurrentTime.PM10, timeResolution, SumOfPMTWind, info.SideAngle, flxPM10, out resFlxPM10);
                            Flux.DSP.FLXDSP.ComputeFluxInout(pmCurrentTime.PM2Dot5, info.PMTResolution, SumOfPMTWind, info.SideAngle, flxPM2dot5, out resFlxPM2dot5);
                            // Flux output. Integral mode writes one total-flux file per day;
                            // otherwise PM2.5 and PM10 go to separate files with one column per
                            // wind height.
                            if (_isExportFlux)
                            {
                                if (_isIntegral)
                                {
                                    // File names carry the interval and the chunk date, e.g.
                                    // 传输总通量_15Min_yyyyMMdd.csv for timeR 15. Averaged and
                                    // per-record exports of the same day therefore never share a
                                    // file.
                                    var filePath = string.Format(@"{0}\传输总通量_{2}Min_{1}.csv", fileName, start.ToString("yyyyMMdd"), timeR.Value);
                                    if (isFirstTime)
                                    {
                                        using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.GetEncoding("GB2312")))
                                        {
                                            sw.WriteLine("时间,PM2.5传输总通量,PM10传输总通量");
                                        }
                                    }
                                    ExportFunc.OutputFluxDataWithIntegralMode(filePath, range, fromTime, resFlxPM10, flxPM10, resFlxPM2dot5, flxPM2dot5);
                                }
                                else
                                {
                                    var pm2dot5FilePath = string.Format(@"{0}\PM25通量_{2}Min_{1}.csv", fileName, start.ToString("yyyyMMdd"), timeR.Value);
                                    var pm10FilePath = string.Format(@"{0}\PM10通量_{2}Min_{1}.csv", fileName, start.ToString("yyyyMMdd"), timeR.Value);
                                    if (isFirstTime)
                                    {
                                        // The header columns are the Range of each wind height of
                                        // the record that closed the first bucket, in array order.
                                        string head = string.Format("时间/高度(m),{0}",
                                            string.Join(",", from d in info.Wind select d.Range));
                                        using (StreamWriter sw = new StreamWriter(pm2dot5FilePath, false, Encoding.GetEncoding("GB2312")))
                                        {
                                            sw.WriteLine(head);
                                        }
                                        using (StreamWriter sw = new StreamWriter(pm10FilePath, false, Encoding.GetEncoding("GB2312")))
                                        {
                                            sw.WriteLine(head);
                                        }
                                    }
                                    ExportFunc.OutputFluxData(pm2dot5FilePath, fromTime, flxPM2dot5);
                                    ExportFunc.OutputFluxData(pm10FilePath, fromTime, flxPM10);
                                }
                            }

                            // PMT output uses one file per selected algorithm. Headers are written
                            // only for the chunk's first bucket, and a single OutputPMTData call
                            // writes the rows for all selected algorithms.
                            if (_isExportPMT == true)
                            {
                                if (isFirstTime == true)
                                {
                                    string optDepthHeader = string.Format("时间,光学厚度");
                                    string PBLHeader = string.Format("时间,PBL0,PBL1");
                                    string cloudHeader = string.Format("时间,云层0,云层1,云层2,云层3");

                                    // Distance header for the profile algorithms: bin i is
                                    // labelled (i + 1) × PMTResolution, and the trailing comma is
                                    // then cut off. E.g. a resolution of 7.5 with 4 bins gives
                                    // "时间/高度(m),7.5,15,22.5,30".
                                    StringBuilder data = new StringBuilder("时间/高度(m),");
                                    for (int arrIndex = 0; arrIndex < info.A.Length; arrIndex++)
                                    {
                                        data.Append((arrIndex + 1) * info.PMTResolution);
                                        data.Append(",");
                                    }
                                    string nonDignosticHeader = data.ToString();
                                    nonDignosticHeader = nonDignosticHeader.Substring(0, nonDignosticHeader.Length - 1);

                                    //第一次则添加标题
                                    //每个算法一个CSV文件
                                    Algrithm[] algType = (Algrithm[])Enum.GetValues(typeof(Algrithm));
                                    // Walks every enum value and keeps those that share a bit with
                                    // SelectedAlgorithms, so a zero value never matches. AOD, PBL
                                    // and Cloudbase get their own fixed headers, and every other
                                    // match gets the distance header.
                                    foreach (Algrithm alg in algType)
                                    {
                                        if ((alg & SelectedAlgorithms) != 0)
                                        {
                                            string algName = alg.GetAlgrithmStringName();
                                            string filePath = string.Format(@"{0}\{1}_{3}Min_{2}.csv", fileName, algName, start.ToString("yyyyMMdd"), timeR.Value);
                                            using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.GetEncoding("GB2312")))
                                            {
                                                //光学厚度的标题
                                                if (alg == Algrithm.AOD)
                                                    sw.WriteLine(optDepthHeader);
                                                //PBL的标题
                                                else if (alg == Algrithm.PBL)
                                                    sw.WriteLine(PBLHeader);
                                                //cloud的标题
                                                else if (alg == Algrithm.Cloudbase)
                                                    sw.WriteLine(cloudHeader);
                                                //NonDignostic的标题
                                                else
                                                    sw.WriteLine(nonDignosticHeader);
                                            }
                                        }
                                    }
                                }

                                ExportFunc.OutputPMTData(fileName, SelectedAlgorithms, fromTime, timeR, pmCurrentTime);
                            }

                            // The wind files hold the bucket's mean direction and speed per
                            // height, including the NaN entries for heights with no valid reading.
                            if (_isExportWind)
                            {
                                var directionFilePath = string.Format(@"{0}\风向_{2}Min_{1}.csv", fileName, start.ToString("yyyyMMdd"), timeR.Value);
                                var speedFilePath = string.Format(@"{0}\风速_{2}Min_{1}.csv", fileName, start.ToString("yyyyMMdd"), timeR.Value);
                                if (isFirstTime)
                                {
                                    string head = string.Format("时间/高度(m),{0}",
                                        string.Join(",", from d in info.Wind select d.Range));
                                    using (StreamWriter sw = new StreamWriter(directionFilePath, false, Encoding.GetEncoding("GB2312")))
                                    {
                                        sw.WriteLine(head);
                                    }
                                    using (StreamWriter sw = new StreamWriter(speedFilePath, false, Encoding.GetEncoding("GB2312")))
                                    {
                                        sw.WriteLine(head);
                                    }
                                }
                                ExportFunc.OutputWindData(directionFilePath, speedFilePath, fromTime, SumOfPMTWind);
                            }
                            #endregion

                            // Progress is taken from the record that closed the bucket. The lambda
                            // captures raw and k, and the dispatcher runs it later on the UI
                            // thread.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                //输出百分比
                                progressBar.Value = (raw.AcquiredAt - dtFrom).TotalSeconds / total * 100;
                                progressInfo.Text = string.Format("{0:F0}%,{1}", (raw.AcquiredAt - dtFrom).TotalSeconds / total * 100, k++);
                            }), new object[] { });

                            //重新开始求和
                            for (int arrIndex = 0; arrIndex < info.A.Length; arrIndex++)
                            {
                                // The closing record seeds the next bucket. The sums are
                                // overwritten with its values rather than added to, and count and
                                // fluxWindCount restart at 1 below.
                                sumA[arrIndex] = info.A[arrIndex];
                                sumB[arrIndex] = info.B[arrIndex];
                            }

                            for (int windIndex = 0; windIndex < info.Wind.Length; windIndex++)
                            {
                                if (!float.IsNaN(info.Wind[windIndex].WindSpeed))
                                {
                                    // Each valid speed s and direction d become components u =
                                    // s·sin(d) and v = s·cos(d), with d converted from degrees. A
                                    // NaN speed sets both to zero and marks the height invalid for
                                    // the new bucket.
                                    sumU[windIndex] = info.Wind[windIndex].WindSpeed * Math.Sin(info.Wind[windIndex].WindDirection * Math.PI / 180);
                                    sumV[windIndex] = info.Wind[windIndex].WindSpeed * Math.Cos(info.Wind[windIndex].WindDirection * Math.PI / 180);
                                    isWindValid[windIndex] = true;
                                }
                                else
                                {
                                    sumU[windIndex] = 0;
                                    sumV[windIndex] = 0;
                                    isWindValid[windIndex] = false;
                                }
                            }

                            // Resolution, photon count and laser energy also restart from the
                            // closing record, like the profile sums.
                            timeResolution = info.PMTResolution;
                            numberOfPhoton = info.PMTNumberOfPhoton;
                            sumPmtLaserEnergy = info.PMTLaserEnergy;

                            sumTemp = info.Temperature;
                            sumBar = info.BAR;
                            sumHum = info.Humidity;

                            // fluxInfo now points at the closing record, which is the new bucket
                            // start for the fromTime computation. Clearing isFirstTime stops
                            // headers from being written again in this chunk.
                            fluxInfo = info;
                            isFirstTime = false;
                            count = 1;
                            // fluxWindCount restarts at 1 even when the closing record had no
                            // valid wind height.
                            fluxWindCount = 1;
                            #endregion
                        }
                        else
                        {
                            //求和
                            for (int arrIndex = 0; arrIndex < info.A.Length; arrIndex++)
                            {
                                // Integer sums of the raw A and B profiles; C0 receives them
                                // undivided.
                                sumA[arrIndex] += info.A[arrIndex];
                                sumB[arrIndex] += info.B[arrIndex];
                            }

                            //计算该时段风速风向的均值
                            bool isWindValidNow = false;
                            // NaN speeds are skipped height by height. A height becomes valid once
                            // any record in the bucket has a speed for it and stays valid until
                            // the bucket closes.
                            for (int windIndex = 0; windIndex < info.Wind.Length; windIndex++)
                            {
                                if (!float.IsNaN(info.Wind[windIndex].WindSpeed))
                                {
                                    sumU[windIndex] += info.Wind[windIndex].WindSpeed * Math.Sin(info.Wind[windIndex].WindDirection * Math.PI / 180);
                                    sumV[windIndex] += info.Wind[windIndex].WindSpeed * Math.Cos(info.Wind[windIndex].WindDirection * Math.PI / 180);
                                    isWindValidNow = true;
                                    isWindValid[windIndex] = true;
                                }
                            }
                            //记录该时段
                            if (isWindValidNow) fluxWindCount++;
                            //计算该时段激光数值的均值
                            numberOfPhoton += info.PMTNumberOfPhoton;
                            sumPmtLaserEnergy += info.PMTLaserEnergy;
                            sumTemp += info.Temperature;
                            sumBar += info.BAR;
                            sumHum += info.Humidity;
                            count++;
                        }
                    }
                    #region 导出最后一个时间段的数据
                    // Writes the bucket still open when the loop ends, whether the query ran out
                    // or a stop was requested. A chunk with no records leaves count at 0 and
                    // writes nothing.
                    if (count > 0)
                    {
                        //去均值
                        sumPmtLaserEnergy /= count;
                        sumTemp /= count;
                        sumBar /= count;
                        sumHum /= count;
                        //计算PM/气溶胶特性
                        ProcessResult pmCurrentTime = ProcessResult.Create(sumA.Length, true);
                        // Same computation as a close inside the loop, but no closing record
                        // exists here. Resolution, side angle and wind heights all come from
                        // fluxInfo, the first record of this last bucket.
                        DSP.DataProcesser.C0(ExtinctionCoefficientMethod, ParticulateMatterMethod, sumA, sumB, timeResolution, numberOfPhoton, sumPmtLaserEnergy,
                            0, 90, sumTemp, sumBar, sumHum, algParams, ref pmCurrentTime, true, AtmoTransMode.E0L, 3000, 0.25f, 0.06f);

                        float[] flxPM10 = new float[fluxInfo.Wind.Length];
                        float[] flxPM2dot5 = new float[fluxInfo.Wind.Length];

                        float resFlxPM10 = float.NaN;
                        float resFlxPM2dot5 = float.NaN;

                        //计算该时段通量、风速和风向的均值
                        for (int t = 0; t < SumOfPMTWind.Length; t++)
                        {
                            if (!isWindValid[t])
                            {
                                SumOfPMTWind[t] = new WindSimpleData()
                                {
                                    Range = fluxInfo.Wind[t].Range,
                                    WindDirection = float.NaN,
                                    WindSpeed = float.NaN,
                                };
                            }
                            else
                            {
                                sumU[t] /= fluxWindCount;
                                sumV[t] /= fluxWindCount;
                                double calWindDir = Math.Atan2(sumU[t], sumV[t]) / Math.PI * 180;
                                if (calWindDir <= 0)
                                    calWindDir += 360;
                                SumOfPMTWind[t] = new WindSimpleData()
                                {
                                    Range = fluxInfo.Wind[t].Range,
                                    WindDirection = (float)calWindDir,//风向要求大于0
                                    WindSpeed = (float)Math.Sqrt(Math.Pow(sumU[t], 2) + Math.Pow(sumV[t], 2)),
                                };
                            }
                        }

                        Flux.DSP.FLXDSP.ComputeFluxInout(pmCurrentTime.PM10, fluxInfo.PMTResolution, SumOfPMTWind, fluxInfo.SideAngle, flxPM10, out resFlxPM10);
                        Flux.DSP.FLXDSP.ComputeFluxInout(pmCurrentTime.PM2Dot5, fluxInfo.PMTResolution, SumOfPMTWind, fluxInfo.SideAngle, flxPM2dot5, out resFlxPM2dot5);
                        if (_isExportFlux)
                        {
                            if (_isIntegral)
                            {
                                var filePath = string.Format(@"{0}\传输总通量_{2}Min_{1}.csv", fileName, start.ToString("yyyyMMdd"), timeR.Value);
                                // When the chunk produced only one bucket, isFirstTime is still
                                // true here, so this is where that day's header lines are written.
                                if (isFirstTime)
                                {
                                    using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.GetEncoding("GB2312")))
                                    {
                                        sw.WriteLine("时间,PM2.5传输总通量,PM10传输总通量");
                                    }
                                }
                                ExportFunc.OutputFluxDataWithIntegralMode(filePath, range, fromTime, resFlxPM10, flxPM10, resFlxPM2dot5, flxPM2dot5);
                            }
                            else
                            {
                                var pm2dot5FilePath = string.Format(@"{0}\PM25通量_{2}Min_{1}.csv", fileName, start.ToString("yyyyMMdd"), timeR.Value);
                                var pm10FilePath = string.Format(@"{0}\PM10通量_{2}Min_{1}.csv", fileName, start.ToString("yyyyMMdd"), timeR.Value);
                                if (isFirstTime)
                                {
                                    string head = string.Format("时间/高度(m),{0}",
                                        string.Join(",", from d in fluxInfo.Wind select d.Range));
                                    using (StreamWriter sw = new StreamWriter(pm2dot5FilePath, false, Encoding.GetEncoding("GB2312")))
                                    {
                                        sw.WriteLine(head);
                                    }
                                    using (StreamWriter sw = new StreamWriter(pm10FilePath, false, Encoding.GetEncoding("GB2312")))
                                    {
                                        sw.WriteLine(head);
                                    }
                                }
                                ExportFunc.OutputFluxData(pm2dot5FilePath, fromTime, flxPM2dot5);
                                ExportFunc.OutputFluxData(pm10FilePath, fromTime, flxPM10);
                            }
                        }

                        if (_isExportPMT == true)
                        {
                            string filePath = string.Empty;
                            if (isFirstTime == true)
                            {
                                string optDepthHeader = string.Format("时间,光学厚度");
                                string PBLHeader = string.Format("时间,PBL0,PBL1");
                                string cloudHeader = string.Format("时间,云层0,云层1,云层2,云层3");

                                StringBuilder data = new StringBuilder("时间/高度(m),");
                                for (int arrIndex = 0; arrIndex < fluxInfo.A.Length; arrIndex++)
                                {
                                    data.Append((arrIndex + 1) * fluxInfo.PMTResolution);
                                    data.Append(",");
                                }
                                string nonDignosticHeader = data.ToString();
                                nonDignosticHeader = nonDignosticHeader.Substring(0, nonDignosticHeader.Length - 1);
                                //第一次则添加标题
                                //每个算法一个CSV文件
                                Algrithm[] algType = (Algrithm[])Enum.GetValues(typeof(Algrithm));
                                foreach (Algrithm alg in algType)
                                {
                                    if ((alg & SelectedAlgorithms) != 0)
                                    {
                                        string algName = alg.GetAlgrithmStringName();
                                        filePath = string.Format(@"{0}\{1}_{3}Min_{2}.csv", fileName, algName, start.ToString("yyyyMMdd"), timeR.Value);
                                        using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.GetEncoding("GB2312")))
                                        {
                                            //光学厚度的标题
                                            if (alg == Algrithm.AOD)
                                                sw.WriteLine(optDepthHeader);
                                            //PBL的标题
                                            else if (alg == Algrithm.PBL)
                                                sw.WriteLine(PBLHeader);
                                            //cloud的标题
                                            else if (alg == Algrithm.Cloudbase)
                                                sw.WriteLine(cloudHeader);
                                            //NonDignostic的标题
                                            else
                                                sw.WriteLine(nonDignosticHeader);
                                        }
                                    }
                                }

                            }
                            ExportFunc.OutputPMTData(fileName, SelectedAlgorithms, fromTime, timeR, pmCurrentTime);
                        }

                        if (_isExportWind)
                        {
                            var directionFilePath = string.Format(@"{0}\风向_{2}Min_{1}.csv", fileName, start.ToString("yyyyMMdd"), timeR.Value);
                            var speedFilePath = string.Format(@"{0}\风速_{2}Min_{1}.csv", fileName, start.ToString("yyyyMMdd"), timeR.Value);
                            if (isFirstTime)
                            {
                                string head = string.Format("时间/高度(m),{0}",
                                    string.Join(",", from d in fluxInfo.Wind select d.Range));
                                using (StreamWriter sw = new StreamWriter(directionFilePath, false, Encoding.GetEncoding("GB2312")))
                                {
                                    sw.WriteLine(head);
                                }
                                using (StreamWriter sw = new StreamWriter(speedFilePath, false, Encoding.GetEncoding("GB2312")))
                                {
                                    sw.WriteLine(head);
                                }
                            }
                            ExportFunc.OutputWindData(directionFilePath, speedFilePath, fromTime, SumOfPMTWind);
                        }
                    }
                    #endregion
                }
                else
                {
                    //获取原始数据
                    mx.Client.BeginQueryFluxRawData(start, end);
                    //遍历所有的原始数据并导出
                    while (!_stopLoading)
                    {
                        // Per-record mode (timeR null or 0). Each record is processed and written
                        // on its own, timestamped with its AcquiredAt, into files whose names have
                        // no _NMin part.
                        Flux.DAU.Data.FluxRawData raw = mx.Client.GetNextFluxRawData();
                        if (raw == null) break;
                        FluxRawDataEx info = raw.ToExRowData();

                        //导出通量数据                        
                        int[] arrA = info.A;
                        int[] arrB = info.B;

                        //计算PM/气溶胶特性
                        ProcessResult pmCurrentTime = ProcessResult.Create(arrA.Length, true);
                        // The weather values come from raw while the PMT values come from info.
                        // Each call uses only this record's own values, with the same literal
                        // arguments as averaging mode.
                        DSP.DataProcesser.C0(ExtinctionCoefficientMethod, ParticulateMatterMethod, arrA, arrB, info.PMTResolution, info.PMTNumberOfPhoton, info.PMTLaserEnergy,
                            0, 90, raw.Temperature, raw.BAR, raw.Humidity, algParams, ref pmCurrentTime, true, AtmoTransMode.E0L, 3000, 0.25f, 0.06f);

                        float[] flxPM10 = new float[info.Wind.Length];
                        float[] flxPM2dot5 = new float[info.Wind.Length];

                        float resFlxPM10 = float.NaN;
                        float resFlxPM2dot5 = float.NaN;

                        //计算通量数据
                        Flux.DSP.FLXDSP.ComputeFluxInout(pmCurrentTime.PM10, info.PMTResolution, info.Wind, info.SideAngle, flxPM10, out resFlxPM10);
                        // Flux uses the record's own wind heights directly, NaN entries included,
                        // with no vector averaging.
                        Flux.DSP.FLXDSP.ComputeFluxInout(pmCurrentTime.PM2Dot5, info.PMTResolution, info.Wind, info.SideAngle, flxPM2dot5, out resFlxPM2dot5);
                        if (_isExportFlux)
                        {
                            if (_isIntegral)
                            {
                                // Per-record file names lack the interval part, e.g.
                                // 传输总通量_yyyyMMdd.csv.
                                var filePath = string.Format(@"{0}\传输总通量_{1}.csv", fileName, start.ToString("yyyyMMdd"));
                                if (isFirstTime == true)
                                {
                                    using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.GetEncoding("GB2312")))
                                    {
                                        sw.WriteLine("时间,PM2.5传输总通量,PM10传输总通量");
                                    }
                                }
                                ExportFunc.OutputFluxDataWithIntegralMode(filePath, range, info.AcquiredAt, resFlxPM10, flxPM10, resFlxPM2dot5, flxPM2dot5);
                            }
                            else
                            {
                                var pm2dot5FilePath = string.Format(@"{0}\PM25通量_{1}.csv", fileName, start.ToString("yyyyMMdd"));
                                var pm10FilePath = string.Format(@"{0}\PM10通量_{1}.csv", fileName, start.ToString("yyyyMMdd"));
                                if (isFirstTime)
                                {
                                    string head = string.Format("时间/高度(m),{0}",
                                        string.Join(",", from d in info.Wind select d.Range));
                                    using (StreamWriter sw = new StreamWriter(pm2dot5FilePath, false, Encoding.GetEncoding("GB2312")))
                                    {
                                        sw.WriteLine(head);
                                    }
                                    using (StreamWriter sw = new StreamWriter(pm10FilePath, false, Encoding.GetEncoding("GB2312")))
                                    {
                                        sw.WriteLine(head);
                                    }
                                }
                                ExportFunc.OutputFluxData(pm2dot5FilePath, info.AcquiredAt, flxPM2dot5);
                                ExportFunc.OutputFluxData(pm10FilePath, info.AcquiredAt, flxPM10);
                            }
                        }

                        if (_isExportPMT == true)
                        {
                            if (isFirstTime == true)
                            {
                                string optDepthHeader = string.Format("时间,光学厚度");
                                string PBLHeader = string.Format("时间,PBL0,PBL1");
                                string cloudHeader = string.Format("时间,云层0,云层1,云层2,云层3");

                                StringBuilder data = new StringBuilder("时间/高度(m),");
                                for (int arrIndex = 0; arrIndex < info.A.Length; arrIndex++)
                                {
                                    data.Append((arrIndex + 1) * info.PMTResolution);
                                    data.Append(",");
                                }
                                string nonDignosticHeader = data.ToString();
                                nonDignosticHeader = nonDignosticHeader.Substring(0, nonDignosticHeader.Length - 1);
                                //第一次则添加标题
                                //每个算法一个CSV文件
                                Algrithm[] algType = (Algrithm[])Enum.GetValues(typeof(Algrithm));
                                foreach (Algrithm alg in algType)
                                {
                                    if ((alg & SelectedAlgorithms) != 0)
                                    {
                                        string algName = alg.GetAlgrithmStringName();
                                        var filePath = string.Format(@"{0}\{1}_{2}.csv", fileName, algName, start.ToString("yyyyMMdd"));
                                        using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.GetEncoding("GB2312")))
                                        {
                                            //光学厚度的标题
                                            if (alg == Algrithm.AOD)
                                                sw.WriteLine(optDepthHeader);
                                            //PBL的标题
                                            else if (alg == Algrithm.PBL)
                                                sw.WriteLine(PBLHeader);
                                            //cloud的标题
                                            else if (alg == Algrithm.Cloudbase)
                                                sw.WriteLine(cloudHeader);
                                            //NonDignostic的标题
                                            else
                                                sw.WriteLine(nonDignosticHeader);
                                        }
                                    }
                                }

                            }
                            // timeR is passed through to OutputPMTData as null or 0 here.
                            ExportFunc.OutputPMTData(fileName, SelectedAlgorithms, info.AcquiredAt, timeR, pmCurrentTime);
                        }

                        if (_isExportWind)
                        {
                            var directionFilePath = string.Format(@"{0}\风向_{1}.csv", fileName, start.ToString("yyyyMMdd"));
                            var speedFilePath = string.Format(@"{0}\风速_{1}.csv", fileName, start.ToString("yyyyMMdd"));
                            if (isFirstTime == true)
                            {
                                string head = string.Format("时间/高度(m),{0}",
                                    string.Join(",", from d in info.Wind select d.Range));
                                using (StreamWriter sw = new StreamWriter(directionFilePath, false, Encoding.GetEncoding("GB2312")))
                                {
                                    sw.WriteLine(head);
                                }
                                using (StreamWriter sw = new StreamWriter(speedFilePath, false, Encoding.GetEncoding("GB2312")))
                                {
                                    sw.WriteLine(head);
                                }
                            }
                            ExportFunc.OutputWindData(directionFilePath, speedFilePath, info.AcquiredAt, info.Wind);
                        }

                        //界面输出百分比
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // One progress update is queued for each record.
                            progressBar.Value = (raw.AcquiredAt - dtFrom).TotalSeconds / total * 100;
                            progressInfo.Text = string.Format("{0:F0}%,{1}", (raw.AcquiredAt - dtFrom).TotalSeconds / total * 100, k++);
                        }), new object[] { });

                        // Cleared after the chunk's first record, so each day's files get their
                        // header line only once.
                        isFirstTime = false;
                    }
                }
            }

            // A stopped export leaves the progress bar at its last value. A completed export is
            // set to 100% with the final k.
            if (!_stopLoading)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    progressBar.Value = 100;
                    progressInfo.Text = string.Format("100%,{0}", k);
                }), new object[] { });
            }
            #endregion                
        }
        #endregion

        #region 导出数据的类型
        /// <summary>
        /// The flag is read on the worker at each write, so toggling it during an export changes
        /// which files later buckets or records produce.
        /// </summary>
        private void CkbFluxPart_Checked(object sender, RoutedEventArgs e)
        {
            _isExportFlux = true;
            fluxConfigPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void CkbFluxPart_Unchecked(object sender, RoutedEventArgs e)
        {
            _isExportFlux = false;
            fluxConfigPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Like the flux flag, this one is read at each write. The panel shown here holds the PMT
        /// options.
        /// </summary>
        private void CkbPMTPart_Checked(object sender, RoutedEventArgs e)
        {
            _isExportPMT = true;
            pmtConfigPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void CkbPMTPart_Unchecked(object sender, RoutedEventArgs e)
        {
            _isExportPMT = false;
            pmtConfigPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Wind export has no options panel; this flag alone decides whether the direction and
        /// speed files are written.
        /// </summary>
        private bool _isExportWind = false;
        private void CkbWindPart_Checked(object sender, RoutedEventArgs e)
        {
            _isExportWind = true;
        }

        private void CkbWindPart_Unchecked(object sender, RoutedEventArgs e)
        {
            _isExportWind = false;
        }
        #endregion

        /// <summary>
        /// The login dialog gets its own proxy. InitReason tells it whether stored identity info
        /// was found (Success) or not (ParamsError).
        /// </summary>
        private void BtnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            LoginSetupDlg loginDlg = new LoginSetupDlg();
            MXProxy mx = new MXProxy()
            { ServiceURL = Properties.Settings.Default.FluxCloudServer };
            loginDlg.MXClient = mx;

            if (mx.CheckIDInfo())
            {
                loginDlg.InitReason = LoginResult.Success;
            }
            else
            {
                loginDlg.InitReason = LoginResult.ParamsError;
            }


            if (loginDlg.ShowDialog() == true)
            {
                // Only a true dialog result refreshes the greeting; a cancelled dialog leaves the
                // old text.
                txtUserName.Text = string.Format("你好, {0}", mx.UserName);
            }

            // Logout runs whatever the dialog returned. ExportData does not reuse this proxy and
            // connects through its own.
            mx.Logout();
        }

        #region 格式化采集时间
        /// <summary>
        /// ExportData reads FormatAcqAt on the worker for every record in averaging mode; it has no
        /// effect on per-record exports.
        /// </summary>
        private void CkbFormatDT_Checked(object sender, RoutedEventArgs e)
        {
            FormatAcqAt = true;
        }

        private void CkbFormatDT_Unchecked(object sender, RoutedEventArgs e)
        {
            FormatAcqAt = false;
        }

        /// <summary>
        /// 导出数据时是否格式化采集时间
        /// </summary>
        public bool FormatAcqAt
        {
            get;
            set;
        }
        #endregion
    }
}
