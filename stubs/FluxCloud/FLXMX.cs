// Stand-in for the maker's FLXMX library (not published), the client of the flux cloud: sign-in as
// in SignIn.cs, records from RecordSource.cs. The service URL is only kept; no network is reached.
using System;
using Flux.DAU.Data;
using FluxCloud;
using LidarWare.Tools;

namespace FLXMX
{
    public enum LoginResult
    {
        Success,
        ParamsError,
        DennyService,
        FailedException
    }

    public class MXProxy : CloudProxy
    {
        internal static readonly IDInfo SavedIDInfo = new IDInfo();

        public MXProxy() : base(SavedIDInfo)
        {
        }

        public string ServiceURL { get; set; }

        public FluxServiceClient Client { get; } = new FluxServiceClient();

        public LoginResult Connect()
        {
            return CheckIDInfo() ? LoginResult.Success : LoginResult.ParamsError;
        }
    }

    /// <summary>
    /// 通量云端的数据服务
    /// </summary>
    public class FluxServiceClient
    {
        private readonly RecordQuery<FluxRawData> _query = new RecordQuery<FluxRawData>(RecordSource.Flux);

        public FluxLidarInfo AccessLidar(string devName, int mode)
        {
            _query.DevName = devName;
            return new FluxLidarInfo() { DevID = RecordSource.DevID(devName) };
        }

        public AlgrithmParams GetPMTComputingParams(DateTime? at)
        {
            return AlgrithmParams.Default;
        }

        public void BeginQueryFluxRawData(DateTime from, DateTime to)
        {
            _query.Begin(from, to);
        }

        public FluxRawData GetNextFluxRawData()
        {
            return _query.Next();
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
