/*
 * A ScriptableObject event asset that carries an error message and flags for returning to the main
 * menu or quitting; both flags default to false, and Invoke does nothing when nobody subscribes.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Error Event")]
public class ErrorEvent : ScriptableObject
{
    public delegate void EventHandler(string error, bool kickToMainMenu = false, bool quitApplication = false);

    public event EventHandler OnEvent;

    public void Invoke(string error, bool kickToMainMenu = false, bool quitApplication = false)
    {
        if (OnEvent != null)
            OnEvent(error, kickToMainMenu, quitApplication);
    }
}
