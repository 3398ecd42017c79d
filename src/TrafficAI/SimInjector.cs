/*
 * Bridges the traffic simulation to an external flight simulator through
 * SimConnectServerCommunicator.main and its binding wrapper. It spawns AI aircraft, scenery
 * objects and pushback tugs there, relays per-object commands such as lights, gear, engines and
 * position, and mirrors the player aircraft's state into PlayerData. Spawning is asynchronous:
 * each Try... method takes a request id from a shared pool of 1000, records a definition and a
 * pending request, then sends the inject call. Update pumps dispatch every frame and, at most
 * every 0.1 s, refreshes player data and polls each pending request for its simulator object id;
 * once one arrives the owner is told, the definition and request are dropped and the id returns to
 * the pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Unity component whose Update drives all polling, so spawn completions and player data only
    /// advance while it is enabled.
    /// </summary>
    public class SimInjector : MonoBehaviour
    {
        /// <summary>
        /// Receives each player snapshot and serves as the reference frame when a parked aircraft's
        /// coordinate is derived from its transform; assigned in the inspector.
        /// </summary>
        [SerializeField] private PlayerData playerData;
        /// <summary>
        /// Aircraft spawns already sent to the simulator whose object id has not been read back
        /// yet; Update removes each entry once it resolves.
        /// </summary>
        private List<AircraftSpawnRequest> pendingAircraftSpawnRequests = new List<AircraftSpawnRequest>();
        private List<ObjectSpawnRequest> pendingObjectSpawnRequests = new List<ObjectSpawnRequest>();
        /// <summary>
        /// Tug spawns awaiting their object id; a completed tug is reported to its
        /// PushbackTugController instead of through a callback.
        /// </summary>
        private List<TugSpawnRequest> pendingTugSpawnRequests = new List<TugSpawnRequest>();

        /// <summary>
        /// One flag per request id, where slot i in use means id i+1 is outstanding. Aircraft,
        /// object and tug spawns all draw from this one pool, so together at most 1000 spawns can
        /// await confirmation at once.
        /// </summary>
        private bool[] requestIdPool = new bool[1000];

        /// <summary>
        /// Definitions of aircraft spawns still awaiting confirmation; Update removes each once its
        /// object id is known, so entries do not persist for live aircraft.
        /// </summary>
        public List<SimAircraftDefinition> simAircrafts = new List<SimAircraftDefinition>();
        public List<SimObjectDefinition> simObjects = new List<SimObjectDefinition>();
        public List<SimObjectDefinition> tugObjects = new List<SimObjectDefinition>();

        /// <summary>
        /// Minimum seconds between duty cycles in Update; reset to the constant after every cycle.
        /// </summary>
        private float dutyCycleInterval = dutyCycleIntervalMax;
        private const float dutyCycleIntervalMax = 0.1f;
        /// <summary>
        /// Time.time of the last duty cycle; starting at 0 means the first cycle runs once
        /// Time.time reaches 0.1.
        /// </summary>
        private float dutyCycleTimer;

        /// <summary>
        /// Linear scan for the first free slot, which it marks used before returning slot+1, so ids
        /// run from 1 to 1000 and 0 is never issued. Returns -1 when every slot is taken. Example:
        /// slots 0 and 1 in use, slot 2 free, returns 3.
        /// </summary>
        private int GetAvailableRequestIdFromPool()
        {
            for (int i = 0; i < requestIdPool.Length; i++)
            {
                if (!requestIdPool[i])
                {
                    requestIdPool[i] = true;
                    return i + 1;
                }
            }
            
            return -1;
        }

        /// <summary>
        /// Frees the slot behind an id; anything outside 1..1000, including the -1 failure value,
        /// is ignored, and freeing an already free id changes nothing.
        /// </summary>
        private void RestoreRequestId(int requestId)
        {
            if (requestId < 1 || requestId > requestIdPool.Length) return;
            
            requestIdPool[requestId - 1] = false;
        }

        /// <summary>
        /// Returns null when no pending definition carries this id, which Update checks before
        /// completing a spawn.
        /// </summary>
        public SimAircraftDefinition FindAircraftByRequestId(int requestId)
        {
            return simAircrafts.Find(aSimAircraft => aSimAircraft.requestId == requestId);
        }

        public SimObjectDefinition FindObjectByRequestId(int requestId)
        {
            return simObjects.Find(aSimObject => aSimObject.requestId == requestId);
        }

        public SimObjectDefinition FindTugByRequestId(int requestId)
        {
            return tugObjects.Find(aTugObject => aTugObject.requestId == requestId);
        }

        /// <summary>
        /// For an unknown id, Find yields null and removing null removes nothing, so the call does
        /// nothing.
        /// </summary>
        public void RemoveAircraftDefinitionByRequestId(int requestId)
        {
            simAircrafts.Remove(simAircrafts.Find(aSimAircraft => aSimAircraft.requestId == requestId));
        }

        public void RemoveObjectDefinitionByRequestId(int requestId)
        {
            simObjects.Remove(simObjects.Find(aSimObject => aSimObject.requestId == requestId));
        }

        public void RemoveTugDefinitionByRequestId(int requestId)
        {
            tugObjects.Remove(tugObjects.Find(aTugObject => aTugObject.requestId == requestId));
        }

        /// <summary>
        /// Pumps the wrapper's pending dispatch. Update calls this every frame ahead of the
        /// duty-cycle throttle, so messages are handled at frame rate while spawn polling runs at
        /// most ten times a second.
        /// </summary>
        public void GetNextDispatch()
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return;

            SimConnectServerCommunicator.main.simConnectBindingWrapper.GetNextDispatch();
        }

        /// <summary>
        /// Copies one snapshot of the player's aircraft into playerData, narrowing doubles to float
        /// or int; the int casts truncate, so 120.9 knots becomes 120. COM frequencies are
        /// formatted with the invariant culture, and false is passed as the second argument of
        /// SetComm1 and SetComm2.
        /// </summary>
        public void GetPlayerAircraftData()
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return;
            
            PlayerAircraftData playerAircraftData = SimConnectServerCommunicator.main.simConnectBindingWrapper.PlayerAircraftData();

            playerData.playerLatitude = playerAircraftData.latitude;
            playerData.playerLongitude = playerAircraftData.longitude;
            playerData.altitude = (float)playerAircraftData.altitude;
            playerData.pressureAltitude = (float)playerAircraftData.altitude_pressure;
            playerData.trueHeading = (float)playerAircraftData.heading;
            playerData.magneticHeading = (float)playerAircraftData.heading_magnetic;
            playerData.SetComm1(playerAircraftData.com1.ToString(System.Globalization.CultureInfo.InvariantCulture), false);
            playerData.SetComm2(playerAircraftData.com2.ToString(System.Globalization.CultureInfo.InvariantCulture), false);
            playerData.airspeedKnots = (int)playerAircraftData.airspeed;
            playerData.groundVelocity = (int)playerAircraftData.groundspeed;
            playerData.groundAltitude = (int)playerAircraftData.groundaltitude;
            // The simulator's absolute_time is reduced to seconds of the current day by
            // MathUtilities.
            playerData.simZuluSecondsOfDay = MathUtilities.GetCurrentDaySeconds(playerAircraftData.absolute_time);
            playerData.simDayOfWeekNum = playerAircraftData.day_of_week;
            
            // Mark sim as active unless player is in 2D panel or  outside (slew)
            playerData.simIsActive = playerAircraftData.camera <= 10 || playerAircraftData.camera >= 18;
            
            // The integer from the simulator is cast straight to the enum, so its numbering must
            // match PlayerData.TimeOfDay.
            playerData.timeOfDay = (PlayerData.TimeOfDay)playerAircraftData.time_of_day;
            // Only a value of exactly 1 counts as on the ground.
            playerData.isOnGround = playerAircraftData.on_ground == 1;

            // Keeps the text before the first '.', so a value that prints as "1200.0" or "1200"
            // yields "1200".
            string[] xpndr = playerAircraftData.xpndr.ToString().Split('.');
            
            if (xpndr.Length < 1)
            {
                playerData.transponderValue = "0000";
            }
            
            else
            {
                // A code shorter than four characters gets leading zeros, so "700" becomes "0700".
                playerData.transponderValue = PadTransponderCode(xpndr[0]);
            }
            
            // Get wingspan from player sim for real and sim traffic
            if (playerData.playerAircraft != null)
            {
                // Half the reported wing span becomes simRadius, so a span of 36 gives 18; this is
                // skipped when no player aircraft is assigned.
                playerData.playerAircraft.AircraftPerformanceData.simRadius = ((float)playerAircraftData.wing_span / 2);

            }
        }

        /// <summary>
        /// -1 signals that no query was made because the direct connection is not initialized.
        /// </summary>
        public double GetObjectGroundAlt(int objectId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.GetGroundAlt(objectId);
        }

        /// <summary>
        /// Left-pads with zeros to four characters by building the prefix in a loop. Strings of
        /// four or more characters come back unchanged because difference is zero or negative, so
        /// "12345" stays "12345".
        /// </summary>
        private string PadTransponderCode(string xpndr)
        {
            int difference = 4 - xpndr.Length;
            string preString = "";

            for (int i = 0; i < difference; i++)
            {
                preString += "0";
            }

            return preString + xpndr;
        }

        /// <summary>
        /// Builds the definition from the aircraft's data and world position before any check, so
        /// the failure log has a definition to report. Returns false, taking no id, when the
        /// connection is down or the pool is full. On success, true only means the request was
        /// sent; the callback runs later from Update once the simulator reports the object.
        /// </summary>
        public bool TryInjectAircraftFromFeeder(Aircraft aircraft, System.Action<Aircraft> callback)
        {
            SimAircraftDefinition simAircraftDefinition;
            simAircraftDefinition = new SimAircraftDefinition();
            AircraftData aircraftData = aircraft.AircraftData;
            simAircraftDefinition
                .IsOnGround(aircraftData.IsOnGround)
                .WithLatitude(aircraft.WorldPosition.worldCoord.latitude)
                .WithLongitude(aircraft.WorldPosition.worldCoord.longitude)
                .WithAltitude(aircraftData.Altitude)
                .WithAircraftType(aircraftData.AILivery)
                .WithHeading(aircraftData.HeadingTrue)
                .WithTailNumber(aircraftData.TailNumber)
                .WithBank(aircraftData.Roll)
                .WithPitch(aircraftData.Pitch);

            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect)
            {
                OnFailureToInjectAircraft(simAircraftDefinition);
                return false;
            }

            int requestId = GetAvailableRequestIdFromPool();
            
            if (requestId < 0)
            {
                OnFailureToInjectAircraft(simAircraftDefinition);
                return false;
            }
            
            // The external id is copied only on the success path.
            simAircraftDefinition.externalId = aircraft.AircraftData.AIExternalId;
            simAircraftDefinition.requestId = requestId;
            // The definition is stored before the inject call and the pending request after it;
            // Update needs both, under the same id, to complete the spawn.
            simAircrafts.Add(simAircraftDefinition);
            SimConnectServerCommunicator.main.simConnectBindingWrapper.InjectAircraft(requestId, simAircraftDefinition);
            pendingAircraftSpawnRequests.Add(new AircraftSpawnRequest(requestId, aircraft, callback));
            EventLogger.Log($"SimInjector: Adding external id: {simAircraftDefinition.externalId} aircraft with requestId: {requestId}");
            // Stays set until Update sees the object id and clears it.
            aircraft.AircraftData.SetInjectingSim(true);
            return true;
        }

        /// <summary>
        /// Only logs. Both failure paths run before requestId or simId is assigned, so the logged
        /// values are whatever a new definition holds.
        /// </summary>
        private void OnFailureToInjectAircraft(SimAircraftDefinition aircraftDefinition)
        {
            EventLogger.Log($"SimInjector: Failed to inject AI Aircraft. RequestID: {aircraftDefinition.requestId}, ObjectID: {aircraftDefinition.simId}");
        }

        /// <summary>
        /// Sends a removal only for a positive simulator id and an existing communicator, and
        /// returns true either way. It does not touch the request pool or the definition lists.
        /// </summary>
        public bool RemoveAircraft(int simId)
        {
            if (simId > 0 && SimConnectServerCommunicator.main != null)
            {
                SimConnectServerCommunicator.main.simConnectBindingWrapper.RemoveAircraft(simId);
                EventLogger.Log($"AIAircraftManager: Removing object id: {simId}");
            }

            return true;
        }

        /// <summary>
        /// Same flow as aircraft injection, but for a named scenery object tied to an
        /// AirportInstance; Update hands that instance the object id and then passes it to
        /// callback. Nothing is recorded when it returns false.
        /// </summary>
        public bool TryInjectObject(string objectName, string externalId, double latitude, double longitude, float heading, AirportInstance airportInstance, System.Action<AirportInstance> callback)
        {
            SimObjectDefinition simObjectDefinition;
            simObjectDefinition = new SimObjectDefinition();
            simObjectDefinition
                .WithLatitude(latitude)
                .WithLongitude(longitude)
                .WithHeading(heading)
                .WithObjectftType(objectName);

            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect)
            {
                OnFailureToInjectObject(simObjectDefinition);
                return false;
            }

            int requestId = GetAvailableRequestIdFromPool();

            if (requestId < 0)
            {
                OnFailureToInjectObject(simObjectDefinition);
                return false;
            }
            
            simObjectDefinition.externalId = externalId;
            simObjectDefinition.requestId = requestId;
            simObjects.Add(simObjectDefinition);
            SimConnectServerCommunicator.main.simConnectBindingWrapper.InjectObject(requestId, simObjectDefinition);
            pendingObjectSpawnRequests.Add(new ObjectSpawnRequest(requestId, airportInstance, callback));
            EventLogger.Log($"SimInjector: Adding external id: {simObjectDefinition.externalId} aircraft with requestId: {requestId}");
            return true;
        }

        /// <summary>
        /// Tug variant of TryInjectObject: the definition goes to tugObjects and the pending
        /// request carries the PushbackTugController, which Update gives the object id; there is no
        /// callback.
        /// </summary>
        public bool TryInjectTug(string tugModel, string externalId, double latitude, double longitude, float heading, PushbackTugController tugController)
        {
            SimObjectDefinition simObjectDefinition;
            simObjectDefinition = new SimObjectDefinition();
            simObjectDefinition
                .WithLatitude(latitude)
                .WithLongitude(longitude)
                .WithHeading(heading)
                .WithObjectftType(tugModel);

            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect)
            {
                OnFailureToInjectObject(simObjectDefinition);
                return false;
            }

            int requestId = GetAvailableRequestIdFromPool();

            if (requestId < 0)
            {
                OnFailureToInjectObject(simObjectDefinition);
                return false;
            }
            
            simObjectDefinition.requestId = requestId;
            simObjectDefinition.externalId = externalId;
            tugObjects.Add(simObjectDefinition);
            SimConnectServerCommunicator.main.simConnectBindingWrapper.InjectObject(requestId, simObjectDefinition);
            pendingTugSpawnRequests.Add(new TugSpawnRequest(requestId, tugController));
            EventLogger.Log($"SimInjector: Adding external id: {simObjectDefinition.externalId} aircraft with requestId: {requestId}");
            return true;
        }

        private void OnFailureToInjectObject(SimObjectDefinition objectDefinition)
        {
            EventLogger.Log($"SimInjector: Failed to inject AI Aircraft. RequestID: {objectDefinition.requestId}, ObjectID: {objectDefinition.simId}");
        }

        /// <summary>
        /// Removal goes through the wrapper's RemoveAircraft call, with the same guard and
        /// always-true return as RemoveAircraft.
        /// </summary>
        public bool RemoveObject(int simId)
        {
            if (simId > 0 && SimConnectServerCommunicator.main != null)
            {
                SimConnectServerCommunicator.main.simConnectBindingWrapper.RemoveAircraft(simId);
                EventLogger.Log($"SimInjector: Removing object id: {simId}");
            }

            return true;
        }

        #region Updates

        /// <summary>
        /// Passes the code and on/off state straight to the wrapper and returns its result; unlike
        /// the methods below, it does not consult isInitializedDirectSimmconnect.
        /// </summary>
        public int UpdateTransponder(int simId, string code, bool transponderOn)
        {
            return SimConnectServerCommunicator.main.simConnectBindingWrapper.UpdateXPNDR(simId, code, transponderOn);
        }

        /// <summary>
        /// Like the other light, gear, throttle, flap and engine setters in this region, returns -1
        /// without calling the wrapper when the direct connection is not initialized; otherwise it
        /// returns the wrapper's own value.
        /// </summary>
        public int UpdateAircraftBeaconLights(int simId, bool state)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetBeaconLights(simId, state);
        }

        public int UpdateAircraftLandingLights(int simId, bool state)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetLandingLights(simId, state);
        }

        public int UpdateAircraftTaxiLights(int simId, bool state)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetTaxiLights(simId, state);
        }

        public int UpdateAircraftNavLights(int simId, bool state)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetNavLights(simId, state);
        }

        public int UpdateAircraftStrobeLights(int simId, bool state)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetStrobeLights(simId, state);
        }

        public int UpdateFreezeState(int simId, bool state)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetFreezeAIAltitude(simId, state);
        }
        
        public int UpdateFreezeAttitudeState(int simId, bool state)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetFreezeAIAttitude(simId, state);
        }

        /// <summary>
        /// Taxi lights are switched off first, and the returned value is the gear call's result,
        /// not that of the lights call.
        /// </summary>
        public int AircraftGearUp(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;
            // Turn off taxi lights
            SimConnectServerCommunicator.main.simConnectBindingWrapper.SetTaxiLights(simId, false);


            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetGearUp(simId);
        }

        public int AircraftForceAlt(int simId, double alt)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.ForceAltitude(simId, alt);
        }

        public int AircraftForcePitch(int simId, double pitch)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.ForcePitch(simId, pitch);
        }

        public int AircraftForceGearDown(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;
            

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.ForceGearDown(simId);
        }

        public int AircraftGearDown(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetGearDown(simId);
        }

        public int AircraftThrottle10(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetThrottle10(simId);
        }

        public int AircraftThrottle100(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetThrottle100(simId);
        }

        public int AircraftThrottle90(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetThrottle90(simId);
        }

        public int AircraftThrottle40(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetThrottle40(simId);
        }

        public int AircraftSpoilersOn(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetSpoilersOn(simId);
        }

        public int AircraftSpoilersOff(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetSpoilersOff(simId);
        }

        public int AircraftFlapsSet(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetFlaps(simId);
        }

        public int AircraftFlapsRetract(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.RetractFlaps(simId);
        }

        public int AircraftReversersOn(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetReversersOn(simId);
        }

        public int AircraftEnginesStart(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetEngineStart(simId);
        }

        public int AircraftEnginesShutdown(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetEngineShutdown(simId);
        }

        public int AircraftEngineStateChange(int simId, int engineNumber, bool state)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;

            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetEngineState(simId, engineNumber, state);
        }

        /// <summary>
        /// Sends engine-off for engine numbers 1 to 4 whatever the model; only the result for
        /// engine 4 is returned.
        /// </summary>
        public int AircraftEnginesAllStop(int simId)
        {
            if (!SimConnectServerCommunicator.main.isInitializedDirectSimmconnect) return -1;
            
            SimConnectServerCommunicator.main.simConnectBindingWrapper.SetEngineState(simId, 1, false);
            SimConnectServerCommunicator.main.simConnectBindingWrapper.SetEngineState(simId, 2, false);
            SimConnectServerCommunicator.main.simConnectBindingWrapper.SetEngineState(simId, 3, false);
            return SimConnectServerCommunicator.main.simConnectBindingWrapper.SetEngineState(simId, 4, false);
        }

        /// <summary>
        /// Sweeps each control surface through a fixed sequence of 601 UpdateFlightControls calls,
        /// all sent synchronously within this one call. Each axis moves in steps of 2: 50 steps
        /// down, 100 up, 50 down, so it goes 0, then -100, then +100, then back to 0. Elevator
        /// moves for i 0–199, aileron for 200–399, rudder for 400–599, and the pass at i = 600
        /// sends all zeros. Always returns 1.
        /// </summary>
        public int TriggerControlCheck(int simId)
        {
            float aileron = 0f;
            float rudder = 0f;
            float elevator = 0f;

            for (int i = 0; i <= 600; i++)
            {
                if (i < 50)
                {
                    // Worked values: after i = 49 elevator is -100, after i = 149 it is +100,
                    // after i = 199 it is 0 again.
                    elevator -= 2f;
                }
                else if (i < 150)
                {
                    elevator += 2f;
                }
                // Back to neutral
                else if (i < 200)
                {
                    elevator -= 2f;
                }
                
                else if (i < 250)
                {
                    aileron -= 2f;
                }
                else if (i < 350)
                {
                    aileron += 2f;
                }
                // Back to neutral
                else if (i < 400)
                {
                    aileron -= 2f;
                }
                
                // Rudder left
                else if (i < 450)
                {
                    rudder -= 2f;
                }
                // Rudder right
                else if (i < 550)
                {
                    rudder += 2f;
                }
                // Rudder neutral
                else if (i < 600)
                {
                    rudder -= 2f;
                }
                else
                {
                    // Reached only at i = 600; every axis is already back at zero by then, so this
                    // pass sends neutral controls once more.
                    aileron = 0f;
                    rudder = 0f;
                    elevator = 0f;
                }
                
                
                SimConnectServerCommunicator.main.simConnectBindingWrapper.UpdateFlightControls(simId, rudder, elevator, aileron);
            }
            
            return 1;
        }

        #endregion
        
        #region Aircraft Lifelike Functions
        
        /// <summary>
        /// Engines off and gear forced down only for an aircraft already in the simulator; the
        /// primary-light flag on its data is cleared in every case.
        /// </summary>
        public void AircraftToInitialState(Aircraft aircraft)
        {
            if (aircraft.AircraftData.InSim)
            {
                AircraftEnginesAllStop(aircraft.AircraftData.SimObjectId);
                AircraftForceGearDown(aircraft.AircraftData.SimObjectId);
            }
            
            aircraft.AircraftData.SetIsPrimaryLightOn(false);
        }
        
        /// <summary>
        /// For an aircraft in the simulator, stops its engines and turns off all five light types;
        /// the local primary-light flag is cleared either way.
        /// </summary>
        public void AircraftToLandedParkState(Aircraft aircraft)
        {
            if (aircraft.AircraftData.InSim)
            {
                AircraftEnginesAllStop(aircraft.AircraftData.SimObjectId);
                UpdateAircraftTaxiLights(aircraft.AircraftData.SimObjectId, false);
                UpdateAircraftBeaconLights(aircraft.AircraftData.SimObjectId, false);
                UpdateAircraftNavLights(aircraft.AircraftData.SimObjectId, false);
                UpdateAircraftStrobeLights(aircraft.AircraftData.SimObjectId, false);
                UpdateAircraftLandingLights(aircraft.AircraftData.SimObjectId, false);
            }

            aircraft.AircraftData.SetIsPrimaryLightOn(false);
        }
        
        /// <summary>
        /// Sent through the injector referenced by the aircraft's data rather than this instance;
        /// nothing is sent for an aircraft not yet in the simulator.
        /// </summary>
        public void AircraftToTaxiState(Aircraft aircraft)
        {
            if (aircraft.AircraftData.InSim)
            {
                aircraft.AircraftData.TrafficInjector.UpdateAircraftTaxiLights(aircraft.AircraftData.SimObjectId, true);
            }
        }

        public void AircraftToPushbackState(Aircraft aircraft)
        {
            if (aircraft.AircraftData.InSim)
            {
                aircraft.AircraftData.TrafficInjector.UpdateAircraftBeaconLights(aircraft.AircraftData.SimObjectId, true);
                aircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(aircraft.AircraftData.SimObjectId, true);
            }
        }
        
        /// <summary>
        /// The landing-light flag on the aircraft data is set even when the aircraft is not in the
        /// simulator; landing and strobe lights are only sent once it is.
        /// </summary>
        public void AircraftToLineUpState(Aircraft aircraft)
        {
            aircraft.AircraftData.SetIsLandingLightOn(true);
            
            if (aircraft.AircraftData.InSim)
            {
                aircraft.AircraftData.TrafficInjector.UpdateAircraftLandingLights(aircraft.AircraftData.SimObjectId, true);
                aircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(aircraft.AircraftData.SimObjectId, true);
            }
        }
        
        public void AircraftToClearanceState(Aircraft aircraft)
        {
            if (aircraft.AircraftData.InSim)
            {
                aircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(aircraft.AircraftData.SimObjectId, true);
            }
        }
        #endregion
        
        #region Object Updates

        /// <summary>
        /// Pushes an aircraft's current state to its simulator object. Parked aircraft are skipped
        /// unless forceUpdate is set, which Update uses right after a spawn completes. Engine
        /// values go out on every call. Position then goes through the ground call when the
        /// aircraft data says it is on the ground, and through the airborne call with altitude,
        /// roll and pitch otherwise.
        /// </summary>
        public void UpdateAircraft(int simId, Aircraft aircraft, bool forceUpdate = false, float freezeAltitude = -1f)
        {
            if (!forceUpdate)
            {
                if (aircraft.AILogicController.CurrentLogicState is TrafficParkedState)
                {
                    return;                    
                }
            }

            WorldCoordinate realWorldCoordinate;
            
            // A parked aircraft only gets here on a forced update; its coordinate comes from its
            // Unity transform position relative to playerData, while other states use the stored
            // world coordinate.
            if (aircraft.AILogicController.CurrentLogicState is TrafficParkedState)
            {
                realWorldCoordinate = TransformUtilities.InverseTransformCoord(aircraft.transform.position, playerData);
            }

            else
            {
                realWorldCoordinate = aircraft.WorldPosition.worldCoord;
            }
            
            // Arguments in order: engine 1 and engine 2 Nodal1, engine 1 and engine 2 Nodal2, then
            // engine 1 and engine 2 Nodal1 again.
            SimConnectServerCommunicator.main.simConnectBindingWrapper.UpdateEngines(simId
                , aircraft.AircraftData.EngineData1.Nodal1
                , aircraft.AircraftData.EngineData2.Nodal1
                , aircraft.AircraftData.EngineData1.Nodal2
                , aircraft.AircraftData.EngineData2.Nodal2
                , aircraft.AircraftData.EngineData1.Nodal1
                , aircraft.AircraftData.EngineData2.Nodal1);
            
            if (aircraft.AircraftData.IsOnGround)
            {
                // Ground updates carry the CG height and a pitch that is the live pitch once
                // takeoff pitch has started, and the model's static pitch before that.
                SimConnectServerCommunicator.main.simConnectBindingWrapper.UpdateAircraftGroundAlternate(
                    simId,
                    realWorldCoordinate.latitude,
                    realWorldCoordinate.longitude,
                    aircraft.AircraftData.HeadingTrue,
                    aircraft.AircraftData.AirSpeedKnots,
                    aircraft.AircraftData.CGHeightFeet,
                    aircraft.AircraftStateFlags.startedTakeoffPitch ? aircraft.AircraftData.Pitch : aircraft.AircraftData.StaticPitchDegrees);
            }

            else
            {
                // freezeAltitude acts as a floor only when above -1. With freezeAltitude 500, an
                // aircraft at 300 is sent 500 and one at 700 is sent 700; the default -1 always
                // sends the aircraft's own altitude.
                SimConnectServerCommunicator.main.simConnectBindingWrapper.UpdateAircraft(simId,
                    freezeAltitude > -1 && freezeAltitude > aircraft.AircraftData.Altitude ? freezeAltitude : aircraft.AircraftData.Altitude,
                    realWorldCoordinate.latitude,
                    realWorldCoordinate.longitude,
                    aircraft.AircraftData.HeadingTrue,
                    aircraft.AircraftData.Roll,
                    aircraft.AircraftData.Pitch,
                    aircraft.AircraftData.AirSpeedKnots);      
            }
        }

        /// <summary>
        /// Ground-style position update for objects such as tugs, with the last argument fixed at
        /// 0.
        /// </summary>
        public void UpdateObject(int simId, WorldCoordinate worldCoordinate, float heading)
        {
            SimConnectServerCommunicator.main.simConnectBindingWrapper.UpdateAircraftGround(simId,
                worldCoordinate.latitude,
                worldCoordinate.longitude,
                heading,
                0);
        }

        #endregion

        /// <summary>
        /// Dispatch is pumped every frame, and everything after the throttle runs at most once per
        /// 0.1 s. The three pending lists are walked from the end because entries are removed
        /// inside the loops. An entry stays pending, holding its request id, until
        /// GetRegisteredObjectId returns non-zero for it.
        /// </summary>
        void Update()
        {
            GetNextDispatch();

            if (Time.time - dutyCycleTimer < dutyCycleInterval)
            {
                return;
            }

            // Restarting from the current time, rather than adding the interval, means a late
            // frame pushes later cycles back instead of triggering catch-up cycles.
            dutyCycleTimer = Time.time;
            dutyCycleInterval = dutyCycleIntervalMax;
            
            // Player data is refreshed on every cycle, even when no spawns are pending.
            GetPlayerAircraftData();
            
            
            // Bail early if no spawn requests pending
            if (pendingAircraftSpawnRequests.Count == 0 && pendingObjectSpawnRequests.Count == 0 && pendingTugSpawnRequests.Count == 0) return;
            
            // Create new objects and subscribe to they're responses
            for (int i = pendingAircraftSpawnRequests.Count - 1; i >= 0 ; i--)
            {
                int requestId = pendingAircraftSpawnRequests[i].requestId;
                // Zero means the simulator has not yet reported an object for this request, so the
                // entry is retried on the next cycle.
                int objectId = SimConnectServerCommunicator.main.simConnectBindingWrapper.GetRegisteredObjectId(requestId);

                if (objectId != 0)
                {
                    SimAircraftDefinition registeredAircraftDefinition = FindAircraftByRequestId(requestId);

                    // Both the pending request and its definition must exist; if the definition is
                    // missing, the request stays in the list.
                    if (registeredAircraftDefinition != null)
                    {
                        registeredAircraftDefinition.simId = objectId;
                        Aircraft aircraft = pendingAircraftSpawnRequests[i].aircraft;
                        aircraft.AircraftData.SetSimObjectId(objectId);
                        aircraft.AircraftData.SetInSim(true);
                        aircraft.AircraftData.SetInjectingSim(false);
                        
                        // Pause initial simulation after force updating aircraft datas
                        if (SimConnectServerCommunicator.main.IsConnected)
                        {
                            // Runs only while the communicator reports a connection: it requests
                            // responses for this aircraft, freezes it and switches lights off,
                            // then forces one position update.
                            SimConnectServerCommunicator.main.RequestAICraftResponse(aircraft);
                            
                            // Ground spawns also get gear forced down and engines stopped;
                            // airborne spawns keep gear and engines and only have lights changed.
                            if (aircraft.AircraftData.IsOnGround)
                            {
                                AircraftForceGearDown(objectId);
                                AircraftEnginesAllStop(objectId);
                                UpdateFreezeState(objectId, true);
                                UpdateAircraftNavLights(objectId, false);
                                UpdateAircraftBeaconLights(objectId, false);
                                UpdateAircraftStrobeLights(objectId, false);
                                UpdateAircraftLandingLights(objectId, false);
                                UpdateAircraftTaxiLights(objectId, false);
                                aircraft.AircraftData.SetIsStateFrozen(true);
                            }

                            else
                            {
                                UpdateAircraftNavLights(objectId, false);
                                UpdateAircraftBeaconLights(objectId, false);
                                UpdateAircraftStrobeLights(objectId, false);
                                
                                UpdateAircraftNavLights(objectId, false);
                                UpdateAircraftBeaconLights(objectId, false);
                                UpdateAircraftStrobeLights(objectId, false);
                                UpdateAircraftLandingLights(objectId, false);
                                UpdateFreezeState(objectId, true);
                                aircraft.AircraftData.SetIsStateFrozen(true);
                            }
                            
                            // forceUpdate is true so the first position is sent even when the
                            // aircraft starts in TrafficParkedState.
                            aircraft.AircraftData.TrafficInjector.UpdateAircraft(objectId, aircraft, true);
                        }
                        
                        // Remove from local request queue
                        pendingAircraftSpawnRequests[i].onSpawnCallback?.Invoke(aircraft);
                        // The callback has already run. The definition is then dropped and the id
                        // freed for reuse, so from here on the aircraft is identified by its
                        // simulator object id, not its request id.
                        pendingAircraftSpawnRequests.RemoveAt(i);
                        RemoveAircraftDefinitionByRequestId(requestId);
                        RestoreRequestId(requestId);
                    }
                }
            }
            
            for (int i = pendingObjectSpawnRequests.Count - 1; i >= 0 ; i--)
            {
                int requestId = pendingObjectSpawnRequests[i].requestId;
                int objectId = SimConnectServerCommunicator.main.simConnectBindingWrapper.GetRegisteredObjectId(requestId);

                if (objectId != 0)
                {
                    SimObjectDefinition registeredObjectDefinition = FindObjectByRequestId(requestId);

                    if (registeredObjectDefinition != null)
                    {
                        registeredObjectDefinition.simId = objectId;
                        AirportInstance airportInstance = pendingObjectSpawnRequests[i].airportInstance;
                        // The airport instance receives the object id before its callback runs.
                        airportInstance.SetAirportDataObjectId(objectId);
                        
                        // Remove from local request queue
                        pendingObjectSpawnRequests[i].onSpawnCallback?.Invoke(airportInstance);
                        pendingObjectSpawnRequests.RemoveAt(i);
                        RemoveObjectDefinitionByRequestId(requestId);
                        RestoreRequestId(requestId);
                    }
                }
            }
            
            for (int i = pendingTugSpawnRequests.Count - 1; i >= 0 ; i--)
            {
                int requestId = pendingTugSpawnRequests[i].requestId;
                int objectId = SimConnectServerCommunicator.main.simConnectBindingWrapper.GetRegisteredObjectId(requestId);

                if (objectId != 0)
                {
                    SimObjectDefinition registeredObjectDefinition = FindTugByRequestId(requestId);

                    if (registeredObjectDefinition != null)
                    {
                        registeredObjectDefinition.simId = objectId;
                        pendingTugSpawnRequests[i].tugController.UpdateTugObjectId(objectId);
                        // Engine 1 of the new tug object is switched off right after the
                        // controller is given its id.
                        AircraftEngineStateChange(objectId, 1, false);
                        
                        // Remove from local request queue
                        pendingTugSpawnRequests.RemoveAt(i);
                        RemoveTugDefinitionByRequestId(requestId);
                        RestoreRequestId(requestId);
                    }
                }
            }
        }
        
        #region Spawn Request
        
        /// <summary>
        /// Pairs a request id with the aircraft to update and its optional callback; stored by
        /// value in the pending list.
        /// </summary>
        struct AircraftSpawnRequest
        {
            public int requestId;
            public Aircraft aircraft;
            public System.Action<Aircraft> onSpawnCallback;
            
            public AircraftSpawnRequest(int requestId, Aircraft aircraft, System.Action<Aircraft> onSpawnCallback)
            {
                this.requestId = requestId;
                this.aircraft = aircraft;
                this.onSpawnCallback = onSpawnCallback;
            }
        }
        
        /// <summary>
        /// Pairs a request id with the airport instance that receives the object id and the
        /// optional callback it is passed to.
        /// </summary>
        struct ObjectSpawnRequest
        {
            public int requestId;
            public AirportInstance airportInstance;
            public System.Action<AirportInstance> onSpawnCallback;
            
            public ObjectSpawnRequest(int requestId, AirportInstance airportInstance, System.Action<AirportInstance> onSpawnCallback)
            {
                this.requestId = requestId;
                this.airportInstance = airportInstance;
                this.onSpawnCallback = onSpawnCallback;
            }
        }
        
        /// <summary>
        /// Tug requests carry the controller to update instead of a callback.
        /// </summary>
        struct TugSpawnRequest
        {
            public int requestId;
            public PushbackTugController tugController;

            public TugSpawnRequest(int requestId, PushbackTugController tugController)
            {
                this.requestId = requestId;
                this.tugController = tugController;
            }
        }
        
        #endregion
    }
}
