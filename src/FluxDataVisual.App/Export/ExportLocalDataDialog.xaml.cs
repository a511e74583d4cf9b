/*
 * Shows a dialog where the user picks a device, a time window, a range value, an output folder and
 * which data groups to export, then writes the data to daily CSV files. The check-box handlers
 * only set flags and panel visibility. ExportData reads those flags for every record.
 * BtnExport_Click starts ExportData on a worker thread, and while it runs the same button becomes
 * a stop request through _stopLoading. For each raw record fetched from the device proxy, the
 * worker computes a processing result and PM10/PM2.5 flux. It then appends the record to the
 * selected files and reports progress through the Dispatcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using AVORS.DataVisualBuilder;
using FluxDAUClient;
using Microsoft.Win32;
using Flux.DAU.Data;
using LidarWare.Tools;
using System.Diagnostics;
using Flux.Data;
using ComponentMX;
using Flux.DSP;

namespace FluxDataVisual.App
{
    /// <summary>
    /// ExportLocalDataDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ExportLocalDataDialog : Window
    {
        /// <summary>
        /// Set by the export button while a run is active and checked before each record fetch, so
        /// a stop takes effect between records. Later day chunks still begin a query but read no
        /// records.
        /// </summary>
        private bool _stopLoading = false;
        /// <summary>
        /// Makes the export button act as a stop button; the worker thread clears it when the run
        /// ends.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Chooses between one total-flux file per day and separate per-height PM2.5 and PM10 flux
        /// files.
        /// </summary>
        private bool _isIntegral = false;
        private bool _isExportFlux = false;
        private bool _isExportPMT = false;
        private bool _isExportWind = false;
        /// <summary>
        /// Created once in the constructor and connected again at the start of each export.
        /// </summary>
        FluxDAUClient.FluxDAUProxy _client;
        /// <summary>
        /// Each entry becomes one check box whose Tag holds the enum value; the checked values are
        /// OR'ed together into SelectedAlgorithms, so the enum is used as bit flags.
        /// </summary>
        private Algrithm[] NoneDignostic = new Algrithm[]
            {
                LidarWare.Tools.Algrithm.PM2Dot5,
                LidarWare.Tools.Algrithm.Visibility,
                LidarWare.Tools.Algrithm.PR2Quasi,
                LidarWare.Tools.Algrithm.PR2SolarS,
                Algrithm.ExtDust,
                LidarWare.Tools.Algrithm.ExtSpherical,
                LidarWare.Tools.Algrithm.PM10,
                Algrithm.ExtAerosol,
                Algrithm.DPR,
                Algrithm.TotalPRDerivative,
                Algrithm.BackScattering,
                Algrithm.PBL,
                Algrithm.Cloudbase,
                LidarWare.Tools.Algrithm.AOD
            };
        /// <summary>
        /// Passed with every record to the processing call in ExportData.
        /// </summary>
        private ExtMethod _extMethod = ExtMethod.Combine;
        /// <summary>
        /// 计算消光系数的方法
        /// </summary>
        public ExtMethod ExtinctionCoefficientMethod
        {
            get
            {
                return _extMethod;
            }
            set
            {
                if (_extMethod != value)
                {
                    _extMethod = value;
                }
            }
        }

        /// <summary>
        /// Passed with every record to the processing call in ExportData, next to the extinction
        /// method.
        /// </summary>
        private PMMethod _pmMethod = PMMethod.R;
        /// <summary>
        /// 计算颗粒物浓度的方法
        /// </summary>
        public PMMethod ParticulateMatterMethod
        {
            get
            {
                return _pmMethod;
            }
            set
            {
                if (_pmMethod != value)
                {
                    _pmMethod = value;
                }
            }
        }
        /// <summary>
        /// 设置或获取选定的算法
        /// </summary>
        public Algrithm SelectedAlgorithms { get; set; }

        #region
        public ExportLocalDataDialog()
        {
            InitializeComponent();
            _client = new FluxDAUProxy();
            // With SelectedAlgorithms still at its default zero value here, (at & 0) is 0, so
            // every box starts unchecked.
            foreach (var at in NoneDignostic)
            {
                var cb = new CheckBox()
                {
                    Content = PMTDataTypeNameConverter.GetAlgrithmStringName(at),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Tag = at,
                    IsChecked = (at & SelectedAlgorithms) != 0
                };
                ltvAlgorithems.Items.Add(cb);
            }
        }

        /// <summary>
        /// Clearing the folder box means a folder must be chosen again, because an empty folder
        /// blocks the export.
        /// </summary>
        private void CbxIntegral_Checked(object sender, RoutedEventArgs e)
        {
            _isIntegral = true;
            tbxFileName.Text = null;
        }

        private void CbxIntegral_Unchecked(object sender, RoutedEventArgs e)
        {
            _isIntegral = false;
            tbxFileName.Text = null;
        }

        /// <summary>
        /// The chosen folder, not a file, is stored in tbxFileName; ExportData writes every daily
        /// CSV inside it.
        /// </summary>
        private void BtnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = "请选择保存的路径"
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxFileName.Text = dlg.SelectedPath;
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // A click during a run only raises the stop flag; the worker notices it before its
            // next record.
            if (_isRunning)
            {
                _stopLoading = true;
            }
            else
            {
                // Any missing input ends the click without a message.
                if (string.IsNullOrEmpty(tbxDevName.Text) ||
                    !dtEndPicker.SelectedDateTime.HasValue ||
                    !dtStartPicker.SelectedDateTime.HasValue ||
                    string.IsNullOrEmpty(tbxFileName.Text) ||
                    string.IsNullOrEmpty(txbRange.Text))
                    return;
                string devName = tbxDevName.Text;
                string fileName = tbxFileName.Text;
                DateTime dtFrom = dtStartPicker.SelectedDateTime.Value;
                DateTime dtEnd = dtEndPicker.SelectedDateTime.Value;
                int range;
                // A non-integer range also ends the click silently; the value is used only by the
                // integral flux output.
                if (!int.TryParse(txbRange.Text, out range)) return;
                btnExport.Content = "停止";
                btnSelectFile.IsEnabled = false;
                dtEndPicker.IsEnabled = false;
                dtStartPicker.IsEnabled = false;
                // Reset so that a stop from an earlier run does not end this one at its first
                // record.
                _stopLoading = false;
                _isRunning = true;
                // Rebuilt from the check boxes on every run; for example, checking PM10 and AOD
                // gives PM10 | AOD.
                SelectedAlgorithms = Algrithm.None;
                foreach (CheckBox item in ltvAlgorithems.Items)
                {
                    if (item.IsChecked == true)
                    {
                        SelectedAlgorithms |= (Algrithm)item.Tag;
                    }
                }
                // The control values are copied into locals above because the worker thread cannot
                // read WPF controls.
                var thread = new Thread(new ParameterizedThreadStart((param) =>
                {
                    try
                    {
                        // ExportData also returns normally after a stop, so Explorer opens on the
                        // folder in that case too.
                        ExportData(fileName, devName, range, dtFrom, dtEnd);
                        ProcessStartInfo startInfo = new ProcessStartInfo("Explorer.exe");
                        startInfo.Arguments = "/e,/select," + fileName;
                        Process.Start(startInfo);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("导出通量CSV数据异常:\n{0}", ex));
                    }
                    // The controls belong to the UI thread, so they are restored through the
                    // Dispatcher; this runs after both success and failure.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnExport.Content = "导出";
                        btnSelectFile.IsEnabled = true;
                        dtEndPicker.IsEnabled = true;
                        dtStartPicker.IsEnabled = true;
                    }));
                    _isRunning = false;
                }));
                thread.Start();
            }
        }

        /// <summary>
        /// Connects to the device and walks the window in one-day chunks, reading records until the
        /// proxy returns null or a stop is requested. Each record is processed, its flux is
        /// computed, and it is written to whichever groups are flagged.
        /// </summary>
        private void ExportData(string fileName, string devName, int range, DateTime dtFrom, DateTime dtEnd)
        {

            _client.Connect(devName, 57419);
            // Computing parameters are fetched once and reused for every record of the export.
            var param = _client.GetPMTComputingParams();
            // Progress uses the record time against the whole window; for example, a 6-hour window
            // gives 21600 s, so a record 3 hours in shows 50%.
            double total = (dtEnd - dtFrom).TotalSeconds;
            // Record counter shown beside the percentage; the first record displays 1.
            int i = 1;
            // Chunks start at dtFrom, not at midnight. A window starting at noon gives
            // noon-to-noon chunks, and each chunk's files carry the chunk's start date, so one
            // file can hold records from two calendar days.
            for (DateTime tempTime = dtFrom; tempTime < dtEnd; tempTime = tempTime.AddDays(1))
            {
                // Headers are written at the first record of each chunk. StreamWriter with append
                // false empties any existing file of the same name.
                bool isFirstLoop = true;
                DateTime tempEndTime = tempTime.AddDays(1);
                // Clamps the last chunk, so a window of 1.5 days gives one full chunk and one half
                // chunk.
                if (tempEndTime > dtEnd) { tempEndTime = dtEnd; }
                _client.BeginQueryFluxRawData(tempTime, tempEndTime);
                while (!_stopLoading)
                {
                    FluxRawData raw = _client.GetNextFluxRawData();
                    // Null marks the end of the chunk's records and moves on to the next day.
                    if (raw == null) { break; }
                    var rexData = Helper.ToExRowData(raw);
                    var ptmA = rexData.A;
                    var ptmB = rexData.B;
                    // A fresh result is created for each record and filled by reference; its PM10
                    // and PM2Dot5 arrays feed the flux step, and the whole result goes to the PMT
                    // output.
                    DSP.ProcessResult ret = DSP.ProcessResult.Create(ptmA.Length, true);
                    DSP.DataProcesser.C0(ExtinctionCoefficientMethod, ParticulateMatterMethod, ptmA, ptmB,
                                        rexData.PMTResolution, rexData.PMTNumberOfPhoton, rexData.PMTLaserEnergy, 0,
                                        90, raw.Temperature, raw.BAR, raw.Humidity, param, ref ret, true);
                    //计算通量
                    float[] flxPM2dot5 = new float[rexData.Wind.Length];
                    // Per-height flux buffers sized to the wind profile; the totals start as NaN
                    // and are set through the out parameters.
                    float[] flxPM10 = new float[rexData.Wind.Length];
                    float resFlxPM10 = float.NaN;
                    float resFlxPM2dot5 = float.NaN;
                    // Combines each concentration profile with the wind profile and side angle,
                    // filling the per-height buffer and giving one total.
                    FLXDSP.ComputeFluxInout(ret.PM10, rexData.PMTResolution, rexData.Wind, rexData.SideAngle, flxPM10, out resFlxPM10);
                    FLXDSP.ComputeFluxInout(ret.PM2Dot5, rexData.PMTResolution, rexData.Wind, rexData.SideAngle, flxPM2dot5, out resFlxPM2dot5);
                    if (_isExportFlux)
                    {
                        if (_isIntegral)
                        {
                            // Built by joining the folder with a backslash and the chunk's start
                            // date in yyyyMMdd form.
                            var totalfileName = string.Format("{0}\\传输总通量_{1}.csv", fileName, tempTime.ToString("yyyyMMdd"));
                            if (isFirstLoop)
                            {
                                using (StreamWriter w = new StreamWriter(totalfileName, false, Encoding.GetEncoding("GB2312")))
                                {
                                    w.WriteLine(string.Format("时间,PM2.5传输总通量,PM10传输总通量"));
                                }
                            }
                            // The range value from the dialog is used only here.
                            ExportFunc.OutputFluxDataWithIntegralMode(totalfileName, range, rexData.AcquiredAt, resFlxPM10, flxPM10, resFlxPM2dot5, flxPM2dot5);
                        }
                        else
                        {
                            var pm2dot5FluxfileName = string.Format("{0}\\PM25通量_{1}.csv", fileName, tempTime.ToString("yyyyMMdd"));
                            var pm10FluxfileName = string.Format("{0}\\PM10通量_{1}.csv", fileName, tempTime.ToString("yyyyMMdd"));
                            if (isFirstLoop)
                            {
                                // Header columns follow the Range of each wind sample in the
                                // chunk's first record, so later rows are assumed to share those
                                // heights.
                                string topLine = string.Format("时间/高度(m),{0}", string.Join(",", rexData.Wind.Select(d => d.Range)));
                                using (StreamWriter w = new StreamWriter(pm2dot5FluxfileName, false, Encoding.GetEncoding("GB2312")))
                                {
                                    w.WriteLine(topLine);
                                }
                                using (StreamWriter w = new StreamWriter(pm10FluxfileName, false, Encoding.GetEncoding("GB2312")))
                                {
                                    w.WriteLine(topLine);
                                }
                            }
                            ExportFunc.OutputFluxData(pm2dot5FluxfileName, rexData.AcquiredAt, flxPM2dot5);
                            ExportFunc.OutputFluxData(pm10FluxfileName, rexData.AcquiredAt, flxPM10);
                        }
                    }
                    if (_isExportPMT)
                    {
                        if (isFirstLoop)
                        {
                            // AOD, PBL and Cloudbase files get their own fixed headers instead of
                            // height columns.
                            string LineOther = string.Format("时间,光学厚度", rexData.A.Length);
                            string LinePBL = string.Format("时间,PBL0,PBL1", rexData.A.Length);
                            string LineCloudLayer = string.Format("时间,云层0,云层1,云层2,云层3",rexData.A.Length);
                            StringBuilder sb = new StringBuilder("时间/高度(m),");
                            for (int h = 0; h < rexData.A.Length; h++)
                            {
                                // Column heights are (h + 1) times the resolution; for example, a
                                // resolution of 15 with 4 bins gives 15,30,45,60.
                                sb.Append((h + 1) * rexData.PMTResolution);
                                sb.Append(",");
                            }
                            string Line = sb.ToString();
                            // Drops the trailing comma left by the loop.
                            Line = Line.Substring(0, Line.Length - 1);

                            // Every enum value is tested, not only the offered ones; a zero value
                            // such as None never matches and gets no file.
                            var values = Enum.GetValues(typeof(LidarWare.Tools.Algrithm));
                            foreach (LidarWare.Tools.Algrithm alg in values)
                            {
                                if ((alg & SelectedAlgorithms) != 0)
                                {
                                    var algName = PMTDataTypeNameConverter.GetAlgrithmStringName(alg);
                                    var tmpfileName = string.Format("{0}\\{1}_{2}.csv", fileName, algName, tempTime.ToString("yyyyMMdd"));
                                    using (StreamWriter w = new StreamWriter(tmpfileName, false, Encoding.GetEncoding("GB2312")))
                                    {
                                        
                                        if (alg == LidarWare.Tools.Algrithm.AOD)
                                        {
                                            w.WriteLine(LineOther);
                                        }
                                        else if (alg == LidarWare.Tools.Algrithm.PBL)
                                        {
                                            w.WriteLine(LinePBL);
                                        }
                                        else if (alg == LidarWare.Tools.Algrithm.Cloudbase)
                                        {
                                            w.WriteLine(LineCloudLayer);
                                        }
                                        else
                                        {
                                            w.WriteLine(Line);
                                        }
                                    }
                                }
                            }
                        }
                        // Unlike the flux and wind calls, this one receives the folder and the
                        // selected set, and it names its own files.
                        ExportFunc.OutputPMTData(fileName, SelectedAlgorithms, rexData.AcquiredAt, null, ret);
                    }
                    if (_isExportWind)
                    {
                        // Direction and speed go to two files that share one height header taken
                        // from the wind profile.
                        var directionfileName = string.Format("{0}\\风向_{1}.csv", fileName, tempTime.ToString("yyyyMMdd"));
                        var speedfileName = string.Format("{0}\\风速_{1}.csv", fileName, tempTime.ToString("yyyyMMdd"));
                        if (isFirstLoop)
                        {
                            string Line = string.Format("时间/高度(m),{0}", string.Join(",", rexData.Wind.Select(d => d.Range)));
                            using (StreamWriter w = new StreamWriter(directionfileName, false, Encoding.GetEncoding("GB2312")))
                            {
                                w.WriteLine(Line);
                            }
                            using (StreamWriter w = new StreamWriter(speedfileName, false, Encoding.GetEncoding("GB2312")))
                            {
                                w.WriteLine(Line);
                            }
                        }
                        ExportFunc.OutputWindData(directionfileName, speedfileName, rexData.AcquiredAt, rexData.Wind);
                    }
                    // Invoke is synchronous, so the worker waits for each progress update before
                    // fetching the next record.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        progressBar.Value = (raw.AcquiredAt - dtFrom).TotalSeconds / total * 100;
                        progressInfo.Text = string.Format("{0:F0}%,{1}", (raw.AcquiredAt - dtFrom).TotalSeconds / total * 100, i++);
                    }));


                    // Cleared after the first record so the headers are written only once per
                    // chunk.
                    isFirstLoop = false;
                }
            }
            // After a stop the bar stays at the last record's position instead of jumping to 100%.
            if (!_stopLoading)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    progressBar.Value = 100;
                    progressInfo.Text = string.Format("100%,{0}", i);
                }));
            }
        }

        private void CkbFluxPart_Checked(object sender, RoutedEventArgs e)
        {
            _isExportFlux = true;
            // Flux options are shown only while flux export is selected.
            fluxConfigPanel.Visibility = Visibility.Visible;
        }

        private void CkbFluxPart_Unchecked(object sender, RoutedEventArgs e)
        {
            _isExportFlux = false;
            fluxConfigPanel.Visibility = Visibility.Collapsed;
        }

        private void CkbPMTPart_Checked(object sender, RoutedEventArgs e)
        {
            _isExportPMT = true;
            // PMT options, including the algorithm list, are shown only while PMT export is
            // selected.
            pmtConfigPanel.Visibility = Visibility.Visible;
        }

        private void CkbPMTPart_Unchecked(object sender, RoutedEventArgs e)
        {
            _isExportPMT = false;
            pmtConfigPanel.Visibility = Visibility.Collapsed;
        }

        private void CkbWindPart_Checked(object sender, RoutedEventArgs e)
        {
            // Wind export has no options panel; it only sets the flag.
            _isExportWind = true;
        }

        private void CkbWindPart_Unchecked(object sender, RoutedEventArgs e)
        {
            _isExportWind = false;
        }
        #endregion
    }
}
