// Stand-in for the maker's ComponentExMX library (not published), the client of the particle-lidar
// cloud and the flux cloud together: sign-in as in SignIn.cs, the data services of the ComponentMX
// and FLXMX stand-ins. The service URLs are only kept; no network is reached.
using FluxCloud;

namespace ComponentExMX
{
    public enum LoginResult
    {
        LoginSuccess,
        UserPasswordError,
        PMTLoginSuccess,
        TimeOut,
        PMTPasswordError,
        FLXLoginSuccess,
        FLXPasswordError
    }

    public class MXProxy : CloudProxy
    {
        internal static readonly IDInfo SavedIDInfo = new IDInfo();

        public MXProxy() : base(SavedIDInfo)
        {
        }

        public string PMTServiceURL { get; set; }

        public string FLXServiceURL { get; set; }

        public ComponentMX.PMTMX.PMTServiceClient PMTClient { get; } = new ComponentMX.PMTMX.PMTServiceClient();

        public FLXMX.FluxServiceClient FluxClient { get; } = new FLXMX.FluxServiceClient();

        public LoginResult ConnectPMT()
        {
            return CheckIDInfo() ? LoginResult.PMTLoginSuccess : LoginResult.UserPasswordError;
        }

        public LoginResult ConnectFLX()
        {
            return CheckIDInfo() ? LoginResult.FLXLoginSuccess : LoginResult.UserPasswordError;
        }
    }

    public class LoginSetupDlg : LoginWindow
    {
        public LoginSetupDlg() : base(MXProxy.SavedIDInfo)
        {
        }

        public MXProxy MXClient { get; set; }

        public LoginResult InitReason { get; set; }
    }
}
