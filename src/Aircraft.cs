/*
 * Represents one aircraft in the scene, player or AI traffic, and holds its flight plan,
 * performance data, state flags, path and radio setup. Unity calls Awake, then OnEnable, then
 * Start to build the position, state flags and vector instructions. Each frame, Update advances
 * the waypoint path, registers the aircraft with a nearby player airport and keeps the icon and
 * debug visuals in place. Speed queries and commands go through the AI logic controller. Values
 * such as top of descent and the flight spline are computed once and cached. Airport elevation
 * events can update the plan altitudes and rebuild the landing spline.
 */
using System.Collections.Generic;
using static AircraftPerformance;
using Pathing;
using UnityEngine;
using UnityEngine.Splines;
using System.Collections.ObjectModel;
using TrafficAI;

public class Aircraft : MonoBehaviour
{
    [field: SerializeField] public FlightPlan FlightPlan { get; private set; } = new FlightPlan();
    [field: SerializeField] public virtual AircraftData AircraftData { get; private set; } = new AircraftData();
    [field: SerializeField] public AircraftPerformanceData AircraftPerformanceData { get; private set; } = new AircraftPerformanceData();
    [field: SerializeField] public AircraftStateFlags AircraftStateFlags { get; protected set; }
    [field: SerializeField] public TrafficLogicController AILogicController { get; private set; }
    public virtual WorldPosition WorldPosition { get; private set; }
    [field: Space]
    [field: SerializeField] public WaypointPath WaypointPath { get; private set; }
    public GameObject TrafficVisuals => trafficVisualsHolder;
    public Transform SplineHolder { get; private set; }
    public bool IsPlayer => this is PlayerAircraft;
    public CommonData CommonData => commonData;
    public bool SpeaksTree { get; protected set; }
    public bool UseRadioTone { get; protected set; }
    protected bool HasRegisteredAirport => registeredWithAirport != null;
    public RadioCommunicationProperties RadioProperties => radioProperties;
    public AICommunicationSystem.ControllerAI TunedControllerAI { get; protected set; }
    public bool HasLogicController => AILogicController != null;
    public TaxiReadback TaxiReadback => taxiReadback;
    /// <summary>
    /// Wraps the live crossing list in a new read-only view on each access, so callers see later
    /// additions but cannot change the list.
    /// </summary>
    public ReadOnlyCollection<string> RunwayIdCrossingsIssued => new ReadOnlyCollection<string>(runwayIdCrossingsIssued);

    /// <summary>
    /// Maps the performance config id to an engine sound family across light, medium and heavy
    /// variants. Any id outside the listed strings, including a new variant, gives None.
    /// </summary>
    public AircraftBackgroundType ReturnBackgroundSfxType()
    {
        var performanceData = AircraftPerformanceData;
        return performanceData.configId is "light_prop" or "medium_prop" or "heavy_prop"
            ? AircraftBackgroundType.LightProp
            : performanceData.configId is "light_turboprop" or "medium_turboprop" or "heavy_turboprop"
                ? AircraftBackgroundType.TurboProp
                : performanceData.configId is "light_jet" or "medium_jet" or "heavy_jet" or "super_jet"
                    ? AircraftBackgroundType.Jet
                    : AircraftBackgroundType.None;
    }
    public enum AircraftBackgroundType : int
    {
        None = 0, LightProp = 1, TurboProp = 2, Jet = 3
    }

