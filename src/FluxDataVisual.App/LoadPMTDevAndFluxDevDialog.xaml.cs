/*
 * Downloads particulate-lidar records and wind-profile records from two cloud services for a
 * chosen pair of device names and a time range, then merges them into a new PMFluxAnalystProject.
 * Clicking Load validates the inputs on the UI thread and starts a background thread. That thread
 * calls LoadPMTData, LoadFluxData and PackageFluxData in that order, and each stage runs only if
 * the one before it left DownLoadingResult at Success. The worker and the UI thread share
 * DownLoadingResult, _isDowndLoading and _stopDownLoading, and every control update from the
 * worker is posted through Dispatcher.BeginInvoke. OK is enabled only after a successful run, and
 * it closes the dialog with DialogResult true so the caller can read NewProject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ComponentExMX;
using FluxDataLoader;
using LidarWare.Tools;

namespace FluxDataVisual.App
{
    /// <summary>
    /// LoadPMTDevAndFluxDevDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoadPMTDevAndFluxDevDialog : Window
    {
        /// <summary>
        /// Tells btnLoad_Click whether a click means start or stop. It is set on the UI thread
        /// before the worker starts and cleared by the worker as its last step.
        /// </summary>
        private bool _isDowndLoading = false;
        /// <summary>
        /// Polled by both download loops between records. It is reset to false at the start of
        /// every run, so a stop request from an earlier run does not carry over.
        /// </summary>
        private bool _stopDownLoading = false;
        ExtMethod _extMethod=ExtMethod.Segmental;
        PMMethod _pmMethod=PMMethod.M14_Func;
        /// <summary>
        /// Counts RawDataComputing events for the running counter in the message list.
        /// OnProjectComputeBegin resets it.
        /// </summary>
        int _computeCount = 0;

        /// <summary>
        /// 消光系数计算方法
        /// </summary>
        public ExtMethod ExtinctionCoefficientMethod
        {
            get { return _extMethod; }
            set
            {
                // Read only when PackageFluxData fills in the new project, so a change after
                // packaging has started has no effect on that project.
                if (_extMethod != value)
                    _extMethod = value;
            }
        }
        /// <summary>
        /// 颗粒物计算方法
        /// </summary>
        public PMMethod ParticulateMatterMethod
        {
            get { return _pmMethod; }
            set
            {
                if (_pmMethod != value)
                    _pmMethod = value;
            }

        }
        /// <summary>
        /// 新建的工程
        /// </summary>
        public PMFluxAnalystProject NewProject { get; set; }
        /// <summary>
        /// 下载过程的结果
        /// </summary>
        public DownloadingState DownLoadingResult { get; set; }
        /// <summary>
        /// 构造函数
        /// </summary>
        public LoadPMTDevAndFluxDevDialog()
        {
            InitializeComponent();
            // Starting in Idle makes SetButtonState show OK disabled until a download succeeds.
            DownLoadingResult = DownloadingState.Idle;
            SetButtonState(DownLoadingResult);
            // The default save folder and the greeting are set up once the window has loaded, not
            // in the constructor.
            Loaded += LoadPMTDevAndFluxDevDialog_Loaded;
        }

        void LoadPMTDevAndFluxDevDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The default save location is a Project folder under the application base directory,
            // created here if it does not exist.
            string path = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase,"Project");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            tbxSavedPath.Text = path;

            // This proxy only checks the stored identity to choose the greeting. The download
            // stages build their own proxies.
            MXProxy client = new MXProxy();
            client.PMTServiceURL = Properties.Settings.Default.PMTCloudServer;
            client.FLXServiceURL = Properties.Settings.Default.FluxCloudServer;
            if (client.CheckIDInfo())
            {
                txtUserName.Text = string.Format("你好, {0}", client.UserName);
            }
            else
            {
                txtUserName.Text = "需要您登录颗粒物云端。";
            }
        }

        private void btnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            // The login dialog gets a proxy configured with both service URLs, and its initial
            // reason depends on whether the stored identity already checks out.
            LoginSetupDlg dlg = new LoginSetupDlg();
            MXProxy client = new MXProxy();
            client.PMTServiceURL = Properties.Settings.Default.PMTCloudServer;
            client.FLXServiceURL = Properties.Settings.Default.FluxCloudServer;
            dlg.MXClient = client;
            if(client.CheckIDInfo())
                dlg.InitReason = LoginResult.LoginSuccess;
            else
                dlg.InitReason = LoginResult.UserPasswordError;
            // The greeting is updated only when the login dialog returns true.
            if(dlg.ShowDialog()==true)
            {
                txtUserName.Text = string.Format("你好, {0}", client.UserName);
            }
            // The proxy is logged out whatever the dialog returned.
            client.Logout();
        }

        private void btnSaveFilePath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms. FolderBrowserDialog folder = new System.Windows.Forms.FolderBrowserDialog();
            // The browser opens at the current save path, and the text box changes only when the
            // user confirms with OK.
            folder.SelectedPath = tbxSavedPath.Text;
            if(folder.ShowDialog()==System.Windows.Forms.DialogResult.OK)
            {
                tbxSavedPath.Text = folder.SelectedPath;
            }
        }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            // During a run the Load button acts as Stop. The loops see the flag only after the
            // record they are fetching, so stopping is not immediate, and the packaging stage
            // never checks it.
            if(_isDowndLoading)
            {
                _stopDownLoading = true;
            }
            else
                OnProcessDownLoading();
        }
        //处理下载数据
        private void OnProcessDownLoading()
        {
            // Both dates stay at their default value unless one of the range radio buttons is
            // checked.
            DateTime dtBegin=new DateTime(), dtEnd=new DateTime();
            // Checks run in this order: flux name, PMT name, date or range, project name, save
            // folder. The first failure shows a message and returns before any thread starts.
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
            if(rbByDay.IsChecked==true)
            {
                if(!dtpDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("请选择要下载的日期");
                    return;
                }
                // By-day mode covers one day from the selected date, e.g. a date at 00:00 gives a
                // range ending at 00:00 the next day.
                dtBegin = dtpDate.SelectedDate.Value;
                dtEnd = dtBegin.AddDays(1);
            }
            if(rbByTimeRange.IsChecked==true)
            {
                if(!dtpBegin.SelectedDateTime.HasValue || ! dtpEnd.SelectedDateTime.HasValue)
                {
                    MessageBox.Show("请选择时间段");
                    return;
                }
                // Time-range mode takes both ends straight from the two date-time pickers.
                dtBegin = dtpBegin.SelectedDateTime.Value;
                dtEnd = dtpEnd.SelectedDateTime.Value;
            }
            if(string.IsNullOrEmpty(tbxProjectName.Text))
            {
                MessageBox.Show("请输入项目名称");
                tbxProjectName.Focus();
                return;
            }
            if(string.IsNullOrEmpty(tbxSavedPath.Text))
            {
                MessageBox.Show("请选择要保存的目录");
                tbxSavedPath.Focus();
                return;
            }
            string root;
            string projectName = tbxProjectName.Text;
            string comment = tbxComment.Text;
            // With the checkbox set, the project name becomes a subfolder, e.g. save folder
            // …\Project and name Alpha give …\Project\Alpha.
            if (cbxCreateProjectFolder.IsChecked == true)
                root = Path.Combine(tbxSavedPath.Text, projectName);
            else
                root = tbxSavedPath.Text;
            // Control values are copied into locals here because the worker thread must not read
            // WPF controls, which belong to the UI thread.
            string fluxName = tbxFluxLidarName.Text;
            string pmtName = tbxPMTLidarName.Text;
            // The flags, button text, progress bar and OK button are reset on the UI thread before
            // the worker starts. OK stays hidden until SetButtonState shows it again.
            _stopDownLoading = false;
            _isDowndLoading = true;
            btnLoad.Content = "停止";
            progressBar.Value = 0;
            btnOk.Visibility = Visibility.Hidden;

            // The worker runs the stages in sequence and checks DownLoadingResult after each one.
            // It then posts the final button state and clears the busy flag, so the next click
            // starts a new run.
            System.Threading.Thread th = new System.Threading.Thread(() =>
                {
                    //下载颗粒物数据，等待完成
                    Nullable<Guid> dlmsPMTID = null;
                    AlgrithmParams   dlmsPMTComputingParams = null;
                    // The device id and computing parameters come back through ref so
                    // PackageFluxData can store them in the project.
                    List<LidarRawData> dlmsPMTDatas=LoadPMTData(pmtName, dtBegin, dtEnd, ref dlmsPMTID,ref dlmsPMTComputingParams);
                    //如果没有错误
                    if (this.DownLoadingResult == DownloadingState.Success)
                    {
                        //下载风廓线数据，等待完成
                        List<Flux.DAU.Data.FluxRawData> fluxDatas = LoadFluxData(fluxName, dtBegin, dtEnd); 
                        //如果没有错误
                        if(this.DownLoadingResult==DownloadingState.Success)
                        {
                            //组合数据
                            PackageFluxData(projectName, comment, root, dlmsPMTID, pmtName, fluxName, dtBegin, dtEnd, dlmsPMTComputingParams, dlmsPMTDatas, fluxDatas);
                        }
                    }
                    //设置按钮状态
                    SetButtonState(DownLoadingResult);
                    _isDowndLoading = false;
                });
            th.Start();
        }
        //下载颗粒物数据
        private List<LidarRawData> LoadPMTData(string pmtName, DateTime dtBegin, DateTime dtEnd, ref Nullable<Guid> pmtID, ref AlgrithmParams pmtComputingParams)
        {
            // Each stage uses its own proxy and logs it out in finally. The flow is: connect, look
            // up the device by name, read its computing parameters, open a query for the range,
            // then pull records one at a time until the service returns null or a stop is
            // requested.
            List<LidarRawData> pmtDatas = new List<LidarRawData>();
            MXProxy client = new MXProxy();
            client.PMTServiceURL = Properties.Settings.Default.PMTCloudServer;
            client.FLXServiceURL = Properties.Settings.Default.FluxCloudServer;
            AddMessage("===<< 开始下载颗粒物云端数据 >>===");
            int pmtCount = 0;
            try
            {
                AddMessage("连接颗粒物激光雷达云端 ... ");
                // Only PMTLoginSuccess continues. Other results set Failed, and only timeouts and
                // password errors add a specific message.
                LoginResult result = client.ConnectPMT();
                if (result == LoginResult.PMTLoginSuccess)
                {
                    AddMessage("成功");
                    AddMessage(string.Format("请求设备 < {0} > ... ", pmtName));
                    // A null id means the device name was not found, and the stage ends with
                    // Failed.
                    pmtID = client.PMTClient.AccessPMTByDevName(pmtName, 1);
                    if (pmtID.HasValue)
                    {
                        pmtComputingParams = client.PMTClient.GetAlgrithmParam();
                        AddMessage("成功");
                        AddMessage("开始下载颗粒物数据 ... ");
                        AddMessage("下载中 ... 0");
                        // The total span in seconds scales each record's time offset into the
                        // progress bar.
                        double sumSeconds = (dtEnd - dtBegin).TotalSeconds;
                        client.PMTClient.BeginQueryData(dtBegin, dtEnd);
                        while (!_stopDownLoading)
                        {
                            LidarRawData data = client.PMTClient.GetNextData();
                            if (data == null)
                                break;
                            pmtDatas.Add(data);
                            pmtCount++;
                            UpdateMessage(string.Format("下载中 ... {0}", pmtCount));
                            // This stage fills 0–30 % of the bar, e.g. a record 6 h into a 24 h
                            // range gives 6/24 × 30 = 7.5.
                            NotifyProgress(((data.AcquiredAt - dtBegin).TotalSeconds / sumSeconds) * 30);
                        }
                        // Zero records gives NoData, even after a stop. Some records plus a stop
                        // gives NotCompleted. Otherwise the bar is pinned at 30 and the result is
                        // Success, which is the only outcome that lets the worker go on.
                        if (pmtCount == 0)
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
                    switch (result)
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
                // An exception gives Failed if nothing was downloaded and NotCompleted otherwise.
                // The full exception text is logged in both cases.
                if (pmtCount == 0)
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
                    // Errors from Logout are swallowed so they cannot replace the result already
                    // recorded.
                    client.Logout();
                }
                catch { }
                AddMessage("===<< 结束颗粒物数据下载 >>===");
            }
            // The list is always returned, possibly empty or partial. The worker uses it only when
            // the result is Success.
            return pmtDatas;
        }
        //下载通量数据
        private List<Flux.DAU.Data.FluxRawData> LoadFluxData(string fluxName, DateTime dtBegin, DateTime dtEnd)
        {
            // Same pattern as LoadPMTData, but the stored identity is checked before connecting to
            // the flux service, and progress covers 30–60 %.
            List<Flux.DAU.Data.FluxRawData> fluxDatas = new List<Flux.DAU.Data.FluxRawData>();
            MXProxy client = new MXProxy();
            client.PMTServiceURL = Properties.Settings.Default.PMTCloudServer;
            client.FLXServiceURL = Properties.Settings.Default.FluxCloudServer;
            AddMessage("===<< 开始下载通量云端风廓线数据 >>===");
            int fluxCount = 0;
            try
            {
                // A failed identity check ends the stage with Failed and a login message, without
                // contacting the flux service.
                if (client.CheckIDInfo())
                {
                    AddMessage("连接通量激光云端 ... ");
                    LoginResult result = client.ConnectFLX();
                    if (result == LoginResult.FLXLoginSuccess)
                    {
                        AddMessage("成功");
                        AddMessage(string.Format("请求设备 < {0} > ... ", fluxName));
                        // A null lidar info means the flux device name was not found.
                        Flux.DAU.Data.FluxLidarInfo flxInfo = client.FluxClient.AccessLidar(fluxName, 1);
                        if (flxInfo != null)
                        {
                            AddMessage("成功");
                            AddMessage("开始下载风廓线数据 ... ");
                            AddMessage("下载中 ... 0");
                            double sumSeconds = (dtEnd - dtBegin).TotalSeconds;
                            client.FluxClient.BeginQueryFluxRawData(dtBegin, dtEnd);
                            while (!_stopDownLoading)
                            {
                                Flux.DAU.Data.FluxRawData flxData = client.FluxClient.GetNextFluxRawData();
                                if (flxData == null)
                                    break;
                                fluxDatas.Add(flxData);
                                fluxCount++;
                                UpdateMessage(string.Format("下载中 ... {0}", fluxCount));
                                // E.g. a wind record 12 h into a 24 h range gives 30 + 12/24 × 30
                                // = 45.
                                NotifyProgress(30 +  ((flxData.AcquiredAt - dtBegin).TotalSeconds / sumSeconds) * 30);
                            }
                            // Same outcome rules as the PMT stage: NoData when nothing arrived,
                            // NotCompleted when stopped partway, otherwise Success with the bar at
                            // 60.
                            if (fluxCount == 0)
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
                                    NotifyProgress(60);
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
                            case LoginResult.TimeOut:
                                AddMessage("失败，网络超时。 ");
                                break;
                            case LoginResult.UserPasswordError:
                            case LoginResult.FLXPasswordError:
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
            catch (Exception ex)
            {
                // Exception handling mirrors the PMT stage: Failed with no records, NotCompleted
                // with some.
                if (fluxCount == 0)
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
                    client.Logout();
                }
                catch { }
                AddMessage("===<< 结束风廓线数据下载 >>===");
            }
            return fluxDatas;
        }
        //组合颗粒物与通量数据
        private void PackageFluxData(string projectName,string comment,string root,Nullable<Guid> pmtID,string pmtName,string windName,DateTime dtBegin,DateTime dtEnd,AlgrithmParams pmtComputingParams,List<LidarRawData> pmtDatas,List<Flux.DAU.Data.FluxRawData> fluxDatas)
        {
            // Called only after both stages returned Success, and each of them reports Success
            // only with at least one record. The count test therefore holds on that path, and
            // pmtID has a value because the PMT stage succeeds only after the device lookup
            // returned one.
            AddMessage("===<< 开始组合通量数据 >>===");
            int count=0;
            try{
                if(pmtDatas.Count>0 && fluxDatas.Count>0)
                {
                    NewProject = new PMFluxAnalystProject();
                    NewProject.ProjectName = projectName;
                    NewProject.ProjectRoot = root;
                    NewProject.DevName = string.Format("{0},{1}", pmtName, windName);
                    NewProject.DevID = pmtID.Value;
                    NewProject.DataBeginTime = dtBegin;
                    NewProject.DataEndTime = dtEnd;
                    NewProject.Comment = comment;
                    NewProject.UseDefaultAlgrithmParams = true;
                    NewProject.ExtinctionCoefficientMethod = ExtinctionCoefficientMethod;
                    NewProject.ParticulateMatterMethod = ParticulateMatterMethod;
                    NewProject.DefaultAlgrithmParams = pmtComputingParams;
                    // The project is created before the compute handlers are attached. The
                    // handlers stay attached until finally, so compute events raised by the save
                    // and load calls below appear in the message list.
                    NewProject.CreateNewProject();
                    NewProject.ComputeBegin += OnProjectComputeBegin;
                    NewProject.ComputeEnd += OnProjectComputeEnd;
                    NewProject.RawDataComputing += OnProjectRawDataComputed;
                    double sumSeconds = (dtEnd - dtBegin).TotalSeconds;
                    NewProject.BeginSaveRawData();
                    AddMessage("组合数据中 ... 0");
                    // Output has at most one merged record per PMT record. PMT records that have
                    // no matching wind record are skipped and not counted.
                    for (int i = 0; i < pmtDatas.Count; i++)
                    {
                        // 找到要取值的时间
                        Flux.DAU.Data.FluxRawData windData = fluxDatas.FirstOrDefault(f => f.AcquiredAt >= pmtDatas[i].AcquiredAt);
                        if (windData != null)
                        {
                            // The merged record keeps the PMT time, environment and device
                            // readings, sets the side angle to a fixed 45, and takes only the wind
                            // bins from the matched flux record.
                            Flux.DAU.Data.FluxRawData data = new Flux.DAU.Data.FluxRawData()
                            {
                                AcquiredAt = pmtDatas[i].AcquiredAt,
                                BAR = pmtDatas[i].AtomPressure,
                                Humidity = pmtDatas[i].Humidity,
                                Temperature = pmtDatas[i].Temperature,
                                SideAngle = 45f,
                                DevHumidity = pmtDatas[i].InnerHumidity,
                                DevTemperature = pmtDatas[i].InnerTemperature,
                                LaserTemperature = pmtDatas[i].LaserTemperature,
                                Location = pmtDatas[i].Location
                            };
                            // The aerosol part carries the PMT A and B arrays converted with
                            // Helper.ToBinary, plus the photon count, energy and resolution.
                            data.AerosolData = new Flux.DAU.Data.AerosolPartData()
                            {
                                A = LidarWare.Tools.Helper.ToBinary(pmtDatas[i].A),
                                B = LidarWare.Tools.Helper.ToBinary(pmtDatas[i].B),
                                NumberOfPhoton = pmtDatas[i].NumberOfPhoton,
                                Energy = pmtDatas[i].Energy,
                                Resolution = pmtDatas[i].Resolution,
                            };
                            data.WindDataBin = windData.WindDataBin;
                            count++;
                            NewProject.SaveRawData(data);
                            UpdateMessage(string.Format("组合数据中 ... {0}", count));
                            // Packaging fills 60–100 % of the bar, e.g. a record 18 h into a 24 h
                            // range gives 60 + 18/24 × 40 = 90.
                            NotifyProgress(60+((data.AcquiredAt - dtBegin).TotalSeconds / sumSeconds) * 40);
                        }
                    }
                    AddMessage("完成");
                    // Saving is closed before the project is reloaded, and the bar is pinned at
                    // 100 only if both calls return without an exception.
                    NewProject.EndSaveRawData();
                    NewProject.LoadProject(true);
                    NotifyProgress(100);
                }
            }
            catch(Exception ex)
            {
                AddMessage("发生了异常，组合通量数据失败！");
                // Setting Failed here leaves OK disabled, even though NewProject may already hold
                // a partly built project.
                DownLoadingResult = DownloadingState.Failed;
                AddMessage(ex.ToString());
            }
            finally{
                // The handlers are detached whenever a project object exists, so repeated runs do
                // not stack subscriptions on a project kept from an earlier run.
                if (NewProject != null)
                {
                    NewProject.ComputeBegin -= OnProjectComputeBegin;
                    NewProject.ComputeEnd -= OnProjectComputeEnd;
                    NewProject.RawDataComputing -= OnProjectRawDataComputed;
                }
                AddMessage("===<< 结束通量数据组合>>===");
            }
        }

        private void OnProjectComputeBegin(object sender, EventArgs e)
        {
            // These compute handlers may run on the worker thread. They only touch the UI through
            // AddMessage and UpdateMessage, which post to the dispatcher.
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
            // Each computed record bumps the counter and rewrites the last list line instead of
            // adding a new one.
            _computeCount++;
            UpdateMessage(string.Format("解算中 ... {0}", _computeCount));
        }

        /// <summary>
        /// Safe to call from the worker because all changes are posted to the dispatcher. In every
        /// state the Load button shows its start caption again and OK becomes visible, but only
        /// Success enables OK.
        /// </summary>
        private void SetButtonState(DownloadingState state)
        {
            switch(state)
            {
                case DownloadingState.Idle :
                case DownloadingState.NoData :
                case DownloadingState.Failed :
                case DownloadingState.NotCompleted :
                    this.Dispatcher.BeginInvoke(new Action(() =>{
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = Visibility.Visible;
                        btnOk.Visibility = Visibility.Visible;
                        btnOk.IsEnabled = false;
                    }));
                    break;
                case DownloadingState.Success:
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnLoad.Content = "加载";
                        btnLoad.Visibility = Visibility.Visible;
                        btnOk.Visibility = Visibility.Visible;
                        btnOk.IsEnabled = true;
                    }));
                    break;
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Closing with true is the caller's signal that NewProject holds the merged project.
            this.DialogResult = true;
            this.Close();
        }

        private void AddMessage(string msg)
        {
            // Each message is prefixed with the current short time, and the list scrolls to the
            // newest entry. Posts run in the order they were queued, so messages keep their order.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                lstInfo.ScrollIntoView(lstInfo.Items[lstInfo.Items.Count - 1]);
            }));
        }
        /// <summary>
        /// Overwrites the last list line. This keeps running counters such as "下载中 … n" on one line
        /// after AddMessage has written the "… 0" placeholder. An empty list gets the line added
        /// instead.
        /// </summary>
        private void UpdateMessage(string msg)
        {
            this.Dispatcher.BeginInvoke(new Action(()=>{
                if (lstInfo.Items.Count == 0)
                    lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                else
                    lstInfo.Items[lstInfo.Items.Count - 1] = string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg);
            }));
        }
        /// <summary>
        /// Takes a percentage from 0 to 100 and shows it with one decimal, e.g. 45 becomes "45.0%".
        /// </summary>
        private void NotifyProgress(double count)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                progressBar.Value = count;
                tbxProgress.Text = string.Format("{0:F1}%", count);
            }));
        }

        private void DetectorNolinerCorrect(int[] rawA, int[] rawB, int photon, float spatialResolution, float detectorFreqResolution, ref int[] correctedA, ref int[] correctedB)
        {
            // The output arrays are replaced only when correctedA is missing or its length differs
            // from rawA. correctedB is sized from rawB, but the loop indexes both arrays up to
            // rawA's length.
            if (correctedA == null || correctedA.Length != rawA.Length)
            {
                correctedA = new int[rawA.Length];
                correctedB = new int[rawB.Length];
            }
            // Each count c becomes c / (1 − c·a) and is truncated to int, e.g. a = 0.001 and c =
            // 100 give 100 / 0.9 = 111.
            float a =detectorFreqResolution*0.15f / (photon * spatialResolution);
            for(int i=0;i<rawA.Length;i++)
            {
                correctedA[i] = (int)(rawA[i] / (1 - rawA[i] * a));
                correctedB[i] = (int)(rawB[i] / (1 - rawB[i] * a));
            }
        }
    }
}
