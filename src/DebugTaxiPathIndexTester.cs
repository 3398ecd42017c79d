/*
 * Debug tool that computes a taxi path between two scene transforms at a chosen airport and keeps
 * the resulting points. It first checks that the airport is loaded and is the player airport,
 * which is the only kind it accepts as having a graph.
 */
using System.Collections.Generic;
using Pathing;
using UnityEngine;

public class DebugTaxiPathIndexTester : MonoBehaviour
{
    [SerializeField] private string targetAirportIcao;
    [Space] [SerializeField] private Transform startPos;
    [SerializeField] private Transform endPos;
    [SerializeField] private CommonData commonData;
    private Airport airport;

    private List<TaxiPoint> path = new();

    public void TestPathIndices()
    {
        // State is reset first, so any early return leaves an empty path and no airport.
        path.Clear();
        airport = null;

        if (!commonData.AirportData.AirportsByIcao.ContainsKey(targetAirportIcao))
        {
            Debug.LogError($"Airport {targetAirportIcao} not found in data.");

            return;
        }

        airport = commonData.AirportData.AirportsByIcao[targetAirportIcao];

        // Only the player airport is accepted; any other airport is rejected as having no graph.
        if (!airport.isPlayerAirport)
        {
            Debug.LogError($"Airport {targetAirportIcao} does not contain a graph.");

            return;
        }

        // Passes an empty runway id, no via points and a zero direction vector, so only the two
        // positions decide the route.
        var result = airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(
            startPos.position, endPos.position, string.Empty, new List<string>(), TaxiDirection.Outgoing,
            Vector3.zero, false, false, false);

        // An empty point list means no route was found, and path stays empty.
        if (result.taxiPointPath.Count == 0)
        {
            Debug.LogError("No path found given start and end positions.");
            return;
        }

        path = result.taxiPointPath;
    }

    public void SetFirstAirportIcao()
    {
        // Copies the code of the first loaded airport into the target field.
        targetAirportIcao = commonData.AirportData.Airports[0].icaoId;
    }
}
