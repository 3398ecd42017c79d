/*
 * Builds the 3D flight path an aircraft follows, as a Unity spline with per-knot speed, pitch,
 * bank and travel-time data attached. GenerateWaypoints gathers the ground and air points:
 * takeoff, en-route waypoints or the go-around route, landing, and the runway turnoff. It then
 * prunes, altitude-limits and straightens them. GenerateSpline turns the resulting FlightPoint
 * list into knots on the container's first spline through CreateSpline. For a normal flight it
 * drops knots the aircraft has already passed and adds a knot at the aircraft itself. Metre values
 * are multiplied by 0.1 throughout, so altitudes, distances and speeds share one scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;


public static class FlightSplineGenerator
{
   #region Public Classes
   
   /// <summary>
   /// Result of GenerateFlightSpline: the container holding the built spline, plus the waypoint ids
   /// it was built from.
   /// </summary>
   public struct FlightSplineData
   {
      /// <summary>
      /// Names of the waypoints in order, taken from the go-around route or the complete path; they
      /// are what staleness is later judged against.
      /// </summary>
      public string[] waypointIds;
      public SplineContainer container;
   }
   
   /// <summary>
   /// How CreateSpline orients a Continuous knot: In follows the incoming leg, Out follows the
   /// outgoing leg, and Custom uses CustomTangent. None is handled the same as Out.
   /// </summary>
   public enum TangentAlignment
   {
      None,
      In,
      Out,
      Custom
   }
   
   /// <summary>
   /// One knot before it becomes spline data; Position and Altitude give its location, and
   /// Performance supplies the speed, pitch and bank stored at its index.
   /// </summary>
   public class FlightPoint
   {
      /// <summary>
      /// Horizontal location; the knot is placed at Position plus Altitude straight up.
      /// </summary>
      public Vector3 Position;
      /// <summary>
      /// Height in the 0.1-scaled metre units, added on top of Position; LimitAltitudes may lower
      /// or raise it.
      /// </summary>
      public float Altitude;
      public AircraftPerformanceProcessor.Performance Performance;
      public TangentMode TangentMode = TangentMode.AutoSmooth;
      public TangentAlignment TangentAlignment = TangentAlignment.None;
      /// <summary>
      /// Fixed points are never removed by PrunePoints; pruning also fixes the neighbours of each
      /// point it removes.
      /// </summary>
      public bool IsFixed = false;
      /// <summary>
      /// GenerateSpline anchors the landing pitch profile at the first point flagged this way.
      /// </summary>
      public bool IsTouchdownPoint = false;
      public Vector3 CustomTangent = new Vector3();
      /// <summary>
      /// Only read when TangentMode is AutoSmooth, as the auto-smooth tension for this knot.
      /// </summary>
      public float Tension;
   }

   #endregion


   #region Public Members
   
   /// <summary>
   /// Builds the spline for a live aircraft. It reads position, altitude and CG height from the
   /// aircraft and fills a fresh container for the given direction. It then records the waypoint
   /// ids used, so that IsPathStale can compare them against the plan later.
   /// </summary>
   public static FlightSplineData GenerateFlightSpline(
      Aircraft aircraft,
      Pathing.TaxiDirection flightDirection,
      bool generateGoAround = false)
   {
      SplineContainer container = aircraft.GetNewSpline(flightDirection);

      Vector3 position = aircraft.WorldPosition.Position;
      // Feet to metres, then the 0.1 scale; e.g. 10,000 ft gives 3048 m, which becomes 304.8 units
      // above the aircraft's position.
      float altitude = (float)TransformUtilities.FeetToMeters(aircraft.AircraftData.Altitude) * 0.1f;
      float altitudeCG = (float)TransformUtilities.FeetToMeters(aircraft.AircraftData.CGHeightFeet) * 0.1f;

      if (generateGoAround)
      {
         GenerateGoAroundSpline(container, aircraft.FlightPlan, aircraft.CommonData, 
            aircraft.AircraftPerformanceData, position, altitude, altitudeCG, aircraft.AircraftStateFlags);
      }
      else
      {
         GenerateFlightSpline(container, aircraft.FlightPlan, aircraft.CommonData, 
            aircraft.AircraftPerformanceData, position, altitude, altitudeCG, aircraft.AircraftStateFlags);
      }
      
      // The ids must match the route the spline was built from: the go-around waypoints for a
      // go-around, otherwise the complete path.
      var data = new FlightSplineData
      {
         container = container,
         waypointIds = generateGoAround 
            ? aircraft.FlightPlan.goAround.Waypoints.Select(w => w.nameId).ToArray()
            : aircraft.FlightPlan.ReturnCompletePath().Waypoints.Select(w => w.nameId).ToArray()
      };
      
      // The updater is initialised only after the knots and data exist, so it sees the finished
      // spline; containers without one are just returned.
      var updater = container.GetComponent<FlightSplineUpdater>();
      if (updater)
      {
         updater.Initialize();
      }
      
      return data;
   }
   
   /// <summary>
   /// Rebuilds the container from the go-around route plus the landing and turnoff points. Knots
   /// behind the aircraft are kept (no culling), but a knot at the aircraft is still prepended.
   /// </summary>
   public static void GenerateGoAroundSpline(
      SplineContainer container, 
      FlightPlan flightPlan, 
      CommonData commonData, 
      AircraftPerformance.AircraftPerformanceData performanceData, 
      Vector3 position, 
      float altitude, 
      float altitudeCG,
      AircraftStateFlags aircraftStateFlags = null)
   {
      List<FlightPoint> flightPoints = GenerateWaypoints(flightPlan, commonData, altitudeCG, performanceData, aircraftStateFlags, true);
      // With nothing to follow, the container is left exactly as it was.
      if (flightPoints.Count <= 0)
      {
         return;
      }

      GenerateSpline(container, flightPoints,
         position + Vector3.up * altitude, commonData, false);
   }

   /// <summary>
   /// Same as the go-around build but from takeoff and the full path, and with culling so the
   /// spline starts at the aircraft rather than at the runway.
   /// </summary>
   public static void GenerateFlightSpline(
      SplineContainer container, 
      FlightPlan flightPlan, 
      CommonData commonData, 
      AircraftPerformance.AircraftPerformanceData performanceData, 
      Vector3 position, 
      float altitude, 
      float altitudeCG,
      AircraftStateFlags aircraftStateFlags = null)
   {
      List<FlightPoint> flightPoints = GenerateWaypoints(flightPlan, commonData, altitudeCG, performanceData, aircraftStateFlags);
      if (flightPoints.Count <= 0)
      {
         return;
      }

      GenerateSpline(container, flightPoints,
         position + Vector3.up * altitude, commonData, true);
   }

   /// <summary>
   /// Reports whether the plan's complete path no longer matches the ids the spline was built from;
   /// any change in count, order or name counts as stale.
   /// </summary>
   public static bool IsPathStale(FlightSpline spline, Aircraft aircraft)
   {
      // While going around, or once the go-around state is entered, the spline is never treated as
      // stale, so it is not rebuilt from the normal path.
      if (aircraft.AircraftStateFlags.isGoingAround) { return false; }
      if (aircraft.AircraftStateFlags.enteredGoAroundState) { return false; }

      var path = aircraft.FlightPlan.ReturnCompletePath().Waypoints;
      // A count difference settles it without comparing names.
      if (spline.WaypointIDs.Count != path.Count)
      {
         return true;
      }

      for (int i = 0; i < path.Count; i++)
      {
         if (spline.WaypointIDs[i] != path[i].nameId)
         {
            return true;
         }
      }

      return false;
   }
   
   #endregion


   #region Private Members

   /// <summary>
   /// Assembles the raw point list for either a normal flight or a go-around, then cleans it up.
   /// Landing and turnoff points are appended in both cases. The turnoff step also sets
   /// aircraftStateFlags.destroyAtRunwayTurnoff according to whether any exit points were produced.
   /// </summary>
   private static List<FlightPoint> GenerateWaypoints(FlightPlan flightPlan, 
      CommonData commonData, float aircraftCGOffset, 
      AircraftPerformance.AircraftPerformanceData performanceData,
      AircraftStateFlags aircraftStateFlags,
      bool generateGoAround = false)
   {
      // The cruise level is parsed from text and scaled like the point altitudes, so
      // StraightenCruise can compare the two directly.
      float cruiseAlt = float.Parse(flightPlan.planCruiseLevelFeet);
      cruiseAlt = (float)TransformUtilities.FeetToMeters(cruiseAlt) * 0.1f;
      AircraftPerformanceProcessor performance = new AircraftPerformanceProcessor(performanceData, cruiseAlt);
      
      List<FlightPoint> FlightPoints = new List<FlightPoint>();
      // For a normal flight, takeoff points come first and en-route points follow; a go-around
      // replaces both with the go-around route.
      if(!generateGoAround)
         FlightPoints.AddRange(GenerateTakeoffPoints(flightPlan, commonData, aircraftStateFlags, performance, aircraftCGOffset, aircraftStateFlags.assignedExtendedThreshold));
      if(!generateGoAround)
         FlightPoints.AddRange(GenerateFromPath(flightPlan, performance, commonData, aircraftStateFlags.assignedExtendedThreshold));
      if(generateGoAround)
         FlightPoints.AddRange(GenerateFromGoAround(flightPlan, performance, commonData, aircraftStateFlags.assignedExtendedThreshold));
      // Landing points are added for both flight kinds and are empty when no destination runway or
      // airport is set.
      FlightPoints.AddRange(GenerateLandingPoints(flightPlan, commonData, performance, aircraftCGOffset));

      if (!string.IsNullOrEmpty(flightPlan.planDestRunway))
      {
         // Without a gate yet, a gate is requested from the destination airport's gate controller
         // and the exit is routed to it. This happens only when that airport has a live instance;
         // otherwise nothing is appended and the flag is left alone.
         if (!aircraftStateFlags.gateAssignmentComplete)
         {
            Airport airport = commonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao];
            if (airport.airportInstance != null)
            {
               var gateDetails = airport.airportInstance.GateController.ReturnGateByPositionTraffic(commonData,
                  flightPlan.TrafficDestinationParkPosition, performanceData.isGA);
               // The turnoff starts from the last point so far, which is normally the landing roll
               // end.
               var runwayExitPoints = GenerateRunwayTurnoff(flightPlan, FlightPoints[^1].Position, commonData,
                  aircraftStateFlags, gateDetails);
               if (runwayExitPoints.Count() > 0)
               {
                  // When exit points exist the aircraft stays after landing; an empty turnoff sets
                  // the flag so it is removed at the turnoff instead.
                  aircraftStateFlags.destroyAtRunwayTurnoff = false;
                  FlightPoints.AddRange(runwayExitPoints);
               }
               else
               {
                  aircraftStateFlags.destroyAtRunwayTurnoff = true;
               }
            }
         }
         else
         {
            var runwayExitPoints = GenerateRunwayTurnoff(flightPlan, FlightPoints[^1].Position, commonData,
               aircraftStateFlags);
            if (runwayExitPoints.Count() > 0)
            {
               aircraftStateFlags.destroyAtRunwayTurnoff = false;
               FlightPoints.AddRange(runwayExitPoints);
            }
            else
            {
               aircraftStateFlags.destroyAtRunwayTurnoff = true;
            }
         }
      }

      // Order matters: pruning first lets LimitAltitudes measure distances between the surviving
      // neighbours. StraightenCruise runs last, so it judges cruise by the already-limited
      // altitudes.
      PrunePoints(FlightPoints);
      LimitAltitudes(FlightPoints);
      StraightenCruise(FlightPoints, cruiseAlt);

      return FlightPoints;
   }

   /// <summary>
   /// Converts the turnoff generator's positions into fixed ground points at airport elevation,
   /// with speed taken from tangentDefaultLength. It then reshapes the start so the spline leaves
   /// the runway along its centreline.
   /// </summary>
   private static IEnumerable<FlightPoint> GenerateRunwayTurnoff(
      FlightPlan flightPlan,
      Vector3 position,
      CommonData commonData, 
      AircraftStateFlags aircraftStateFlags,
      GateDetails futureGate = null)
   {
      Airport airport = commonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao];
      float elevation = (float)TransformUtilities.FeetToMeters(airport.elevationFeet) * 0.1f;
      // Uses the gate-aware generator when a target gate is given, otherwise the one driven by the
      // aircraft's state flags.
      List<FlightPoint> points = (futureGate == null 
         ? RunwayTurnoffGenerator.Generate(flightPlan, position, commonData, aircraftStateFlags) 
         : RunwayTurnoffGenerator.Generate(flightPlan, position, commonData, futureGate))
         .Select(p => new FlightPoint
         {
            Position = p.Position,
            Altitude = elevation,
            IsFixed = true,
            Tension = 1,
            Performance = new AircraftPerformanceProcessor.Performance
            {
               verticalSpeed = 0,
               maxBank = 0,
               maxPitch = 0,
               horizontalSpeed = tangentDefaultLength
            }
         }).ToList();

      if (points.Count > 0)
      {
         string runway = flightPlan.planDestRunway;
         Pathing.RunwayPath runwayPath = airport.airportInstance.Pathing.ReturnRunwayPathById(runway);
         var startEndPoints = runwayPath.ReturnStartEndPoints(runway, true);
         
         // Unit vector from the second returned runway end point towards the first.
         Vector3 directionVector = (startEndPoints[0] - startEndPoints[1]).normalized;

         Vector3 firstPos = points[0].Position;
         // 1. Snap to runway
         Vector3 snappedFirstPos = TransformUtilities.PointAlongPath(startEndPoints[0], startEndPoints[1], points[0].Position) + directionVector * 7f;
         points[0].Position = snappedFirstPos;
         // The snapped point becomes a straight, linear knot at minimumSpeed, aligned with the
         // incoming runway leg.
         points[0].Performance.horizontalSpeed = minimumSpeed;
         points[0].TangentMode = TangentMode.Linear;
         points[0].TangentAlignment = TangentAlignment.In;

         FlightPoint flightPoint = new FlightPoint
         {
            Position = firstPos,
            Altitude = elevation,
            Performance = { horizontalSpeed = minimumSpeed },
            TangentMode = TangentMode.AutoSmooth,
            TangentAlignment = TangentAlignment.In,
         };
         
         // The original first exit position is reinserted right after the snapped point as a
         // smooth knot, so the path still passes through it when it turns off the runway.
         points.Insert(1, flightPoint);
      }
      
      return points;
   }
   
   /// <summary>
   /// Builds the spline from the points, then, if the aircraft lies on it, rebuilds it with a knot
   /// at the aircraft. Each knot's performance values are written as named float data along with
   /// the landing pitch and travel time.
   /// </summary>
   private static void GenerateSpline(
      SplineContainer container, List<FlightPoint> points, 
      Vector3 position, CommonData commonData, bool cullSpline)
   {
      Spline spline = CreateSpline(container, points);

      // Finds the closest spot on the first-pass spline to the aircraft, as a normalised position,
      // using resolution 4 and 2 refinement iterations.
      spline.GetNearestPoint(position, out float3 result, 
         out float pathIndexResult, 4, 2);

      // Converts that position to a fractional knot index; e.g. 2.4 means the aircraft is between
      // knots 2 and 3.
      float indexResult =
         SplineUtility.ConvertIndexUnit(spline, pathIndexResult, PathIndexUnit.Normalized, PathIndexUnit.Knot);
      if (indexResult > -1)
      {
         if (cullSpline)
         {
            // Culling drops every knot at or before the aircraft. For index 2.4, (int)2.4 + 1 = 3
            // knots are removed; if that would remove all, one knot is kept so points[0] exists.
            if (indexResult + 1 < points.Count)
            {
               points.RemoveRange(0, (int)indexResult + 1);
            }
            else
            {
               points.RemoveRange(0, points.Count - 1);
            }
         }

         // Create new point at position
         FlightPoint oldFront = points[0];
         // The new first knot sits at the aircraft, inherits the next knot's performance and keeps
         // the direction the first-pass spline had there. The height goes into Altitude with the
         // horizontal Y set to 0, so the knot lands at the aircraft's height.
         FlightPoint AircraftPoint = new FlightPoint
         {
            Performance = oldFront.Performance,
            Position = new Vector3(position.x, 0, position.z),
            Altitude = position.y,
            TangentMode = TangentMode.Continuous,
            TangentAlignment = TangentAlignment.Custom,
            CustomTangent = SplineUtility.EvaluateTangent(spline, pathIndexResult)
         };
         
         points.Insert(0, AircraftPoint);
      }
      
      // The knots are rebuilt because points may have been removed and a new front knot added.
      spline = CreateSpline(container, points);
      
      SplineData<float> horizontalSpeed = new SplineData<float>();
      SplineData<float> verticalSpeed = new SplineData<float>();
      SplineData<float> maxPitch = new SplineData<float>();
      SplineData<float> maxBank = new SplineData<float>();
      // Each performance value is keyed by the point's list index, matching the knot order used by
      // CreateSpline.
      for (int i = 0; i < points.Count; i++)
      {
         FlightPoint fp = points[i];
         var perf = fp.Performance;
         horizontalSpeed.Add(new DataPoint<float> (i, perf.horizontalSpeed));
         verticalSpeed.Add(new DataPoint<float> (i, perf.verticalSpeed));
         maxPitch.Add(new DataPoint<float> (i, perf.maxPitch));
         maxBank.Add(new DataPoint<float> (i, perf.maxBank));
      }

      // FindIndex gives -1 when no point is a touchdown point, for example when no landing points
      // were generated.
      SplineData<float> extraPitch = GenerateLandingPitch(spline, 
         points.FindIndex(p => p.IsTouchdownPoint), commonData.LandingProfile);
      
      SplineData<float> travelTime = GenerateTravelTime(spline, horizontalSpeed);

      spline.SetFloatData("horizontalSpeed", horizontalSpeed);
      spline.SetFloatData("verticalSpeed", verticalSpeed);
      spline.SetFloatData("maxPitch", maxPitch);
      spline.SetFloatData("maxBank", maxBank);
      spline.SetFloatData("extraPitch", extraPitch);
      spline.SetFloatData("travelTime", travelTime);
   }
   
   /// <summary>
   /// Reuses the container's first spline: it clears it, places one knot per point, and sets each
   /// knot's tangent mode and tension. Continuous knots then get explicitly shaped tangents.
   /// </summary>
   private static Spline CreateSpline(SplineContainer container, List<FlightPoint> points)
   {
      // The container must already hold at least one spline; the same spline object is overwritten
      // on each call.
      Spline spline = container[0];
      spline.Clear();
      // Generate splines
      spline.Knots = points
         .Select(p => new BezierKnot(p.Position + Vector3.up * p.Altitude));

      // Everything starts as AutoSmooth so only the points that ask for another mode need changing
      // below.
      spline.SetTangentMode(TangentMode.AutoSmooth);
      for (int i = 0; i < points.Count; i++)
      {
         FlightPoint p = points[i];
         // Auto-smooth knots only get their tension; other modes are applied to the in tangent.
         if (p.TangentMode == TangentMode.AutoSmooth)
         {
            spline.SetAutoSmoothTension(i, p.Tension);
         }
         else
         {
            spline.SetTangentMode(i, p.TangentMode, BezierTangent.In);
         }
         
         // Continuous knots are shaped from their neighbours; the first and last knots use their
         // own position where a neighbour is missing.
         if (p.TangentMode == TangentMode.Continuous)
         {
            float3 inPos = i == 0 ? spline[i].Position : spline[i - 1].Position;
            float3 outPos = i == points.Count - 1 ? spline[i].Position : spline[i + 1].Position;
            // Alignment is forced to Out on the first knot and In on the last, so StraightenKnot
            // always takes its direction from a neighbour that exists, not from the knot itself.
            TangentAlignment tangentAlign = i == 0 ? TangentAlignment.Out : 
               i == points.Count - 1 ? TangentAlignment.In : points[i].TangentAlignment;
										
            if (p.TangentAlignment == TangentAlignment.Custom)
            {
               spline.SetKnot(i, SetCustomTangent(spline[i],
                  inPos, outPos, p.CustomTangent), BezierTangent.Out);
            }
            else
            {
               spline.SetKnot(i, StraightenKnot(spline[i], 
                  inPos, outPos, tangentAlign == TangentAlignment.In), BezierTangent.Out);
            }
         }
      }

      return spline;
   }

   /// <summary>
   /// Lays the landing profile's pitch samples along the spline, relative to the touchdown knot, as
   /// normalised positions.
   /// </summary>
   private static SplineData<float> GenerateLandingPitch(
      Spline spline,
      int touchDownIndex, 
      TrafficLandingProfile landingProfile)
   {
      SplineData<float> extraPitch = new SplineData<float> { PathIndexUnit = PathIndexUnit.Normalized };
      // The touchdown knot's index becomes a distance along the spline, so profile distances can
      // be added to it.
      float tdPos = SplineUtility.ConvertIndexUnit(spline, touchDownIndex, PathIndexUnit.Knot, PathIndexUnit.Distance);
      float length = spline.GetLength();
      foreach ((float distanceMeters, float degree) in landingProfile.SampleUniform(50))
      {
         // Sample distances are offset from touchdown and divided by total length; e.g. touchdown
         // at 800 of 1000 units and a sample at 100 gives key 0.9.
         extraPitch.Add((tdPos + distanceMeters) / length, degree);
      }
      
      return extraPitch;
   }
   
   /// <summary>
   /// Integrates travel time along the spline by stepping delta seconds at the local horizontal
   /// speed. It records a (distance, elapsed seconds) pair for each step until the end of the
   /// spline is reached.
   /// </summary>
   private static SplineData<float> GenerateTravelTime(Spline spline, 
      SplineData<float> speed, float delta = 1)
   {
      SplineData<float> travelTime = new SplineData<float> { PathIndexUnit = PathIndexUnit.Distance };
      float length = spline.GetLength();
      var interp = new UnityEngine.Splines.Interpolators.LerpFloat();
      
      float timeSeconds = 0;
      float distanceMeters = 0;
      // The body runs at least once, so even a zero-length spline gets one entry.
      do
      {
         // Speed is read at the current distance and scaled by 0.1; e.g. 80 at the start with
         // delta 1 moves 8 units and records the pair (8, 1).
         distanceMeters += speed.Evaluate(spline, distanceMeters, PathIndexUnit.Distance, interp) * 0.1f * delta;
         timeSeconds += delta;
         travelTime.Add(distanceMeters, timeSeconds);
      } while (distanceMeters < length);
      
      return travelTime;
   }
   
   /// <summary>
   /// Produces the departure run: runway start, a point just before rotation, the rotation point,
   /// and two climb points past the runway end. It also records the takeoff position in the flags.
   /// The list is empty when the departure airport or runway is not known.
   /// </summary>
   private static List<FlightPoint> GenerateTakeoffPoints(
      FlightPlan flightPlan, CommonData commonData, 
      AircraftStateFlags flags, AircraftPerformanceProcessor performance, float aircraftCGOffset,
      bool extendedTakeoff)
   {
      List<FlightPoint> points = new List<FlightPoint>();

      if (!commonData.AirportData.AirportsByIcao.ContainsKey(flightPlan.planDepartureIcao))
      {
         return points;
      }

      Airport airport = commonData.AirportData.AirportsByIcao[flightPlan.planDepartureIcao];
      if (!airport.runwaysById.ContainsKey(flightPlan.planDepartRunway))
      {
         return points;
      }
      
      RunwayDetails runway = airport.runwaysById[flightPlan.planDepartRunway];

      Vector3 runwayStart = runway.ReturnStartPos(commonData.PlayerData, extendedTakeoff);
      Vector3 runwayEnd = runway.ReturnEndPos(commonData.PlayerData);
      Vector3 runwayDir = (runwayEnd - runwayStart).normalized;
      Vector3 runwayDirInv = (runwayStart - runwayEnd).normalized;
      
      float elevation = (float)TransformUtilities.FeetToMeters(airport.elevationFeet) * 0.1f;

      // 80% of the usable runway length, scaled; e.g. 10,000 ft gives 3048 m, then 2438.4 m, then
      // 243.84 units.
      float runwayTargetDist = (float)TransformUtilities.FeetToMeters(
         extendedTakeoff ? runway.lengthFeetExtended : runway.lengthFeet
         ) 
                               * 0.8f 
                               * 0.1f;
      // The aircraft lifts off at the shorter of its performance takeoff distance and that runway
      // limit.
      float takeoffDist = (runwayTargetDist < performance.takeoffDistance) ? runwayTargetDist : performance.takeoffDistance;
      
      // Start point
      points.Add(new FlightPoint
      {
         Position = runwayStart,
         Altitude = elevation,
         Performance = performance.GetStart(),
         TangentMode = TangentMode.Linear,
         TangentAlignment = TangentAlignment.Out,
         IsFixed = true,
         Tension = 1
      });
      
      // Takeoff Point
      Vector3 takeoffPos = runwayStart + runwayDir * takeoffDist;
      // A linear knot 7 units before the rotation point keeps the ground roll straight right up to
      // lift-off.
      Vector3 takeoffTangent = takeoffPos + runwayDirInv * 7f;
      // The lift-off position is stored on the flags for use outside this class.
      flags.takeoffWorldPos = new WorldPosition(takeoffPos, commonData.PlayerData);
      
      points.Add(new FlightPoint
      {
         Position = takeoffTangent,
         Altitude = elevation,
         Performance = performance.GetTakeoff(),
         TangentMode = TangentMode.Linear,
         TangentAlignment = TangentAlignment.Out,
         IsFixed = true,
         Tension = 1
      });
      
      points.Add(new FlightPoint
      {
         Position = takeoffPos,
         Altitude = elevation,
         Performance = performance.GetTakeoff(),
         TangentMode = TangentMode.AutoSmooth,
         TangentAlignment = TangentAlignment.Out,
         IsFixed = true,
         Tension = 1
      });
      
      // The two climb points sit 1500 ft above airport elevation, at 0.65 and 0.85 miles past the
      // runway end along the runway direction.
      float takeoffExtraPointHeight = (float)TransformUtilities.FeetToMeters(takeoffExtraPointAlt) * 0.1f;
      Vector3 takeoffExtraPoint1 = runwayEnd + runwayDir * TransformUtilities.MilesToMeters(takeoffExtraPointDist1);
      Vector3 takeoffExtraPoint2 = runwayEnd + runwayDir * TransformUtilities.MilesToMeters(takeoffExtraPointDist2);
      var takeoffExtraPointPerformance = performance.GetPerformance(AircraftPerformanceProcessor.State.Climb, takeoffExtraPointHeight);
      // Bank is zeroed so the initial climb stays wings-level on the runway heading.
      takeoffExtraPointPerformance.maxBank = 0f;
      
      points.Add(new FlightPoint
      {
         Tension = 1,
         Position = takeoffExtraPoint1,
         Altitude = takeoffExtraPointHeight + elevation,
         Performance = takeoffExtraPointPerformance,
         IsFixed = true,
         TangentMode = TangentMode.AutoSmooth,
         TangentAlignment = TangentAlignment.In
      });
      
      points.Add(new FlightPoint
      {
         Tension = 1,
         Position = takeoffExtraPoint2,
         Altitude = takeoffExtraPointHeight + elevation,
         Performance = takeoffExtraPointPerformance,
         IsFixed = true,
         TangentMode = TangentMode.AutoSmooth,
         TangentAlignment = TangentAlignment.Out
      });
      
      return points;
   }
   
   /// <summary>
   /// Produces the touchdown point and the end of the landing roll on the destination runway, both
   /// at elevation plus CG height. The list is empty without a destination runway or airport.
   /// </summary>
   private static List<FlightPoint> GenerateLandingPoints(
      FlightPlan flightPlan, CommonData commonData,
      AircraftPerformanceProcessor performance, float aircraftCGOffset)
   {
      if (String.IsNullOrEmpty(flightPlan.planDestRunway) 
         || String.IsNullOrEmpty(flightPlan.planDestinationIcao))
      {
         return new List<FlightPoint>();
      }
      
      List<FlightPoint> points = new List<FlightPoint>();
      Airport airport = commonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao];
      
      RunwayDetails runway = airport.runwaysById[flightPlan.planDestRunway];
      Vector3 runwayStart = runway.ReturnLandPos(commonData.PlayerData);
      Vector3 runwayDir = runway.ReturnRunwayDir(commonData.PlayerData);
      float runwayLengthMeters = (float)TransformUtilities.FeetToMeters(runway.lengthFeet) * 0.1f;
      
      // Touchdown is offset from the landing position along the runway by the minimumSpeed value.
      Vector3 landOffsetVector = runwayStart + runwayDir * minimumSpeed;
      // The roll ends at the nearer of two points past touchdown: 90% of the runway length, or the
      // aircraft's landing distance.
      Vector3 actualLandPos = landOffsetVector + runwayDir * runwayLengthMeters * shortenLandingRatio;
      Vector3 extendedLandPos = landOffsetVector + performance.landDistance * runwayDir;

      float distance1 = Vector3.Distance(landOffsetVector, actualLandPos);
      float distance2 = Vector3.Distance(landOffsetVector, extendedLandPos);
      float airportElevationMeters = (float)TransformUtilities.FeetToMeters(airport.elevationFeet) * 0.1f;
      
      // Calculate midpoint
      FlightPoint start = new FlightPoint
      {
         Performance = performance.GetLanding(),
         Altitude = airportElevationMeters + aircraftCGOffset,
         Position = landOffsetVector,
         TangentMode = TangentMode.Linear,
         TangentAlignment = TangentAlignment.Out,
         IsFixed = true
      };
      
      start.Performance.maxBank = 0;
      start.IsTouchdownPoint = true;
      // E.g. a runway of 8000 ft (243.84 units) caps the roll at 219.5 units, so a landing
      // distance of 150 is used as it is shorter.
      Vector3 end = distance1 < distance2 ? actualLandPos : extendedLandPos;
      points.Add(start);
      points.Add(new FlightPoint
      {
         Altitude = airportElevationMeters + aircraftCGOffset,
         Position = end,
         Tension = 0,
         Performance = performance.GetLanding(),
         TangentMode = TangentMode.Linear,
         TangentAlignment = TangentAlignment.None,
         IsFixed = true
      });
         
      return points;
   }

   /// <summary>
   /// En-route points from the complete path, excluding the part the false argument leaves out of
   /// ReturnCompletePath.
   /// </summary>
   private static List<FlightPoint> GenerateFromPath(FlightPlan flightPlan, AircraftPerformanceProcessor performance, CommonData commonData, bool extendedThreshold)
   {
      var path = flightPlan.ReturnCompletePath(false);
      // The cruise level stays in unscaled metres, matching the unscaled waypoint altitudes
      // ProcessWaypoints compares it with.
      float cruiseAlt = (float)TransformUtilities.FeetToMeters(int.Parse(flightPlan.planCruiseLevelFeet));
      return ProcessWaypoints(path.Waypoints, cruiseAlt, performance, flightPlan, commonData, extendedThreshold);
   }

   /// <summary>
   /// Same conversion for the go-around route.
   /// </summary>
   private static List<FlightPoint> GenerateFromGoAround(FlightPlan flightPlan, AircraftPerformanceProcessor performance, CommonData commonData, bool extendedThreshold)
   {
      var path = flightPlan.goAround;
      float cruiseAlt = (float)TransformUtilities.FeetToMeters(int.Parse(flightPlan.planCruiseLevelFeet));
      return ProcessWaypoints(path.Waypoints, cruiseAlt, performance, flightPlan, commonData, extendedThreshold);
   }

   /// <summary>
   /// Turns waypoints into flight points while tracking a Climb, Cruise, Descend, Approach flight
   /// phase. Speed limits are applied and smoothing waypoints are pulled back from their position.
   /// Final waypoints are aligned with the destination runway direction.
   /// </summary>
   private static List<FlightPoint> ProcessWaypoints(IReadOnlyList<Waypoint> waypoints, float cruiseAlt, AircraftPerformanceProcessor performance, FlightPlan flightPlan, CommonData commonData, bool extendedThreshold)
   {
      List<FlightPoint> points = new List<FlightPoint>();
      
      // Get landing distance target
      AircraftPerformanceProcessor.State state = AircraftPerformanceProcessor.State.Climb;
      float carriedSpeedRestriction = 0;
      // Without a destination runway there is no approach target, and final waypoints get a zero
      // custom tangent.
      RunwayDetails runwayDetails = string.IsNullOrEmpty(flightPlan.planDestRunway) ? null : commonData.AirportData.AirportsByIcao[flightPlan.planDestinationIcao].runwaysById[flightPlan.planDestRunway];
      WorldCoordinate runwayDestination = runwayDetails != null ? runwayDetails.ReturnStartCoord(extendedThreshold) : default;
      Vector3 runwayDirection = runwayDetails != null ? runwayDetails.ReturnRunwayDir(commonData.PlayerData).normalized : Vector3.zero;

      // Generate flight path
      for (int i = 0; i < waypoints.Count - 1; i++)
      {
         // The loop stops before the last waypoint, so it never produces a point.
         Waypoint wp = waypoints[i];

         if (wp.excludeFromAITrafficSpline)
         {
            continue;
         }
         
         float wpAlt = (float)TransformUtilities.FeetToMeters(wp.plannedAlt);
         
         // A go-around approach waypoint moves a climbing aircraft straight to Approach; otherwise
         // go-around waypoints do not change the phase.
         if (state == AircraftPerformanceProcessor.State.Climb && wp.isGoAround && wp.isApproach)
         {
            state = AircraftPerformanceProcessor.State.Approach; // Since ga waypoint slightly overlaps
         }

         // The phase only moves forward: Climb to Cruise on reaching cruise altitude, Cruise to
         // Descend below it, then Descend to Approach once near the runway.
         if (!wp.isGoAround)
         {
            // Generate performance
            if (state == AircraftPerformanceProcessor.State.Climb && wpAlt >= cruiseAlt)
            {
               state = AircraftPerformanceProcessor.State.Cruise;
            }
            else if (state == AircraftPerformanceProcessor.State.Cruise && wpAlt < cruiseAlt)
            {
               state = AircraftPerformanceProcessor.State.Descend;
            }
            else if (state == AircraftPerformanceProcessor.State.Descend 
                     && runwayDetails != null
                     && TransformUtilities.WorldCoordDistanceMilesFloat(wp.worldPos.worldCoord, runwayDestination) 
                     < tangentDefaultLength) // 10 miles
            {
               state = AircraftPerformanceProcessor.State.Approach;
            }
         }
         
         AircraftPerformanceProcessor.Performance performanceItem = performance.GetPerformance(state, wpAlt);
         if (wp.isFinal)
         {
            performanceItem.maxBank = 0;
         }

         // The restriction is in knots; 0.514444 converts to m/s, so 250 kt caps the speed at
         // 128.6.
         if (wp.speedRestriction > 0)
         {
            performanceItem.horizontalSpeed = performanceItem.horizontalSpeed > wp.speedRestriction * 0.514444f ? wp.speedRestriction * 0.514444f : performanceItem.horizontalSpeed;

            if (state == AircraftPerformanceProcessor.State.Descend || state == AircraftPerformanceProcessor.State.Approach)
            {
               carriedSpeedRestriction = wp.speedRestriction;
            }
         }
         
         // In Descend and Approach the latest restriction carries forward to later waypoints until
         // a new one replaces it.
         if (state == AircraftPerformanceProcessor.State.Descend || state == AircraftPerformanceProcessor.State.Approach)
         {
            if (carriedSpeedRestriction > 0)
            {
               performanceItem.horizontalSpeed = performanceItem.horizontalSpeed > carriedSpeedRestriction * 0.514444f ? carriedSpeedRestriction * 0.514444f : performanceItem.horizontalSpeed;
            }
         }
         
         Vector3 wpPosition = wp.worldPos.Position;

         // Only ordinary in-plan waypoints after the first are moved; final, route and go-around
         // waypoints stay at their exact position.
         if (i > 0 && !wp.isFinal && !wp.isRoute && wp.isInFlightPlan && !wp.isGoAround)
         {
            Waypoint prevPoint = waypoints[i - 1];
            // E.g. at 100 m/s the lead is 300 units. On a 200-unit leg, 75% of the leg is 150,
            // which is below the lead, so the point is placed 75% of the way from the previous
            // waypoint.
            float leadDistance = performanceItem.horizontalSpeed * 30 * 0.1f; // 30 seconds of travel in units

            if (Vector3.Distance(wp.worldPos.Position, prevPoint.worldPos.Position) * 0.75 < leadDistance)
            {
               wpPosition = Vector3.Lerp(prevPoint.worldPos.Position,
                  wp.worldPos.Position, 0.75f);
            }
            else
            {
               wpPosition = TransformUtilities.LerpPositionByDistance(wp.worldPos.Position, prevPoint.worldPos.Position, leadDistance);   
            }
         }
         
         // Waypoints outside the flight plan are fixed so pruning keeps them; route waypoints get
         // higher tension than the 0.5 used elsewhere.
         points.Add(new FlightPoint
         {
            Altitude = wpAlt * 0.1f,
            Position = wpPosition,
            Performance = performanceItem,
            IsFixed = !wp.isInFlightPlan,
            Tension = wp.isRoute ? 1 : 0.5f,
            TangentMode = (wp.isFinal || wp.isRoute) ? TangentMode.Continuous : TangentMode.AutoSmooth,
            TangentAlignment = wp.isFinal ? TangentAlignment.Custom : TangentAlignment.Out,
            CustomTangent = wp.isFinal ? runwayDirection : Vector3.zero
         });
      }

      return points;
   }
   
   /// <summary>
   /// Forward pass where each point's performance decides the altitude reachable at the next point.
   /// Each step starts from the already-limited previous altitude, so limits accumulate along the
   /// path.
   /// </summary>
   private static void LimitAltitudes(List<FlightPoint> flightPoints)
   {
      for (int i = 0; i < flightPoints.Count - 1; i++)
      {
         FlightPoint flightPoint = flightPoints[i];
         FlightPoint nextPoint = flightPoints[i + 1];
         // The distance is between horizontal positions only; the first point's altitude is never
         // changed.
         nextPoint.Altitude = flightPoint.Performance.GetAltitude(flightPoint.Altitude, nextPoint.Altitude, Vector3.Distance(flightPoint.Position, nextPoint.Position));
      }
   }
   
   // Pruning Algo for removing points in straight lines
   private static void PrunePoints(List<FlightPoint> flightPoints)
   {
      // A non-fixed point is removed when the direction from its previous point and the
      // direction on to its next point are within 75 degrees. Its neighbours become fixed, so two
      // adjacent points are never both removed.
      HashSet<FlightPoint> toDelete = new HashSet<FlightPoint>();
      // The first and last points are never candidates; all angles are measured on the unpruned
      // list and removed together afterwards.
      for (int i = 1; i < flightPoints.Count - 1; i++)
      {
         FlightPoint point = flightPoints[i];
         Vector3 fwd = (flightPoints[i + 1].Position - point.Position).normalized;
         Vector3 pfwd = (flightPoints[i].Position - flightPoints[i - 1].Position).normalized;
         if (!point.IsFixed && Vector3.Angle(pfwd, fwd) < maximumPruneAngle)
         {
            toDelete.Add(point);
            flightPoints[i + 1].IsFixed = true;
            flightPoints[i - 1].IsFixed = true;
         }
      }
		
      flightPoints.RemoveAll(fp => toDelete.Contains(fp));
   }
   
   // First and last waypoint on cruiseAlt are tangents
   private static void StraightenCruise(List<FlightPoint> flightPoints, float cruiseAlt)
   {
      // Both searches can return the same point when only one reaches cruise; it then ends with In
      // alignment. With none, nothing changes.
      FlightPoint firstTangent = flightPoints.Find(p => p.Altitude >= cruiseAlt);
      FlightPoint lastTangent = flightPoints.FindLast(p => p.Altitude >= cruiseAlt);
      if(firstTangent != null)
      {
         firstTangent.TangentMode = TangentMode.Continuous;
         firstTangent.TangentAlignment = TangentAlignment.Out;
      }
      if(lastTangent != null)
      {
         lastTangent.TangentMode = TangentMode.Continuous;
         lastTangent.TangentAlignment = TangentAlignment.In;
      }
   }
   
   // inPos and outPos to calculate angles
   private static BezierKnot SetCustomTangent(BezierKnot knot, float3 inPos, float3 outPos, Vector3 customTangent, float tension = 0.5f)
   {
      // Orients the knot along the given direction and sets each tangent to half the distance to
      // that side's neighbour, capped at tangentMaxLength. E.g. a neighbour 400 away gives 200,
      // capped to 150. A knot with no neighbour on one side gets a zero-length tangent there.
      knot.Rotation = quaternion.LookRotation(customTangent.normalized, math.up());
      knot.TangentOut = math.forward() * math.min(math.distance(knot.Position, outPos) * tension, tangentMaxLength);
      knot.TangentIn = math.forward() * math.min(math.distance(knot.Position, inPos) * tension, tangentMaxLength);
      
      return knot;
   }
   
   private static BezierKnot StraightenKnot(BezierKnot knot, float3 inPos, float3 outPos, bool alignIn = true, float tension = 0.5f)
   {
      // Direction comes from the previous knot to this one when aligning In, otherwise from this
      // knot to the next.
      float3 direction = alignIn ? math.normalize(knot.Position - inPos) : math.normalize(outPos - knot.Position);
      knot.Rotation = quaternion.LookRotation(direction, math.up());
      // Both tangents get the fixed length tangentDefaultLength times tension, 10 × 0.5 = 5,
      // whatever the neighbour distances.
      knot.TangentOut = math.forward() * (tangentDefaultLength * tension);
      knot.TangentIn = math.forward() * (tangentDefaultLength * tension);
      
      return knot;
   }

   #endregion

   /// <summary>
   /// Fraction of the runway length that caps the landing roll.
   /// </summary>
   private const float shortenLandingRatio = 0.9f;
   /// <summary>
   /// Used as the touchdown offset along the runway and as the speed of the first two turnoff
   /// points.
   /// </summary>
   private const float minimumSpeed = 40;
   private const float takeoffExtraPointAlt = 1500; // Feet
   private const float takeoffExtraPointDist1 = 0.65f; // Miles
   private const float takeoffExtraPointDist2 = 0.85f; // Miles
   private const float maximumPruneAngle = 75f;
   /// <summary>
   /// Used as the tangent length in StraightenKnot, as the turnoff speed, and as the
   /// runway-distance threshold for entering Approach.
   /// </summary>
   private const float tangentDefaultLength = 10;
   private const float tangentMaxLength = 150;
}
