// Stand-in for the maker's FluxDAUClient library (not published), the client of the flux lidar
// device: no device is reached; the records of the address it was given come from RecordSource.cs.
using System;
using Flux.DAU.Data;
using FluxCloud;
using LidarWare.Tools;

namespace FluxDAUClient
{
    public class FluxDAUProxy
    {
        private readonly RecordQuery<FluxRawData> _query = new RecordQuery<FluxRawData>(RecordSource.Flux);

        public void Connect(string host, int port)
        {
            _query.DevName = host;
        }

        public AlgrithmParams GetPMTComputingParams()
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
}
