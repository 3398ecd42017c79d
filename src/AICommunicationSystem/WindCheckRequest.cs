/*
 * Request type storing just the aircraft handed to AtcRequestBase's constructor.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class WindCheckRequest : AtcRequestBase
    {
        public WindCheckRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
