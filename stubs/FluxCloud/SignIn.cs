// Stand-in for the sign-in of the maker's cloud services, shared by the FLXMX, ComponentMX and
// ComponentExMX stand-ins: any non-empty user name and password are accepted and kept while the
// program runs. No server is asked.
using System.Windows;
using System.Windows.Controls;

namespace FluxCloud
{
    /// <summary>
    /// 一个云端的登录信息
    /// </summary>
    public class IDInfo
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// 云端代理的登录部分
    /// </summary>
    public abstract class CloudProxy
    {
        private readonly IDInfo _idInfo;

        protected CloudProxy(IDInfo idInfo)
        {
            _idInfo = idInfo;
        }

        public string UserName
        {
            get { return _idInfo.UserName; }
        }

        /// <summary>
        /// 是否已有登录信息
        /// </summary>
        public bool CheckIDInfo()
        {
            return !string.IsNullOrEmpty(_idInfo.UserName) && !string.IsNullOrEmpty(_idInfo.Password);
        }

        /// <summary>
        /// 断开连接，登录信息仍保留
        /// </summary>
        public void Logout()
        {
        }
    }

    /// <summary>
    /// 登录设置窗口
    /// </summary>
    public class LoginWindow : Window
    {
        private readonly TextBox _tbxUserName = new TextBox() { Margin = new Thickness(0, 3, 0, 3) };
        private readonly PasswordBox _pbxPassword = new PasswordBox() { Margin = new Thickness(0, 3, 0, 3) };

        protected LoginWindow(IDInfo idInfo)
        {
            Title = "登录设置";
            Width = 300;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _tbxUserName.Text = idInfo.UserName;
            Button btnOk = new Button() { Content = "确定", Width = 80, HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            btnOk.Click += (s, e) =>
            {
                if (string.IsNullOrEmpty(_tbxUserName.Text) || string.IsNullOrEmpty(_pbxPassword.Password))
                {
                    MessageBox.Show("请输入用户名和密码");
                    return;
                }
                idInfo.UserName = _tbxUserName.Text;
                idInfo.Password = _pbxPassword.Password;
                DialogResult = true;
            };
            StackPanel panel = new StackPanel() { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock() { Text = "用户名：" });
            panel.Children.Add(_tbxUserName);
            panel.Children.Add(new TextBlock() { Text = "密码：" });
            panel.Children.Add(_pbxPassword);
            panel.Children.Add(btnOk);
            Content = panel;
        }
    }
}
