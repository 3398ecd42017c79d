/*
 * Holds the state of one tracked aircraft: callsigns, attitude, altitude and speed from the sim,
 * airframe limits, wake category, engine state and traffic routing flags. The auto-properties have
 * private setters, so all changes go through the Set methods, and most of those assign one value
 * with no checks or side effects. A few do more. SetCallsign and SetRegion rebuild the display and
 * spoken callsigns, SetEngineData forwards engine changes to the traffic injector, and
 * TrySetGateUnoccupied releases the gate. The wake category drives the callsign suffix and the
 * values returned by the wake helpers.
 */
using System;
using UnityEngine;

[System.Serializable]
public class AircraftData {

	public class CenterData
    {
		public string inputCenterName = "";
		public double latitude;
		public double longitude;
		public double inputRange = 1; // Miles
		public double inputFrequency;
		public string foundCenterName = "";
		public string foundFrequency = "";
		public double foundLatitude;
		public double foundLongitude;
		public double distanceFromHere;
    }

	/// <summary>
	/// Plain value holder with no logic; it reaches an aircraft only as a whole object through
	/// SetAirframeData into the Airframe field.
	/// </summary>
	public class AirframeData {

		public double wingSpan;
		public double takeoffSpeed;
		public double climbSpeed;
		public double cruiseSpeed;
		public double approachSpeed;
		public double landingSpeed;
		public double cruiseAlt;
		public double descentRate;

	}

	// Sim Connect Data
	[field: SerializeField] public string CallsignIcao { get; private set; }
	[field: SerializeField] public string Callsign { get; private set; }
	[field: SerializeField] public string CallsignText { get; private set; }
	[field: SerializeField] public string CallsignSpoken { get; private set; }
	[field: SerializeField] public string FlightNumber { get; private set; }
	[field: SerializeField] public string TailNumber { get; private set; }
	[field: SerializeField] public Phraseology Region { get; private set; }
	[field: SerializeField] public float Altitude { get; private set; } = 0;
	[field: SerializeField] public float GroundAltitude { get; private set; } = 0;
	/// <summary>
	/// Starts at -1 rather than 0 and keeps that value until SetLandingAltitudeDelta runs.
	/// </summary>
	[field: SerializeField] public float LandingAltitudeDelta { get; private set; } = -1;
	/// <summary>
	/// Also starts at -1 until SetSimAltitudeAboveGround runs.
	/// </summary>
	[field: SerializeField] public float SimAltitudeAboveGround { get; private set; } = -1;
	[field: SerializeField] public float AirSpeedKnots { get; private set; } = 0;
	[field: SerializeField] public float GroundSpeedKnots { get; private set; } = 0;
	[field: SerializeField] public bool IsOnGround { get; private set; } = false;

	[field: SerializeField] public string TransponderValue { get; private set; }
	[field: SerializeField] public string IcaoType { get; private set; }
	[field: SerializeField] public bool IsCargo { get; private set; } = false;

 	/// <summary>
 	/// Set from single-letter codes in SetWakeTurbulenceDesignation; only Heavy and Super change
 	/// the callsign suffix, the wake duration and the separation values below.
 	/// </summary>
 	public enum WakeDesignation {
 		Light,
 		Medium,
 		Heavy,
 		Super
 	}

	[field: SerializeField] public WakeDesignation AirframeWakeType { get; private set; }
	/// <summary>
	/// False for Super, so code that wants both large categories must also check IsSuper.
	/// </summary>
	public bool IsHeavy => AirframeWakeType == WakeDesignation.Heavy;
 	public bool IsSuper => AirframeWakeType == WakeDesignation.Super;

	/// <summary>
	/// Stored exactly as passed to SetMaxFlightLevel, with no scaling.
	/// </summary>
	[field: SerializeField] public int MaxFlightLevelFeet { get; private set; } = 0;
	[field: SerializeField] public int MinRunwayLengthTakeoff { get; private set; } = 0;
	[field: SerializeField] public int MinRunwayLengthLanding { get; private set; } = 0;

