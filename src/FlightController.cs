/*
 * Moves AI traffic along a FlightSpline every frame for takeoff, departure, cruise and landing,
 * placing the transform and setting heading, pitch and roll. Each phase method picks a nodal
 * engine pair and calls one of three movers. The takeoff and landing methods then switch gear,
 * lights and flaps by altitude, and send those changes to the simulator through the traffic
 * injector when the aircraft is in the sim. Takeoff pitch and landing flare are timed blends whose
 * start times are kept in AircraftStateFlags.
 */
using Pathing;
using TrafficAI;
using UnityEngine;
using UnityEngine.Splines;

public static class FlightController
{
    /// <summary>
    /// Passed as the acceleration rate to every SetVelocity call in this class.
    /// </summary>
    private const float acceleration = 5f; // m/s²

    /// <summary>
    /// Below 50 ft above the origin field, and only when a takeoff position is set, the takeoff
    /// mover runs with nodals 100/100. Otherwise the generic mover runs with 100/100 while the gear
    /// is down and 60/90 once it is retracted. Altitude is in feet, as PositionAircraftAtPercentage
    /// shows when it sets it.
    /// </summary>
    public static void TakeOff(Aircraft aircraft, FlightSpline spline)
    {
        var airportOriginAlt = aircraft.FlightPlan.planOriginAirportAltitude;
        var altAboveOrigin = aircraft.AircraftData.Altitude - airportOriginAlt;

        var flags = aircraft.AircraftStateFlags;

        // ✅ Phase-based pitch blending using Height AGL (above origin airport)
        if (flags.takeoffWorldPos != null && altAboveOrigin < 50f)
        {
            // Rolling takeoff (ground level)
            var directionToTarget = (flags.takeoffWorldPos.Position - aircraft.transform.position).normalized;
            var acDir = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);

            // A negative dot product means the aircraft now faces away from the takeoff position,
            // so it is marked as off the ground. Otherwise, while in the sim, altitude is frozen
            // at the simulator's reported value, but only when that value is positive.
            var dotForward = Vector3.Dot(acDir, directionToTarget);
            if (dotForward < 0f)
            {
                aircraft.AircraftData.SetIsOnGround(false);
            }
            else if (aircraft.AircraftData.InSim && aircraft.AircraftData.SimObjectId > 0)
            {
                var simAlt = SimConnectServerCommunicator.main.simConnectBindingWrapper.GetPlaneAlt(aircraft.AircraftData.SimObjectId);
                if (simAlt > 0) aircraft.AILogicController.SetFreezeAlt((float)simAlt);
            }

            MoveAlongSplineTakeoff(aircraft, spline, 100, 100);
            TakeoffDepartureState(aircraft);
            return;
        }
        
