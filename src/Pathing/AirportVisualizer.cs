/*
 * Draws the airport's taxi network as child objects under one holder once the path tree is ready,
 * and redraws the player's cleared taxi route whenever a new readback event fires. Awake
 * subscribes both handlers. BuildAirportVisualization runs in a fixed order: it creates nodes and
 * connection lines, then hold-short markers, then one object per runway pair, then gates, and sets
 * isInitialized last. Only after that flag is set does Update move the holder to the airport's
 * world position each frame. The route object is parented to the same holder, and
 * TaxiMapConnections exposes a labelled midpoint for each drawn connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Pathing
{
    public class AirportVisualizer : MonoBehaviour
    {
        [Header("Prefabs")]
        [SerializeField] private GameObject taxiMapNodePrefab;
        /// <summary>
        /// These prefabs are typed by their component, so Instantiate returns that component
        /// directly and Sync can be called on it without a GetComponent lookup.
        /// </summary>
        [SerializeField] private TaxiMap.TaxiMapConnectionLine taxiMapConnectionPrefab;
        [SerializeField] private TaxiMap.TaxiMapTaxiPath taxiMapTaxiPathPrefab;
        [SerializeField] private TaxiMap.TaxiMapRunway taxiMapRunwayPrefab;
        [SerializeField] private TaxiMap.TaxiMapGateNode taxiMapGateNodePrefab;
        [SerializeField] GameObject taxiMapRunwayHoldShortPrefab;
        
        [Header("References")]
        [SerializeField] AirportInstance airportInstance;
        [SerializeField] TaxiPathCalculator taxiPathCalculator;
        /// <summary>
        /// Raised when the player receives a new taxi readback. Awake binds it to TryBuildTaxiPath.
        /// </summary>
        [SerializeField] VoidEvent onNewPlayerTaxiReadback;
        [SerializeField] CommonData commonData;
        [SerializeField] DebugData debugData;

        /// <summary>
        /// Becomes true only at the end of BuildAirportVisualization. Until then nodeHolder is
        /// null, so Update must not touch it.
        /// </summary>
        private bool isInitialized;
        
        /// <summary>
        /// Parent of every object this component instantiates. Moving it in Update moves the whole
        /// map, because all children keep their local offsets.
        /// </summary>
        private Transform nodeHolder;

        /// <summary>
        /// One entry per drawn connection line, appended only in BuildAirportVisualization.
        /// </summary>
        private List<TaxiMapConnection> taxiMapConnections = new();
        /// <summary>
        /// AsReadOnly wraps the live list rather than copying it, so callers see later additions
        /// but cannot modify the list.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<TaxiMapConnection> TaxiMapConnections => taxiMapConnections.AsReadOnly();

        public class TaxiMapConnection
        {
            public string icao;
            public WorldPosition worldPos;
        }

        /// <summary>
        /// The currently drawn player route. TryBuildTaxiPath destroys and replaces it on each
        /// readback.
        /// </summary>
        private TaxiMap.TaxiMapTaxiPath taxiMapPathInstance;
        
        private void BuildAirportVisualization()
        {
            GameObject taxiMapHolder = new GameObject("AirportVisualizer");
            taxiMapHolder.transform.SetParent(transform, false);
            nodeHolder = taxiMapHolder.transform;
            nodeHolder.localPosition = Vector3.zero;
            
            Dictionary<TaxiPoint, List<TaxiPoint>> connectedTaxiPoints = new();
            List<TaxiPoint> taxiPointsForRunwayHoldShort = new();
            foreach (TaxiPoint tp in taxiPathCalculator.AirportGraph)
            {
                // The node is parented after creation, and SetParent keeps its world position by
                // default. Reassigning localPosition afterwards makes tp.Position an offset from
                // the holder.
                GameObject taxiNodeInstance = Instantiate(taxiMapNodePrefab, tp.Position, Quaternion.identity);
                taxiNodeInstance.transform.SetParent(nodeHolder);
                taxiNodeInstance.transform.localPosition = tp.Position;

                // Hold-short points are only collected here. Their markers need a path query,
                // which runs after every node has been placed.
                if (tp.IsRunwayHoldShort)
                {
                    taxiPointsForRunwayHoldShort.Add(tp);
                }
                
                foreach (TaxiConnection connection in tp.Connections)
                {
                    // Skips a connection whose reverse has already been drawn, so each two-way
                    // link gets one line. For example, once A→B is drawn the dictionary holds
                    // A:[B]; when B is processed with a link back to A, connectedTaxiPoints[A]
                    // contains B and the link is skipped. Only the reverse direction is checked.
                    if (connectedTaxiPoints.ContainsKey(connection.endPoint) &&
                        connectedTaxiPoints[connection.endPoint].Contains(tp))
                    {
                        continue;
                    }

                    TaxiMap.TaxiMapConnectionLine instance = Instantiate(taxiMapConnectionPrefab, Vector3.zero, Quaternion.identity, nodeHolder);
                    instance.Sync(tp, connection.endPoint);

                    // The label position is the midpoint of the segment: points (0,0,0) and
                    // (10,0,4) give (5,0,2).
                    WorldPosition connectionWp = new WorldPosition(Vector3.Lerp(tp.Position, connection.endPoint.Position, 0.5f), commonData.PlayerData);
                    taxiMapConnections.Add(new TaxiMapConnection(){icao = connection.icao, worldPos = connectionWp});
                    
                    if (connectedTaxiPoints.ContainsKey(tp))
                    {
                        connectedTaxiPoints[tp].Add(connection.endPoint);
                    }
                    else
                    {
                        connectedTaxiPoints.Add(tp, new List<TaxiPoint> { connection.endPoint });
                    }
                }
            }

            foreach (TaxiPoint tp in taxiPointsForRunwayHoldShort)
            {
                // Both runway endpoints are taken oriented from the runway's start identifier,
                // using the extended coordinates.
                RunwayPath runwayTarget = tp.RunwayHoldShortTarget;
                Vector3[] startEndPoints = runwayTarget.ReturnStartEndPoints(runwayTarget.IdentifierStart, true);
                Vector3 intersectionPoint = TransformUtilities.ReturnIntersectionAlongPlane(tp.Position, startEndPoints[0], startEndPoints[1]);
                
                // A path is searched from the hold-short point toward the computed runway
                // intersection. The result is used only to orient the marker.
                TaxiReadback readback = taxiPathCalculator.ReturnTaxiReadback(tp.Position, intersectionPoint, string.Empty,
                    new List<string>(), TaxiDirection.Outgoing, Vector3.zero,
                    false, false, true, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

                // A direction needs two path points. With fewer, no marker is placed for this
                // hold-short point.
                if (readback.taxiPointPath.Count >= 2)
                {
                    Vector3 taxiTarget = readback.taxiPointPath[0].Position;
                    Vector3 direction = (readback.taxiPointPath[1].Position - taxiTarget).normalized;
                    
                    // The marker sits at the hold-short point itself but faces along the path's
                    // first segment, from path[0] to path[1].
                    GameObject go = Instantiate(taxiMapRunwayHoldShortPrefab, tp.Position, Quaternion.identity, nodeHolder);
                    go.transform.forward = direction;
                }
            }

            // Holds both identifiers of every runway already drawn. For example, after the entry
            // whose identifier is 01L (reverse 19R) is built, both are added, so the 19R entry is
            // skipped later.
            HashSet<string> successfulRunwayIdentifiers = new();
            foreach (RunwayDetails runway in airportInstance.Airport.runways)
            {
                if (successfulRunwayIdentifiers.Contains(runway.runwayIdentifier) ||
                    successfulRunwayIdentifiers.Contains(runway.reverseRunwayIdentifier))
                {
                    continue;
                }

                //Only one of these will actually build. There will be a reverse runway with the same gps coord,
                //and a forward one that was fetched initially.
                string reverseIdentifier = runway.reverseRunwayIdentifier;
                // Stays null when the reverse identifier has no entry in runwaysById, and is then
                // passed to Sync as null.
                RunwayDetails reverseRunwayDetails = null;
                if (airportInstance.Airport.runwaysById.ContainsKey(reverseIdentifier))
                {
                    reverseRunwayDetails = airportInstance.Airport.runwaysById[reverseIdentifier];
                }

                TaxiMap.TaxiMapRunway instance = Instantiate(taxiMapRunwayPrefab, Vector3.zero, Quaternion.identity, nodeHolder);
                instance.Sync(runway, reverseRunwayDetails, runway.runwayIdentifier, runway.reverseRunwayIdentifier);
                
                successfulRunwayIdentifiers.Add(runway.runwayIdentifier);
                successfulRunwayIdentifiers.Add(runway.reverseRunwayIdentifier);
            }
            
            foreach (GateDetails gateDetail in airportInstance.Airport.gates)
            {
                // Gates of None type are not drawn.
                if (gateDetail.gateType == GateDetails.GateType.None)
                {
                    continue;
                }

                TaxiMap.TaxiMapGateNode instance = Instantiate(taxiMapGateNodePrefab, gateDetail.Position,
                    Quaternion.identity, nodeHolder);
                instance.Sync(gateDetail);
            }

            isInitialized = true;
        }

        private void TryBuildTaxiPath()
        {
            // The old route is removed first, so a player without an aircraft or a readback ends
            // up with no route drawn. Destroy takes effect at the end of the frame.
            if (taxiMapPathInstance)
            {
                Destroy(taxiMapPathInstance.gameObject);
            }

            // This uses Unity's object truth test, so a destroyed aircraft also counts as absent.
            if (!commonData.PlayerData.playerAircraft)
            {
                return;
            }

            if (commonData.PlayerData.playerAircraft.TaxiReadback == null)
            {
                return;
            }
            List<TaxiPoint> playerPath = commonData.PlayerData.playerAircraft.TaxiReadback.taxiPointPath;
            taxiMapPathInstance = Instantiate(taxiMapTaxiPathPrefab, Vector3.zero, Quaternion.identity, nodeHolder);
            taxiMapPathInstance.Sync(playerPath);
        }

        private void Update()
        {
            if (!isInitialized)
            {
                return;
            }

            // The holder's world position is copied from the airport's position every frame.
            nodeHolder.position = airportInstance.WorldPos.Position;
        }
        private void Awake()
        {
            // Handlers are added in Awake (the loader builds the path tree in the frame it creates
            // the instance, before Start) and removed in OnDestroy, so a destroyed visualizer
            // receives no events.
            taxiPathCalculator.OnPathTreeReady += BuildAirportVisualization;
            onNewPlayerTaxiReadback.OnEvent += TryBuildTaxiPath;
        }
        private void OnDestroy()
        {
            taxiPathCalculator.OnPathTreeReady -= BuildAirportVisualization;
            onNewPlayerTaxiReadback.OnEvent -= TryBuildTaxiPath;
        }
    }
}
