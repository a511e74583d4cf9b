/*
 * A dialog that collects a particulate lidar name, a wind lidar name, a time window, a project
 * name and a save folder, and then builds a flux project from cloud data. Clicking Load starts a
 * worker thread that runs three stages in order: download the particulate records, download the
 * wind records, then pair them into a saved project and compute it. Each stage writes
 * DownLoadingResult, and the next stage runs only if that value is Success. The download loops
 * poll the _stopDownLoading flag, and every UI update goes through Dispatcher.BeginInvoke so that
 * the worker thread can call it. OK is enabled only when the final state is Success; it closes the
 * dialog with DialogResult true so that the caller can read NewProject.
 */
using LidarWare.Controls.WPF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Data.Linq;
using Flux.Data;

using LidarWare.Tools;
using FluxDataLoader;
using Flux.DAU.Data;
using ComponentMX;
using Flux.DSP;

using Wind.Data;
using System.Diagnostics;

using LW_Tools = LidarWare.Tools;
using DAU_Data = Flux.DAU.Data;

namespace FluxDataVisual.App
{
    /// <summary>
    /// LoadComponentDataDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoadComponentDataDialog : System.Windows.Window
    {
        /// <summary>
        /// Set only by PackageFluxData. OK, which closes the dialog with DialogResult true, is
        /// enabled only when the run ends in Success, so a caller should read this only after a
        /// true dialog result.
        /// </summary>
        public PMFluxAnalystProject NewProject { set; get; }

        /// <summary>
        /// Outcome of the last stage that ran. The worker thread checks it for Success between
        /// stages and passes it to SetButtonState at the end.
        /// </summary>
        public DownloadingState DownLoadingResult
        {
            set;
            get;
        }

        /// <summary>
        /// True while the worker thread runs. btnLoad_Click uses it to decide whether a click
        /// starts a run or requests a stop.
        /// </summary>
        bool _isDowndLoading = false;
        /// <summary>
        /// Stop request that the download loops check before reading each record. It is reset to
        /// false at the start of each run.
        /// </summary>
        bool _stopDownLoading = false;
        public LoadComponentDataDialog()
        {
            InitializeComponent();

            DownLoadingResult = DownloadingState.Idle;
            // Idle shows Load with its start label and shows OK disabled.
            SetButtonState(DownLoadingResult);

            this.Loaded += new RoutedEventHandler(LoadComponentDataDialog_Loaded);
        }

        private void LoadComponentDataDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The default save folder is a Project subfolder of the application base directory,
            // created if absent so that the folder browser can open there.
            string root = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, @"Project");
            if (!Directory.Exists(root))
                Directory.CreateDirectory(root);

            tbxSavedPath.Text = root;


