/*
 * A ScriptableObject event asset that passes an airport code and a new elevation to its
 * subscribers; Invoke does nothing when nobody subscribes.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Airport Altitude Update Event")]
public class AirportAltitudeUpdateEvent : ScriptableObject
{
    public delegate void EventHandler(string icao, int newElevation);

    public event EventHandler OnEvent;

    public void Invoke(string icao, int newElevation)
    {
        if (OnEvent != null)
            OnEvent(icao, newElevation);
    }
}
