/*
 * An asset relaying a speech transmission request to all subscribers; with none subscribed, Invoke
 * does nothing.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Speech Request Event")]
public class SpeechTransmissionEvent : ScriptableObject
{
    public event EventHandler OnEvent;

	public void Invoke(SpeechEngine.SpeechTransmission request)
	{
		OnEvent?.Invoke(request);
	}

	public delegate void EventHandler(SpeechEngine.SpeechTransmission request);
}
