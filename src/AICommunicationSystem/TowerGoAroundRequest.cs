/*
 * Request type storing just the aircraft handed to AtcRequestBase's constructor.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class TowerGoAroundRequest : AtcRequestBase
    {
        public TowerGoAroundRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
