/*
 * Once a second, spaces out airborne non-enroute traffic by setting each AI aircraft's desired
 * speed. For each eligible AI aircraft it scans the others bound for the same destination. A
 * player aircraft on a similar heading within range is picked at once; otherwise it picks an AI
 * aircraft ahead within separation distance or one converging from abeam. Behind the player it
 * keeps a 20 m/s margin; against AI traffic, ResolvePriority picks which of the pair slows and
 * PredictAndAdjustSpeed sets that speed. SpeedUp restores base speed when the gap is wide or
 * nothing was picked, and the player itself never gets a speed set.
 */
using System.Linq;
using TrafficAI;
using UnityEngine;

public class AIAircraftSequencer : MonoBehaviour
{
    [SerializeField] private float desiredSeparationSeconds = 180f;  // 3 min
    /// <summary>
    /// Compared directly with Vector3.Distance between aircraft positions.
    /// </summary>
    [SerializeField] private float desiredSeparationDistance = 482.83f;
    /// <summary>
    /// Band around desiredSeparationDistance in which speeds are left alone. Example: at 482.83 ±
    /// 30, the priority aircraft is slowed below 452.83 and sped up above 512.83; in between
    /// nothing changes.
    /// </summary>
    [SerializeField] private float hysteresisBuffer = 30f;

    [Space]
    [SerializeField] private AIAircraftManager aircraftManager;
    [SerializeField] private CommonData commonData;

    private const float convergenceThreshold = 0.65f;
    private const float distanceModifier = 1.15f;

    private const float dutyCycleInterval = 1f;
    private float dutyCycleTimer = 0f;

