/*
 * Request type holding nothing beyond the aircraft passed to its base.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class NextFixRequest : AtcRequestBase
    {
        public NextFixRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
