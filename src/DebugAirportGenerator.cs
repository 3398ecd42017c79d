/*
 * Loads one airport by its code, waits for its data, then picks the active runways, marks the
 * airport as the player airport and copies its coordinates into player data. Start runs the
 * coroutine unless invokeOnStart is off. The traffic feeder event fires only after every runway
 * flag and the player position are set.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

public class DebugAirportGenerator : MonoBehaviour
{
    public AirportData airportData;
    public AirportLoader airportLoader;
    public string airportToLoad;
    public string departingRunway;
    public string landingRunway;
    [SerializeField] private CommonData commonData = null;
    [SerializeField] private VoidEvent onInitializeTrafficDataFeeder = null;

    [SerializeField] public bool invokeOnStart = true;

    void LoadAirport()
    {
        StartCoroutine(AsyncLoadAirport());
    }
    
    IEnumerator AsyncLoadAirport()
    {
        airportLoader.ClearAirportData();
        airportLoader.LoadAirport(airportToLoad, true, "", false);

        // Wait until airport data is loaded
        while (commonData.AirportData.Airports.Count == 0)
        {
            yield return null;
        }

        if (departingRunway == "") {
            departingRunway = airportData.Airports[0].runways[0].runwayIdentifier;
        }

        if (landingRunway == "") {
            landingRunway = airportData.Airports[0].runways[0].runwayIdentifier;
        }

        // Both fields take comma-separated identifiers, such as "09L,27R", which splits into two
        // entries. Nothing is trimmed, so "09L, 27R" yields " 27R", and that matches no runway.
        string[] departingRunways = departingRunway.Split(",");
        string[] landingRunways = landingRunway.Split(",");

        foreach (var runway in airportData.Airports[0].runways)
        {
            runway.isActiveDeparture = departingRunways.Contains(runway.runwayIdentifier);
            runway.isActiveArrival = landingRunways.Contains(runway.runwayIdentifier);
        }

        // If no listed identifier matched, the first runway is used as a fallback, so at least one
        // departure runway and one arrival runway stay active.
        if (!airportData.Airports[0].runways.Any(r => r.isActiveDeparture))
        {
            airportData.Airports[0].runways[0].isActiveDeparture = true;
        }
        
        if (!airportData.Airports[0].runways.Any(r => r.isActiveArrival))
        {
            airportData.Airports[0].runways[0].isActiveArrival = true;
        }

        // Set our player latitude and longitude in our playerData SO
        airportData.Airports[0].isPlayerAirport = true;
        commonData.PlayerData.playerLatitude = airportData.Airports[0].WorldCoord.latitude;
        commonData.PlayerData.playerLongitude = airportData.Airports[0].WorldCoord.longitude;

        onInitializeTrafficDataFeeder.Invoke();
    }

    private void Start()
    {
        if (!invokeOnStart) return;
        
        LoadAirport();
    }
}
