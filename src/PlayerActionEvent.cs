/*
 * An asset relaying a player action value to every subscriber; invoking with no subscribers does
 * nothing.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Player Action Event")]
public class PlayerActionEvent : ScriptableObject
{
    public event EventHandler OnEvent;

	public void Invoke(AICommunicationSystem.PlayerAction value)
	{
		OnEvent?.Invoke(value);
	}

	public delegate void EventHandler(AICommunicationSystem.PlayerAction value);
}
