/*
 * Request type storing just the aircraft handed to AtcRequestBase's constructor.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class NotRecognizedRequest : AtcRequestBase
    {
        public NotRecognizedRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
