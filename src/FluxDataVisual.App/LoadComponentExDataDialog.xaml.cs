/*
 * Downloads particulate lidar records and wind-profile records for one time window from two cloud
 * services, pairs them by acquisition time and writes the pairs into a new analysis project. The
 * Load button checks the form, then starts a worker thread that runs LoadPMTData, LoadFluxData and
 * PackageFluxData in that order. Each later stage runs only if the stage before it left
 * DownLoadingResult at Success. The worker and the UI thread share _isDowndLoading,
 * _stopDownLoading and DownLoadingResult. Every UI change made from the worker goes through
 * Dispatcher.BeginInvoke. Progress is split into 0–30 for the particulate download, 30–60 for the
 * wind download and 60–100 for packaging.
 */
using ComponentExMX;
using Flux.DAU.Data;
using FluxDataLoader;
using LidarWare.Controls.WPF;
using LidarWare.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FluxDataVisual.App
{
    /// <summary>
    /// LoadComponentExDataDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoadComponentExDataDialog : Window
    {
        /// <summary>
        /// Assigned on the worker thread by PackageFluxData, and only when both downloads returned
        /// at least one record; otherwise this dialog never sets it.
        /// </summary>
        public PMFluxAnalystProject NewProject { get; set; }
        /// <summary>
        /// Each download stage overwrites this value, and the worker reads it after each stage to
        /// decide whether to go on; its final value drives SetButtonState.
        /// </summary>
        public DownloadingState DownLoadingResult { get; set; }

        public LoadComponentExDataDialog()
        {
            InitializeComponent();

            // In the Idle state the Ok button is shown but disabled, so nothing can be confirmed
            // before a successful run.
            DownLoadingResult = DownloadingState.Idle;
            SetButtonState(DownLoadingResult);

            this.Loaded += LoadComponentExDataDialog_Loaded;
        }

        void LoadComponentExDataDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The default save folder is "Project" under the application base directory; it is
            // created if missing so that the folder browser can start there.
            var root = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Project");
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);
            tbxSavedPath.Text = root;

            // A short-lived proxy configured from the application settings; whether CheckIDInfo
            // succeeds decides which greeting is shown.
            MXProxy mxClient = new MXProxy();
            mxClient.PMTServiceURL = FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            mxClient.FLXServiceURL = FluxDataVisual.App.Properties.Settings.Default.FluxCloudServer;
            if (mxClient.CheckIDInfo())
            {
                txtUserName.Text =  string.Format("你好, {0}", mxClient.UserName);
            }
            else
            {
                txtUserName.Text = "需要您登录颗粒物云端。";
            }
        }

        // 登陆云端
        private void btnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            // The login dialog gets the same proxy, and InitReason starts it in a success or error
            // state that matches CheckIDInfo.
            LoginSetupDlg dlg = new LoginSetupDlg();
            MXProxy mxClient = new MXProxy();
            mxClient.PMTServiceURL = FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            mxClient.FLXServiceURL = FluxDataVisual.App.Properties.Settings.Default.FluxCloudServer;
            dlg.MXClient = mxClient;
            if (mxClient.CheckIDInfo())
                dlg.InitReason = LoginResult.LoginSuccess;
            else
                dlg.InitReason = LoginResult.UserPasswordError;
            var ret = dlg.ShowDialog();
            if (ret == true)
            {
                txtUserName.Text = string.Format("你好, {0}", mxClient.UserName);
            }
            // The proxy is logged out on every path after the dialog closes; only the greeting
            // text is kept.
            mxClient.Logout();
        }

        private void btnSaveFilePath_Click(object sender, RoutedEventArgs e)
        {
            // Starts at the current path; on Cancel the text box keeps its old value.
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = tbxSavedPath.Text;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxSavedPath.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// _isDowndLoading is set on the UI thread before the worker starts and cleared by the
        /// worker at its end. _stopDownLoading is polled by both download loops.
        /// </summary>
        private bool _isDowndLoading=false;
        private bool _stopDownLoading = false;
        /// <summary>
        /// The same button acts as Load when idle and as Stop while running. Stopping only raises
        /// the flag, and each loop sees it before it fetches the next record.
        /// </summary>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (_isDowndLoading)
            {
                // 正在下载，则停止。
                _stopDownLoading = true;
            }
            else
                OnProcessDownLoading();
        }

        void OnProcessDownLoading()
        {
            // Both start at DateTime.MinValue, so if neither radio button is checked the window is
            // empty.
            DateTime dtBegin = new DateTime(), dtEnd = new DateTime();
            if (string.IsNullOrEmpty(tbxFluxLidarName.Text))
            {
                MessageBox.Show("请输入通量雷达编号");
                tbxFluxLidarName.Focus();
                return;
            }
            if (string.IsNullOrEmpty(tbxPMTLidarName.Text))
            {
                MessageBox.Show("请输入颗粒物雷达编号");
                tbxPMTLidarName.Focus();
                return;
            }
            // By-day mode uses a 24-hour window that starts at the selected date.
            if (this.rbByDay.IsChecked == true)
            {
                if (!dtpDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("请选择要下载的日期");
                    return;
                }
                dtBegin = dtpDate.SelectedDate.Value;
                dtEnd = dtBegin.AddDays(1);
            }
            // Range mode takes the two picked date-times exactly as they are.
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

            String root;
            var projectName = tbxProjectName.Text;
            var comment = tbxComment.Text;
            // With the checkbox set, save path X and project P give root X\P; otherwise files go
            // straight into X.
            if (cbxCreateProjectFolder.IsChecked == true)
                root = Path.Combine(tbxSavedPath.Text, projectName);
            else
                root = tbxSavedPath.Text;

            // Control values are copied into locals here, because the worker thread cannot read
            // WPF controls, which belong to the UI thread.
            string fluxName = tbxFluxLidarName.Text;
            string pmtName = tbxPMTLidarName.Text;
            // The stop flag is reset, the dialog is marked busy and the button becomes Stop. Ok is
            // hidden so it cannot be clicked mid-run.
            _stopDownLoading = false;
            _isDowndLoading = true;
            btnLoad.Content = "停止";
            progressBar.Value = 0;
            btnOk.Visibility = System.Windows.Visibility.Hidden;

            // pmtID and the algorithm parameters come back through ref parameters, so
            // PackageFluxData can stamp them into the project.
            Thread th = new Thread(() =>
            {
                // 下载数据
                Guid? pmtID = null;
                AlgrithmParams pmtComputingParams=null;
                List<LidarRawData> pmtDatas = LoadPMTData(pmtName, dtBegin, dtEnd, ref pmtID, ref pmtComputingParams);
                // Only Success continues; NoData, NotCompleted and Failed skip every later stage.
                if (DownLoadingResult == DownloadingState.Success)
                {
                    List<FluxRawData> fluxDatas = LoadFluxData(fluxName, dtBegin, dtEnd);
                    if (DownLoadingResult == DownloadingState.Success)
                    {
                        try
                        {
                            PackageFluxData(projectName, comment, root, pmtID, pmtName, fluxName, dtBegin, dtEnd, pmtComputingParams, pmtDatas, fluxDatas);
                        }
                        catch (Exception ex)
                        {
                            AddMessage("发生了异常，组合通量数据失败！");
                            DownLoadingResult = DownloadingState.Failed;
                            AddMessage(ex.ToString());
                        }
                    }
                }

                // Buttons are restored from whatever state the last stage that ran left behind.
                SetButtonState(DownLoadingResult);
                _isDowndLoading = false;
           
            } );
            th.Start();
         
        }


        /// <summary>
        /// Connects to the particulate service, resolves the device name to an ID, fetches its
        /// algorithm parameters and then streams records until the service returns null or a stop
        /// is requested. It returns whatever was collected, even on failure, and reports the
        /// outcome only through DownLoadingResult.
        /// </summary>
        List<LidarRawData> LoadPMTData(string pmtName, DateTime dtBegin, DateTime dtEnd, ref Guid? pmtID, ref AlgrithmParams pmtComputingParams)
        {
            List<LidarRawData> pmtRawDatas = new List<LidarRawData>();

            // 连接颗粒物云端
            ComponentExMX.MXProxy mp = new ComponentExMX.MXProxy();
            mp.PMTServiceURL = FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            mp.FLXServiceURL = FluxDataVisual.App.Properties.Settings.Default.FluxCloudServer;

            // A "下载中 ... 0" line is added before streaming so that UpdateMessage has a line to
            // overwrite.
            AddMessage("===<< 开始下载颗粒物云端数据 >>==");
            try
            {
                AddMessage("连接颗粒物激光雷达云端 ... ");
                var ret = mp.ConnectPMT();
                if (ret == LoginResult.PMTLoginSuccess)
                {
                    AddMessage("成功。 ");
                    AddMessage(string.Format("请求设备 < {0} > ... ", pmtName));
                    // A null ID means no device has that name.
                    pmtID = mp.PMTClient.AccessPMTByDevName(pmtName, 1);
                    if (pmtID != null)
                    {
                        pmtComputingParams = mp.PMTClient.GetAlgrithmParam();

                        AddMessage("成功。 ");
                        AddMessage("开始下载颗粒物数据 ... ");
                        AddMessage("下载中 ... 0");
                        // The window length scales progress: a record 6 hours into a 24-hour
                        // window gives 6/24*30 = 7.5.
                        var totalSeconds = (dtEnd - dtBegin).TotalSeconds;

                        mp.PMTClient.BeginQueryData(dtBegin, dtEnd);
                        int count = 0;
                        // The loop ends on a null record or on the stop flag, whichever comes
                        // first.
                        while (!_stopDownLoading)
                        {
                            var rawData = mp.PMTClient.GetNextData();
                            if (rawData == null) break;
                            pmtRawDatas.Add(rawData);
                            ++count;
                            UpdateMessage(string.Format("下载中 ... {0}", count));
                            NotifyProgress((rawData.AcquiredAt - dtBegin).TotalSeconds / totalSeconds*30);
                        }

                        // The zero count is tested before the stop flag, so a stop that comes
                        // before the first record reports NoData, not NotCompleted.
                        if (count == 0)
                        {
                            AddMessage("完成，没有颗粒物数据！");
                            DownLoadingResult = DownloadingState.NoData;
                        }
                        else
                        {
                            if (_stopDownLoading)
                            {
                                AddMessage("下载被中止，颗粒物数据没有完全下载！");
                                DownLoadingResult = DownloadingState.NotCompleted;
                            }
                            else
                            {
                                NotifyProgress(30);
                                AddMessage("完成。");
                                DownLoadingResult = DownloadingState.Success;
                            }
                        }
                    }
                    else
                    {
                        AddMessage("失败，颗粒物设备不存在！");
                        DownLoadingResult = DownloadingState.Failed;
                    }

                }
                else
                {
                    // Results not listed still end as Failed, just without a specific message.
                    switch (ret)
                    {
                        case LoginResult.TimeOut:
                            AddMessage("失败，网络超时。 ");
                            break;
                        case LoginResult.UserPasswordError:
                        case LoginResult.PMTPasswordError:
                            AddMessage("登录失败，请检查用户名和密码。 ");
                            break;
                    }

                    DownLoadingResult = DownloadingState.Failed;
                }
            }
            catch (Exception ex)
            {
                // An exception after some records have arrived is reported as NotCompleted, not
                // Failed; the partial list is still returned.
                if (pmtRawDatas.Count == 0)
                {
                    AddMessage("发生了异常，颗粒物数据下载失败！");
                    DownLoadingResult = DownloadingState.Failed;
                }
                else
                {
                    AddMessage("发生了异常，颗粒物数据没有完全下载！");
                    DownLoadingResult = DownloadingState.NotCompleted;
                }

                AddMessage(ex.ToString());
            }
            finally
            {
                // Errors from Logout are swallowed so that the closing banner is still logged and
                // the list is still returned.
                try
                {
                    mp.Logout();
                }
                catch
                { }

                AddMessage("===<< 结束颗粒物数据下载 >>==");
            }

            return pmtRawDatas;
        }

        /// <summary>
        /// Works like LoadPMTData with three differences. It first requires CheckIDInfo to pass, it
        /// connects to the flux service, and it maps progress into 30–60.
        /// </summary>
        List<FluxRawData> LoadFluxData(string fluxName, DateTime dtBegin, DateTime dtEnd)
        {
            List<FluxRawData> fluxRawDatas = new List<FluxRawData>();

            ComponentExMX.MXProxy mp = new ComponentExMX.MXProxy();
            mp.PMTServiceURL = FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            mp.FLXServiceURL = FluxDataVisual.App.Properties.Settings.Default.FluxCloudServer;

            AddMessage("===<< 开始下载通量云端风廓线数据 >>==");
            try
            {
                // If the stored identity check fails, the stage fails at once without any
                // connection attempt.
                if (mp.CheckIDInfo())
                {
                    AddMessage("连接通量激光云端 ... ");
                    var ret = mp.ConnectFLX();
                    if (ret == LoginResult.FLXLoginSuccess)
                    {
                        AddMessage("成功。 ");
                        AddMessage(string.Format("请求设备 < {0} > ... ", fluxName));
                        // A null result means no wind lidar has that name.
                        var fluxInfo = mp.FluxClient.AccessLidar(fluxName, 1);
                        if (fluxInfo != null)
                        {
                            AddMessage("成功。 ");
                            AddMessage("开始下载风廓线数据 ... ");
                            AddMessage("下载中 ... 0");
                            var totalSeconds = (dtEnd - dtBegin).TotalSeconds;
                            mp.FluxClient.BeginQueryFluxRawData(dtBegin, dtEnd);
                            int count = 0;
                            while (!_stopDownLoading)
                            {
                                var fluxData = mp.FluxClient.GetNextFluxRawData();
                                if (fluxData == null) break;
                                fluxRawDatas.Add(fluxData);
                                ++count;
                                UpdateMessage(string.Format("下载中 ... {0}", count));
                                // For example, 12 hours into a 24-hour window gives 30 + 12/24*30
                                // = 45.
                                NotifyProgress(30+ (fluxData.AcquiredAt - dtBegin).TotalSeconds / totalSeconds*30);
                            }

                            if (count == 0)
                            {
                                AddMessage("完成，没有风廓线数据！");
                                DownLoadingResult = DownloadingState.NoData;
                            }
                            else
                            {
                                // As in the particulate stage, the stop flag matters only once at
                                // least one record has arrived.
                                if(_stopDownLoading)
                                {
                                    AddMessage("下载被中止，风廓线数据没有完全下载！");
                                    DownLoadingResult = DownloadingState.NotCompleted;
                                }
                                else
                                {
                                    NotifyProgress(60);
                                    AddMessage("完成。");
                                    DownLoadingResult = DownloadingState.Success;
                                }
                            }
                        }
                        else
                        {
                            AddMessage("失败，风廓线设备不存在！");
                            DownLoadingResult = DownloadingState.Failed;
                        }
                    }
                    else
                    {
                        switch (ret)
                        {
                            case LoginResult.TimeOut:
                                AddMessage("失败，网络超时。 ");
                                break;
                            case LoginResult.UserPasswordError:
                            case LoginResult.FLXPasswordError:
                                AddMessage("登录失败，请检查用户名和密码。 ");
                                break;
                        }

                        // Any other login result also ends the stage as Failed.
                        DownLoadingResult = DownloadingState.Failed;
                    }
                }
                else
                {
                    AddMessage("登录失败，请检查用户名和密码。 ");
                    DownLoadingResult = DownloadingState.Failed;
                }
                    
            }
            catch (Exception ex)
            {
                // A partial download is reported as NotCompleted, and the collected records are
                // still returned.
                if (fluxRawDatas.Count == 0)
                {
                    AddMessage("发生了异常，下载风廓线数据失败！");
                    DownLoadingResult = DownloadingState.Failed;
                }
                else
                {
                    AddMessage("发生了异常，风廓线数据没有完全下载！");
                    DownLoadingResult = DownloadingState.NotCompleted;
                }
                
                AddMessage(ex.ToString());
            }
            finally
            {
                // A failure while logging out must not hide the result of the download.
                try
                {
                    mp.Logout();
                }
                catch
                { }

                AddMessage("===<< 结束风廓线数据下载 >>==");
            }

            return fluxRawDatas;
        }

        /// <summary>
        /// Does nothing unless both lists are non-empty. For each particulate record it takes the
        /// first wind record, in list order, whose time is not earlier. It then builds a combined
        /// record that keeps the particulate time, environment and aerosol fields plus that wind
        /// record's WindDataBin. Particulate records with no later wind record are skipped. The
        /// project is then loaded for solving.
        /// </summary>
        void PackageFluxData(string projectName, string comment, string root,
            Guid? pmtID, string pmtName, string windName, DateTime dtBegin, DateTime dtEnd, 
            AlgrithmParams pmtComputingParams,
            List<LidarRawData> pmtDatas, List<FluxRawData> fluxDatas)
        {
            AddMessage("===<< 开始组合通量数据 >>==");

            int count = 0;
            if (pmtDatas.Count > 0 && fluxDatas.Count > 0)
            {
                NewProject = new PMFluxAnalystProject();
                NewProject.ProjectName = projectName;
                NewProject.ProjectRoot = root;

                NewProject.DevName = string.Format("{0},{1}", pmtName, windName);
                // pmtID is non-null here, because the particulate stage sets Success only after
                // the device ID was found.
                NewProject.DevID = pmtID.Value;
                NewProject.DataBeginTime = dtBegin;
                NewProject.DataEndTime = dtEnd;
                NewProject.Comment = comment;
                NewProject.UseDefaultAlgrithmParams = true;
                // The project uses the particulate service's algorithm parameters as its defaults.
                NewProject.DefaultAlgrithmParams = pmtComputingParams;
                NewProject.CreateNewProject();
                
                var totalSeconds = (dtEnd - dtBegin).TotalSeconds;
                // Every SaveRawData call sits between BeginSaveRawData and EndSaveRawData.
                NewProject.BeginSaveRawData();
                AddMessage("组合数据中 ... 0");
                for (int i = 0; i < pmtDatas.Count; ++i )
                {
                    // This is a linear scan for each particulate record, so the work grows with
                    // the product of the two list sizes.
                    var flx = fluxDatas.Where(f => f.AcquiredAt >= pmtDatas[i].AcquiredAt).FirstOrDefault();
                    if (flx != null)
                    {
                        // The combined record takes its timestamp from the particulate record, not
                        // from the matched wind record.
                        var fluxdata = new FluxRawData()
                        {
                            AcquiredAt = pmtDatas[i].AcquiredAt,
                            BAR = pmtDatas[i].AtomPressure,
                            Humidity = pmtDatas[i].Humidity,
                            Temperature = pmtDatas[i].Temperature,
                            SideAngle = 45, // 暂用45度
                            DevHumidity = pmtDatas[i].InnerHumidity,
                            DevTemperature = pmtDatas[i].InnerTemperature,
                            LaserTemperature = pmtDatas[i].LaserTemperature,
                            Location = pmtDatas[i].Location
                        };
                        // The aerosol part carries the two channel arrays converted by ToBinary,
                        // plus the photon count, energy and resolution.
                        fluxdata.AerosolData = new AerosolPartData()
                        {
                            A = pmtDatas[i].A.ToBinary(),
                            B = pmtDatas[i].B.ToBinary(),
                            NumberOfPhoton = pmtDatas[i].NumberOfPhoton,
                            Energy = pmtDatas[i].Energy,
                            Resolution = pmtDatas[i].Resolution
                        };
                        fluxdata.WindDataBin = flx.WindDataBin;

                        ++count;
                        NewProject.SaveRawData(fluxdata);
                        UpdateMessage(string.Format("组合数据中 ... {0}", count));
                        // Progress moves through 60–100 by the particulate timestamp; for example,
                        // the record halfway through the window gives 80.
                        NotifyProgress(60 + (fluxdata.AcquiredAt - dtBegin).TotalSeconds / totalSeconds * 40);
                    }
                }
                AddMessage("完成。");
                NewProject.EndSaveRawData();
                AddMessage("===<< 结束通量数据组合>>==");

                AddMessage("开始解算 ...");
                // After the raw data is written, LoadProject runs the solving step, and only then
                // is progress set to 100.
                NewProject.LoadProject(false);
                AddMessage("解算 ... 完成");
                NotifyProgress(100);
            }
        }

        /// <summary>
        /// Ok is enabled only after a Success run; DialogResult true tells the caller of ShowDialog
        /// that the run succeeded.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Called from both the UI thread and the worker, so all changes are queued through the
        /// Dispatcher. The only difference between the two groups of states is whether Ok is
        /// enabled.
        /// </summary>
        void SetButtonState(DownloadingState state)
        {
            switch(state)
            {
                case DownloadingState.NotCompleted:
                case DownloadingState.NoData:
                case DownloadingState.Failed: // 断开
                case DownloadingState.Idle:
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = System.Windows.Visibility.Visible;
                        btnOk.Visibility = System.Windows.Visibility.Visible;
                        btnOk.IsEnabled = false;
                    }));
                    break;
                case DownloadingState.Success: // 下载成功。
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = System.Windows.Visibility.Visible;
                        btnOk.Visibility = System.Windows.Visibility.Visible;
                        btnOk.IsEnabled = true;
                    }));
                    break;
            }
        }

        /// <summary>
        /// Appends a line stamped with the short time and scrolls to it; it is queued because the
        /// worker thread calls it.
        /// </summary>
        void AddMessage(string msg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                lstInfo.ScrollIntoView(lstInfo.Items[lstInfo.Items.Count - 1]);
            }));
        }

        /// <summary>
        /// Overwrites the last line instead of adding one, so running counters stay on one line.
        /// Dispatcher operations at the same priority run in the order they were queued, so the
        /// line added just before is the one replaced.
        /// </summary>
        void UpdateMessage(string msg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lstInfo.Items.Count == 0)
                    lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                else
                    lstInfo.Items[lstInfo.Items.Count - 1] = string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg);
            }));
        }

        /// <summary>
        /// Takes a percentage from 0 to 100 and shows it with one decimal place.
        /// </summary>
        void NotifyProgress(double count)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                progressBar.Value = count;
                tbxProgress.Text = string.Format("{0:F1}%", count);
            }));
        }

        /// <summary>
        /// Applies raw / (1 - raw*acc) to each bin of both channels, where acc =
        /// detectorFreqResolution*0.15/(photon*spatialResolution). For example, raw 100 with acc
        /// 0.001 gives (int)(100/0.9) = 111. The output arrays are reallocated only when correctedA
        /// is null or its length differs from rawA.
        /// </summary>
        void DetectorNolinerCorrect(int[] rawA, int[] rawB, int photon, float spatialResolution, float detectorFreqResolution,
            ref int[] correctedA, ref int[] correctedB)
        {
            if (correctedA == null || correctedA.Length != rawA.Length)
            {
                correctedA = new int[rawA.Length];
                correctedB = new int[rawB.Length];
            }
            var acc = detectorFreqResolution * 0.15f / (photon * spatialResolution);
            for (int i = 0; i < rawA.Length; ++i)
            {
                correctedA[i] = (int)(rawA[i] / (1 - rawA[i] * acc));
                correctedB[i] = (int)(rawB[i] / (1 - rawB[i] * acc));
            }
        }
    }
}
