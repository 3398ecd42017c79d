/*
 * Drives one AI traffic aircraft through a flight-state machine and keeps its visuals, position,
 * altitude and radio tuning in step every frame. PushFlightState calls OnExit on the old state,
 * builds the new state object and calls OnEnter on it, and enables per-frame work for every state
 * except WaitingForSpawn. Update turns the visuals toward the simulated attitude, ticks the state
 * and velocity controller unless parked, converts the transform's Y into feet and pushes the
 * aircraft to the sim injector. The tuning helpers resolve a frequency string and move the
 * aircraft's registration from the old AI controller to the new one. The spline controller is
 * created lazily, and creating it forces Initialize, which also registers the aircraft on the taxi
 * map.
 */
using System.Collections.Generic;
using Pathing;
using UnityEngine;
using UnityEngine.Events;

namespace TrafficAI {
    public class TrafficLogicController : MonoBehaviour, IAircraftFlightSpline {
        [SerializeField] private Aircraft aircraft;
        [SerializeField] private AircraftEvent onRegisterTaxiMapAircraft;
        [SerializeField] private AircraftEvent onUnregisterTaxiMapAircraft;
        [SerializeField] private StringEvent onDepartTrafficAircraft;
        /// <summary>
        /// Created only through the SplineController getter, so OnDestroy cleans it up only if
        /// something asked for it.
        /// </summary>
        private TrafficSplineController splineController;

        [SerializeField] private TrafficTaxiProfile taxiProfile;

        [field:SerializeField] public CommonData CommonData { get; private set; }
        /// <summary>
        /// Free-form label set from outside; nothing in this class reads it.
        /// </summary>
        [field:SerializeField] public string Substate { get; set; } = "None";
        [field:SerializeField] public TrafficLogicTopStateBase CurrentLogicState { get; private set; }
        /// <summary>
        /// The same instance is reused for the whole life of the aircraft. UpdateFlightSpline
        /// reinitializes it in place, and ClearFlightSpline empties it.
        /// </summary>
        public readonly FlightSpline FlightSpline = new FlightSpline();
        [field:SerializeField] public FrequencyManagement.ReturnControllerByCommEvent OnFrequencyRequestByComm { get; private set; }
        [field:SerializeField] public AIAircraftPushbackTugController PushbackTugController { get; private set; }

        /// <summary>
        /// Used for debugging purposes
        /// </summary>
        [Header("Debugging")]
        [SerializeField] private bool debugIgnoreComms;

        [SerializeField] private bool debugHoldAircraft;
        [SerializeField] private bool debugAircraft;
        [SerializeField] private bool debugDisableLogicState;
        [SerializeField] private bool debugGoAroundOnLanding;
        [SerializeField] private bool useDebugTaxiProfile;
        [SerializeField] private TrafficTaxiProfile debugTaxiProfile;
        /// <summary>
        /// Used in smoothing rotation and pushback controller in spawning state
        /// </summary>
        [SerializeField] [HideInInspector] private Vector3 lookAheadPos = Vector3.zero;

        /// <summary>
        /// A negative value means no altitude is frozen yet. Update captures one value near the
        /// runway and then keeps it until SetFreezeAlt resets it. Every frame the value is passed
        /// to the sim injector.
        /// </summary>
        public float freezeAltitude { get; private set; } = -1f;
        /// <summary>
        /// Guards Initialize so that the velocity controller and the taxi-map registration are set
        /// up only once.
        /// </summary>
        bool initialized = false;
        /// <summary>
        /// Gates all of Update. It is set only by PushFlightState and stays false until the first
        /// push of a state other than WaitingForSpawn.
        /// </summary>
        bool isReadyProcessLogic = false;

        public TrafficSplineController SplineController {
            get {
                if (!initialized) {
                    Initialize();
                }
                // Initialize runs first so that VelocityController is not null when it is handed
                // to the new spline controller. This matters when another component reads this
                // property before Start has run.
                return splineController ?? (splineController = new TrafficSplineController(this, VelocityController, aircraft));
            }
        }
        public AircraftVelocityController VelocityController { get; private set; }
        /// <summary>
        /// Starts empty. SetReservedRunways swaps in the caller's set by reference rather than
        /// filling this one.
        /// </summary>
        public HashSet<RunwayPath> ReservedRunways { get; private set; } = new HashSet<RunwayPath>();

        public bool DebugGoAroundOnLanding {
            get {
                return debugGoAroundOnLanding;
            }
        }
        
        public bool DebugIgnoreComms {
            get {
                return debugIgnoreComms;
            }
        }