	[field: SerializeField] public float CGHeightFeet { get; private set; } = 0;
	[field: SerializeField] public float StaticPitchDegrees { get; private set; } = 0;

	[field: SerializeField] public float ParkingOffsetX { get; private set; } = 0;
	[field: SerializeField] public float ParkingOffsetZ { get; private set; } = 0;

	[field: SerializeField] public GateDetails AtGate { get; private set; }

	[field: SerializeField] public float HeadingMagnetic { get; private set; }
	[field: SerializeField] public float HeadingTrue { get; private set; }
	[field: SerializeField] public float Pitch { get; private set; } = 0;
	[field: SerializeField] public float Roll { get; private set; } = 0;

	[field: SerializeField] public TrafficAI.SimInjector TrafficInjector { get; private set; }

	[field: SerializeField] public TrafficAI.AIAircraftManager TrafficManager { get; private set; }

	[field: SerializeField] public bool InSim { get; private set; } = false;
	[field: SerializeField] public bool InjectingSim { get; private set; } = false;

	[field: SerializeField] public bool IsParked { get; private set; } = false;
	[field: SerializeField] public bool isGearDown { get; private set; } = false;
	[field: SerializeField] public bool isLandingLightOn { get; private set; } = false;
	[field: SerializeField] public bool isPrimaryLightOn { get; private set; } = false;
	[field: SerializeField] public bool isFlapsSet { get; private set; } = false;
	[field: SerializeField] public bool isSpoilerSet { get; private set; } = false;
	[field: SerializeField] public bool isStateFrozen { get; private set; } = false;
	[field: SerializeField] public bool isArrival10UpdateDone { get; private set; } = false;
	[field: SerializeField] public bool isArrival5UpdateDone { get; private set; } = false;
	[field: SerializeField] public int zuluDepartTimeSeconds { get; private set; } = 0;
	[field: SerializeField] public int zuluArrivalTimeSeconds { get; private set; } = 0;

	/// <summary>
	/// Stays -1 until SetSimObjectId runs; it is the id SetEngineData passes to the injector.
	/// </summary>
	[field: SerializeField] public int SimObjectId { get; private set; } = -1;

	[field: SerializeField] public bool ForceGear { get; private set; } = false;

	[field: SerializeField] public string AIExternalId { get; private set; }

	[field: SerializeField] public string AILivery { get; private set; }

	[field: SerializeField] public bool TrafficAtDestination { get; private set; } = false;
	
	[field: SerializeField] public bool TrafficDepartureIsPlayerAirport { get; private set; } = false;

	[field: SerializeField] public bool TrafficDestinationIsPlayerAirport { get; private set; } = false;

	[field: SerializeField] public WorldCoordinate TrafficClimbPosition { get; private set; }
	[field: SerializeField] public WorldCoordinate TrafficDescendPosition { get; private set; }
	[field: SerializeField] public WorldCoordinate TopOfDescent { get; private set; } = WorldCoordinate.invalidCoord;
	
	/// <summary>
	/// Both stay null until SetEngineData or ResetEngines creates them.
	/// </summary>
	[field: SerializeField] public EngineData EngineData1 { get; private set; } = null;
	[field: SerializeField] public EngineData EngineData2 { get; private set; } = null;
	

	/// <summary>
	/// True only when neither end of the route is the player's airport; both flags default to
	/// false, so a new aircraft counts as en route until a setter marks one end.
	/// </summary>
	public bool IsEnrouteTraffic => !TrafficDepartureIsPlayerAirport && !TrafficDestinationIsPlayerAirport;
	
	///////////////////////////////////////////////////////
	// Functions
	///////////////////////////////////////////////////////
	
	public string ReturnWakeDesignation() {
		// Returns the suffix appended after the flight number in both callsigns; it starts with a
		// space so it can be concatenated directly, and Light, Medium and unknown values give an
		// empty string.
		switch (AirframeWakeType) {
			case WakeDesignation.Light:
				return string.Empty;
			case WakeDesignation.Medium:
				return string.Empty;
			case WakeDesignation.Heavy:
				return " Heavy";
			case WakeDesignation.Super:
				return " Super";
			default:
				return string.Empty;
		}
	}
	
