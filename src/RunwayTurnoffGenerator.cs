/*
 * Builds the taxi route an arriving aircraft follows from its landing point off the runway to a
 * hold-short node. Generate picks junction nodes on the runway centreline past the landing point.
 * From each forward-angled exit, FollowRunwayTurnoff walks greedily toward the gate's side until
 * it reaches a hold-short node. The successful walks are ranked, and CullNodesCloseToRunway thins
 * the winner's nodes that lie near the runway.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TaxiPoint = Pathing.TaxiPoint;
using TaxiConnection = Pathing.TaxiConnection;
using RunwayPath = Pathing.RunwayPath;

public static class RunwayTurnoffGenerator
{
    public static List<TaxiPoint> Generate(string destinationIcao, string destinationRunway, Vector3 startPoint, CommonData commonData, Vector3 gatePosition)
    {
        var airport = commonData.AirportData.AirportsByIcao[destinationIcao];

        // A missing airport entry or missing pathing data yields an empty route.
        if (airport == null || airport.airportInstance?.Pathing == null)
        {
            return new List<TaxiPoint>();
        }

        var runway = airport.runwaysById[destinationRunway];

        var pathHandler = airport.airportInstance.Pathing;
        var runwayPath = pathHandler.ReturnRunwayPathById(destinationRunway);

        // When the destination is the path's end identifier, landing runs from the end coordinate
        // toward the start, so the extended coordinates are swapped and runwayStart is always the
        // threshold landed from.
        bool highIndex = runwayPath.IdentifierEnd == destinationRunway;
        var runwayStartPoint = highIndex ? runwayPath.EndCoordExtended : runwayPath.StartCoordExtended;
        var runwayEndPoint = highIndex ? runwayPath.StartCoordExtended : runwayPath.EndCoordExtended;
        var runwayStart = TransformUtilities.TransformCoord(runwayStartPoint, commonData.PlayerData);
        var runwayEnd = TransformUtilities.TransformCoord(runwayEndPoint, commonData.PlayerData);

        // Only nodes farther from the threshold than landDistance, the aircraft's current
        // distance, count as exits.
        var dirToLandingPos = startPoint - runwayStart;
        var landDistance = dirToLandingPos.magnitude;

        var runwayDir = (runwayEnd - runwayStart).normalized;

        // A node must be within 0.5 units of the centreline and have more than two connections, so
        // a node with just two neighbours is skipped.
        var validTaxiPoints = runwayPath.AllPointsInRunway
            .Where(tp => DistanceToRunway(tp.Position, runwayStart, runwayEnd) < 0.5f) // point is in runway
            .Where(tp => Vector3.Distance(runwayStart, tp.Position) > landDistance) // point is on landing exit side of runway
            .Where(tp => tp.Connections.Count > 2);

        var sortedValidTaxiPoints = validTaxiPoints
            .OrderBy(tp => Vector3.Distance(runwayStart, tp.Position))
            .ToList();

        if (sortedValidTaxiPoints.Count == 0)
        {
            return new List<TaxiPoint>();
        }

        PossibleTurnoffPath finalChosenPath;

        // FollowRunwayTurnoff only steps toward this side of the landing direction or straight
        // ahead.
        var dirToGate = (gatePosition - runwayStart).normalized;
        var lrToGate = PositionUtilities.ReturnLeftRightFromVectors(runwayDir, dirToGate, false);

        var possibleTurnoffPaths = new Dictionary<TaxiPoint, PossibleTurnoffPath>();
        foreach (var point in sortedValidTaxiPoints)
        {
            // Exits must be non-runway connections within 75 degrees of the landing direction, so
            // a 90 degree exit is excluded; those reaching farthest from the centreline are tried
            // first.
            var sortedConnections = point.Connections
                .Where(c => c.pathType != TaxiConnection.PathType.Runway)
                .Where(c => Vector3.Angle(runwayDir, (c.endPoint.Position - point.Position).normalized) < 75f)
                .OrderByDescending(c => DistanceToRunway(c.endPoint.Position, runwayStart, runwayEnd))
                .ToList();
            foreach (var connection in sortedConnections)
            {
                var (success, angleScore, followPath) = FollowRunwayTurnoff(connection.endPoint, runwayPath, runwayDir, lrToGate);

                if (!success)
                {
                    // path is not valid
                    continue;
                }

                // Keyed by the exit node, so when two runway nodes reach the same exit node, the
                // one nearer the threshold, found first, is kept.
                if (possibleTurnoffPaths.ContainsKey(followPath[0]))
                {
                    // there's already a turnoff using this point
                    continue;
                }

                possibleTurnoffPaths.Add(followPath[0], new PossibleTurnoffPath()
                {
                    angleScore = angleScore,
                    points = followPath
                });
            }
        }

        // Lowest total turning wins, then the exit nearer the threshold, then the shorter path; a
        // default pair with a null key means no walk succeeded.
        var bestTurnoff = possibleTurnoffPaths.OrderBy(kvp => kvp.Value.angleScore).ThenBy(kvp => Vector3.Distance(runwayStart, kvp.Key.Position)).ThenBy(kvp => kvp.Value.points.Count).FirstOrDefault();
        if (bestTurnoff.Key != null)
        {
            finalChosenPath = bestTurnoff.Value;
        }
        else
        {
            // Fallback walks from the farthest valid runway node; failure gives an empty route.
            var (ok, _, path) = FollowRunwayTurnoff(sortedValidTaxiPoints[^1], runwayPath, runwayDir, lrToGate);

            if (ok)
            {
                finalChosenPath = new PossibleTurnoffPath() { points = path };
            }
            else
            {
                return new List<TaxiPoint>();
            }
        }

        return CullNodesCloseToRunway(finalChosenPath.points, runwayStart, runwayEnd, 0.65f, 1.0f);
    }

    /// <summary>
    /// The gate counts only once assignment is complete and the gate has an airport instance;
    /// otherwise Vector3.zero is passed, so the side is judged toward the world origin.
    /// </summary>
    public static List<TaxiPoint> Generate(FlightPlan flightPlan, Vector3 startPoint, CommonData commonData, AircraftStateFlags aircraftStateFlags)
    {
        var gatePosition = aircraftStateFlags.gateAssignmentComplete && aircraftStateFlags.assignedGate != null && aircraftStateFlags.assignedGate.airportInstance != null
            ? aircraftStateFlags.assignedGate.Position
            : Vector3.zero;
        return Generate(flightPlan.planDestinationIcao, flightPlan.planDestRunway, startPoint, commonData, gatePosition);
    }

    public static List<TaxiPoint> Generate(FlightPlan flightPlan, Vector3 startPoint, CommonData commonData, GateDetails futureGate)
        => Generate(flightPlan.planDestinationIcao, flightPlan.planDestRunway, startPoint, commonData, futureGate.Position);

    /// <summary>
    /// Returns success only if the walk stops on a hold-short node; a dead end or the 30-node cap
    /// returns false with the partial path.
    /// </summary>
    static (bool success, float angleScore, List<TaxiPoint> followedPath) FollowRunwayTurnoff(TaxiPoint taxiPoint, RunwayPath path, Vector3 runwayDir, PositionUtilities.LeftRight clampLeftRight, bool cullRunway = true)
    {
        bool success = false;
        Vector3[] runwayPoints = path.ReturnStartEndPoints(path.IdentifierStart, true);

        var nextTaxiPoint = taxiPoint;
        var followedPath = new List<TaxiPoint>() { taxiPoint };
        var angleScore = 0f;
        do
        {
            var dir = followedPath.Count == 1 ? runwayDir : (followedPath[^1].Position - followedPath[^2].Position).normalized;
            // Steps must turn under 130 degrees from the current heading and head to the gate's
            // side or front; the farthest from the runway line wins, ties going to the node
            // nearest the walk's start.
            var potentialNextPoints = nextTaxiPoint.Connections
                .Where(c => !cullRunway || c.pathType != TaxiConnection.PathType.Runway) // dont keep going on the runway
                .Where(c => Vector3.Angle((c.endPoint.Position - nextTaxiPoint.Position).normalized, dir) < 130) // dont go back the way we came
                .Where(c => PositionUtilities.ReturnLeftRightFromVectors(runwayDir, (c.endPoint.Position - nextTaxiPoint.Position).normalized, true) == clampLeftRight || PositionUtilities.ReturnLeftRightFromVectors(runwayDir, (c.endPoint.Position - nextTaxiPoint.Position).normalized, true) == PositionUtilities.LeftRight.Front)
                .OrderByDescending(c => DistanceToRunway(c.endPoint.Position, runwayPoints[0], runwayPoints[1]))
                .ThenBy(c => Vector3.Distance(c.endPoint.Position, taxiPoint.Position));
            var nextPoint = potentialNextPoints.FirstOrDefault();
            if (nextPoint != null)
            {
                followedPath.Add(nextPoint.endPoint);
                // Each step adds its turn in degrees, so turns of 30 and 45 score 75.
                angleScore += Vector3.Angle(dir, nextPoint.endPoint.Position - nextTaxiPoint.Position);
            }
            nextTaxiPoint = nextPoint != null ? nextPoint.endPoint : null;
            if (nextTaxiPoint != null && nextTaxiPoint.IsRunwayHoldShort)
            {
                success = true;
            }
        } while (nextTaxiPoint != null && (!nextTaxiPoint.IsRunwayHoldShort) && followedPath.Count < 30);

        return (success, angleScore, followedPath);
    }

    static float DistanceToRunway(Vector3 pos, Vector3 startPos, Vector3 endPos)
    {
        var point = TransformUtilities.PointAlongPath(startPos, endPos, pos);
        return Vector3.Distance(pos, point);
    }

    /// <summary>
    /// First and last nodes are always kept; an interior node within runwayThreshold of the line
    /// stays only if both original neighbours are over proximityThreshold away. With defaults, a
    /// node 0.4 from the line and 0.5 from its previous node is dropped.
    /// </summary>
    public static List<TaxiPoint> CullNodesCloseToRunway(List<TaxiPoint> points, Vector3 rwStart, Vector3 rwEnd, float proximityThreshold = 0.65f, float runwayThreshold = 1)
    {
        List<TaxiPoint> result = new List<TaxiPoint>();

        if (points.Count > 0)
            result.Add(points[0]);

        for (int i = 1; i < points.Count - 1; i++)
        {
            var currentNode = points[i];
            if (DistanceToRunway(currentNode.Position, rwStart, rwEnd) < runwayThreshold)
            {
                var prevNode = points[i - 1];
                var nextNode = points[i + 1];
                float distToPrev = Vector3.Distance(prevNode.Position, currentNode.Position);
                float distToNext = Vector3.Distance(currentNode.Position, nextNode.Position);
                if (distToPrev > proximityThreshold && distToNext > proximityThreshold)
                {
                    result.Add(currentNode);
                }
            }
            else
            {
                result.Add(currentNode);
            }
        }

        if (points.Count > 1)
            result.Add(points[^1]);

        return result;
    }

    /// <summary>
    /// One candidate exit: its summed turning angle and its nodes from the exit node onward.
    /// </summary>
    class PossibleTurnoffPath
    {
        public float angleScore;
        public List<TaxiPoint> points;
    }
}