        public FlightState CurrentFlightState {
            get {
                // Reports None while no logic state has been pushed yet.
                return CurrentLogicState?.FlightState ?? FlightState.None;
            }
        }

        public string AircraftExternalId {
            get {
                return aircraft.AircraftData.AIExternalId;
            }
        }
        
        public Airport CurrentAirport {
            get {
                // Searched again on every read, so methods that read CurrentAirport several times
                // repeat the lookup each time.
                return aircraft.ReturnClosestAirport();
            }
        }
        
        public Aircraft Aircraft {
            get {
                return aircraft;
            }
        }
        
        public PlayerData PlayerData {
            get {
                return CommonData.PlayerData;
            }
        }
        
        public bool DebugHoldAircraft {
            get {
                return debugHoldAircraft;
            }
        }

        public TrafficTaxiProfile TaxiProfile {
            get {
                // With the debug toggle on, the debug profile is returned even if it is
                // unassigned.
                return !useDebugTaxiProfile ? taxiProfile : debugTaxiProfile;
            }
        }

        FlightSpline IAircraftFlightSpline.FlightSpline => FlightSpline;

        public void PushFlightState(FlightState state) {
            if (CurrentLogicState != null) {
                CurrentLogicState.OnExit();
            }
            
            // After WaitingForSpawn, Update stops doing anything: no rotation, position, altitude
            // or sim updates happen until another state is pushed.
            isReadyProcessLogic = state != FlightState.WaitingForSpawn;
            
            switch (state) {
                case FlightState.WaitingForSpawn:
                    CurrentLogicState = new TrafficWaitingForSpawnState(this);
                    break;
                
                case FlightState.Parked:
                    CurrentLogicState = new TrafficParkedState(this);
                    break;
                
                case FlightState.IFRClearance:
                    CurrentLogicState = new TrafficIFRClearanceState(this);
                    break;
                
                case FlightState.Pushback:
                    CurrentLogicState = new TrafficPushbackState(this);
                    break;
                
                case FlightState.Taxi:
                    CurrentLogicState = new TrafficTaxiState(this);
                    break;
                case FlightState.Takeoff:
                    CurrentLogicState = new TrafficTakeoffState(this);
                    break;
                
                case FlightState.Flight:
                    CurrentLogicState = new TrafficFlightState(this);
                    break;
            }
            
            if (CurrentLogicState != null) {
                CurrentLogicState.OnEnter();
            }
            
            // Runs on every push, including WaitingForSpawn, so the aircraft is active in game
            // even while per-frame logic is off.
            aircraft.SetActiveInGame(true);
        }

        public void SetDebugIgnoreCommsState(bool state) {
            debugIgnoreComms = state;
        }

        /// <summary>
        /// Used in smoothing rotation and pushback controller in spawning state
        /// </summary>
        /// <param name="pos"></param>
        public void SetLookAheadPosition(Vector3 pos) {
            lookAheadPos = pos;
        }

        public bool ReturnAndConsumeCommunicationComplete() {
            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
            // If the exchange is complete, reading it also clears both the complete and started
            // flags, so each completed exchange is reported only once. When the result is false,
            // neither flag is touched.
            bool result = stateFlags.trafficCommunicationComplete;
            
            /// I'm making the option to consume it
            if (result) {
                stateFlags.trafficCommunicationComplete = false;
                stateFlags.trafficCommunicationStarted = false;
            }
            
            return result;
        }

        public void UpdateFlightSpline(FlightSplineGenerator.FlightSplineData data) {
            // The first call finds the spline empty and skips removal. Later calls remove the old
            // registration before reinitializing, so the database never holds the spline twice.
            if (!FlightSpline.IsEmpty) {
                Singleton<FlightSplineDB>.main.RemoveSpline(FlightSpline);
            }

            FlightSpline.Initialize(data);
            Singleton<FlightSplineDB>.main.AddSpline(FlightSpline);
        }

        public void ClearFlightSpline() {
            // Removes the spline from the database even if it is already empty or was never added.
            Singleton<FlightSplineDB>.main.RemoveSpline(FlightSpline);
            FlightSpline.Clear();
        }

