/*
 * A ScriptableObject event asset with no arguments; Invoke notifies its subscribers and does
 * nothing when there are none.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Audio SFX Event")]
public class AudioSFXEvent : ScriptableObject
{
    public delegate void EventHandler();

    public event EventHandler OnEvent;

    public void Invoke()
    {
        if (OnEvent != null)
            OnEvent();
    }
}
