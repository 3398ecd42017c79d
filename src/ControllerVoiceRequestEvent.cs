/*
 * A ScriptableObject event asset that asks a subscriber for a ControllerCharacter, given an area
 * code, a world coordinate and an airport code.
 */
using ControllerVoices;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Controller Voice Request Event")]
public class ControllerVoiceRequestEvent : ScriptableObject
{
    public delegate ControllerCharacter EventHandler(string areaCode, WorldCoordinate value, string airportIcao);

    public event EventHandler OnEvent;

    public ControllerCharacter Invoke(string areaCode, WorldCoordinate value, string airportIcao)
    {
        // With several subscribers, the multicast delegate runs them all but returns only the last
        // handler's result.
        if (OnEvent != null)
            return OnEvent(areaCode, value, airportIcao);

        // Null means nothing is listening.
        return null;
    }
}