    /// <summary>
    /// Computed once and cached. It stays cached until SetTopOfDescent replaces it, so later
    /// altitude or plan changes do not recompute it on their own.
    /// </summary>
    public WorldPosition TopOfDescent
    {
        get
        {
            // Without a flight plan there is no path to measure, so null is returned and nothing
            // is cached; the next call tries again.
            if (AircraftStateFlags.hasFlightPlan == false)
            {
                return null;
            }
            if (topOfDescent == null)
            {
                WaypointPath fullPath = FlightPlan.ReturnCompletePath(true);
                // The current altitude is truncated to whole feet before the descent point is
                // found on the full path.
                topOfDescent = fullPath.CalculateTodOnPath((int)AircraftData.Altitude, this, commonData.PlayerData);
            }
            return topOfDescent;
        }
    }
    public bool IsActiveInGame
    {
        get => isActiveInGame;
        // Also drives the debug model and the ground icon, so changes should go through this
        // setter and not through the backing field.
        set
        {
            isActiveInGame = value;
            if (debugModel)
            {
                debugModel.SetActive(value);
            }
            if(trafficIconQuad)
            {
                // The icon shows only for an active aircraft that is on the ground; going airborne
                // does not hide it here until the setter runs again.
                trafficIconQuad.SetActive(value && AircraftData.IsOnGround);
            }
        }
    }
    public FlightSpline FlightSplineLink
    {
        get
        {
            if (flightSplineLink != null)
            {
                return flightSplineLink;
            }
            // Looked up lazily from any component implementing IAircraftFlightSpline; if none is
            // found, null is returned and the lookup repeats on the next access.
            var splineProvider = GetComponent<IAircraftFlightSpline>();
            if (splineProvider == null)
            {
                return null;
            }
            flightSplineLink = splineProvider.FlightSpline;
            return flightSplineLink;
        }
    }
    [SerializeField] protected CommonData commonData;
    [SerializeField] protected bool drawPlannedPath = false;
    [SerializeField] protected bool drawPlannedGoAround = false;
    [SerializeField] protected bool drawLivePath = false;
    [SerializeField] protected bool drawTod = false;
    [SerializeField] protected bool drawHeightStands = true;
    [Header("Models and Icons")]
    [SerializeField] protected GameObject trafficVisualsHolder;
    [SerializeField] protected GameObject trafficIconQuad;
    [SerializeField] protected GameObject debugModel;
    /// <summary>
    /// UpdateAirportState does its airport check at most once every this many seconds while the
    /// aircraft is active.
    /// </summary>
    protected const float stateUpdateDutyCycleSeconds = 10f;
    protected float stateUpdateCycleStartTime = 0;
    protected AirportInstance registeredWithAirport;
    private RadioCommunicationProperties radioProperties = new RadioCommunicationProperties();
    [SerializeField] protected ControllerVoices.ControllerCharacter character;
    protected TaxiReadback taxiReadback = new TaxiReadback();
    protected List<string> runwayIdCrossingsIssued = new List<string>();
    private WorldPosition topOfDescent;
    private bool isActiveInGame;
    private FlightSpline flightSplineLink;

    public void SetActiveInGame(bool active)
    {
        IsActiveInGame = active;
    }

    /// <summary>
    /// The fresh flags have no vector instructions, so Start must run after the flags are replaced
    /// to give them new ones; swapping the order would leave them unset.
    /// </summary>
    public void ResetAircraftState()
    {
        AircraftStateFlags = new AircraftStateFlags(commonData.PlayerData);
        Start();
    }

    public virtual int ReturnMagneticDeclination()
    {
        int trueHeadingRounded = Mathf.RoundToInt(AircraftData.HeadingTrue);
        int magHeadingRounded = Mathf.RoundToInt(AircraftData.HeadingMagnetic);
        return PositionUtilities.CalculateMagneticDeclination(trueHeadingRounded, magHeadingRounded);
    }

    /// <summary>
    /// Unregisters from the previously tuned controller before registering with the new one, so an
    /// aircraft sits on at most one controller's list. Expects a non-null controller.
    /// </summary>
    public virtual void SetControllerAI(AICommunicationSystem.ControllerAI controllerAI)
    {
        if (TunedControllerAI != null)
        {
            TunedControllerAI.UnregisterAircraft(this);
        }
        TunedControllerAI = controllerAI;
        TunedControllerAI.RegisterAircraft(this);
    }

    public virtual int ParkingRadius()
    {
        int? radius = commonData.AircraftTypes.ReturnRadius(AircraftData.IcaoType);
        // Uses the per-type radius when the type table has one; otherwise falls back to the
        // performance sim radius truncated to an int.
        return radius != null ? radius ?? (int)AircraftPerformanceData.simRadius : (int)AircraftPerformanceData.simRadius;
    }

    public void CopyFlightPlan(FlightPlan copyPlan)
    {
        FlightPlan = copyPlan;
    }

    /// <summary>
    /// Prepares AI traffic after spawn: stores the spline parent, picks a voice from the callsign,
    /// randomizes radio properties and resets engines.
    /// </summary>
    public void InitializeTraffic(Transform splineHolder)
    {
        string callsignIcao = AircraftData.CallsignIcao;
        SplineHolder = splineHolder;

        character = commonData.AirlineCharacterMaster.ReturnCharacterFromCallsign(callsignIcao);

        radioProperties.InitializeRandom();

        AircraftData.ResetEngines();

        // Random.Range with ints excludes the upper bound, so this is a 50/50 choice between 0 and
        // 1.
        SpeaksTree = Random.Range(0, 2) == 0;
    }

    public Airport.ApproachType ReturnApproachType(Airport airport)
    {
        return FlightPlan.forceVisualArrival ? Airport.ApproachType.Visual : airport.approachType;
    }

