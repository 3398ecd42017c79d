/*
 * Holds a computed taxi route as identifiers, hold-short points, connections and points, and
 * answers two questions about its end: which point the aircraft should stop at before the target
 * runway, and whether joining that runway means backtracking from where the route meets it.
 */
using System.Collections.Generic;
using UnityEngine;

public class TaxiReadback
{
    public List<string>  taxiIcao = new List<string>();
    public List<RunwayHoldShort> runwayHoldShorts = new List<RunwayHoldShort>();
    public List<Pathing.TaxiPathCalculator.TaxiPointConnection> taxiConnectionPath = new List<Pathing.TaxiPathCalculator.TaxiPointConnection>();
    public List<Pathing.TaxiPoint> taxiPointPath = new List<Pathing.TaxiPoint>();
    public bool       targetRunwayHasHoldShort;
    public float      pushbackBearing = -1f;
    public WorldPosition taxiPushbackEndPosition;

    /// <summary>Returns the last hold-short point targeting <paramref name="runwayTargetId"/> if it lies near the end of the path, otherwise the last point outside any runway.</summary>
    public Pathing.TaxiPoint ReturnFinalHoldShortInPath(string runwayTargetId)
    {
        Pathing.TaxiPoint holdShortPoint = null;

        foreach (Pathing.TaxiPoint taxiPoint in taxiPointPath)
        {
            if (taxiPoint.IsRunwayHoldShort && taxiPoint.RunwayHoldShortTarget.RunwayPathContainsIdentifier(runwayTargetId))
                holdShortPoint = taxiPoint;
        }

        // Only a hold-short within 15 units of the route's last point is used; one farther back
        // falls through to the last point outside any runway, or null if there is none.
        if (holdShortPoint != null &&
            Vector3.Distance(holdShortPoint.Position, taxiPointPath[taxiPointPath.Count - 1].Position) < 15f)
            return holdShortPoint;

        Pathing.TaxiPoint lastNonRunwayPoint = null;
        foreach (Pathing.TaxiPoint pn in taxiPointPath)
        {
            if (!pn.IsPointWithinRunway)
                lastNonRunwayPoint = pn;
        }
        return lastNonRunwayPoint;
    }

    /// <summary>Returns true if the taxi path backtracks along the target runway.</summary>
    public bool ReturnRunwayBacktrack(RunwayDetails runwayDetails, PlayerData playerData)
    {
        Vector3 runwayStart  = runwayDetails.ReturnStartPos(playerData, false);
        Pathing.TaxiPoint lastOnRunway = null;

        // Walks back from the route's end while points lie within the runway, leaving lastOnRunway
        // at the start of the final runway stretch; if the route does not end on the runway none
        // is found and the result is false.
        for (int i = taxiPointPath.Count - 1; i >= 0; i--)
        {
            Pathing.TaxiPoint tp = taxiPointPath[i];
            if (!tp.IsPointWithinRunway) break;
            lastOnRunway = tp;
        }

        if (lastOnRunway == null) return false;

        Vector3 rwayDir = runwayDetails.ReturnRunwayDir(playerData);
        Vector3 dirLast = (lastOnRunway.Position - runwayStart).normalized;
        // An entry point behind the runway start, along the runway direction, is not a backtrack.
        if (Vector3.Dot(rwayDir, dirLast) < 0f) return false;

        float  lengthMeters     = runwayDetails.lengthFeet * 0.3048f;
        // Example: a 3,000 ft runway is 914 m, so an entry more than 50 m from the start counts as
        // a backtrack; an 8,000 ft runway, 2,438 m, uses 150 m.
        int    offsetThreshold  = lengthMeters < 1800 ? 50 : 150;

        return !PositionUtilities.DistanceWithinMeters(offsetThreshold, lastOnRunway.Position, runwayStart);
    }
}
