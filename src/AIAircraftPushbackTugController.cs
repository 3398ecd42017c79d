/*
 * Drives one parked aircraft's pushback tug through a set of phases: spawn ahead of the aircraft,
 * drive in to the wheel point, ride along while the aircraft moves on its spline, wait to
 * disconnect, drive away along a spline built from the aircraft's path, then despawn after a
 * timeout. SpawnTug must run first to set the offsets. Sync must run before the attached and
 * drive-away phases, because both read the aircraft spline it stores. SetPushbackState does each
 * phase's one-time setup, and Update runs the per-frame tick for the current phase. When the
 * aircraft is in the sim, Update first asks the injector to create a matching sim object for the
 * tug.
 */
using System.Collections.Generic;
using System.Linq;
using TrafficAI;
using UnityEngine;
using UnityEngine.Splines;

public class AIAircraftPushbackTugController : MonoBehaviour
{
    /// <summary>
    /// MoveToAircraft, WaitDisconnectTug and MoveAwayFromAircraft advance by themselves when their
    /// timers run out; Idle, SyncPositionToAircraft and AwaitDespawn change only through
    /// SetPushbackState.
    /// </summary>
    public enum PushbackState
    {
        Idle,
        MoveToAircraft,
        SyncPositionToAircraft,
        WaitDisconnectTug,
        MoveAwayFromAircraft,
        AwaitDespawn,
    }

    [SerializeField] private Aircraft aircraft;
    [SerializeField] private PushbackTugController pushbackTugPrefab;
    [SerializeField] private CommonData commonData;
    [SerializeField] private VoidEvent onResetTraffic;

    public bool IsTugSequenceComplete { get; private set; }

    /// <summary>
    /// Set true on entering SyncPositionToAircraft and cleared on entering WaitDisconnectTug.
    /// </summary>
    public bool DoDisconnectReadyFlag { get; private set; }


    /// <summary>
    /// Seconds the tug stays parked in AwaitDespawn before it is destroyed.
    /// </summary>
    private const float timeToDespawn = 60f;
    /// <summary>
    /// Seconds for the drive-away, set in Sync from the aircraft spline length.
    /// </summary>
    private float moveFromDuration;


    // Controller state
    private PushbackState pushbackState = PushbackState.Idle;

    // Shared state
    private PushbackTugController tugInstance;
    /// <summary>
    /// Guards SpawnTug against creating a second tug; nothing in this class clears it, even after
    /// the tug is destroyed.
    /// </summary>
    public bool tugSpawnedFlag;

    // Path references
    private SplineContainer aircraftSplinePath; // passed from controller
    private SplineContainer tugSplinePath;       // constructed on demand

    // Spline offset
    private float splineOffset;
    /// <summary>
    /// Parking offset after the 0.1 scale: how far ahead of the aircraft along its heading the tug
    /// sits while attached.
    /// </summary>
    private float offsetUnits;
    /// <summary>
    /// Spline parameter on a 0..1 scale; set to 1 on entering MoveAwayFromAircraft so the
    /// drive-away runs the tug spline from its end back to 0.
    /// </summary>
    private float followAircraftT = 0f;

    private float fromWheelOffsetMeters;

    System.Action tugConnectedCallback;

    /// <summary>
    /// Time.time when the current timed phase began; each timed tick measures elapsed time from
    /// here.
    /// </summary>
    private float deltaTimer;

    // Sim injection tracking
    private bool tugPendingSim = false;

    // Idle world position — captured at park time and after driving away
    private WorldPosition idleWorldPos;

    private TrafficAI.TrafficTaxiProfile TaxiProfile => aircraft.AILogicController.TaxiProfile;

    public void SpawnTug()
    {
        if (tugSpawnedFlag) return;

        // Feet converted to metres, plus the extra offset. Example: ParkingOffsetX 10 and
        // tugExtraOffset 2 give 3.048 + 2 = 5.048 m.
        float parkingOffsetMeters = aircraft.AircraftData.ParkingOffsetX * 0.3048f + aircraft.AircraftPerformanceData.tugExtraOffset;
        // The extra offset added above is taken back out here, so this is tugParkOffset plus the
        // converted parking offset alone.
        fromWheelOffsetMeters = aircraft.AircraftPerformanceData.tugParkOffset + parkingOffsetMeters - aircraft.AircraftPerformanceData.tugExtraOffset;
        // With the example above this is 0.5048; the same 0.1 factor is applied to the spawn
        // offset and to the drive-away speed, so all three share one scale.
        offsetUnits = parkingOffsetMeters * 0.1f;

        // The spawn point lies ahead of the aircraft on its heading, facing back towards it.
        var (startPos, startRot) = ReturnAircraftStartOffsetPosition();

        tugInstance = Instantiate(pushbackTugPrefab, startPos, startRot);
        tugInstance.name = "Tug_" + aircraft.name;
        tugInstance.tugModel = aircraft.AircraftPerformanceData.tug;
        tugInstance.transform.SetParent(aircraft.AircraftData.TrafficManager.trafficTugHolder, true);

        // Freeze the idle world position at spawn.
        idleWorldPos = new WorldPosition(tugInstance.transform.position, aircraft.CommonData.PlayerData);

        tugSpawnedFlag = true;
    }