        public bool TryTuneController(Frequency tuneFrequency) {
            string frequencyComm = string.Empty;

            // Center frequencies come from the airspace sector under the aircraft's position;
            // every other type comes from the closest airport.
            if (tuneFrequency == Frequency.Center) {
                FrequencyCenter fc = AirspaceData.GetFrequencyCenter(aircraft.WorldPosition.worldCoord);
                if (fc.IsEmpty) {
                    return false;
                } else {
                    frequencyComm = fc.Frequency.ToString();
                }
            } else {
                // The departure runway is used only when the closest airport is the planned
                // departure. Otherwise the destination runway is used.
                string rwy = aircraft.FlightPlan.planDepartureIcao == CurrentAirport.icaoId ? 
                    aircraft.FlightPlan.planDepartRunway :
                    aircraft.FlightPlan.planDestRunway;

                frequencyComm = CurrentAirport.ReturnFrequencyByType(tuneFrequency, CommonData, rwy);
            }

            if (string.IsNullOrEmpty(frequencyComm)) {
                return false;
            }
            
            // The old controller is unregistered before the new one is looked up, so if the lookup
            // below returns null the aircraft is left registered with no controller.
            if (aircraft.TunedControllerAI != null) {
                aircraft.TunedControllerAI.UnregisterAircraft(aircraft);
            }

            aircraft.SetControllerAI(OnFrequencyRequestByComm.Invoke(aircraft, frequencyComm));
            
            if (aircraft.TunedControllerAI == null) {
                return false;
            }

            aircraft.TunedControllerAI.RegisterAircraft(aircraft);
            return true;
        }

        /// <summary>
        /// Unlike TryTuneController, this resolves the controller first and leaves the current
        /// registration alone when the lookup fails.
        /// </summary>
        public bool TryTuneFrequency(string comm) {
            if (string.IsNullOrEmpty(comm)) {
                return false;
            }

            AICommunicationSystem.ControllerAI controller = OnFrequencyRequestByComm.Invoke(aircraft, comm);
            if (!controller) {
                return false;
            }
            
            /// Controller has not changed
            if (aircraft.TunedControllerAI == controller) {
                return false;
            }
            
            if (aircraft.TunedControllerAI != null) {
                aircraft.TunedControllerAI.UnregisterAircraft(aircraft);
            }

            aircraft.SetControllerAI(controller);
            
            if (aircraft.TunedControllerAI == null) {
                return false;
            }

            aircraft.TunedControllerAI.RegisterAircraft(aircraft);
            return true;
        }

        /// <summary>
        /// Falls back from clearance to ground when the airport has no clearance frequency. There
        /// is no further fallback if the ground frequency is missing.
        /// </summary>
        public bool TryTuneClearance() {
            bool hasClearance = CurrentAirport.hasClearanceFrequency;
            return TryTuneController(hasClearance ? Frequency.Clearance : Frequency.Ground);
        }

        /// <summary>
        /// Falls back from ground to tower. Success still depends on the airport returning a
        /// frequency string for that type.
        /// </summary>
        public bool TryTuneGround() {
            bool hasGround = CurrentAirport.hasGroundFrequency;
            return TryTuneController(hasGround ? Frequency.Ground : Frequency.Tower);
        }

        public bool TryTuneTower() {
            // Returns true at once when already on tower, without registering again.
            if (aircraft.TunedControllerAI.CommDetails.frequency == Frequency.Tower) {
                return true;
            }
            
            if (!CurrentAirport.hasTowerFrequency) {
                return false;
            }

            return TryTuneController(Frequency.Tower);
        }

        public bool TryTuneDeparture() {
            // Airports without a departure frequency hand the aircraft to the Center sector under
            // its position instead.
            return TryTuneController(CurrentAirport.hasDepartureFrequency ? CurrentAirport.GetDepartureFrequencyType() : Frequency.Center);
        }
        
        public bool TryTuneApproach() {
            // Mirrors TryTuneDeparture, using the airport's approach frequency type and falling
            // back to Center.
            return TryTuneController(CurrentAirport.hasApproachFrequency ? CurrentAirport.GetApproachFrequencyType() : Frequency.Center);
        }

        public void SetReservedRunways(HashSet<RunwayPath> paths) {
            ReservedRunways = paths;
        }

        public void SetFreezeAlt(float alt) {
            freezeAltitude = alt;
        }

        /// <summary>
        /// Both the spoken transmission and the queued request go to the tuned controller: first
        /// the phrase script, then the request. It returns false without side effects when radio
        /// comms are not ready or the controller has no matching action.
        /// </summary>
        public bool TrySubmitRequestAction<T>() where T : AICommunicationSystem.PlayerAction {
            /// If radio comms is not ready, do not continue
            if (!aircraft.TunedControllerAI.RadioCommsReady) {
                return false;
            }

            AICommunicationSystem.PlayerAction action = aircraft.TunedControllerAI.TryReturnAction<T>(aircraft);
            if (action == null) {
                return false;
            }

            AICommunicationSystem.AtcRequestBase request = action.ReturnRequest();
            
            TextSpeakPhrase truePhrase = action.transmission.ReturnRandomPhrase();
            AICommunicationSystem.GenericTrafficOutgoingScript script = new AICommunicationSystem.GenericTrafficOutgoingScript(aircraft, aircraft.TunedControllerAI, false, truePhrase);
            aircraft.TunedControllerAI.SubmitTrafficCommunication(aircraft, script);
            aircraft.TunedControllerAI.AddRequest(request);
            
            return true;
        }

