/*
 * Request type holding nothing beyond the aircraft passed to its base.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class HeadingToFixRequest : AtcRequestBase
    {
        public HeadingToFixRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
