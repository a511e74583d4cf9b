using System.Windows;
using System.Windows.Controls;
using LidarWare.Controls.WPF;
using LidarWare.Controls.Visualization;
using Flux.DAU.Data;
using DynamicDataDisplay.DataSources;
using DynamicDataDisplay.Shapes;
using LidarWare.Tools;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using AutoUpdateInterface;
using FluxDataVisual.App;
using System.Windows.Interop;
using FluxUI.Common;
using ComponentExMX;
using ComponetEx.DSP;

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
        }

        private void _mitExportFluxPart_Click(object sender, RoutedEventArgs e)
        {
        }

        private void _mitExportPMTPart_Click(object sender, RoutedEventArgs e)
        {
        }

        private void _mitExportWindPart_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