	public float ReturnWakeDurationSeconds() {
		// Only two tiers: Heavy and Super share 90, while Light, Medium and any out-of-range enum
		// value get 60.
		switch (AirframeWakeType) {
			case WakeDesignation.Light:
				return 60;
			case WakeDesignation.Medium:
				return 60;
			case WakeDesignation.Heavy:
				return 90;
			case WakeDesignation.Super:
				return 90;
			default:
				return 60;
		}
	}
	
	/// <summary>
	/// Only a Super aircraft looks at the other category. For example, Super against Medium gives
	/// 180 and Super against Heavy gives 120. Heavy gives 120 whatever the other is, and Light or
	/// Medium give 65.
	/// </summary>
	public float CompareWakeDesignations(WakeDesignation compareAirframe) {
		switch (AirframeWakeType) {
			case WakeDesignation.Light:
				return 65;
			case WakeDesignation.Medium:
				return 65;
			case WakeDesignation.Heavy:
				return 120;
			case WakeDesignation.Super:
				switch (compareAirframe) {
					case WakeDesignation.Light:
						return 180;
					case WakeDesignation.Medium:
						return 180;
					case WakeDesignation.Heavy:
						return 120;
					case WakeDesignation.Super:
						return 120;
					default:
						return 180;
				}
			default:
				break;
		}

		// Reached only for enum values outside the four named ones, because the default case
		// breaks out of the switch.
		return 65;
	}
	
	public void SetEngineData(int engineIndex, int nodal1, int nodal2) {
		// Lazily creates the engine state; if just one engine is null, ResetEngines still replaces
		// both and discards the other engine's current values.
		if (EngineData1 == null || EngineData2 == null) ResetEngines();
		
		// Any index other than 0 goes to the second engine; the bool returned by
		// SetEngineRotationData is used as the changed flag.
		bool changed = engineIndex == 0
			? EngineData1.SetEngineRotationData(nodal1, nodal2)
			: EngineData2.SetEngineRotationData(nodal1, nodal2);

		// Sends nothing unless the values changed, the aircraft is in the sim and an injector is
		// assigned, so repeated identical readings produce no calls.
		if (!changed || !InSim || !TrafficInjector) return;
		// Each engine reports at two offsets: index 0 sends 1 and 3, and index 1 sends 2 and 4.
		TrafficInjector.AircraftEngineStateChange(SimObjectId, engineIndex + 1, true);
		TrafficInjector.AircraftEngineStateChange(SimObjectId, engineIndex + 3, true);
	}
	
	public void ResetEngines() {
		EngineData1 = new EngineData();
		EngineData2 = new EngineData();
	}
	
	public void SetAIExternalId(string externalId) {
		AIExternalId = externalId;
	}

	/// <summary>
	/// SetEngineData can only forward engine changes once TrafficInjector has been assigned here.
	/// </summary>
	public void DefineAircraftInjectorManager(TrafficAI.AIAircraftManager trafficManager, TrafficAI.SimInjector trafficInjector) {
		TrafficManager = trafficManager;
		TrafficInjector = trafficInjector;
	}

	public void SetHeadingMagnetic(float headingMagnetic) {
		HeadingMagnetic = headingMagnetic;
	}
	
	public void SetHeadingTrue(float headingTrue) {
		HeadingTrue = headingTrue;
	}
	
	public void SetPitch(float pitch) {
		Pitch = pitch;
	}
	
	public void SetRoll(float roll) {
		Roll = roll;
	}
	
	public void SetAltitude(float altitude) {
		Altitude = altitude;
	}

	public void SetIsGearDown(bool gearDown) {
		isGearDown = gearDown;
	}
	
	public void SetLandingAltitudeDelta(float altitudeDelta) {
		LandingAltitudeDelta = altitudeDelta;
	}
	
	public void SetSimAltitudeAboveGround(float altitude) {
		SimAltitudeAboveGround = altitude;
	}

