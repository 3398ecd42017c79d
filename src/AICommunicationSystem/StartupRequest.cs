/*
 * Request type storing just the aircraft handed to AtcRequestBase's constructor.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class StartupRequest : AtcRequestBase
    {
        public StartupRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
