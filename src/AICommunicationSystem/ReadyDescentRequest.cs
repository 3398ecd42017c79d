/*
 * Request type storing just the aircraft handed to AtcRequestBase's constructor.
 */
using System;
using UnityEngine;
namespace AICommunicationSystem
{
    [Serializable]
    public class ReadyDescentRequest : AtcRequestBase
    {
        public ReadyDescentRequest(Aircraft aircraft) : base(aircraft) { }
    }
}
