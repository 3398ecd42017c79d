/*
 * An asset that forwards a log message, its transmission log type and a player flag to every
 * subscriber, and does nothing when none exist.
 */
using UI;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Log Event")]
public class LogEvent : ScriptableObject
{
    public event EventHandler OnEvent;

	public void Invoke(string value, TransmissionLogType logType, bool toPlayer)
	{
		OnEvent?.Invoke(value, logType, toPlayer);
	}

	public delegate void EventHandler(string value, TransmissionLogType logType, bool toPlayer);
}
