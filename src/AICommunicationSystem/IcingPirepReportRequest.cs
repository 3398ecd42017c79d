/*
 * Request type carrying only the aircraft given to AtcRequestBase.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class IcingPirepReportRequest : AtcRequestBase
    {
        public IcingPirepReportRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
