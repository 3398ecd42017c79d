using UnityEngine;

namespace FrequencyManagement
{
    /// <summary>
    /// A scriptable object to act as an event for requesting Frequency Controller By Comm
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Events/Return Controller by Comm")]
    public class ReturnControllerByCommEvent : ScriptableObject
    {
        public delegate AICommunicationSystem.ControllerAI RequestHandler(Aircraft aircraft, string commValue);

        public event RequestHandler OnEvent;

        public AICommunicationSystem.ControllerAI Invoke(Aircraft aircraft, string commValue)
        {
            // Returns null when nobody subscribes. With several subscribers, only the last
            // handler's result comes back.
            return OnEvent?.Invoke(aircraft, commValue);
        }
    }
}
