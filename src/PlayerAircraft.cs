/*
 * Presents the player's own aircraft to the traffic simulation: each read of WorldPosition or
 * AircraftData first copies the latest values from the shared player data into the base Aircraft
 * state. Tuning a frequency looks up a controller through an event, resets speech state, passes
 * that controller to the base class and fills the action stack with the requests it offers. A
 * coroutine may then announce the aircraft once that controller's radio is ready. Toolbar picks
 * are buffered by name and resolved in Update, then sent to the tuned controller. A second radio
 * can spawn an ATIS engine for the closest airport, and in the editor a debug flight mode moves
 * the player data itself.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AICommunicationSystem;
using static AircraftTypes;
using ControllerVoices;
using UnityEngine;

public class PlayerAircraft: Aircraft
{
    [Header("Player Aircraft")]
    [SerializeField]
    private StringEvent onTryTuneFrequency;
    
    [SerializeField]
    private StringEvent onSetRadioTitle1;

    [SerializeField]
    private StringEvent onSetRadioTitle2;
    
    [SerializeField]
    private PlayerActionStack actionStack;
    
    [SerializeField]
    private CommDetailsValue tunedFrequencyValue;
    
    [SerializeField]
    private FrequencyManagement.ReturnControllerByCommEvent onFrequencyRequestByComm;
    
    [SerializeField]
    private PlayerActionEvent onPlayerActionSubmitted;

    [SerializeField]
    private SpeechTranscription speechTranscription;
    
    [SerializeField]
    private AtisSpeechEngine atisProxyPrefab;
    
    [SerializeField]
    public VoidEvent onStopAllSpeechAndReset;

    [SerializeField] 
    public BoolValue lockSpeechFile;



    /// <summary>
    /// Copy of the last request list put on the action stack, compared ignoring order in
    /// RefreshRequestActions.
    /// </summary>
    private List<PlayerAction> cachedActions = new List<PlayerAction>();

    /// <summary>
    /// Starts at 18000 and is used until the first refresh, which only happens once
    /// cachedTransLevelDutyCycle seconds have passed since Start.
    /// </summary>
    private int cachedTransitionLevel = 18000;
    
    private AtisSpeechEngine atisProxyInstance;

    /// <summary>
    /// Set from outside and consumed by the next successful tune; it is cleared after every
    /// announce attempt and whenever auto respond is off.
    /// </summary>
    private bool announceOnFrequencyChange;

    /// <summary>
    /// Keeps a second announce coroutine from starting while one is still waiting for the
    /// controller's radio.
    /// </summary>
    private bool announceSelfRunning;

    /// <summary>
    /// Seconds between lookups of the closest airport's transition level, so the search does not
    /// run on every AircraftData read.
    /// </summary>
    private const float cachedTransLevelDutyCycle = 30f;
    
    private float cachedTransLevelStartTime;

    private int CachedTransitionLevel
    {
        get
        {
            return CacheAndReturnTransitionLevel();
        }
    }

    /// <summary>
    /// The base position object is overwritten with the player's coordinate on every read, so
    /// callers always see the live position rather than a stored one.
    /// </summary>
    public override WorldPosition WorldPosition
    {
        get
        {
            base.WorldPosition.worldCoord = commonData.PlayerData.PlayerWorldCoord;
            return base.WorldPosition;
        }
    }

    public override AircraftData AircraftData
    {
        get
        {
            base.AircraftData.SetHeadingMagnetic(commonData.PlayerData.magneticHeading);
            base.AircraftData.SetHeadingTrue(commonData.PlayerData.trueHeading);
            base.AircraftData.SetIsOnGround(commonData.PlayerData.isOnGround);
            base.AircraftData.SetTransponderValue(commonData.PlayerData.transponderValue);
            // Above the transition level the pressure altitude is reported, otherwise the plain
            // altitude; with the level at 18000, an altitude of 20000 reports pressureAltitude and
            // 5000 reports altitude.
            bool usePressure = CachedTransitionLevel < (int)commonData.PlayerData.altitude;
            base.AircraftData.SetAltitude(usePressure ? 
                commonData.PlayerData.pressureAltitude : 
                commonData.PlayerData.altitude);
            base.AircraftData.SetAirSpeedKnots(commonData.PlayerData.airspeedKnots);
            base.AircraftData.SetGroundSpeedKnots(commonData.PlayerData.groundVelocity);
            return base.AircraftData;
        }
    }

    private string playerActionToolbarBuffer = string.Empty;

    public override ControllerCharacter ReturnCharacter()
    {
        return commonData.AutoRespondCharacterSet.CurrentAutoRespondCharacter;
    }
    
    public override void SetControllerAI(ControllerAI controllerAI)
    {
        base.SetControllerAI(controllerAI);
        RefreshRequestActions(controllerAI);
    }

    /// <summary>
    /// Request actions are cleared first, so a null or empty list from the controller leaves the
    /// stack with no requests. Either way the new list is added; the cached copy is only replaced
    /// when its contents differ.
    /// </summary>
    public void RefreshRequestActions(ControllerAI controllerAI)
    {
        actionStack.ClearRequestActions();
        List<PlayerAction> playerActions = controllerAI.ReturnPlayerRequestFromTasks(this);
        if (playerActions == null || playerActions.Count == 0)
        {
            return;
        }

        // If the new list matches the last one shown, ignoring order, the stack is refilled
        // without replacing the cached copy.
        if (ObjectUtilities.ListsAreEqualIgnoreOrder(cachedActions, playerActions))
        {
            actionStack.AddRequestActions(playerActions, false);
            return;
        }

        // ToList stores a separate list, so later changes to the controller's list do not alter
        // the comparison baseline.
        cachedActions = playerActions.ToList();
        
        actionStack.AddRequestActions(playerActions, false);
    }

    public void SetAnnounceOnFrequencyChange(bool state)
    {
        announceOnFrequencyChange = state;
    }

    /// <summary>
    /// An invalid frequency (no controller returned) clears the radio title, both action lists and
    /// the current controller registration. A valid one resets speech, shows the controller's title
    /// and switches to it; an announce coroutine only starts when auto respond is on, an announce
    /// was requested and none is already running.
    /// </summary>
    public void TryTuneFrequency(string commValue)
    {
        // Tune frequency into FrequencyManager
        // Get if tuned frequency is valid and is a controller, get if they are open, and then set the current controller
        
        ControllerAI tunedAI = onFrequencyRequestByComm.Invoke(this, commValue);

        // If controller is null e.g. invalid frequency, then reset comms
        if(tunedAI == null)
        {
            tunedFrequencyValue.SetValue(null);
            onSetRadioTitle1.Invoke(Constants.nothingTuned);
            actionStack.ClearRequestActions();
            actionStack.ClearResponseActions();
            
            if (TunedControllerAI)
            {
                TunedControllerAI.UnregisterAircraft(this);
                TunedControllerAI = null;
            }
            return;
        }

        // Speech and the transcription are reset before switching so output tied to the previous
        // controller does not carry over to the new one.
        onStopAllSpeechAndReset.Invoke();
        commonData.SpeechTranscription.ClearTranscription();
        lockSpeechFile.SetValue(false);
        
        tunedFrequencyValue.SetValue(tunedAI.CommDetails);
        onSetRadioTitle1.Invoke(tunedAI.CommDetails.commNameTitle);
        // Through the override above, this also rebuilds the request actions from the new
        // controller.
        SetControllerAI(tunedAI);

        // Prevent players responding if auto comm is off
        if (!commonData.AutoRespond.Value)
        {
            announceOnFrequencyChange = false;
            return;
        }
        
        if (!announceOnFrequencyChange)
        {
            return;
        }

        if (announceSelfRunning)
        {
            return;
        }

        StartCoroutine(AnnounceSelfAsync());
    }

    /// <summary>
    /// Recomputes only when the duty cycle has elapsed, otherwise returns the cached value. The
    /// timer restarts before the airport search, so a failed search is not retried for another 30
    /// seconds; in that case the cache is set to 18000 while -1 is returned for this call.
    /// </summary>
    private int CacheAndReturnTransitionLevel()
    {
        float deltaTime = Time.time - cachedTransLevelStartTime;
        if (deltaTime > cachedTransLevelDutyCycle || cachedTransitionLevel == -1)
        {
            cachedTransLevelStartTime = Time.time;
            Airport closestAirport = ReturnClosestAirport();
            // No airport near us, use the standard.
            if (closestAirport == null)
            {
                cachedTransitionLevel = 18000;
                return -1;
            }

            cachedTransitionLevel = closestAirport.transitionLevel;
        }

        
        
        return cachedTransitionLevel;
    }
    
    /// <summary>
    /// Each exit path clears both announce flags, so a later tune can start a new announce. If the
    /// radio is ready at the start it waits one second first; then it waits frame by frame until
    /// the radio is ready, and skips sending if the controller already counts this aircraft as
    /// announced.
    /// </summary>
    private IEnumerator AnnounceSelfAsync()
    {
        announceSelfRunning = true;
        if (TunedControllerAI == null)
        {
            announceSelfRunning = false;
            announceOnFrequencyChange = false;
            yield break;
        }
        
        PlayerAction announceAction = TunedControllerAI.TryReturnAnnounceAction(this);
        
        if (announceAction == null)
        {
            announceSelfRunning = false;
            announceOnFrequencyChange = false;
            yield break;
        }
        
        if (TunedControllerAI.RadioCommsReady)
        {
            // The one-second delay applies only when the radio is already free; if it is busy, the
            // loop below waits instead.
            yield return new WaitForSeconds(1f);
        }
        
        while (!TunedControllerAI.RadioCommsReady)
        {
            yield return null;
        }

        if (TunedControllerAI.ReturnAircraftAnnounced(this))
        {
            announceSelfRunning = false;
            announceOnFrequencyChange = false;
            yield break;
        }
        
        TextSpeakPhrase textFormat = announceAction.transmission.ReturnRandomPhrase();
        GenericPlayerAutoScript fromScript = new GenericPlayerAutoScript(
            this, 
            TunedControllerAI,
            false,
            textFormat);
        
        TunedControllerAI.SubmitGenericCommunication(this, fromScript);
        announceOnFrequencyChange = false;
        announceSelfRunning = false;
    }

    /// <summary>
    /// Any existing ATIS engine is stopped and destroyed first, even if the new tune then finds
    /// nothing. The frequency is checked only against the closest airport and must map to its ATIS
    /// frequency.
    /// </summary>
    public void TryTuneSecondaryAtis(string commValue)
    {
        // Remove any existing ATIS if we are overriding it
        if (atisProxyInstance)
        {
            atisProxyInstance.StopAtis();
            Destroy(atisProxyInstance.gameObject);
            onSetRadioTitle2.Invoke(string.Empty);
        }

        Airport closestAirport = ReturnClosestAirport();
        if (closestAirport == null)
        {
            return;
        }

        string airportIcao = closestAirport.icaoId;
        Frequency atisFrequency = closestAirport.ReturnFrequencyByComm(commValue);
        if (atisFrequency != Frequency.ATIS)
        {
            return;
        }

        atisProxyInstance = Instantiate(atisProxyPrefab);
        WorldCoordinate coord = closestAirport.WorldCoord;

        // The temporary title stays until SetRadioTitle2Async sees the engine start playing.
        onSetRadioTitle2.Invoke($"(Generating {airportIcao} ATIS)");

        atisProxyInstance.GenerateAtis(closestAirport.icaoId, coord, commonData, true);
        
        StartCoroutine(SetRadioTitle2Async(airportIcao));
    }

    /// <summary>
    /// Replaces the "Generating" title once the ATIS engine starts playing; it gives up without
    /// changing the title if the engine is missing or gets destroyed while it waits.
    /// </summary>
    private IEnumerator SetRadioTitle2Async(string airportIcao)
    {
        // Runs at most once: a missing instance ends the coroutine at once.
        while (!atisProxyInstance)
        {
            yield break;
        }

        while (atisProxyInstance && !atisProxyInstance.IsPlayingAtis)
        {
            yield return null;
        }
        
        if (!atisProxyInstance)
        {
            yield break;
        }
        
        onSetRadioTitle2.Invoke($"{airportIcao} ATIS");
    }

    // PlayerAircraft flight is defined by user input so this method should do nothing.
    public override void SetDesiredSpeed(float speed)
    {
        return;
    }

    public override float ReturnSpeedMetersPerSecond()
    {
        // One knot is 0.514444 m/s, so 100 knots gives about 51.4 m/s.
        return AircraftData.AirSpeedKnots * 0.514444f;
    }

    public override float ReturnBaseSpeedMetersPerSecond()
    {
        return ReturnSpeedMetersPerSecond();
    }

    public override float ReturnMinSpeedMetersPerSecond()
    {
        // Player aircraft's speed is driven by the player.
        return ReturnSpeedMetersPerSecond();
    }

    public void SubmitPlayerActionString(string actionName)
    {
        // Store in variable and call in 'Update'.
        playerActionToolbarBuffer = actionName;
    }

    /// <summary>
    /// The buffer is emptied before the lookup, so each submitted name is handled once. When
    /// responses are pending only they are searched, otherwise only requests; the first action with
    /// a matching name is sent, and a name with no match is dropped.
    /// </summary>
    public void ProcessPlayerActionStringFromBuffer()
    {
        if (string.IsNullOrEmpty(playerActionToolbarBuffer))
        {
            return;
        }
        
        string actionName = playerActionToolbarBuffer;
        playerActionToolbarBuffer = string.Empty;

        if (actionStack.HasResponses)
        {
            // Responses
            for (int i = 0; i < actionStack.ResponseActions.Count; i++)
            {
                if (actionStack.ResponseActions[i].actionName != actionName)
                {
                    continue;
                }
            
                SubmitPlayerAction(actionStack.ResponseActions[i]);
                break;
            }
        }
        else
        {
            // Requests
            for (int i = 0; i < actionStack.RequestActions.Count; i++)
            {
                if (actionStack.RequestActions[i].actionName != actionName)
                {
                    continue;
                }
            
                SubmitPlayerAction(actionStack.RequestActions[i]);
                break;
            }
        }
    }

    /// <summary>
    /// Returns a copy of whichever list the toolbar acts on, using the same response-before-request
    /// choice as the buffer processing.
    /// </summary>
    public List<PlayerAction> ReturnActionsToolbar()
    {
        if (!actionStack.HasResponses)
        {
            return actionStack.RequestActions.ToList();
        }
        
        return actionStack.ResponseActions.ToList();
    }
    
    /// <summary>
    /// Ignored when no controller is tuned. The action is regenerated before a phrase is picked, so
    /// the phrase comes from its refreshed transmission.
    /// </summary>
    private void SubmitPlayerAction(PlayerAction invokeAction)
    {
        if (TunedControllerAI == null)
        {
            return;
        }

        invokeAction.RegenerateAction();
        TextSpeakPhrase textFormat = invokeAction.transmission.ReturnRandomPhrase();
        GenericPlayerAutoScript fromScript = new GenericPlayerAutoScript(
            this, 
            TunedControllerAI,
            false,
            textFormat);
        
        TunedControllerAI.SubmitPlayerActionCommunication(this, fromScript, invokeAction);

        if (invokeAction.cacheTranscription)
        {
            commonData.SpeechTranscription.CacheTranscription();
        }
    }

    // Start is called before the first frame update
    protected override void Start()
    {
        // Clears any tuned frequency left in the shared value so the radio starts with nothing
        // tuned.
        base.Start();
        tunedFrequencyValue.SetValue(null);
        // The debug model is destroyed outside the editor; RunDebugFlight returns early there, so
        // it never touches the destroyed object.
        if (!Application.isEditor)
        {
            Destroy(debugModel);
        }

        cachedTransLevelStartTime = Time.time;
        commonData.PlayerData.RegisterPlayerAircraft(this);
        drawLivePath = true;
        drawTod = true;
        SpeaksTree = false;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Subscriptions are removed in OnDisable, so a disabled aircraft receives no tune or
        // action events.
        onTryTuneFrequency.OnEvent += TryTuneFrequency;
        onPlayerActionSubmitted.OnEvent += SubmitPlayerAction;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        onTryTuneFrequency.OnEvent -= TryTuneFrequency;
        onPlayerActionSubmitted.OnEvent -= SubmitPlayerAction;
    }

    // Update is called once per frame
    protected override void Update()
    {
        base.Update();
        
        // Until the application is ready, buffered toolbar actions stay in the buffer and debug
        // flight does not run.
        if (!commonData.ApplicationReady.Value)
        {
            return;
        }
        
        // Actions should be submitted immediately, but for graphical reasons we buffer them and then submit them here in update
        ProcessPlayerActionStringFromBuffer();
        RunDebugFlight();
    }
    
    /// <summary>
    /// Editor-only: it always aligns the debug model with the aircraft data, and when debug flight
    /// is enabled it writes new position, altitude and heading into the player data, which the next
    /// AircraftData read picks up.
    /// </summary>
    private void RunDebugFlight()
    {
        if (!Application.isEditor)
        {
            return;
        }
        
        float heading = AircraftData.HeadingTrue;
        float pitch = AircraftData.Pitch;
        float roll = AircraftData.Roll;
        Quaternion rotateTo = Quaternion.Euler(pitch, heading, roll);
        
        // The interpolation factor is deltaTime times 50; at 60 frames per second that is about
        // 0.83, so the model nearly reaches the target each frame.
        debugModel.transform.rotation = Quaternion.Slerp(debugModel.transform.localRotation, rotateTo, Time.deltaTime * 50.0f);

        Vector3 debugModelPosition = GizmoUtilities.ReturnGizmoDrawPosition(Vector3.zero, AircraftData.Altitude);
        debugModel.transform.position = debugModelPosition;

        PlayerData playerData = commonData.PlayerData;
        
        if (playerData.EnableDebugFlight)
        {
            playerData.magneticHeading = playerData.trueHeading;
            // The step vector points along the true heading with length FlightSpeed times the
            // frame time, and is then converted into a new latitude and longitude.
            Vector3 vectSpeed = Quaternion.Euler(0, AircraftData.HeadingTrue, 0) *
                                Vector3.forward *
                                (commonData.PlayerData.FlightSpeed * Time.deltaTime);

            WorldCoordinate coord = TransformUtilities.InverseTransformCoord(vectSpeed, playerData);
            commonData.PlayerData.playerLatitude = coord.latitude;
            commonData.PlayerData.playerLongitude = coord.longitude;
        }

        // Do 'VNav'
        if (playerData.EnableDebugFlight && playerData.EnableAutoClimbDescend)
        {
            if (playerData.EnableVNav)
            {
                // With no valid current waypoint the target altitude comes from the altitude
                // instruction, otherwise from the waypoint's planned altitude.
                if (WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    playerData.ComplyAlititudeInstruction();
                }
                else
                {
                    playerData.SetClimbToAltitude(WaypointPath.CurrentWaypoint.plannedAlt);
                }
            }
            float altitude = playerData.altitude;
            // MoveTowards changes altitude by at most VerticalSpeed per second without
            // overshooting the target; pressure altitude is set to the same value.
            altitude = Mathf.MoveTowards(altitude, playerData.ClimbToAltitude, Time.deltaTime * playerData.VerticalSpeed);
            playerData.altitude = altitude;
            playerData.pressureAltitude = altitude;
        }

        // Do 'LNav'
        if (playerData.EnableDebugFlight && playerData.EnableAutoHeading)
        {
            if (playerData.EnableLNav)
            {
                if (!WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    Vector3 normalToWaypoint =
                        (WaypointPath.CurrentWaypoint.worldPos.Position - transform.position).normalized;
                    // The heading is taken from the direction to the waypoint and truncated to
                    // whole degrees.
                    playerData.SetTurnToHeading((int)PositionUtilities.ReturnHeadingFromVector(normalToWaypoint));
                }
            }
            playerData.trueHeading = TurnTowardsHeading(playerData.trueHeading, playerData.TurnToHeading, playerData.TurnSpeed * Time.deltaTime);
        }
    }
    
    /// <summary>
    /// Turns along the shorter way and snaps to the target when within one step. For example,
    /// current 350, target 10 and step 5 give a delta of +20, so the result is 355; the next step
    /// gives 360, which is normalized to 0.
    /// </summary>
    private float TurnTowardsHeading(float currentHeading, float targetHeading, float turnAmount)
    {
        // Normalize the headings to ensure they are between 0 and 360 degrees
        currentHeading = NormalizeHeading(currentHeading);
        targetHeading = NormalizeHeading(targetHeading);

        // Calculate the shortest angle between the current and target headings
        float deltaAngle = Mathf.DeltaAngle(currentHeading, targetHeading);

        // Determine the direction to turn (clockwise or counter-clockwise)
        // If the angle is less than or equal to the turn amount, directly set to target heading
        if (Mathf.Abs(deltaAngle) <= turnAmount)
        {
            currentHeading = targetHeading;
        }
        else
        {
            // Turn clockwise or counter-clockwise by the turn amount
            currentHeading += Mathf.Sign(deltaAngle) * turnAmount;
        }

        // Normalize the new heading
        return NormalizeHeading(currentHeading);
    }

    /// <summary>
    /// The remainder keeps the sign of its input, so -30 stays -30 and is then shifted to 330,
    /// while 725 becomes 5.
    /// </summary>
    private float NormalizeHeading(float heading)
    {
        heading %= 360f;
        if (heading < 0f)
            heading += 360f;
        return heading;
    }
}
