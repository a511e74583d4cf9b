/*
 * Downloads raw flux lidar records for one device and time window from a cloud service into a new
 * analysis project on disk, then loads that project. When the window loads, it prepares a default
 * "Project" save folder and greets the user if stored cloud credentials check out. The load button
 * checks the inputs on the UI thread, then starts a background thread that logs in, requests the
 * device, creates the project, streams records into it and loads it. The worker reaches the UI
 * only through the Dispatcher-based message, progress and button helpers, and it shares two bool
 * flags with the UI thread so a download can be stopped. The OK button is enabled only after a
 * Success result, and it closes the dialog with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using LidarWare.Tools;
using DataLoader = FluxDataLoader;
using System.IO;
using System.Threading;

namespace FluxDataVisual.App
{
    /// <summary>
    /// LoadCloudDataDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoadCloudDataDialog : Window
    {
        /// <summary>
        /// True while the worker thread runs, so the load button acts as a stop button during that
        /// time. The worker clears it in its finally block.
        /// </summary>
        private bool _isDowndLoading = false;
        /// <summary>
        /// Set by the UI thread and checked by the worker once before each record is fetched, so a
        /// stop takes effect after the record being saved. It is reset to false at the start of
        /// every download.
        /// </summary>
        private bool _stopDownLoading = false;

        private ExtMethod _extMethod = ExtMethod.ExtLidarMethod;
        /// <summary>
        /// The worker thread copies this into NewProject just before CreateNewProject.
        /// </summary>
        public ExtMethod ExtinctionCoefficientMethod
        {
            get { return _extMethod; }
            set
            {
                if (_extMethod != value)
                    _extMethod = value;
            }
        }

        private PMMethod _pmMethod = PMMethod.StandardCoef;
        /// <summary>
        /// The worker thread copies this into NewProject just before CreateNewProject.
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
        /// Assigned by the worker once the device is found, and it stays set even when the download
        /// is stopped or throws. A non-null value alone does not mean success, so read
        /// DownLoadingResult as well.
        /// </summary>
        public DataLoader.PMFluxAnalystProject NewProject { get; set; }
        /// <summary>
        /// Written by the worker and passed to SetButtonState. Success is the only state that
        /// enables OK.
        /// </summary>
        public DownloadingState DownLoadingResult { get; set; }

        public LoadCloudDataDialog()
        {
            InitializeComponent();

            // Idle leaves OK visible but disabled until a download succeeds.
            DownLoadingResult = DownloadingState.Idle;
            SetButtonState(DownLoadingResult);

            Loaded += new RoutedEventHandler(LoadCloudDataDialog_Loaded);
        }

        private void LoadCloudDataDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The default save folder is "Project" under the application base directory. It is
            // created if missing so the folder browser has an existing starting point.
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Project");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            tbxSavedPath.Text = path;

            // This proxy is used only to check stored identity for the greeting. It is never
            // connected or logged out here.
            FLXMX.MXProxy client = new FLXMX.MXProxy();
            client.ServiceURL = FluxDataVisual.App.Properties.Settings.Default.FluxCloudServer;
            if (client.CheckIDInfo())
            {
                txtUserName.Text = string.Format("你好, {0}", client.UserName);

            }
            else
            {
                txtUserName.Text = "需要您登录云端。";
            }
        }

        private void btnSetupLogin_Click(object sender, RoutedEventArgs e)
        {
            // The login dialog gets a fresh proxy, and InitReason tells it whether the stored
            // credentials already check out. The greeting updates only when the dialog returns
            // true, and the proxy is logged out either way.
            FLXMX.LoginSetupDlg setupDlg = new FLXMX.LoginSetupDlg();
            FLXMX.MXProxy client = new FLXMX.MXProxy();
            client.ServiceURL = FluxDataVisual.App.Properties.Settings.Default.FluxCloudServer;
            setupDlg.MXClient = client;
            if (client.CheckIDInfo())
                setupDlg.InitReason = FLXMX.LoginResult.Success;
            else
                setupDlg.InitReason = FLXMX.LoginResult.ParamsError;
            if (setupDlg.ShowDialog() == true)
            {
                txtUserName.Text = string.Format("你好, {0}", client.UserName);
            }
            client.Logout();
        }

        private void btnSaveFilePath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog f = new System.Windows.Forms.FolderBrowserDialog();
            // The picker starts at the current save path.
            f.SelectedPath = tbxSavedPath.Text;
            if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxSavedPath.Text = f.SelectedPath;
            }
        }

        /// <summary>
        /// One button both starts and stops. While a download runs, a click only sets the stop flag
        /// and the worker winds down on its own.
        /// </summary>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (_isDowndLoading)
            {
                _stopDownLoading = true;
                return;
            }

            OnProcessDownLoading();
        }

        private void OnProcessDownLoading()
        {
            // Both start as DateTime.MinValue and are overwritten by whichever range option is
            // checked.
            DateTime dtBegin = new DateTime();
            DateTime dtEnd = new DateTime();

            if (string.IsNullOrEmpty(tbxDevName.Text))
            {
                MessageBox.Show("请输入设备编号");
                tbxDevName.Focus();
                return;
            }

            if (rbByDay.IsChecked == true)
            {
                if (!dtpDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("请选择要下载的日期");
                    return;
                }

                // By day: the range starts at the selected date and ends exactly 24 hours later.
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

                // By time range: both ends are taken as chosen, including the time of day.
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

            string root;
            string projectName = tbxProjectName.Text;
            string comment = tbxComment.Text;
            // With the folder option checked, the root is a subfolder named after the project. For
            // example, save path C:\Data and project name A give C:\Data\A.
            if (cbxCreateProjectFolder.IsChecked == true)
                root = System.IO.Path.Combine(tbxSavedPath.Text, projectName);
            else
                root = tbxSavedPath.Text;

            // Control values are captured into locals because the worker thread cannot read WPF
            // controls.
            string devName = tbxDevName.Text;

            // The flags are set before the thread starts, so a second click during start-up is
            // treated as a stop.
            _stopDownLoading = false;
            _isDowndLoading = true;
            btnLoad.Content = "停止";
            progressBar.Value = 0D;
            // OK is hidden during the download, and SetButtonState shows it again at the end.
            btnOk.Visibility = Visibility.Hidden;

            Thread thLoad = new Thread(new ThreadStart(() =>
                {
                    // The worker creates its own proxy and logs it out in the finally block.
                    FLXMX.MXProxy client = new FLXMX.MXProxy();
                    client.ServiceURL = FluxDataVisual.App.Properties.Settings.Default.FluxCloudServer;

                    AddMessage("===<< 开始下载云端数据 >>===");

                    // j counts saved records. After the loop and in the catch, it separates
                    // NoData, NotCompleted and Failed.
                    int j = 0;
                    try
                    {
                        AddMessage("连接云端 ... ");
                        FLXMX.LoginResult ret = client.Connect();
                        if (ret == FLXMX.LoginResult.Success)
                        {
                            AddMessage("成功");
                            AddMessage(string.Format("请求设备 <{0}> ... ", devName));
                            // A null result is reported as a missing device and ends as Failed.
                            Flux.DAU.Data.FluxLidarInfo devInfo = client.Client.AccessLidar(devName, 1);
                            if (devInfo != null)
                            {
                                // If the service returns no parameters, AlgrithmParams.Default is
                                // used.
                                AlgrithmParams ap = client.Client.GetPMTComputingParams(null);
                                if (ap == null)
                                {
                                    ap = AlgrithmParams.Default;
                                }

                                AddMessage("成功");
                                NewProject = new FluxDataLoader.PMFluxAnalystProject();
                                NewProject.ProjectName = projectName;
                                NewProject.ProjectRoot = root;
                                NewProject.DevName = devName;
                                NewProject.DevID = devInfo.DevID;
                                NewProject.DataBeginTime = dtBegin;
                                NewProject.DataEndTime = dtEnd;
                                NewProject.Comment = comment;
                                NewProject.DefaultAlgrithmParams = ap;
                                NewProject.UseDefaultAlgrithmParams = true;
                                NewProject.ExtinctionCoefficientMethod = ExtinctionCoefficientMethod;
                                NewProject.ParticulateMatterMethod = ParticulateMatterMethod;
                                NewProject.CreateNewProject();
                                // The handlers are attached after CreateNewProject and detached in
                                // the finally block, so the compute log lines come only from this
                                // download's project.
                                NewProject.ComputeBegin += new EventHandler(OnProjectComputeBegin);
                                NewProject.ComputeEnd += new EventHandler(OnProjectComputeEnd);
                                NewProject.RawDataComputing += new EventHandler(OnProjectRawDataComputed);

                                AddMessage("开始下载数据 ... ");
                                AddMessage("下载中 ... 0");
                                // The save session is opened here and closed by EndSaveRawData on
                                // both the stopped path and the normal path.
                                NewProject.BeginSaveRawData();
                                // ds is the window length in seconds, and progress is each
                                // record's offset from dtBegin as a percentage. For example, a
                                // 86400 s window and a record acquired 21600 s in give 25.
                                double ds = (dtEnd - dtBegin).TotalSeconds;
                                client.Client.BeginQueryFluxRawData(dtBegin, dtEnd);
                                while (true)
                                {
                                    if (_stopDownLoading) break;

                                    Flux.DAU.Data.FluxRawData rawData = client.Client.GetNextFluxRawData();
                                    // A null record marks the end of the query results.
                                    if (rawData == null)
                                    {
                                        break;
                                    }
                                    NewProject.SaveRawData(rawData);
                                    j++;
                                    UpdateMessage(string.Format("下载中 ... {0}", j));
                                    NotifyProgress((rawData.AcquiredAt - dtBegin).TotalSeconds / ds * 100);
                                }

                                
                                // A stop before the first record still reports NoData, because j
                                // is checked before the stop flag.
                                if (j==0)
                                {
                                    AddMessage("完成，没有数据！");
                                    DownLoadingResult = DownloadingState.NoData;
                                }
                                else
                                {
                                    // On a stop with partial data, the save is closed but the
                                    // project is not loaded and progress is not set to 100. The
                                    // return still runs the finally block, which resets the
                                    // buttons.
                                    if (_stopDownLoading)
                                    {
                                        AddMessage("下载被中止，数据没有完全下载！");
                                        DownLoadingResult = DownloadingState.NotCompleted;
                                        NewProject.EndSaveRawData();
                                        return;
                                    }

                                    AddMessage("完成");
                                    DownLoadingResult = DownloadingState.Success;
                                }

                                NewProject.EndSaveRawData();

                                // This is reached only on the Success and NoData paths.
                                NewProject.LoadProject(true);
                                NotifyProgress(100D);
                            }
                            else
                            {
                                AddMessage("失败，设备不存在！");
                                DownLoadingResult = DownloadingState.Failed;
                            }
                        }
                        else
                        {
                            // DennyService is logged as a network timeout. Results not listed log
                            // nothing here but still end as Failed.
                            switch (ret)
                            {
                                case FLXMX.LoginResult.DennyService:
                                    AddMessage("失败，网络超时。 ");
                                    break;
                                case FLXMX.LoginResult.ParamsError:
                                case FLXMX.LoginResult.FailedException:
                                    AddMessage("登录失败，请检查用户名和密码。 ");
                                    break;
                            }
                            DownLoadingResult = DownloadingState.Failed;
                        }
                    }
                    catch (Exception xe)
                    {
                        // An exception after at least one saved record counts as NotCompleted,
                        // otherwise as Failed. The full exception text is logged in both cases.
                        if (j == 0)
                        {
                            AddMessage("发生了异常，下载失败！");
                            DownLoadingResult = DownloadingState.Failed;
                        }
                        else
                        {
                            AddMessage("发生了异常，数据没有完全下载！");
                            DownLoadingResult = DownloadingState.NotCompleted;
                        }
                        AddMessage(xe.ToString());
                    }
                    finally
                    {
                        if (NewProject != null)
                        {
                            // Removing with a new delegate works because delegates for the same
                            // method and target compare equal.
                            NewProject.ComputeBegin -= new EventHandler(OnProjectComputeBegin);
                            NewProject.ComputeEnd -= new EventHandler(OnProjectComputeEnd);
                            NewProject.RawDataComputing -= new EventHandler(OnProjectRawDataComputed);
                        }

                        // Logout errors are swallowed so the final message, button reset and flag
                        // reset still run.
                        try
                        {
                            client.Logout();
                        }
                        catch
                        {
                        }

                        AddMessage("===<< 结束 >>==");
                        // The buttons are reset before the busy flag is cleared.
                        SetButtonState(DownLoadingResult);
                        _isDowndLoading = false;
                    }
                }));
            thLoad.Start();
        }

        /// <summary>
        /// Reset on ComputeBegin and incremented once per RawDataComputing event to show the number
        /// of solved records.
        /// </summary>
        private int _computeCount = 0;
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
        /// Callable from any thread. The time-stamped line is appended on the UI thread and
        /// scrolled into view. Because every helper posts through the same dispatcher, lines appear
        /// in the order they were posted.
        /// </summary>
        private void AddMessage(string msg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
               {
                   lstInfo.Items.Add((string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg)));
                   lstInfo.ScrollIntoView(lstInfo.Items[lstInfo.Items.Count - 1]);
               }));
        }

        /// <summary>
        /// Overwrites the last line instead of adding one, so counters such as "下载中 ... N" update
        /// in place after their "... 0" line is added. If the list is empty, the line is added
        /// instead.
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
        /// count is a percentage, shown rounded with no decimals. For example, 24.6 shows as "25%".
        /// </summary>
        private void NotifyProgress(double count)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    progressBar.Value = count;
                    tbxProgress.Text = string.Format("{0:F0}%",count);
            }));
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Closes with true so the caller's ShowDialog can tell the dialog was confirmed.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Posted through the dispatcher because it is called from both the constructor and the
        /// worker thread. The states differ only in whether OK is enabled, and only Success enables
        /// it.
        /// </summary>
        private void SetButtonState(DownloadingState state)
        {
            switch (state)
            {
                case DownloadingState.Idle:
                case DownloadingState.Failed:
                case DownloadingState.NotCompleted:
                case DownloadingState.NoData:
                    this.Dispatcher.BeginInvoke(new Action(() =>
                        {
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
    }
}
