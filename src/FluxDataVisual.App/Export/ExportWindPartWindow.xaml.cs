/*
 * A WPF window whose constructor only builds its XAML-defined content; each instance also creates
 * its own FluxDAUProxy and holds two boolean flags that both start false.
 */
using System.Windows;
using System.Windows.Controls;
using FluxDAUClient;
using Wind.Data;
using Flux.DAU.Data;
using System.Windows.Threading;
using Flux.Data;
using LidarWare.Tools;

namespace FluxDataVisual.App
{
    /// <summary>
    /// ExportWindPartWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ExportWindPartWindow : Window
    {
        private bool _stopLoading = false;
        private bool _isRunning = false;
        private FluxDAUProxy _client = new FluxDAUProxy();

        public ExportWindPartWindow()
        {
            InitializeComponent();
        }
    }
}
