/*
 * Declares IfrCleranceRequest, which carries only the aircraft given to its base.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public class IfrCleranceRequest : AtcRequestBase
    {
        public IfrCleranceRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