    private void Update()
    {
        // Runs the pass at most once per dutyCycleInterval. Start sets the timer, so the first
        // pass comes one second after Start.
        if (Time.time - dutyCycleTimer < dutyCycleInterval)
            return;

        dutyCycleTimer = Time.time;

        // ToList gives a working list that the player can be added to without touching the
        // manager's collection.
        var aiAircraft = aircraftManager.ActiveAircraft.ToList().FindAll(x => !x.AircraftData.IsOnGround && !x.AircraftData.IsEnrouteTraffic);

        if (commonData.PlayerData.playerAircraft && !commonData.PlayerData.isOnGround)
            aiAircraft.Add(commonData.PlayerData.playerAircraft);

        for (int i = 0; i < aiAircraft.Count; i++)
        {
            var aircraft = aiAircraft[i];

            // Player entries serve only as candidates for other aircraft.
            if (aircraft.IsPlayer) continue;

            var splinePath1 = aircraft.FlightSplineLink;

            if (!splinePath1.HasFlightSpline) continue;

            // Aircraft above 20,000 and those with speed instructions blocked are skipped
            // entirely, including SpeedUp.
            if (aircraft.AircraftData.Altitude > 20_000f) continue;

            if (aircraft.AircraftStateFlags.blockSpeedInstructions) continue;

            Aircraft closestAircraft = null;
            FlightSpline closestAircraftSplinePath = null;
            float minDistance = float.MaxValue;

            float aircraftDistance = 0f;

            for (int j = 0; j < aiAircraft.Count; j++)
            {
                if (i == j) continue;

                var candidate = aiAircraft[j];

                var isPlayerCandidate = candidate.IsPlayer;

                if (candidate.AircraftData.Altitude > 20_000f) continue;

                if (candidate.AircraftStateFlags.blockSpeedInstructions) continue;

                // Only pairs with the same destination are compared; if both are in landing phase,
                // they must also share the assigned runway.
                if (aircraft.FlightPlan.planDestinationIcao != candidate.FlightPlan.planDestinationIcao) continue;

                var splinePath2 = candidate.FlightSplineLink;

                if (!splinePath2.HasFlightSpline) continue;

                if (splinePath1.IsDone || splinePath2.IsDone) continue;

                var isLandingLogic = aircraft.AircraftStateFlags.isLandingPhase && candidate.AircraftStateFlags.isLandingPhase;
                var isLandingAssignedRunway = aircraft.AircraftStateFlags.assignedRunway == candidate.AircraftStateFlags.assignedRunway;

                if (isLandingLogic && !isLandingAssignedRunway) continue;

                Vector3 posA = aircraft.transform.position;
                Vector3 posB = candidate.transform.position;

                float distance = Vector3.Distance(posA, posB);

                Vector3 splineTangent = splinePath1.EvaluateTangent();

                // For the player, direction comes from its true heading rather than from its
                // spline.
                Vector3 otherDirection = isPlayerCandidate
                    ? PositionUtilities.ReturnVectorFromHeading(candidate.AircraftData.HeadingTrue)
                    : splinePath2.EvaluateTangent();

                // A positive dot means the two directions are less than 90 degrees apart.
                bool isHeadingSameDirection = Vector3.Dot(splineTangent, otherDirection) > 0.0f;

                // A player on a similar heading within 8046.6997 is taken at once and ends the
                // scan, even over a nearer AI aircraft found earlier.
                if (isPlayerCandidate && isHeadingSameDirection && PositionUtilities.DistanceWithinMeters(8046.6997f, posA, posB))
                {
                    closestAircraft = candidate;
                    break;
                }
                else if (!isPlayerCandidate)
                {
                    Vector3 toCandidate = (posB - posA).normalized;
                    float forwardProjection = Vector3.Dot(splineTangent, toCandidate);

                    // Closing speed along the line between the two aircraft, positive while the
                    // gap shrinks. Example: flying at 100 m/s straight at a stationary candidate
                    // gives 100.
                    float relativeSpeed = Vector3.Dot(aircraft.ReturnSpeedMetersPerSecond() * splineTangent - candidate.ReturnSpeedMetersPerSecond() * otherDirection, toCandidate);

                    float aheadThreshold = 0.5f;

                    // Condition 1: candidate ahead within separation distance
                    bool isAheadWithinSeparation = forwardProjection > 0f && distance < desiredSeparationDistance && distance < minDistance && Vector3.Dot(splineTangent, otherDirection) > 0;
                    // isConvergingAbeam catches a candidate roughly abeam (|projection| < 0.5) closing faster
                    // than 0.65 m/s, within 1.15 × the separation distance.
                    bool isConvergingAbeam = relativeSpeed > convergenceThreshold && Mathf.Abs(forwardProjection) < aheadThreshold && distance < desiredSeparationDistance * distanceModifier;

                    // An abeam match replaces the current pick even if it is farther away, and
                    // later ahead matches must then beat its distance.
                    if (isAheadWithinSeparation)
                    {
                        closestAircraft = candidate;
                        closestAircraftSplinePath = splinePath2;
                        minDistance = distance;
                        aircraftDistance = distance;
                    }
                    else if (isConvergingAbeam)
                    {
                        closestAircraft = candidate;
                        closestAircraftSplinePath = splinePath2;
                        minDistance = distance;
                        aircraftDistance = distance;
                    }
                }
            }

            if (closestAircraft != null)
            {
                if (closestAircraft.IsPlayer)
                {
                    var ownTangent = splinePath1.EvaluateTangent();
                    var ownPos = aircraft.transform.position;
                    var peerPos = closestAircraft.transform.position;
                    var dirToPeer = (peerPos - ownPos).normalized;
                    var tangentProjection = Vector3.Dot(ownTangent, dirToPeer);

                    float playerSpeed = closestAircraft.ReturnSpeedMetersPerSecond();

                    // The player counts as ahead when it lies within about 75 degrees of the
                    // spline tangent (dot above 0.25).
                    bool playerIsAhead = tangentProjection > 0.25f;
                    float speedMargin = playerIsAhead
                        ? -20f
                        : 20f;

                    // Example: with a player ahead at 70 m/s the target is 50, and the aircraft
                    // takes the lower of that and its base speed; with the player behind at 70 it
                    // takes at least 90. The floor keeps the target at 20 or more.
                    float targetPlayerSpeed = Mathf.Max(20f, playerSpeed + speedMargin);

                    float currentBase = aircraft.ReturnBaseSpeedMetersPerSecond();
                    float targetSpeed = playerIsAhead
                        ? Mathf.Min(currentBase, targetPlayerSpeed)
                        : Mathf.Max(currentBase, targetPlayerSpeed);

                    aircraft.SetDesiredSpeed(targetSpeed);
                }
                else
                {
                    // Only the aircraft that ResolvePriority returns is slowed, and only below the
                    // band. Above the band it is sped up. Inside the band, or when the other
                    // aircraft is returned and the gap is below the band, its speed is unchanged.
                    if (ResolvePriority(aircraft, closestAircraft, splinePath1, closestAircraftSplinePath) == aircraft &&
                        aircraftDistance < (desiredSeparationDistance - hysteresisBuffer))
                    {
                        PredictAndAdjustSpeed(aircraft, closestAircraft, splinePath1, closestAircraftSplinePath);
                    }
                    else if (aircraftDistance > (desiredSeparationDistance + hysteresisBuffer))
                    {
                        SpeedUp(aircraft);
                    }
                }
            }
            else
            {
                SpeedUp(aircraft);
            }
        }
    }

