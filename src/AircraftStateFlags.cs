/*
 * Holds one aircraft's controller and flight-phase state as serializable public fields, grouped
 * under Unity inspector headers, which other code reads and writes directly. Integer assignments
 * use -1 and strings use empty to mean "unassigned", and the computed properties test against
 * those markers or compare the assigned values with the last spoken ones. SetToGoAroundState and
 * ResetGoAroundState change a group of flags together when a go-around begins or ends. SetIfrType
 * sorts the flight plan's departure procedure into one of the IfrType cases.
 */
using System;
using UnityEngine;

[Serializable]
public class AircraftStateFlags
{
    /// <summary>
    /// SetIfrType picks one of these cases; the RNav cases differ by whether the assigned SID has a
    /// top altitude and whether it has altitude restrictions.
    /// </summary>
    public enum IfrType
    {
        NoSid,
        VectorsSid,
        RNavHasTopAltAndHasRestrictions,
        RNavNoTopAltAndHasRestrictions,
        RNavNoTopAltAndNoRestrictions,
    }

    [Header("Assignments")]
    public int assignedAltitude = -1;
    public int assignedSpeed = -1;
    /// <summary>
    /// An empty string means no squawk; HasAssignedSquawk uses IsNullOrEmpty, so null also reads as
    /// unassigned.
    /// </summary>
    public string assignedSquawk = string.Empty;
    public string assignedRunway = string.Empty;
    public bool assignedExtendedThreshold = true;
    public bool gateAssignmentComplete;
    public GateDetails assignedGate;
    public CommDetails assignedCenter;
    public WorldPosition takeoffWorldPos;
    public string clearedDirectWaypointId = string.Empty;
    public string gateDoesNotExist = string.Empty;
    public string clearedDescentWaypointId = string.Empty;
    public int instructionOnSpeed = -1;
    public int DistanceToTOD;
    public GateDetails unapplicableGate;
    public bool realWorldGate;

    public AICommunicationSystem.ControllerAI previousCenterController;
    public AICommunicationSystem.ControllerAI priorPreviousCenterController;


    [Header("Descent")]

    public bool waitingCallReadyDescent;
    public bool hasDescentInstruction;
    public bool hasApproachInstruction;
    public bool hasEnteredStar;
    public bool forceExpectStar;
    public bool descentWaypointSeen;


    [Header("Vectoring")]

    public bool wasInVectorInstruction;
    public VectorInstructions.VectorInstruction currentVectorInstruction;
    public VectorInstructions.VectorInstruction lastVectorInstruction;
    public VectorInstructions.VectorInstruction customVectorInstruction;
    public bool hasEnteredVectorBetweenLegs;


    [Header("Speed")]

    public bool hasEnteredSpeedRestriction;

    [Header("Flight Type")]

    public bool isIfr;
    public bool isVfr;
    public IfrType ifrType;

    [Header("Flight State")]

    public bool hasFlightPlan;
    public bool hasIfrClearance;
    public bool hasChangedDescent;
    public bool finalDescentPathComplete;

    [Header("Clearance Flags")]

    public bool stateNewRunwayInIfrClearance;

    [Header("Ground Flags")]

    public bool pushbackHalt;
    public bool waitingPushbackClearance;
    public bool hasPushbackClearance;
    public bool taxiHoldShort;
    public bool hasTaxiInstructions;
    public bool wrongfulPushbackWarning;
    public bool isWaitingRunwayCrossing;
    public float waitingRunwayCrossingTime;
    public Pathing.TaxiPoint finalTaxiPoint = null;

    [Header("Tower Departure Flags")]

    public bool holdShortRunwayInstruction;
    public bool lineupAndWaitInstruction;
    public bool isReadyForDeparture;
    public bool hasTakeoffClearance;
    public bool wrongfulTakeoffWarning;
    public bool squawkReminder;
    public bool readyForRadarContact;
    public bool givenRadarContact;
    public bool isBacktrackDeparture;
    public bool hasBacktrackInstruction;

    [Header("Tower Arrival Flags")]

    public bool hasSpokenContinue;
    public bool isLandingPhase;
    public bool hasLandingClearance;
    public bool hasLanded;
    
    [Header("Go Around Flags")]

    public bool isGoingAround;
    public bool isGoingAroundFromVisual;
    public bool isAssignedGoAroundPath;
    public bool hasGoAroundPassedAirport;

    [Header("Approach Flags")]

    public bool traconHandlesApproach;
    public bool isOnApproach;
    public bool isClearedIaf;
    public bool isClearedIf;
    public bool calledEstablished;
    public bool refreshedOnHoldForRelease;
    public bool waitingCallFieldInSight;
    public bool calledFieldInSight;

    [Header("Center Flags")]

    public bool centerRadarContact;
    public bool centerAcknowledgeGoAround;
    public bool hasReachedCruise;
    
    /// <summary>
    /// Starts at the same -1 marker as assignedAltitude, so the two already compare equal before
    /// anything is assigned or spoken.
    /// </summary>
    public int lastSpokenAltitude = -1;
    public int lastSpokenSpeed = -1;
    public string lastSpokenAltimeter = string.Empty;
    /// <summary>
    /// This is true while both fields still hold -1, as well as after the assigned altitude has
    /// been spoken.
    /// </summary>
    public bool LastSpokenAltSame => lastSpokenAltitude == assignedAltitude;
    public bool LastSpokenSpeedSame => lastSpokenSpeed == assignedSpeed;
    public Frequency lastAnnouncedFrequency;

