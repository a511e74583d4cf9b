/*
 * Main window whose menu handlers each open one modal dialog: the about box, three data-loading
 * dialogs, or the export dialog with one data part already checked.
 */
using System.Windows;
using System.Windows.Controls;
using LidarWare.Controls.WPF;
using Flux.DAU.Data;
using LidarWare.Tools;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using FluxDataVisual.App;
using System.Windows.Interop;
using ComponentExMX;

namespace FluxDataVisual.App
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void _mitAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutDlg dlg = new AboutDlg();
            dlg.ShowDialog();
        }

        /// <summary>
        /// Each loading dialog is created fresh and shown modally; its result is not read here.
        /// </summary>
        private void _mitLoadFromDev_Click(object sender, RoutedEventArgs e)
        {
            LoadDevDataDialog dlg = new LoadDevDataDialog();
            dlg.ShowDialog();
        }

        private void _mitLoadFromCloud_Click(object sender, RoutedEventArgs e)
        {
            LoadCloudDataDialog dlg = new LoadCloudDataDialog();
            dlg.ShowDialog();
        }

        private void _mitLoadFromBinFile_Click(object sender, RoutedEventArgs e)
        {
            LoadPMTDevAndWindFileDialog dlg = new LoadPMTDevAndWindFileDialog();
            dlg.ShowDialog();
        }

        /// <summary>
        /// The same export dialog serves three menu items. Each item only sets one part checkbox
        /// before showing it: flux here, particulate and wind in the two handlers below.
        /// </summary>
        private void _mitExportFluxPart_Click(object sender, RoutedEventArgs e)
        {
            ExportLocalDataDialog dlg = new ExportLocalDataDialog();
            dlg.ckbFluxPart.IsChecked = true;
            dlg.ShowDialog();
        }

        private void _mitExportPMTPart_Click(object sender, RoutedEventArgs e)
        {
            ExportLocalDataDialog dlg = new ExportLocalDataDialog();
            dlg.ckbPMTPart.IsChecked = true;
            dlg.ShowDialog();
        }

        private void _mitExportWindPart_Click(object sender, RoutedEventArgs e)
        {
            ExportLocalDataDialog dlg = new ExportLocalDataDialog();
            dlg.ckbWindPart.IsChecked = true;
            dlg.ShowDialog();
        }
    }
}
