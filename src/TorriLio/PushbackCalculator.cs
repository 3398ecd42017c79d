/*
 * Builds a pushback route from an aircraft's planned taxi path. It walks the taxi points from the
 * second onward, collecting positions, until it reaches a qualifying junction. That junction must
 * have an unused branch leaving at large enough angles to both the incoming and outgoing legs, and
 * the route then ends on that branch. RefinePositions can optionally drop points before the pivot.
 * Angle thresholds are compared in degrees, and the distance fields are scaled by 0.1 first.
 */
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;

namespace TorriLio
{
    [CreateAssetMenu(menuName = "TorriLio/PushbackCalculator")]
    public class PushbackCalculator : ScriptableObject
    {
        [SerializeField]
        private float refineAngle;

        [SerializeField]
        private float minOutAngle;

        [SerializeField]
        private float minInAngle;

        [SerializeField]
        private bool refinePath;

        [SerializeField]
        private float minPathDistance;

        [SerializeField]
        private float minPivotDistance;

        [SerializeField]
        private CommonData commonData;

        [SerializeField]
        private bool avoidGates;

        /// <summary>
        /// Returns null if the taxi path has fewer than two points or no pivot yields an endpoint.
        /// Otherwise the result is the aircraft position, then taxi points 1 through the pivot,
        /// then the endpoint; taxiPath[0] is never added.
        /// </summary>
        public List<WorldPosition> CalculatePushbackPath(List<TaxiPoint> taxiPath, Aircraft aircraft, TaxiPathCalculator calculator)
        {
            TaxiPoint endpoint = null;
            List<WorldPosition> vectors = new List<WorldPosition>();

            if (taxiPath.Count < 2)
            {
                return null;
            }

            vectors.Add(aircraft.WorldPosition);

            int index = 1;
            for (; index < taxiPath.Count; index++)
            {
                // Path direction check
                TaxiPoint taxiPoint = taxiPath[index];
                vectors.Add(new WorldPosition(taxiPoint.Position, commonData.PlayerData));

                if (!IsValidPivot(index, taxiPath))
                {
                    continue;
                }

                // On break, index stays at the pivot. TryFindEndpoint succeeds only when index <
                // Count - 1, so taxiPath[index + 1] is in range below.
                if (TryFindEndpoint(index, taxiPath, out endpoint))
                {
                    break;
                }
            }

            if (endpoint == null)
            {
                return null;
            }

            // A dead-end branch whose only connection is a gate is entered only halfway: the route
            // stops at the midpoint between the pivot (the last added point) and the endpoint.
            if (avoidGates && endpoint.Connections.Count == 1 && endpoint.Connections[0].isGate)
            {
                var endPosition = Vector3.Lerp(vectors[vectors.Count - 1].Position, endpoint.Position, 0.5f);
                vectors.Add(new WorldPosition(endPosition, commonData.PlayerData));
            }
            else
            {
                vectors.Add(new WorldPosition(endpoint.Position, commonData.PlayerData));
            }

            if (refinePath)
            {
                RefinePositions(vectors, taxiPath[index + 1].Position);
            }

            return vectors;
        }

        /// <summary>
        /// Paths with three or fewer points are left unchanged. Otherwise it walks backward from
        /// the pivot (the second-to-last entry) and measures each point's signed angle around the
        /// pivot against the pivot-to-pushback direction. A sign change between consecutive points
        /// stops the walk with no change. The first point more than refineAngle off and farther
        /// than minPivotDistance * 0.1 has every point between it and the pivot removed. For
        /// example, six points matched at index 1 lose indices 2 and 3.
        /// </summary>
        private void RefinePositions(List<WorldPosition> path, Vector3 next)
        {
            if (path.Count > 3)
            {
                WorldPosition pushback = path[path.Count - 1];
                WorldPosition prev = path[path.Count - 2];

                var dirPrevToPifvot = (pushback.Position - prev.Position).normalized;
                bool corrected = true;
                float lastAngle = 0;
                int index = path.Count - 3;
                for (int i = path.Count - 2; i >= 0; i--)
                {
                    var start = path[i];
                    Vector3 dirFromPivotToPos = (start.Position - prev.Position).normalized;

                    var angle = Vector3.SignedAngle(dirPrevToPifvot, dirFromPivotToPos, Vector3.up);
                    if (lastAngle * angle < 0)
                    {
                        corrected = true;
                        break;
                    }

                    lastAngle = angle;

                    var dist = Vector3.Distance(start.Position, prev.Position);
                    if (Mathf.Abs(angle) > refineAngle && dist > minPivotDistance * 0.1f)
                    {
                        index = i;
                        corrected = false;
                        break;
                    }
                }

                if (!corrected)
                {
                    int removeCount = path.Count - 3 - index;

                    for (int i = 0; i < removeCount; i++)
                    {
                        path.RemoveAt(path.Count - 3);
                    }
                }
            }
        }

        /// <summary>
        /// A pivot needs more than two connections, the IsValidPushbackPoint flag, and a distance
        /// from the first taxi point greater than minPathDistance * 0.1.
        /// </summary>
        private bool IsValidPivot(int index, List<TaxiPoint> path)
        {
            bool pathDistance = Vector3.Distance(path[index].Position, path[0].Position) > minPathDistance * 0.1f;
            return path[index].Connections.Count > 2 && path[index].IsValidPushbackPoint && pathDistance;
        }

        /// <summary>
        /// Branches are tried in order of how far they point away from the incoming leg, largest
        /// first. Any branch leading back onto the taxi path is skipped. The first branch that
        /// clears minOutAngle from the outgoing leg and minInAngle from the incoming leg is
        /// extended one step to give the endpoint.
        /// </summary>
        private bool TryFindEndpoint(int index, List<TaxiPoint> path, out TaxiPoint endpoint)
        {
            endpoint = null;

            if (index < path.Count - 1)
            {
                TaxiPoint pivot = path[index];

                TaxiPoint prevPoint = path[index - 1];
                Vector3 prevDir = (prevPoint.Position - pivot.Position).normalized;

                TaxiPoint nextPoint = path[index + 1];
                Vector3 nextDir = (nextPoint.Position - pivot.Position).normalized;

                float DeviationFromPrevious(TaxiConnection c)
                {
                    return Vector3.Angle((c.endPoint.Position - pivot.Position).normalized, prevDir);
                }

                foreach (var connection in pivot.Connections.OrderByDescending(DeviationFromPrevious))
                {
                    if (path.Contains(connection.endPoint))
                    {
                        continue;
                    }

                    Vector3 dirPivotToConnection = (connection.endPoint.Position - pivot.Position).normalized;

                    var angle = Vector3.Angle(nextDir, dirPivotToConnection);
                    if (angle > minOutAngle)
                    {
                        var angle2 = Vector3.Angle(prevDir, dirPivotToConnection);

                        if (angle2 > minInAngle)
                        {
                            endpoint = FindNextPointInSameDirection(pivot, connection.endPoint);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A dead end returns the branch point itself. Otherwise it takes the onward connection
        /// whose direction deviates least from pivot-to-branch.
        /// </summary>
        private TaxiPoint FindNextPointInSameDirection(TaxiPoint pivot, TaxiPoint pushback)
        {
            if (pushback.Connections.Count == 1)
            {
                return pushback;
            }

            var dir = (pushback.Position - pivot.Position).normalized;
            return pushback.Connections.OrderBy(c => Vector3.Angle(dir, (c.endPoint.Position - pushback.Position).normalized)).First().endPoint;
        }
    }
}
