/*
 * A ScriptableObject event asset that passes an Airport to its subscribers; Invoke does nothing
 * when there are none.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Airport Event")]
public class AirportEvent : ScriptableObject
{
    public delegate void EventHandler(Airport airport);

    public event EventHandler OnEvent;

    public void Invoke(Airport airport)
    {
        if (OnEvent != null)
            OnEvent(airport);
    }
}
