/*
 * A ScriptableObject event asset that passes an InfoBoxItemData to its subscribers; Invoke does
 * nothing when there are none.
 */
using AICommunicationSystem;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Info Box Item Event")]
public class InfoBoxItemEvent : ScriptableObject
{
    public delegate void EventHandler(InfoBoxItemData value);

    public event EventHandler OnEvent;

    public void Invoke(InfoBoxItemData value)
    {
        if (OnEvent != null)
            OnEvent(value);
    }
}
