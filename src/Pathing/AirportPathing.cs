/*
 * Airport taxi data: serializable raw classes turn stored taxi points and connections into runtime
 * TaxiPoint and TaxiConnection objects, and AirportPathing keeps the runway paths registered for
 * an airport. SyncAirport stores the Airport reference that the gate methods read back through the
 * AirportInstance, so it must run before any outgoing path is generated. Outgoing gate-to-runway
 * paths are computed on demand: each call asks the TaxiPathCalculator for a taxi readback and
 * marks every point on it with the outgoing direction. The gate's outgoingPathGenerated flag and
 * the gatesVisited set keep a gate from being processed twice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Pathing
{
    public static class AirportFacilityDataProcessor
    {
        public static List<TaxiPoint> taxiPoints = new List<TaxiPoint>();
    }
    
    
    [Serializable]
    public class TaxiPointRaw
    {
        public string guid;
        public bool isTerminus;
        public int pointType;
        public int orientation;
        public float biasX;
        public float biasZ;
        public List<TaxiConnectionRaw> connections;

        /// <summary>
        /// Builds a runtime point bound to the given airport instance from the scalar fields only.
        /// </summary>
        public TaxiPoint ConvertToTaxiPoint(AirportInstance airportInstance)
        {
            return new TaxiPoint(
                isTerminus,
                pointType,
                orientation,
                biasX,
                biasZ,
                airportInstance);
        }
    }

    [Serializable]
    public class TaxiConnectionRaw
    {
        public string icao;
        public float widthFeet;
        public int pathType;
        public bool isGate;
        public string taxiPointGuid;

        /// <summary>
        /// The end point comes from the caller, and arguments go to the constructor in a different
        /// order from the fields: end point, icao, isGate, pathType, widthFeet.
        /// </summary>
        public TaxiConnection ConvertToTaxiConnection(AirportInstance airportInstance, TaxiPoint endPoint)
        {
            return new TaxiConnection(
                endPoint,
                icao,
                isGate,
                pathType,
                widthFeet);
        }
    }
    
    [ExecuteInEditMode]
    public class AirportPathing : MonoBehaviour, IAirportController
    {
        [SerializeField] private AirportInstance airportInstance;
        [SerializeField] private TaxiPathCalculator taxiPathCalculator;
        [SerializeField] private CommonData commonData;
        [SerializeField] private bool drawRunways = true;

        public List<RunwayPath> RunwayPaths { get; private set; } = new List<RunwayPath>();
        
        public TaxiPathCalculator PathCalculator => taxiPathCalculator;
        public AirportInstance AirportInstance => airportInstance;

        /// <summary>
        /// Airport.cs reference. Since all pathing is static, we can
        /// rest easy knowing that this is static reference for the
        /// lifetime of an airport.
        /// </summary>
        public Airport ConnectedAirportReference { get; private set; }

        /// <summary>
        /// Only the airport reference is stored; the gate path methods below depend on it being
        /// set.
        /// </summary>
        public void SyncAirport(Airport airport, AirportInstance airportInstance)
        {
            this.ConnectedAirportReference = airport;
        }

        public void AddRunwayPath(RunwayPath path)
        {
            this.RunwayPaths.Add(path);
        }

        /// <summary>
        /// A runway path is found by either end's identifier, so a path with ends "09" and "27" is
        /// returned for either; null means no registered path matches.
        /// </summary>
        public RunwayPath ReturnRunwayPathById(string id)
        {
            for (int i = 0; i < RunwayPaths.Count; i++)
            {
                if (RunwayPaths[i].IdentifierStart == id)
                    return RunwayPaths[i];
                if (RunwayPaths[i].IdentifierEnd == id)
                    return RunwayPaths[i];
            }

            return null;
        }

        /// <summary>
        /// Internal names of gates already passed to GenerateOutgoingPathByGate by the radius
        /// query, kept for the component's lifetime.
        /// </summary>
        private HashSet<string> gatesVisited = new HashSet<string>();
        
        /// <summary>
        /// First collects gates and ramps without an outgoing path within 8.2021 world units of the
        /// query position, then generates a path for each one not already visited.
        /// </summary>
        public void GenerateOutgoingPathByGateRadius(WorldPosition queryPos, string runwayId, bool extendedThreshold)
        {
            Airport airport = airportInstance.Pathing.ConnectedAirportReference;
            List<GateDetails> gateQueried = new List<GateDetails>();

            foreach (GateDetails gate in airport.gates)
            {
                if (gate.outgoingPathGenerated)
                    continue;
                
                if (gate.gateType != GateDetails.GateType.Gate && gate.gateType != GateDetails.GateType.Ramp)
                    continue;
                
                if(Vector3.Distance(gate.Position, queryPos.Position) > 8.2021f)
                    continue;
                
                gateQueried.Add(gate);
            }

            foreach (GateDetails gate in gateQueried)
            {
                if (gatesVisited.Contains(gate.GateNameNumberInternal))
                    continue;
                
                GenerateOutgoingPathByGate(gate, runwayId, extendedThreshold);
                gatesVisited.Add(gate.GateNameNumberInternal);
            }
        }
        
        /// <summary>
        /// We want to limit the number of outgoing paths that are precalculated
        /// because it will blow up the amount of memory that we are tracking
        /// I.e. if our first run is B5, we don't need to compute a runway path for N40... we
        /// can just compute a few paths to make it more efficient
        /// </summary>
        public void GenerateOutgoingPathByGate(GateDetails gate, string runwayId, bool extendedThreshold)
        {
            if (gate.outgoingPathGenerated)
                return;
            
            // Marked before the path is computed, so a gate is never processed twice even if the
            // computation below fails.
            gate.outgoingPathGenerated = true;

            TaxiDirection direction = TaxiDirection.Outgoing;
            Airport airport = airportInstance.Pathing.ConnectedAirportReference;
            AirportPathing pathing = airportInstance.Pathing;
            // The target is the closest taxi point within the extended runway to this component's
            // own position, not to the gate; runwayId must match a registered runway path.
            Vector3 targetPos = airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).
                ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, transform.position);
            
            // Only the direction marks on the readback's points persist; the readback itself is
            // not kept.
            foreach (TaxiPoint taxiPoint in pathing.PathCalculator.ReturnTaxiReadback(
                         gate.Position, targetPos, runwayId, new List<string>(), direction).taxiPointPath)
            {
                taxiPoint.SetTaxiDirection(direction);
            }
        }
        
        /// <summary>
        /// Marks paths from every gate of the given type to a fixed target, using the passed
        /// airport and pathing rather than this instance's; unlike GenerateOutgoingPathByGate it
        /// ignores outgoingPathGenerated, and the local visited set only skips repeated internal
        /// names within one call.
        /// </summary>
        public void GeneateOutgoingPathsForGateType(GateDetails.GateType gateType, Vector3 targetPos, 
            Airport airport, AirportPathing pathing, 
            TaxiDirection direction, string runwayId)
        {
            HashSet<string> visited = new HashSet<string>();
            List<TaxiPoint> taxiPoints = new List<TaxiPoint>();

            foreach (GateDetails gate in airport.gates)
            {
                if(visited.Contains(gate.GateNameNumberInternal))
                    continue;
                
                if(gate.gateType != gateType)
                    continue;
                
                visited.Add(gate.GateNameNumberInternal);

                foreach (TaxiPoint taxiPoint in pathing.PathCalculator.ReturnTaxiReadback(
                             gate.Position, targetPos, runwayId, new List<string>(), direction).taxiPointPath)
                {
                    taxiPoints.Add(taxiPoint);
                    taxiPoint.SetTaxiDirection(direction);
                }
            }
        }
    }
}
