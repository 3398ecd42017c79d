/*
 * Computes a pushback path from this object's position and facing toward the first runway's
 * centre, then shows it both as a child spline and as red gizmo spheres. DrawPusbackSpline builds
 * an outgoing taxi readback, asks the path calculator for the pushback path, stores it in the
 * serialized list and passes it to DrawSpline. DrawSpline replaces the earlier spline child with a
 * new SplineContainer whose knots follow the path on the ground plane.
 */
using System.Collections.Generic;
using Pathing;
using UnityEngine;
using UnityEngine.Splines;
using Spline = UnityEngine.Splines.Spline;

public class DebugPushbackPath : MonoBehaviour
{
    [SerializeField] private Aircraft aircraft;
    [SerializeField] private bool _improveSpline = false;
    [SerializeField] private CommonData commonData = null;

    /// <summary>
    /// Serialized so the last computed path stays visible in the inspector and is drawn by
    /// OnDrawGizmos. It is reset to an empty list when no path is found.
    /// </summary>
    [SerializeField] private List<WorldPosition> pushbackPath = null;

    private void DrawPusbackSpline()
    {
        if (!aircraft)
        {
            Debug.LogError("Please assign an aircraft to the DebugPushbackPath script.");
            return;
        }
        
        AirportInstance airport = commonData.AirportData.Airports[0].airportInstance;
        TaxiPathCalculator pathing = airport.Pathing.PathCalculator;
        Vector3 runwayCenter = airport.Airport.runways[0].ReturnCenterPos(commonData.PlayerData);
        
        var readback = pathing.ReturnTaxiReadback(
            transform.position, runwayCenter, airport.Airport.runways[0].runwayIdentifier, 
            new List<string>(), TaxiDirection.Outgoing, transform.forward, true, false, 
            true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

        pushbackPath = pathing.CalculatePushbackPath(readback.taxiPointPath, aircraft);
        if (pushbackPath == null)
        {
            pushbackPath = new List<WorldPosition>();
            Debug.LogWarning("No pushback path could be calculated from the current position.");
            return;
        }
        
        DrawSpline(pushbackPath);
    }

    private void DrawSpline(List<WorldPosition> pushbackPositions)
    {
        if (transform.childCount > 0)
        {
            // Destroy is deferred to the end of the frame and removes only the first child. That
            // child is the previous spline when this object has no other children.
            Destroy(transform.GetChild(0).gameObject);
        }
        
        float totalDistance = 0;
        
        for (int i = 1; i < pushbackPositions.Count; i++)
        {
            Vector3 prevPosition = pushbackPositions[i - 1].Position;
            Vector3 currentPosition = pushbackPositions[i].Position;
            
            float segmentDistance = Vector3.Distance(prevPosition, currentPosition);
            totalDistance += segmentDistance;
        }
        
        var splineObject = new GameObject("Spline");
        splineObject.transform.SetParent(transform);
        
        var splineContainer = splineObject.AddComponent<UnityEngine.Splines.SplineContainer>();
        var spline = splineContainer[0];

        int knotCount = pushbackPositions.Count;
        BezierKnot[] bezierKnots = new BezierKnot[knotCount];

        // Create a BezierKnot for each waypoint
        for (var i = 0; i < knotCount; i++)
        {
            Vector3 wp = pushbackPositions[i].Position;
            // Height is set to zero, so the spline lies on the ground plane whatever the waypoint
            // altitude.
            bezierKnots[i] = new BezierKnot(new Unity.Mathematics.float3(wp.x, 0, wp.z));
        }
        
        if(_improveSpline)
        {
            // Uses the last three knots, so the path needs at least three positions. The
            // second-to-last knot is turned to face from the third-to-last knot toward the last
            // one.
            Unity.Mathematics.float3 firstKnot = bezierKnots[bezierKnots.Length - 1].Position;
            BezierKnot secondKnot = bezierKnots[bezierKnots.Length - 2];
            Unity.Mathematics.float3 thirdKnot = bezierKnots[bezierKnots.Length - 3].Position;
            
            Unity.Mathematics.quaternion direction = Unity.Mathematics.quaternion.LookRotation(firstKnot - thirdKnot, new Unity.Mathematics.float3(0, 2, 0));

            // Knot tangents are local to the knot's rotation, so a forward tangent of length 2
            // points along that facing direction.
            secondKnot.TangentIn = secondKnot.TangentOut = new Unity.Mathematics.float3(0, 0, 2);
            secondKnot.Rotation = direction;

            // Apply the new spline
            spline.Knots = bezierKnots;
            spline.SetTangentMode(UnityEngine.Splines.TangentMode.AutoSmooth);

            // Mark the new tangent
            spline.SetTangentMode(knotCount - 2, UnityEngine.Splines.TangentMode.Continuous, BezierTangent.Out);
            
            spline.SetKnot(knotCount - 2, secondKnot, BezierTangent.Out);
        }
        else
        {
            spline.Knots = bezierKnots;
            spline.SetTangentMode(UnityEngine.Splines.TangentMode.AutoSmooth);
        }
    }
    
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        
        // Needs pushbackPath to be non-null; DrawPusbackSpline replaces a null result with an
        // empty list.
        foreach (var wp in pushbackPath)
        {
            Gizmos.DrawWireSphere(wp.Position, 0.5f);
        }

        Gizmos.color = Color.white;
    }
}
