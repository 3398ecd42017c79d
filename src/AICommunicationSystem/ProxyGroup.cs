/*
 * Pairs a frequency with tasks a controller takes on when its airport lacks that frequency.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    [System.Serializable]
    public class ProxyGroup
    {
        public Frequency frequency;
        public List<AITaskBase> proxyTasks;
    }
}
