/*
 * Downloads particulate-matter lidar records and wind lidar records for one time span from two
 * cloud services, then merges them into a new flux analysis project saved on disk. The load button
 * checks the form on the UI thread and starts a background thread that runs LoadPMTData,
 * LoadWindData and PackageFluxData in that order. Each step goes ahead only if the shared
 * DownLoadingResult is Success after the step before it. The worker reaches the UI only through
 * helpers that post to the Dispatcher for the message list, progress bar and buttons. Progress
 * runs 0–30 for the particulate download, 30–60 for the wind download and 60–100 for merging, and
 * a second click while running sets a stop flag that both download loops poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using LidarWare.Tools;
using FluxDataLoader;
using Wind.Data;
using Flux.DAU.Data;
using Flux.Data;

using DSP;

namespace FluxDataVisual.App
{
    /// <summary>
    /// LoadPMTDevAndWindDevDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoadPMTDevAndWindDevDialog : Window
    {
        /// <summary>
        /// True from the click that starts the worker until the worker ends; btnLoad_Click reads it
        /// to treat a click during a run as a stop request instead of a new run.
        /// </summary>
        private bool _isDowndLoading = false;
        /// <summary>
        /// Polled by both download loops; once set, the current download ends as NotCompleted (or
        /// NoData if nothing arrived), so the later steps are skipped because they need Success.
        /// </summary>
        private bool _stopDownLoading = false;

        /// <summary>
        /// Both methods are copied onto the new project in PackageFluxData; the setters assign only
        /// when the value differs.
        /// </summary>
        private ExtMethod _extMethod = ExtMethod.MethodModel;
        public ExtMethod ExtinctionCoefficientMethod { get { return _extMethod; } set { if (_extMethod != value) _extMethod = value; } }
        private PMMethod _pmMethod = PMMethod.ExtMethod;
        public PMMethod ParticulateMatterMethod { get { return _pmMethod; } set { if (_pmMethod != value) _pmMethod = value; } }

        /// <summary>
        /// Stays null until PackageFluxData has records from both downloads to merge; the caller
        /// reads it after the dialog closes with OK.
        /// </summary>
        public PMFluxAnalystProject NewProject { get; set; }

        /// <summary>
        /// Outcome of the latest step; each load step overwrites it, the worker reads it to decide
        /// whether to go on, and SetButtonState uses the final value to set the buttons.
        /// </summary>
        public DownloadingState DownLoadingResult { get; set; }

        /// <summary>
        /// Counts RawDataComputing events since the last ComputeBegin; the count is shown on the
        /// in-place message line.
        /// </summary>
        private int _computeCount = 0;

        public LoadPMTDevAndWindDevDialog()
        {
            InitializeComponent();

            // Idle shows the OK button but leaves it disabled until a run ends in Success.
            DownLoadingResult = DownloadingState.Idle;
            SetButtonState(DownLoadingResult);

            this.Loaded += new RoutedEventHandler(LoadPMTDevAndWindDevDialog_Loaded);
        }
        #region Private



        /// <summary>
        /// Sets the default save folder to a Project directory under the application base, creating
        /// it when it is absent, and greets the user by name if the cloud proxy finds valid
        /// identity info; otherwise it asks for a login.
        /// </summary>
        private void LoadPMTDevAndWindDevDialog_Loaded(object sender, RoutedEventArgs e)
        {
            string strPath = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Project");
            if (!Directory.Exists(strPath)) Directory.CreateDirectory(strPath);
            tbxSavedPath.Text = strPath;
            // Every method here builds its own proxy and sets both service URLs from settings
            // before use, because no proxy is kept between calls.
            ComponentMX.MXProxy mxClient = new ComponentMX.MXProxy();
            mxClient.PMTServiceURL = Properties.Settings.Default.PMTCloudServer;
            mxClient.WDCServiceURL = Properties.Settings.Default.WindCloudServer;
            if (mxClient.CheckIDInfo())
            {
                txtUserName.Text = string.Format("你好, {0}", mxClient.UserName);
            }
            else
            {
                txtUserName.Text = "需要您登录颗粒物云端。";
            }
        }

        /// <summary>
        /// Opens the login dialog with a fresh proxy; InitReason tells the dialog whether the
        /// stored identity info already checks out. The greeting changes only when the dialog
        /// returns true, and this proxy is logged out whatever the result, since the download steps
        /// create their own proxies.
        /// </summary>
        private void btnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            ComponentMX.LoginSetupDlg dlg = new ComponentMX.LoginSetupDlg();
            ComponentMX.MXProxy mxClient = new ComponentMX.MXProxy();
            mxClient.PMTServiceURL = Properties.Settings.Default.PMTCloudServer;
            mxClient.WDCServiceURL = Properties.Settings.Default.WindCloudServer;


            dlg.MXClient = mxClient;
            if (mxClient.CheckIDInfo())
                dlg.InitReason = ComponentMX.LoginResult.None;
            else
                dlg.InitReason = ComponentMX.LoginResult.LoginFailed;

            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                txtUserName.Text = string.Format("你好, {0}", mxClient.UserName);
            }
            mxClient.Logout();
        }

        /// <summary>
        /// Starts the folder browser at the current path; cancelling leaves the text box unchanged.
        /// </summary>
        private void btnSaveFilePath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBroser = new System.Windows.Forms.FolderBrowserDialog();
            folderBroser.SelectedPath = tbxSavedPath.Text;
            if (folderBroser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxSavedPath.Text = folderBroser.SelectedPath;
            }
        }

        /// <summary>
        /// One button both starts and stops: during a run a click only raises the stop flag, and
        /// the worker itself later resets the busy flag and the button text.
        /// </summary>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (_isDowndLoading)
            {
                _stopDownLoading = true;
                return;
            }
            else
            {
                OnProcessDownLoading();
            }
        }

        /// <summary>
        /// Checks every input on the UI thread and copies all control values into locals before the
        /// thread starts, so the worker never reads WPF controls directly. If neither time option
        /// is checked, both bounds keep DateTime's default value.
        /// </summary>
        private void OnProcessDownLoading()
        {
            DateTime dtBegin = new DateTime();
            DateTime dtEnd = new DateTime();

            if (string.IsNullOrEmpty(tbxWindLidarName.Text))
            {
                MessageBox.Show("请输入风雷达编号");
                tbxWindLidarName.Focus();
                return;
            }

            if (string.IsNullOrEmpty(tbxPMTLidarName.Text))
            {
                MessageBox.Show("请输入颗粒物雷达编号");
                tbxPMTLidarName.Focus();
                return;
            }

            // By day: the range runs from the start of the chosen date to the same time one day
            // later, so a whole calendar day is requested.
            if (rbByDay.IsChecked == true)
            {
                if (dtpDate.SelectedDate == null)
                {
                    MessageBox.Show("请选择要下载的日期");
                    return;
                }

                dtBegin = dtpDate.SelectedDate.Value;
                dtEnd = dtBegin.AddDays(1);
            }

            // By time range: both pickers must hold a value, and their values are used as the
            // begin and end.
            if (rbByTimeRange.IsChecked == true)
            {
                if (dtpBegin.SelectedDateTime == null || dtpEnd.SelectedDateTime == null)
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

            string projectName = tbxProjectName.Text;
            string comment = tbxComment.Text;
            // With the checkbox set, the project goes into a subfolder named after the project
            // inside the chosen directory; otherwise straight into that directory.
            string root;
            if (cbxCreateProjectFolder.IsChecked == true)
                root = System.IO.Path.Combine(tbxSavedPath.Text, projectName);
            else
                root = tbxSavedPath.Text;

            string windName = tbxWindLidarName.Text;
            string pmtName = tbxPMTLidarName.Text;

            // Flags and button text are set before the thread starts, so any click that arrives
            // during the run is read as a stop request.
            _stopDownLoading = false;
            _isDowndLoading = true;
            btnLoad.Content = "停止";
            progressBar.Value = 0;
            btnOk.Visibility = System.Windows.Visibility.Hidden;
            // Worker body: the wind download runs only if the particulate step left Success, and
            // merging only if the wind step did too. The final state then drives the buttons, and
            // the busy flag is cleared last so a new run cannot start before the buttons are
            // reset.
            Thread thr = new Thread(new ThreadStart(() =>
            {
                Guid? pmtID = null;
                AlgrithmParams pmtComputingParams = null;
                // pmtID and pmtComputingParams are filled through ref once the device is found;
                // PackageFluxData needs both.
                List<LidarRawData> pmtDatas = LoadPMTData(pmtName, dtBegin, dtEnd, ref pmtID, ref pmtComputingParams);
                if (DownLoadingResult == DownloadingState.Success)
                {
                    List<WindDataBin> windDatas = LoadWindData(windName, dtBegin, dtEnd);
                    if (DownLoadingResult == DownloadingState.Success)
                        PackageFluxData(projectName, comment, root, pmtID, pmtName, windName, dtBegin, dtEnd, pmtComputingParams, pmtDatas, windDatas);
                }

                SetButtonState(DownLoadingResult);
                _isDowndLoading = false;
            }));
            thr.Start();
        }

        /// <summary>
        /// Connects to the particulate cloud with a new proxy, resolves the device name to its ID,
        /// fetches its algorithm parameters, then pulls records one at a time until GetNextData
        /// returns null or a stop is requested. It sets DownLoadingResult to NoData, NotCompleted,
        /// Success or Failed and returns whatever records arrived, so a partial list can come back.
        /// </summary>
        private List<LidarRawData> LoadPMTData(string pmtName, DateTime dtBegin, DateTime dtEnd, ref Guid? pmtID, ref AlgrithmParams pmtComputingParams)
        {
            List<LidarRawData> pmtDatas = new List<LidarRawData>();
            ComponentMX.MXProxy mxClient = new ComponentMX.MXProxy();
            mxClient.PMTServiceURL = Properties.Settings.Default.PMTCloudServer;
            mxClient.WDCServiceURL = Properties.Settings.Default.WindCloudServer;

            AddMessage("===<< 开始下载颗粒物云端数据 >>===");
            int iCount = 0;
            try
            {
                AddMessage("连接颗粒物激光雷达云端 ... ");
                ComponentMX.LoginResult result = mxClient.ConnectPMT();
                if (result == ComponentMX.LoginResult.Success)
                {
                    AddMessage("成功");
                    AddMessage(string.Format("请求设备 < {0} > ... ", pmtName));
                    pmtID = mxClient.PMTClient.AccessPMTByDevName(pmtName, 1);
                    if (pmtID != null)
                    {
                        pmtComputingParams = mxClient.PMTClient.GetAlgrithmParam();
                        AddMessage("成功");
                        AddMessage("开始下载颗粒物数据 ... ");
                        AddMessage("下载中 ... 0");
                        // This stage's progress spans 0–30 by record time: for a range of 86400 s,
                        // a record acquired 43200 s after dtBegin gives 43200 / 86400 × 30 = 15.
                        double dbTotalCount = (dtEnd - dtBegin).TotalSeconds;
                        mxClient.PMTClient.BeginQueryData(dtBegin, dtEnd);
                        while (_stopDownLoading == false)
                        {
                            LidarRawData laserData = mxClient.PMTClient.GetNextData();
                            if (laserData == null)
                            {

                                break;
                            }
                            pmtDatas.Add(laserData);
                            iCount++;
                            UpdateMessage(string.Format("下载中 ... {0}", iCount));
                            NotifyProgress((laserData.AcquiredAt - dtBegin).TotalSeconds / dbTotalCount * 30.0);
                        }

                        // Zero records means NoData even after a stop; a stop after at least one
                        // record means NotCompleted, and only a full read reaches Success and sets
                        // progress to exactly 30.
                        if (iCount == 0)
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
                                NotifyProgress(30.0);
                                AddMessage("完成");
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
                    // Only the listed results get a message, but every non-success connection
                    // result fails the step.
                    switch (result)
                    {
                        case ComponentMX.LoginResult.TimeOut: AddMessage("失败，网络超时。 "); break;
                        case ComponentMX.LoginResult.LoginFailed:
                        case ComponentMX.LoginResult.UserPasswordError: AddMessage("登录失败，请检查用户名和密码。 "); break;
                    }

                    DownLoadingResult = DownloadingState.Failed;
                }
            }
            catch (Exception ex)
            {
                // An exception after some records gives NotCompleted instead of Failed; either way
                // the worker stops here, since only Success lets it continue.
                if (iCount == 0)
                {
                    AddMessage("发生了异常，颗粒物数据下载失败！"); DownLoadingResult = DownloadingState.Failed;
                }
                else
                {
                    AddMessage("发生了异常，颗粒物数据没有完全下载！"); DownLoadingResult = DownloadingState.NotCompleted;
                }
                AddMessage(ex.ToString()); 
            }
            finally
            {
                // Logout errors are swallowed so they cannot escape the method and end the worker
                // thread, which would leave the buttons and busy flag unreset.
                try
                {
                    mxClient.Logout();
                }
                catch { }
                AddMessage("===<< 结束颗粒物数据下载 >>===");
            }
            return pmtDatas;
        }

        /// <summary>
        /// Same flow as LoadPMTData for the wind cloud, with two differences: CheckIDInfo must pass
        /// before connecting, and a good connection is reported as WDCSuccess rather than Success.
        /// Results and the partial-list behaviour on stop or exception are the same.
        /// </summary>
        private List<WindDataBin> LoadWindData(string windName, DateTime dtBegin, DateTime dtEnd)
        {
            List<WindDataBin> windDatas = new List<WindDataBin>();
            ComponentMX.MXProxy mxClient = new ComponentMX.MXProxy();
            mxClient.PMTServiceURL = Properties.Settings.Default.PMTCloudServer;
            mxClient.WDCServiceURL = Properties.Settings.Default.WindCloudServer;


            AddMessage("===<< 开始下载风廓线云端数据 >>===");
            int iCount = 0;
            try
            {
                if (mxClient.CheckIDInfo())
                {
                    AddMessage("连接风廓线激光雷达云端 ... ");
                    ComponentMX.LoginResult result = mxClient.ConnectWDC();
                    if (result == ComponentMX.LoginResult.WDCSuccess)
                    {
                        AddMessage("成功");
                        AddMessage(string.Format("请求设备 < {0} > ... ", windName));
                        ComponentMX.WDCMX.WDLidarInfo devInfo = mxClient.WDCClient.AccessLidar(windName, 1);
                        if (devInfo != null)
                        {
                            AddMessage("成功");

                            AddMessage("开始下载风廓线数据 ... ");
                            AddMessage("下载中 ... 0");
                            double dbTotalSeconds = (dtEnd - dtBegin).TotalSeconds;
                            mxClient.WDCClient.BeginQueryRealtimeWindData(dtBegin, dtEnd);
                            while (_stopDownLoading == false)
                            {
                                WindDataBin data = mxClient.WDCClient.ReadNextRealtimeWindData();
                                if (data == null)
                                {
                                    break;
                                }
                                windDatas.Add(data);
                                iCount++;
                                UpdateMessage(string.Format("下载中 ... {0}", iCount));
                                // This stage spans 30–60: the same fraction of the range is scaled
                                // by 30 and offset by 30, so a record halfway through the range
                                // shows 45.
                                NotifyProgress(30.0 + (data.AcquiredTime - dtBegin).TotalSeconds / dbTotalSeconds * 30.0);
                            }

                            if (iCount == 0)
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
                                    NotifyProgress(60.0);
                                    AddMessage("完成");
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
                        switch (result)
                        {
                            case ComponentMX.LoginResult.TimeOut: AddMessage("失败，网络超时。 "); break;
                            case ComponentMX.LoginResult.LoginFailed:
                            case ComponentMX.LoginResult.WDCUserPasswordError: AddMessage("登录失败，请检查用户名和密码。 "); break;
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
            catch (Exception ex)
            {
                if (iCount == 0)
                {
                    AddMessage("发生了异常，下载风廓线数据失败！"); DownLoadingResult = DownloadingState.Failed;
                }
                else
                {
                    AddMessage("发生了异常，风廓线数据没有完全下载！"); DownLoadingResult = DownloadingState.NotCompleted;
                }
                AddMessage(ex.ToString()); 
            }
            finally
            {
                try
                {
                    mxClient.Logout();
                }
                catch { }
                AddMessage("===<< 结束风廓线数据下载 >>===");
            }
            return windDatas;
        }

        /// <summary>
        /// Creates the project and writes one merged record per particulate record that has wind
        /// data to pair with. Record i takes the wind records timed between its own time and record
        /// i+1's time, both ends inclusive, and averages them into one wind record; the last
        /// particulate record takes every wind record at or after its time. Particulate records
        /// with no matching wind data are not saved, and a wind record exactly on a boundary time
        /// counts in both neighbouring windows.
        /// </summary>
        private void PackageFluxData(string projectName, string comment, string root, Guid? pmtID, string pmtName, string windName, DateTime dtBegin, DateTime dtEnd, AlgrithmParams pmtComputingParams, List<LidarRawData> pmtDatas, List<WindDataBin> windDatas)
        {
            AddMessage("===<< 开始组合通量数据 >>===");
            int iCount = 0;
            try
            {
                // If either list is empty nothing is created and DownLoadingResult stays as the
                // download steps left it.
                if (pmtDatas.Count > 0 && windDatas.Count > 0)
                {
                    NewProject = new PMFluxAnalystProject();
                    NewProject.ProjectName = projectName;
                    NewProject.ProjectRoot = root;

                    NewProject.DevName = pmtName + "," + windName;
                    // pmtID is non-null here: the particulate step sets Success only inside the
                    // branch where the device ID was found.
                    NewProject.DevID = pmtID.Value;


                    NewProject.DataBeginTime = dtBegin;
                    NewProject.DataEndTime = dtEnd;
                    NewProject.Comment = comment;
                    // The project uses the parameters fetched from the particulate cloud as its
                    // defaults.
                    NewProject.UseDefaultAlgrithmParams = true;
                    NewProject.ExtinctionCoefficientMethod = ExtinctionCoefficientMethod;
                    NewProject.ParticulateMatterMethod = ParticulateMatterMethod;
                    NewProject.DefaultAlgrithmParams = pmtComputingParams;

                    // The project is driven in this order: CreateNewProject, then
                    // BeginSaveRawData, the SaveRawData calls, EndSaveRawData and finally
                    // LoadProject(true).
                    NewProject.CreateNewProject();

                    // These handlers relay computing progress into the message list while this
                    // method runs; the finally block removes them again.
                    NewProject.ComputeBegin += new EventHandler(OnProjectComputeBegin);
                    NewProject.ComputeEnd += new EventHandler(OnProjectComputeEnd);
                    NewProject.RawDataComputing += new EventHandler(OnProjectRawDataComputed);

                    double dbTotalSeconds = (dtEnd - dtBegin).TotalSeconds;
                    int length = pmtDatas.Count;

                    NewProject.BeginSaveRawData();
                    AddMessage("组合数据中 ... 0");
                    WindDataAvgGenerator wda = new WindDataAvgGenerator();
                    // The loop stops one short of the end because each window needs record i+1's
                    // time as its upper bound; the last record gets its own window after the loop.
                    for (int i = 0; i < length - 1; i++)
                    {
                        // Copies the particulate record's weather, device and location fields into
                        // a merged record with a fixed side angle of 45.
                        FluxRawData rawData = new FluxRawData()
                                                {
                                                    AcquiredAt = pmtDatas[i].AcquiredAt,
                                                    BAR = pmtDatas[i].AtomPressure,
                                                    Humidity = pmtDatas[i].Humidity,
                                                    Temperature = pmtDatas[i].Temperature,
                                                    SideAngle = 45.0f,
                                                    DevHumidity = pmtDatas[i].InnerHumidity,
                                                    DevTemperature = pmtDatas[i].InnerTemperature,
                                                    LaserTemperature = pmtDatas[i].LaserTemperature,
                                                    Location = pmtDatas[i].Location
                                                };

                        // The A and B channels are converted to binary form through
                        // Helper.ToBinary together with the photon count, energy and resolution.
                        rawData.AerosolData = new AerosolPartData()
                                                {
                                                    A = Helper.ToBinary(pmtDatas[i].A),
                                                    B = Helper.ToBinary(pmtDatas[i].B),
                                                    NumberOfPhoton = pmtDatas[i].NumberOfPhoton,
                                                    Energy = pmtDatas[i].Energy,
                                                    Resolution = pmtDatas[i].Resolution
                                                };

                        // Scans the whole wind list for each window; for example, particulate
                        // records at t and t+60 s take wind records at t, t+20 and t+60, and the
                        // one at t+60 is taken again by the next window.
                        WindDataBin[] arrWinds = windDatas.Where(w => (w.AcquiredTime >= pmtDatas[i].AcquiredAt) && (w.AcquiredTime <= pmtDatas[i + 1].AcquiredAt)).ToArray();
                        // The averager is prepared again before each window, including the window
                        // that finds no wind data.
                        wda.PrepareToSum();
                        if (arrWinds != null && arrWinds.Length > 0)
                        {
                            foreach (WindDataBin bin in arrWinds)
                            {
                                wda.Sum(new WindData()
                                {
                                    AcquiredTime = bin.AcquiredTime,
                                    Datas = WindDataHelper.ToWindRawDataArray(bin.Data),
                                    Location = bin.Location
                                });
                            }

                            // Generate yields the window's averaged WindData, which is serialized
                            // into the merged record before saving.
                            wda.Generate();
                            rawData.WindDataBin = WindSimpleDataHelper.ToBinary(wda.WindData);
                            iCount++;
                            NewProject.SaveRawData(rawData);
                            UpdateMessage(string.Format("组合数据中 ... {0}", iCount));
                            // Merging spans 60–100 of the progress bar: the time fraction scaled
                            // by 40 and offset by 60, so a record halfway through the range shows
                            // 80.
                            NotifyProgress(60 + (rawData.AcquiredAt - dtBegin).TotalSeconds / dbTotalSeconds * 40.0);
                        }
                    }

                    // at last
                    FluxRawData lastData = new FluxRawData()
                                                {
                                                    AcquiredAt = pmtDatas[length - 1].AcquiredAt,
                                                    BAR = pmtDatas[length - 1].AtomPressure,
                                                    Humidity = pmtDatas[length - 1].Humidity,
                                                    Temperature = pmtDatas[length - 1].Temperature,
                                                    SideAngle = 45.0f,
                                                    DevHumidity = pmtDatas[length - 1].InnerHumidity,
                                                    DevTemperature = pmtDatas[length - 1].InnerTemperature,
                                                    LaserTemperature = pmtDatas[length - 1].LaserTemperature,
                                                    Location = pmtDatas[length - 1].Location
                                                };

                    lastData.AerosolData = new AerosolPartData()
                                            {
                                                A = Helper.ToBinary(pmtDatas[length - 1].A),
                                                B = Helper.ToBinary(pmtDatas[length - 1].B),
                                                NumberOfPhoton = pmtDatas[length - 1].NumberOfPhoton,
                                                Energy = pmtDatas[length - 1].Energy,
                                                Resolution = pmtDatas[length - 1].Resolution
                                            };

                    // The last window has no upper bound, so it also takes any wind data later
                    // than the final particulate record.
                    WindDataBin[] arrWindsLast = windDatas.Where(w => w.AcquiredTime >= pmtDatas[length - 1].AcquiredAt).ToArray();
                    wda.PrepareToSum();
                    if (arrWindsLast != null && arrWindsLast.Length > 0)
                    {
                        foreach (WindDataBin bin in arrWindsLast)
                        {
                            wda.Sum(new WindData()
                            {
                                AcquiredTime = bin.AcquiredTime,
                                Datas = WindDataHelper.ToWindRawDataArray(bin.Data),
                                Location = bin.Location
                            }); 
                        }

                        wda.Generate();
                        lastData.WindDataBin = WindSimpleDataHelper.ToBinary(wda.WindData);
                        iCount++;
                        NewProject.SaveRawData(lastData);
                        UpdateMessage(string.Format("组合数据中 ... {0}", iCount));
                        NotifyProgress(60 + (lastData.AcquiredAt - dtBegin).TotalSeconds / dbTotalSeconds * 40.0);
                    }

                    AddMessage("完成"); 
                    // Saving is closed before the project is loaded; progress is set to 100 only
                    // if both calls return without throwing.
                    NewProject.EndSaveRawData();
                    NewProject.LoadProject(true);
                    NotifyProgress(100);
                }
            }
            catch (Exception ex)
            {
                // Any exception here fails the whole run, and NewProject is left as already
                // assigned, with whatever records were saved before the failure.
                AddMessage("发生了异常，组合通量数据失败！"); 
                DownLoadingResult = DownloadingState.Failed;
                AddMessage(ex.ToString());
            }
            finally
            {
                // Removes the handlers added above so the project no longer calls into this dialog
                // once merging ends.
                if (NewProject != null)
                {
                    NewProject.ComputeBegin -= new EventHandler(OnProjectComputeBegin);
                    NewProject.ComputeEnd -= new EventHandler(OnProjectComputeEnd);
                    NewProject.RawDataComputing -= new EventHandler(OnProjectRawDataComputed);
                }
                AddMessage("===<< 结束通量数据组合>>===");
            }
        }

        /// <summary>
        /// The message helpers post through the Dispatcher, so these handlers work from whichever
        /// thread raises the project events.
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

        private void OnProjectRawDataComputed(object sender, EventArgs e)
        {
            _computeCount++;
            UpdateMessage(string.Format("解算中 ... {0}", _computeCount));
        }

        /// <summary>
        /// Reached only when the button is enabled, which SetButtonState does only after Success.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Posts the change to the UI thread so the worker can call it; all listed outcomes other
        /// than Success leave OK disabled, and Success enables it.
        /// </summary>
        private void SetButtonState(DownloadingState state)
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

        /// <summary>
        /// Appends a time-stamped line and scrolls it into view; the post is asynchronous, but
        /// lines still appear in the order of the calls.
        /// </summary>
        private void AddMessage(string msg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                lstInfo.ScrollIntoView(lstInfo.Items[lstInfo.Items.Count - 1]);
            }));
        }

        /// <summary>
        /// Overwrites the last line instead of appending, so counters tick in place; callers first
        /// add a line ending in 0 with AddMessage, and because posts run in order that line is the
        /// one replaced.
        /// </summary>
        private void UpdateMessage(string msg)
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
        /// Takes a percentage in the 0–100 range and shows it with one decimal, so 12.34 appears as
        /// 12.3%.
        /// </summary>
        private void NotifyProgress(double count)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                progressBar.Value = count;
                tbxProgress.Text = string.Format("{0:F1}%", count);
            }));
        }

        /// <summary>
        /// Corrects counts by c = r / (1 − r·p) with p = detectorFreqResolution × 0.15 / (photon ×
        /// spatialResolution); for example p = 0.001 and r = 100 give 100 / 0.9 = 111.1, truncated
        /// to 111. Both output arrays are reallocated only when correctedA is null or differs in
        /// length from rawA, and rawB must be at least as long as rawA because both are indexed by
        /// rawA's length.
        /// </summary>
        private void DetectorNolinerCorrect(int[] rawA, int[] rawB, int photon, float spatialResolution, float detectorFreqResolution,
            ref int[] correctedA, ref int[] correctedB)
        {
            if (correctedA == null || correctedA.Length != rawA.Length)
            {
                correctedA = new int[rawA.Length];
                correctedB = new int[rawB.Length];
            }

            float para = detectorFreqResolution * 0.15f / (photon * spatialResolution);
            for (int i = 0; i < rawA.Length; i++)
            {
                correctedA[i] = (int)(rawA[i] / (1.0f - rawA[i] * para));
                correctedB[i] = (int)(rawB[i] / (1.0f - rawB[i] * para));
            }
        }
        #endregion
    }
}
