/*
 * Downloads raw flux records from a device, through a client connected to the entered address,
 * into a new project on disk, then loads that project. The Load button validates the form and
 * starts a worker thread. Pressing it again while that thread runs sets a stop flag, which the
 * download loop checks between records. The worker reports log lines, in-place counters and
 * percentage progress through helpers that post to the window's Dispatcher, so controls are
 * updated on the UI thread. At the end it records a DownloadingState, and the OK button is enabled
 * only after a successful download.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using LidarWare.Tools;
using DataLoader = FluxDataLoader;

namespace FluxDataVisual.App
{
    /// <summary>
    /// LoadDevDataDialog.xaml 的交互逻辑，从通量雷达设备加载数据
    /// </summary>
    public partial class LoadDevDataDialog : Window
    {
        /// <summary>
        /// True while the worker thread runs, which turns the Load button into a stop button.
        /// </summary>
        private bool _isDowndLoading = false;
        /// <summary>
        /// Set on the UI thread to ask the download loop to exit before its next fetch, and cleared
        /// at each new start.
        /// </summary>
        private bool _stopDownLoading = false;
        /// <summary>
        /// Counts records the project has reported computed since its last ComputeBegin.
        /// </summary>
        private int _computeCount = 0;

        /// <summary>
        /// Read by the worker thread when it builds the new project.
        /// </summary>
        public ExtMethod ExtinctionCoefficientMethod { get; set; } = ExtMethod.ExtLidarMethod;
        public PMMethod ParticulateMatterMethod { get; set; } = PMMethod.StandardCoef;
        /// <summary>
        /// Created on the worker thread for each download and left set after it ends, including
        /// after a stop or failure.
        /// </summary>
        public DataLoader.PMFluxAnalystProject NewProject { get; set; }
        public DownloadingState DownLoadingResult { get; set; }

        public LoadDevDataDialog()
        {
            InitializeComponent();

            // Starting in Idle leaves the OK button visible but disabled until a download
            // succeeds.
            DownLoadingResult = DownloadingState.Idle;
            SetButtonState(DownLoadingResult);

            Loaded += new RoutedEventHandler(LoadDevDataDialog_Loaded);
        }

        private void LoadDevDataDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The default save location is a Project folder under the application base directory,
            // created on load if it is missing.
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Project");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            tbxSavedPath.Text = path;
        }

        private void btnSaveFilePath_Click(object sender, RoutedEventArgs e)
        {
            // Opens the WinForms folder picker at the current path; on cancel the old path is
            // kept.
            System.Windows.Forms.FolderBrowserDialog f = new System.Windows.Forms.FolderBrowserDialog();
            f.SelectedPath = tbxSavedPath.Text;
            if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxSavedPath.Text = f.SelectedPath;
            }
        }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            // A second click while the worker runs only requests a stop; the worker resets the
            // buttons itself when it exits.
            if (_isDowndLoading)
            {
                _stopDownLoading = true;
                return;
            }

            OnProcessDownLoading();
        }

        private void OnProcessDownLoading()
        {
            // If neither range option is checked, both ends keep the DateTime default.
            DateTime dtBegin = new DateTime();
            DateTime dtEnd = new DateTime();

            if (string.IsNullOrEmpty(tbxDevAddress.Text))
            {
                MessageBox.Show("请输入设备地址");
                tbxDevAddress.Focus();
                return;
            }

            if (rbByDay.IsChecked == true)
            {
                if (!dtpDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("请选择要下载的日期");
                    return;
                }

                dtBegin = dtpDate.SelectedDate.Value;
                // A day range ends at the same time on the next day, e.g. a date picked at
                // midnight covers 24 hours, or 86,400 seconds.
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

            // Form values are read here on the UI thread because the worker thread does not touch
            // the controls.
            string projectName = tbxProjectName.Text;
            string comment = tbxComment.Text;
            // With the folder option checked, the project goes into a subfolder named after the
            // project.
            string root = cbxCreateProjectFolder.IsChecked == true ? System.IO.Path.Combine(tbxSavedPath.Text, projectName) : tbxSavedPath.Text;
            string devAddress = tbxDevAddress.Text;

            // Reset before the thread starts, so a stop left over from an earlier run does not end
            // this one at once.
            _stopDownLoading = false;
            _isDowndLoading = true;
            btnLoad.Content = "停止";
            progressBar.Value = 0D;
            // OK stays hidden while downloading; SetButtonState shows it again at the end.
            btnOk.Visibility = Visibility.Hidden;

            Thread thLoad = new Thread(new ThreadStart(() =>
                {
                    FluxDAUClient.FluxDAUProxy client = new FluxDAUClient.FluxDAUProxy();

                    AddMessage("===<< 开始下载设备数据 >>===");

                    int j = 0;
                    try
                    {
                        AddMessage(string.Format("连接设备 <{0}> ... ", devAddress));
                        client.Connect(devAddress, 57419);
                        AlgrithmParams ap = client.GetPMTComputingParams();
                        if (ap == null)
                        {
                            // Falls back to the default computing parameters when the device
                            // returns none.
                            ap = AlgrithmParams.Default;
                        }

                        AddMessage("成功");
                        NewProject = new DataLoader.PMFluxAnalystProject();
                        NewProject.ProjectName = projectName;
                        NewProject.ProjectRoot = root;
                        NewProject.DevName = devAddress;
                        NewProject.DataBeginTime = dtBegin;
                        NewProject.DataEndTime = dtEnd;
                        NewProject.Comment = comment;
                        NewProject.DefaultAlgrithmParams = ap;
                        NewProject.UseDefaultAlgrithmParams = true;
                        NewProject.ExtinctionCoefficientMethod = ExtinctionCoefficientMethod;
                        NewProject.ParticulateMatterMethod = ParticulateMatterMethod;
                        NewProject.CreateNewProject();
                        // Handlers are attached after CreateNewProject and removed again in the
                        // finally block.
                        NewProject.ComputeBegin += new EventHandler(OnProjectComputeBegin);
                        NewProject.ComputeEnd += new EventHandler(OnProjectComputeEnd);
                        NewProject.RawDataComputing += new EventHandler(OnProjectRawDataComputed);

                        AddMessage("开始下载数据 ... ");
                        // UpdateMessage rewrites this counter line in place for each record.
                        AddMessage("下载中 ... 0");
                        NewProject.BeginSaveRawData();
                        // The total span in seconds is the denominator for progress.
                        double ds = (dtEnd - dtBegin).TotalSeconds;
                        client.BeginQueryFluxRawData(dtBegin, dtEnd);
                        // The loop ends when the device returns no further record or when a stop
                        // is requested.
                        while (!_stopDownLoading)
                        {
                            Flux.DAU.Data.FluxRawData rawData = client.GetNextFluxRawData();
                            if (rawData == null)
                            {
                                break;
                            }
                            NewProject.SaveRawData(rawData);
                            j++;
                            UpdateMessage(string.Format("下载中 ... {0}", j));
                            // Progress follows time covered, not record count: a record acquired 6
                            // hours into a one-day range gives 21600 / 86400 * 100 = 25.
                            NotifyProgress((rawData.AcquiredAt - dtBegin).TotalSeconds / ds * 100);
                        }
                        // Runs whether the loop ended on no more data or on a stop.
                        NewProject.EndSaveRawData();

                        // Checked first, so a stop with no records still reports NoData and goes
                        // on to load the project.
                        if (j == 0)
                        {
                            AddMessage("完成，没有数据！");
                            DownLoadingResult = DownloadingState.NoData;
                        }
                        else if (_stopDownLoading)
                        {
                            AddMessage("下载被中止，数据没有完全下载！");
                            DownLoadingResult = DownloadingState.NotCompleted;
                            // Returns before the project is loaded and before progress is set to
                            // 100; the finally block still runs.
                            return;
                        }
                        else
                        {
                            AddMessage("完成");
                            DownLoadingResult = DownloadingState.Success;
                        }

                        NewProject.LoadProject(true);
                        NotifyProgress(100D);
                    }
                    catch (Exception xe)
                    {
                        // A failure counts as Failed only if no record was saved; otherwise the
                        // partial download is NotCompleted.
                        AddMessage(j == 0 ? "发生了异常，下载失败！" : "发生了异常，数据没有完全下载！");
                        DownLoadingResult = j == 0 ? DownloadingState.Failed : DownloadingState.NotCompleted;
                        AddMessage(xe.ToString());
                    }
                    finally
                    {
                        // Skipped only when no project has been created in this dialog yet.
                        if (NewProject != null)
                        {
                            // A new delegate with the same target and method removes the earlier
                            // subscription, because delegates compare equal by target and method.
                            NewProject.ComputeBegin -= new EventHandler(OnProjectComputeBegin);
                            NewProject.ComputeEnd -= new EventHandler(OnProjectComputeEnd);
                            NewProject.RawDataComputing -= new EventHandler(OnProjectRawDataComputed);
                        }

                        AddMessage("===<< 结束 >>==");
                        // Restores the Load label and shows OK, which is enabled only for Success.
                        SetButtonState(DownLoadingResult);
                        _isDowndLoading = false;
                    }
                }));
            thLoad.Start();
        }

        /// <summary>
        /// Starts a fresh counter line for the computation phase, which the per-record handler then
        /// rewrites.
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
            // These handlers only go through the Dispatcher helpers, so they work on whichever
            // thread raises the events.
            _computeCount++;
            UpdateMessage(string.Format("解算中 ... {0}", _computeCount));
        }

        private void AddMessage(string msg)
        {
            // Each message becomes a new timestamped line, and the list scrolls to it.
            this.Dispatcher.BeginInvoke(new Action(() =>
               {
                   lstInfo.Items.Add((string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg)));
                   lstInfo.ScrollIntoView(lstInfo.Items[lstInfo.Items.Count - 1]);
               }));
        }

        private void UpdateMessage(string msg)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Replaces the last line so that counters update in place, and appends instead
                    // when the list is empty. The call is queued after earlier posts, so the line
                    // it replaces is the most recently added one.
                    if (lstInfo.Items.Count == 0)
                        lstInfo.Items.Add(string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg));
                    else
                        lstInfo.Items[lstInfo.Items.Count - 1] = string.Format("[{0}] : {1}", DateTime.Now.ToShortTimeString(), msg);
                }));
        }

        private void NotifyProgress(double count)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    progressBar.Value = count;
                    // F0 rounds to a whole number, e.g. 25.4 shows as 25%.
                    tbxProgress.Text = string.Format("{0:F0}%", count);
                }));
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works when the window was opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void SetButtonState(DownloadingState state)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnLoad.Content = "加载";
                    btnLoad.Visibility = Visibility.Visible;
                    btnOk.Visibility = Visibility.Visible;
                    // Every state other than Success leaves OK visible but disabled.
                    btnOk.IsEnabled = state == DownloadingState.Success;
                }));
        }
    }
}
