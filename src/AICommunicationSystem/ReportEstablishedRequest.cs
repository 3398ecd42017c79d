/*
 * Returned by EstablishedOnILSAction.ReturnRequest; holds only the reporting aircraft.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class ReportEstablishedRequest : AtcRequestBase
    {
        public ReportEstablishedRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
