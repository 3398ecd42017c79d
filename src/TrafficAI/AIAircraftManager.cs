/*
 * Creates, plans, tracks and removes AI traffic aircraft, and mirrors their positions to an
 * external map service. A feed aircraft enters through OnInjectAircraftFromTrafficFlight. Its
 * coroutine loads the needed airports and then either parks the aircraft at a gate or hands it to
 * InAirTrafficPlanAsync. That method builds SID, route, STAR and approach, then either starts a
 * takeoff or queues a spawn intent with the spawner. The aircraftRefs lookup, the activeAircraft
 * list, the block list and the three insert-tried sets are shared by these coroutines and by
 * RemoveAircraft, which undoes all of them. Two endless coroutines started by
 * StartMapServerUpdater ping the map service and post traffic data while it answers.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace TrafficAI
{
    public class AIAircraftManager : MonoBehaviour
    {
        /// <summary>
        /// Shared data source for airports, player state, aircraft types, performance profiles and
        /// airline codes; almost every method here reads from it.
        /// </summary>
        [SerializeField]
        private CommonData commonData;

        /// <summary>
        /// Prefab cloned for every injected aircraft, whether debug or feed.
        /// </summary>
        [SerializeField]
        private Aircraft aiAircraftPrefab;

        /// <summary>
        /// The injector receives sim injection and removal requests from RemoveAircraftFromSim and
        /// the debug inject path, and is also handed to each aircraft through
        /// DefineAircraftInjectorManager.
        /// </summary>
        [Space]

        [SerializeField]
        private SimInjector simInjector;

        /// <summary>
        /// Holds spawn intents for airborne traffic that is planned but not yet placed;
        /// RemoveAircraft and RemoveAllAircraft drop intents so a removed aircraft is not spawned
        /// afterwards.
        /// </summary>
        [SerializeField]
        private AIAircraftSpawner aiAircraftSpawner;

        [SerializeField]
        private FlightSplineDB flightSplineDB;

        /// <summary>
        /// The load event is raised with an ICAO code, scenery code and two true flags when an
        /// aircraft's airport is missing; the coroutines then poll ReturnHasAirportLoaded each
        /// frame until it reports the airport.
        /// </summary>
        [Space]
        [SerializeField]
        private LoadAirportEvent onLoadAirport;

        /// <summary>
        /// Aircraft live in the scene and counted by the properties below. Parked feed aircraft and
        /// debug aircraft join at injection; within this class, airborne feed aircraft join only in
        /// the departing branch of InAirTrafficPlanAsync, so aircraft waiting in a spawn intent are
        /// not in it. AddAircraftToActiveList is the public way in otherwise.
        /// </summary>
        private List<Aircraft> activeAircraft = new List<Aircraft>();

        /// <summary>
        /// Ids of aircraft removed with addToBlacklist true; feed injection and in-air planning
        /// both refuse these ids until RemoveAllAircraft clears the set.
        /// </summary>
        private HashSet<string> blacklistAircraftById = new HashSet<string>();
        /// <summary>
        /// Maps external id to aircraft. Feed aircraft use Type + Registration as the key and are
        /// added before any waiting, so a repeated injection of the same id is refused while the
        /// first is still loading; debug aircraft are never entered here.
        /// </summary>
        private Dictionary<string, Aircraft> aircraftRefs = new Dictionary<string, Aircraft>();
        /// <summary>
        /// Ids whose feed injection was requested, split into ground, arrival and enroute by
        /// OnInjectAircraftFromTrafficFlight. An id leaves all three on failure or removal through
        /// CleanUpInsertTryLists, and leaves only the ground set when parking succeeds.
        /// </summary>
        public HashSet<string> insertTriedGround = new HashSet<string>();
        public HashSet<string> insertTriedArrival = new HashSet<string>();
        public HashSet<string> insertTriedEnroute = new HashSet<string>();

        /// <summary>
        /// Static, so shared by every manager instance. The debug path uses its value as the
        /// external id before incrementing it, and every feed aircraft that passes setup also
        /// increments it, so debug ids skip numbers when feed traffic is injected in between.
        /// </summary>
        private static int aiAircraftCount = 0;

        /// <summary>
        /// Created in Start: trafficHolderBase is the scene parent of the active-traffic, spline
        /// and tug holders, and the inject methods rely on trafficHolderActive existing.
        /// </summary>
        private Transform trafficHolderBase;
        private Transform trafficHolderActive;
        private Transform trafficSplineHolder;
        public Transform trafficTugHolder;

        /// <summary>
        /// Written only by CheckMapServerRunning from the latest ping result; every map request is
        /// skipped while it is false, so nothing is sent before the first ping completes.
        /// </summary>
        private bool mapServerAvailable = false;
        /// <summary>
        /// Seconds between map posts; the ping interval below is separate so reachability is
        /// checked less often than data is sent.
        /// </summary>
        private readonly float dutyCycleInterval = 2f;
        private readonly float dutyCycleIntervalPing = 10f;
        /// <summary>
        /// Map service endpoints: the aircraft list is POSTed to the first, a single callsign is
        /// cleared through the second, and the third clears everything.
        /// </summary>
        private readonly string apiUrl = "http://localhost:41717/aircraft";
        private readonly string clearUrl = "http://localhost:41717/clear";
        private readonly string clearAllUrl = "http://localhost:41717/clearall";

        public ReadOnlyCollection<Aircraft> ActiveAircraft
        {
            // The wrapper views the live list rather than copying it, so it changes as aircraft
            // come and go; take a ToList snapshot before removing while iterating, as
            // RemoveAllAircraft does.
            get { return new ReadOnlyCollection<Aircraft>(activeAircraft); }
        }

        public int ActiveAircraftCount
        {
            get { return activeAircraft.Count; }
        }

        public int ActiveGroundAircraftCount
        {
            // Counts grounded aircraft in any flight state, parked ones included.
            get { return activeAircraft.Count(anAircraft => anAircraft.AircraftData.IsOnGround); }
        }

        public int ActiveGroundTaxiingAircraftCount
        {
            // Grounded aircraft not in Parked state, so pushback, taxi and other ground phases are
            // counted.
            get { return activeAircraft.Count(anAircraft => anAircraft.AircraftData.IsOnGround && anAircraft.AILogicController.CurrentFlightState != FlightState.Parked); }
        }

        public int ActiveAirbouneArrivalAircraftCount
        {
            get {
                // Airborne arrivals to the player's airport: non-enroute traffic in Flight state
                // whose substate name is exactly DescendFlightState or LandFlightState. The match
                // is on the substate string, so other airborne phases such as climb or cruise are
                // left out.
                return activeAircraft.Count(
                    anAircraft => !anAircraft.AircraftData.IsOnGround
                    && !anAircraft.AircraftData.IsEnrouteTraffic
                    && anAircraft.AILogicController.CurrentFlightState == FlightState.Flight
                    && anAircraft.AircraftData.TrafficDestinationIsPlayerAirport
                    && (
                        anAircraft.AILogicController.Substate == "DescendFlightState"
                        || anAircraft.AILogicController.Substate == "LandFlightState"
                        ));
            }
        }

        public int ActiveAirbouneEnrouteAircraftCount
        {
            // Any airborne aircraft flagged as enroute counts here, whatever its flight state or
            // substate.
            get { return activeAircraft.Count(anAircraft => !anAircraft.AircraftData.IsOnGround
            && anAircraft.AircraftData.IsEnrouteTraffic); }
        }

        /// <summary>
        /// HashSet.Remove returns false without throwing when the id is absent, so calling this for
        /// an id that was never recorded has no effect.
        /// </summary>
        public void CleanUpInsertTryLists(string aircraftID)
        {
            insertTriedArrival.Remove(aircraftID);
            insertTriedEnroute.Remove(aircraftID);
            insertTriedGround.Remove(aircraftID);
        }

        public void RemoveAllAircraft()
        {
            // Spawn intents are dropped first so no queued aircraft gets spawned while the others
            // are being torn down.
            aiAircraftSpawner.RemoveAllTrafficSpawnIntent();
            // Asks the map service to drop every entry in one request; each RemoveAircraft call
            // below still sends its own per-callsign delete.
            DeleteAllDataFromApiSync();

            // ToList snapshots the list because RemoveAircraft removes from activeAircraft, and
            // enumerating the live wrapper during that would throw. Passing false keeps these ids
            // off the block list so they can be injected again.
            foreach (Aircraft anAircraft in ActiveAircraft.ToList())
            {
                RemoveAircraft(anAircraft, false);
            }

            // Cleared afterwards so that lookup entries for aircraft never in the active list,
            // such as those waiting to spawn, are dropped too, and earlier removals no longer
            // block reinjection.
            blacklistAircraftById.Clear();
            aircraftRefs.Clear();
            activeAircraft.Clear();
        }

        public void RemoveAircraftFromSim(Aircraft aircraft)
        {
            // Returns early when the aircraft is not in the sim, so repeated calls do nothing;
            // afterwards a SimObjectId of -1 marks it as having no sim object.
            if (!aircraft.AircraftData.InSim) { return; }
            simInjector.RemoveAircraft(aircraft.AircraftData.SimObjectId);
            aircraft.AircraftData.SetInSim(false);
            aircraft.AircraftData.SetSimObjectId(-1);
        }


        /// <summary>
        /// Returns elapsed flight time over scheduled flight time, both in seconds from the start
        /// of the week. Example: day 2 at 3600 s gives 2 × 86400 + 3600 = 176400; departing at
        /// 172800 and arriving at 180000 gives 3600 / 7200 = 0.5. Nothing clamps the result, so it
        /// is below 0 before departure and above 1 after arrival.
        /// </summary>
        public float CalculateRoutePercent(Aircraft aircraft)
        {
            float weekSeconds = commonData.PlayerData.simDayOfWeekNum * 86400 + commonData.PlayerData.simZuluSecondsOfDay;
            float departTimeSeconds = aircraft.AircraftData.zuluDepartTimeSeconds;
            float currentFlightDurationSeconds = weekSeconds - departTimeSeconds;
            float totalFlightDurationSeconds = aircraft.AircraftData.zuluArrivalTimeSeconds - aircraft.AircraftData.zuluDepartTimeSeconds;
            return currentFlightDurationSeconds / totalFlightDurationSeconds;
        }

        /// <summary>
        /// Counts airborne aircraft assigned the same runway within rangeMiles of the given one. If
        /// the given aircraft is itself active and airborne it counts itself at distance zero.
        /// assignedRunway is set to the destination runway in InAirTrafficPlanAsync.
        /// </summary>
        public int CountInAirTrafficWithinRange(Aircraft aircraft, float rangeMiles)
        {
            return activeAircraft.Count(anAircraft =>
                !anAircraft.AircraftData.IsOnGround &&
                anAircraft.AircraftStateFlags.assignedRunway == aircraft.AircraftStateFlags.assignedRunway &&
                TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, anAircraft.WorldPosition.worldCoord) <= rangeMiles);
        }

        /// <summary>
        /// Distance in miles between the aircraft's world coordinate and the player's.
        /// </summary>
        public float AircraftDistanceToPlayerMilesFloat(Aircraft aircraft)
        {
            return TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, commonData.PlayerData.PlayerWorldCoord);
        }

        /// <summary>
        /// Detaches an aircraft from everything it may be tied to: ATC controller, taxi map, flight
        /// spline, tug, airport instances, spawn intents, insert-tried sets, sim object,
        /// GameObject, map entry, lookup and active list. With addToBlacklist the id is also
        /// refused by later injection and planning.
        /// </summary>
        public void RemoveAircraft(Aircraft aircraft, bool addToBlacklist = true)
        {
            // Unity's bool conversion on components is false for missing or destroyed ones, so
            // only attached controllers are unregistered.
            if (aircraft.TunedControllerAI)
            {
                aircraft.TunedControllerAI.UnregisterAircraft(aircraft);
            }

            if (aircraft.AILogicController)
            {
                aircraft.AILogicController.UnregisterAircraftTaxiMap();
                aircraft.AILogicController.ClearFlightSpline();
                if (aircraft.AILogicController.PushbackTugController)
                {
                    aircraft.AILogicController.PushbackTugController.RemoveTug();
                }
            }

            // Every loaded airport instance is told, because nothing here records which instances
            // hold this aircraft.
            UnregisterAircaftFromAirportInstances(aircraft);
            aiAircraftSpawner.RemoveTrafficSpawnIntent(aircraft);
            CleanUpInsertTryLists(aircraft.AircraftData.AIExternalId);
            if (aircraft.AircraftData.InSim)
            {
                RemoveAircraftFromSim(aircraft);
            }

            if ((aircraft != null) && (aircraft.gameObject != null))
            {
                // Unity's Destroy takes effect at the end of the frame, so the FlightPlan and
                // AircraftData reads below still see live components.
                Destroy(aircraft.gameObject);
            }

            // The map entry is keyed by callsign, matching the callsign field posted by
            // SendDataToApi.
            DeleteDataFromApiSync(aircraft.FlightPlan.planCallsign);
            aircraftRefs.Remove(aircraft.AircraftData.AIExternalId);
            activeAircraft.Remove(aircraft);

            // RemoveAllAircraft passes false; the failure paths of InAirTrafficPlanAsync pass
            // true, so those ids stay blocked.
            if (addToBlacklist)
            {
                blacklistAircraftById.Add(aircraft.AircraftData.AIExternalId);
            }
        }

        public void UnregisterAircaftFromAirportInstances(Aircraft aircraft)
        {
            // Airports without a live instance are skipped rather than dereferenced.
            foreach (Airport anAirport in commonData.AirportData.Airports)
            {
                if (anAirport.airportInstance == null)
                {
                    continue;
                }
                anAirport.airportInstance.UnregisterAircraft(aircraft);
            }
        }

        /// <summary>
        /// Used by the departing branch of InAirTrafficPlanAsync; no duplicate check is made before
        /// adding.
        /// </summary>
        public void AddAircraftToActiveList(Aircraft aircraft)
        {
            activeAircraft.Add(aircraft);
        }

        /// <summary>
        /// Returns null for unknown ids; debug aircraft are never entered in the lookup, so they
        /// cannot be found this way.
        /// </summary>
        public Aircraft GetAircraftByExternalId(string externalId)
        {
            if (!aircraftRefs.ContainsKey(externalId))
            {
                return null;
            }

            return aircraftRefs[externalId];
        }

        /// <summary>
        /// Creates a test aircraft at a scene position in a requested flight state. It gets a
        /// random airline and flight number, route data keyed by the nearest airport's ICAO, and a
        /// counter-based id. It joins the active list and that airport's instance but not
        /// aircraftRefs.
        /// </summary>
        public Aircraft OnInjectDebugAircraft(Vector3 injectPos, FlightState flightState, bool debugIgnoreComms)
        {
            // Aircraft parent game object setup
            Aircraft newAircraft = Instantiate(aiAircraftPrefab);
            // Parented under the active-traffic holder with its world position kept; the position
            // is then replaced from the world coordinate below.
            newAircraft.transform.SetParent(trafficHolderActive, true);
            newAircraft.transform.position = injectPos;

            // World offset - note: parent always gets placed at (0, 0, 0) of World - all other aircraft move around relatively to Player
            WorldCoordinate newWorldCoord = TransformUtilities.InverseTransformCoord(injectPos, commonData.PlayerData);
            // The scene point becomes a world coordinate relative to the player, and
            // SetPositionToWorldCoord returns the scene position for that coordinate, which is
            // written back.
            newAircraft.transform.position = newAircraft.WorldPosition.SetPositionToWorldCoord(newWorldCoord);

            // Get closest Airport (to the inject position: the new aircraft has no plan yet)
            Airport closestAirport = commonData.AirportData.Airports.OrderBy(a => TransformUtilities.WorldCoordDistanceMilesFloat(newWorldCoord, a.WorldCoord)).First();

            // Basic setup
            List<string> airlineCodes = new List<string> { "DAL", "EZY" };
            // Random.Range with int bounds excludes the upper bound, so the index is 0 or 1 and
            // the flight number lies between 100 and 9998.
            string aircraftAirlineCode = airlineCodes[UnityEngine.Random.Range(0, airlineCodes.Count)];
            string aircraftFlightNumber = UnityEngine.Random.Range(100, 9999).ToString();
            // The spoken callsign comes from the airline table keyed by the chosen code.
            string aircraftCallsign = commonData.AirlineCodes.CallsignsByIcao[aircraftAirlineCode];


            // The nearest airport's ICAO doubles as the region key for the debug route file.
            string region = closestAirport.icaoId;
            // Load the Flight Path JSON files
            string jsonContent = FlightPlanDebugLoader.LoadFlightPathJson(region);
            // Stays true only when the route JSON parsed; Takeoff placement below depends on it.
            bool loadedRouteData = true;

            // On a failed parse the player's plan is copied if there is one, with departure and
            // destination overwritten by the first and second loaded airports, or the first for
            // both when only one is loaded. Runways are filled in either way.
            if (!FlightPlanParser.LoadRouteData(jsonContent, newAircraft, commonData))
            {
                loadedRouteData = false;
                var playerAircraft = FindObjectOfType<PlayerAircraft>();
                if (playerAircraft && playerAircraft.AircraftStateFlags.hasFlightPlan)
                {
                    newAircraft.CopyFlightPlan(playerAircraft.FlightPlan);
                    newAircraft.FlightPlan.planDepartureIcao = commonData.AirportData.Airports[0].icaoId;
                    newAircraft.FlightPlan.planDestinationIcao = commonData.AirportData.Airports.Count > 1 ? commonData.AirportData.Airports[1].icaoId : commonData.AirportData.Airports[0].icaoId;
                }
                // Lastly fall back to default
                string debugDepart = closestAirport.GetDepartureRunwayForAircraft(newAircraft, commonData.PlayerData);
                newAircraft.FlightPlan.planDepartRunway = debugDepart;
                // The destination runway is the first runway of the second loaded airport, or the
                // departure runway when only one airport is loaded.
                newAircraft.FlightPlan.planDestRunway = commonData.AirportData.Airports.Count > 1 ? commonData.AirportData.Airports[1].runways[0].runwayIdentifier : debugDepart;
            }

            // Parked and Pushback both start with a tug; Taxi and later states do not.
            if (flightState == FlightState.Parked || flightState == FlightState.Pushback)
            {
                newAircraft.AILogicController.PushbackTugController.SpawnTug();
            }

            if (flightState == FlightState.Pushback || flightState == FlightState.Taxi)
            {
                // pushReservation is true only for Taxi and goes into the same argument slot that
                // SetupTrafficDepartAsync fills with skipPushback.
                bool pushReservation = flightState == FlightState.Taxi;
                newAircraft.AILogicController.GenerateTaxiPathToRunway(newAircraft.FlightPlan.planDepartRunway, pushReservation, false);
            }
            else if (flightState == FlightState.Takeoff && loadedRouteData)
            {
                // Only reached when route data loaded, since runwaysById is indexed with the
                // plan's departure runway.
                string runwayId = newAircraft.FlightPlan.planDepartRunway;
                Vector3 resetPoint = closestAirport.runwaysById[runwayId].ReturnStartPos(commonData.PlayerData, newAircraft.AircraftStateFlags.assignedExtendedThreshold);
                newAircraft.transform.position = resetPoint;
                WorldCoordinate offsetCoord = TransformUtilities.InverseTransformCoord(injectPos, commonData.PlayerData);
                newAircraft.WorldPosition.SetPositionToWorldCoord(offsetCoord);
            }

            newAircraft.AircraftData.SetCallsignIcao(aircraftAirlineCode);
            newAircraft.AircraftData.SetCallsign(aircraftCallsign, commonData.CustomUserDataAsset);
            newAircraft.AircraftData.SetFlightNumber(aircraftFlightNumber);
            // Every debug aircraft is marked grounded, even when it starts in a flight state.
            newAircraft.AircraftData.SetIsOnGround(true);
            newAircraft.AircraftData.SetLivery("JustFlight_AI_CRJ-1000_White");
            newAircraft.gameObject.name = "AIAircraft_" + aircraftAirlineCode + aircraftFlightNumber;

            string performanceProfile = commonData.AircraftTypes.ReturnPerformanceProfile(newAircraft.AircraftData.IcaoType);
            // Find returns null when no profile matches the type's profile id, and that null is
            // passed on as it is.
            newAircraft.SetAircraftPerformanceData(commonData.AircraftPerformance.AircraftPerformanceList.Find(
                aProfile => aProfile.configId == performanceProfile
            ));

            // The counter becomes the id before the increment at the end, so the first debug
            // aircraft gets "0".
            newAircraft.AircraftData.SetAIExternalId(string.Format("{0}", aiAircraftCount));

            newAircraft.AircraftData.SetInSim(false);

            // We don't need to generate flight plan here because we did it earlier when we loaded the routes - but since it is needed for spawning, we set the flag
            newAircraft.AircraftStateFlags.hasFlightPlan = true;

            // Gives the aircraft back-references to this manager and the injector.
            newAircraft.AircraftData.DefineAircraftInjectorManager(this, simInjector);

            // Initialise the Behaviour Tree
            newAircraft.InitializeTraffic(trafficSplineHolder);
            // The comms flag and initial state are set after InitializeTraffic, which sets up the
            // behaviour tree they act on.
            newAircraft.AILogicController.SetDebugIgnoreCommsState(debugIgnoreComms);
            newAircraft.AILogicController.PushFlightState(flightState);

            // Inject Aircraft into Simconnect - without TrafficFlight info for now until we make that independent
            if (Singleton<SimConnectServerCommunicator>.exists && Singleton<SimConnectServerCommunicator>.main.IsConnected)
            {
                // Sim injection is attempted only while the communicator exists and is connected;
                // otherwise the aircraft lives only in this scene.
                simInjector.TryInjectAircraftFromFeeder(newAircraft, null);
            }

            activeAircraft.Add(newAircraft);
            // Registered with the airport nearest the inject point, the same one used for the
            // route and runway.
            closestAirport.airportInstance.RegisterAircraft(newAircraft);

            aiAircraftCount++;

            return newAircraft;
        }

        // Inject Depart Traffic on Depart Event
        public void OnDepartAircraft(string aircraftId, bool withPushback = true)
        {
            // The coroutine's result is not returned; its aborts are only logged.
            StartCoroutine(SetupTrafficDepartAsync(aircraftId, withPushback));
        }

        /// <summary>
        /// Turns a ground aircraft already in aircraftRefs into a departure. It loads both
        /// airports, builds SID, route, STAR and approach, plans a taxi path to the chosen runway,
        /// and pushes IFRClearance last. Each failed step logs and stops, leaving the aircraft in
        /// place and not removing it.
        /// </summary>
        public IEnumerator SetupTrafficDepartAsync(string aircraftId, bool withPushback = true)
        {
            // Get the aircraft
            aircraftRefs.TryGetValue(aircraftId, out Aircraft aircraft);

            // Unknown ids and aircraft flagged with no taxi path end silently, without a log.
            if (aircraft == null)
            {
                yield break;
            }

            if (aircraft.AircraftStateFlags.hasNoTaxiPath)
            {
                yield break;
            }

            // verify aircraft assignments and data
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                // The destination is loaded first, then the departure; each wait polls once per
                // frame with no time limit, unlike InAirTrafficPlanAsync.
                onLoadAirport.Invoke(aircraft.FlightPlan.planDestinationIcao, true, string.IsNullOrEmpty(aircraft.FlightPlan.planDestinationSceneryCode) ? "" : aircraft.FlightPlan.planDestinationSceneryCode, true);
                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDestinationIcao))
                {
                    yield return null;
                }
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDepartureIcao, true, string.IsNullOrEmpty(aircraft.FlightPlan.planDepartureSceneryCode) ? "" : aircraft.FlightPlan.planDepartureSceneryCode, true);
                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDepartureIcao))
                {
                    yield return null;
                }
            }

            // The recheck covers loading that finished without the airport appearing in
            // AirportsByIcao.
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " no departure airport data available! Aborting departure!");
                yield break;
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " no destination airport data available! Aborting departure!");
                yield break;
            }


            Airport originAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao);

            // The departure is refused unless the aircraft's closest airport is its planned
            // departure airport.
            if (aircraft.ReturnClosestAirport().icaoId != aircraft.FlightPlan.planDepartureIcao)
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " is not at departure airport! Aborting departure!");
                yield break;
            }

            Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);
            // compute new waypoints to setup the proper navpath for this leg/part of the flight - the base file path is for a single flight, but this segment of the flight is new and HAS to be generated after the aircraft departs
            aircraft.FlightPlan.planOriginAirportAltitude = originAirport.elevationFeet;
            aircraft.FlightPlan.planDestinationAirportAltitude = destinationAirport.elevationFeet;
            // Only an empty runway is filled here; a runway is chosen again before taxi planning
            // below.
            if (aircraft.FlightPlan.planDepartRunway == "")
            {
                aircraft.FlightPlan.planDepartRunway = originAirport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
            }

            // Compute approximate extents of course from depart to destination to help with determining STAR/SID
            double courseDistKm = TransformUtilities.WorldCoordDistanceKilometers(originAirport.WorldCoord, destinationAirport.WorldCoord);
            // The bearing runs from the aircraft's current position to the destination, and the
            // reverse bearing points back from the destination, e.g. 270° gives (270 + 180) % 360
            // = 90°.
            float courseDepartBearingDeg = TransformUtilities.WorldCoordBearingBetween(aircraft.WorldPosition.worldCoord, destinationAirport.WorldCoord);
            float courseDestBearingDeg = (courseDepartBearingDeg + 180f) % 360f;

            // The projection distance shrinks with course length because each later line overrides
            // the earlier ones: 600 km keeps 250000 m, 300 km gives 150000 m, 120 km gives 50000
            // m, 30 km gives 10000 m.
            float departProjectionMeters = 250000f;
            departProjectionMeters = courseDistKm < 500 ? 150000f : departProjectionMeters;
            departProjectionMeters = courseDistKm < 200 ? 50000f : departProjectionMeters;
            departProjectionMeters = courseDistKm < 50 ? 10000f : departProjectionMeters;

            // Feed-supplied top of climb and descent are kept when set. Otherwise top of climb is
            // projected from the aircraft along the depart bearing, and top of descent from the
            // destination along the reverse bearing.
            WorldCoordinate trafficTOCPos = aircraft.FlightPlan.TrafficTOCPosition.Equals(WorldCoordinate.invalidCoord) ? TransformUtilities.WorldCoordProjectionByBearingMeters(aircraft.WorldPosition.worldCoord, courseDepartBearingDeg, departProjectionMeters) : aircraft.FlightPlan.TrafficTOCPosition;
            WorldCoordinate trafficTODPos = aircraft.FlightPlan.TrafficTODPosition.Equals(WorldCoordinate.invalidCoord) ? TransformUtilities.WorldCoordProjectionByBearingMeters(destinationAirport.WorldCoord, courseDestBearingDeg, departProjectionMeters) : aircraft.FlightPlan.TrafficTODPosition;
            aircraft.AircraftData.SetTrafficClimbPosition(trafficTOCPos);
            aircraft.AircraftData.SetTrafficDescendPosition(trafficTODPos);

            // The arrival runway is chosen fresh, and an empty result aborts because STAR and
            // approach selection depend on it.
            aircraft.FlightPlan.planDestRunway = destinationAirport.GetArrivalRunwayForAircraft(aircraft);
            if (String.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " could not find arrival runway! Aborting departure.");
                yield break;
            }

            // SID and STAR are picked by the transition nearest the top of climb and top of
            // descent positions just stored.
            if (!String.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway))
            {
                GenerateSIDFromPosition(aircraft, aircraft.AircraftData.TrafficClimbPosition);
            }

            if (!String.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                GenerateSTARFromPosition(aircraft, aircraft.AircraftData.TrafficDescendPosition);
            }

            if (!String.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(aircraft.FlightPlan.planDestRunway, aircraft.FlightPlan, destinationAirport, commonData);
            }

            // At least one of SID, route or STAR must exist before waypoints can be built; the
            // flags come from the generators above or from earlier route loading.
            if (!aircraft.FlightPlan.planHasSid && !aircraft.FlightPlan.planHasRoute && !aircraft.FlightPlan.planHasStar)
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " has no SID, Route or STAR. Aborting injection.");
                yield break;
            }

            // Waypoints are created, pruned and joined to the destination before any altitudes are
            // applied. Then altitudes are spread across segments, copied between fixes and zeros
            // in the SID replaced, and the top-of-descent altitude is enforced last.
            Singleton<FlightPlanningUtilities>.main.CreateTrafficRouteWaypoints(aircraft.FlightPlan, trafficTOCPos, trafficTODPos, destinationAirport);
            Singleton<FlightPlanningUtilities>.main.PruneErroneousWaypoints(aircraft.FlightPlan, commonData);

            if (!Singleton<FlightPlanningUtilities>.main.ConnectDestAirportToLastFixInRoute(aircraft, destinationAirport, aircraft.FlightPlan))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " would cause fatal in ConnectDestAirportToLastFixInRoute", true);
                yield break;
            }

            // Apply Base Altitudes
            Singleton<FlightPlanningUtilities>.main.TrySetAltsAcrossAllFlightSegments(aircraft.FlightPlan, aircraft.IsPlayer);
            Singleton<FlightPlanningUtilities>.main.TryCopyAltsFromStartToEndFixes(aircraft.FlightPlan, aircraft.IsPlayer);

            // Ensure SID has a valid cruise altitude
            Singleton<FlightPlanningUtilities>.main.FixZeroAltsInSIDS(aircraft.FlightPlan);

            // Enforce TOD alt on waypoint route
            Singleton<FlightPlanningUtilities>.main.AdjustTODWaypointRouteWaypoints(aircraft.FlightPlan, aircraft.TopOfDescent);

            // Choose a closest taxiway exit to fly to
            string departRunway = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao).GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
            // The runway picked just above replaces the earlier one, and an empty result aborts
            // before any taxi path is requested.
            if (String.IsNullOrEmpty(departRunway))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " failed to find a nearby runway! Aborting departure!");
                yield break;
            }

            aircraft.FlightPlan.planDepartRunway = departRunway;
            // skipPushback is the inverse of withPushback and goes to taxi generation, so passing
            // false taxis without a pushback.
            aircraft.AircraftStateFlags.skipPushback = !withPushback;
            if (!aircraft.AILogicController.GenerateTaxiPathToRunway(aircraft.FlightPlan.planDepartRunway, aircraft.AircraftStateFlags.skipPushback, aircraft.AircraftStateFlags.assignedExtendedThreshold))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " failed to find a nearby runway! Aborting departure!");
                yield break;
            }

            // A taxi that would need a runway backtrack aborts; the check runs only when the
            // aircraft has a taxi readback.
            if (aircraft.TaxiReadback != null && aircraft.TaxiReadback.ReturnRunwayBacktrack(originAirport.runwaysById[departRunway], commonData.PlayerData))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " backtrack runways not support for traffic in this build! Aborting departure!");
                yield break;
            }

            // The IFR and plan flags are set only after every check has passed, so an aborted
            // departure leaves them as they were.
            aircraft.AircraftStateFlags.isIfr = true;
            aircraft.AircraftStateFlags.hasFlightPlan = true;
            aircraft.AircraftStateFlags.SetIfrType(aircraft.FlightPlan); // set the based on segment

            // Transition levels of zero or more are copied as strings; unlike
            // InAirTrafficPlanAsync, no default is written otherwise.
            if (destinationAirport.transitionLevel >= 0)
            {
                aircraft.FlightPlan.planDestinationTransitionAltitude = destinationAirport.transitionLevel.ToString();
            }

            if (originAirport.transitionLevel >= 0)
            {
                aircraft.FlightPlan.planOriginTransitionAltitude = originAirport.transitionLevel.ToString();
            }

            aircraft.AircraftData.SetRegion(originAirport.region, commonData);

            // InitializeFlightPlan runs after all procedure and waypoint work, and IFRClearance is
            // pushed last so the behaviour tree starts on a finished plan.
            aircraft.FlightPlan.InitializeFlightPlan(aircraft.FlightPlan.planDepartureIcao, aircraft.FlightPlan.planDestinationIcao, originAirport.region, destinationAirport.region, originAirport); // route type should be set earlier if route didn't load
            aircraft.AILogicController.PushFlightState(FlightState.IFRClearance);
        }

        public void OnInAirPlanAircraft(string aircraftId, double routePercentage, bool isDeparting)
        {
            // Called by the feed injection path once an airborne aircraft object is set up; the
            // coroutine result is not returned.
            StartCoroutine(InAirTrafficPlanAsync(aircraftId, routePercentage, isDeparting));
        }

        /// <summary>
        /// Plans an airborne feed aircraft already in aircraftRefs. It loads airports within a
        /// shared time limit and builds the whole plan from the origin airport. It then either
        /// starts a takeoff from the departure runway or queues a spawn intent at routePercentage.
        /// Most failures remove the aircraft and block its id.
        /// </summary>
        public IEnumerator InAirTrafficPlanAsync(string aircraftId, double routePercentage, bool isDeparting)
        {
            // Get the aircraft
            aircraftRefs.TryGetValue(aircraftId, out Aircraft aircraft);

            // The block list is checked before existence, so a removed id is reported as blocked;
            // both cases clear the insert-tried sets.
            if (blacklistAircraftById.Contains(aircraftId)) { EventLogger.Log("Aircraft " + aircraftId + " on block list!"); CleanUpInsertTryLists(aircraftId); yield break; }
            if (aircraft == null) { EventLogger.Log("Aircraft " + aircraftId + " object can't be found!"); CleanUpInsertTryLists(aircraftId); yield break; }

            // startTime is taken once, so both loads share the 20 seconds: if the destination
            // takes 15 s, the departure gets 5 s.
            float timeout = 20f;
            float startTime = Time.time;
            // verify aircraft assignments and data
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDestinationIcao, true, string.IsNullOrEmpty(aircraft.FlightPlan.planDestinationSceneryCode) ? "" : aircraft.FlightPlan.planDestinationSceneryCode, true);
                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDestinationIcao) && (Time.time - startTime < timeout))
                {
                    yield return null;
                }
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                onLoadAirport.Invoke(aircraft.FlightPlan.planDepartureIcao, true, string.IsNullOrEmpty(aircraft.FlightPlan.planDepartureSceneryCode) ? "" : aircraft.FlightPlan.planDepartureSceneryCode, true);
                while (!commonData.AirportData.ReturnHasAirportLoaded(aircraft.FlightPlan.planDepartureIcao) && (Time.time - startTime < timeout))
                {
                    yield return null;
                }
            }

            // Unlike the departure path, a missing airport here removes the aircraft and blocks
            // it, so the id is not tried again until RemoveAllAircraft.
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDepartureIcao))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " no departure airport data available! Aborting departure!");
                RemoveAircraft(aircraft, true);
                yield break;
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(aircraft.FlightPlan.planDestinationIcao))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " no destination airport data available! Aborting departure!");
                RemoveAircraft(aircraft, true);
                yield break;
            }

            Airport originAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDepartureIcao);
            Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);
            // compute new waypoints to setup the proper navpath for this leg/part of the flight - the base file path is for a single flight, but this segment of the flight is new and HAS to be generated after the aircraft departs
            aircraft.FlightPlan.planOriginAirportAltitude = originAirport.elevationFeet;
            aircraft.FlightPlan.planDestinationAirportAltitude = destinationAirport.elevationFeet;

            if (string.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway))
            {
                aircraft.FlightPlan.planDepartRunway = originAirport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
            }

            // The aircraft is moved to the origin airport first, so the depart bearing and
            // projected top of climb below start from the origin.
            aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(originAirport.WorldCoord);

            // Compute approximate extents of course from depart to destination to help with determining STAR/SID
            double courseDistKm = TransformUtilities.WorldCoordDistanceKilometers(originAirport.WorldCoord, destinationAirport.WorldCoord);
            float courseDepartBearingDeg = TransformUtilities.WorldCoordBearingBetween(aircraft.WorldPosition.worldCoord, destinationAirport.WorldCoord);
            float courseDestBearingDeg = (courseDepartBearingDeg + 180f) % 360f;

            float departProjectionMeters = 250000f;
            departProjectionMeters = courseDistKm < 500 ? 150000f : departProjectionMeters;
            departProjectionMeters = courseDistKm < 200 ? 50000f : departProjectionMeters;
            departProjectionMeters = courseDistKm < 50 ? 10000f : departProjectionMeters;

            WorldCoordinate trafficTOCPos = aircraft.FlightPlan.TrafficTOCPosition.Equals(WorldCoordinate.invalidCoord) ? TransformUtilities.WorldCoordProjectionByBearingMeters(aircraft.WorldPosition.worldCoord, courseDepartBearingDeg, departProjectionMeters) : aircraft.FlightPlan.TrafficTOCPosition;
            WorldCoordinate trafficTODPos = aircraft.FlightPlan.TrafficTODPosition.Equals(WorldCoordinate.invalidCoord) ? TransformUtilities.WorldCoordProjectionByBearingMeters(destinationAirport.WorldCoord, courseDestBearingDeg, departProjectionMeters) : aircraft.FlightPlan.TrafficTODPosition;
            aircraft.AircraftData.SetTrafficClimbPosition(trafficTOCPos);
            aircraft.AircraftData.SetTrafficDescendPosition(trafficTODPos);

            aircraft.FlightPlan.planDestRunway = destinationAirport.GetArrivalRunwayForAircraft(aircraft);
            if (String.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " could not find arrival runway! Aborting injection.");
                RemoveAircraft(aircraft, true);
                yield break;
            }
            // Recording the arrival runway as assignedRunway lets CountInAirTrafficWithinRange
            // group traffic by it.
            aircraft.AircraftStateFlags.assignedRunway = aircraft.FlightPlan.planDestRunway;

            if (!String.IsNullOrEmpty(aircraft.FlightPlan.planDepartRunway))
            {
                GenerateSIDFromPosition(aircraft, aircraft.AircraftData.TrafficClimbPosition);
            }
            if (!String.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                GenerateSTARFromPosition(aircraft, aircraft.AircraftData.TrafficDescendPosition);
            }

            if (!String.IsNullOrEmpty(aircraft.FlightPlan.planDestRunway))
            {
                ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(aircraft.FlightPlan.planDestRunway, aircraft.FlightPlan, destinationAirport, commonData);
            }

            if (!aircraft.FlightPlan.planHasSid && !aircraft.FlightPlan.planHasRoute && !aircraft.FlightPlan.planHasStar)
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " has no SID, Route or STAR. Aborting injection.");
                RemoveAircraft(aircraft, true);
                yield break;
            }

            Singleton<FlightPlanningUtilities>.main.CreateTrafficRouteWaypoints(aircraft.FlightPlan, trafficTOCPos, trafficTODPos, destinationAirport);
            Singleton<FlightPlanningUtilities>.main.PruneErroneousWaypoints(aircraft.FlightPlan, commonData);

            // This failure logs and stops without removing the aircraft, unlike the aborts above
            // it.
            if (!Singleton<FlightPlanningUtilities>.main.ConnectDestAirportToLastFixInRoute(aircraft, destinationAirport, aircraft.FlightPlan))
            {
                EventLogger.Log("Aircraft " + aircraft.gameObject.name + " would cause fatal in ConnectDestAirportToLastFixInRoute", true);
                yield break;
            }

            // Departure vectors are built only in this path, after the route reaches the
            // destination and before altitudes are applied.
            Singleton<FlightPlanningUtilities>.main.TryBuildDepartureVectors(aircraft.FlightPlan, originAirport, commonData, aircraft.AircraftStateFlags.assignedExtendedThreshold);

            // Apply Base Altitudes
            Singleton<FlightPlanningUtilities>.main.TrySetAltsAcrossAllFlightSegments(aircraft.FlightPlan, aircraft.IsPlayer);
            Singleton<FlightPlanningUtilities>.main.TryCopyAltsFromStartToEndFixes(aircraft.FlightPlan, aircraft.IsPlayer);

            // Ensure SID has a valid cruise altitude
            Singleton<FlightPlanningUtilities>.main.FixZeroAltsInSIDS(aircraft.FlightPlan);

            // Enforce TOD alt on waypoint route
            Singleton<FlightPlanningUtilities>.main.AdjustTODWaypointRouteWaypoints(aircraft.FlightPlan, aircraft.TopOfDescent);

            if (aircraft.WaypointPath != null)
            {
                // Runs only when a waypoint path exists, and advances it against the position set
                // above and the current altitude.
                aircraft.WaypointPath.ProgressPath(aircraft, aircraft.transform.position, aircraft.AircraftData.Altitude, commonData.PlayerData);
            }

            aircraft.AircraftStateFlags.isIfr = true;
            aircraft.AircraftStateFlags.hasFlightPlan = true;
            aircraft.AircraftStateFlags.SetIfrType(aircraft.FlightPlan); // set the based on segment
            
            // Ensure transition levels are defined
            if (destinationAirport.transitionLevel > 0)
            {
                aircraft.FlightPlan.planDestinationTransitionAltitude = destinationAirport.transitionLevel.ToString();
            }
            else
            {
                aircraft.FlightPlan.planDestinationTransitionAltitude = destinationAirport.region == Phraseology.FAA ? "18000" : "10000"; // ICAO = QNE
            }

            if (originAirport.transitionLevel > 0)
            {
                aircraft.FlightPlan.planOriginTransitionAltitude = originAirport.transitionLevel.ToString();
            }
            else
            {
                aircraft.FlightPlan.planOriginTransitionAltitude = originAirport.region == Phraseology.FAA ? "18000" : "10000"; // ICAO = QNE
            }


            aircraft.AircraftData.SetRegion(originAirport.region, commonData);

            aircraft.FlightPlan.InitializeFlightPlan(aircraft.FlightPlan.planDepartureIcao, aircraft.FlightPlan.planDestinationIcao, originAirport.region, destinationAirport.region, originAirport); // route type should be set earlier if route didn't load

            // Push flight state to make them fly the plan we just built
            if (isDeparting)
            {
                // Departing traffic is placed at the center of its departure runway when that
                // runway is found. It then gets a flight spline positioned at 0 %, is set to
                // Takeoff and joins the active list.
                RunwayDetails runwayDetails = originAirport.runways.Find(runway => runway.runwayIdentifier == aircraft.FlightPlan.planDepartRunway);
                if (runwayDetails != null)
                {
                    aircraft.transform.position = aircraft.WorldPosition.SetPositionToWorldCoord(runwayDetails.ReturnCenterCoord());
                }

                aircraft.AILogicController.UpdateFlightSpline(FlightSplineGenerator.GenerateFlightSpline(aircraft, Pathing.TaxiDirection.Incoming, false));
                FlightController.PositionAircraftAtPercentage(aircraft, aircraft.AILogicController.FlightSpline, 0, false);

                aircraft.AILogicController.PushFlightState(FlightState.Takeoff);
                AddAircraftToActiveList(aircraft);
            }
            else
            {
                // Non-departing traffic is neither placed nor activated here: its spline and
                // routePercentage go into a spawn intent, and the aircraft waits in
                // WaitingForSpawn until the spawner acts.
                FlightSpline trafficSpline = new FlightSpline(FlightSplineGenerator.GenerateFlightSpline(aircraft, Pathing.TaxiDirection.Incoming, false));
                aircraft.AILogicController.PushFlightState(FlightState.WaitingForSpawn);
                aiAircraftSpawner.CreateTrafficSpawnIntent(new AIAircraftSpawner.AircraftSpawnData(aircraft, trafficSpline, routePercentage));
            }
        }

        /// <summary>
        /// Records the id, Type + Registration, in exactly one insert-tried set before starting the
        /// async setup. Parked aircraft go to ground. Others go to enroute if neither origin nor
        /// destination matches the player's departure or destination airport, and to arrival
        /// otherwise, e.g. an origin equal to the player's destination counts as arrival.
        /// </summary>
        public void OnInjectAircraftFromTrafficFlight(
            TrafficFlightDB aircraftDefinition,
            Livery livery,
            double routePercentage,
            bool atDestination = false,
            bool isParked = false,
            bool isDeparting = false)
        {

            if (isParked)
            {
                insertTriedGround.Add(aircraftDefinition.Type + aircraftDefinition.Registration);
            }
            else
            {
                FlightPlan playerFlightPlan = commonData.PlayerData.playerAircraft.FlightPlan;

                if (aircraftDefinition.OrigIcao != playerFlightPlan.planDepartureIcao &&
                    aircraftDefinition.OrigIcao != playerFlightPlan.planDestinationIcao &&
                    aircraftDefinition.DestIcao != playerFlightPlan.planDepartureIcao &&
                    aircraftDefinition.DestIcao != playerFlightPlan.planDestinationIcao)
                {
                    insertTriedEnroute.Add(aircraftDefinition.Type + aircraftDefinition.Registration);
                }
                else
                {
                    insertTriedArrival.Add(aircraftDefinition.Type + aircraftDefinition.Registration);
                }
            }

            StartCoroutine(OnInjectAircraftFromTrafficFlightAsync(aircraftDefinition, livery, routePercentage, atDestination, isParked, isDeparting));
        }

        /// <summary>
        /// Builds a feed aircraft from a definition and livery. Each early failure destroys the
        /// object, drops it from aircraftRefs and clears the insert-tried sets without blocking the
        /// id. Parked aircraft end at a gate in the active list; all others continue in
        /// InAirTrafficPlanAsync.
        /// </summary>
        public IEnumerator OnInjectAircraftFromTrafficFlightAsync(
            TrafficFlightDB aircraftDefinition,
            Livery livery,
            double routePercentage,
            bool atDestination,
            bool isParked,
            bool isDeparting)
        {
            // Must match the id built in OnInjectAircraftFromTrafficFlight so cleanup finds the
            // same set entries.
            string aircraftId = aircraftDefinition.Type + aircraftDefinition.Registration;

            if (aircraftRefs.ContainsKey(aircraftId)) { EventLogger.Log("Aircraft " + aircraftId + " found in aircraftRefs!"); CleanUpInsertTryLists(aircraftId); yield break; }
            if (blacklistAircraftById.Contains(aircraftId)) { EventLogger.Log("Aircraft " + aircraftId + " on block list!"); CleanUpInsertTryLists(aircraftId); yield break; }
            Aircraft newAircraft = Instantiate(aiAircraftPrefab);
            // Added before any yield, so a second injection of the same id while this one waits on
            // airport loading is refused by the check above.
            aircraftRefs.Add(aircraftId, newAircraft);

            newAircraft.transform.SetParent(trafficHolderActive, true);

            // isParked sets both ground and gear state; IsOnGround later selects the gate branch
            // or the airborne branch.
            newAircraft.AircraftData.SetIsOnGround(isParked);
            newAircraft.AircraftData.SetIsGearDown(isParked);

            newAircraft.AircraftData.SetAIExternalId(aircraftId);

            newAircraft.AircraftData.SetLivery(livery.title);
            newAircraft.AircraftData.SetParkingOffsetX(livery.parkingX);
            newAircraft.AircraftData.SetCGHeight(livery.staticCG);
            newAircraft.AircraftData.SetStaticPitch(livery.staticPitch);
            newAircraft.AircraftData.SetParkingOffsetZ(0f);
            newAircraft.AircraftData.SetWakeTurbulenceDesignation(commonData.AircraftTypes.ReturnWakebyIcao(aircraftDefinition.Type));

            newAircraft.FlightPlan.planDepartureIcao = aircraftDefinition.OrigIcao;
            newAircraft.FlightPlan.planDestinationIcao = aircraftDefinition.DestIcao;

            // Set traffic at depart/arrival airport (relative to Player)

            newAircraft.AircraftData.SetTrafficDepartureIsPlayerAirport(newAircraft.FlightPlan.planDepartureIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao || newAircraft.FlightPlan.planDepartureIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);
            // Each end is flagged as a player airport when it equals either the player's departure
            // or destination ICAO.
            newAircraft.AircraftData.SetTrafficDestinationIsPlayerAirport(newAircraft.FlightPlan.planDestinationIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao || newAircraft.FlightPlan.planDestinationIcao == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);

            // Other setup
            string aircraftName = aircraftDefinition.Type + "_" + aircraftDefinition.Callsign + "_" + aircraftDefinition.OrigIcao + "_" + aircraftDefinition.DestIcao;
            newAircraft.gameObject.name = aircraftName;

            newAircraft.AircraftData.DefineAircraftInjectorManager(this, simInjector);

            // verify aircraft assignments and data
            if (!commonData.AirportData.AirportsByIcao.ContainsKey(newAircraft.FlightPlan.planDestinationIcao))
            {
                // Same load-and-wait as in the other coroutines; this path polls each frame with
                // no time limit.
                onLoadAirport.Invoke(newAircraft.FlightPlan.planDestinationIcao, true, string.IsNullOrEmpty(newAircraft.FlightPlan.planDestinationSceneryCode) ? "" : newAircraft.FlightPlan.planDestinationSceneryCode, true);
                while (!commonData.AirportData.ReturnHasAirportLoaded(newAircraft.FlightPlan.planDestinationIcao))
                {
                    yield return null;
                }
            }

            if (!commonData.AirportData.AirportsByIcao.ContainsKey(newAircraft.FlightPlan.planDepartureIcao))
            {
                onLoadAirport.Invoke(newAircraft.FlightPlan.planDepartureIcao, true, string.IsNullOrEmpty(newAircraft.FlightPlan.planDepartureSceneryCode) ? "" : newAircraft.FlightPlan.planDepartureSceneryCode, true);
                while (!commonData.AirportData.ReturnHasAirportLoaded(newAircraft.FlightPlan.planDepartureIcao))
                {
                    yield return null;
                }
            }

            // The aircraft starts at its origin unless it is at its destination or its destination
            // is the player's airport, in which case it is placed at the destination and flagged as
            // already there.
            string nearestAirport = newAircraft.FlightPlan.planDepartureIcao;

            if (atDestination || commonData.PlayerData.IsAirportSameAsPlayer(newAircraft.FlightPlan.planDestinationIcao))
            {
                nearestAirport = newAircraft.FlightPlan.planDestinationIcao;
                newAircraft.AircraftData.SetTrafficAtDestination(true);
            }

            // The airport where the aircraft is placed; a null result discards the aircraft.
            Airport closestAirport = commonData.AirportData.ReturnAirportByIcao(nearestAirport);

            if (closestAirport == null)
            {
                EventLogger.Log("Aircraft " + newAircraft.FlightPlan.planCallsign + " can't find nearest airport!");
                Destroy(newAircraft.gameObject);
                aircraftRefs.Remove(aircraftId);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            // Parked traffic is accepted only at a player airport; grounded aircraft at any other
            // airport are discarded.
            if (newAircraft.AircraftData.IsOnGround && !closestAirport.isPlayerAirport)
            {
                EventLogger.Log("Aircraft " + newAircraft.FlightPlan.planCallsign + " can't park at non player airport!");
                Destroy(newAircraft.gameObject);
                aircraftRefs.Remove(aircraftId);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            // Region follows the airport where the aircraft is placed, which may be origin or
            // destination.
            newAircraft.AircraftData.SetRegion(closestAirport.region, commonData);
            newAircraft.AircraftData.SetTailNumber(aircraftDefinition.Registration);
            newAircraft.FlightPlan.planCallsign = aircraftDefinition.Callsign;
            newAircraft.FlightPlan.planFlightNumber = aircraftDefinition.Flight;
            // if icao is blank, set it with the code from the callsign
            if (string.IsNullOrEmpty(aircraftDefinition.Operator) && !string.IsNullOrEmpty(aircraftDefinition.Callsign) && aircraftDefinition.Callsign != aircraftDefinition.Registration && aircraftDefinition.Callsign.Length >= 3)
            {
                // A blank operator is taken from the first three callsign characters, but only
                // when the callsign differs from the registration; this writes into the passed
                // definition. Example: callsign "ABC123" gives operator "ABC".
                aircraftDefinition.Operator = aircraftDefinition.Callsign.Substring(0, 3);
            }
            // if flight number is empty, strip callsign code
            if (!string.IsNullOrEmpty(aircraftDefinition.Callsign) && !string.IsNullOrEmpty(aircraftDefinition.Operator) && aircraftDefinition.Callsign.Length >= 3)
            {
                // The flight number is the callsign after its first three characters, e.g.
                // "ABC123" gives "123", and a three-character callsign gives an empty number. It
                // is set only when an operator exists.
                newAircraft.AircraftData.SetFlightNumber(aircraftDefinition.Callsign.Substring(3, aircraftDefinition.Callsign.Length - 3));
            }

            newAircraft.AircraftData.SetCallsignIcao(string.IsNullOrEmpty(aircraftDefinition.Operator) ? "" : aircraftDefinition.Operator);
            newAircraft.AircraftData.SetIcaoType(aircraftDefinition.Type);
            // Cargo status is looked up from operator code and tail number.
            newAircraft.AircraftData.SetIsCargo(commonData.AirlineCodes.ReturnIsCargoByIcao(newAircraft.AircraftData.CallsignIcao, newAircraft.AircraftData.TailNumber));
            string performanceProfile = commonData.AircraftTypes.ReturnPerformanceProfile(newAircraft.AircraftData.IcaoType);
            newAircraft.SetAircraftPerformanceData(commonData.AircraftPerformance.AircraftPerformanceList.Find(
                aProfile => aProfile.configId == performanceProfile
            ));

            // Set traffic at cruise level
            newAircraft.FlightPlan.planCruiseLevelFeet = commonData.AircraftTypes.ReturnMaxAltbyIcao(aircraftDefinition.Type, aircraftDefinition.CruiseAlt).ToString();

            // Departure and arrival second counts stored here are what CalculateRoutePercent
            // compares against the week time.
            newAircraft.AircraftData.SetZuluDepartTime(aircraftDefinition.OrigZuluSecs);
            newAircraft.AircraftData.SetZuluArrivalTime(aircraftDefinition.DestZuluSecs);

            // A coordinate is used only when both latitude and longitude are nonzero, so a point
            // with exactly 0 in either is treated as absent. Absent top of climb and descent keep
            // their defaults and are projected during planning.
            if (aircraftDefinition.DestLat != 0 && aircraftDefinition.DestLon != 0)
            {
                newAircraft.FlightPlan.TrafficDestinationParkPosition = new WorldCoordinate(aircraftDefinition.DestLat, aircraftDefinition.DestLon);
            }

            if (aircraftDefinition.TOCLat != 0 && aircraftDefinition.TOCLon != 0)
            {
                newAircraft.FlightPlan.TrafficTOCPosition = new WorldCoordinate(aircraftDefinition.TOCLat, aircraftDefinition.TOCLon);
            }
            if (aircraftDefinition.TODLat != 0 && aircraftDefinition.TODLon != 0)
            {
                newAircraft.FlightPlan.TrafficTODPosition = new WorldCoordinate(aircraftDefinition.TODLat, aircraftDefinition.TODLon);
            }

            // With no operator the tail number is the spoken callsign; otherwise the airline table
            // supplies it, given the player's data.
            if (string.IsNullOrEmpty(newAircraft.AircraftData.CallsignIcao))
            {
                newAircraft.AircraftData.SetCallsign(newAircraft.AircraftData.TailNumber, commonData.CustomUserDataAsset); // Used with VoicePack
            }
            else
            {
                newAircraft.AircraftData.SetCallsign(commonData.AirlineCodes.ReturnTrafficCallsignByIcao(newAircraft.AircraftData.CallsignIcao, commonData.PlayerData), commonData.CustomUserDataAsset); // Used with VoicePack
            }


            // A feed entry with the player's callsign is dropped so the player is not duplicated
            // as traffic.
            if (newAircraft.FlightPlan.planCallsign == commonData.PlayerData.playerAircraft.FlightPlan.planCallsign)
            {
                EventLogger.Log("Traffic aircraft " + newAircraft.FlightPlan.planCallsign + " matches player aircraft - ignore!");
                Destroy(newAircraft.gameObject);
                aircraftRefs.Remove(aircraftId);
                CleanUpInsertTryLists(aircraftId);
                yield break;
            }

            // Origin position is primarily the source airport
            WorldCoordinate origWorldCoord = new WorldCoordinate(
                newAircraft.AircraftData.TrafficAtDestination ? aircraftDefinition.DestLat : aircraftDefinition.OrigLat,
                newAircraft.AircraftData.TrafficAtDestination ? aircraftDefinition.DestLon : aircraftDefinition.OrigLon
                );
            // Placed at the definition's destination coordinates when flagged at destination,
            // otherwise at its origin coordinates.
            newAircraft.transform.position = newAircraft.WorldPosition.SetPositionToWorldCoord(origWorldCoord);

            // Magnetic heading is seeded with the true heading.
            newAircraft.AircraftData.SetHeadingMagnetic(newAircraft.AircraftData.HeadingTrue);

            // Set min runway length in meters
            newAircraft.AircraftData.SetMinRunwayLengthTakeoff(commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(newAircraft.AircraftData.IcaoType ?? ""));
            // The ?? "" passes an empty type instead of null to both runway-length lookups.
            newAircraft.AircraftData.SetMinRunwayLengthLanding(commonData.AircraftTypes.ReturnMinRunwayLengthLanding(newAircraft.AircraftData.IcaoType ?? ""));
            // hasFlightPlan is set before the branch, so parked aircraft carry it without a plan
            // being built here.
            newAircraft.AircraftStateFlags.hasFlightPlan = true;

            if (newAircraft.AircraftData.IsOnGround)
            {
                AirportInstance airportInst = closestAirport.airportInstance;

                // A gate is sought near the aircraft's current coordinate; a null result means no
                // gate and discards the aircraft.
                if (airportInst.GateController.AssignGateByPositionTraffic(newAircraft, commonData, true, false, newAircraft.WorldPosition.worldCoord) == null) //force traffic update
                {
                    EventLogger.Log("Aircraft " + newAircraft.FlightPlan.planCallsign + " can't get a gate!");
                    Destroy(newAircraft.gameObject);
                    aircraftRefs.Remove(aircraftId);
                    CleanUpInsertTryLists(aircraftId);
                    yield break;
                }

                newAircraft.AILogicController.PushFlightState(FlightState.Parked);
                // Altitude is field elevation plus CG height, e.g. 500 ft + 12 ft = 512 ft.
                newAircraft.AircraftData.SetAltitude(closestAirport.elevationFeet + newAircraft.AircraftData.CGHeightFeet);
                aiAircraftCount++;

                // A successful park removes the id from the ground set only.
                insertTriedGround.Remove(aircraftId);
                activeAircraft.Add(newAircraft);
                airportInst.RegisterAircraft(newAircraft);

                // Here InitializeTraffic runs after registration; in the airborne branch it runs
                // before planning.
                newAircraft.InitializeTraffic(trafficSplineHolder); //this will update the transform position to the parking spot
            }
            else
            {
                aiAircraftCount++;

                // Initialise the Behaviour Tree without flight vars setup
                newAircraft.InitializeTraffic(trafficSplineHolder);
                // The aircraft is still outside activeAircraft at this point; planning either adds
                // it for takeoff or hands it to the spawner.
                OnInAirPlanAircraft(newAircraft.AircraftData.AIExternalId, routePercentage, isDeparting);
            }
        }

        /// <summary>
        /// Picks a SID for the departure runway whose transition ends nearest depCoord, the
        /// top-of-climb position. Enroute transitions record their name and runway transitions the
        /// ICAO of their last fix, and both compete on one running minimum. Without runway-matching
        /// SIDs, runway-agnostic SIDs are compared on enroute transitions only. A last fallback
        /// takes a SID whose runway transition has a leg at the runway itself.
        /// </summary>
        private void GenerateSIDFromPosition(Aircraft aircraft, WorldCoordinate depCoord)
        {
            string departureRunway = aircraft.FlightPlan.planDepartRunway;
            string departureIcao = aircraft.FlightPlan.planDepartureIcao;
            string departureFix = "";

            // choose closest transition
            Sid chosenSID = null;
            // Starting at 999999 miles lets the first measured transition win.
            double closestDistance = 999999;

            var betterSids = commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.FindAll(aSid => aSid.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == departureRunway));
            if (betterSids.Count > 0)
            {
                foreach (Sid sid in betterSids)
                {
                    foreach (EnrouteTransition transition in sid.enrouteTransitions)
                    {
                        // Transitions without legs are skipped, since their end point comes from
                        // the last leg.
                        if (transition.legs.Count == 0) { continue; }
                        WorldCoordinate trCoord = new WorldCoordinate(transition.legs.Last().fixLatitude, transition.legs.Last().fixLongitude);
                        double trDist = TransformUtilities.WorldCoordDistanceMiles(depCoord, trCoord);

                        if (trDist < closestDistance)
                        {
                            closestDistance = trDist;
                            chosenSID = sid;
                            departureFix = transition.name;
                        }
                    }

                    foreach (RunwayTransition transition in sid.runwayTransitions)
                    {
                        if (transition.legs.Count == 0) { continue; }
                        WorldCoordinate trCoord = new WorldCoordinate(transition.legs.Last().fixLatitude, transition.legs.Last().fixLongitude);
                        double trDist = TransformUtilities.WorldCoordDistanceMiles(depCoord, trCoord);

                        if (trDist < closestDistance)
                        {
                            closestDistance = trDist;
                            chosenSID = sid;
                            departureFix = transition.legs.Last().fixICAO;
                        }
                    }
                }
            }
            else
            {
                //fallback sid
                var runwayAgnosticSids = commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.FindAll(aSid => aSid.numberRunwayTransitions == 0);
                foreach (Sid sid in runwayAgnosticSids)
                {
                    foreach (EnrouteTransition transition in sid.enrouteTransitions)
                    {
                        if (transition.legs.Count == 0) { continue; }
                        WorldCoordinate trCoord = new WorldCoordinate(transition.legs.Last().fixLatitude, transition.legs.Last().fixLongitude);
                        double trDist = TransformUtilities.WorldCoordDistanceMiles(depCoord, trCoord);

                        if (trDist < closestDistance)
                        {
                            closestDistance = trDist;
                            chosenSID = sid;
                            departureFix = transition.name;
                        }
                    }
                }
            }

            // fallback
            if (chosenSID == null)
            {
                // Reached when no transition produced a distance; it matches on leg fix names
                // only, not on distance.
                chosenSID = commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.Find(aSid => aSid.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == departureRunway && aRunwayTransistion.legs.Exists(anApproachLeg => anApproachLeg.fixICAO == departureRunway)));
            }

            // When no SID qualifies nothing is written, so planHasSid keeps whatever value it had.
            if (chosenSID == null) { return; }
            aircraft.FlightPlan.plannedSid = chosenSID.name;
            // An empty SID name leaves planHasSid false and skips SID generation.
            aircraft.FlightPlan.planHasSid = chosenSID.name != "";
            aircraft.FlightPlan.plannedSidX = departureFix;
            if (aircraft.FlightPlan.planHasSid)
            {
                ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(aircraft.FlightPlan, commonData, false);
            }
        }
        /// <summary>
        /// The STAR counterpart of GenerateSIDFromPosition: transitions are measured by their first
        /// leg, the entry point, from arrCoord, the top-of-descent position. Enroute transitions
        /// record their name and runway transitions the ICAO of their first fix. The
        /// runway-agnostic fallback adds approach legs and a tie-break by distance to the runway.
        /// </summary>
        private void GenerateSTARFromPosition(Aircraft aircraft, WorldCoordinate arrCoord)
        {
            string destinationRunway = aircraft.FlightPlan.planDestRunway;
            string destinationIcao = aircraft.FlightPlan.planDestinationIcao;
            string targetTransitionName = "";
            Star chosenSTAR = null;
            double closestDistance = double.MaxValue;

            var betterStars = commonData.AirportData.ReturnAirportByIcao(destinationIcao).stars.FindAll(aStar => aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == destinationRunway));

            if (betterStars.Count > 0)
            {
                foreach (Star star in betterStars)
                {
                    // check enroutes
                    foreach (EnrouteTransition transition in star.enrouteTransitions)
                    {
                        // Empty transitions are skipped, since First needs a leg.
                        if (transition.legs.Count == 0) { continue; }
                        WorldCoordinate trCoord = new WorldCoordinate(transition.legs.First().fixLatitude, transition.legs.First().fixLongitude);
                        double trDist = TransformUtilities.WorldCoordDistanceMiles(arrCoord, trCoord);

                        if (trDist < closestDistance)
                        {
                            closestDistance = trDist;
                            chosenSTAR = star;
                            targetTransitionName = transition.name;
                        }
                    }

                    // check runway transitions
                    foreach (RunwayTransition transition in star.runwayTransitions)
                    {
                        if (transition.legs.Count == 0) { continue; }
                        WorldCoordinate trCoord = new WorldCoordinate(transition.legs.First().fixLatitude, transition.legs.First().fixLongitude);
                        double trDist = TransformUtilities.WorldCoordDistanceMiles(arrCoord, trCoord);

                        if (trDist < closestDistance)
                        {
                            closestDistance = trDist;
                            chosenSTAR = star;
                            targetTransitionName = transition.legs.First().fixICAO;
                        }
                    }
                }
            }
            else
            {
                //fallback star
                var runwayAgnosticStars = commonData.AirportData.ReturnAirportByIcao(destinationIcao).stars.FindAll(aStar => aStar.numberRunwayTransitions == 0);
                foreach (Star star in runwayAgnosticStars)
                {
                    // Agnostic STARs with enroute transitions are compared only on those; the
                    // continue skips their approach legs. STARs without enroute transitions use
                    // their first approach leg.
                    if (star.enrouteTransitions.Count > 0)
                    {
                        // check enroutes
                        foreach (EnrouteTransition transition in star.enrouteTransitions)
                        {
                            if (transition.legs.Count == 0) { continue; }
                            WorldCoordinate trCoord = new WorldCoordinate(transition.legs.First().fixLatitude, transition.legs.First().fixLongitude);
                            double trDist = TransformUtilities.WorldCoordDistanceMiles(arrCoord, trCoord);

                            if (trDist < closestDistance)
                            {
                                closestDistance = trDist;
                                chosenSTAR = star;
                                targetTransitionName = transition.name;
                            }
                        }
                        continue;
                    }

                    if (star.approachLegs.Count == 0) { continue; }

                    ApproachLeg anApproachLeg = star.approachLegs.First();
                    WorldCoordinate legCoord = new WorldCoordinate(anApproachLeg.fixLatitude, anApproachLeg.fixLongitude);
                    double legDist = TransformUtilities.WorldCoordDistanceMiles(arrCoord, legCoord);

                    if (legDist < closestDistance)
                    {
                        closestDistance = legDist;
                        chosenSTAR = star;
                        targetTransitionName = anApproachLeg.fixICAO;
                    }
                }

                // When several agnostic STARs share the chosen transition name, the one whose
                // transition ends nearest the destination runway's start wins. Example: two STARs
                // with the same transition ending 8 and 3 miles from the runway start pick the
                // 3-mile one.
                List<Star> closeRunwayAgnosticStars = runwayAgnosticStars.FindAll(aStar => aStar.enrouteTransitions.Exists(aEnroute => aEnroute.name == targetTransitionName));
                if (closeRunwayAgnosticStars.Count > 1)
                {
                    RunwayDetails destRunway = commonData.AirportData.ReturnAirportByIcao(destinationIcao).runways.Find(aRunway => aRunway.runwayIdentifier == destinationRunway);
                    WorldCoordinate runwayWorldCoord = new WorldCoordinate(destRunway.latitudeStart, destRunway.longitudeStart);
                    double closestDistanceClose = Double.MaxValue;

                    foreach (Star closeStar in closeRunwayAgnosticStars)
                    {
                        EnrouteTransition closeTransition = closeStar.enrouteTransitions.Find(aEnroute => aEnroute.name == targetTransitionName);
                        WorldCoordinate trCoord = new WorldCoordinate(closeTransition.legs.Last().fixLatitude, closeTransition.legs.Last().fixLongitude);
                        double trDist = TransformUtilities.WorldCoordDistanceMiles(runwayWorldCoord, trCoord);

                        if (trDist < closestDistanceClose)
                        {
                            closestDistanceClose = trDist;
                            chosenSTAR = closeStar;
                            targetTransitionName = closeTransition.name;
                        }
                    }
                }
            }

            // fallback
            if (chosenSTAR == null)
            {
                // Matches on leg fix names only, for the case where no transition produced a
                // distance.
                chosenSTAR = commonData.AirportData.ReturnAirportByIcao(destinationIcao).stars.Find(aStar => aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == destinationRunway && aRunwayTransistion.legs.Exists(anApproachLeg => anApproachLeg.fixICAO == destinationRunway)));
            }

            // When no STAR qualifies nothing is written, and planHasStar keeps its earlier value.
            if (chosenSTAR == null) { return; }

            aircraft.FlightPlan.plannedStar = chosenSTAR.name;
            aircraft.FlightPlan.planHasStar = chosenSTAR.name != "";
            aircraft.FlightPlan.plannedStarX = targetTransitionName;
            if (aircraft.FlightPlan.planHasStar)
            {
                ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(aircraft.FlightPlan, commonData, false);
            }
        }

        /// <summary>
        /// Builds the traffic hierarchy: one root with active traffic, splines and tugs as
        /// children, so the inject methods can parent aircraft before any injection.
        /// </summary>
        private void Start()
        {
            trafficHolderBase = (new GameObject("AITraffic")).transform;
            trafficHolderActive = (new GameObject("ActiveTraffic")).transform;
            trafficSplineHolder = (new GameObject("Splines")).transform;
            trafficTugHolder = (new GameObject("Tugs")).transform;

            trafficHolderActive.SetParent(trafficHolderBase);
            trafficSplineHolder.SetParent(trafficHolderBase);
            trafficTugHolder.SetParent(trafficHolderBase);
        }

        /// <summary>
        /// Each call starts another pair of endless loops, the pinger and the poster.
        /// </summary>
        public void StartMapServerUpdater()
        {
            StartCoroutine(CheckMapServerRunning());
            StartCoroutine(SendDataToApi());
        }

        public void DeleteAllDataFromApiSync()
        {
            StartCoroutine(DeleteAllDataFromApi());
        }

        /// <summary>
        /// Sends nothing while the service was last seen as down; a failure is only logged, and the
        /// yielded bool is extra iterator output that StartCoroutine callers do not read.
        /// </summary>
        IEnumerator DeleteAllDataFromApi()
        {
            if (mapServerAvailable)
            {
                using (UnityWebRequest request = new UnityWebRequest(clearAllUrl, "GET"))
                {
                    yield return request.SendWebRequest();

                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        EventLogger.Log("Failed to delete data from map view: " + request.error);
                        yield return false;
                    }
                    else
                    {
                        yield return true;
                    }
                }
            }
        }
        public void DeleteDataFromApiSync(string aircraftToDelete)
        {
            StartCoroutine(DeleteDataFromApi(aircraftToDelete));
        }
        IEnumerator DeleteDataFromApi(string aircraftToDelete)
        {
            if (mapServerAvailable)
            {
                // The callsign is appended as a query value to the per-callsign clear endpoint.
                string endpoint = clearUrl + "/?callsign=" + aircraftToDelete;
                using (UnityWebRequest request = new UnityWebRequest(endpoint, "GET"))
                {
                    yield return request.SendWebRequest();

                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        EventLogger.Log("Failed to send data to map view: " + request.error);
                        yield return false;
                    }
                    else
                    {
                        yield return true;
                    }
                }
            }
        }

        /// <summary>
        /// Races a TCP connect against a 2-second delay and returns true only when the connect
        /// finishes first and the socket reports connected. Refused or failed connects give false,
        /// and disposing the client closes any socket that was opened.
        /// </summary>
        private async Task<bool> ServicePingAsync(string address, int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    Task connectTask = client.ConnectAsync(address, port);
                    Task timeoutTask = Task.Delay(2000); // 2-second timeout

                    if (await Task.WhenAny(connectTask, timeoutTask) == connectTask && client.Connected)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Coroutines cannot await, so the task is polled once per frame and Result is read only
        /// after IsCompleted; ServicePingAsync catches its own exceptions. With a 10 s wait after
        /// each ping, the flag can lag the service by about 12 s.
        /// </summary>
        private IEnumerator CheckMapServerRunning()
        {
            while (true)
            {
                var pingTask = ServicePingAsync("localhost", 41717);
                while (!pingTask.IsCompleted)
                {
                    yield return null;
                }

                mapServerAvailable = pingTask.Result;
                yield return new WaitForSeconds(dutyCycleIntervalPing);
            }
        }

        /// <summary>
        /// Every 2 s while the service is up, posts all active aircraft plus the player as one JSON
        /// array; aircraft waiting in spawn intents are not included since they are not in
        /// activeAircraft.
        /// </summary>
        IEnumerator SendDataToApi()
        {
            while (true)
            {
                yield return new WaitForSeconds(dutyCycleInterval);
                if (mapServerAvailable)
                {
                    var data = new List<TrafficMapData>();
                    foreach (var aircraft in ActiveAircraft)
                    {
                        // State combines flight state and a trimmed substate, e.g. Flight with
                        // DescendFlightState becomes "Flight - Descend", and a substate of "None"
                        // adds nothing. Heading, altitude and speed are truncated by the int
                        // casts, e.g. 123.7 becomes 123.
                        data.Add(new TrafficMapData
                        {
                            callsign = aircraft.FlightPlan.planCallsign,
                            lat = (float)aircraft.WorldPosition.worldCoord.latitude,
                            lon = (float)aircraft.WorldPosition.worldCoord.longitude,
                            heading = (int)aircraft.AircraftData.HeadingTrue,
                            alt = (int)aircraft.AircraftData.Altitude,
                            speed = (int)aircraft.AircraftData.AirSpeedKnots,
                            type = aircraft.AircraftData.IcaoType,
                            state = aircraft.AILogicController.CurrentFlightState.ToString() + (aircraft.AILogicController.Substate == "None" ? "" : " - " + aircraft.AILogicController.Substate.Replace("State", "").Replace("Flight", "")),
                            icaoFrom = aircraft.FlightPlan.planDepartureIcao,
                            icaoTo = aircraft.FlightPlan.planDestinationIcao,
                            insim = aircraft.AircraftData.InSim,
                            onground = aircraft.AircraftData.IsOnGround,
                            isplayer = false,
                            livery = aircraft.AircraftData.AILivery
                        });
                    }

                    // The player is appended last, marked as player and in sim, with an empty
                    // livery.
                    if (commonData.PlayerData.playerAircraft != null)
                    {
                        var aircraft = commonData.PlayerData.playerAircraft;
                        data.Add(new TrafficMapData
                        {
                            callsign = aircraft.FlightPlan.planCallsign,
                            lat = (float)aircraft.WorldPosition.worldCoord.latitude,
                            lon = (float)aircraft.WorldPosition.worldCoord.longitude,
                            heading = (int)aircraft.AircraftData.HeadingTrue,
                            alt = (int)aircraft.AircraftData.Altitude,
                            speed = (int)aircraft.AircraftData.AirSpeedKnots,
                            type = aircraft.AircraftData.IcaoType,
                            state = "Player",
                            insim = true,
                            icaoFrom = aircraft.FlightPlan.planDepartureIcao,
                            icaoTo = aircraft.FlightPlan.planDestinationIcao,
                            onground = aircraft.AircraftData.IsOnGround,
                            isplayer = true,
                            livery = ""
                        });
                    }


                    var jsonOut = JsonConvert.SerializeObject(data);

                    using (UnityWebRequest request = new UnityWebRequest(apiUrl, "POST"))
                    {
                        byte[] postData = Encoding.UTF8.GetBytes(jsonOut);
                        request.uploadHandler = new UploadHandlerRaw(postData);
                        request.downloadHandler = new DownloadHandlerBuffer();
                        request.SetRequestHeader("Content-Type", "application/json");

                        // A failed post is logged and the loop carries on at the next interval.
                        yield return request.SendWebRequest();

                        if (request.result != UnityWebRequest.Result.Success)
                        {
                            EventLogger.Log("Failed to send data to map view: " + request.error, true);
                            yield return false;
                        }
                        else
                        {
                            yield return true;
                        }
                    }
                }
            }
        }

        private void OnApplicationQuit()
        {
            // Quitting removes every aircraft, which also removes their sim objects and asks the
            // map service to clear.
            RemoveAllAircraft();
        }

        class debugAircraftType
        {
            string icao = "";
            string livery = "";
            debugAircraftType[] possibleDebugAircraft = {
                new debugAircraftType("DAL", "FSLTL A319 DAL Delta"),
                new debugAircraftType("AAL", "FSLTL_FAIB_A21N_American"),
                new debugAircraftType("ASA", "FSLTL A319 DAL Delta"),
                new debugAircraftType("UAL", "FSLTL A319 DAL Delta")
            };

            debugAircraftType(string icao, string livery)
            {
                this.icao = icao;
                this.livery = livery;
            }
        }

        /// <summary>
        /// One row per posted aircraft; JsonConvert uses the field names as JSON keys by default.
        /// </summary>
        public class TrafficMapData
        {
            public string callsign;
            public float lat;
            public float lon;
            public float heading;
            public float alt;
            public float speed;
            public string type;
            public string state;
            public string icaoFrom;
            public string icaoTo;
            public bool insim;
            public bool onground;
            public bool isplayer;
            public string livery;
        }
    }
}