    /// <summary>
    /// An empty or null callsign on either side never counts as a match, so two unnamed aircraft
    /// are not treated as the same.
    /// </summary>
    public bool IsCallsignSame(Aircraft otherAircraft)
    {
        if (string.IsNullOrEmpty(AircraftData.CallsignIcao))
        {
            return false;
        }
        if (string.IsNullOrEmpty(otherAircraft.AircraftData.CallsignIcao))
        {
            return false;
        }
        return AircraftData.CallsignIcao == otherAircraft.AircraftData.CallsignIcao;
    }

    /// <summary>
    /// GA aircraft always get 10. Otherwise ICAO phraseology gets 15, and other phraseology gets 20
    /// only when the assigned STAR has altitude restrictions, else 15.
    /// </summary>
    public float ReturnTodDistance(Phraseology useRegion)
    {
        bool isUsingICAO = useRegion == Phraseology.ICAO;

        if (AircraftPerformanceData.isGA)
        {
            return 10;
        }

        return isUsingICAO ? 15 : FlightPlan.planHasStar && FlightPlan.assignedStar.HasAltitudeRestrictions ? 20 : 15;
    }

    public void SetTopOfDescent(WorldPosition tod)
    {
        topOfDescent = tod;
    }

    public virtual void SetDesiredSpeed(float speed)
    {
        AILogicController.VelocityController.SetDesiredSpeed(speed);
    }

    public virtual float ReturnSpeedMetersPerSecond()
    {
        return AILogicController.VelocityController.CurrentSpeed;
    }

    public virtual float ReturnBaseSpeedMetersPerSecond()
    {
        return AILogicController.VelocityController.BaseSpeed;
    }

    /// <summary>
    /// A fixed 40 m/s below base speed; for example, a base of 120 gives a minimum of 80.
    /// </summary>
    public virtual float ReturnMinSpeedMetersPerSecond()
    {
        return ReturnBaseSpeedMetersPerSecond() - 40f;
    }

    public WorldCoordinate ReturnAircraftPointAlongPath()
    {
        // When the last waypoint is the terminus, the aircraft's own coordinate is used instead of
        // projecting onto a segment.
        if (WaypointPath.LastIsTermimus)
        {
            return WorldPosition.worldCoord;
        }
        return WaypointPath.ReturnWorldPosOnCurrentSegment(WorldPosition, commonData.PlayerData).worldCoord;
    }

    /// <summary>
    /// Stores the config, then overrides its takeoff and landing distances with the aircraft's own
    /// minimum runway lengths when those are positive. A zero or negative length keeps the config
    /// value.
    /// </summary>
    public void SetAircraftPerformanceData(AircraftPerformanceData performanceData)
    {
        AircraftPerformanceData = performanceData;
        if (AircraftData.MinRunwayLengthTakeoff > 0)
        {
            performanceData.takeoff.distance = AircraftData.MinRunwayLengthTakeoff;
        }
        if (AircraftData.MinRunwayLengthLanding > 0)
        {
            performanceData.landing.distance = AircraftData.MinRunwayLengthLanding;
        }
    }

    /// <summary>
    /// Clears the taxi flag, the readback and the crossings already issued, so the next taxi
    /// clearance starts from nothing.
    /// </summary>
    public void ResetAllTaxiInstructions()
    {
        AircraftStateFlags.hasTaxiInstructions = false;
        taxiReadback = new TaxiReadback();
        runwayIdCrossingsIssued.Clear();
    }

    /// <summary>
    /// If both plan airports are known, the nearer one wins. If only one is known, that one is
    /// returned. If neither is known, the result is null.
    /// </summary>
    public Airport ReturnClosestAirport()
    {
        string departureIcao = FlightPlan.planDepartureIcao;
        string destinationIcao = FlightPlan.planDestinationIcao;
        Dictionary<string, Airport> allAirports = commonData.AirportData.AirportsByIcao;
        if (allAirports.ContainsKey(departureIcao) && allAirports.ContainsKey(destinationIcao))
        {
            return ReturnClosestOfTwoAirports(allAirports[departureIcao], allAirports[destinationIcao]);
        }
        if (allAirports.ContainsKey(departureIcao))
        {
            return allAirports[departureIcao];
        }
        return allAirports.ContainsKey(destinationIcao) ? allAirports[destinationIcao] : null;
    }

