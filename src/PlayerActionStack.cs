/*
 * Holds the player's current request and response actions in an asset, as two lists kept sorted by
 * ascending priority. Every add or clear raises OnActionsUpdated so listeners can rebuild, and
 * ResyncAllActions raises it without changing anything.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AICommunicationSystem;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Player Action Stack")]
public class PlayerActionStack : ScriptableObject
{
	public delegate void ActionsUpdatedHandler();

	[SerializeField]
	private List<PlayerAction> requestActions = new List<PlayerAction>();

	[SerializeField]
	private List<PlayerAction> responseActions = new List<PlayerAction>();

	public event ActionsUpdatedHandler OnActionsUpdated;

	/// <summary>
	/// Each read wraps the current list in a new read-only view, so callers cannot add or remove
	/// items through it.
	/// </summary>
	public ReadOnlyCollection<PlayerAction> RequestActions => new ReadOnlyCollection<PlayerAction>(requestActions);

	public ReadOnlyCollection<PlayerAction> ResponseActions => new ReadOnlyCollection<PlayerAction>(responseActions);

	public bool HasResponses => ResponseActions.Count > 0;

	public bool HasRequestActions => RequestActions.Count > 0;

	/// <summary>
	/// With clear set, the list is emptied first, so the call replaces the contents rather than
	/// appending to them.
	/// </summary>
	public void AddRequestAction(PlayerAction action, bool clear = false)
	{
		if (clear)
		{
			requestActions.Clear();
		}
		requestActions.Add(action);
		SortRequestActions();
		this.OnActionsUpdated?.Invoke();
	}

	public void AddRequestActions(List<PlayerAction> actions, bool clear = false)
	{
		if (clear)
		{
			requestActions.Clear();
		}
		requestActions.AddRange(actions);
		SortRequestActions();
		this.OnActionsUpdated?.Invoke();
	}

	public void AddResponseAction(PlayerAction action, bool clear = false)
	{
		if (clear)
		{
			responseActions.Clear();
		}
		responseActions.Add(action);
		SortResponseActions();
		this.OnActionsUpdated?.Invoke();
	}

	public void AddResponseActions(List<PlayerAction> actions, bool clear = false)
	{
		if (clear)
		{
			responseActions.Clear();
		}
		responseActions.AddRange(actions);
		SortResponseActions();
		this.OnActionsUpdated?.Invoke();
	}

	public void ClearRequestActions()
	{
		requestActions.Clear();
		this.OnActionsUpdated?.Invoke();
	}

	public void ClearResponseActions()
	{
		responseActions.Clear();
		this.OnActionsUpdated?.Invoke();
	}

	public void ClearAllActions()
	{
		requestActions.Clear();
		responseActions.Clear();
		this.OnActionsUpdated?.Invoke();
	}

	public void ResyncAllActions()
	{
		this.OnActionsUpdated?.Invoke();
	}

	private void SortRequestActions()
	{
		// OrderBy is stable, so actions of equal priority keep their insertion order; the field is
		// replaced by a new sorted list.
		requestActions = requestActions.OrderBy((PlayerAction o) => o.priority).ToList();
	}

	private void SortResponseActions()
	{
		responseActions = responseActions.OrderBy((PlayerAction o) => o.priority).ToList();
	}

	/// <summary>
	/// Unity calls OnValidate in the editor when the asset is loaded or edited, and each call
	/// empties both lists.
	/// </summary>
	private void OnValidate()
	{
		ClearAllActions();
	}
}
