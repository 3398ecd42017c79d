/*
 * Request type holding nothing at all beyond the aircraft passed to its base.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem
{
    [Serializable]
    public class WaitingToCrossRequest : AtcRequestBase
    {
        public WaitingToCrossRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
