/*
 * A ScriptableObject event asset that passes an Aircraft to its subscribers; Invoke does nothing
 * when there are none.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Aircraft Event")]
public class AircraftEvent : ScriptableObject
{
    public delegate void EventHandler(Aircraft value);

    public event EventHandler OnEvent;

    public void Invoke(Aircraft value)
    {
        if (OnEvent != null)
            OnEvent(value);
    }
}
