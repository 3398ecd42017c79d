/*
 * An asset signaling all subscribers with no payload; it does nothing without subscribers.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Void Event")]
public class VoidEvent : ScriptableObject
{
    public event EventHandler OnEvent;

	public void Invoke()
	{
		OnEvent?.Invoke();
	}

	public delegate void EventHandler();
}
