/*
 * Holds the scene-side state for one loaded airport. SyncAirport links it two ways with an Airport
 * record, hands that record to each IAirportController component on the same object, and computes
 * the airport's world position. Aircraft are registered and unregistered here, and the player
 * aircraft is tracked separately. ATIS readiness is a flag plus a timestamp that callers set,
 * check against a 60-second window and then consume. Every five seconds Update tries to correct
 * the airport elevation from sim ground altitude, and stops for good after the first change.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TrafficAI;
using UnityEngine;

/// <summary>
/// The local instance of an airport in the game scene, and all associated objects and scripts
/// Synced with Airport, but not serialized
/// </summary>
public class AirportInstance : MonoBehaviour
{
    [field: SerializeField] public Pathing.AirportPathing Pathing { get; private set; }
    [field: SerializeField] public AirportAtisController AtisController { get; private set; }
    [field: SerializeField] public AirportGateController GateController { get; private set; }
    [field: SerializeField] public TaxiReservationSystem ReservationSystem { get; private set; }
    [field: SerializeField] public AirportRunwayController RunwayController { get; private set; }
    [field: SerializeField] public AirportTaxiManager TaxiManager { get; private set; }
    [field: SerializeField] public Pathing.AirportVisualizer AirportVisualizer { get; private set; }
    [field: SerializeField] public SimInjector simInjector { get; private set; }

    // list of aircraft at this airport
    [SerializeField] private List<Aircraft> aircraftAtAirport = new List<Aircraft>();
    // ReadOnlyCollection does not allocate a new list like .ToList(). Check for any nulls from destroyed aircraft first
    public ReadOnlyCollection<Aircraft> AircraftAtAirport
    {
        get
        {
            if (aircraftAtAirport.Count > 0)
            {
                // Destroyed Unity objects compare equal to null, so this prunes the backing list
                // itself; reading the property changes stored state.
                aircraftAtAirport.RemoveAll(item => item == null);
            }
            // The wrapper is a view over the live list, so later registrations and removals show
            // through it.
            return new ReadOnlyCollection<Aircraft>(aircraftAtAirport);
        }
    }
    // check if we have a local copy of the players aircraft in flight, and we can route/display players ai traffic
    public bool PlayerAtAirport { get { return PlayerAircraftRef != null; } }
    // local copy of the users aircraft to route around
    public Aircraft PlayerAircraftRef { get; private set; }
    [field: SerializeField] public StringEvent OnRequestStaticAIAircraft { get; private set; }
    [field: SerializeField] public StringEvent OnRequestGroundAIAircraft { get; private set; }
    // the airport object 3d world position
    public WorldPosition WorldPos { get; private set; }
    // atis data available for new broadcast
    public bool NewAtisReady { get; private set; }
    // local unity time timestamp of when the last atis report updated
    public float NewAtisTimestamp { get; private set; }

    public Airport Airport { get; private set; }

    public ControllerVoices.ControllerCharacter AtisCharacter
    {
        get
        {
            // The voice is looked up on first read and cached, so Airport must already be set by
            // SyncAirport, or reading its coordinates throws.
            if (_atisCharacter == null)
            {
                WorldCoordinate airportWorldCoordinate = new WorldCoordinate(Airport.latitude, Airport.longitude);
                _atisCharacter = commonData.OnControllerVoiceRequest.Invoke(Airport.areaCode, airportWorldCoordinate, Airport.icaoId);
            }
            return _atisCharacter;
        }
    }

    public void SyncAirport(Airport airport)
    {
        // Airport is assigned before the controllers are called, so a controller reading back
        // through this instance sees the new record.
        Airport = airport;
        airport.airportInstance = this;

        IAirportController[] airportControllers = GetComponents<IAirportController>();
        foreach (IAirportController controller in airportControllers)
        {
            controller.SyncAirport(airport, this);
        }
        WorldCoordinate airportLatLon = new WorldCoordinate(airport.latitude, airport.longitude);
        WorldPos = new WorldPosition(airportLatLon, commonData.PlayerData);
    }

    /// <summary>
    /// Returns false for an aircraft already listed, so the list holds no duplicates; only a new
    /// player aircraft becomes the player reference and gets a taxi blocker at its current
    /// position.
    /// </summary>
    public bool RegisterAircraft(Aircraft aircraft)
    {
        if (aircraftAtAirport.Contains(aircraft))
        {
            return false;
        }
        aircraftAtAirport.Add(aircraft);

        if (aircraft is PlayerAircraft)
        {
            PlayerAircraftRef = aircraft;
            TaxiManager.AddTaxiBlocker(aircraft, aircraft.WorldPosition.Position, true, 3);
        }
        return true;
    }

    // exsiting aircraft no longer being simmed here
    public void UnregisterAircraft(Aircraft aircraft)
    {
        // Unknown aircraft are ignored; runway cleanup runs before the aircraft leaves the list.
        if (!aircraftAtAirport.Contains(aircraft))
        {
            return;
        }

        if (aircraft is PlayerAircraft)
        {
            PlayerAircraftRef = null;
        }
        RunwayController.CleanupOnAircraftRemoval(aircraft);
        aircraftAtAirport.Remove(aircraft);
    }

    /// <summary>
    /// The default of -1 means no data object id is set, so the elevation update samples a grounded
    /// aircraft instead.
    /// </summary>
    [field: SerializeField] public int AirportDataObjectID { get; private set; } = -1;

    public void SetNewAtisReady()
    {
        NewAtisReady = true;
        NewAtisTimestamp = Time.time;
    }

    public void SetAirportDataObjectId(int objectId)
    {
        AirportDataObjectID = objectId;
    }

    const float atisRelevancyDuration = 60;
    public bool ReturnAtisRelevant()
    {
        // Example: with a timestamp of 100 s, the ATIS is relevant at 159.9 s and not at 160 s;
        // before any SetNewAtisReady the timestamp is 0, so the first 60 s of play also count as
        // relevant.
        return Time.time - NewAtisTimestamp < atisRelevancyDuration;
    }

    public void ConsumeAtisReady()
    {
        NewAtisReady = false;
    }

    public List<Aircraft> ReturnAircraftWaitingToCrossTargetRunway(string runwayId, float waitDurationThreshold)
    {
        // An aircraft qualifies only if it is holding short, has a hold-short whose runway path
        // includes runwayId, and has waited at least the threshold; with a threshold of 30, one
        // that has waited 29.5 is left out.
        return aircraftAtAirport.FindAll(x => x.AircraftStateFlags.isWaitingRunwayHoldShort && x.AircraftStateFlags.runwayHoldShort != null && x.AircraftStateFlags.runwayHoldShort.RunwayPathContainsIdentifier(runwayId) && x.AircraftStateFlags.waitingRunwayCrossingTime >= waitDurationThreshold);
    }

    const float dutyCycle = 5;
    float cycleTimer = 0;
    bool ElevationUpdateComplete;
    private ControllerVoices.ControllerCharacter _atisCharacter;

    public void TriggerAirportInstanceDataUpdate()
    {
        // Nothing happens until the direct SimConnect link is up, and nothing more happens once an
        // elevation has been written.
        if (!Singleton<SimConnectServerCommunicator>.main.isInitializedDirectSimmconnect)
        {
            return;
        }

        if (ElevationUpdateComplete == true)
        {
            return;
        }

        // The player is tried first, and only while on the ground: the ground altitude is rounded
        // up, for example 412.2 to 413, and is written only when it is positive and differs from
        // the stored elevation.
        if (PlayerAtAirport && PlayerAircraftRef.AircraftData.IsOnGround && Mathf.Ceil(commonData.PlayerData.groundAltitude) > 0 && Mathf.Ceil(commonData.PlayerData.groundAltitude) != Airport.elevationFeet)
        {
            Airport.elevationFeet = (int)Mathf.Ceil(commonData.PlayerData.groundAltitude);
            commonData.OnAirportElevationUpdate.Invoke(Airport.icaoId, (int)Mathf.Ceil(commonData.PlayerData.groundAltitude));
            ElevationUpdateComplete = true;
            return;
        }
        if (AirportDataObjectID < 0)
        {
            // Without a stored object id there must be a grounded in-sim aircraft to sample;
            // otherwise this waits for a later cycle.
            if (aircraftAtAirport.Count(x => x.AircraftData.InSim && x.AircraftData.IsOnGround) == 0)
            {
                return;
            }
        }

        int sampleObjectId = AirportDataObjectID;
        if (sampleObjectId < 0)
        {
            // The first grounded in-sim aircraft's object id is sampled this cycle only, and is
            // chosen again on later cycles.
            sampleObjectId = aircraftAtAirport.Find(x => x.AircraftData.InSim && x.AircraftData.IsOnGround).AircraftData.SimObjectId;
        }
        var simObjData = Singleton<SimConnectServerCommunicator>.main.simConnectBindingWrapper.SimObjectData(sampleObjectId);
        // The same rounding and checks apply to the sampled object; if the value equals the stored
        // elevation, nothing is written and the check runs again next cycle.
        if (Mathf.Ceil((float)simObjData.groundAltitude) > 0 && Mathf.Ceil((float)simObjData.groundAltitude) != Airport.elevationFeet)
        {
            Airport.elevationFeet = (int)Mathf.Ceil((float)simObjData.groundAltitude);
            commonData.OnAirportElevationUpdate.Invoke(Airport.icaoId, (int)Mathf.Ceil((float)simObjData.groundAltitude));
            ElevationUpdateComplete = true;
        }
    }

    private void Update()
    {
        // cycleTimer starts at 0, so the first update runs once Time.time reaches 5 s, then at
        // most once every 5 s.
        if (Time.time - cycleTimer < dutyCycle)
        {
            return;
        }
        cycleTimer = Time.time;
        TriggerAirportInstanceDataUpdate();
    }

    [SerializeField]
    private CommonData commonData;

    public CommonData CommonData { get { return commonData; } }
}