            // Every method here builds its own proxy from the two cloud URLs in application
            // settings. CheckIDInfo picks between a greeting with the stored user name and a
            // prompt to log in.
            MXProxy mxProxy = new MXProxy();
            mxProxy.PMTServiceURL = global::FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            mxProxy.WDCServiceURL = global::FluxDataVisual.App.Properties.Settings.Default.WindCloudServer;
            if (mxProxy.CheckIDInfo())
            {
                txtUserName.Text = string.Format("你好, {0}", mxProxy.UserName);
            }
            else
            {
                txtUserName.Text = "需要您登录颗粒物云端。";
            }
        }

        private void btnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            LoginSetupDlg dlg = new LoginSetupDlg();
            MXProxy mxProxy = new MXProxy();
            mxProxy.PMTServiceURL = global::FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            mxProxy.WDCServiceURL = global::FluxDataVisual.App.Properties.Settings.Default.WindCloudServer;
            dlg.MXClient = mxProxy;
            // The login dialog opens with LoginFailed as its reason when the stored identity check
            // fails, and with None otherwise.
            if (mxProxy.CheckIDInfo())
                dlg.InitReason = LoginResult.None; 
            else
                dlg.InitReason = LoginResult.LoginFailed;

            // The greeting changes only if the login dialog returns true.
            if (dlg.ShowDialog() == true)
                txtUserName.Text = string.Format("你好, {0}", mxProxy.UserName);

            // Logout is called after the dialog closes, whatever it returned.
            mxProxy.Logout();
        }

        private void btnSaveFilePath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            // The folder browser opens at the current path, and the text box changes only when OK
            // is chosen.
            dlg.SelectedPath = tbxSavedPath.Text;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxSavedPath.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// The same button starts and stops a run. While a run is in progress, a click only sets
        /// the stop flag. The running loop stops before its next record, the later stages are
        /// skipped because the state is no longer Success, and the worker thread restores the
        /// button.
        /// </summary>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (_isDowndLoading)
            {
                _stopDownLoading = true;
            }
            else
                OnProcessDownLoading();
        }

        #region  Process Down Loading

        /// <summary>
        /// Checks happen in this order: wind name, particulate name, date or range selection,
        /// project name, save folder. The first failure shows a message and no thread is started.
        /// </summary>
        private void OnProcessDownLoading()
        {
            //验证输入参数
            DateTime dtBegin = new DateTime();
            DateTime dtEnd = new DateTime();
            if (string.IsNullOrEmpty(tbxWindLidarName.Text))
            {
                MessageBox.Show("请输入风雷达编号");
                tbxWindLidarName.Focus();

            }
            else if (string.IsNullOrEmpty(tbxPMTLidarName.Text))
            {
                MessageBox.Show("请输入颗粒物雷达编号");
                tbxPMTLidarName.Focus();
            }
            else
            {
                // By day, the window runs from the chosen date to one day later, which is 86400
                // seconds in the progress calculations.
                if (rbByDay.IsChecked == true)
                {
                    if (dtpDate.SelectedDate == null)
                    {
                        MessageBox.Show("请选择要下载的日期");
                        return;
                    }
                    dtBegin = (DateTime)dtpDate.SelectedDate;
                    dtEnd = dtBegin.AddDays(1);
                }
                // This check runs after the by-day branch, so if both options were checked the
                // time range would decide the window.
                if (rbByTimeRange.IsChecked == true)
                {
                    if (dtpBegin.SelectedDateTime == null || dtpEnd.SelectedDateTime == null)
                    {
                        MessageBox.Show("请选择时间段");
                        return;
                    }
                    dtBegin = (DateTime)dtpBegin.SelectedDateTime;
                    dtEnd = (DateTime)dtpEnd.SelectedDateTime;
                }
                if (string.IsNullOrEmpty(tbxProjectName.Text))
                {
                    MessageBox.Show("请输入项目名称");
                    tbxProjectName.Focus();

                }
                else if (string.IsNullOrEmpty(tbxSavedPath.Text))
                {
                    MessageBox.Show("请选择要保存的目录");
                    tbxSavedPath.Focus();
                }
                else
                {
                    string root;
                    string projectName = tbxProjectName.Text;
                    string comment = tbxComment.Text;
                    // When this option is checked, the project goes into a subfolder named after
                    // the project under the chosen folder.
                    if (cbxCreateProjectFolder.IsChecked == true)
                        root = Path.Combine(tbxSavedPath.Text, projectName);
                    else
                        root = tbxSavedPath.Text;

                    // Text box values are copied to locals before the thread starts, because WPF
                    // controls may only be read on the UI thread.
                    string windName = tbxWindLidarName.Text;
                    string pmtName = tbxPMTLidarName.Text;
                    // The stop flag is cleared so that a stop request left over from an earlier
                    // run does not end this one at once.
                    _stopDownLoading = false;
                    _isDowndLoading = true;

                    btnLoad.Content = "停止";

                    progressBar.Value = 0;

                    // OK is hidden during the run, and SetButtonState shows it again when the
                    // worker finishes.
                    btnOk.Visibility = Visibility.Hidden;

                    // The worker thread runs the particulate download first. The wind download
                    // runs only after a Success result, and packaging runs only after a second
                    // Success. Any other result skips the remaining stages but still reaches
                    // SetButtonState and clears the running flag.
                    Thread th = new Thread(() =>
                    {
                        //1. 下载所有数据
                        Guid? pmtID = null;
                        AlgrithmParams pmtComputingParams = null;
                        // The ref parameters return the device id and the algorithm parameters
                        // fetched from the particulate cloud; packaging needs both.
                        List<LidarRawData> pmtDatas = LoadPMTData(pmtName, dtBegin, dtEnd, ref pmtID, ref pmtComputingParams);
                        if (DownLoadingResult == DownloadingState.Success)
                        {
                            List<WindDataBin> windDatas = LoadWindData(windName, dtBegin, dtEnd);
                            if (DownLoadingResult == DownloadingState.Success)
                            {
                                try
                                {
                                    // Exceptions from packaging are caught here, logged with their
                                    // full text, and turn the state into Failed so that OK stays
                                    // disabled.
                                    PackageFluxData(projectName, comment, root, pmtID, pmtName, windName, dtBegin, dtEnd, pmtComputingParams, pmtDatas, windDatas);
                                }
                                catch (System.Exception ex)
                                {
                                    AddMessage("发生了异常，组合通量数据失败！");
                                    DownLoadingResult = DownloadingState.Failed;
                                    AddMessage(ex.ToString());
                                }
                            }
                        }
                        // SetButtonState queues its changes on the Dispatcher, so it can be called
                        // from this thread.
                        SetButtonState(DownLoadingResult);

                        _isDowndLoading = false;
                    });
                    th.Start();
                }
            }

        }

        /// <summary>
        /// Connects to the particulate cloud, resolves the device name to an id, fetches its
        /// algorithm parameters and streams records for the window until the stream ends or a stop
        /// is requested. The resulting state is Success for a full download with records, and
        /// NoData when no record arrived, which includes a stop before the first record. It is
        /// NotCompleted for a stop or exception after at least one record, and Failed for a login
        /// failure, an unknown device or an exception before any record. The records gathered so
        /// far are returned in every case.
        /// </summary>
        private List<LidarRawData> LoadPMTData(string pmtName, DateTime dtBegin, DateTime dtEnd, ref Guid? pmtID, ref LidarWare.Tools.AlgrithmParams pmtComputingParams)
        {
            var result = new List<LidarRawData>();
            MXProxy mxProxy = new MXProxy();
            mxProxy.PMTServiceURL = global::FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            mxProxy.WDCServiceURL = global::FluxDataVisual.App.Properties.Settings.Default.WindCloudServer;

            AddMessage("===<< 开始下载颗粒物云端数据 >>==");

            // count is declared outside the try block so that the catch block can tell a total
            // failure from a partial download.
            int count = 0;
            try
            {
                //1. Login
                AddMessage("连接颗粒物激光雷达云端 ... ");
                LoginResult pmtRet = mxProxy.ConnectPMT();
                if (pmtRet == ComponentMX.LoginResult.Success)
                {
                    AddMessage("成功。 ");

                    //3. Query
                    AddMessage(string.Format("请求设备 < {0} > ... ", pmtName));

                    pmtID = mxProxy.PMTClient.AccessPMTByDevName(pmtName, 1);
                    // A null id means no device has that name.
                    if (pmtID != null)
                    {
                        pmtComputingParams = mxProxy.PMTClient.GetAlgrithmParam();
                        AddMessage("成功。 ");

                        //4. Downloading data
                        AddMessage("开始下载颗粒物数据 ... ");
                        AddMessage("下载中 ... 0");


                        // The particulate download uses the 0 to 30 band of the progress bar. For
                        // example, a record 6 hours into a 24-hour window gives 21600 / 86400 * 30
                        // = 7.5.
                        double totalSeconds = (dtEnd - dtBegin).TotalSeconds;
                        mxProxy.PMTClient.BeginQueryData(dtBegin, dtEnd);
                        // The stop flag is checked before each GetNextData call, and a null record
                        // marks the end of the query.
                        while (_stopDownLoading == false)
                        {
                            LidarRawData dt = mxProxy.PMTClient.GetNextData();
                            if (dt == null)
                            {
                                break;
                            }
                            result.Add(dt);

                            count++;
                            UpdateMessage(string.Format("下载中 ... {0}", count));
                            NotifyProgress((dt.AcquiredAt - dtBegin).TotalSeconds / totalSeconds * 30);
                        }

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
                                // Progress is set exactly to 30 on completion, because the last
                                // record's time may fall short of dtEnd.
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
                    // Timeouts and credential failures get their own messages. Any other
                    // non-success code logs nothing extra but still sets Failed.
                    switch (pmtRet)
                    {
                        case LoginResult.TimeOut:
                            AddMessage("失败，网络超时。 ");
                            break;
                        case LoginResult.UserPasswordError:
                        case LoginResult.LoginFailed:
                            AddMessage("登录失败，请检查用户名和密码。 ");
                            break;
                    }
                    DownLoadingResult = DownloadingState.Failed;
                }
            }
            catch (System.Exception ex)
            {
                if (count == 0)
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
                try
                {
                    // Errors from Logout are swallowed so that they cannot replace the stage
                    // result or skip the closing log line.
                    mxProxy.Logout();
                }
                catch { }
                AddMessage("===<< 结束颗粒物数据下载 >>==");
            }

            return result;

        }

        /// <summary>
        /// Follows the same pattern as LoadPMTData, with three differences: it first requires
        /// CheckIDInfo to succeed, it treats WDCSuccess as the success code, and it reports
        /// progress in the 30 to 60 band.
        /// </summary>
        private List<WindDataBin> LoadWindData(string windName, DateTime dtBegin, DateTime dtEnd)
        {
            var result = new List<WindDataBin>();
            MXProxy mxProxy = new MXProxy();
            mxProxy.PMTServiceURL = global::FluxDataVisual.App.Properties.Settings.Default.PMTCloudServer;
            mxProxy.WDCServiceURL = global::FluxDataVisual.App.Properties.Settings.Default.WindCloudServer;

            AddMessage("===<< 开始下载风廓线云端数据 >>==");

            int count = 0;
            try
            {
                // Without a stored identity, no connection is attempted and the result is reported
                // as a login failure.
                if (mxProxy.CheckIDInfo())
                {
                    //1. Login
                    AddMessage("连接风廓线激光雷达云端 ... ");
                    var windRet = mxProxy.ConnectWDC();
                    if (windRet == ComponentMX.LoginResult.WDCSuccess)
                    {
                        AddMessage("成功。 ");

                        //3. Query
                        AddMessage(string.Format("请求设备 < {0} > ... ", windName));
                        var wind = mxProxy.WDCClient.AccessLidar(windName, 1);
                        if (wind != null)
                        {
                            AddMessage("成功。 ");

                            //4. Downloading data
                            AddMessage("开始下载风廓线数据 ... ");

                            AddMessage("下载中 ... 0");

                            double totalSeconds = (dtEnd - dtBegin).TotalSeconds;
                            mxProxy.WDCClient.BeginQueryRealtimeWindData(dtBegin, dtEnd);
                            while (_stopDownLoading == false)
                            {
                                WindDataBin dt = mxProxy.WDCClient.ReadNextRealtimeWindData();
                                if (dt == null)
                                {
                                    break;
                                }
                                result.Add(dt);
                                count++;
                                UpdateMessage(string.Format("下载中 ... {0}", count));
                                // For example, a record halfway through the window gives 30 + 0.5
                                // * 30 = 45.
                                NotifyProgress(30 + (dt.AcquiredTime - dtBegin).TotalSeconds / totalSeconds * 30);
                            }

                            if (count == 0)
                            {
                                AddMessage("完成，没有风廓线数据！");
                                DownLoadingResult = DownloadingState.NoData;
                            }
                            else
                            {
                                if (_stopDownLoading)
                                {
                                    AddMessage("下载被中止，风廓线数据没有完全下载！");
                                    DownLoadingResult = DownloadingState.NotCompleted;
                                }
                                else
                                {
                                    // Progress is set exactly to 60 on completion, for the same
                                    // reason as the 30 at the end of the particulate stage.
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
                        switch (windRet)
                        {
                            case LoginResult.TimeOut:
                                AddMessage("失败，网络超时。 ");
                                break;
                            case LoginResult.WDCUserPasswordError:
                            case LoginResult.LoginFailed:
                                AddMessage("登录失败，请检查用户名和密码。 ");
                                break;
                        }
                        DownLoadingResult = DownloadingState.Failed;
                    }
                }
                else
                {
                    AddMessage("登录失败，请检查用户名和密码。 ");
                    DownLoadingResult = DownloadingState.Failed;
                }


            }
            catch (System.Exception ex)
            {
                if (count == 0)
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
                try
                {
                    mxProxy.Logout();
                }
                catch { }
                AddMessage("===<< 结束风廓线数据下载 >>==");
            }

            return result;

        }

        /// <summary>
        /// Both lists are non-empty whenever both downloads reported Success, because Success
        /// requires at least one record. The project calls run in a fixed order: CreateNewProject,
        /// BeginSaveRawData, one SaveRawData per paired record, EndSaveRawData, and then
        /// LoadProject to compute.
        /// </summary>
        private void PackageFluxData(string projectName, string comment, string root, Guid? pmtID,
            string pmtName, string windName, DateTime dtBegin, DateTime dtEnd,
            AlgrithmParams pmtComputingParams,
            List<LidarRawData> pmtDatas, List<WindDataBin> windDatas)
        {
            AddMessage("===<< 开始组合通量数据 >>==");

            int count = 0;

            if (pmtDatas.Count > 0 && windDatas.Count > 0)
            {
                NewProject = new PMFluxAnalystProject();
                NewProject.ProjectName = projectName;
                NewProject.ProjectRoot = root;
                NewProject.DevName = string.Format("{0},{1}", pmtName, windName);
                // pmtID holds a value here, because the particulate stage reaches Success only
                // after the device id was found.
                NewProject.DevID = pmtID.Value;
                NewProject.DataBeginTime = dtBegin;
                NewProject.DataEndTime = dtEnd;
                NewProject.Comment = comment;

                NewProject.UseDefaultAlgrithmParams = true;
                NewProject.DefaultAlgrithmParams = pmtComputingParams;

                NewProject.CreateNewProject();

                double t = (dtEnd - dtBegin).TotalSeconds;
                NewProject.BeginSaveRawData();
                AddMessage("组合数据中 ... 0");

                // Each particulate record becomes one FluxRawData, with its A and B channels
                // converted by Helper.ToBinary.
                for (int i = 0; i < pmtDatas.Count; i++)
                {
                    FluxRawData fluxData = new FluxRawData() { AcquiredAt = pmtDatas[i].AcquiredAt, BAR = pmtDatas[i].AtomPressure, Humidity = pmtDatas[i].Humidity, Temperature = pmtDatas[i].Temperature, SideAngle = 45, DevHumidity = pmtDatas[i].InnerHumidity, DevTemperature = pmtDatas[i].InnerTemperature, LaserTemperature = pmtDatas[i].LaserTemperature, Location = pmtDatas[i].Location };
                    fluxData.AerosolData = new AerosolPartData() { A = Helper.ToBinary(pmtDatas[i].A), B = Helper.ToBinary(pmtDatas[i].B), NumberOfPhoton = pmtDatas[i].NumberOfPhoton, Energy = pmtDatas[i].Energy, Resolution = pmtDatas[i].Resolution };

                    
                    // A particulate record is paired with the first wind record, in list order,
                    // whose time is at or after its own. A record with no such wind record is not
                    // saved and is not counted.
                    var windData= windDatas.FirstOrDefault(w=>w.AcquiredTime>=pmtDatas[i].AcquiredAt);

                    if (windData != null)
                    {
                        // The wind payload is decoded into WindRawData, reduced to range,
                        // direction and speed, and re-encoded as WindSimpleData binary.
                        List<WindRawData> windRawData = WindDataHelper.ToWindRawDataArray(windData.Data).ToList();

                        List<WindSimpleData> windSource = new List<WindSimpleData>();

                        windRawData.ForEach(w => { windSource.Add(new WindSimpleData() { Range=w.Range,WindDirection=w.WindDirection,WindSpeed=w.WindSpeed }); });

                        fluxData.WindDataBin = WindSimpleDataHelper.ToBinary(windSource.ToArray());

                        count++;

                        NewProject.SaveRawData(fluxData);
                        UpdateMessage(string.Format("组合数据中 ... {0}", count));
                        // Packaging uses the 60 to 100 band of the progress bar. For example, a
                        // record three quarters into the window gives 60 + 0.75 * 40 = 90.
                        NotifyProgress(60 + (fluxData.AcquiredAt - dtBegin).TotalSeconds / t * 40);
                    }

                }


                AddMessage("完成。");

                // Saving is closed before LoadProject(false) computes the project, and progress
                // reaches 100 only after the computation returns.
                NewProject.EndSaveRawData();
                AddMessage("===<< 结束通量数据组合>>==");

                AddMessage("开始解算 ...");
                NewProject.LoadProject(false);
                AddMessage("解算 ... 完成");
                NotifyProgress(100);
            }
        }
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // OK is enabled only after a Success result, so a true dialog result means NewProject
            // was built.
            this.DialogResult = true;
            Close();
        }

        /// <summary>
        /// Idle, Failed, NotCompleted and NoData share one layout with OK disabled; only Success
        /// enables OK. A state not listed here leaves the buttons unchanged.
        /// </summary>
        private void SetButtonState(DownloadingState state)
        {
            switch (state)
            {
                case DownloadingState.Idle:
                case DownloadingState.Failed:
                case DownloadingState.NotCompleted:
                case DownloadingState.NoData:

                    // The changes are queued on the UI thread, so they take effect after this
                    // method returns.
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = Visibility.Visible;

                        btnOk.Visibility = Visibility.Visible;
                        btnOk.IsEnabled = false;
                    }), null);
                    break;

                case DownloadingState.Success:
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = Visibility.Visible;

                        btnOk.Visibility = Visibility.Visible;
                        btnOk.IsEnabled = true;
                    }), null);

                    break;

            }
        }

        /// <summary>
        /// Appends a line stamped with the short time and scrolls to it. Lines are queued through
        /// the Dispatcher, so they appear in the order the calls were made.
        /// </summary>
        private void AddMessage(string msg)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                lstInfo.ScrollIntoView(lstInfo.Items[lstInfo.Items.Count - 1]);
            }), null);
        }

        /// <summary>
        /// Overwrites the last line instead of adding a new one. A counter line such as the one
        /// written by AddMessage at 0 is therefore rewritten for each record rather than growing
        /// the list. If the list is empty, the line is added instead.
        /// </summary>
        private void UpdateMessage(string msg)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (lstInfo.Items.Count == 0)
                    lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                else
                    lstInfo.Items[lstInfo.Items.Count - 1] = string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg);
            }), null);
        }

        /// <summary>
        /// Sets the bar to the given value and shows it as text with one decimal; for example, 7.5
        /// becomes "7.5%".
        /// </summary>
        private void NotifyProgress(double count)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                progressBar.Value = count;
                tbxProgress.Text = string.Format("{0:F1}%", count);
            }), null);
        }

        #endregion



        /// <summary>
        /// Corrects each bin of both channels as count / (1 - count * c1). For example, with
        /// detectorFreqResolution 100, photon 1000 and spatialResolution 15, c1 = 100 * 0.150 /
        /// 15000 = 0.001. A raw count of 200 then becomes 200 / 0.8 = 250.
        /// </summary>
        private void DetectorNolinerCorrect(int[] rawA, int[] rawB,
            int photon, float spatialResolution, float detectorFreqResolution, ref int[] correctedA, ref int[] correctedB)
        {
            // The output arrays are reused when correctedA already matches rawA in length.
            // Otherwise both are reallocated, with correctedB sized from rawB.
            if (correctedA == null || correctedA.Length != rawA.Length)
            {
                correctedA = new int[rawA.Length];
                correctedB = new int[rawB.Length];
            }

            // The Raw Data from lidar
            float c1 = detectorFreqResolution * 0.150f / (photon * spatialResolution);

            for (int i = 0; i < rawA.Length; i++)
            {
                // The cast to int truncates the corrected value toward zero.
                correctedA[i] = (int)(rawA[i] / (1 - rawA[i] * c1));
                correctedB[i] = (int)(rawB[i] / (1 - rawB[i] * c1));
            }

        }
    }


}
