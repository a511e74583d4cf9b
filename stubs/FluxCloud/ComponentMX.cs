// Stand-in for the maker's ComponentMX library (not published), the client of the particle-lidar
// cloud (PMT) and the wind-lidar cloud (WDC): sign-in as in SignIn.cs, records from RecordSource.cs.
// The service URLs are only kept; no network is reached.
using System;
using FluxCloud;
using LidarWare.Tools;
using Wind.Data;

namespace ComponentMX
{
    public enum LoginResult
    {
        None,
        LoginFailed,
        Success,
        TimeOut,
        UserPasswordError,
        WDCSuccess,
        WDCUserPasswordError
    }

    public class MXProxy : CloudProxy
    {
        internal static readonly IDInfo SavedIDInfo = new IDInfo();

        public MXProxy() : base(SavedIDInfo)
        {
        }

        public string PMTServiceURL { get; set; }

        public string WDCServiceURL { get; set; }

        public PMTMX.PMTServiceClient PMTClient { get; } = new PMTMX.PMTServiceClient();

        public WDCMX.WDCServiceClient WDCClient { get; } = new WDCMX.WDCServiceClient();

        public LoginResult ConnectPMT()
        {
            return CheckIDInfo() ? LoginResult.Success : LoginResult.LoginFailed;
        }

        public LoginResult ConnectWDC()
        {
            return CheckIDInfo() ? LoginResult.WDCSuccess : LoginResult.LoginFailed;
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

namespace ComponentMX.PMTMX
{
    /// <summary>
    /// 颗粒物云端的数据服务
    /// </summary>
    public class PMTServiceClient
    {
        private readonly RecordQuery<LidarRawData> _query = new RecordQuery<LidarRawData>(RecordSource.PMT);

        public Guid? AccessPMTByDevName(string devName, int mode)
        {
            _query.DevName = devName;
            return RecordSource.DevID(devName);
        }

        public AlgrithmParams GetAlgrithmParam()
        {
            return AlgrithmParams.Default;
        }

        public void BeginQueryData(DateTime from, DateTime to)
        {
            _query.Begin(from, to);
        }

        public LidarRawData GetNextData()
        {
            return _query.Next();
        }
    }
}

namespace ComponentMX.WDCMX
{
    public class WDLidarInfo
    {
    }

    /// <summary>
    /// 风廓线云端的数据服务
    /// </summary>
    public class WDCServiceClient
    {
        private readonly RecordQuery<WindDataBin> _query = new RecordQuery<WindDataBin>(RecordSource.WindBin);

        public WDLidarInfo AccessLidar(string devName, int mode)
        {
            _query.DevName = devName;
            return new WDLidarInfo();
        }

        public void BeginQueryRealtimeWindData(DateTime from, DateTime to)
        {
            _query.Begin(from, to);
        }

        public WindDataBin ReadNextRealtimeWindData()
        {
            return _query.Next();
        }
    }
}
