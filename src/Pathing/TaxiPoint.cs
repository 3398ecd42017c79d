/*
 * Represents one node of an airport taxi graph, placed by a pair of offsets (BiasX, BiasZ) from
 * the airport's reference latitude and longitude. The constructor turns those offsets into a world
 * coordinate with the Vincenty helper, and Position maps that coordinate into scene space on every
 * read. Nodes link to each other through one-way TaxiConnection objects. Each connection stores
 * its end point, a path type, a width, and a distance and direction cached from LocalPosition;
 * RecalculateDistances refreshes that cache. The integer point type and orientation set the
 * hold-short flags, and the runways that contain the point are collected in a set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathing
{
    //----------------------------------------------------------------
    public class TaxiPoint
    {
        /// <summary>
        /// Computed once in the constructor from the airport latitude and longitude plus the
        /// offsets; Position transforms it with the player data each time it is read.
        /// </summary>
        private WorldCoordinate worldCoord;

        public System.Guid InstanceId { get; }
        public List<TaxiConnection> Connections { get; private set; } = new List<TaxiConnection>();
        public int TypeIndex { get; private set; }
        public bool HasConnections { get { return Connections.Count > 0; } }
        /// <summary>
        /// Starts true, and only the public setter clears it.
        /// </summary>
        public bool IsValidPushbackPoint { get; set; } = true;
        /// <summary>
        /// Y is always zero, so distances measured from this vector are flat distances in the X/Z
        /// offset plane.
        /// </summary>
        public Vector3 LocalPosition { get { return new Vector3(BiasX, 0f, BiasZ); } }
        public Vector3 Position { get { return TransformUtilities.TransformCoord(worldCoord, AirportInstance.CommonData.PlayerData); } }
        public TaxiDirection FixedPathDirection { get; private set; }
        /// <summary>
        /// A HashSet holds each RunwayPath once, and IsPointWithinRunway is derived from its count.
        /// </summary>
        public HashSet<RunwayPath> PointWithinRunways { get; private set; } = new HashSet<RunwayPath>();
        public bool IsPointWithinRunway { get { return PointWithinRunways.Count > 0; } }
        public bool IsPointWithinRunwayExtended { get; private set; }
        public float BiasX { get; private set; }
        public float BiasZ { get; private set; }
        public bool IsGate { get; private set; }
        public bool IsTerminus { get; private set; }
        public bool IsRunwayHoldShort { get; private set; }
        public bool IsILSRunwayHoldShort { get; private set; }
        public bool IsHoldShortReversed { get; private set; }


        public int HoldShortType { get; private set; }
        public RunwayPath RunwayHoldShortTarget { get; private set; }
        public AirportInstance AirportInstance { get; private set; }

        public int debugNodeIndex;
        public int debugRunwayIndex;

        //------------------------------------------------------------
        public bool PointWithinRunwaysContainId(string runwayId)
        {
            // A runway matches when either its start or its end identifier equals the id, so both
            // directions of one runway count; an empty set gives false.
            if (PointWithinRunways.Count == 0)
            {
                return false;
            }

            foreach (var runway in PointWithinRunways)
            {
                if (runway.IdentifierStart == runwayId) return true;
                if (runway.IdentifierEnd == runwayId) return true;
            }

            return false;
        }

        //------------------------------------------------------------
        public void AddBiasOffset(float x, float z)
        {
            // The offsets are added to the existing ones. Cached connection distances and
            // directions stay as they were until RecalculateDistances runs on this point and on
            // every point that connects to it.
            BiasX += x;
            BiasZ += z;
        }

        //------------------------------------------------------------
        public string ReturnFirstConnectionWithIcao()
        {
            // Returns the name of the first connection, in insertion order, whose name is
            // non-empty, or an empty string when there is none.
            if (HasConnections == false)
            {
                return string.Empty;
            }

            foreach (TaxiConnection connection in Connections)
            {
                if (string.IsNullOrEmpty(connection.icao) == false)
                {
                    return connection.icao;
                }
            }

            return string.Empty;
        }

        //------------------------------------------------------------
        public TaxiPoint(bool isTerminus, int pointType, int orientation, float biasX, float biasZ, AirportInstance airportInstance)
        {
            // IsGate is set only when both raw offsets approximately equal those of some gate in
            // the airport's gate list. HoldShortType keeps the raw pointType as it was passed in.
            InstanceId = ObjectUtilities.GenerateUniqueID();
            IsTerminus = isTerminus;
            IsGate = QueryIsPointGate(airportInstance, biasX, biasZ);
            IsRunwayHoldShort = IsHoldShort(pointType);
            IsILSRunwayHoldShort = IsILSHoldShort(pointType);
            IsHoldShortReversed = IsReversed(orientation);
            BiasX = biasX;
            BiasZ = biasZ;
            AirportInstance = airportInstance;
            HoldShortType = pointType;
            WorldCoordinate AirportWorldCoordinate = new WorldCoordinate(latitude: airportInstance.Airport.latitude, longitude: airportInstance.Airport.longitude);
            // Reads the BiasX and BiasZ properties, so it has to stay after the two assignments
            // above; moving it earlier would place every point at the airport reference
            // coordinate.
            worldCoord = SphericalUtilities.CalculateNewPositionLatLongVincenty(AirportWorldCoordinate, BiasZ, BiasX);
        }

        public void SetRunwayHoldShortTarget(RunwayPath targetPath)
        {
            RunwayHoldShortTarget = targetPath;
        }

        //------------------------------------------------------------
        public void AddPointWithinRunway(RunwayPath path)
        {
            // Adding a duplicate RunwayPath does nothing.
            if (PointWithinRunways.Contains(path))
            {
                return;
            }
            PointWithinRunways.Add(path);
        }

        public void SetPointWithinRunwayExtended()
        {
            // One-way switch: nothing in this class sets the flag back to false.
            IsPointWithinRunwayExtended = true;
        }

        //------------------------------------------------------------
        public void SetTerminus(bool state)
        {
            IsTerminus = state;
        }

        public void SetTaxiDirection(TaxiDirection direction)
        {
            FixedPathDirection = direction;
        }

        //------------------------------------------------------------
        private bool IsHoldShort(int pt)
        {
            // Types 0 and 1, any negative value, and 6 are not hold-shorts. For example, type 4
            // sets both hold-short flags, while type 6 sets only IsILSRunwayHoldShort.
            if (pt <= 1 || pt == 6)
            {
                return false;
            }
            return true;
        }

        private bool IsILSHoldShort(int pt)
        {
            if (pt == 4 || pt == 6)
            {
                return true;
            }

            return false;
        }

        private bool IsReversed(int orientation)
        {
            // Any orientation other than 0, such as 1 or -1, counts as reversed.
            if (orientation == 0)
            {
                return false;
            }

            return true;

        }

        //------------------------------------------------------------
        private bool QueryIsPointGate(AirportInstance airportInstance, float biasX, float biasZ)
        {
            // Mathf.Approximately compares with a small tolerance, and both X and Z have to match
            // the same gate.
            return airportInstance.Airport.gates.Exists(gate => Mathf.Approximately(gate.BiasX, biasX) && Mathf.Approximately(gate.BiasZ, biasZ));
        }

        //------------------------------------------------------------
        public void AddConnection(TaxiPoint destination, string icao, bool isGate, int pathType, float widthFeet)
        {
            // Links in one direction only; the destination gets no reverse link. The new
            // connection's dist and outgoingDir keep their default values until
            // RecalculateDistances is called.
            Connections.Add(new TaxiConnection(destination, icao, isGate, pathType, widthFeet));
        }

        //------------------------------------------------------------
        public void AddConnection(TaxiConnection connection)
        {
            Connections.Add(connection);
        }

        //------------------------------------------------------------
        public float ReturnDistToNeighbor(TaxiPoint queryPoint)
        {
            // Scans the connections in order and matches the end point by reference identity. It
            // returns -1 when the point is not a direct neighbour.
            for (int i = 0; i < Connections.Count; ++i)
            {
                if (Connections[i].ReturnIsEndPoint(queryPoint))
                {
                    return Connections[i].dist;
                }
            }

            return -1f;
        }

        //------------------------------------------------------------
        public void RecalculateDistances()
        {
            foreach (TaxiConnection connection in Connections)
            {
                // This point's LocalPosition is the origin, so each connection measures from this
                // node to its end point.
                connection.RecalculateDistances(LocalPosition);
            }
        }
    }

    //----------------------------------------------------------------
    public class TaxiConnection
    {
        //------------------------------------------------------------
        public string icao;
        public bool isGate;
        public PathType pathType;
        public float widthFeet;

        //------------------------------------------------------------
        public TaxiPoint endPoint;
        public float dist;
        public Vector3 outgoingDir;

        //------------------------------------------------------------
        public enum PathType
        {
            None = 0,
            Taxi = 1,
            Runway = 2,
            Parking = 3,
            Path = 4,
            Closed = 5,
            Vehicle = 6,
            Road = 7,
            Line = 8
        }

        //------------------------------------------------------------
        public TaxiConnection(TaxiPoint endPoint, string icao, bool isGate, int pathType, float widthFeet)
        {
            // Strips every double-quote character from the name before it is stored. A null name
            // throws at this Replace call.
            icao = icao.Replace("\"", string.Empty);
            this.endPoint = endPoint;
            this.isGate = isGate;
            // Integers outside the enum, such as 9 or -1, become None instead of an undefined enum
            // value.
            this.pathType = Enum.IsDefined(typeof(PathType), pathType) ? (PathType)pathType : PathType.None;
            this.icao = icao;
            this.widthFeet = widthFeet;
        }

        //------------------------------------------------------------
        public void SetToGate()
        {
            isGate = true;
        }

        //------------------------------------------------------------
        public void RecalculateDistances(Vector3 origin)
        {
            // Both values lie in the Y=0 offset plane. When the end point sits at the origin, the
            // distance is 0 and normalized returns a zero vector.
            dist = Vector3.Distance(origin, endPoint.LocalPosition);
            outgoingDir = (endPoint.LocalPosition - origin).normalized;
        }

        //------------------------------------------------------------
        public bool ReturnIsEndPoint(TaxiPoint queryPoint)
        {
            // Compares by reference, so a different TaxiPoint at the same position does not match.
            return ReferenceEquals(queryPoint, endPoint);
        }
    }
}
