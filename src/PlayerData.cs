/*
 * Stores the player aircraft's simulator state on a shared asset: position, altitude, headings,
 * speeds, radio frequencies and time. It also holds debug-flight settings and helpers that move
 * the player or set its flight-phase flags. Position is kept as separate latitude and longitude
 * doubles; PlayerWorldCoord builds a WorldCoordinate from them, and the movers write them back.
 * Radio setters pass changed frequencies to the aircraft given to RegisterPlayerAircraft, and the
 * helpers that touch flags, paths or gates need that aircraft registered first.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Player Data Asset")]
public class PlayerData : ScriptableObject
{
	public enum SimDaysWeek
	{
		Sunday,
		Monday,
		Tuesday,
		Wednesday,
		Thursday,
		Friday,
		Saturday
	}

	public enum TimeOfDay
	{
		Morning,
		Day,
		Afternoon,
		Evening
	}

	[SerializeField]
	private CommonData commonData;

	public bool isOnGround = true;

	[Header("Sim Data")]
	public double playerLatitude;

	public double playerLongitude;

	public float altitude;

	public float pressureAltitude;

	public float trueHeading;

	public float magneticHeading;

	public float airspeedKnots;

	public float groundVelocity;

	public float groundAltitude;

	public string transponderValue;

	public string comm1Value;

	public string comm2Value;

	public TimeOfDay timeOfDay;

	public string aircraftType;

	public int simZuluSecondsOfDay;

	public int simDayOfWeekNum;

	public bool simIsActive;

	public bool simIs2024;

	[HideInInspector]
	public PlayerAircraft playerAircraft;

	/// <summary>
	/// Holds one saved position for RestoreFromTempCoord; each SetTempWorldCoord overwrites it.
	/// </summary>
	private WorldCoordinate storedPlayerCoord;

	/// <summary>
	/// Serialized but hidden, so the cached debug position and heading are saved with the asset
	/// without showing in the Inspector.
	/// </summary>
	[SerializeField]
	[HideInInspector]
	private WorldCoordinate debugCachedPosition;

	[SerializeField]
	[HideInInspector]
	private float debugCachedHeading;

	[SerializeField]
	private AirportData airportData;

	[field: SerializeField]
	public int FlightSpeed { get; private set; } = 100;

	[field: SerializeField]
	public int ZuluHours { get; private set; }

	[field: SerializeField]
	public int ZuluMinutes { get; private set; }

	[field: SerializeField]
	public bool EnableDebugFlight { get; private set; }

	[field: SerializeField]
	public bool EnableAutoClimbDescend { get; private set; } = true;

	[field: SerializeField]
	public bool EnableVNav { get; private set; } = true;

	[field: SerializeField]
	public int ClimbToAltitude { get; private set; } = 10000;

	[field: SerializeField]
	[field: Range(0f, 400f)]
	public int VerticalSpeed { get; private set; } = 100;

	[field: SerializeField]
	public bool EnableAutoHeading { get; private set; } = true;

	[field: SerializeField]
	public bool EnableLNav { get; private set; } = true;

	[field: SerializeField]
	[field: Range(0f, 20f)]
	public int TurnSpeed { get; private set; } = 50;

	[field: SerializeField]
	[field: Range(0f, 360f)]
	public int TurnToHeading { get; private set; }

	private bool VerticalValid => EnableDebugFlight && EnableAutoClimbDescend;

	private bool HeadingValid => EnableDebugFlight && EnableAutoHeading;

	private bool AutoClimbingEnabled => EnableDebugFlight && EnableAutoClimbDescend;

	private bool AutoHeadingEnabled => EnableDebugFlight && EnableAutoHeading;

	public WorldCoordinate PlayerWorldCoord => new WorldCoordinate(playerLatitude, playerLongitude);

	private void SetZuluSimTimeInSeconds()
	{
		// Gives seconds since Zulu midnight from whole hours and minutes. For example, 13 hours 30
		// minutes gives 13*3600 + 30*60 = 48600.
		simZuluSecondsOfDay = ZuluHours * 3600 + ZuluMinutes * 60;
	}

	/// <summary>
	/// Setting hours or minutes does not update simZuluSecondsOfDay; only SetZuluSimTimeInSeconds
	/// recomputes it.
	/// </summary>
	public void SetZuluHours(int hours)
	{
		ZuluHours = hours;
	}

	public void SetZuluMins(int mins)
	{
		ZuluMinutes = mins;
	}

	/// <summary>
	/// Preset FlightSpeed values for debug flight: taxi 1, slow 10, fast 30 and Concorde 300.
	/// </summary>
	private void FlightSpeedTaxi()
	{
		FlightSpeed = 1;
	}

	private void FlightSpeedSlow()
	{
		FlightSpeed = 10;
	}

	private void FlightSpeedFast()
	{
		FlightSpeed = 30;
	}

	private void FlightSpeedConcorde()
	{
		FlightSpeed = 300;
	}

	/// <summary>
	/// On the ground, altitude snaps to the nearest airport's elevation. In the air, only the debug
	/// climb target is set to the assigned altitude; altitude itself is unchanged.
	/// </summary>
	private void ComplyAltitudeInstruction()
	{
		if (playerAircraft.AircraftData.IsOnGround)
		{
			Airport airport = playerAircraft.ReturnClosestAirport();
			altitude = airport.elevationFeet;
			pressureAltitude = airport.elevationFeet;
		}
		else
		{
			ClimbToAltitude = playerAircraft.AircraftStateFlags.assignedAltitude;
		}
	}

	public void RegisterPlayerAircraft(PlayerAircraft playerAircraft)
	{
		this.playerAircraft = playerAircraft;
	}

	public void SetTurnToHeading(int heading)
	{
		TurnToHeading = heading;
	}

	public void SetClimbToAltitude(int altitude)
	{
		ClimbToAltitude = altitude;
	}

	/// <summary>
	/// Clearing comm1Value on load and on validation makes the next SetComm1 with a non-empty
	/// frequency count as a change, so the radio is tuned.
	/// </summary>
	private void Awake()
	{
		comm1Value = string.Empty;
	}

	private void OnValidate()
	{
		comm1Value = string.Empty;
	}

	public bool IsAirportSameAsPlayer(string requestIcao)
	{
		float closestDistance = 9999f;
		Airport airport = null;
		// Only airports flagged isPlayerAirport are considered, and the nearest one within 9999
		// miles is compared with the requested ICAO code.
		foreach (Airport candidate in commonData.AirportData.Airports.FindAll((Airport anAirport) => anAirport.isPlayerAirport))
		{
			float distance = TransformUtilities.WorldCoordDistanceMilesFloat(PlayerWorldCoord, candidate.WorldCoord);
			// Because the test is "not greater", an equal distance replaces the earlier airport,
			// so the last of several equally near airports wins.
			if (!(distance > closestDistance))
			{
				closestDistance = distance;
				airport = candidate;
			}
		}
		// If no player airport is in range, the method returns false.
		if (airport == null)
		{
			return false;
		}
		return airport.icaoId == requestIcao;
	}

	public void SetPlayerWorldCoord(WorldCoordinate coord)
	{
		playerLatitude = coord.latitude;
		playerLongitude = coord.longitude;
	}

	/// <summary>
	/// Call this before RestoreFromTempCoord; a second call saves the temporary position, not the
	/// original one.
	/// </summary>
	public void SetTempWorldCoord(WorldCoordinate coord)
	{
		storedPlayerCoord = new WorldCoordinate(playerLatitude, playerLongitude);
		SetPlayerWorldCoord(coord);
	}

	public void RestoreFromTempCoord()
	{
		SetPlayerWorldCoord(storedPlayerCoord);
	}

	public void SetComm1(string newValue, bool forceTune = false)
	{
		// The radio is retuned only when the trimmed frequency changes or forceTune is set. The
		// value is stored even with no aircraft registered, and tuning is then skipped.
		string trimmedFrequency = StringUtilities.TrimFrequency(newValue);
		if (forceTune || trimmedFrequency != comm1Value)
		{
			comm1Value = trimmedFrequency;
			if ((bool)playerAircraft)
			{
				playerAircraft.TryTuneFrequency(comm1Value);
			}
		}
	}

	/// <summary>
	/// Same rule as SetComm1, but the aircraft tunes a secondary ATIS instead.
	/// </summary>
	public void SetComm2(string newValue, bool forceTune = false)
	{
		string trimmedFrequency = StringUtilities.TrimFrequency(newValue);
		if (forceTune || trimmedFrequency != comm2Value)
		{
			comm2Value = trimmedFrequency;
			if ((bool)playerAircraft)
			{
				playerAircraft.TryTuneSecondaryAtis(comm2Value);
			}
		}
	}

	private void MoveForwardTaxi()
	{
		// Rotates the forward vector by the true heading about the vertical axis and scales it to
		// 2 units; TransformUtilities.InverseTransformCoord then turns it into the new latitude
		// and longitude. The flight variants use 33.333 and 100 units.
		WorldCoordinate worldCoordinate = TransformUtilities.InverseTransformCoord(Quaternion.Euler(0f, trueHeading, 0f) * Vector3.forward * 2f, this);
		playerLatitude = worldCoordinate.latitude;
		playerLongitude = worldCoordinate.longitude;
	}

	private void MoveForwardFlightSmall()
	{
		WorldCoordinate worldCoordinate = TransformUtilities.InverseTransformCoord(Quaternion.Euler(0f, trueHeading, 0f) * Vector3.forward * 33.333f, this);
		playerLatitude = worldCoordinate.latitude;
		playerLongitude = worldCoordinate.longitude;
	}

	private void MoveForwardFlightLarge()
	{
		WorldCoordinate worldCoordinate = TransformUtilities.InverseTransformCoord(Quaternion.Euler(0f, trueHeading, 0f) * Vector3.forward * 100f, this);
		playerLatitude = worldCoordinate.latitude;
		playerLongitude = worldCoordinate.longitude;
	}

	/// <summary>
	/// Each call adds 0.1, or 0.333 for the large step, to the path's current segment progress.
	/// </summary>
	private void MoveAlongLivePathSmall()
	{
		MoveAlongLivePath(0.1f);
	}

	private void MoveAlongLivePathLarge()
	{
		MoveAlongLivePath(0.333f);
	}

	/// <summary>
	/// Unlike the private ComplyAltitudeInstruction, this sets altitude and pressure altitude
	/// directly. On the ground it returns without changes if no airport is found.
	/// </summary>
	public void ComplyAlititudeInstruction()
	{
		if (playerAircraft.AircraftData.IsOnGround)
		{
			Airport airport = playerAircraft.ReturnClosestAirport();
			if (airport == null)
			{
				return;
			}
			altitude = airport.elevationFeet;
			pressureAltitude = airport.elevationFeet;
		}
		else
		{
			altitude = playerAircraft.AircraftStateFlags.assignedAltitude;
			pressureAltitude = playerAircraft.AircraftStateFlags.assignedAltitude;
		}
	}

	/// <summary>
	/// Jumps the aircraft's state to an approach in progress. It takes the runway from the flight
	/// plan destination, sets the approach and descent flags, clears landing clearance, picks a
	/// gate by position at the nearest airport and loads the approach waypoints into the path.
	/// </summary>
	private void SetToLanding()
	{
		playerAircraft.AircraftStateFlags.assignedRunway = playerAircraft.FlightPlan.planDestRunway;
		playerAircraft.AircraftStateFlags.isOnApproach = true;
		playerAircraft.AircraftStateFlags.isClearedIf = true;
		playerAircraft.AircraftStateFlags.isClearedIaf = true;
		playerAircraft.AircraftStateFlags.waitingCallFieldInSight = true;
		playerAircraft.AircraftStateFlags.calledFieldInSight = true;
		playerAircraft.AircraftStateFlags.waitingCallReadyDescent = true;
		playerAircraft.AircraftStateFlags.hasDescentInstruction = true;
		playerAircraft.AircraftStateFlags.isLandingPhase = true;
		playerAircraft.AircraftStateFlags.hasLandingClearance = false;
		playerAircraft.AircraftStateFlags.hasSpokenContinue = false;
		playerAircraft.ReturnClosestAirport().airportInstance.GateController.AssignGateByPosition(playerAircraft, commonData, false, false);
		playerAircraft.WaypointPath.PopulatePath(playerAircraft.FlightPlan.assignedApproach.Waypoints, true);
	}

	private void SetToDescent()
	{
		playerAircraft.AircraftStateFlags.waitingCallReadyDescent = true;
		playerAircraft.AircraftStateFlags.hasDescentInstruction = true;
		FlightPlan flightPlan = playerAircraft.FlightPlan;
		// A STAR takes precedence over the route; with neither, the path is left as it was.
		if (flightPlan.planHasStar)
		{
			playerAircraft.WaypointPath.PopulatePath(playerAircraft.FlightPlan.assignedStar.Path.Waypoints, true);
		}
		else if (flightPlan.planHasRoute)
		{
			playerAircraft.WaypointPath.PopulatePath(playerAircraft.FlightPlan.route.Waypoints, true);
		}
	}

	/// <summary>
	/// Clears only the two descent flags; the approach flags set by SetToLanding stay as they are.
	/// </summary>
	private void SetToClimbOut()
	{
		playerAircraft.AircraftStateFlags.waitingCallReadyDescent = false;
		playerAircraft.AircraftStateFlags.hasDescentInstruction = false;
	}

	private void DebugRestorePositon()
	{
		playerLatitude = debugCachedPosition.latitude;
		playerLongitude = debugCachedPosition.longitude;
		trueHeading = debugCachedHeading;
	}

	public void SetPlayerToFirstAirport()
	{
		if (airportData.Airports.Count != 0)
		{
			playerLatitude = airportData.Airports[0].latitude;
			playerLongitude = airportData.Airports[0].longitude;
		}
	}

	private void SetPlayerToSecondAirport()
	{
		if (airportData.Airports.Count >= 2)
		{
			playerLatitude = airportData.Airports[1].latitude;
			playerLongitude = airportData.Airports[1].longitude;
		}
	}

	private void DebugCachePosition()
	{
		debugCachedPosition = PlayerWorldCoord;
		debugCachedHeading = trueHeading;
	}

	/// <summary>
	/// Forces a retune of the current COMM2 value even though it has not changed.
	/// </summary>
	private void DebugSendComm2()
	{
		if (!string.IsNullOrEmpty(comm2Value))
		{
			SetComm2(comm2Value, forceTune: true);
		}
	}

	/// <summary>
	/// Tunes "0.000" with forceTune, but only while COMM2 holds a value.
	/// </summary>
	private void StopComm2()
	{
		if (!string.IsNullOrEmpty(comm2Value))
		{
			SetComm2("0.000", forceTune: true);
		}
	}

	/// <summary>
	/// Places the player at a fraction of the current path segment and writes nothing back to the
	/// path. Progress is clamped to 0–1, so 0.95 plus 0.1 gives 1 and the player lands on the
	/// segment's end waypoint.
	/// </summary>
	private void MoveAlongLivePath(float amount)
	{
		WaypointPath waypointPath = playerAircraft.WaypointPath;
		float progress = waypointPath.CurrentSegmentProgress;
		progress = Mathf.Clamp01(progress + amount);
		Waypoint lastWaypoint = waypointPath.LastWaypoint;
		Waypoint currentWaypoint = waypointPath.CurrentWaypoint;
		// Without a valid current waypoint there is no segment to move along.
		if (currentWaypoint.Equals(Waypoint.invalidWaypoint))
		{
			return;
		}
		WorldCoordinate segmentStartCoord;
		Vector3 segmentStartPosition;
		// Without a previous waypoint, the segment starts at the aircraft's own position and ends
		// at NextWaypoint instead of the current waypoint.
		if (lastWaypoint.Equals(Waypoint.invalidWaypoint))
		{
			segmentStartCoord = playerAircraft.WorldPosition.worldCoord;
			segmentStartPosition = playerAircraft.WorldPosition.Position;
			currentWaypoint = waypointPath.NextWaypoint;
		}
		else
		{
			segmentStartCoord = lastWaypoint.worldPos.worldCoord;
			segmentStartPosition = lastWaypoint.worldPos.Position;
		}
		WorldCoordinate segmentEndCoord = currentWaypoint.worldPos.worldCoord;
		Vector3 segmentEndPosition = currentWaypoint.worldPos.Position;
		WorldCoordinate newCoord = TransformUtilities.LerpWorldCoords(segmentStartCoord, segmentEndCoord, progress);
		playerLatitude = newCoord.latitude;
		playerLongitude = newCoord.longitude;
		// Heading follows the segment direction, and magnetic heading is set equal to true
		// heading.
		trueHeading = PositionUtilities.ReturnHeadingFromVector((segmentEndPosition - segmentStartPosition).normalized);
		magneticHeading = trueHeading;
	}

	private void PrintMagneticDeclination()
	{
		// Both headings are truncated to whole degrees before the declination is computed.
		float magneticDeclination = PositionUtilities.CalculateMagneticDeclination((int)trueHeading, (int)magneticHeading);
		Debug.Log(magneticDeclination);
	}
}