    /// <summary>
    /// Returns the aircraft that the caller will slow.
    /// </summary>
    private Aircraft ResolvePriority(Aircraft aircraftA, Aircraft aircraftB, FlightSpline splineA, FlightSpline splineB)
    {
        float speedA = aircraftA.ReturnSpeedMetersPerSecond();
        float speedB = aircraftB.ReturnSpeedMetersPerSecond();

        float ttA = splineA.ReturnTimeUntilCompleteSeconds(speedA);
        float ttB = splineB.ReturnTimeUntilCompleteSeconds(speedB);

        float priorityThresholdSeconds = 5f; // ±5s window before defaulting to speed-based priority

        // Example: ttA 300 and ttB 290 differ by 10, so A, the later finisher, is returned. With
        // 300 and 298 the faster one is returned, and A on a tie.
        if (Mathf.Abs(ttA - ttB) > priorityThresholdSeconds)
        {
            // The one farther back gets priority to let the front one pull ahead
            return ttA > ttB ? aircraftA : aircraftB;
        }
        else
        {
            // If too close in time, speed-based priority (faster one yields)
            return speedA < speedB ? aircraftB : aircraftA;
        }
    }

    private void PredictAndAdjustSpeed(
        Aircraft aircraftToAdjust,
        Aircraft otherAircraft,
        FlightSpline aircraftToAdjustSpline,
        FlightSpline otherAircraftSpline)
    {
        float speedA = aircraftToAdjust.ReturnSpeedMetersPerSecond();
        float speedB = otherAircraft.ReturnSpeedMetersPerSecond();

        float direct = Vector3.Distance(aircraftToAdjust.transform.position, otherAircraft.transform.position);

        float closingSpeed = Mathf.Max(speedA, 0.1f);
        // Example: 400 apart at 100 m/s gives 4 seconds. The clamp keeps the look-ahead between 2
        // and 20 seconds, and the 0.1 floor avoids dividing by zero.
        float timeToClose = Mathf.Clamp(direct / closingSpeed, 2f, 20f);

        // SplineT is moved by the distance flown as a fraction of the path length and wrapped to
        // 0..1 with Repeat, so this is a rough future spot.
        float lengthA = Mathf.Max(aircraftToAdjustSpline.SplineLength, 0.1f);
        float lengthB = Mathf.Max(otherAircraftSpline.SplineLength, 0.1f);
        float futureTA = aircraftToAdjustSpline.SplineT + speedA * timeToClose / lengthA;
        float futureTB = otherAircraftSpline.SplineT + speedB * timeToClose / lengthB;
        futureTA = Mathf.Repeat(futureTA, 1f);
        futureTB = Mathf.Repeat(futureTB, 1f);

        float futureRemainingA = aircraftToAdjustSpline.ReturnRemainingDistanceAtT(futureTA);
        float futureRemainingB = otherAircraftSpline.ReturnRemainingDistanceAtT(futureTB);

        // Convert remaining distance to remaining time
        float timeToGoA = futureRemainingA / speedA;
        float timeToGoB = futureRemainingB / speedB;

        // Adjusts when the predicted arrival gap is under desiredSeparationSeconds, or when this
        // aircraft will have less distance left than the other.
        if (Mathf.Abs(timeToGoA - timeToGoB) < desiredSeparationSeconds || futureRemainingA < futureRemainingB)
        {
            float targetTotalTime = otherAircraftSpline.ReturnTimeUntilCompleteSeconds(speedB) + desiredSeparationSeconds;
            // Aims to finish desiredSeparationSeconds after the other aircraft. Example: if the
            // other needs 300 s, the target is 480 s, and 48,000 remaining gives 100; the result
            // is rounded to a whole number, then clamped between min and base speed.
            float newSpeedA = Mathf.RoundToInt(aircraftToAdjustSpline.RemainingDistance / targetTotalTime);
            newSpeedA = Mathf.Clamp(newSpeedA, aircraftToAdjust.ReturnMinSpeedMetersPerSecond(), aircraftToAdjust.ReturnBaseSpeedMetersPerSecond());

            aircraftToAdjust.SetDesiredSpeed(newSpeedA);
        }
    }

    private void SpeedUp(Aircraft aircraftToAdjust)
    {
        // Called every pass for aircraft with no constraining neighbour, so their speed returns to
        // base.
        aircraftToAdjust.SetDesiredSpeed(aircraftToAdjust.ReturnBaseSpeedMetersPerSecond());
    }

    private void Start()
    {
        dutyCycleTimer = Time.time;
    }
}