        /// <summary>
        /// Queues only the request. It skips the radio-ready check and sends no spoken
        /// transmission.
        /// </summary>
        public bool TrySubmitRequestNoAction<T>() where T : AICommunicationSystem.PlayerAction {
            AICommunicationSystem.PlayerAction action = aircraft.TunedControllerAI.TryReturnAction<T>(aircraft);
            if (action == null) {
                return false;
            }

            AICommunicationSystem.AtcRequestBase request = action.ReturnRequest();
            aircraft.TunedControllerAI.AddRequest(request);
            
            return true;
        }

        public void GenerateTaxiPathToTarget(Vector3 targetPos, TaxiDirection taxiDirection) {
            SplineController.GenerateTaxiPathToTarget(targetPos, taxiDirection);
        }

        /// <summary>
        /// Returns false when there is no closest airport or the runway id is unknown. The taxi
        /// point is measured from this component's transform position.
        /// </summary>
        public bool GenerateTaxiPathToRunway(string runwayId, bool pushReservation, bool extendedThreshold) {
            Airport closestAirport = aircraft.ReturnClosestAirport();
            if (closestAirport == null) {
                return false;
            }
            
            /// Fall back to the first runway if none is given
            runwayId = string.IsNullOrEmpty(runwayId) ? closestAirport.runways[0].runwayIdentifier : runwayId;
            
            if (!closestAirport.runwaysById.ContainsKey(runwayId)) {
                return false;
            }
            
            /// The closest point along the aircraft's taxi
            
            Vector3 closestTaxiPoint = closestAirport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, transform.position);

            // Uses the extended-threshold flag already assigned on the aircraft's state flags.
            closestAirport.airportInstance.Pathing.GenerateOutgoingPathByGateRadius(aircraft.WorldPosition, runwayId, aircraft.AircraftStateFlags.assignedExtendedThreshold);

            // Builds the spline from the closest taxi point found above, after the airport's
            // outgoing path has been generated.
            SplineController.GenerateTaxiPathToRunway(runwayId, closestTaxiPoint, pushReservation);
            return true;
        }

        public void GeneratePathToGate(GateDetails gate) {
            SplineController.GenerateTaxiPathToGate(gate);
        }

        public void UnregisterAircraftTaxiMap() {
            onUnregisterTaxiMapAircraft.Invoke(aircraft);
        }

        /// <summary>
        /// Unity's Destroy takes effect after the current update loop, so the objects still exist
        /// for the rest of this frame.
        /// </summary>
        public void DestroyObjects(List<GameObject> destroyObjects) {
            foreach (GameObject obj in destroyObjects) {
                Destroy(obj);
            }
        }

        public void TrySetTransponder() {
            AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;
            // The aircraft's own transponder changes only when a squawk has been assigned.
            if (aircraftStateFlags.HasAssignedSquawk) {
                aircraft.AircraftData.SetTransponderValue(aircraftStateFlags.assignedSquawk);
            }
            
            /// Change in the sim too
            if (aircraft.AircraftData.InSim) {
                // In the sim, the assigned squawk is sent whenever the aircraft is injected,
                // whether or not HasAssignedSquawk was true.
                aircraft.AircraftData.TrafficInjector.UpdateTransponder(aircraft.AircraftData.SimObjectId, aircraftStateFlags.assignedSquawk, true);
            }
        }

        /// <summary>
        /// Gives up silently unless a controller is tuned, the aircraft is registered there, it has
        /// not already announced without a handoff, and its last announcement was on a different
        /// frequency.
        /// </summary>
        public void TryAnnounceOnFrequency() {
            if (!aircraft.TunedControllerAI) {
                return;
            }

            if (!aircraft.TunedControllerAI.ReturnAircraftRegistered(aircraft)) {
                return;
            }

            if (aircraft.TunedControllerAI.ReturnAircraftAnnouncedAndNotHandedOff(aircraft)) {
                return;
            }

            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            Frequency tunedFrequency = aircraft.TunedControllerAI.CommDetails.frequency;

            if (flags.lastAnnouncedFrequency == tunedFrequency) {
                return;
            }

            /// Aircraft might want to wait a second or two before proceeding to be tuned here
            /// That is if the controller just communicated with them before
            if (!TrySubmitRequestAction<AICommunicationSystem.GenericWithYouAction>()) {
                return;
            }

            // Recorded only after the request was submitted, so an attempt blocked by radio
            // readiness is tried again on a later call.
            flags.lastAnnouncedFrequency = tunedFrequency;
        }

