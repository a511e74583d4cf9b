/*
 * Builds a flux analysis project by downloading particulate-lidar records from the cloud service
 * and reading wind-profile CSV files from a local folder tree. It then pairs each particulate
 * record with the averaged wind data for its time slot. Clicking load checks the form on the UI
 * thread, then a worker thread runs LoadPMTData, LoadWindData and PackageFluxData in that order.
 * Each stage starts only if the previous one left DownLoadingResult at Success. The stages share
 * that result, the _stopDownLoading flag set by the same button, and the progress bar, which they
 * fill in bands of 0–30, 30–60 and 60–100 percent. Worker-side UI updates go through AddMessage,
 * UpdateMessage, NotifyProgress and SetButtonState, which post onto the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using LidarWare.Tools;
using FluxDataLoader;
using Flux.Data;
using Flux.DAU.Data;

using System.Threading;
namespace FluxDataVisual.App
{
    /// <summary>
    /// LoadPMTDevAndWindFileDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoadPMTDevAndWindFileDialog : Window
    {
        /// <summary>
        /// Copied into the new project when PackageFluxData builds it; starts as ByBetaPerSr
        /// through the _extMethod initializer.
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
                    _extMethod = value;
            }
        }

        /// <summary>
        /// Copied into the new project alongside the extinction method; starts as ByPM25 through
        /// the _pmMethod initializer.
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
                    _pmMethod = value;
            }
        }

        /// <summary>
        /// Assigned during packaging only when both the particulate and wind lists are non-empty;
        /// the caller reads it after the dialog closes with true.
        /// </summary>
        public PMFluxAnalystProject NewProject { get; set; }

        /// <summary>
        /// Outcome of the most recent stage; the worker checks it after each stage to decide
        /// whether to go on, and SetButtonState uses it to enable or disable OK.
        /// </summary>
        public DownloadingState DownLoadingResult { get; set; }

        /// <summary>
        /// True while the worker thread runs, so the load button acts as a stop button instead of
        /// starting a second download.
        /// </summary>
        bool _isDowndLoading = false;
        /// <summary>
        /// Polled between records by the particulate download loop and checked once at the end of
        /// the wind stage; cleared when a new run starts and set by the load button during a run.
        /// </summary>
        bool _stopDownLoading = false;
        ExtMethod _extMethod = ExtMethod.ByBetaPerSr;
        PMMethod _pmMethod = PMMethod.ByPM25;
        /// <summary>
        /// Running count of computed records, reset by the compute-begin handler and shown through
        /// UpdateMessage.
        /// </summary>
        int _computeCount = 0;

        public LoadPMTDevAndWindFileDialog()
        {
            InitializeComponent();
            // Starting in Idle leaves OK visible but disabled until a run succeeds.
            DownLoadingResult = DownloadingState.Idle;
            SetButtonState(DownLoadingResult);
            this.Loaded += LoadPMTDevAndWindFileDialog_Loaded;
        }

        /// <summary>
        /// 窗体加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void LoadPMTDevAndWindFileDialog_Loaded(object sender, RoutedEventArgs e)
        {
            //检查项目目录是否存在
            string defaultProPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Project");
            // The default save location is a Project folder under the application base, created on
            // first use so the folder browser can open there.
            if (!Directory.Exists(defaultProPath))
                Directory.CreateDirectory(defaultProPath);
            tbxSavedPath.Text = defaultProPath;

            //远程登录信息
            ComponentMX.MXProxy pmxProxy = new ComponentMX.MXProxy();
            pmxProxy.PMTServiceURL = FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            pmxProxy.WDCServiceURL = FluxDataVisual.App.Properties.Settings.Default.WindCloudServer;
            // Only a greeting is shown here; the data connection is made later in LoadPMTData with
            // a separate proxy.
            if (pmxProxy.CheckIDInfo())
            {
                txtUserName.Text = string.Format("你好, {0}", pmxProxy.UserName);
            }
            else
            {
                txtUserName.Text = "需要您登录颗粒物云端。";
            }
        }

        /// <summary>
        /// 登录按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            //显示登录对话框
            ComponentMX.LoginSetupDlg dlg = new ComponentMX.LoginSetupDlg();
            ComponentMX.MXProxy pmxProxy = new ComponentMX.MXProxy();
            pmxProxy.PMTServiceURL = FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            pmxProxy.WDCServiceURL = FluxDataVisual.App.Properties.Settings.Default.WindCloudServer;
            dlg.MXClient = pmxProxy;
            // The login dialog is told whether the stored identity already checks out, so it can
            // open in the matching state.
            if (pmxProxy.CheckIDInfo())
                dlg.InitReason = ComponentMX.LoginResult.None;
            else
                dlg.InitReason = ComponentMX.LoginResult.LoginFailed;

            // The greeting is refreshed only when the dialog is accepted, and the proxy is logged
            // out either way; each download opens its own session.
            if (dlg.ShowDialog() == true)
            {
                txtUserName.Text = string.Format("你好, {0}", pmxProxy.UserName);
            }
            //尝试退出远程连接
            pmxProxy.Logout();
        }

        /// <summary>
        /// 选择风廓线数据根目录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnFindWindPath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            // Browsing starts from the folder already typed, if any.
            dlg.SelectedPath = tbxWindLidarFolder.Text;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxWindLidarFolder.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// 选择存储项目的数据目录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnSaveFilePath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = tbxSavedPath.Text;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxSavedPath.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// One button serves as both start and stop: during a run it only raises the stop flag,
        /// which the worker reads at its next check.
        /// </summary>
        void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (_isDowndLoading)
            {
                _stopDownLoading = true;
            }
            else
                OnProcessDownLoading();
        }

        /// <summary>
        /// 加载数据按钮响应函数
        /// </summary>
        void OnProcessDownLoading()
        {
            //检查数据选择
            DateTime dtBegin = new DateTime(), dtEnd = new DateTime();
            // Checks run in form order and stop at the first empty field, focusing it so the user
            // can correct it.
            if (string.IsNullOrEmpty(tbxWindLidarFolder.Text))
            {
                MessageBox.Show("请选择风廓线数据目录");
                tbxWindLidarFolder.Focus();
                return;
            }
            if (string.IsNullOrEmpty(tbxPMTLidarName.Text))
            {
                MessageBox.Show("请输入颗粒物雷达编号");
                tbxPMTLidarName.Focus();
                return;
            }

            // By-day mode covers one whole day, from the picked date's midnight to the next
            // midnight. Time-range mode uses both pickers as given, and because it is applied
            // second it wins if both are checked.
            if (rbByDay.IsChecked == true)
            {
                if (!dtpDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("请选择要下载的日期");
                    return;
                }
                dtBegin = dtpDate.SelectedDate.Value;
                dtEnd = dtBegin.AddDays(1);
            }
            if (rbByTimeRange.IsChecked == true)
            {
                if (!dtpBegin.SelectedDateTime.HasValue || !dtpEnd.SelectedDateTime.HasValue)
                {
                    MessageBox.Show("请选择时间段");
                    return;
                }
                dtBegin = dtpBegin.SelectedDateTime.Value;
                dtEnd = dtpEnd.SelectedDateTime.Value;
            }

            //设置项目下载目录
            if (string.IsNullOrEmpty(tbxProjectName.Text))
            {
                MessageBox.Show("请输入项目名称");
                tbxProjectName.Focus();
                return;
            }
            if (string.IsNullOrEmpty(tbxSavedPath.Text))
            {
                MessageBox.Show("请选择要保存的目录");
                tbxSavedPath.Focus();
                return;
            }

            string root = tbxSavedPath.Text;
            string projectName = tbxProjectName.Text;
            string comment = tbxComment.Text;
            // With the folder option checked, the project goes into a subfolder named after the
            // project, i.e. <save path>\<project name>.
            if (cbxCreateProjectFolder.IsChecked == true)
                root = Path.Combine(tbxSavedPath.Text, projectName);

            // Control values are copied into locals here because the worker thread below cannot
            // read WPF controls directly.
            string windPath = tbxWindLidarFolder.Text;
            string pmtName = tbxPMTLidarName.Text;
            
            // The flags are set before the thread starts, so a second click already acts as stop;
            // OK stays hidden while running.
            _stopDownLoading = false;
            _isDowndLoading = true;
            btnLoad.Content = "停止";
            progressBar.Value = 0;
            btnOk.Visibility = System.Windows.Visibility.Hidden;
            Thread thread = new Thread(() =>
            {
                Guid? pmtID = null;
                AlgrithmParams pmtComputingParams = null;
                // Each stage writes DownLoadingResult, and the next stage starts only after
                // Success. A NoData, NotCompleted or Failed result from any stage ends the run
                // there.
                List<LidarRawData> pmtDatas =  LoadPMTData(pmtName, dtBegin, dtEnd, ref pmtID, ref pmtComputingParams);
                if (this.DownLoadingResult == DownloadingState.Success)
                {
                    List<Wind.Data.WindData> windDatas = LoadWindData(windPath, dtBegin, dtEnd);
                    if (this.DownLoadingResult == DownloadingState.Success)
                        PackageFluxData(projectName, comment, root, pmtID, pmtName, windPath, dtBegin, dtEnd, pmtComputingParams, pmtDatas, windDatas);
                }
                // Runs whatever the outcome; PackageFluxData changes the result only when it
                // throws, so OK is enabled only after all three stages complete.
                SetButtonState(this.DownLoadingResult);
                _isDowndLoading = false;
            });

            thread.Start();
        }

        /// <summary>
        /// 获取颗粒物指定时段的数据
        /// </summary>
        /// <param name="pmtName"></param>
        /// <param name="dtBegin"></param>
        /// <param name="dtEnd"></param>
        /// <returns></returns>
        List<LidarRawData> LoadPMTData(string pmtName, DateTime dtBegin, DateTime dtEnd, ref Guid? pmtID, ref AlgrithmParams pmtComputingParams)
        {
            // Downloads the named device's records between dtBegin and dtEnd and hands back the
            // device ID and algorithm parameters through the ref arguments. The list is returned
            // even when partial, after a stop or an exception.
            List<LidarRawData> rawDatas = new List<LidarRawData>();
            // A fresh proxy per download, logged out in the finally block whatever happens.
            ComponentMX.MXProxy pmxProxy = new ComponentMX.MXProxy();
            pmxProxy.PMTServiceURL = FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            pmxProxy.WDCServiceURL = FluxDataVisual.App.Properties.Settings.Default.WindCloudServer;
            AddMessage("===<< 开始下载颗粒物云端数据 >>===");
            int count = 0;
            try
            {
                AddMessage("连接颗粒物激光雷达云端 ... ");
                ComponentMX.LoginResult result = pmxProxy.ConnectPMT();
                if (result == ComponentMX.LoginResult.Success)
                {
                    AddMessage("成功");
                    AddMessage(string.Format("请求设备 < {0} > ... ", pmtName));
                    // A null ID means the device name was not found; that is reported as Failed
                    // and no data is queried.
                    pmtID = pmxProxy .PMTClient.AccessPMTByDevName(pmtName, 1);
                    if (pmtID.HasValue)
                    {
                        pmtComputingParams = pmxProxy.PMTClient.GetAlgrithmParam();
                        AddMessage("成功");
                        AddMessage("开始下载颗粒物数据 ... ");
                        AddMessage("下载中 ... 0");
                        // Progress in this stage spans 0 to 30 percent: a record acquired 12 hours
                        // into a 24-hour range gives 43200 / 86400 * 30 = 15.
                        double totalSeconds = (dtEnd - dtBegin).TotalSeconds;
                        pmxProxy.PMTClient.BeginQueryData(dtBegin, dtEnd);
                        // Reads until the server returns null or the user stops; the stop flag is
                        // checked only between records.
                        while (!_stopDownLoading)
                        {
                            LidarRawData rdata = pmxProxy.PMTClient.GetNextData();
                            if (rdata == null)
                                break;
                            rawDatas.Add(rdata);
                            count++;
                            // Rewrites the placeholder counter line added just above instead of
                            // logging one line per record.
                            UpdateMessage(string.Format("下载中 ... {0}", count));
                            NotifyProgress((rdata.AcquiredAt - dtBegin).TotalSeconds / totalSeconds * 30);
                        }
                        // Zero records means NoData even after a stop; otherwise the stop flag
                        // decides between NotCompleted and Success.
                        if (count == 0)
                        {
                            AddMessage("完成，没有颗粒物数据！");
                            this.DownLoadingResult = DownloadingState.NoData;
                        }
                        else
                        {
                            if (_stopDownLoading)
                            {
                                AddMessage("下载被中止，颗粒物数据没有完全下载！");
                                this.DownLoadingResult = DownloadingState.NotCompleted;
                            }
                            else
                            {
                                NotifyProgress(30);
                                AddMessage("完成");
                                this.DownLoadingResult = DownloadingState.Success;
                            }
                        }
                    }
                    else
                    {
                        AddMessage("失败，颗粒物设备不存在！");
                        this.DownLoadingResult = DownloadingState.Failed;
                    }
                }
                else //登录失败
                {
                    // Only timeout and credential errors get a specific message; any other login
                    // result just sets Failed.
                    switch (result)
                    {
                        case ComponentMX.LoginResult.TimeOut:
                            AddMessage("失败，网络超时。 ");
                            break;
                        case ComponentMX.LoginResult.UserPasswordError:
                        case ComponentMX.LoginResult.LoginFailed:
                            AddMessage("登录失败，请检查用户名和密码。 ");
                            break;
                    }
                    this.DownLoadingResult = DownloadingState.Failed;
                }
            }
            catch (Exception ex)
            {
                // Exceptions follow the same count rule: nothing downloaded is Failed, a partial
                // list is NotCompleted, and the exception text is logged.
                if (count == 0)
                {
                    AddMessage("发生了异常，颗粒物数据下载失败！");
                    this.DownLoadingResult = DownloadingState.Failed;
                }
                else
                {
                    AddMessage("发生了异常，颗粒物数据没有完全下载！");
                    this.DownLoadingResult = DownloadingState.NotCompleted;
                }
                AddMessage(ex.ToString());
            }
            finally
            {
                //关闭REMOTE
                try
                {
                    // Logout errors are swallowed so they cannot replace the result already set
                    // above.
                    pmxProxy.Logout();
                }
                catch { }

                AddMessage("===<< 结束颗粒物数据下载 >>===");
            }

            return rawDatas;
        }

        /// <summary>
        /// 加载风廓线数据
        /// </summary>
        /// <param name="dtBegin"></param>
        /// <param name="dtEnd"></param>
        /// <returns></returns>
        List<Wind.Data.WindData> LoadWindData(string windPath, DateTime dtBegin, DateTime dtEnd)
        {
            // Scans a folder tree laid out as root\yyyy\yyyyMM\yyyyMMdd\level2 for CSV files and
            // keeps rows whose timestamps fall in [dtBegin, dtEnd]. It fills the 30 to 60 percent
            // band of the progress bar.
            List<Wind.Data.WindData> windDatas = new List<Wind.Data.WindData>();
            AddMessage("===<< 开始检索风廓线数据目录 >>===");
            double totalSeconds = (dtEnd - dtBegin).TotalSeconds;
            int count = 0;
            try
            {
                // Walks day folders from dtBegin's date up to and including dtEnd. A by-day range
                // from day D 00:00 to D+1 00:00 therefore opens both D and D+1.
                for (DateTime dt = dtBegin.Date; dt <= dtEnd; dt = dt.AddDays(1))
                {
                    // Each day folder is windPath, then the four-digit year, then year and month,
                    // then the full yyyyMMdd date.
                    string dayFolder = string.Format("{0}\\{1}\\{2}\\{3}",
                        windPath, dt.Date.ToString("yyyy"),
                        dt.Date.ToString("yyyyMM"),
                        dt.Date.ToString("yyyyMMdd"));
                    //判断是否存在该天的目录
                    if (!Directory.Exists(dayFolder))
                    {
                        AddMessage(string.Format("{0} 无风廓线数据 ", dt.Date.ToString("yyyy年MM月dd日")));
                        continue;
                    }
                    //判断该天的目录是否存在level2目录
                    string level2Folder = string.Format("{0}\\{1}", dayFolder, "level2");
                    // A day folder without a level2 subfolder is reported and skipped.
                    if (!Directory.Exists(level2Folder))
                    {
                        AddMessage(string.Format("目录 <{0}> 不存在实时数据目录 ", dt.Date.ToString("yyyyMMdd")));
                        continue;
                    }
                    //遍历目录下所有文件 
                    foreach (string fileName in Directory.EnumerateFiles(level2Folder, "*.csv"))
                    {
                        int fcount = 0;
                        //取实时生成的时间，判断是否应该打开
                        FileInfo fileInfo = new FileInfo(fileName);
                        // The file time comes from the part of the name after the last underscore,
                        // up to its first dot, and must match "yyyyMMdd HHmmss"; names that do not
                        // parse are skipped.
                        string[] substrings = fileInfo.Name.Split('_');
                        string str = substrings[substrings.Length - 1];
                        string str2 = str.Substring(0, str.IndexOf("."));
                        DateTime realTimeDT;
                        if (!DateTime.TryParseExact(str2, "yyyyMMdd HHmmss", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out realTimeDT))
                            continue;
                        // Files stamped after dtEnd are skipped, as are those stamped more than
                        // two hours before dtBegin. A file stamped up to two hours earlier may
                        // still hold rows inside the range, which DecodeContentLine filters row by
                        // row.
                        if (realTimeDT > dtEnd || realTimeDT < dtBegin.AddHours(-2))
                            continue;
                        //打开实时文件
                        AddMessage(string.Format("开始读取实时数据文件 <{0}> ", fileInfo.Name));
                        // FileShare.ReadWrite lets the file be opened while another process still
                        // has it open for writing.
                        using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader reader = new StreamReader(fs))
                        {
                            // The first line carries the site location and the second the column
                            // headers; every later line is one timestamped record.
                            string line = reader.ReadLine();
                            GeoLocation location = DecodeLocation(line);
                            line = reader.ReadLine();
                            float[] heights = DecodeHeights(line);
                            while (!reader.EndOfStream)
                            {
                                line = reader.ReadLine();
                                Wind.Data.WindData windData = null;
                                try
                                {
                                    windData = DecodeContentLine(line, heights, location, dtBegin, dtEnd);
                                }
                                catch (Exception)
                                {
                                    //实时文件仍在写入时，最后一行可能不完整
                                    if (!reader.EndOfStream)
                                        throw;
                                }
                                // Rows outside the range come back null and are neither counted
                                // nor reported.
                                if (windData != null)
                                {
                                    windDatas.Add(windData);
                                    fcount++;
                                    UpdateMessage(string.Format("解析数据文件 <{0}> 中 ... {1}", fileInfo.Name, fcount));
                                    // Maps wind time into 30–60 percent; e.g. 6 hours into a
                                    // 24-hour range gives 30 + 0.25 * 30 = 37.5.
                                    NotifyProgress(30 + (windData.AcquiredTime - dtBegin).TotalSeconds / totalSeconds * 30);
                                }
                            }
                            count += fcount;
                        }
                    }
                }
                // The result rules mirror the particulate stage, with the stop flag read only
                // here, after all files have been read.
                if (count == 0)
                {
                    AddMessage("完成，没有风廓线数据！");
                    this.DownLoadingResult = DownloadingState.NoData;
                }
                else
                {
                    if (_stopDownLoading)
                    {
                        AddMessage("下载被中止，风廓线数据没有完全解析！");
                        this.DownLoadingResult = DownloadingState.NotCompleted;
                    }
                    else
                    {
                        NotifyProgress(60);
                        AddMessage("完成");
                        this.DownLoadingResult = DownloadingState.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                if (count == 0)
                {
                    AddMessage("发生了异常，解析风廓线数据失败！");
                    this.DownLoadingResult = DownloadingState.Failed;
                }
                else
                {
                    AddMessage("发生了异常，风廓线数据没有完全解析！");
                    this.DownLoadingResult = DownloadingState.NotCompleted;
                }
                AddMessage(ex.ToString());
            }
            finally
            {
                AddMessage("===<< 结束风廓线数据解析 >>===");
            }
            return windDatas;
        }

        /// <summary>
        /// Reads latitude, longitude and altitude from comma-separated fields 6, 7 and 8 of the
        /// first file line, taking the text after the colon in each. A missing field or unparseable
        /// number throws and ends the wind stage through its catch.
        /// </summary>
        private GeoLocation DecodeLocation(string line)
        {
            GeoLocation loc = new GeoLocation(0,0,0);

            string[] substrs = line.Split(',');
            //获取纬度
            loc.Latitude = float.Parse(substrs[6].Split(':')[1]);
            //获取经度
            loc.Longitude = float.Parse(substrs[7].Split(':')[1]);
            //获取高度
            loc.Altitude = float.Parse(substrs[8].Split(':')[1]);
            return loc;
        }

        /// <summary>
        /// Takes one height per four-column group starting at column 8, reading the number before
        /// "m " in each header. Since i must stay below Length - 1, the final column is never read;
        /// 17 columns give groups at 8 and 12 only. Headers whose number does not parse are left
        /// out.
        /// </summary>
        private float[] DecodeHeights(string line)
        {
            List<float> heights = new List<float>();
            //解析标题行
            string[] substrs = line.Split(',');
            //以vr中的高度为准定义高度
            for (int i = 8; i < substrs.Length - 1; i += 4)
            {
                string str = substrs[i].Substring(0, substrs[i].IndexOf("m "));
                float floatHeight = 0;
                if (float.TryParse(str, out floatHeight))
                    heights.Add(floatHeight);
            }
            return heights.ToArray();
        }

        /// <summary>
        /// Parses one record row, with column 0 as a "yyyyMMdd HH:mm:ss" timestamp; rows outside
        /// [start, end] return null. Each group of four columns from column 8, matched by position
        /// to heights, gives speed, direction, SNR and vertical flow.
        /// </summary>
        private Wind.Data.WindData DecodeContentLine(string line, float[] heights, GeoLocation loc, DateTime start, DateTime end)
        {
            Wind.Data.WindData windData = null;
            //解析内容行
            string[] substrs = line.Split(',');
            //分析该行的时间，在计算时间段内的数据
            DateTime dt = DateTime.ParseExact(substrs[0], "yyyyMMdd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
            if (dt < start || dt > end)
                return null;

            windData = new Wind.Data.WindData();
            windData.AcquiredTime = dt;
            windData.Location = loc;

            List<Wind.Data.WindRawData> pData = new List<Wind.Data.WindRawData>();
            int n = 0;
            // n advances once per group in step with DecodeHeights, which uses the same column
            // stepping.
            for (int i = 8; i < substrs.Length - 1; i += 4)
            {
                Wind.Data.WindRawData winddata = new Wind.Data.WindRawData();
                //取高度，需要从标题行解析而来
                winddata.Range = heights[n];
                //取速度
                float v = float.Parse(substrs[i]);
                // Speed, direction and vertical flow equal to 999 are stored as NaN, while SNR is
                // kept as read.
                winddata.WindSpeed = (v == 999) ? float.NaN : v;
                //取方向
                float di = float.Parse(substrs[i + 1]);
                winddata.WindDirection = (di == 999) ? float.NaN : di;
                //取信噪比
                winddata.WindSNR = float.Parse(substrs[i + 2]);
                //取垂直轴风速
                float vv = float.Parse(substrs[i + 3]);
                winddata.VerticalAirFlow = (vv == 999) ? float.NaN : vv;
                pData.Add(winddata);
                n++;
            }
            windData.Datas = pData.ToArray();
            return windData;
        }

        /// <summary>
        /// 组成通量数据
        /// </summary>
        /// <param name="projectName"></param>
        /// <param name="comment"></param>
        /// <param name="root"></param>
        /// <param name="pmtID"></param>
        /// <param name="pmtName"></param>
        /// <param name="windPath"></param>
        /// <param name="dtBegin"></param>
        /// <param name="dtEnd"></param>
        /// <param name="pmtComputingParams"></param>
        /// <param name="pmtDatas"></param>
        /// <param name="windDatas"></param>
        private void PackageFluxData(string projectName, string comment, string root, Guid? pmtID, string pmtName, string windPath, DateTime dtBegin, DateTime dtEnd, AlgrithmParams pmtComputingParams, List<LidarRawData> pmtDatas, List<Wind.Data.WindData> windDatas)
        {
            // Pairs each particulate record with the average of the wind records in its time slot
            // and saves the pairs into a new project, filling the 60 to 100 percent band. A record
            // with no wind in its slot is not saved.
            AddMessage("===<< 开始组合通量数据 >>===");
            int count = 0;
            try
            {
                // Nothing is created when either list is empty.
                if (pmtDatas.Count > 0 && windDatas.Count > 0)
                {
                    NewProject = new PMFluxAnalystProject();
                    NewProject.ProjectName = projectName;
                    NewProject.ProjectRoot = root;
                    NewProject.DevName = string.Format("{0},风廓线数据", pmtName);
                    // pmtID has a value here because a non-empty particulate list comes only from
                    // a device that was found.
                    NewProject.DevID = pmtID.Value;
                    NewProject.DataBeginTime = dtBegin;
                    NewProject.DataEndTime = dtEnd;
                    NewProject.Comment = comment;
                    NewProject.UseDefaultAlgrithmParams = true;
                    NewProject.ExtinctionCoefficientMethod = this.ExtinctionCoefficientMethod;
                    NewProject.ParticulateMatterMethod = this.ParticulateMatterMethod;
                    NewProject.DefaultAlgrithmParams = pmtComputingParams;
                    // Order matters: the project is created and the handlers attached, raw data is
                    // written between BeginSaveRawData and EndSaveRawData, and only then is the
                    // project loaded.
                    NewProject.CreateNewProject();
                    NewProject.ComputeBegin += new EventHandler(OnProjectComputeBegin);
                    NewProject.ComputeEnd += new EventHandler(OnProjectComputeEnd);
                    NewProject.RawDataComputing += new EventHandler(OnProjectRawDataComputed);
                    double totalSeonds = (dtEnd - dtBegin).TotalSeconds;
                    int dataCount = pmtDatas.Count;
                    NewProject.BeginSaveRawData();
                    AddMessage("组合数据中 ... 0");
                    WindDataAvgGenerator avgGen = new WindDataAvgGenerator();
                    // The slot for record i runs from its own time to the next record's time, both
                    // ends inclusive, so a wind record stamped exactly on a boundary is averaged
                    // into both neighbouring slots. With particulate records at 10:00 and 10:05,
                    // the 10:00 record takes wind records from 10:00 through 10:05.
                    for (int i = 0; i < dataCount-1; i++)
                    {
                        FluxRawData fluxData = new FluxRawData()
                        {
                            AcquiredAt = pmtDatas[i].AcquiredAt,
                            BAR = pmtDatas[i].AtomPressure,
                            Humidity = pmtDatas[i].Humidity,
                            Temperature = pmtDatas[i].Temperature,
                            SideAngle = 45,
                            DevHumidity = pmtDatas[i].InnerHumidity,
                            DevTemperature = pmtDatas[i].InnerTemperature,
                            LaserTemperature = pmtDatas[i].LaserTemperature,
                            Location = pmtDatas[i].Location
                        };
                        fluxData.AerosolData = new AerosolPartData()
                        {
                            A = pmtDatas[i].A.ToBinary(),
                            B = pmtDatas[i].B.ToBinary(),
                            NumberOfPhoton = pmtDatas[i].NumberOfPhoton,
                            Energy = pmtDatas[i].Energy,
                            Resolution = pmtDatas[i].Resolution,
                        };
                        //寻找时间匹配的风速数据
                        Wind.Data.WindData[] subWindData1 = (from w in windDatas where w.AcquiredTime >= pmtDatas[i].AcquiredAt && w.AcquiredTime <= pmtDatas[i+1].AcquiredAt select w).ToArray();
                        // The averager is reset before each slot so sums from the previous slot do
                        // not carry over.
                        avgGen.PrepareToSum();
                        if (subWindData1 != null && subWindData1.Length > 0)
                        {
                            foreach (var wind in subWindData1)
                            {
                                avgGen.Sum(wind);
                            }
                            avgGen.Generate();
                            fluxData.WindDataBin = avgGen.WindData.ToBinary();
                            count++;
                            NewProject.SaveRawData(fluxData);
                            UpdateMessage(string.Format("组合数据中 ... {0}", count));
                            // Progress example: a record 18 hours into a 24-hour range gives 60 +
                            // 0.75 * 40 = 90.
                            NotifyProgress(60 + (fluxData.AcquiredAt - dtBegin).TotalSeconds / totalSeonds * 40);
                        }     
                    }
                    // The last record has no successor, so its slot takes every wind record at or
                    // after its time.
                    FluxRawData fluxData2 = new FluxRawData()
                    {
                        AcquiredAt = pmtDatas[dataCount-1].AcquiredAt,
                        BAR = pmtDatas[dataCount - 1].AtomPressure,
                        Humidity = pmtDatas[dataCount - 1].Humidity,
                        Temperature = pmtDatas[dataCount - 1].Temperature,
                        SideAngle = 45,
                        DevHumidity = pmtDatas[dataCount - 1].InnerHumidity,
                        DevTemperature = pmtDatas[dataCount - 1].InnerTemperature,
                        LaserTemperature = pmtDatas[dataCount - 1].LaserTemperature,
                        Location = pmtDatas[dataCount - 1].Location
                    };
                    fluxData2.AerosolData = new AerosolPartData()
                    {
                        A = pmtDatas[dataCount - 1].A.ToBinary(),
                        B = pmtDatas[dataCount - 1].B.ToBinary(),
                        NumberOfPhoton = pmtDatas[dataCount - 1].NumberOfPhoton,
                        Energy = pmtDatas[dataCount - 1].Energy,
                        Resolution = pmtDatas[dataCount - 1].Resolution,
                    };
                    Wind.Data.WindData[] subWindData2 = (from w in windDatas where w.AcquiredTime >= pmtDatas[dataCount-1].AcquiredAt select w).ToArray();
                    avgGen.PrepareToSum();
                    if (subWindData2 != null && subWindData2.Length > 0)
                    {
                        foreach (var wind in subWindData2)
                        {
                            avgGen.Sum(wind);
                        }
                        avgGen.Generate();
                        fluxData2.WindDataBin = avgGen.WindData.ToBinary();
                        count++;
                        NewProject.SaveRawData(fluxData2);
                        UpdateMessage(string.Format("组合数据中 ... {0}", count));
                        NotifyProgress(60 + (fluxData2.AcquiredAt - dtBegin).TotalSeconds / totalSeonds * 40);
                    }
                    AddMessage("完成");
                    // Saving is closed before LoadProject(true) is called, so the load runs after
                    // every record has been written.
                    NewProject.EndSaveRawData();
                    NewProject.LoadProject(true);
                    NotifyProgress(100);
                }
            }
            catch (Exception ex)
            {
                // Only failure changes DownLoadingResult here; on success it stays at the Success
                // set by the wind stage.
                AddMessage("发生了异常，组合通量数据失败！");
                this.DownLoadingResult = DownloadingState.Failed;
                AddMessage(ex.ToString());
            }
            finally
            {
                // The compute handlers are detached when packaging ends, so they report only
                // during this call.
                NewProject.ComputeBegin -= new EventHandler(OnProjectComputeBegin);
                NewProject.ComputeEnd -= new EventHandler(OnProjectComputeEnd);
                NewProject.RawDataComputing -= new EventHandler(OnProjectRawDataComputed);
                AddMessage("===<< 结束通量数据组合>>===");
            }
        }

        /// <summary>
        /// Marks the start of computation and resets the counter that OnProjectRawDataComputed
        /// shows.
        /// </summary>
        private void OnProjectComputeBegin(object sender, EventArgs e)
        {
            AddMessage("开始解算数据 ...");
            _computeCount = 0;
            AddMessage("解算中 ... 0");
        }

        private void OnProjectComputeEnd(object sender, EventArgs e)
        {
            AddMessage("完成");
        }

        /// <summary>
        /// Raised per computed record; rewrites the last log line with the running count.
        /// </summary>
        private void OnProjectRawDataComputed(object sender, EventArgs e)
        {
            _computeCount++;
            UpdateMessage(string.Format("解算中 ... {0}", _computeCount));
        }

        /// <summary>
        /// OK is enabled only after a successful run, so the caller gets true together with a
        /// filled NewProject.
        /// </summary>
        void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Posts through the dispatcher so the worker thread can call it. Idle, Failed, NoData and
        /// NotCompleted show OK disabled, and only Success enables it; Load returns to its start
        /// caption in every listed case.
        /// </summary>
        void SetButtonState(DownloadingState state)
        {
            switch (state)
            {
                case DownloadingState.Idle:
                case DownloadingState.Failed:
                case DownloadingState.NoData:
                case DownloadingState.NotCompleted:
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = System.Windows.Visibility.Visible;
                        btnOk.Visibility = System.Windows.Visibility.Visible;
                        btnOk.IsEnabled = false;
                    }));
                    break;
                case DownloadingState.Success:
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = System.Windows.Visibility.Visible;
                        btnOk.Visibility = System.Windows.Visibility.Visible;
                        btnOk.IsEnabled = true;
                    }));
                    break;
            }
        }

        void AddMessage(string msg)
        {
            // Appends a timestamped line and scrolls to it; BeginInvoke queues the update, so the
            // worker does not wait on the UI.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                lstInfo.ScrollIntoView(lstInfo.Items[lstInfo.Items.Count - 1]);
            }));
        }

        void UpdateMessage(string msg)
        {
            // Replaces the last line instead of adding one, for running counters that follow an
            // AddMessage placeholder. Both methods queue in call order, so the replaced line is
            // the one most recently added.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lstInfo.Items.Count == 0)
                    lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                else
                    lstInfo.Items[lstInfo.Items.Count - 1] = string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg);
            }));
        }

        void NotifyProgress(double count)
        {
            // count is a percentage from 0 to 100, shown with one decimal place, e.g. 37.5%.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                progressBar.Value = count;
                tbxProgress.Text = string.Format("{0:F1}%", count);
            }));
        }
    }
}
