/*
 * Declares ten request types, each a serializable AtcRequestBase subclass whose constructor only
 * forwards the aircraft to the base. None stores extra data, so the types differ from one another
 * only by their runtime type.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Each class repeats [Serializable] because the attribute is not inherited from
    /// AtcRequestBase; a subclass without it would not be marked serializable.
    /// </summary>
    [Serializable]
    public class AltitudeChangeRequest : AtcRequestBase
    {
        public AltitudeChangeRequest(Aircraft aircraft) : base(aircraft) { }
    }

    [Serializable]
    public class DifferentDepartureRunwayRequest : AtcRequestBase
    {
        public DifferentDepartureRunwayRequest(Aircraft aircraft) : base(aircraft) { }
    }

    [Serializable]
    public class DirectToFixRequest : AtcRequestBase
    {
        public DirectToFixRequest(Aircraft aircraft) : base(aircraft) { }
    }

    [Serializable]
    public class HowYouDoingRequest : AtcRequestBase
    {
        public HowYouDoingRequest(Aircraft aircraft) : base(aircraft) { }
    }

    [Serializable]
    public class ReportBirdActivityRequest : AtcRequestBase
    {
        public ReportBirdActivityRequest(Aircraft aircraft) : base(aircraft) { }
    }

    [Serializable]
    public class ReportHijackRequest : AtcRequestBase
    {
        public ReportHijackRequest(Aircraft aircraft) : base(aircraft) { }
    }

    [Serializable]
    public class ReportMaydayRequest : AtcRequestBase
    {
        public ReportMaydayRequest(Aircraft aircraft) : base(aircraft) { }
    }

    [Serializable]
    public class ReportMedicalEmergencyRequest : AtcRequestBase
    {
        public ReportMedicalEmergencyRequest(Aircraft aircraft) : base(aircraft) { }
    }

    [Serializable]
    public class ReportStuckPositionRequest : AtcRequestBase
    {
        public ReportStuckPositionRequest(Aircraft aircraft) : base(aircraft) { }
    }

    /// <summary>
    /// Like the nine types above, this one adds no members of its own.
    /// </summary>
    [Serializable]
    public class RudePilotRequest : AtcRequestBase
    {
        public RudePilotRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
