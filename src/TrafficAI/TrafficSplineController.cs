/*
 * Drives a traffic aircraft along ground routes by building a Unity spline and advancing a shared
 * 0-to-1 parameter along it each tick. A route request (to a target, a runway or a gate) asks the
 * airport's path calculator for a readback, stores its point path and hold-shorts, and registers
 * the path with the airport reservation system. A spline generator then turns the stored path, a
 * pushback path or a runway line-up shape into a new spline container under the aircraft,
 * resetting progress to zero. The tick methods read that spline and splineLength, move progress by
 * speed times frame time, and write position and heading back to the aircraft. Only OnTickTaxi and
 * OnSplineIdle return early when no spline exists, so the other ticks need a generator to have run
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using Pathing;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace TrafficAI
{
    public class TrafficSplineController
    {
        #region Properties
        /// <summary>
        /// Source of the airport, taxi profile, debug hold flag, transform position and CommonData
        /// used throughout.
        /// </summary>
        private TrafficLogicController logicController;
        /// <summary>
        /// Controller passed in at construction; most ticks use it to store positions and compute
        /// desired speed, while CurrentSpeed and throttle are read through
        /// logicController.VelocityController instead.
        /// </summary>
        private AircraftVelocityController velocityController;
        /// <summary>
        /// Null until a route request runs; each request re-reads it from the current airport
        /// instance.
        /// </summary>
        public TaxiReservationSystem ReservationSystem { get; private set; }
        private Airport CurrentAirport => logicController.CurrentAirport;
        private TrafficTaxiProfile TaxiProfile => logicController.TaxiProfile;
        /// <summary>
        /// Every advancing tick turns this speed into spline progress, so a zero speed leaves the
        /// aircraft stationary on the spline.
        /// </summary>
        private float CurrentSpeed => logicController.VelocityController.CurrentSpeed;
        private AircraftVelocityController VelocityController => logicController.VelocityController;
        /// <summary>
        /// Replaced, not appended, by route requests; GenerateTaxiSplinePath builds knots from it
        /// and GeneratePushbackSpline passes it to the pushback calculator.
        /// </summary>
        public List<TaxiPoint> TaxiPath { get; private set; } = new();
        public List<RunwayHoldShort> RunwayHoldShorts { get; private set; } = new();
        /// <summary>
        /// GenerateTaxiOntoRunwaySpline uses this as the hold-short position and falls back to the
        /// aircraft's own position when it is null.
        /// </summary>
        public TaxiPoint RunwayHoldShortPoint { get; private set; }
        /// <summary>
        /// Set only by GenerateTaxiPathToRunway; GenerateTaxiOntoRunwaySpline uses it as the key
        /// into runwaysById.
        /// </summary>
        public string RunwayTargetId { get; private set; }
        /// <summary>
        /// True after a runway route and false after a target or gate route; OnTickLookAhead keeps
        /// its look-ahead on short paths only when this is true.
        /// </summary>
        public bool TaxiToRunway { get; private set; }
        private Aircraft aircraft;
        public SplineContainer SplinePath => splinePath;
        private SplineContainer splinePath;
        /// <summary>
        /// Metres used to turn travelled distance into spline parameter: the summed point-to-point
        /// length for taxi splines, the spline's own length for pushback, and a straight-line
        /// distance for the runway entry.
        /// </summary>
        private float splineLength;
        public float SplineLerpT => splineLerpT;
        /// <summary>
        /// Normalised progress shared by all ticks; every spline generator resets it to 0, and
        /// MoveTowards keeps it from passing the tick's target.
        /// </summary>
        private float splineLerpT = 0f;
        /// <summary>
        /// Smoothed look-ahead parameter; no generator resets it, so it eases toward the new
        /// position after a spline change.
        /// </summary>
        private float lookAheadT;
        private List<WorldPosition> pushbackPositions;
        /// <summary>
        /// Stop point set by GenerateTaxiOntoRunwaySpline and read by OnTickTaxiPositionAndHold.
        /// </summary>
        private WorldPosition taxiPositionAndHold;
        #endregion
        
        public TrafficSplineController(TrafficLogicController logicController, AircraftVelocityController velocityController, Aircraft aircraft)
        {
            this.logicController = logicController;
            this.velocityController = velocityController;
            this.aircraft = aircraft;
        }
        
        #region Editor Support
        public void SetRunwayHoldShortPos(TaxiPoint point) => RunwayHoldShortPoint = point;

        /// <summary>
        /// Walks TaxiPath from its second point, adding each point until the summed distance passes
        /// queryDist, so the point that crosses the limit is included and TaxiPath[0] never is.
        /// Returns null for fewer than two points. Example: points 10 m apart and queryDist 15 give
        /// 10 then 20 m, returning two points.
        /// </summary>
        public List<TaxiPoint> ReturnTaxiPathToDist(float queryDist)
        {
            if (TaxiPath.Count < 2) return null;
            List<TaxiPoint> pathSegment = new List<TaxiPoint>();
            float totalDist = 0;

            for (int i = 1; i < TaxiPath.Count; i++)
            {
                TaxiPoint p0 = TaxiPath[i];
                TaxiPoint p1 = TaxiPath[i - 1];

                float dist = Vector3.Distance(p0.Position, p1.Position);
                totalDist += dist;
                pathSegment.Add(p0);

                if (totalDist > queryDist) break;
            }
            return pathSegment;
        }
        #endregion
        
        #region TaxiPath
        /// <summary>
        /// Requests a route from the aircraft's position to targetPos with no runway id, passing
        /// issued crossings and the current forward vector. Returns with no state change if the
        /// airport has no pathing; otherwise TaxiPath and RunwayHoldShorts are overwritten even
        /// with empty lists, the path is reserved and TaxiToRunway is cleared.
        /// </summary>
        public void GenerateTaxiPathToTarget(Vector3 targetPos, TaxiDirection taxiDirection)
        {
            if (!CurrentAirport.airportInstance.Pathing) return;
            AirportPathing pathing = CurrentAirport.airportInstance.Pathing;
            Vector3 planePosition = aircraft.transform.position;
            TaxiReadback taxiReadback = pathing.PathCalculator.ReturnTaxiReadback(planePosition, targetPos,
                string.Empty, aircraft.RunwayIdCrossingsIssued.ToList(),taxiDirection, aircraft.transform.forward);
            aircraft.SetTaxiReadback(taxiReadback);
            // ToList gives TaxiPath its own list, separate from the readback's list.
            TaxiPath = taxiReadback.taxiPointPath.ToList();
            RunwayHoldShorts = taxiReadback.runwayHoldShorts.ToList();
            ReservationSystem = CurrentAirport.airportInstance.ReservationSystem;
            ReservationSystem.RegisterNewReservation(aircraft, TaxiPath);
            TaxiToRunway = false;
        }

        /// <summary>
        /// Unlike the target and gate requests, this keeps the previous TaxiPath and
        /// RunwayHoldShorts when the readback returns empty lists, and reserves only when
        /// pushReservation is set, in which case an empty readback re-registers the old path. It
        /// records the runway id and sets TaxiToRunway for look-ahead and line-up.
        /// </summary>
        public void GenerateTaxiPathToRunway(string runwayId, Vector3 targetPos, bool pushReservation)
        {
            const TaxiDirection taxiDirection = TaxiDirection.Outgoing;
            if (!CurrentAirport.airportInstance.Pathing) return;
            AirportPathing pathing = CurrentAirport.airportInstance.Pathing;
            Vector3 planePosition = aircraft.transform.position;
            TaxiReadback taxiReadback = pathing.PathCalculator.ReturnTaxiReadback(planePosition, targetPos,
                runwayId, aircraft.RunwayIdCrossingsIssued.ToList(), taxiDirection, aircraft.transform.forward);
            aircraft.SetTaxiReadback(taxiReadback);
            if (taxiReadback.taxiPointPath.Count > 0) TaxiPath = taxiReadback.taxiPointPath.ToList();
            if (taxiReadback.runwayHoldShorts.Count > 0) RunwayHoldShorts = taxiReadback.runwayHoldShorts.ToList();
            ReservationSystem = CurrentAirport.airportInstance.ReservationSystem;
            if (pushReservation) ReservationSystem.RegisterNewReservation(aircraft, TaxiPath);
            RunwayTargetId = runwayId;
            TaxiToRunway = true;
        }

        /// <summary>
        /// Requests an incoming route to the gate, then shifts the route's final point along the
        /// gate heading before storing, reserving and clearing TaxiToRunway.
        /// </summary>
        public void GenerateTaxiPathToGate(GateDetails gate)
        {
            const TaxiDirection taxiDirection = TaxiDirection.Incoming;
            if (!CurrentAirport.airportInstance.Pathing) return;
            AirportPathing pathing = CurrentAirport.airportInstance.Pathing;
            Vector3 planePosition = aircraft.transform.position;
            TaxiReadback taxiReadback = pathing.PathCalculator.ReturnTaxiReadback(planePosition, gate.Position,
                string.Empty, aircraft.RunwayIdCrossingsIssued.ToList(), taxiDirection, aircraft.transform.forward);
            Vector3 gateVector = gate.heading.ReturnVectorFromHeading();
            // ParkingOffsetX is scaled by 0.3048 (feet to metres) and subtracted from the gate
            // radius; e.g. radius 20 and offset 30 give 20 - 9.144 = 10.856 m along the heading,
            // applied on x and z only.
            float multi = gate.radius - aircraft.AircraftData.ParkingOffsetX * 0.3048f;
            Vector3 offset = gateVector * multi;
            List<TaxiPoint> taxiPoints = taxiReadback.taxiPointPath;
            // An empty readback path gets no offset, since there is no last point to shift.
            if (taxiPoints.Count > 0) taxiPoints[^1].AddBiasOffset(offset.x, offset.z);
            // The offset is applied before the path is copied into TaxiPath, so the stored path
            // ends at the shifted point.
            aircraft.SetTaxiReadback(taxiReadback);
            TaxiPath = taxiReadback.taxiPointPath.ToList();
            RunwayHoldShorts = taxiReadback.runwayHoldShorts.ToList();
            ReservationSystem = CurrentAirport.airportInstance.ReservationSystem;
            ReservationSystem.RegisterNewReservation(aircraft, TaxiPath);
            TaxiToRunway = false;
        }
        
        #endregion
        
        #region Autopilot

        /// <summary>
        /// Records the position at the current parameter, advances it toward 1, chooses a speed
        /// from the curvature at the new parameter (zero when holding), sets throttle, then places
        /// the aircraft and sets both headings from the spline tangent. speedModifier scales only
        /// the curvature-derived speed.
        /// </summary>
        public void OnTickTaxi(bool holdPosition, float speedModifier = 1)
        {
            if (splinePath == null) return;

            // Read the local position and tangent of the spline
            splinePath.Evaluate(splineLerpT, out float3 localPosition, out float3 localTangent, out float3 _);

            // Store the position
            velocityController.StoreLastPosition(localPosition);

            // Advances by a quarter of the distance CurrentSpeed covers this frame; e.g. speed 8,
            // deltaTime 0.02 and splineLength 400 give 0.04 m, a parameter step of 0.0001.
            float metersInCurrentFixedStepFrame = Time.deltaTime * CurrentSpeed * 0.25f;
            // With splineLength zero and a nonzero step the division is infinite, and MoveTowards
            // jumps straight to 1.
            splineLerpT = Mathf.MoveTowards(splineLerpT, 1, metersInCurrentFixedStepFrame / splineLength);

            // Curvature is read from the container's first spline at the already advanced
            // parameter.
            float curveRatio = SplineUtility.EvaluateCurvature(splinePath[0], splineLerpT);
            float desiredSpeed = holdPosition ? 0 : velocityController.ReturnDesiredSpeedFromCurvatureRatio(curveRatio) * speedModifier;
            velocityController.CalculateTaxiVelocity(desiredSpeed, true);

            // Throttle runs from 0.3 on a straight (curveRatio 0) down to 0.1 at curveRatio 1,
            // e.g. 0.2 at 0.5; Mathf.Lerp clamps, so larger curvature stays at 0.1, and holding
            // uses 0.1.
            float curveScale = holdPosition ? 0.1f : Mathf.Lerp(0.1f, 0.3f, 1 - curveRatio);
            VelocityController.SetThrottleNormalized(curveScale);

            // Set our positions
            splinePath.Evaluate(splineLerpT, out localPosition, out localTangent, out float3 _);
            aircraft.transform.position = localPosition;

            // The heading comes from the tangent direction, and the same value is written as both
            // true and magnetic heading.
            float finalHeading = PositionUtilities.ReturnHeadingFromVector(Quaternion.LookRotation(localTangent, Vector3.up) * Vector3.forward, 0);
            aircraft.AircraftData.SetHeadingTrue(finalHeading);
            aircraft.AircraftData.SetHeadingMagnetic(finalHeading);
        }
        
        /// <summary>
        /// Sets heading from the reversed tangent before moving, so the aircraft faces against its
        /// direction of travel. Speed is PushbackMaxSpeed scaled by PushbackSpeedCurve at the
        /// current parameter, forced to zero by the debug hold. Returns true once the parameter
        /// reaches 0.9.
        /// </summary>
        public bool OnTickPushback()
        {
            splinePath.Evaluate(splineLerpT, out float3 localPosition, out float3 localTangent, out float3 _);
            velocityController.StoreLastPosition(localPosition);
            RotateToTangentInverted(localTangent);
            
            float speedNormalized = TaxiProfile.PushbackSpeedCurve.Evaluate(splineLerpT);
            float desiredSpeed = Mathf.Lerp(0f,TaxiProfile.PushbackMaxSpeed, speedNormalized);
            if (logicController.DebugHoldAircraft) desiredSpeed = 0f;
            VelocityController.CalculateTaxiVelocity(desiredSpeed, false);

            float metersInCurrentFixedStepFrame = Time.deltaTime * CurrentSpeed * 0.25f;
            // Pushback progress targets 0.9 rather than the spline's end.
            splineLerpT = Mathf.MoveTowards(splineLerpT, 0.9f, metersInCurrentFixedStepFrame / splineLength);
            
            splinePath.Evaluate(splineLerpT, out localPosition, out localTangent, out float3 _);
            aircraft.transform.position = localPosition;
            // MoveTowards stops exactly at 0.9, so reaching it is the completion signal.
            return splineLerpT >= 0.9f;
        }
        
        /// <summary>
        /// Drives the aircraft toward the runway stop point: within 1.5 m of taxiPositionAndHold
        /// desired speed is zero and throttle 0.1, otherwise the curvature speed and a flat 0.3.
        /// The parameter still advances by CurrentSpeed, so the aircraft moves until its speed has
        /// decayed. Needs GenerateTaxiOntoRunwaySpline to have run first.
        /// </summary>
        public void OnTickTaxiPositionAndHold()
        {
            splinePath.Evaluate(splineLerpT, out float3 localPosition, out float3 localTangent, out float3 _);
            velocityController.StoreLastPosition(localPosition);
            
            // The in-position test uses logicController's transform rather than the spline
            // position.
            bool isInPosition = Vector3.Distance(logicController.transform.position, taxiPositionAndHold.Position) < 1.5f; 
            float curveRatio = SplineUtility.EvaluateCurvature(splinePath.Spline, splineLerpT);
            float desiredSpeed = isInPosition ? 0 : velocityController.ReturnDesiredSpeedFromCurvatureRatio(curveRatio);
            velocityController.CalculateTaxiVelocity(desiredSpeed, true);
            
            float curveScale = isInPosition ? 0.1f : 0.3f;
            logicController.VelocityController.SetThrottleNormalized(curveScale);

            float metersInCurrentFixedStepFrame = Time.deltaTime * CurrentSpeed * 0.25f;
            splineLerpT = Mathf.MoveTowards(splineLerpT, 1, metersInCurrentFixedStepFrame / splineLength);
            
            splinePath.Evaluate(splineLerpT, out localPosition, out localTangent, out float3 _);
            aircraft.transform.position = localPosition;
            RotateToTangent(localTangent);
        }
        
        /// <summary>
        /// Pins the aircraft at the current parameter without advancing it or changing heading.
        /// </summary>
        public void OnTickThrottleUp()
        {
            splinePath.Evaluate(splineLerpT, out float3 localPosition, out float3 localTangent, out float3 _);
            velocityController.StoreLastPosition(localPosition);
            aircraft.transform.position = localPosition;
        }

        /// <summary>
        /// Eases a look-ahead point ahead of the aircraft and reports it to logicController as well
        /// as returning it.
        /// </summary>
        public Vector3 OnTickLookAhead()
        {
            // Look-ahead is dropped to zero on a non-runway path of two or fewer points; otherwise
            // the profile value applies.
            float lookAheadDistance = !TaxiToRunway && TaxiPath.Count <= 2 ? 0 : TaxiProfile.TaxiLookAheadDistance; 
            float metersInCurrentFixedStepFrame = CurrentSpeed * lookAheadDistance;
            // The target is CurrentSpeed times the profile value in metres ahead; e.g. speed 4 and
            // 1.5 put it 6 m ahead.
            float nextTarget = splineLerpT + (metersInCurrentFixedStepFrame / splineLength);
            // Each call closes a deltaTime fraction of the gap; e.g. from 0.2 toward 0.3 with
            // deltaTime 0.02 gives 0.202.
            lookAheadT = Mathf.Lerp(lookAheadT, nextTarget, Time.deltaTime);
            
            splinePath.Evaluate(lookAheadT, out float3 localPosition, out float3 _, out float3 _);
            logicController.SetLookAheadPosition(localPosition);
            return new Vector3(localPosition.x, localPosition.y, localPosition.z);
        }

        /// <summary>
        /// Holds the aircraft at the current parameter without advancing; does nothing when no
        /// spline exists.
        /// </summary>
        public void OnSplineIdle()
        {
            if (splinePath == null) return;
            splinePath.Evaluate(splineLerpT, out float3 localPosition, out float3 _, out float3 _);
            velocityController.StoreLastPosition(localPosition);
            aircraft.transform.position = localPosition;
        }
        #endregion

        #region Spline
        /// <summary>
        /// Thins TaxiPath into knots and builds a taxi spline whose first knot is the aircraft's
        /// current position and heading. When no knots result, it pushes the Parked state and
        /// returns without setting splinePath.
        /// </summary>
        public void GenerateTaxiSplinePath()
        {
            // Holds the bulked out naive path
            List<Vector3> naivePath = new();
            // Distance since the last kept point; it resets whenever a point is kept, so points
            // are spaced at least 3 m apart before the final stretch.
            float distAccumulation = 0f;
            
            // Make the spline
            splineLength = 0f;
            {
                for (int i = 1; i < TaxiPath.Count; i++)
                {
                    Vector3 nodePos = TaxiPath[i - 1].Position;
                    Vector3 elementPos = TaxiPath[i].Position;

                    float dist = Vector3.Distance(nodePos, elementPos);
                    distAccumulation += dist;
                    splineLength += dist;

                    // Add it to our path
                    if (distAccumulation >= 3 || i >= TaxiPath.Count - 2)
                    {
                        distAccumulation = 0;
                        naivePath.Add(nodePos);

                        // Add our last node
                        if (i == TaxiPath.Count - 1)
                        {
                            naivePath.Add(elementPos);
                        }
                    }
                }
            }

            GameObject containerObject = new GameObject("Spline_" + aircraft.FlightPlan.planCallsign + "-" +  aircraft.AircraftData.IcaoType);
            containerObject.transform.SetParent(aircraft.SplineHolder);
            containerObject.transform.localPosition = Vector3.zero;
            SplineContainer newSplineContainer = containerObject.AddComponent<SplineContainer>();
            FlightSplineUpdater splineUpdater = containerObject.AddComponent<FlightSplineUpdater>();
            splineUpdater.Sync(logicController.CommonData, newSplineContainer, TaxiDirection.Outgoing);
            // Knots are written into the container's first spline.
            Spline spline = newSplineContainer[0];
            int knotCount = naivePath.Count;
            
            // Avoid making empty splines
            if (knotCount == 0)
            {
                logicController.PushFlightState(FlightState.Parked);
                return;
            }
                
            // naivePath[0] is never used: knot 0 is replaced by the aircraft's position, flattened
            // to y=0 like every knot.
            BezierKnot[] knots = new BezierKnot[knotCount];
            var rotation = Quaternion.LookRotation(PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue), Vector3.up);
            Vector3 playerPos = logicController.transform.position;
            knots[0] = new BezierKnot(new float3(playerPos.x, 0, playerPos.z));
            knots[0].Rotation = rotation;
            // Knot tangents are in the knot's rotated space, so this points one unit along the
            // current true heading.
            knots[0].TangentOut = new float3(0, 0, 1);

            for (int i = 1; i < knotCount; i++)
            {
                Vector3 p = naivePath[i];
                knots[i] = new BezierKnot(new float3(p.x, 0, p.z));
            }
            
            spline.Knots = knots;
            
            // Knot 0 is Continuous so its hand-set heading tangent is kept; the rest are
            // AutoSmooth, with tangents derived from their neighbours.
            for (var i = 0; i < knots.Length; i++)
            {
                if (i == 0)
                {
                    spline.SetTangentMode(0, TangentMode.Continuous);
                }
                else
                {
                    spline.SetTangentMode(i, TangentMode.AutoSmooth);
                }
            }

            // Progress restarts at 0 on the new container; splineLength holds the summed TaxiPath
            // length rather than the spline's own length.
            splineLerpT = 0;
            splinePath = newSplineContainer;
            var flightSplineState = splinePath.GetComponent<FlightSplineUpdater>();
            if (flightSplineState) flightSplineState.Initialize();
        }

        /// <summary>
        /// Builds a pushback spline from the calculator's positions, flattened to y=0. Returns
        /// (false, null) with no airport, no pathing or a null result; otherwise (true, positions).
        /// knots[^3] needs at least three positions, or it throws IndexOutOfRangeException.
        /// </summary>
        public (bool, List<WorldPosition>) GeneratePushbackSpline()
        {
            if (CurrentAirport == null) return (false, null);
            if (!CurrentAirport.airportInstance.Pathing) return (false, null);
            var taxiCalculator = CurrentAirport.airportInstance.Pathing.PathCalculator;
            pushbackPositions = taxiCalculator.CalculatePushbackPath(TaxiPath, aircraft);
            if (pushbackPositions == null) return (false, null);

            GameObject containerObject = new GameObject("Spline_" + aircraft.FlightPlan.planCallsign + "-" +  aircraft.AircraftData.IcaoType);
            containerObject.transform.SetParent(aircraft.SplineHolder);
            containerObject.transform.localPosition = Vector3.zero;
            SplineContainer newSplineContainer = containerObject.AddComponent<SplineContainer>();
            FlightSplineUpdater splineUpdater = containerObject.AddComponent<FlightSplineUpdater>();
            splineUpdater.Sync(logicController.CommonData, newSplineContainer, TaxiDirection.Outgoing);
            
            Spline spline = newSplineContainer[0];
            int knotCount = pushbackPositions.Count;
            BezierKnot[] knots = new BezierKnot[knotCount];
            
            for (int i = 0; i < knotCount; i++)
            {
                Vector3 p = pushbackPositions[i].Position;
                knots[i] = new BezierKnot(new float3(p.x, 0, p.z));
            }
            
            // The second-to-last knot is turned to face from the third-to-last toward the last,
            // with both tangents 2 units along that facing.
            float3 forwardPosition = knots[^1].Position;
            BezierKnot backPosKnot = knots[^2];
            float3 previousPosition = knots[^3].Position;
            quaternion rot0 = quaternion.LookRotation(forwardPosition - previousPosition, new float3(0, 2, 0));
            backPosKnot.TangentIn = backPosKnot.TangentOut = new float3(0, 0, 2);
            backPosKnot.Rotation = rot0;
            
            spline.Knots = knots;
            // The second-to-last knot is set back after the mode changes, so the AutoSmooth pass
            // does not replace its hand-set tangents and rotation.
            spline.SetTangentMode(TangentMode.AutoSmooth);
            spline.SetTangentMode(knotCount - 2, TangentMode.Continuous);
            spline.SetTangentMode(knotCount - 1, TangentMode.Linear);
            spline.SetKnot(knotCount - 2, backPosKnot);
            splinePath = newSplineContainer;
            splineLerpT = 0f;
            // Unlike the taxi spline, progress here is measured against the spline's actual
            // length.
            splineLength = spline.GetLength();
            var flightSplineState = splinePath.GetComponent<FlightSplineUpdater>();
            if (flightSplineState) flightSplineState.Initialize();

            return (true, pushbackPositions);
        }
        
        /// <summary>
        /// Builds a three-knot line-up spline: from the aircraft, through an entry point, to 8 m
        /// down the centreline past the hold-short's projection. It uses the closest airport rather
        /// than CurrentAirport and needs RunwayTargetId from a runway request; without pathing it
        /// returns with no change.
        /// </summary>
        public void GenerateTaxiOntoRunwaySpline()
        {
            Airport closestAirport = aircraft.ReturnClosestAirport();
            if (!closestAirport.airportInstance.Pathing) return;
            
            var runwayHoldShortWorldPos = logicController.transform.position;
            var runwayHoldShortPos = RunwayHoldShortPoint != null ? RunwayHoldShortPoint.Position : runwayHoldShortWorldPos;
            RunwayDetails runway = closestAirport.runwaysById[RunwayTargetId];
            Vector3 rwyStartPos = runway.ReturnStartPos(logicController.PlayerData, aircraft.AircraftStateFlags.assignedExtendedThreshold);
            Vector3 rwyEndPos = runway.ReturnEndPos(logicController.PlayerData);
            Vector3 rwyVector = (rwyEndPos - rwyStartPos).normalized;
            // The runway line is projected from the hold-short point here and from the aircraft's
            // own position on the next line.
            Vector3 planeCenterRunway = TransformUtilities.PointAlongPath(rwyStartPos, rwyEndPos, runwayHoldShortPos);
            Vector3 playerCenterRunway = TransformUtilities.PointAlongPath(rwyStartPos, rwyEndPos, runwayHoldShortWorldPos); 
            
            // Define our path
            Vector3 rwyInitialEnterPos = Vector3.Lerp(runwayHoldShortPos, planeCenterRunway, 0.75f) + rwyVector * 1.5f;
            // The entry point sits 75% of the way from hold-short to centreline plus 1.5 m down
            // the runway; e.g. 40 m from the centreline gives 30 m across and 1.5 m along.
            Vector3 fullMoveUpPos = planeCenterRunway + rwyVector * 8f;
            Vector3 taxiStopPos = planeCenterRunway + rwyVector * 8.25f; // Our actual stop point is a bit further than here

            // Calculate our taxi target heading
            Vector3 targetHeadingVector = (fullMoveUpPos - runwayHoldShortPos).normalized;
            
            // Figure out our line up heading 
            var backwardsRotation = Quaternion.LookRotation(rwyVector, Vector3.up);
            var playerTakeoffRotation = Quaternion.LookRotation(aircraft.AircraftData.HeadingTrue.ReturnVectorFromHeading(), Vector3.up);
            
            // The entry knot faces from hold-short toward the 8 m point, and the last knot faces
            // along the runway's start-to-end vector.
            var targetHeading = Quaternion.LookRotation(targetHeadingVector, Vector3.up);
            GameObject containerObject = new GameObject("Spline_" + aircraft.FlightPlan.planCallsign + "-" +  aircraft.AircraftData.IcaoType);
            containerObject.transform.SetParent(aircraft.SplineHolder);
            containerObject.transform.localPosition = Vector3.zero;
            SplineContainer newSplineContainer = containerObject.AddComponent<SplineContainer>();
            FlightSplineUpdater splineUpdater = containerObject.AddComponent<FlightSplineUpdater>();
            splineUpdater.Sync(logicController.CommonData, newSplineContainer, TaxiDirection.Outgoing);
            
            Spline spline = newSplineContainer[0];
            // The first knot's out-tangent is half the aircraft-to-centreline distance, e.g. 20
            // for 40 m, along the current heading.
            spline.Knots = new List<BezierKnot>
            {
                new(new Unity.Mathematics.float3(runwayHoldShortWorldPos.x, 0, runwayHoldShortWorldPos.z), float3.zero, new Unity.Mathematics.float3(0, 0, 2)) // Start position
                {
                    Rotation = playerTakeoffRotation,
                    TangentOut = math.forward() * math.distance(new float3(runwayHoldShortWorldPos.x, 0, runwayHoldShortWorldPos.z), playerCenterRunway) * 0.5f
                },
                new(new Unity.Mathematics.float3(rwyInitialEnterPos.x, 0, rwyInitialEnterPos.z), new Unity.Mathematics.float3(0, 0, 2), new Unity.Mathematics.float3(0, 0, 3)){Rotation = targetHeading},
                new(new Unity.Mathematics.float3(fullMoveUpPos.x, 0, fullMoveUpPos.z), new Unity.Mathematics.float3(0, 0, -2.5f), new Unity.Mathematics.float3(0, 0, 5)){Rotation = backwardsRotation},
            };
            spline.SetTangentMode(TangentMode.Continuous);
            // The length is straight-line hold-short to 8 m point, not the curve's arc, so
            // per-tick progress only approximates metres.
            splineLength = Vector3.Distance(runwayHoldShortPos, fullMoveUpPos);
            splinePath = newSplineContainer;
            splineLerpT = 0;

            taxiPositionAndHold = new WorldPosition(taxiStopPos, logicController.PlayerData);
            var flightSplineState = splinePath.GetComponent<FlightSplineUpdater>();
            if (flightSplineState) flightSplineState.Initialize();
        }

        /// <summary>
        /// Faces the aircraft against the tangent for pushback; both true and magnetic heading get
        /// the same value.
        /// </summary>
        private void RotateToTangentInverted(Vector3 tangent)
        {
            float finalHeading = PositionUtilities.ReturnHeadingFromVector(Quaternion.LookRotation(-tangent, Vector3.up) * Vector3.forward, 0);
            aircraft.AircraftData.SetHeadingTrue(finalHeading);
            aircraft.AircraftData.SetHeadingMagnetic(finalHeading);
        }
        
        private void RotateToTangent(Vector3 tangent)
        {
            float finalHeading = PositionUtilities.ReturnHeadingFromVector(Quaternion.LookRotation(tangent, Vector3.up) * Vector3.forward, 0);
            aircraft.AircraftData.SetHeadingTrue(finalHeading);
            aircraft.AircraftData.SetHeadingMagnetic(finalHeading);
        }
        
        /// <summary>
        /// Hands the current container's object to logicController for destruction; splinePath
        /// itself is not cleared here. Unity's null check treats an already destroyed container as
        /// absent.
        /// </summary>
        public void DestroySpline()
        {
            if (!splinePath) return;
            logicController.DestroyObjects(new List<GameObject>{splinePath.gameObject});
        }
        #endregion
    }
}
