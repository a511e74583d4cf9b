/*
 * Shows an about window whose version line comes from the executing assembly's version number; the
 * OK button just closes it.
 */
using System.Reflection;
using System.Windows;

namespace FluxDataVisual.App
{
    /// <summary>
    /// AboutDlg.xaml 的交互逻辑
    /// </summary>
    public partial class AboutDlg : Window
    {
        public AboutDlg()
        {
            InitializeComponent();
            txtVersion.Text = string.Format("版本：{0}", Assembly.GetExecutingAssembly().GetName().Version);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
