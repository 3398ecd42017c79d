/*
 * A ScriptableObject event asset that passes a bool to its subscribers; Invoke does nothing when
 * there are none.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Bool Event")]
public class BoolEvent : ScriptableObject
{
    public delegate void EventHandler(bool value);

    public event EventHandler OnEvent;

    public void Invoke(bool value)
    {
        if (OnEvent != null)
            OnEvent(value);
    }
}
