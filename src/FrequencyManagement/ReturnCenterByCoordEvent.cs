using UnityEngine;

namespace FrequencyManagement
{
    /// <summary>
    /// A scriptable object to act as an event for requesting Center Controller By Coord
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Events/Return Center by Coord")]
    public class ReturnCenterByCoordEvent : ScriptableObject
    {
        public delegate AICommunicationSystem.ControllerAI RequestHandler(Aircraft aircraft, WorldCoordinate worldCoord);

        public event RequestHandler OnEvent;

        public AICommunicationSystem.ControllerAI Invoke(Aircraft aircraft, WorldCoordinate worldCoord)
        {
            // Null with no subscriber. A multicast delegate returns just the last subscriber's
            // controller.
            return OnEvent?.Invoke(aircraft, worldCoord);
        }
    }
}