    public void Sync(SplineContainer splinePath, System.Action OnTugConnected)
    {
        aircraftSplinePath = splinePath;
        tugConnectedCallback = OnTugConnected;

        var length = splinePath.CalculateLength();
        // Turns the world offset into a fraction of the spline parameter. Example: 0.5048 over a
        // length of 50 gives about 0.0101, which the attached tick subtracts from the aircraft's
        // T.
        splineOffset = offsetUnits / length;

        // Example: a length of 50 and TugSpeedMetersPerSecond 5 give 50 / 0.5 = 100 seconds.
        moveFromDuration = length / (TaxiProfile.TugSpeedMetersPerSecond * 0.1f);
    }

    public void SetPushbackState(PushbackState state)
    {
        // Re-entering the current state is ignored, so timers are not reset and the callback does
        // not fire twice.
        if (pushbackState == state)
            return;

        // Any change away from MoveToAircraft fires the connected callback, whether the drive-in
        // finished or was cut short by another state.
        if (pushbackState == PushbackState.MoveToAircraft)
        {
            tugConnectedCallback?.Invoke();
        }

        pushbackState = state;

        switch (pushbackState)
        {
            case PushbackState.Idle:
                break;

            case PushbackState.MoveToAircraft:
                deltaTimer = Time.time;
                // The engine-state message is sent only once the tug has a sim object id.
                if (tugInstance != null && tugInstance.tugObjectId > 0)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftEngineStateChange(tugInstance.tugObjectId, 1, true);
                }
                break;

            case PushbackState.WaitDisconnectTug:
                deltaTimer = Time.time;
                DoDisconnectReadyFlag = false;
                break;

            case PushbackState.MoveAwayFromAircraft:
                // The drive-away path starts as a copy of the aircraft controller's current path.
                // It is then reshaped so its last knot is the tug and its first knot is the idle
                // position.
                var moveAwayTugSplineObject = new GameObject("TugSpline_" + aircraft.FlightPlan.planCallsign + "-" + aircraft.AircraftData.IcaoType);
                moveAwayTugSplineObject.transform.SetParent(aircraft.SplineHolder);
                moveAwayTugSplineObject.transform.position = aircraft.AILogicController.SplineController.SplinePath.transform.position;
                var tugSpline = moveAwayTugSplineObject.AddComponent<SplineContainer>();
                var newSpline = tugSpline[0];

                // Overwrite knots array
                var knotList = aircraft.AILogicController.SplineController.SplinePath[0].Knots.ToList();

                var splineKnot = new BezierKnot();
                // Knot positions are local to the new spline object, so world points are converted
                // with InverseTransformPoint and flattened to y = 0.
                var tugLastSplinePos = moveAwayTugSplineObject.transform.InverseTransformPoint(tugInstance.transform.position);
                tugLastSplinePos = tugLastSplinePos.ReturnWith(y: 0f);
                splineKnot.Position = tugLastSplinePos;
                knotList[knotList.Count - 1] = splineKnot;

                // This point lies one unit behind the tug. It is placed just before the tug knot,
                // so the tug first heads that way when it leaves.
                var tugForwardPosWithZeroY = (tugInstance.transform.position + -tugInstance.transform.forward).ReturnWith(y: 0f);
                var tugTargetDir = moveAwayTugSplineObject.transform.InverseTransformPoint(tugForwardPosWithZeroY);

                var ownSplinePos = moveAwayTugSplineObject.transform.InverseTransformPoint(aircraft.transform.position.ReturnWith(y: 0f));
                var dirToOwnAircraft = (ownSplinePos - tugLastSplinePos).normalized;

                // Remove spline knots between the tug & aircraft pathing if required
                var removalIndices = new List<int>();
                // The first and last knots are skipped because both are overwritten. Knots within
                // about 60 degrees of the tug-to-aircraft direction (dot above 0.5) are dropped.
                for (int i = 1; i < knotList.Count - 1; i++)
                {
                    var knotPos = (Vector3)knotList[i].Position;
                    var knotDir = (knotPos - tugLastSplinePos).normalized;
                    var headingMatch = Vector3.Dot(dirToOwnAircraft, knotDir);
                    if (headingMatch > 0.5f)
                    {
                        removalIndices.Add(i);
                    }
                }
                // Removing from the highest index down keeps the stored lower indices valid.
                for (int i = removalIndices.Count - 1; i >= 0; i--)
                    knotList.RemoveAt(removalIndices[i]);

                splineKnot = new BezierKnot();
                splineKnot.Position = tugTargetDir;
                // Inserting at Count - 1 puts this knot just before the tug knot.
                knotList.Insert(knotList.Count - 1, splineKnot);

                // Knot 0 starts at the frozen idle position.
                splineKnot = new BezierKnot();
                var idleSplinePos = idleWorldPos.Position.ReturnWith(y: 0f);
                idleSplinePos = moveAwayTugSplineObject.transform.InverseTransformPoint(idleSplinePos);

                splineKnot.Position = idleSplinePos;
                knotList[0] = splineKnot;

                newSpline.Knots = knotList;
                // AutoSmooth recomputes tangents from the knot positions, since new BezierKnot
                // values carry zero tangents.
                newSpline.SetTangentMode(TangentMode.AutoSmooth);

                tugSplinePath = tugSpline;

                // The drive-away tick lerps T from this value down to 0, so the tug runs from its
                // own knot at the end to the idle knot at the start.
                followAircraftT = 1f;

                deltaTimer = Time.time;
                break;

            case PushbackState.SyncPositionToAircraft:
                DoDisconnectReadyFlag = true;
                break;

            case PushbackState.AwaitDespawn:
                deltaTimer = Time.time;
                if (tugInstance != null && tugInstance.tugObjectId > 0)
                {
                    aircraft.AircraftData.TrafficInjector.AircraftEngineStateChange(tugInstance.tugObjectId, 1, false);
                }
                break;
        }
    }

    private void OnTickMoveToAircraft()
    {
        var followSplinePos = ReturnAircraftWheelOffsetPosition();

        // Example: TugMoveToDuration 10 with 5 seconds elapsed gives delta 0.5, which the speed
        // curve then reshapes.
        var delta = Mathf.Clamp01((Time.time - deltaTimer) / TaxiProfile.TugMoveToDuration);
        var lerpPos = TaxiProfile.TugMoveToSpeedCurve.Evaluate(delta);
        // Both ends are recomputed from the aircraft every frame, so the path follows the aircraft
        // if it moves or turns.
        var newPos = Vector3.Lerp(ReturnAircraftStartOffsetPosition().startPos, followSplinePos, lerpPos);

        SetPosition(newPos);

        if (delta >= 1)
        {
            // Leaving MoveToAircraft here fires the connected callback inside SetPushbackState.
            SetPushbackState(PushbackState.SyncPositionToAircraft);
        }
    }

    private void OnTickSyncPositionToAircraft()
    {
        // Tug always lives at the aircraft's wheel position.
        SetPosition(ReturnAircraftWheelOffsetPosition());

        float aircraftT = aircraft.AILogicController.SplineController.SplineLerpT;
        // Example: an aircraft T of 0.3 minus an offset of 0.0101 gives 0.2899; the clamp keeps
        // the result at 0 near the start of the path.
        followAircraftT = Mathf.Clamp01(aircraftT - splineOffset);

        aircraftSplinePath.Evaluate(followAircraftT, out _, out var tangent, out _);

        // Only the facing comes from the spline; the position comes from the wheel offset above.
        tugInstance.transform.rotation = Quaternion.LookRotation(tangent);
    }

    private void OnTickWaitDisconnectTug()
    {
        // A pure wait: the tug is not moved during this phase.
        var delta = Mathf.Clamp01((Time.time - deltaTimer) / TaxiProfile.TugDisconnectDuration);

        if (delta >= 1)
        {
            SetPushbackState(PushbackState.MoveAwayFromAircraft);
        }
    }

    private void OnTickMoveFromAircraft()
    {
        var delta = Mathf.Clamp01((Time.time - deltaTimer) / moveFromDuration);
        // The curve output is clamped, so curve keys outside 0..1 cannot push T off the spline.
        var lerpPos = Mathf.Clamp01(TaxiProfile.TugMoveFromSpeedCurve.Evaluate(delta));
        lerpPos = Mathf.Lerp(followAircraftT, 0f, lerpPos);

        // Keeps the tug spline at the aircraft spline's position each frame, so evaluated points
        // move with it.
        tugSplinePath.transform.position = aircraftSplinePath.transform.position;

        // On the final frame the tug is not moved, so the idle position recorded below is where
        // the previous frame left it.
        if (delta >= 1)
        {
            // Freeze idle position where the tug settles after
            // driving away from the aircraft.
            idleWorldPos = new WorldPosition(tugInstance.transform.position, aircraft.CommonData.PlayerData);

            SetPushbackState(PushbackState.AwaitDespawn);

            // The spline is destroyed only after the state has switched, so no later tick
            // evaluates it.
            if (tugSplinePath) Destroy(tugSplinePath.gameObject);

            IsTugSequenceComplete = true;
        }
        else
        {
            tugSplinePath.Evaluate(lerpPos, out _, out var tangent, out var up);

            // Up is forced to world up, so the tug stays level whatever the spline's own up vector
            // is.
            var tugRot = Quaternion.LookRotation((Vector3)tangent, Vector3.up);

            SetPosition(tugSplinePath.EvaluatePosition(lerpPos));
            tugInstance.transform.rotation = tugRot;
        }
    }

    private void OnTickAwaitDespawn()
    {
        if (tugInstance)
        {
            SetWorldPosition();
        }

        // The tug despawns once 60 seconds have passed since entering AwaitDespawn.
        if ((Time.time - deltaTimer) < timeToDespawn)
            return;

        tugInstance.DestroySelf();
    }

    private (Vector3 startPos, Quaternion startRot) ReturnAircraftStartOffsetPosition()
    {
        Vector3 heading = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
        Quaternion startRot = Quaternion.LookRotation(-heading, Vector3.up);

        // Example: a fromWheelOffsetMeters of 8 puts the spawn point 0.8 units ahead of the
        // aircraft.
        return (aircraft.transform.position + heading * fromWheelOffsetMeters * 0.1f, startRot);
    }

    // Authoritative aircraft wheel position used for every move phase.
    private Vector3 ReturnAircraftWheelOffsetPosition()
    {
        var heading = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
        // Uses the same heading as the spawn point, but at offsetUnits: the point the tug drives
        // to and rides at.
        return aircraft.transform.position + heading * offsetUnits;
    }

    private void SetPosition(Vector3 targetPosXZ)
    {
        // Height always comes from the aircraft's altitude, so callers supply only the horizontal
        // position.
        float aircraftAlt = GizmoUtilities.ReturnGizmoDrawPosition(aircraft.transform.position, aircraft.AircraftData.Altitude).y;
        tugInstance.transform.position = new Vector3(targetPosXZ.x, aircraftAlt, targetPosXZ.z);
    }

    /// <summary>
    /// Snaps the tug to the frozen idle world position.
    /// </summary>
    private void SetWorldPosition()
    {
        SetPosition(idleWorldPos.Position);
    }

    /// <summary>
    /// State and tugSpawnedFlag are left unchanged, so a later SpawnTug will not create a new tug.
    /// </summary>
    public void RemoveTug()
    {
        if (tugInstance)
        {
            tugInstance.DestroySelf();
        }
    }

    private void Update()
    {
        if (!aircraft)
        {
            if (tugInstance)
                tugInstance.DestroySelf();
            return;
        }

        if (!tugInstance)
        {
            return;
        }

        if (aircraft.AircraftData.InSim)
        {
            // Handle pending sim injection
            if (!tugPendingSim && tugInstance.tugObjectId <= 0)
            {
                var tugGeoCoords = TransformUtilities.InverseTransformCoord(tugInstance.transform.position, commonData.PlayerData);
                float tugTrueHeading = PositionUtilities.ReturnHeadingFromVector(tugInstance.transform.forward);

                SimInjector injector = aircraft.AircraftData.TrafficInjector;
                injector.TryInjectTug(
                    aircraft.AircraftPerformanceData.tug,
                    "Tug_" + aircraft.AircraftData.AIExternalId,
                    tugGeoCoords.latitude,
                    tugGeoCoords.longitude,
                    tugTrueHeading,
                    tugInstance);
                tugPendingSim = true;
                // The frame that sends the request skips the phase tick.
                return;
            }
            else if (tugPendingSim && tugInstance.tugObjectId > 0)
            {
                // Once an id has arrived the pending mark is cleared; the first condition needs an
                // id of 0 or less, so no second request follows.
                tugPendingSim = false;
            }
        }

        switch (pushbackState)
        {
            case PushbackState.Idle:
                if (tugInstance)
                {
                    SetWorldPosition();
                }
                return;

            case PushbackState.MoveToAircraft:
                OnTickMoveToAircraft();
                return;

            case PushbackState.SyncPositionToAircraft:
                OnTickSyncPositionToAircraft();
                return;

            case PushbackState.WaitDisconnectTug:
                OnTickWaitDisconnectTug();
                return;

            case PushbackState.MoveAwayFromAircraft:
                OnTickMoveFromAircraft();
                return;

            case PushbackState.AwaitDespawn:
                OnTickAwaitDespawn();
                return;
        }
    }
}
