/*
 * An asset that relays Invoke's integer to all subscribers; without subscribers nothing happens.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Int Event")]
public class IntEvent : ScriptableObject
{
    public event EventHandler OnEvent;

	public void Invoke(int value)
	{
		OnEvent?.Invoke(value);
	}

	public delegate void EventHandler(int value);
}
