/*
 * Abstract base for every request type here; it stores only the aircraft the request concerns.
 */
using System;

namespace AICommunicationSystem
{
    [Serializable]
    public abstract class AtcRequestBase
    {
        public Aircraft Aircraft { get; protected set; }

        protected AtcRequestBase(Aircraft aircraft)
        {
            Aircraft = aircraft;
        }
    }
}