        public float ReturnAltitudeFromY() {
            // Y is divided by the scene shrink scale and converted from meters to feet. For
            // example, y = 10 with shrinkScale = 0.1 gives 100 m, which is 328.084 ft.
            return (aircraft.transform.position.y / TransformUtilities.shrinkScale) * 3.28084f;
        }

        void Initialize() {
            if (initialized) {
                return;
            }

            VelocityController = new AircraftVelocityController(this);
            aircraft.AircraftStateFlags.hasFlightPlan = true;
            initialized = true;
            // Registration on the taxi map happens at most once, together with the first
            // initialization, whether that comes from Start or from the SplineController getter.
            onRegisterTaxiMapAircraft.Invoke(aircraft);
        }

        void Start() {
            Initialize();
        }

        void OnDestroy() {
            if (splineController != null) {
                splineController.DestroySpline();

                /// Release any reservation
                if (splineController.ReservationSystem) {
                    // Releases any taxi reservation held by this aircraft, so other traffic is no
                    // longer blocked by a destroyed aircraft.
                    splineController.ReservationSystem.ReleaseReservation(aircraft);
                }
            }
        }

        void Update() {
            if (!isReadyProcessLogic) {
                return;
            }

            if (debugAircraft) {
                EventLogger.Log(aircraft.TaxiReadback.runwayHoldShorts.Count.ToString());
            }

            float desiredRotationAngle = aircraft.AircraftData.HeadingTrue;
            float desiredRotationPitch = aircraft.AircraftData.Pitch;
            float desiredRotationRoll = aircraft.AircraftData.Roll;

            Quaternion desiredRotation = Quaternion.Euler(desiredRotationPitch, desiredRotationAngle, desiredRotationRoll);
            // The slerp factor is deltaTime × 50. At 60 fps that is about 0.83 per frame, and at
            // 50 fps or below it reaches 1, so the visuals snap straight to the target attitude.
            Quaternion lastRotation = Quaternion.Slerp(aircraft.TrafficVisuals.transform.localRotation, desiredRotation, Time.deltaTime * 50);
            aircraft.TrafficVisuals.transform.rotation = lastRotation;

            // The transform follows the world position first. After the state ticks, the tick's
            // result is copied back into the world coordinate.
            aircraft.transform.position = aircraft.WorldPosition.Position;
            
            if (CurrentLogicState != null) {
                // Parked aircraft skip both the state tick and the speed calculation. The debug
                // toggle skips only the tick, so speed is still computed.
                if (CurrentLogicState.FlightState != FlightState.Parked && !debugDisableLogicState) {
                    /// Process logic state
                    CurrentLogicState.OnTick();
                }
                
                if (CurrentLogicState.FlightState != FlightState.Parked) {
                    /// Process velocity controller
                    VelocityController.CalculateSpeedKnots();
                }
                
                /// Update positions in airspace database
                aircraft.WorldPosition.SetWorldCoordToPosition(aircraft.transform.position);
                
                /// Send altitude from Y coordinate if not on ground and logic state is not disabled
                if ((!aircraft.AircraftData.IsOnGround && !debugDisableLogicState)) {
                    /// Freeze altitude if just above the runway
                    if (aircraft.AircraftData.SimAltitudeAboveGround >= 0f &&
                        aircraft.AircraftData.SimAltitudeAboveGround <= 2f && 
                        freezeAltitude < 0f) {
                        // Captured once, when the height above ground is between 0 and 2 inclusive
                        // and nothing is frozen yet. For example, 1.5 above ground freezes the
                        // current altitude until SetFreezeAlt sets a negative value again.
                        freezeAltitude = aircraft.AircraftData.Altitude;
                    }
                    
                    // Airborne altitude comes from the scene Y each frame, which overwrites the
                    // simulated altitude value.
                    float yAlt = ReturnAltitudeFromY();
                    aircraft.AircraftData.SetAltitude(yAlt);
                }
                
                /// Update traffic if in sim
                if (aircraft.AircraftData.InSim) {
                    // Every frame the aircraft is pushed to the sim together with the freeze
                    // altitude, which stays -1 until one is captured.
                    aircraft.AircraftData.TrafficInjector.UpdateAircraft(aircraft.AircraftData.SimObjectId, aircraft, false, freezeAltitude);
                }
            }
        }
    }
}