        MoveAlongSpline(aircraft, spline, 
            aircraft.AircraftData.isGearDown ? 100 : 60, 
            aircraft.AircraftData.isGearDown ? 100 : 90); // Use standard logic (includes pitch-phase with speed)
        TakeoffDepartureState(aircraft);
    }


    public static void Departure(Aircraft aircraft, FlightSpline spline)
    {
        MoveAlongSpline(aircraft, spline, 60, 85);
        TakeoffDepartureState(aircraft);
    }

    /// <summary>
    /// Runs after each move. Each block tests the current gear or light state before changing it,
    /// so it acts once. Gear comes up above 150 ft over the origin field, and the altitude freeze
    /// is released after the gear call; lights and flaps go above 10000 ft. Local state is updated
    /// even if a simulator call throws, so that block does not run again.
    /// </summary>
    private static void TakeoffDepartureState(Aircraft aircraft)
    {
        // Retract gear once we clear the runway
        if (aircraft.AircraftData.isGearDown && aircraft.AircraftData.Altitude - aircraft.FlightPlan.planOriginAirportAltitude > 150f)
        {
            try
            {
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftGearUp(aircraft.AircraftData.SimObjectId);
                }
                aircraft.AILogicController.SetFreezeAlt(-1); // unfreeze climb
            }
            catch (System.Exception e)
            {
                EventLogger.Log(e.Message, true);
            }
            aircraft.AircraftData.SetIsGearDown(false);
        }

        if (aircraft.AircraftData.isLandingLightOn && aircraft.AircraftData.Altitude > 10000)
        {
            try
            {
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft.AircraftData.SimObjectId, false);
                    aircraft.AircraftData.TrafficInjector.AircraftFlapsRetract(aircraft.AircraftData.SimObjectId);
                }
            } 
            catch (System.Exception e)
            {
                EventLogger.Log(e.Message, true);
            }
            
            aircraft.AircraftData.SetIsLandingLightOn(false);
            aircraft.AircraftData.SetIsFlapsSet(false);
        }
    }

    /// <summary>
    /// The near-ground test uses LandingAltitudeDelta, or raw Altitude when that value is -1;
    /// anything below 2 counts. Traffic not bound for the player airport is removed at that point,
    /// and nothing else in the method runs.
    /// </summary>
    public static void Land(Aircraft aircraft, FlightSpline spline, bool isAboutToTouchdown)
    {
        bool isNearlyOnGround = (aircraft.AircraftData.LandingAltitudeDelta == -1 
            ? aircraft.AircraftData.Altitude // For AILOD
            : aircraft.AircraftData.LandingAltitudeDelta) < 2f;

        if (isNearlyOnGround && !aircraft.AircraftData.TrafficDestinationIsPlayerAirport)
        {
            aircraft.AircraftData.TrafficManager.RemoveAircraft(aircraft, true);
            return;
        }

        // Near touchdown the landing mover handles speed and flare. Otherwise the generic mover
        // runs with the lower pair 30/60 once nearly on the ground, and 40/70 before that.
        if (isAboutToTouchdown)
        {
            MoveAlongSplineLanding(aircraft, spline, isNearlyOnGround);
        }
        else
        {
            MoveAlongSpline(aircraft, spline, isNearlyOnGround ? 30 : 40, isNearlyOnGround ? 60 : 70);
        }
        
        // Being nearly on the ground is not enough on its own: ground contact is recorded only
        // after the flare has completed.
        if (isNearlyOnGround && !aircraft.AircraftData.IsOnGround && aircraft.AircraftStateFlags.isFlareComplete)
        {
            aircraft.AircraftData.SetIsOnGround(true);
        }
        
        // Below 2000 ft above the destination, gear, lights and flaps are set together. The local
        // flags are set even if the simulator call throws, so this block runs once.
        if (!aircraft.AircraftData.isGearDown && aircraft.AircraftData.Altitude - aircraft.FlightPlan.planDestinationAirportAltitude < 2000)
        {
            try
            {
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftGearDown(aircraft.AircraftData.SimObjectId);
                    aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft.AircraftData.SimObjectId, true);
                    aircraft.AircraftData.TrafficInjector.AircraftFlapsSet(aircraft.AircraftData.SimObjectId);
                }
            } 
            catch (System.Exception e)
            {
                EventLogger.Log(e.Message, true);
            }
            
            aircraft.AircraftData.SetIsGearDown(true);
            aircraft.AircraftData.SetIsLandingLightOn(true);
            aircraft.AircraftData.SetIsFlapsSet(true);
        }

        // Descending below 100 ft above the destination without having entered a go-around latches
        // the landing phase and grants landing clearance in one step.
        if (!aircraft.AircraftStateFlags.enteredGoAroundState && aircraft.AircraftData.Altitude - aircraft.FlightPlan.planDestinationAirportAltitude < 100 && !aircraft.AircraftStateFlags.isLandingPhase)
        {
            aircraft.AircraftStateFlags.isLandingPhase = true;
            aircraft.AircraftStateFlags.hasLandingClearance = true;
        }

        // This check uses absolute altitude, unlike the destination-relative checks above. Between
        // 2000 ft above the destination and 10000 ft, it turns on the lights and flaps without
        // lowering the gear.
        if (!aircraft.AircraftData.isLandingLightOn && aircraft.AircraftData.Altitude < 10000)
        {
            try
            {
                if (aircraft.AircraftData.InSim)
                {
                    aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft.AircraftData.SimObjectId, true);
                    aircraft.AircraftData.TrafficInjector.AircraftFlapsSet(aircraft.AircraftData.SimObjectId);
                }
            } 
            catch (System.Exception e)
            {
                EventLogger.Log(e.Message, true);
            }

            aircraft.AircraftData.SetIsLandingLightOn(true);
            aircraft.AircraftData.SetIsFlapsSet(true);
        }
    }

    public static void Fly(Aircraft aircraft, FlightSpline spline)
    {
        MoveAlongSpline(aircraft, spline, 40, 70);
    }
    
    /// <summary>
    /// Each frame moves the aircraft by deltaTime × current speed × 0.1, the same scale the other
    /// movers use; for example, speed 60 at 0.02 s moves 0.12 units. The speed target comes from
    /// the spline, but roll is held at zero.
    /// </summary>
    public static void MoveAlongSplineTakeoff(Aircraft aircraft, FlightSpline spline, int nodal1 = 40, int nodal2 = 70)
    {
        if (spline.IsDone || spline.IsEmpty)
        {
            return;
        }

        var logicController = aircraft.AILogicController;
        spline.EvaluatePosition(out var currentPos, out _, out _);
        logicController.VelocityController.StoreLastPosition(currentPos);
        spline.EvaluateMovement(out var speed, out var rollDegrees, out var pitchDegrees);
        var currentSpeed = logicController.VelocityController.CurrentSpeed;
        var deltaDistance = Time.deltaTime * currentSpeed * 0.1f;
        spline.MoveForward(deltaDistance, out var newPos, out var newTangent, out var newUp);
        
        // Rotate so -Z faces the spline tangent; keep local forward as gravity-up.
        RotateToTangent(aircraft, newTangent, newUp);

        // Takeoff pitch blending
        var pitch = aircraft.AircraftData.StaticPitchDegrees;
        var flags = aircraft.AircraftStateFlags;
        var profile = logicController.TaxiProfile;
        
        // Trigger once we are within the pitch distance of the launch position
        if (!flags.startedTakeoffPitch)
        {
            // Pitch blending starts once the aircraft is within pitchDistanceOffset of
            // takeoffWorldPos, which TakeOff checks before calling here. The start time is stored
            // so that the blend continues across frames.
            var dynamicLaunchStart = flags.takeoffWorldPos.Position;
            var distToTakeoffPos = Vector3.Distance(aircraft.transform.position, dynamicLaunchStart);
            if (distToTakeoffPos < aircraft.AircraftPerformanceData.takeoff.pitchDistanceOffset)
            {
                flags.startedTakeoffPitch = true;
                flags.takeoffPitchTimer = Time.time;
            }
        }

        if (flags.startedTakeoffPitch)
        {
            var timeElapsed = Time.time - flags.takeoffPitchTimer;
            // Progress through TakeoffPitchDuration is shaped by TakeoffPitchCurve. The target is
            // the lower of the spline pitch and pitchAngleOffset; for example, a spline pitch of
            // 12° with an offset of 8° blends toward 8°.
            var t = Mathf.Clamp01(timeElapsed / profile.TakeoffPitchDuration);
            var curveT = profile.TakeoffPitchCurve.Evaluate(t);
            var clampedPitchTarget = Mathf.Min(aircraft.AircraftPerformanceData.takeoff.pitchAngleOffset, pitchDegrees);
            pitch = Mathf.LerpAngle(aircraft.AircraftData.StaticPitchDegrees, clampedPitchTarget, curveT);
        }

        aircraft.AircraftData.SetPitch(pitch);
        aircraft.AircraftData.SetRoll(0);
        aircraft.transform.position = newPos;
        logicController.VelocityController.SetVelocity(speed, acceleration, nodal1, nodal2, false);
    }

    /// <summary>
    /// This mover never sets a velocity target from the spline. After touchdown, speed comes from
    /// CalculateLandingVelocity; before that, CurrentSpeed is used as it is.
    /// </summary>
    public static void MoveAlongSplineLanding(Aircraft aircraft, FlightSpline spline, bool hasTouchedDown)
    {
        if (spline.IsDone || spline.IsEmpty)
        {
            return;
        }
        
        var logicController = aircraft.AILogicController;
        spline.EvaluatePosition(out var currentPos, out _, out _);
        logicController.VelocityController.StoreLastPosition(currentPos);

        if (hasTouchedDown)
        {
            spline.EvaluatePositionFuture(1, out var futurePoint, out _, out _);
            var d = Vector3.Distance(aircraft.transform.position.ReturnWith(y: 0),
                futurePoint.ReturnWith(y: 0));

            // The target speed steps down with the horizontal distance to the point from
            // EvaluatePositionFuture(1): the full LandingSpeedTarget at 16 or more, one third
            // below 16, and 2 below 2. For example, a target of 30 at a distance of 10 gives 10.
            var isCloseToEnd = d < 16f;
            var isReallyCloseToEnd = d < 2f;
            var planeTargetSpeed = isCloseToEnd ? isReallyCloseToEnd ? 2f : logicController.TaxiProfile.LandingSpeedTarget / 3 : logicController.TaxiProfile.LandingSpeedTarget;
            logicController.VelocityController.CalculateLandingVelocity(aircraft, planeTargetSpeed);
        }

        var speed = logicController.VelocityController.CurrentSpeed;
        var deltaDistance = Time.deltaTime * speed * 0.1f;
        
        spline.MoveForward(deltaDistance, out var newPos, out var newTangent, out var newUp);
        RotateToTangent(aircraft, newTangent, newUp);
        
        var pitch = aircraft.AircraftData.StaticPitchDegrees;
        var altitudeAgl = aircraft.AircraftData.LandingAltitudeDelta;
        var flags = aircraft.AircraftStateFlags;
        var profile = logicController.TaxiProfile;
        
        // The flare starts once, when LandingAltitudeDelta is from 0 up to StartFlareAtAltitude.
        // The -1 value never qualifies because of the >= 0 check.
        if (altitudeAgl >= 0f && !flags.isFlareComplete && !flags.startedFlare && altitudeAgl < profile.StartFlareAtAltitude)
        {
            flags.startedFlare = true;
            flags.flareTimer = Time.time;
        }
        
        if (flags.startedFlare)
        {
            // Flare logic
            var timeElapsed = Time.time - flags.flareTimer;
            var t = Mathf.Clamp01(timeElapsed / profile.FlareDuration);
            var curveT = profile.LandingFlareCurve.Evaluate(t);
            // The target pitch is clamped to the range -10 to 0 degrees. The flare completes when
            // normalized time reaches 1, after which pitch returns to StaticPitchDegrees.
            var clampedPitchTarget = Mathf.Clamp(profile.MaxFlarePitch + aircraft.AircraftPerformanceData.landing.flareAngleOffset, -10f, 0f);
            pitch = Mathf.LerpAngle(aircraft.AircraftData.StaticPitchDegrees, clampedPitchTarget, curveT);

            if (Mathf.Approximately(t, 1f))
            {
                flags.isFlareComplete = true;
            }
        }
        
        pitch = flags.isFlareComplete ? aircraft.AircraftData.StaticPitchDegrees : pitch;
        aircraft.AircraftData.SetPitch(pitch);
        aircraft.AircraftData.SetRoll(0);
        aircraft.transform.position = newPos;
    }

    /// <summary>
    /// Same stepping as the takeoff mover, but pitch and roll follow the spline rather than a timed
    /// blend.
    /// </summary>
    public static void MoveAlongSpline(Aircraft aircraft, FlightSpline spline, int nodal1 = 40, int nodal2 = 70)
    {
        if (spline.IsDone || spline.IsEmpty)
        {
            return; // Exit if spline is done or empty
        }

        var logicController = aircraft.AILogicController;
        // Move along the spline in terms of real distance (km or m)
        spline.EvaluatePosition(out var currentPos, out _, out _);
        logicController.VelocityController.StoreLastPosition(currentPos);
        spline.EvaluateMovement(out var speed, out var rollDegrees, out var pitchDegrees);
        var currentSpeed = logicController.VelocityController.CurrentSpeed;
        var deltaDistance = Time.deltaTime * currentSpeed * 0.1f;
        spline.MoveForward(deltaDistance, out var newPos, out var newTangent, out var newUp);
        
        // Rotate so -Z faces the spline tangent; keep local forward as gravity-up.
        RotateToTangent(aircraft, newTangent, newUp);
        // Pitch and roll move toward the spline values by deltaTime × 2 of the gap each frame; at
        // 0.02 s, each frame closes 4% of the gap.
        var smoothSpeed = 2f;
        pitchDegrees = Mathf.LerpAngle(aircraft.AircraftData.Pitch, pitchDegrees, Time.deltaTime * smoothSpeed);
        rollDegrees = Mathf.LerpAngle(aircraft.AircraftData.Roll, rollDegrees, Time.deltaTime * smoothSpeed);
        
        aircraft.AircraftData.SetPitch(pitchDegrees);
        aircraft.AircraftData.SetRoll(rollDegrees);
        aircraft.transform.position = newPos;

        logicController.VelocityController.SetVelocity(speed, acceleration, nodal1, nodal2, false);
    }

    /// <summary>
    /// Jumps directly to a fraction of the spline; values outside 0 to 1 are ignored and nothing
    /// changes.
    /// </summary>
    public static void PositionAircraftAtPercentage(Aircraft aircraft, FlightSpline spline, double percentage, bool setSpeed = false)
    {
        if (percentage < 0 || percentage > 1)
        {
            return;
        }
        var splineLength = spline.SplineLength;
        spline.SetPercentage((float) percentage, out var pos, out var tangent, out var up);
        spline.EvaluateMovement(out var speed, out var rollDegrees, out var pitchDegrees);
        
        RotateToTangent(aircraft, tangent, up);
        aircraft.AircraftData.SetPitch(pitchDegrees);
        aircraft.AircraftData.SetRoll(rollDegrees);
        // Divides spline height by the 0.1 world scale and converts metres to feet; for example, y
        // = 30 gives 300 m, about 984 ft.
        aircraft.AircraftData.SetAltitude(pos.y / 0.1f * 3.28084f);
        aircraft.transform.position = pos;
        aircraft.WorldPosition.SetWorldCoordToPosition(pos);

        // Velocity is set only when requested, always with the fixed nodal pair 40/70.
        if (setSpeed)
        {
            aircraft.AILogicController.VelocityController.SetVelocity(speed, acceleration, 40, 70, true);    
        }
    }

    /// <summary>
    /// Only heading is derived here; pitch and roll are set by the callers. LookRotation times
    /// forward gives the normalized tangent direction, and magnetic heading is copied from true
    /// heading with no variation applied.
    /// </summary>
    private static void RotateToTangent(Aircraft aircraft, Vector3 tangent, Vector3 up)
    {
        Vector3 realTangent = Quaternion.LookRotation(tangent, up) * Vector3.forward;
        
        aircraft.AircraftData.SetHeadingTrue(PositionUtilities.ReturnHeadingFromVector(realTangent)); // Calculate forward tangent directly toward +X
        aircraft.AircraftData.SetHeadingMagnetic(aircraft.AircraftData.HeadingTrue);
    }
}
