/*
 * Debug tool that projects this object's position onto a runway's start-to-end line and asks
 * RunwayTurnoffGenerator for turnoff points toward a gate. It loads the projected point and those
 * turnoff points into a spline. ReturnLeftRightOffRunway asks the airport's path calculator which
 * runway exit it picks for the same positions and logs the answer.
 */
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;
using UnityEngine.Splines;

public class DebugRunwayTurnoff : MonoBehaviour
{
    [SerializeField] private Transform gatePos;
    [SerializeField] private string destinationIcao;

    [SerializeField] private string destinationRunway;

    [SerializeField] private CommonData commonData;

    [SerializeField] private SplineContainer container;

    /// <summary>
    /// Turnoff points from the last Generate call; OnDrawGizmos draws them.
    /// </summary>
    private readonly List<TaxiPoint> points = new();
    /// <summary>
    /// This object's position projected onto the runway line; it is the first knot and is drawn as
    /// its own sphere.
    /// </summary>
    private Vector3 projectedPos;

    private void Generate()
    {
        // The spline and the point list are cleared together so that old knots never mix with new
        // points.
        container.Spline.Clear();
        points.Clear();

        var runway = commonData.AirportData.ReturnAirportByIcao(destinationIcao).runwaysById[destinationRunway];
        projectedPos = TransformUtilities.ReturnPositionAlongPath(
            runway.ReturnStartPos(commonData.PlayerData, true), runway.ReturnEndPos(commonData.PlayerData), transform.position);
        points.AddRange(RunwayTurnoffGenerator.Generate(destinationIcao, destinationRunway, projectedPos,
            commonData, gatePos.transform.position));

        // Knot positions are offset by this object's position, so they are stored relative to it;
        // the projected runway point is prepended as the first knot.
        container.Spline.Knots = (points.Select(p => new BezierKnot(p.Position - transform.position)))
            .Prepend(new BezierKnot(projectedPos - transform.position));
        // The range from 0 to Count covers every knot, including the prepended one.
        container.Spline.SetAutoSmoothTension(new SplineRange(0, container.Spline.Count), 0f);
    }

    private void ReturnLeftRightOffRunway()
    {
        var calculator =
            commonData.AirportData.ReturnAirportByIcao(destinationIcao).airportInstance.Pathing.PathCalculator;

        // The result is a tuple: Item1 is logged as an ICAO code and Item2 as left or right.
        var result = calculator.ReturnExitOffRunway(destinationIcao, destinationRunway,
            transform.position, gatePos.position);

        var icao = result.Item1;
        var leftRight = result.Item2;

        Debug.Log($"ICAO: {icao}, LeftRight: {leftRight}");
    }

    private void OnDrawGizmos()
    {
        using (new GizmoColoBlock(Color.cyan))
        {
            // The loop stops at Count - 1 because each step draws a line to the next point; with
            // no points, Count - 1 is -1 and nothing is drawn.
            for (var index = 0; index < points.Count - 1; index++)
            {
                Gizmos.DrawSphere(points[index].Position, 0.5f);
                Gizmos.DrawLine(points[index].Position, points[index + 1].Position);
            }

            Gizmos.DrawSphere(projectedPos, 0.5f);
        }
    }
}
