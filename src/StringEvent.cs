/*
 * An asset relaying a string to all subscribers, doing nothing when none exist.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/String Event")]
public class StringEvent : ScriptableObject
{
    public event EventHandler OnEvent;

	public void Invoke(string value)
	{
		OnEvent?.Invoke(value);
	}

	public delegate void EventHandler(string value);
}
