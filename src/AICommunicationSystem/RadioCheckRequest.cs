/*
 * Request type holding nothing beyond the aircraft passed to its base.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class RadioCheckRequest : AtcRequestBase
    {
        public RadioCheckRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