    [Header("Spoken Flags")]
    public bool hasSpokenRadarContact;
    public bool hasSpokenVectorsForApproach;
    public bool hasSpokenVectorsAirport;
    public bool hasSpokenOffCourse;
    public bool hasSpokenClearedLocalizer;
    public bool hasSpokenLeavingStar;
    public bool hasSpokenExpectStar;

    [Header("AI Traffic Flags")]

    public bool trafficCommunicationStarted;
    public bool trafficCommunicationComplete;
    public bool handedOffTower;
    public bool handedOffTracon;
    public bool handedOffCenter;
    public bool ifrClearanceRequestSubmitted;
    public bool takeoffRequestSubmitted;
    public bool taxiToRunwayRequestSubmitted;
    public bool taxiToGateRequestSubmitted;
    public bool pushbackRequestSubmitted;
    public bool isWaitingRunwayHoldShort;
    public bool blockedRunwayOnLanding;
    public bool clearOfRunwayLanding;
    public bool enteredGoAroundState;
    public bool destroyAtRunwayTurnoff;

    public bool hasNoTaxiPath;

    public Pathing.RunwayPath runwayHoldShort;

    public bool isWaitingRunwayThreshold;
    public Pathing.RunwayPath runwayThreshold;
    public WorldPosition runwayTakeoffPos;

    [Header("AI Traffic Takeoff Pitch")]
    public float takeoffPitchTimer;
    public bool startedTakeoffPitch;

    [Header("AI Traffic Landing Flare")]
    public float flareTimer;
    public bool startedFlare;
    public bool isFlareComplete;
    [Space]
    public bool hasRoomToEnterHoldShortRunway;
    public bool isWaitingForTaxiAircraft;
    public Aircraft holdingForTaxiAircraft;
    public bool blockSpeedInstructions;
    public bool isToldToHoldTaxiPosition;
    
    public bool HasAssignedSquawk => !string.IsNullOrEmpty(assignedSquawk);
    public bool HasAssignedRunway => !string.IsNullOrEmpty(assignedRunway);
    /// <summary>
    /// Both -1 and 0 count as no assignment, so an assigned value of 0 reports false here.
    /// </summary>
    public bool HasAssignedAlt => assignedAltitude != -1 && assignedAltitude != 0;
    public bool HasAssignedSpeed => assignedSpeed != -1 && assignedSpeed != 0;

    [Header("AI Traffic Debugging")]

    public bool skipPushback;

    /// <summary>
    /// Only runwayTakeoffPos is built here, at the world origin for the given player data; every
    /// other field keeps its declared initializer or type default.
    /// </summary>
    public AircraftStateFlags(PlayerData playerData)
    {
        runwayTakeoffPos = new WorldPosition(Vector3.zero, playerData);
    }

    /// <summary>
    /// Sets isGoingAround and clears landing clearance, field-in-sight, IAF/IF clearance and the
    /// localizer vector state. hasSpokenVectorsForApproach is set to true while the flags around it
    /// are cleared.
    /// </summary>
    public void SetToGoAroundState()
    {
        isGoingAround = true;
        hasLandingClearance = false;
        waitingCallFieldInSight = false;
        calledFieldInSight = false;
        isClearedIaf = false;
        isClearedIf = false;
        currentVectorInstruction.ResetGaveLocalizerVector();
        hasSpokenVectorsForApproach = true;
        hasGoAroundPassedAirport = false;
        centerAcknowledgeGoAround = false;
        hasSpokenClearedLocalizer = false;
    }

    /// <summary>
    /// Clears only the go-around flags and blockedRunwayOnLanding. It does not restore the
    /// clearances that SetToGoAroundState removed, and it leaves hasGoAroundPassedAirport and
    /// centerAcknowledgeGoAround as they are.
    /// </summary>
    public void ResetGoAroundState()
    {
        blockedRunwayOnLanding = false;
        isAssignedGoAroundPath = false;
        isGoingAround = false;
        enteredGoAroundState = false;
    }

    /// <summary>
    /// The checks run in order and the first match wins: no SID, then a vectors SID, then top
    /// altitude with restrictions, then restrictions without a top altitude. Everything else falls
    /// into RNavNoTopAltAndNoRestrictions, including a SID that has a top altitude but no
    /// restrictions.
    /// </summary>
    public void SetIfrType(FlightPlan plan)
    {
        if (!plan.planHasSid)
        {
            ifrType = IfrType.NoSid;
            return;
        }

        // assignedSid is read only after planHasSid has passed the check above.
        if (plan.assignedSid.Type == ProcedureRoute.ProcedureType.Vectors)
        {
            ifrType = IfrType.VectorsSid;
            return;
        }

        if (plan.assignedSid.HasTopAltitude && plan.assignedSid.HasAltitudeRestrictions)
        {
            ifrType = IfrType.RNavHasTopAltAndHasRestrictions;
            return;
        }

        if (!plan.assignedSid.HasTopAltitude && plan.assignedSid.HasAltitudeRestrictions)
        {
            ifrType = IfrType.RNavNoTopAltAndHasRestrictions;
            return;
        }
        ifrType = IfrType.RNavNoTopAltAndNoRestrictions;
    }
}
