/*
 * Turns an airport's flat list of raw taxi points into a linked graph of TaxiPoint objects, and
 * runs a weighted A*-style search over it to build taxi routes and readbacks. GeneratePathingTree
 * starts a coroutine that works in a fixed order. It loads and subdivides the graph, tags points
 * inside runways and binds each hold-short point to its nearest runway. It then keeps only the
 * largest connected part, clears pushback flags along gate stubs, and finally sets PathTreeReady
 * and raises OnPathTreeReady. ReturnTaxiReadback depends on that graph and on the pathing instance
 * stored during generation. It snaps positions to graph points, calls FindPath, and walks the
 * result to derive a pushback bearing, runway hold shorts and collated taxiway names, with step
 * costs taken from the PathingCostAsset and the chosen PathingSearchType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using TorriLio;
using static PositionUtilities;
using Color = UnityEngine.Color;
using Object = System.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Pathing
{
    /// <summary>
    /// Builds a directional graph of taxi points for an airport and finds taxi routes through it.
    /// </summary>
    public class TaxiPathCalculator : MonoBehaviour
    {
        #region Serialized Fields
        /// <summary>
        /// Called by CalculatePushbackPath, which passes this calculator along with the taxi path.
        /// </summary>
        [SerializeField] private PushbackCalculator pushbackCalculator;
        [SerializeField] private CommonData commonData;
        /// <summary>
        /// Supplies every tunable search cost: runway, direction, angle and runway-exit penalties.
        /// </summary>
        [SerializeField] private PathingCostAsset pathingCostAsset;
        #endregion

        #region Private Runtime Fields

        /// <summary>
        /// Set at the start of each generation; ReturnTaxiReadback and AssignRunwayHoldShorts read
        /// runway data from it, and ReturnTaxiReadback returns an empty readback while it is unset.
        /// </summary>
        private AirportPathing airportPathingInstance;
        /// <summary>
        /// Used by ReturnTaxiReadback to look up the target runway's two identifiers when deciding
        /// whether the final hold short is the destination runway.
        /// </summary>
        private Airport connectedAirport;
        private TaxiPoint debugRunwayExitPoint;

        #endregion

        #region Public Properties

        public delegate void PathTreeReadyHandler();

        /// <summary>
        /// Raised once at the end of a successful generation, right after PathTreeReady becomes
        /// true; it is not raised when the airport has no pathing data.
        /// </summary>
        public event PathTreeReadyHandler OnPathTreeReady;
        
        /// <summary>
        /// Replaced wholesale by LoadAirportGraph and by RemoveIslandsFromGraph rather than edited
        /// in place.
        /// </summary>
        private List<TaxiPoint> airportGraph = new List<TaxiPoint>();
        /// <summary>
        /// Holds the most recent search result; ReturnTaxiReadback overwrites it and may replace it
        /// with a truncated path.
        /// </summary>
        private List<TaxiPointConnection> finalPath = new List<TaxiPointConnection>();
        private Dictionary<TaxiPoint, SearchNode> searchNodesByPoint = new Dictionary<TaxiPoint, SearchNode>();

        /// <summary>
        /// Each read wraps whatever list the field holds at that moment, so a wrapper kept from an
        /// earlier read still shows the old list after the field is reassigned.
        /// </summary>
        public ReadOnlyCollection<TaxiPoint> AirportGraph => new ReadOnlyCollection<TaxiPoint>(airportGraph);
        /// <summary>
        /// Exposed in the inspector through the backing field; false from the start of a generation
        /// until the whole pipeline has finished.
        /// </summary>
        [field: SerializeField] public bool PathTreeReady { get; private set; }
        #endregion

        #region Inspector Debug Settings

        [Header("Debug Settings")]
        [SerializeField] private bool showPathIcao;
        [SerializeField] private bool showPathType;
        [SerializeField] private bool showDirection;
        [SerializeField] private bool showGateConnections;
        [SerializeField] private bool showTerminusNodes;
        [SerializeField] private bool showRunwayDebugIndices;
        [SerializeField] private bool showHoldShortIcao;
        [SerializeField] private bool showValidPushbackNodes;

        [SerializeField] private bool drawPathTree = true;
        [SerializeField] private bool showHoldShortNodes = true;
        [SerializeField, Range(1f, 10f)] private float scaleNodes = 3f;

        [SerializeField] private AirportPathing debugPathingInstance;

        #endregion

        #region Search Nodes

        private enum NodeState
        {
            Untested, Open, Closed
        }

        /// <summary>
        /// Per-search bookkeeping for one graph point. g is the accumulated cost from the start, h
        /// is the straight-line distance to the target, and icao is the name of the connection used
        /// to reach this point.
        /// </summary>
        private class SearchNode
        {
            public string icao;
            public TaxiPoint point;
            public float g, h;
            public float F => h + g;
            public NodeState state = NodeState.Untested;

            public SearchNode parentNode;

            public SearchNode(TaxiPoint point, string icao)
            {
                this.point = point;
                this.icao = icao;
            }

            /// <summary>
            /// Creates a fresh SearchNode for every outgoing connection, so nodes are never shared
            /// between calls. FindPath therefore compares nodes by point, not by reference. With
            /// cullGatePoints set, neighbours that are gate points are dropped, which keeps a route
            /// from passing through gates.
            /// </summary>
            public List<SearchNode> GetNeighbors(bool cullGatePoints)
            {
                List<SearchNode> returnList = new List<SearchNode>();

                foreach (TaxiConnection connection in point.Connections)
                {
                    if (cullGatePoints && connection.endPoint.IsGate)
                        continue;
                    
                    SearchNode newNode = new SearchNode(
                        connection.endPoint, 
                        connection.icao
                    );
                    returnList.Add(newNode);
                }
                
                return returnList;
            }
        }

        #endregion

        #region Taxi Structs

        /// <summary>
        /// Pairs a point on a route with the name of the connection that led into it; the first
        /// entry of a route has an empty name.
        /// </summary>
        public struct TaxiPointConnection
        {
            public TaxiPoint point;
            public string icao;
            public TaxiPointConnection(TaxiPoint point, string icao)
            {
                this.point = point;
                this.icao = icao;
            }
            /// <summary>
            /// The default value: null point and null name.
            /// </summary>
            public static TaxiPointConnection invalidConnection = new TaxiPointConnection();
        }

        private class WeightedRunwayExitPath
        {
            public List<TaxiPointConnection> path;
            public TaxiPointConnection exitPoint;
            public float startPointDistFromPlayer;
            public int weight;
            public LeftRight leftRight;
            
            public WeightedRunwayExitPath(
                List<TaxiPointConnection> path, 
                TaxiPointConnection exitPoint, 
                float startPointDistFromPlayer, 
                int weight, 
                LeftRight leftRight)
            {
                this.path = path;
                this.exitPoint = exitPoint;
                this.startPointDistFromPlayer = startPointDistFromPlayer;
                this.weight = weight;
                this.leftRight = leftRight;
            }

            /// <summary>
            /// Skips entries until it reaches one equal to exitPoint (struct equality, so both
            /// point and name must match). From there, including exitPoint itself, it returns the
            /// first non-empty name. It returns an empty string if exitPoint is not in the path or
            /// nothing after it carries a name.
            /// </summary>
            public string ReturnFirstPathEntryWithIcao()
            {
                bool reachedPort = false;
                foreach(TaxiPointConnection connection in path)
                {
                    if (!reachedPort)
                    {
                        if (!connection.Equals(exitPoint))
                            continue;
                        reachedPort = true;
                    }
                    if (!string.IsNullOrEmpty(connection.icao))
                    {
                        return connection.icao;
                    }
                }

                return string.Empty;
            }
        }

        public struct TaxiPointsByDistance
        {
            public TaxiPoint taxiPoint;
            public float distance;

            public TaxiPointsByDistance(TaxiPoint taxiPoint, float distance)
            {
                this.taxiPoint = taxiPoint;
                this.distance = distance;
            }
        }
        
        public class DebugPath
        {
            /// <summary>
            /// Taken from Time.time when the instance is built, so it is game time rather than real
            /// time.
            /// </summary>
            public float startTime;
            public List<TaxiPointConnection> path = new List<TaxiPointConnection>();

            public DebugPath(List<TaxiPointConnection> path)
            {
                this.path = path;
                startTime = Time.time;
            }
        }
        #endregion
        
        /// <summary>
        /// Entry point for graph generation; the work runs as a coroutine on this component, so the
        /// graph is not ready when this call returns.
        /// </summary>
        public void GeneratePathingTree(AirportInstance airportInstance, Airport airport)
        {
            StartCoroutine(GeneratePathingTreeAsync(airportInstance, airport));
        }
        
        public IEnumerator GeneratePathingTreeAsync(AirportInstance airportInstance, Airport airport)
        {
            // Real time rather than game time, so the logged duration is not affected by time
            // scale.
            double generateStartTime = Time.realtimeSinceStartup;

            // Cleared first so that callers polling PathTreeReady do not use a half-built graph
            // while this runs.
            PathTreeReady = false;
            
            airportPathingInstance = airportInstance.Pathing;
            connectedAirport = airport;
            // Empties the old graph before the pathing check, so an airport without pathing data
            // leaves an empty graph rather than the previous airport's.
            ClearPath();
            
            if (!airportPathingInstance)
                yield break;
            
            commonData.PlayerData.SetPlayerWorldCoord(airportInstance.Airport.WorldCoord);
            
            // LoadAirportGraph does all its work synchronously before yielding, so the graph is
            // filled by the time the coroutine resumes here.
            yield return LoadAirportGraph(airport, airportInstance);
            
            finalPath.Clear();
            commonData.PlayerData.SetPlayerWorldCoord(airportInstance.Airport.WorldCoord);
            
            // Takes care of any points within known runways
            foreach (RunwayPath rp in airportInstance.Pathing.RunwayPaths)
            {
                // Must run before AssignRunwayHoldShorts and before any search, because runway
                // membership drives both the runway cost and the hold-short crossing checks.
                rp.AssignTaxiPointsWithinRunways(airportGraph);
            }
            
            AssignRunwayHoldShorts();
            // RemoveIslandsFromGraph reads returnedSets[0] once it finds more than one set, so it
            // is only called on a non-empty graph.
            if(airportGraph.Count > 0)
                RemoveIslandsFromGraph();
            
            // Runs last, on the graph that remains after islands are removed.
            MarkValidPushbackPoints();
            
            PathTreeReady = true;
            OnPathTreeReady?.Invoke();

            double generateEndTime = Time.realtimeSinceStartup - generateStartTime;
            EventLogger.Log($"Async generate path tree operation took {(float)(generateEndTime*1000)}ms");
        }

        /// <summary>
        /// For each gate terminus (a terminus whose single connection is a gate connection), walks
        /// inward and clears IsValidPushbackPoint on every node it passes. At each step it follows
        /// the first neighbour that is still flagged, so cleared nodes are never revisited. The
        /// walk stops when no flagged neighbour remains, or when the next node has three or more
        /// connections; that junction node keeps its flag.
        /// </summary>
        private void MarkValidPushbackPoints()
        {
            List<TaxiPoint> gateTerminusPoints = airportGraph
                .Where(tp => tp.IsTerminus && tp.Connections.Count == 1 && tp.Connections[0].isGate)
                .ToList();

            foreach (var terminus in gateTerminusPoints)
            {
                var current = terminus;

                do
                {
                    current.IsValidPushbackPoint = false;
                    current = current.Connections
                        .FirstOrDefault(c => c.endPoint.IsValidPushbackPoint)?.endPoint;
                }
                while (current != null && current.Connections.Count < 3); // Stop at intersection node
            }
        }

        /// <summary>
        /// Splits the graph into connected sets by flood-filling from each point that has not yet
        /// been reached. Sets are collected in graph order, and each point lands in exactly one
        /// set. When more than one set exists, only the largest is kept as the new graph; on equal
        /// sizes, the stable descending sort keeps whichever was found first.
        /// </summary>
        private void RemoveIslandsFromGraph()
        {
            List<TaxiPoint> traversedAirportTaxiPoints = new List<TaxiPoint>();
            List<HashSet<TaxiPoint>> returnedSets = new List<HashSet<TaxiPoint>>();
            
            foreach(TaxiPoint tp in airportGraph)
            {
                HashSet<TaxiPoint> localReturnedList = new HashSet<TaxiPoint>();
                
                // A point enters its set only when it is reached through a connection, so an
                // isolated point with no connections produces an empty set and is not counted.
                RecursiveReturnNeighbors(tp, traversedAirportTaxiPoints, ref localReturnedList);

                if (localReturnedList.Count > 0)
                {
                    traversedAirportTaxiPoints.AddRange(localReturnedList);
                    returnedSets.Add(localReturnedList.ToHashSet());
                }
                    
            }
            
            // if any points connect to ALL nodes, we don't consider it cut off
            if (returnedSets.Count == 1)
                return;
            
            // If everything lies in one set, the early return above leaves the graph untouched.
            returnedSets = returnedSets.OrderByDescending(x => x.Count).ToList();
            airportGraph = returnedSets[0].ToList();
        }
        
        /// <summary>
        /// Depth-first flood fill: adds every point reachable from targetPoint that is neither
        /// already assigned to an earlier set nor already in this one. The recursion goes as deep
        /// as the longest chain it follows.
        /// </summary>
        private void RecursiveReturnNeighbors(TaxiPoint targetPoint, List<TaxiPoint> visitedPoints, ref HashSet<TaxiPoint> returnPoints)
        {
            foreach(TaxiConnection tc in targetPoint.Connections)
            {
                if (visitedPoints.Contains(tc.endPoint) || returnPoints.Contains(tc.endPoint))
                    continue;
                        
                returnPoints.Add(tc.endPoint);
                RecursiveReturnNeighbors(tc.endPoint, visitedPoints, ref returnPoints);
            }
        }

        /// <summary>
        /// Builds the graph in two passes over the raw data, then subdivides long edges. The first
        /// pass converts every raw point and indexes it by guid; a duplicate guid makes
        /// Dictionary.Add throw. The second pass turns each raw connection into a TaxiConnection to
        /// the point with the referenced guid; an unknown guid makes the indexer throw. The result
        /// contains the converted points followed by every inserted sample point.
        /// </summary>
        public static List<TaxiPoint> ConvertFlatToTaxiPoints(Airport airport, AirportInstance airportInstance)
        {
            List<TaxiPoint> returnTaxiPoints = new List<TaxiPoint>();
            Dictionary<string, TaxiPoint> taxiPointsByGuid = new Dictionary<string, TaxiPoint>();
            Dictionary<string, TaxiPointRaw> rawTaxiPointsByGuid = new Dictionary<string, TaxiPointRaw>();

            foreach (var rawPoint in airport.rawTaxiPoints)
            {
                var converted = rawPoint.ConvertToTaxiPoint(airportInstance);
                returnTaxiPoints.Add(converted);
                taxiPointsByGuid.Add(rawPoint.guid, converted);
                rawTaxiPointsByGuid.Add(rawPoint.guid, rawPoint);
            }

            foreach (var kvp in taxiPointsByGuid)
            {
                var sourceRaw = rawTaxiPointsByGuid[kvp.Key];
                var targetPoint = taxiPointsByGuid[kvp.Key];

                foreach (var rawConnection in sourceRaw.connections)
                {
                    TaxiPoint neighborPoint = taxiPointsByGuid[rawConnection.taxiPointGuid];
                    var connection = rawConnection.ConvertToTaxiConnection(airportInstance, neighborPoint);
                    targetPoint.AddConnection(connection);
                }
            }
            
            // Break connections between node A and B further apart than the set sample length
            List<TaxiPoint> copyList = returnTaxiPoints.ToList();
            HashSet<TaxiPoint> newSplineCuts = new HashSet<TaxiPoint>();
            foreach(TaxiPoint startPoint in copyList)
            {
                foreach (TaxiConnection startConnection in startPoint.Connections)
                {
                    TaxiPoint endPoint = startConnection.endPoint;
                    // Once a point has been processed, its edges are already split; skipping edges
                    // that lead to a processed point stops the same edge from being split again
                    // from the other side.
                    if (newSplineCuts.Contains(endPoint))
                        continue;
                    
                    // Example: two points 35 apart give floor(3.5) - 1 = 2 samples, at one third
                    // and two thirds of the way; edges shorter than 20 give none and stay as they
                    // are.
                    int existingSpaces = CalculateSpacesBetween(startPoint.Position, endPoint.Position, 10f);
                    if (existingSpaces == 0)
                        continue;
                    
                    // Edges are split only when the far point links back to this one, because the
                    // reverse link must be redirected to the last sample.
                    TaxiConnection connectionToEnd = endPoint.Connections.FirstOrDefault(p => p.endPoint == startPoint);
                    if (connectionToEnd == null)
                        continue;
                    
                    TaxiPoint lastPoint = null;
                    for(int sampleId = 0; sampleId < existingSpaces; sampleId++)
                    {
                        float lerpFactor = (sampleId + 1f) / (existingSpaces + 1f);
                        // Samples are interpolated on BiasX and BiasZ, while the sample count
                        // above is based on Position distance.
                        float newSplineX = Mathf.Lerp(startPoint.BiasX, endPoint.BiasX, lerpFactor);
                        float newSplineZ = Mathf.Lerp(startPoint.BiasZ, endPoint.BiasZ, lerpFactor);
                            
                        TaxiPoint newSplinePoint = new TaxiPoint(false, 0, 0, newSplineX, newSplineZ, airportInstance);
                        
                        // First sample - update endpoint connection
                        if (sampleId == 0)
                        {
                            // Redirects the existing forward connection to the first sample and
                            // gives that sample a link back to the start, copying the name, path
                            // type and width.
                            startConnection.endPoint = newSplinePoint;

                            TaxiConnection newToStartConnection = new TaxiConnection(startPoint, startConnection.icao, false, (int)startConnection.pathType, startConnection.widthFeet);
                            newSplinePoint.AddConnection(newToStartConnection);
                        }
                        
                        // Not first sample - add connection between last sample and this one
                        if (sampleId > 0 && sampleId < existingSpaces && lastPoint != null)
                        {
                            TaxiConnection connectionFromLast = new TaxiConnection(newSplinePoint, startConnection.icao, false, (int)startConnection.pathType, startConnection.widthFeet);
                            lastPoint.AddConnection(connectionFromLast);

                            TaxiConnection connectionToLast = new TaxiConnection(lastPoint, startConnection.icao, false, (int)startConnection.pathType, startConnection.widthFeet);
                            newSplinePoint.AddConnection(connectionToLast);
                        }

                        lastPoint = newSplinePoint;
                        returnTaxiPoints.Add(newSplinePoint);
                    }

                    // Closes the chain: the far point's reverse link now ends at the last sample,
                    // and the last sample links forward to the far point. The result is a two-way
                    // chain start ↔ samples ↔ end.
                    connectionToEnd.endPoint = lastPoint;
                    TaxiConnection finalConnection = new TaxiConnection(endPoint, startConnection.icao, false, (int)startConnection.pathType, startConnection.widthFeet);
                    lastPoint.AddConnection(finalConnection);
                }
                
                newSplineCuts.Add(startPoint);
            }

            return returnTaxiPoints;
        }

        /// <summary>
        /// Returns how many intermediate points to insert so that gaps are roughly sampleLength
        /// long. Example: a distance of 25 with a length of 10 gives floor(2.5) - 1 = 1. The result
        /// is never negative.
        /// </summary>
        static int CalculateSpacesBetween(Vector3 A, Vector3 B, float sampleLength) 
        {
            return Mathf.Max(Mathf.FloorToInt(Vector3.Distance(A, B) / sampleLength) - 1, 0);
        }
        
        /// <summary>
        /// Follows a single chain from startPoint. At each point it takes the first connection that
        /// is neither already in the path nor in ignoreConnections, records that connection as
        /// used, and continues from its end. It never backtracks to try other branches. It stops
        /// after adding a terminus point, or at a point with no usable connection, which leaves the
        /// path ending on a non-terminus.
        /// </summary>
        public static void RecursiveReturnPathUntilTerminus(
            ref List<TaxiPoint> passPath, 
            TaxiPoint startPoint, 
            int steps, 
            ref HashSet<TaxiConnection> ignoreConnections)
        {
            // recursion breaker 
            if (++steps > 1000)
            {
                passPath.Clear();
                return;
            }

            passPath.Add(startPoint);
            
            foreach (TaxiConnection tConnection in startPoint.Connections)
            {
                if (passPath.Contains(tConnection.endPoint))
                    continue;

                if (ignoreConnections.Contains(tConnection))
                    continue;
                
                ignoreConnections.Add(tConnection);
                
                if (tConnection.endPoint.IsTerminus)
                {
                    passPath.Add(tConnection.endPoint);
                    return;
                }

                RecursiveReturnPathUntilTerminus(
                    ref passPath,
                    tConnection.endPoint,
                    steps,
                    ref ignoreConnections
                );
                break;
            }
        }
        
        /// <summary>
        /// A coroutine only in form: the conversion runs synchronously before the yield.
        /// </summary>
        public IEnumerator LoadAirportGraph(Airport airport, AirportInstance airportInstance)
        {
            airportGraph = ConvertFlatToTaxiPoints(airport, airportInstance);
            yield break;
        }
        
        /// <summary>
        /// Binds every hold-short point to one runway: the runway whose centreline, taken between
        /// its start and end points, passes closest to the hold-short point. A hold-short point
        /// gets no target when the airport has no runway paths.
        /// </summary>
        private void AssignRunwayHoldShorts()
        {
            foreach (TaxiPoint tp in airportGraph)
            {
                if (!tp.IsRunwayHoldShort)
                    continue;

                float distanceToRunway = float.MaxValue;
                RunwayPath foundRunway = null;
                
                foreach (RunwayPath rp in airportPathingInstance.RunwayPaths)
                 {
                     // We have no idea which to select - so we pick the shortest distance to point
                     Vector3[] runwayPoints = rp.ReturnStartEndPoints(rp.IdentifierStart, true);
                     Vector3 runwayPointA = runwayPoints[0];
                     Vector3 runwayPointB = runwayPoints[1];
                     Vector3 pointOnPath = TransformUtilities.PointAlongPath(runwayPointA, runwayPointB, tp.Position);
                     float distanceFromPointToPath = Vector3.Distance(tp.Position, pointOnPath);
                     
                     // Because the comparison is strict, a later runway at exactly the same
                     // distance replaces an earlier one.
                     if (distanceFromPointToPath > distanceToRunway)
                         continue;

                     distanceToRunway = distanceFromPointToPath;
                     foundRunway = rp;
                 }

                if (foundRunway != null)
                {
                    tp.SetRunwayHoldShortTarget(foundRunway);
                }
            }
        }
        
        #region Public Functions

        /// <summary>
        /// Returns an empty readback when the two positions are under 1 apart, when the graph is
        /// empty, when pathing data is missing, when either position cannot be snapped to a point,
        /// or when no route exists. With returnPathOnly set, only the point and connection paths
        /// are filled. Note that ignoreCrossingIds is modified: each entry that matches is removed
        /// as it is used.
        /// </summary>
        public TaxiReadback ReturnTaxiReadback(
            Vector3 startPos,
            Vector3 endPos,
            string targetRunwayId,
            List<string> ignoreCrossingIds,
            TaxiDirection taxiDirection,
            Vector3 outgoingDir = default,
            bool truncateToHoldShorts = false,
            bool verbose = false,
            bool returnPathOnly = false,
            bool excludeIcaoPathFromRunways = true,
            PathingSearchType searchType = PathingSearchType.DirectionAndAngle)
        {
            TaxiReadback taxiReadback = new TaxiReadback();
            if (Vector3.Distance(startPos, endPos) < 1f)
                return taxiReadback;

            if (airportGraph.Count == 0) 
                return taxiReadback;
            
            if (!airportPathingInstance)
                return taxiReadback;
            
            
            double startTime = Time.realtimeSinceStartup;
            
            // A runway-exit search starts at the nearest in-runway point lying ahead along
            // outgoingDir (dot of at least 0). Other search types simply take the nearest point.
            TaxiPoint startPoint = 
                (searchType == PathingSearchType.RunwayExit) ? 
                    ReturnNearestPointToPositionClampDir(startPos, outgoingDir, 0f, false, true) : 
                    ReturnNearestPointToPosition(startPos);
            // Incoming routes must end on a terminus point; outgoing routes may end at any point.
            TaxiPoint endPoint = ReturnNearestPointToPosition(endPos, taxiDirection.Equals(TaxiDirection.Incoming));
            
            if (startPoint == null || endPoint == null)
            {
                EventLogger.Log("Cannot find path from position!");
                return taxiReadback;
            }
            
            // The search nodes are new objects for this call, so no state carries over from one
            // search to the next.
            SearchNode startSearchNode = new SearchNode(startPoint, string.Empty);
            SearchNode endSearchNode = new SearchNode(endPoint, string.Empty);
            
            finalPath = FindPath(
                startSearchNode,
                endSearchNode, 
                taxiDirection,
                searchType,
                outgoingDir
            );

            if (finalPath == null)
                return taxiReadback;
                
            if (!returnPathOnly)
            {
                bool reachedGate = false;
                bool foundPath = false;
                TaxiPoint startPushback = null;
                TaxiPoint endPushback = null;
                // The pushback segment runs from the first point on the route whose pushback flag
                // is set to the point that follows it. If the flagged point is the last one on the
                // route, no pushback is recorded.
                foreach (TaxiPointConnection tpc in finalPath)
                {
                    if (reachedGate)
                    {
                        endPushback = tpc.point;
                        foundPath = true;
                        break;
                    }

                    if (tpc.point.IsValidPushbackPoint)
                    {
                        reachedGate = true;
                        startPushback = tpc.point;
                    }
                }

                if (foundPath)
                {
                    Vector3 pushStart = startPushback.Position;
                    // The bearing is the yaw, in degrees, of the direction from the flagged point
                    // to the next point, taken from the look rotation's Euler y angle.
                    Quaternion lookRotation = Quaternion.LookRotation((endPushback.Position - pushStart).normalized, Vector3.up);

                    taxiReadback.taxiPushbackEndPosition = new WorldPosition(pushStart, commonData.PlayerData);
                    taxiReadback.pushbackBearing = lookRotation.eulerAngles.y;
                    if (verbose)
                        EventLogger.Log($"Pushback bearing {taxiReadback.pushbackBearing}");
                }
            }
            
            List<TaxiPointConnection> localPointConnections = new List<TaxiPointConnection>();
            float dist = 0f;
            List<string> runways = new List<string>();
            string checkRunwayForMatch = string.Empty;
            RunwayPath checkRunwayPath = null;
            List<TaxiPointConnection> pathUpToHoldShort = new List<TaxiPointConnection>();
            // Builds hold shorts in route order. A hold-short point opens a pending check for its
            // runway, storing a copy of the route so far. A later point closes the check when it
            // crosses that runway, which adds a RunwayHoldShort and clears the pending state. A
            // new hold-short point reached before any crossing replaces the pending check.
            for (int i = 0; i < finalPath.Count; i++)
            {
                localPointConnections.Add(finalPath[i]);
                if (!returnPathOnly)
                {
                    TaxiPoint point = finalPath[i].point;

                    if (!string.IsNullOrEmpty(checkRunwayForMatch) && checkRunwayPath != null)
                    {
                        // A crossing counts when the point lies inside the pending runway. Failing
                        // that, it counts when the segment from the previous point to this one
                        // intersects the runway's end-to-end line in the horizontal XZ plane.
                        bool crossesRunwaySpace = 
                            point.IsPointWithinRunway && 
                            point.PointWithinRunwaysContainId(checkRunwayForMatch);

                        if (!crossesRunwaySpace && i > 0)
                        {
                            TaxiPoint lastPoint = finalPath[i - 1].point;
                            Vector3[] checksPoints = checkRunwayPath.ReturnStartEndPoints(checkRunwayForMatch, true);
                            Vector2 aEnd = new Vector2(checksPoints[0].x, checksPoints[0].z);
                            Vector2 bEnd = new Vector2(checksPoints[1].x, checksPoints[1].z);
                            Vector2 aStart = new Vector2(lastPoint.Position.x, lastPoint.Position.z);
                            Vector2 bStart = new Vector2(point.Position.x, point.Position.z);
                            crossesRunwaySpace = MathUtilities.ReturnLinesIntersect(aEnd, bEnd, aStart, bStart);
                        }
                        
                        // On hold short
                        if (crossesRunwaySpace || i == finalPath.Count - 1 && taxiDirection == TaxiDirection.Outgoing)
                        {
                            runways.Add(checkRunwayForMatch);
                            string firstConnectionWithIcao = point.ReturnFirstConnectionWithIcao();
                            Vector3 holdShortPosition = point.Position;
                            RunwayHoldShort runwayHoldShort = new RunwayHoldShort(
                                checkRunwayForMatch, 
                                firstConnectionWithIcao, 
                                holdShortPosition, 
                                dist,
                                pathUpToHoldShort.ToList(),
                                checkRunwayPath
                            );
                            
                            taxiReadback.runwayHoldShorts.Add(runwayHoldShort);
                            
                            checkRunwayForMatch = string.Empty;
                            checkRunwayPath = null;
                            pathUpToHoldShort.Clear();
                        }
                    }
                    
                    // Enter hold short for this runway
                    if(point.IsRunwayHoldShort)
                    {
                        RunwayPath tpRunwayTargetPath = point.RunwayHoldShortTarget;
                        if (tpRunwayTargetPath == null)
                            continue;
                        
                        // The end identifier is used when the runway with that identifier is
                        // active for arrivals or departures; otherwise the start identifier is
                        // used.
                        RunwayDetails relatedRunway = airportPathingInstance.ConnectedAirportReference.runways
                            .Find(activeRunway => activeRunway.runwayIdentifier == tpRunwayTargetPath.IdentifierEnd);
                        
                        string pointMatchingRunwayName = relatedRunway.isActiveArrival || relatedRunway.isActiveDeparture 
                            ? tpRunwayTargetPath.IdentifierEnd 
                            : tpRunwayTargetPath.IdentifierStart;
                        
                        // Each listed runway is skipped once, and its entry is removed so that a
                        // later hold short for the same runway on this route is still reported.
                        if (ignoreCrossingIds.Contains(pointMatchingRunwayName))
                        {
                            ignoreCrossingIds.Remove(pointMatchingRunwayName);
                            continue;
                        }
                            
                        checkRunwayForMatch = pointMatchingRunwayName;
                        checkRunwayPath = tpRunwayTargetPath;
                        pathUpToHoldShort = localPointConnections.ToList();
                    }
                }
            }

            if (!returnPathOnly)
            {
                if (taxiReadback.runwayHoldShorts.Count > 0)
                {
                    List<RunwayHoldShort> holdShorts = taxiReadback.runwayHoldShorts;
                    // Holds are added in path order, so [^1] is the last hold on the route.
                    RunwayHoldShort lastHoldShort = holdShorts[^1];
                    
                    // Check if the first runway is target runway
                    if (connectedAirport.runwaysById.ContainsKey(targetRunwayId))
                    {
                        string nameA = connectedAirport.runwaysById[targetRunwayId].runwayIdentifier;
                        string nameB = connectedAirport.runwaysById[targetRunwayId].reverseRunwayIdentifier;
                        bool hasHoldTarget = false;
                        if (lastHoldShort.RunwayIdentifier == nameA)
                            hasHoldTarget = true;
                        if (lastHoldShort.RunwayIdentifier == nameB)
                            hasHoldTarget = true;

                        if (hasHoldTarget)
                        {
                            taxiReadback.targetRunwayHasHoldShort = true;
                            taxiReadback.runwayHoldShorts.RemoveAt(taxiReadback.runwayHoldShorts.Count - 1);    
                        }
                    }
                }
                
                foreach (RunwayHoldShort rhs in taxiReadback.runwayHoldShorts)
                {
                    if(verbose)
                        EventLogger.Log("Hold short runway " + rhs.RunwayIdentifier);
                }

                // Truncation replaces the route with the stored copy up to the first remaining
                // hold short, so the point and connection paths below end at that hold-short
                // point.
                if (taxiReadback.runwayHoldShorts.Count > 0 & truncateToHoldShorts)
                {
                    finalPath = taxiReadback.runwayHoldShorts[0].PathToRunway;
                }
            }

            taxiReadback.taxiConnectionPath = finalPath.ToList();
            foreach (TaxiPointConnection tpc in finalPath)
                taxiReadback.taxiPointPath.Add(tpc.point);
            
            if (!returnPathOnly)
            {
                List<string> taxiIcaoValues = new List<string>();
                // Names come from the connections that lead into each route point. Points inside
                // runways are skipped while excludeIcaoPathFromRunways is set, and so are unnamed
                // connections; CollateTaxiPath then condenses the list before each entry is
                // upper-cased.
                foreach(TaxiPointConnection t in finalPath)
                {
                    string icao = t.icao;
                    if (excludeIcaoPathFromRunways && t.point.IsPointWithinRunway)
                        continue;
                    
                    if (string.IsNullOrEmpty(icao))
                        continue;
                    
                    taxiIcaoValues.Add(icao);
                }
                List<string> taxiSuccinct = StringUtilities.CollateTaxiPath(taxiIcaoValues);
                foreach(string str in taxiSuccinct)
                {
                    if (verbose)
                        EventLogger.Log(str, false);
                    taxiReadback.taxiIcao.Add(str.ToUpper());
                }
            }
            
            double processTime = Time.realtimeSinceStartup - startTime;

            if(verbose)
                EventLogger.Log($"Path generation took {(float)(processTime*1000)}ms");
            
            return taxiReadback;
        }
        
        /// <summary>
        /// Finds which taxiway an aircraft would leave the target runway by, and on which side,
        /// using a turnoff graph built for the sample and gate positions. Any exception inside,
        /// including a missing airport or runway key, is caught and gives an empty name and Front.
        /// </summary>
        public (string connectingTaxiIcao, PositionUtilities.LeftRight leftRight) ReturnExitOffRunway(string airportIcao, string targetRunway, Vector3 samplePos, Vector3 gatePos)
        {
            try
            {
                Airport airport = commonData.AirportData.AirportsByIcao[airportIcao];

                if (airport == null || airport.airportInstance?.Pathing == null)
                    return (String.Empty, PositionUtilities.LeftRight.Front);;
            
                RunwayDetails runwayDetails = airport.runwaysById[targetRunway];

                RunwayPath runwayPath = airport.airportInstance.Pathing.ReturnRunwayPathById(targetRunway);
                // The runway path is stored in one direction. When the target is its end
                // identifier, the extended start and end coordinates are swapped so that
                // runwayStart to runwayEnd follows the landing direction.
                bool flip = runwayPath.IdentifierEnd == targetRunway;
                WorldCoordinate startCoord = flip ? runwayPath.EndCoordExtended : runwayPath.StartCoordExtended;
                WorldCoordinate endCoord = flip ? runwayPath.StartCoordExtended : runwayPath.EndCoordExtended;
                Vector3 runwayStart = TransformUtilities.TransformCoord(startCoord, commonData.PlayerData);
                Vector3 runwayEnd =TransformUtilities.TransformCoord(endCoord, commonData.PlayerData);
                
                // New exit graph!
                List<TaxiPoint> exitGraph = RunwayTurnoffGenerator.Generate(airportIcao, targetRunway, samplePos, commonData, gatePos);

                if (exitGraph == null || exitGraph.Count == 0)
                    return (String.Empty, PositionUtilities.LeftRight.Front);
                
                Vector3 exitPosition = Vector3.zero;
                string icao = string.Empty;
                // Walks the generated graph in list order and stops at the first point outside the
                // runway. That point is the exit position, and the name comes from a named
                // connection that leads from it back to the previous point. If no such point
                // exists, the position stays at zero and the side stays Front.
                for (int i = 1; i < exitGraph.Count; i++)
                {
                    TaxiPoint A = exitGraph[i];
                    TaxiPoint B = exitGraph[i - 1];
                    
                    if(A.IsPointWithinRunway)
                        continue;

                    foreach (TaxiConnection conn in A.Connections)
                    {
                        if (!string.IsNullOrEmpty(conn.icao) && conn.endPoint == B)
                        {
                            icao = conn.icao;
                            break;
                        }
                    }
                    
                    exitPosition = A.Position;
                    break;
                }
                
                LeftRight leftRight = LeftRight.Front;
                if (exitPosition != Vector3.zero)
                {
                    // Projects the exit onto the centreline and takes the unit vector from there
                    // to the exit. Comparing that vector with the runway heading tells left from
                    // right.
                    Vector3 positionAlongCenterline = TransformUtilities.PointAlongPath(runwayEnd, runwayStart, exitPosition);
                    Vector3 normalizedDirToExit = (exitPosition - positionAlongCenterline).normalized;
                    leftRight = PositionUtilities.ReturnLeftRightFromVectors((runwayEnd - runwayStart).normalized, normalizedDirToExit);
                }

                return (icao, leftRight);
            }
            catch
            {
                return (String.Empty, PositionUtilities.LeftRight.Front);;
            }
        }
        
        public List<WorldPosition> CalculatePushbackPath(List<TaxiPoint> taxiPath, Aircraft aircraft)
        {
            return pushbackCalculator.CalculatePushbackPath(taxiPath, aircraft, this);
        }

        /// <summary>
        /// Moves exactly distance only when the direction is unit length; otherwise the offset
        /// scales with its length.
        /// </summary>
        public Vector3 ReturnPointInDirectionAtDistance(Vector3 startPosition, Vector3 normalizedDirection, float distance)
        {
            return startPosition + (normalizedDirection * distance);
        }

        /// <summary>
        /// Linear scan over the whole graph. Because the comparison is strict, the last of several
        /// equally near points wins. It returns null when the graph is empty, or when onlyTerminus
        /// is set and no terminus exists.
        /// </summary>
        public TaxiPoint ReturnNearestPointToPosition(Vector3 queryPosition, bool onlyTerminus = false)
        {
            if(airportGraph.Count == 0)
                return null;
            
            TaxiPoint nearestPoint = null;
            float nearestDistance = float.MaxValue;

            foreach (TaxiPoint t in airportGraph)
            {
                if (onlyTerminus && !t.IsTerminus)
                    continue;
                
                float distanceToPointFromPosition = Vector3.Distance(t.Position, queryPosition);
                if (distanceToPointFromPosition > nearestDistance)
                    continue;
                
                nearestDistance = distanceToPointFromPosition;
                nearestPoint = t;
            }

            return nearestPoint;
        }
        
        /// <summary>
        /// Like ReturnNearestPointToPosition, but it also rejects points whose direction from the
        /// query has a dot product with clampDir below dotClamp, and it can be limited to in-runway
        /// points. With a dotClamp of 0, only points in the half-space ahead of clampDir qualify.
        /// Points 9999 or more away are never chosen, because of the starting distance.
        /// </summary>
        public TaxiPoint ReturnNearestPointToPositionClampDir(Vector3 queryPosition, Vector3 clampDir, float dotClamp, bool onlyTerminus = false, bool onlyInRunway = false)
        {
            if(airportGraph.Count == 0)
                return null;
            
            TaxiPoint nearestPoint = null;
            float nearestDistance = 9999f;

            foreach (TaxiPoint t in airportGraph)
            {
                if (onlyTerminus && !t.IsTerminus)
                    continue;

                if (onlyInRunway && !t.IsPointWithinRunway)
                    continue;
                
                Vector3 directionToPoint = (t.Position - queryPosition).normalized;
                if (Vector3.Dot(directionToPoint, clampDir) < dotClamp)
                    continue;
                
                float distanceToPointFromPosition = Vector3.Distance(t.Position, queryPosition);
                if (distanceToPointFromPosition > nearestDistance)
                    continue;
                
                nearestDistance = distanceToPointFromPosition;
                nearestPoint = t;
            }

            return nearestPoint;
        }

        #endregion
        
        #region Search Algorithm
        /// <summary>
        /// Returns a per-unit multiplier; FindPath scales it by the step length, so long steps
        /// through a penalised point cost proportionally more.
        /// </summary>
        private float CalculateDirectionPreferenceCost(SearchNode currentNode, TaxiDirection direction)
        {
            return GetDirectionCost(currentNode.point, direction);
        }
        
        /// <summary>
        /// Penalises turning. A straight continuation costs AngleCost.x and a full reversal costs
        /// AngleCost.y, with linear interpolation in between: a 90° turn costs their midpoint. The
        /// first step out of the start has no parent and costs nothing extra.
        /// </summary>
        private float CalculateAnglePreferenceCost(SearchNode parentNode, SearchNode currentNode, SearchNode neighbor)
        {
            if (parentNode == null)
                return 0f;

            Vector3 devDir = (currentNode.point.Position - parentNode.point.Position).normalized;
            Vector3 newDir = (neighbor.point.Position - currentNode.point.Position).normalized;

            float angle = Vector3.Angle(devDir, newDir);
            float normalizedAngle = Mathf.Clamp01(Mathf.Abs(angle) / 180f);

            return Mathf.Lerp(pathingCostAsset.AngleCost.x, pathingCostAsset.AngleCost.y, normalizedAngle);
        }
        
        /// <summary>
        /// Adds RunwayExitCost only for a step between two in-runway points that does not move
        /// forward along outgoingDir (dot of 0 or less). This discourages backtracking along the
        /// runway before exiting.
        /// </summary>
        private float CalculateRunwayExitCost(SearchNode currentNode, SearchNode neighbor, Vector3 outgoingDir)
        {
            if (!currentNode.point.IsPointWithinRunway)
                return 0f;
            
            if(!neighbor.point.IsPointWithinRunway)
                return 0f;
            
            Vector3 checkRunwayExitDot =
                (neighbor.point.Position - currentNode.point.Position).normalized;
            bool neighborFurtherFromRunwayEnd = Vector3.Dot(checkRunwayExitDot, outgoingDir) <= 0f;
            return neighborFurtherFromRunwayEnd ? pathingCostAsset.RunwayExitCost : 0;
        }

        /// <summary>
        /// A* over the graph, using a plain list as the open set. Each pass takes the node with the
        /// lowest F, breaking ties by lower h. A step costs its length plus the preference cost
        /// chosen by searchType, and h is the straight-line distance to the target. Nodes are
        /// matched by point, not by reference. Outgoing searches never step onto gate points. It
        /// returns null when the open set runs out without reaching the target.
        /// </summary>
        private List<TaxiPointConnection> FindPath(SearchNode startNode, SearchNode targetNode, TaxiDirection direction, PathingSearchType searchType, Vector3 outgoingDir)
        {
            List<SearchNode> nodesToSearch = new List<SearchNode>();
            HashSet<SearchNode> closedNodes = new HashSet<SearchNode>();
            
            nodesToSearch.Add(startNode);

            while (nodesToSearch.Count > 0)
            {
                SearchNode currentNode = nodesToSearch[0];
                for (int i = 1; i < nodesToSearch.Count; i++)
                {
                    if (nodesToSearch[i].F < currentNode.F ||
                        (nodesToSearch[i].F == currentNode.F && nodesToSearch[i].h < currentNode.h))
                    {
                        currentNode = nodesToSearch[i];
                    }
                }

                nodesToSearch.Remove(currentNode);
                closedNodes.Add(currentNode);

                // When the start and target are the same point, this matches on the first pass,
                // and the route is just the start entry.
                if (currentNode.point == targetNode.point)
                {
                    targetNode.parentNode = currentNode.parentNode;
                    return RetracePath(startNode, targetNode);
                }

                foreach (SearchNode neighbour in currentNode.GetNeighbors(direction == TaxiDirection.Outgoing))
                {
                    SearchNode theNeighbour = neighbour;
                    
                    bool neighbourContainedAlready = false;
                    // Nodes already closed are skipped, so a point is expanded at most once.
                    foreach (SearchNode closedNode in closedNodes)
                    {
                        if (closedNode.point != neighbour.point) 
                            continue;
                        
                        neighbourContainedAlready = true;
                        break;
                    }

                    if (neighbourContainedAlready)
                        continue;

                    bool alreadyContained = false;
                    // When the point is already open, the existing node is reused, so a cheaper
                    // route can update its cost and parent in place. Its recorded connection name
                    // is not changed.
                    foreach (SearchNode existingNode in nodesToSearch)
                    {
                        if (existingNode.point != neighbour.point) 
                            continue;
                        
                        theNeighbour = existingNode;
                        alreadyContained = true;
                        break;
                    }

                    float pointDistance = Vector3.Distance(currentNode.point.Position, theNeighbour.point.Position);
                    float preferCost = 0f;

                    switch (searchType)
                    {
                        case PathingSearchType.DirectionOnly:
                            preferCost += pointDistance * CalculateDirectionPreferenceCost(currentNode, direction);
                            break;
                        case PathingSearchType.AngleOnly:
                            preferCost += CalculateAnglePreferenceCost(currentNode.parentNode, currentNode, theNeighbour);
                            break;
                        case PathingSearchType.RunwayExit:
                            preferCost += pointDistance * CalculateDirectionPreferenceCost(currentNode, direction);
                            preferCost += CalculateRunwayExitCost(currentNode, theNeighbour, outgoingDir);
                            break;
                        case PathingSearchType.DirectionAndAngle:
                        default:
                            preferCost += pointDistance * CalculateDirectionPreferenceCost(currentNode, direction);
                            preferCost += CalculateAnglePreferenceCost(currentNode.parentNode, currentNode, theNeighbour);
                            break;
                    }
                    
                    float potentialG = currentNode.g + pointDistance + preferCost;

                    // A newly discovered neighbour is always accepted, whatever its cost.
                    if (potentialG < theNeighbour.g || !alreadyContained)
                    {
                        theNeighbour.g = potentialG;
                        theNeighbour.h = Vector3.Distance(theNeighbour.point.Position, targetNode.point.Position);
                        theNeighbour.parentNode = currentNode;

                        if (!alreadyContained)
                            nodesToSearch.Add(theNeighbour);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Follows parent links back from the target until it reaches the start's point, then
        /// appends the start node itself. The result runs from target to start.
        /// </summary>
        private List<SearchNode> CreatePathTrace(SearchNode startNode, SearchNode targetNode)
        {
            List<SearchNode> returnNodes = new List<SearchNode>();
            
            SearchNode currentNode = targetNode;
            while (currentNode.point != startNode.point)
            {
                returnNodes.Add(currentNode);
                currentNode = currentNode.parentNode;
            }
            
            returnNodes.Add(startNode);
            
            return returnNodes;
        }

        /// <summary>
        /// Reverses the trace into start-to-target order, pairing each point with the name of the
        /// connection that reached it.
        /// </summary>
        private List<TaxiPointConnection> RetracePath(SearchNode startNode, SearchNode endNode)
        {
            List<SearchNode> path = CreatePathTrace(startNode, endNode);
            path.Reverse();
            
            List<TaxiPointConnection> waypointPath = new List<TaxiPointConnection>();
            foreach (SearchNode node in path)
            {
                TaxiPointConnection newPoint = new TaxiPointConnection(node.point, node.icao);
                waypointPath.Add(newPoint);
            }
            
            return waypointPath;
        }

        #endregion

        #region Probabilities

        /// <summary>
        /// Checks are made in priority order: a point inside a runway always gets RunwayCost,
        /// whatever its fixed direction. After that, no fixed direction gives DirectionCostNone, a
        /// matching direction gives DirectionCostSame, and any other gives DirectionCostNotSame.
        /// </summary>
        private int GetDirectionCost(TaxiPoint point, TaxiDirection preferDirection)
        {
            if (point.IsPointWithinRunway)
                return pathingCostAsset.RunwayCost;
            
            if(point.FixedPathDirection == TaxiDirection.None)
                return pathingCostAsset.DirectionCostNone;

            if(point.FixedPathDirection == preferDirection)
                return pathingCostAsset.DirectionCostSame;

            if (point.FixedPathDirection != preferDirection)
                return pathingCostAsset.DirectionCostNotSame;
            
            return 0;
        }
        
        #endregion

        #region Debug & Lifecycle

        private void OnDestroy() => ClearPath();

        /// <summary>
        /// Empties the graph list in place, so a wrapper returned by AirportGraph that still views
        /// this list becomes empty as well.
        /// </summary>
        public void ClearPath()
        {
            airportGraph.Clear();
            searchNodesByPoint.Clear();
        }

        /// <summary>
        /// Picks which preference costs FindPath adds to the step length; unrecognised values fall
        /// back to the direction-and-angle mix.
        /// </summary>
        public enum PathingSearchType
        {
            DirectionAndAngle,
            DirectionOnly,
            AngleOnly,
            RunwayExit,
        }
        #endregion
    }
}
