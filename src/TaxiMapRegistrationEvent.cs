/*
 * An asset passing a camera to every subscriber; Invoke does nothing when none are subscribed.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Taxi Map Registration Event")]
public class TaxiMapRegistrationEvent : ScriptableObject
{
    public event EventHandler OnEvent;

	public void Invoke(Camera targetCamera)
	{
		OnEvent?.Invoke(targetCamera);
	}

	public delegate void EventHandler(Camera targetCamera);
}
