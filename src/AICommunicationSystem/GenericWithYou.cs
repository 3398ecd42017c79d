/*
 * Request type carrying only the aircraft given to AtcRequestBase.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class GenericWithYou : AtcRequestBase
    {
        public GenericWithYou(Aircraft aircraft) : base(aircraft) { }
    }
}
