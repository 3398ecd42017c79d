/*
 * Debug helper that checks, in the ground plane, whether a runway's start-to-end line crosses the
 * segment between two scene transforms; it also draws that segment in the scene view.
 */
using UnityEngine;

public class DebugRunwayIntersection : MonoBehaviour
{
    [SerializeField] private string airportIcao;

    [SerializeField] private string targetRunwayId;

    /// <summary>
    /// Exactly two transforms are expected, at index 0 and 1, and both are read without null
    /// checks.
    /// </summary>
    [SerializeField] private Transform[] startEndPoints = new Transform[2];

    [SerializeField] private CommonData commonData;

    private void PrintIntersectionTest()
    {
        var runway = commonData.AirportData.ReturnAirportByIcao(airportIcao).runwaysById[targetRunwayId];

        var startPos =
            runway.ReturnStartPos(commonData.PlayerData, true);
        
        var endPos =
            runway.ReturnEndPos(commonData.PlayerData);

        // Height is dropped: x and z become the 2D coordinates, so only horizontal crossing is
        // tested.
        var v1 = new Vector2(startPos.x, startPos.z);
        var v2 = new Vector2(endPos.x, endPos.z);

        var v3 = new Vector2(startEndPoints[0].position.x, startEndPoints[0].position.z);
        var v4 = new Vector2(startEndPoints[1].position.x, startEndPoints[1].position.z);

        // The runway line and the transform segment are passed as two point pairs, and the result
        // is logged as it is.
        var result = MathUtilities.ReturnLinesIntersect(v1, v2, v3, v4);

        Debug.Log($"RUNWAY INTERSECTION: {result}");
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.green;

        // Each end gets a unit-radius wire sphere so it can be seen even when the two points
        // coincide.
        Gizmos.DrawWireSphere(startEndPoints[0].position, 1);
        Gizmos.DrawWireSphere(startEndPoints[1].position, 1);
        Gizmos.DrawLine(startEndPoints[0].position, startEndPoints[1].position);
    }
}