	public void SetIsLandingLightOn(bool landingLightOn) {
		isLandingLightOn = landingLightOn;
	}

	public void SetIsPrimaryLightOn(bool primaryLightOn) {
		isPrimaryLightOn = primaryLightOn;
	}

	public void SetIsFlapsSet(bool flapsSet) {
		isFlapsSet = flapsSet;
	}

	public void SetIsSpoilerSet(bool spoilerSet) {
		isSpoilerSet = spoilerSet;
	}

	public void SetIsStateFrozen(bool stateFrozen) {
		isStateFrozen = stateFrozen;
	}

	public void SetGroundAltitude(float altitude) {
		GroundAltitude = altitude;
	}
	
	public void SetAirSpeedKnots(float speedKnots) {
		AirSpeedKnots = speedKnots;
	}
	
	public void SetGroundSpeedKnots(float speedKnots) {
		GroundSpeedKnots = speedKnots;
	}
	
	public void SetIsCargo(bool isCargo) {
		IsCargo = isCargo;
	}

	public void SetMaxFlightLevel(int maxFlightLevel) {
		MaxFlightLevelFeet = maxFlightLevel;
	}
	
	public void SetMinRunwayLengthTakeoff(int minRunwayLength) {
		MinRunwayLengthTakeoff = minRunwayLength;
	}
	
	public void SetMinRunwayLengthLanding(int minRunwayLength) {
		MinRunwayLengthLanding = minRunwayLength;
	}
	
	public void SetCGHeight(float cgHeight) {
		CGHeightFeet = cgHeight;
	}
	
	public void SetStaticPitch(float staticPitch) {
		StaticPitchDegrees = staticPitch;
	}
	
	public void SetParkingOffsetX(float offsetX) {
		ParkingOffsetX = offsetX;
	}
	
	public void SetParkingOffsetZ(float offsetZ) {
		ParkingOffsetZ = offsetZ;
	}
	
	public void SetZuluDepartTime(int seconds) {
		zuluDepartTimeSeconds = seconds;
	}
	
	public void SetZuluArrivalTime(int seconds) {
		zuluArrivalTimeSeconds = seconds;
	}

	public void SetWakeTurbulenceDesignation(string designation) {
		// Only uppercase "L", "M", "H" and "J" are recognised, and "J" maps to Super; anything
		// else, including null or lowercase, becomes Medium. The callsigns are not rebuilt here,
		// so call SetCallsign or RegenerateCallsignTextAndSpoken afterwards for the suffix to
		// change.
		switch (designation) {
			case "L":
				AirframeWakeType = WakeDesignation.Light;
				break;
			case "M":
				AirframeWakeType = WakeDesignation.Medium;
				break;
			case "H":
				AirframeWakeType = WakeDesignation.Heavy;
				break;
			case "J":
				AirframeWakeType = WakeDesignation.Super;
				break;
			default:
				AirframeWakeType = WakeDesignation.Medium;
				break;
		}
	}
	
	public void SetIsParked(bool isParked) {
		IsParked = isParked;
	}
	
	public void SetForceGear (bool forceGear) {
		ForceGear = forceGear;
	}
	
	public void SetIsOnGround(bool state) {
		IsOnGround = state;
	}
	
	public void SetIsArrival10UpdateDone(bool state) {
		isArrival10UpdateDone = state;
	}
	
	public void SetIsArrival5UpdateDone(bool state) {
		isArrival5UpdateDone = state;
	}
	
	public void SetInSim (bool state) {
		InSim = state;
	}
	
	public void SetInjectingSim (bool state) {
		InjectingSim = state;
	}
	
	public void SetSimObjectId (int objectid) {
		SimObjectId = objectid;
	}

	public void SetRegion(Phraseology region, CommonData commonData) {
		// commonData is read only when the region actually changes, so a call with an unchanged
		// region never touches it.
		Phraseology oldValue = Region;
		Region = region;

		// Regenerate callsign references if the region was updated.
		if(oldValue != region)
			RegenerateCallsignTextAndSpoken(commonData.CustomUserDataAsset);
	}
	