    public Airport ReturnClosestOfTwoAirports(Airport airportA, Airport airportB)
    {
        float distanceA = TransformUtilities.WorldCoordDistanceMilesFloat(WorldPosition.worldCoord, airportA.WorldCoord);
        float distanceB = TransformUtilities.WorldCoordDistanceMilesFloat(WorldPosition.worldCoord, airportB.WorldCoord);
        // Strict comparison: at equal distance airport B is returned.
        return distanceA < distanceB ? airportA : airportB;
    }

    /// <summary>
    /// Builds a new GameObject named from the callsign and type. It is parented under SplineHolder
    /// when one is set, otherwise it stays at the scene root. The updater is synced with the new
    /// container before the data reader is added.
    /// </summary>
    public SplineContainer GetNewSpline(TaxiDirection flightDirection)
    {
        var newSplineContainer = new GameObject("Spline_" + FlightPlan.planCallsign + "-" + AircraftData.IcaoType);
        if(SplineHolder)
        {
            newSplineContainer.transform.SetParent(SplineHolder);
        }
        var spline = newSplineContainer.AddComponent<SplineContainer>();
        var splineUpdater = newSplineContainer.AddComponent<FlightSplineUpdater>();
        splineUpdater.Sync(commonData, spline, flightDirection);
        newSplineContainer.AddComponent<SplineDataReader>();
        return spline;
    }

    public Airport ReturnDestAirport()
    {
        string destinationIcao = FlightPlan.planDestinationIcao;
        // Uses the dictionary indexer, so an unknown destination ICAO throws KeyNotFoundException,
        // unlike ReturnClosestAirport, which returns null.
        return commonData.AirportData.AirportsByIcao[destinationIcao];
    }
    public void SetTaxiReadback(TaxiReadback taxiReadback, bool pushToTaxiMap = false)
    {
        this.taxiReadback = taxiReadback;
        // Only the player aircraft, and only when asked, raises the event that refreshes the taxi
        // map.
        if (pushToTaxiMap && this is PlayerAircraft)
        {
            commonData.OnNewPlayerTaxiReadback.Invoke();
        }
    }

    public void AddRunwayClearanceIssued(string runwayId)
    {
        runwayIdCrossingsIssued.Add(runwayId);
    }

    public void AssignPath(WaypointPath waypointPath)
    {
        WaypointPath = waypointPath;
    }

    public virtual ControllerVoices.ControllerCharacter ReturnCharacter()
    {
        return character;
    }

    /// <summary>
    /// While active, registers the aircraft with the nearest player airport when it is below 1000
    /// ft above field elevation, and unregisters it when above.
    /// </summary>
    protected void UpdateAirportState()
    {
        // An inactive aircraft is unregistered at once, without waiting for the duty cycle.
        if (IsActiveInGame == false)
        {
            if (HasRegisteredAirport)
            {
                registeredWithAirport.UnregisterAircraft(this);
                registeredWithAirport = null;
            }
            return;
        }
        if (Time.time - stateUpdateCycleStartTime < stateUpdateDutyCycleSeconds)
        {
            return;
        }
        // The timer is reset before the early exits below, so an unsuccessful check still waits
        // the full cycle before the next one.
        stateUpdateCycleStartTime = Time.time;
        Airport airportAircraftAt = ReturnClosestAirport();
        if (airportAircraftAt == null)
        {
            return;
        }
        if (airportAircraftAt.isPlayerAirport == false)
        {
            return;
        }
        if (airportAircraftAt.airportInstance == null)
        {
            return;
        }
        float airportElevation = airportAircraftAt.elevationFeet;
        // Height above the field, for example 1200 ft altitude over a 500 ft field gives 700,
        // which is below 1000 and so triggers registration. A value of exactly 1000 neither
        // registers nor unregisters.
        float altitudeRelativeUser = AircraftData.Altitude - airportElevation;
        if (HasRegisteredAirport == false && altitudeRelativeUser < 1000)
        {
            AirportInstance airportInstance = airportAircraftAt.airportInstance;
            // The airport may refuse registration; in that case nothing is stored and the attempt
            // repeats on a later cycle.
            bool registrationAccpeted = airportInstance.RegisterAircraft(this);
            if (registrationAccpeted)
            {
                registeredWithAirport = airportInstance;
            }
        }
        else if (HasRegisteredAirport && altitudeRelativeUser > 1000)
        {
            registeredWithAirport.UnregisterAircraft(this);
            registeredWithAirport = null;
        }
    }

