/*
 * An asset relaying airport load requests to subscribers. Invoke requires a scenery code and
 * forwards every argument, so the delegate's defaults apply only to direct delegate calls.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Events/Load Airport Event")]
public class LoadAirportEvent : ScriptableObject
{
    public event EventHandler OnEvent;

	public void Invoke(string icao, bool loadAirportFromFile, string sceneryCode, bool isTraffic = false)
	{
		OnEvent?.Invoke(icao, loadAirportFromFile, sceneryCode, isTraffic);
	}

	public delegate void EventHandler(string icao, bool loadAirportFromFile, string sceneryCode = "", bool isTraffic = false);
}