	public void SetTransponderValue(string value) {
		TransponderValue = value;
	}
	
	/// <summary>
	/// Does not rebuild the callsigns; set the flight number before SetCallsign, or regenerate
	/// afterwards, or CallsignText and CallsignSpoken keep the old number.
	/// </summary>
	public void SetFlightNumber(string flightNumber) {
		FlightNumber = flightNumber;
	}

	public void SetTrafficDepartureIsPlayerAirport(bool isPlayerAirport) {
		TrafficDepartureIsPlayerAirport = isPlayerAirport;
	}
	
	public void SetTrafficDestinationIsPlayerAirport(bool isPlayerAirport) {
		TrafficDestinationIsPlayerAirport = isPlayerAirport;
	}
	
	public void SetCallsign(string callsign, CustomUserDataAsset customUserDataAsset) {
		// Callsign must be assigned before regeneration because regeneration reads it;
		// customUserDataAsset is dereferenced there, so it must not be null.
		Callsign = callsign; 
		RegenerateCallsignTextAndSpoken(customUserDataAsset);
	}

	public void RegenerateCallsignTextAndSpoken(CustomUserDataAsset customUserDataAsset) {
		// Override custom data callsign towards human intelligible output.
		var airlineOut = customUserDataAsset.ConvertAirlinePronunciation(Callsign);
		// Example: Callsign "ABC", FlightNumber "123" and Heavy give "ABC 123 Heavy"; with an
		// empty Callsign, Trim removes the leading space, giving "123 Heavy".
		CallsignText = $"{Callsign} {FlightNumber}{ReturnWakeDesignation()}".Trim();
		// With no flight number, the converted callsign is parsed as a registration and the second
		// part is empty, so TrimEnd removes the trailing space. With a flight number, the number
		// is spoken in the current Region's form, so Region should be set first; SetRegion
		// regenerates when it changes.
		CallsignSpoken = $"{(
			string.IsNullOrEmpty(FlightNumber)
				? StringUtilities.ParseRegistrationToSpoken(airlineOut)
				: airlineOut
		)} {(
			string.IsNullOrEmpty(FlightNumber)
				? ""
				: StringUtilities.ParseFlightNumberToSpoken(FlightNumber, Region)
		)}{ReturnWakeDesignation()}".TrimEnd();
	}
	
	public void SetCallsignIcao(string icaocallsign) {
		CallsignIcao = icaocallsign;
	}

	public void SetIcaoType(string icaotype) {
		IcaoType = icaotype;
	}
	
	public void SetTailNumber(string tailnumber) {
		TailNumber = tailnumber;
	}
	
	public void SetLivery (string livery) {
		AILivery = livery;
	}

	/// <summary>
	/// Stores the caller's object reference, so later edits to that AirframeData object show
	/// through here.
	/// </summary>
	public void SetAirframeData(AirframeData airframe) {
		Airframe = airframe;
	}
	
	/// <summary>
	/// Only stores the reference; TrySetGateUnoccupied later uses it to clear the gate.
	/// </summary>
	public void SetGateOccupied(GateDetails gate) {
		AtGate = gate;
	}
	
	public void SetTrafficAtDestination(bool atDestination) {
		TrafficAtDestination = atDestination;
	}
	
	public void SetTrafficClimbPosition(WorldCoordinate climbPosition) {
		TrafficClimbPosition = climbPosition;
	}

	public void SetTrafficDescendPosition(WorldCoordinate descendPosition) {
		TrafficDescendPosition = descendPosition;
	}

	public void TrySetGateUnoccupied() {
		// Does nothing when not at a gate. Otherwise ClearParkedAircraft is called while the
		// reference is still held, and AtGate is then nulled, so further calls do nothing.
		if (AtGate == null) return;
		
		AtGate.ClearParkedAircraft();
		AtGate = null;
	}

	/// <summary>
	/// A public field rather than a private-set property, so it can be assigned directly as well as
	/// through SetAirframeData.
	/// </summary>
	[UnityEngine.SerializeField] public AirframeData Airframe;
}