    /// <summary>
    /// Creates the current, last and custom vector instructions on the state flags;
    /// ResetAircraftState calls this again after it replaces the flags.
    /// </summary>
    protected virtual void Start()
    {
        AircraftStateFlags.currentVectorInstruction = new VectorInstructions.VectorInstruction(this);
        AircraftStateFlags.lastVectorInstruction = new VectorInstructions.VectorInstruction(this);
        AircraftStateFlags.customVectorInstruction = new VectorInstructions.VectorInstruction(this);
    }

    /// <summary>
    /// Builds the state that other code reads first: position at coordinate 0,0, the default voice
    /// character and the state flags. The player starts active; traffic starts inactive until
    /// SetActiveInGame is called.
    /// </summary>
    protected virtual void Awake()
    {
        WorldPosition = new WorldPosition(new WorldCoordinate(0d, 0d), commonData.PlayerData);
        character = commonData.ApplicationCharacter;
        AircraftStateFlags = new AircraftStateFlags(commonData.PlayerData);
        if (!Application.isEditor)
        {
            // Outside the editor the debug model is destroyed, so later code checks it through
            // Unity's null-aware bool before use.
            Destroy(debugModel);
        }
        var isPlayer = this is PlayerAircraft;
        IsActiveInGame = isPlayer;
        if (isPlayer)
        {
            Destroy(trafficIconQuad);
        }
    }

    /// <summary>
    /// Keeps plan altitudes matched to a changed field elevation. A parked aircraft is moved to the
    /// new elevation only at the airport it is currently at, which TrafficAtDestination decides.
    /// </summary>
    protected virtual void OnUpdateAirportElevation(string icao, int newElevation)
    {
        if (FlightPlan.planDepartureIcao == icao)
        {
            FlightPlan.planOriginAirportAltitude = newElevation;
            if (AircraftData.TrafficAtDestination == false && AircraftData.IsParked)
            {
                AircraftData.SetAltitude(newElevation);
            }
        }
        if (FlightPlan.planDestinationIcao == icao)
        {
            FlightPlan.planDestinationAirportAltitude = newElevation;
            if (AircraftData.TrafficAtDestination && AircraftData.IsParked)
            {
                AircraftData.SetAltitude(newElevation);
            }
            if (HasLogicController && AircraftStateFlags.isLandingPhase)
            {
                // The landing spline depends on the destination elevation, so an AI aircraft
                // already landing gets an incoming spline rebuilt from the new value.
                AILogicController.UpdateFlightSpline(FlightSplineGenerator.GenerateFlightSpline(this, TaxiDirection.Incoming, false));
            }
        }
    }

    /// <summary>
    /// Subscribe and unsubscribe in matching enable and disable pairs so a disabled or destroyed
    /// aircraft stops receiving elevation events.
    /// </summary>
    protected virtual void OnEnable()
    {
        commonData.OnAirportElevationUpdate.OnEvent += OnUpdateAirportElevation;
    }

    protected virtual void OnDisable()
    {
        commonData.OnAirportElevationUpdate.OnEvent -= OnUpdateAirportElevation;
    }

    /// <summary>
    /// Releases every outside registration this aircraft may hold: the taxi map, the airport and
    /// the tuned controller.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (HasLogicController)
        {
            AILogicController.UnregisterAircraftTaxiMap();
        }
        if (HasRegisteredAirport)
        {
            registeredWithAirport.UnregisterAircraft(this);
        }
        if (TunedControllerAI != null)
        {
            TunedControllerAI.UnregisterAircraft(this);
        }
    }

    protected virtual void Update()
    {
        // Nothing is updated until the application reports ready, so paths and airports are not
        // touched during loading.
        if (commonData.ApplicationReady.Value == false)
        {
            return;
        }
        if (WaypointPath != null)
        {
            WaypointPath.ProgressPath(
                this,
                transform.position,
                AircraftData.Altitude,
                commonData.PlayerData
            );
        }
        UpdateAirportState();
        if (trafficIconQuad)
        {
            // The icon follows the aircraft in x and z at a fixed height of 8.
            trafficIconQuad.transform.position = new Vector3(transform.position.x, 8f, transform.position.z);
        }
        if (Application.isEditor)
        {
            // In the editor the debug model is placed at a gizmo position that depends on
            // altitude, and the icon's visibility follows the debug setting instead of the value
            // the IsActiveInGame setter chose.
            Vector3 posLinkedWithHeight = GizmoUtilities.ReturnGizmoDrawPosition(transform.position, AircraftData.Altitude);
            debugModel.transform.position = posLinkedWithHeight;
            if (trafficIconQuad)
            {
                trafficIconQuad.SetActive(commonData.DebugData.ShowAirportTaxiMapInEditor);
            }
        }
    }
}
