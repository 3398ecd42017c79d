/*
 * Request returned by ReportFieldInSightAction.ReturnRequest; it holds only the reporting
 * aircraft.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class AirportInSightRequest : AtcRequestBase
    {
        public AirportInSightRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
