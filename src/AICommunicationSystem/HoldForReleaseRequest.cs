/*
 * Request type storing just the aircraft handed to AtcRequestBase's constructor.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class HoldForReleaseRequest : AtcRequestBase
    {
        public HoldForReleaseRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
