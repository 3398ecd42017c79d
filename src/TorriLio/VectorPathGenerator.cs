/*
 * Builds the vectoring waypoints that lead from an origin to a destination approached along a
 * heading. The origin is first expressed in a frame where the destination sits at zero and the
 * heading runs along +z. Its place in that frame, ahead or behind, left or right, near or far,
 * picks a Quadrant method that appends turn points to the shared segments list. The points are
 * then mapped back to world space and wrapped as named Waypoints. The fields are working state for
 * one call and must be set before any Quadrant method runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorriLio
{
    public class VectorPathGenerator : MonoBehaviour
    {
        [SerializeField]
        private PathGenerationEvent onReturnVectorPath;

        [SerializeField]
        private CommonData commonData;

        private Vector3 originWorking;
        private Vector3 destOffsetBase;
        private Vector3 destOffsetExtended;
        private Vector3 fromTargetOffsetToOrigin;
        private Vector3 fromTargetToOrigin;
        private float finalLegDist;
        private float baseLegDist;
        private float totalLength;
        private float frontBackDot;
        private float leftRightDot;
        private bool includeQuadrant4;
        private List<Vector3> segments = new();
        /// <summary>
        /// Half-width in degrees of the cone, straight out from destOffsetBase, in which the origin
        /// is joined directly.
        /// </summary>
        private const float angle = 30.0f;

        /// <summary>
        /// The side of the approach the origin lies on: -1 for negative x, otherwise 1, including
        /// when the origin is dead ahead.
        /// </summary>
        private int Sign => leftRightDot < 0.0f ? -1 : 1;

        public List<Waypoint> GenerateVectorPath(
            string vectorName,
            Vector3 originPos,
            Vector3 destPos,
            float heading,
            float finalLegDist,
            float angleLegDist,
            float baseLegDist,
            bool includeQuadrant4,
            bool cullBaseLegIfBehind)
        {
            this.finalLegDist = finalLegDist;
            this.baseLegDist = baseLegDist;
            this.includeQuadrant4 = includeQuadrant4;

            // A child placed at originPos under a parent sitting at the destination with the
            // heading's rotation moves with the parent when the parent is reset to zero and
            // identity. That leaves originWorking as the origin in the destination's
            // heading-aligned frame.
            GameObject parent = new GameObject("PARENT")
            {
                transform =
                {
                    position = destPos,
                    rotation = Quaternion.Euler(0, heading, 0),
                },
            };

            GameObject originObject = new GameObject("Origin Transform");
            originObject.transform.SetParent(parent.transform);
            originObject.transform.position = originPos;
            parent.transform.position = Vector3.zero;
            parent.transform.rotation = Quaternion.identity;
            originWorking = originObject.transform.position;
            fromTargetToOrigin = originWorking.normalized;
            frontBackDot = Vector3.Dot(Vector3.forward, fromTargetToOrigin);
            leftRightDot = Vector3.Dot(Vector3.right, fromTargetToOrigin);

            // With culling on, an origin behind the destination loses its final leg.
            // destOffsetBase then collapses onto the destination, and no waypoint is flagged IF or
            // final.
            if (cullBaseLegIfBehind)
            {
                if (frontBackDot < 0.0f)
                {
                    this.finalLegDist = 0.0f;
                }
            }

            Destroy(parent);

            // angleLegDist becomes cumulative from the destination; for example, a final leg of 5
            // and an angle leg of 3 put destOffsetExtended 8 miles out on +z.
            angleLegDist = this.finalLegDist + angleLegDist;
            destOffsetBase = new Vector3(0, 0, TransformUtilities.MilesToMeters(this.finalLegDist));
            destOffsetExtended = new Vector3(0, 0, TransformUtilities.MilesToMeters(angleLegDist));
            float originLateralDistance = Mathf.Abs(originWorking.x);
            float originWorkingFwdBwdLength = Mathf.Abs(originWorking.z);
            fromTargetOffsetToOrigin = (originWorking - destOffsetBase).normalized;

            // Segments are built from the destination end, so the finished list runs from
            // destination to origin.
            segments.Clear();

            if (this.finalLegDist > 0.0f)
            {
                segments.Add(Vector3.zero);
            }

            if (angleLegDist > 0.0f)
            {
                segments.Add(destOffsetBase);
            }

            // If the origin is ahead and beyond the extended point, it is joined directly when
            // within the cone and via Quadrant2 otherwise. If it is ahead but nearer, Quadrant5 is
            // used when it lies within 6 miles laterally and includeQuadrant4 is set, and
            // Quadrant3 otherwise. If it is behind, the same flag picks Quadrant4 or Quadrant3.
            if (frontBackDot > 0.0f)
            {
                if (originWorkingFwdBwdLength > TransformUtilities.MilesToMeters(angleLegDist))
                {
                    if (Vector3.Angle(Vector3.forward, fromTargetOffsetToOrigin) < angle)
                    {
                        Quadrant1(originWorking);
                    }
                    else
                    {
                        Quadrant2(originWorking);
                    }
                }
                else
                {
                    if (originLateralDistance <= TransformUtilities.MilesToMeters(6) && includeQuadrant4)
                    {
                        Quadrant5(originWorking);
                    }
                    else
                    {
                        Quadrant3(originWorking);
                    }
                }
            }
            else
            {
                if (includeQuadrant4)
                {
                    Quadrant4();
                }
                else
                {
                    Quadrant3(originWorking);
                }
            }

            // Children placed at the local points under a parent that is then moved to destPos and
            // turned to the heading end up at world positions. They are read back in the order
            // they were added.
            parent = new GameObject("PARENT")
            {
                transform =
                {
                    position = Vector3.zero,
                },
            };

            for (var index = 0; index < segments.Count; index++)
            {
                var sample = segments[index];
                GameObject child = new GameObject($"Segment {index + 1}")
                {
                    transform =
                    {
                        position = sample,
                    },
                };
                child.transform.SetParent(parent.transform);
            }

            parent.transform.position = destPos;
            parent.transform.rotation = Quaternion.Euler(0, heading, 0);

            List<Vector3> positions = new List<Vector3>();

            foreach (Transform child in parent.transform)
            {
                positions.Add(child.position);
            }

            Destroy(parent.gameObject);

            List<Waypoint> waypoints = new List<Waypoint>();
            int counter = 0;

            foreach (Vector3 position in positions)
            {
                WorldCoordinate relativeTargetPos = TransformUtilities.InverseTransformCoord(position, commonData.PlayerData);

                WorldPosition vectorPosition = new(relativeTargetPos, commonData.PlayerData);
                
                Waypoint vector = new(vectorPosition, false);
                vector.SetVectorName(vectorName, counter);

                // Index 1 is destOffsetBase, the start of the final leg, so it is flagged as both
                // IF and final.
                if (this.finalLegDist > 0.0f && counter == 1)
                {
                    vector.isIF = true;
                    vector.isFinal = true;
                }

                waypoints.Add(vector);
                counter++;
            }

            return waypoints;
        }

        private void Quadrant1(Vector3 samplePos)
        {
            segments.Add(samplePos);
        }

        /// <summary>
        /// Adds a turn point at the target's z, offset sideways by (z - destOffsetBase.z) / (1.73 *
        /// Sign), and then adds the target. For example, a target 1730 above destOffsetBase.z with
        /// Sign 1 gives x = 1000, so the last leg to the target runs purely along x.
        /// </summary>
        private void Quadrant2(Vector3 samplePos)
        {
            float originZ = samplePos.z;
            float originToBase = originZ - destOffsetBase.z;
            float scalar = 1.73f * Sign;
            float origObjXLength = originToBase / scalar;

            segments.Add(new Vector3(origObjXLength, 0f, originZ));
            segments.Add(samplePos);
        }

        /// <summary>
        /// Goes through a base point baseLegDist to the origin's side at destOffsetExtended's z,
        /// preceded by Quadrant2's turn point, and then to samplePos.
        /// </summary>
        private void Quadrant3(Vector3 samplePos)
        {
            Quadrant2(new Vector3(TransformUtilities.MilesToMeters(baseLegDist) * Sign, 0f, destOffsetExtended.z));
            segments.Add(samplePos);
        }

        /// <summary>
        /// Quadrant4 and Quadrant5 pass Quadrant3 a target baseLegDist to the side, at z 0 or at
        /// the origin's z respectively, and then append originWorking.
        /// </summary>
        private void Quadrant4()
        {
            var step = new Vector3(TransformUtilities.MilesToMeters(baseLegDist) * Sign, 0f, 0f);
            Quadrant3(step);
            segments.Add(originWorking);
        }

        private void Quadrant5(Vector3 samplePos)
        {
            samplePos = new Vector3(TransformUtilities.MilesToMeters(baseLegDist) * Sign, 0f, samplePos.z);
            Quadrant3(samplePos);
            segments.Add(originWorking);
        }

        /// <summary>
        /// The handler is subscribed only while the component is enabled, so a disabled generator
        /// stops answering path requests.
        /// </summary>
        private void OnEnable()
        {
            onReturnVectorPath.OnEvent += GenerateVectorPath;
        }

        private void OnDisable()
        {
            onReturnVectorPath.OnEvent -= GenerateVectorPath;
        }
    }
}
