/*
 * Request type carrying only the aircraft given to AtcRequestBase.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class TurbulencePirepReportRequest : AtcRequestBase
    {
        public TurbulencePirepReportRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
