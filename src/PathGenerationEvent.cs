/*
 * An asset through which a caller asks a subscriber to build a waypoint path between two
 * positions. Leg lengths and options default to the same values as the delegate. It returns null
 * when nobody subscribes, and with several subscribers only the last one's list is returned.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Path Generation Event")]
public class PathGenerationEvent : ScriptableObject
{
    public event EventHandler OnEvent;

	public List<Waypoint> Invoke(string vectorName, Vector3 originPos, Vector3 destPos, float heading, float finalLegDist = 8f, float angleLegDist = 2f, float baseLegDist = 6f, bool includeQuadrant4 = true, bool cullFinalLegIfBehind = true)
	{
		return OnEvent?.Invoke(vectorName, originPos, destPos, heading, finalLegDist, angleLegDist, baseLegDist, includeQuadrant4, cullFinalLegIfBehind);
	}

	public delegate List<Waypoint> EventHandler(string vectorName, Vector3 originPos, Vector3 destPos, float heading, float finalLegDist = 8f, float angleLegDist = 2f, float baseLegDist = 6f, bool includeQuadrant4 = true, bool cullFinalLegIfBehind = true);
}
