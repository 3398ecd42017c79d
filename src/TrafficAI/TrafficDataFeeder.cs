/*
 * Fetches a week-timed schedule of airline flights for a sliding time window from a web service,
 * narrows it to flights near the player's route, and turns matching flights into queued AI
 * aircraft for the manager to spawn. Update drives two timers. Every 20 seconds UpdateTraffic
 * loads more data, fills the parked, arrival and en-route queues, and handles range-based despawn,
 * lights, departures and turnarounds. Every 0.2 seconds ProcessQueues injects at most one aircraft
 * per queue. Initialize, raised by an event, must run before any of this. Flights are flagged
 * IgnoreFlight once queued or rejected, and ResetTraffic clears those flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using WebSocketSharp;

namespace TrafficAI
{
    /// <summary>
    /// Scene component whose references are set in the inspector; its handlers attach in OnEnable
    /// and detach in OnDisable, so events reach it only while it is enabled.
    /// </summary>
    public class TrafficDataFeeder: MonoBehaviour
    {
        /// <summary>
        /// Its SessionId is written into the body of every range request.
        /// </summary>
        [SerializeField] private SessionInformationAsset sessionAsset;
        [SerializeField] private CommonData commonData;
        [SerializeField] private AirportData airportData;
        /// <summary>
        /// Raising this runs Initialize, which reads settings, prepares livery matching and starts
        /// the first data load.
        /// </summary>
        [SerializeField] private VoidEvent onInitializeTrafficDataFeeder;
        /// <summary>
        /// Raised for a new flight; runs ResetTrafficNewFlight, which also drops the loaded
        /// schedule.
        /// </summary>
        [SerializeField] private VoidEvent onResetTraffic;
        /// <summary>
        /// Carries an aircraft external id that AddToDepartureQueue puts into the departure queue.
        /// </summary>
        [SerializeField] private StringEvent onDepartTrafficAircraft;
        
        [Space(12)]
        [SerializeField] private AIAircraftManager aiAircraftManager;
        [SerializeField] private TrafficModelManager trafficModelManager;

        [Space(12)]
        [SerializeField] private BoolValue activeTrafficEnabledSetting;
        /// <summary>
        /// Density settings hold 1 to 10; each is used as a table index after subtracting one, so a
        /// value outside that range throws when it is looked up.
        /// </summary>
        [SerializeField] private IntValue activeTrafficGroundDensitySetting;
        [SerializeField] private IntValue activeTrafficDepartureDensitySetting;
        [SerializeField] private IntValue activeTrafficArrivalDensitySetting;
        [SerializeField] private IntValue activeTrafficEnrouteDensitySetting;

        /// <summary>
        /// UpdateTraffic does nothing with loaded data until this is true.
        /// </summary>
        [SerializeField] private BoolValue trafficReadyForSpawning;
        /// <summary>
        /// Passed as the first argument of MatchingInitialize in Initialize.
        /// </summary>
        [SerializeField] private BoolValue IsSimconnectEnababled;

        /// <summary>
        /// CheckModels reads the four fields below and writes its result into liveryOutput.
        /// </summary>
        [Header("Traffic Model Mapping Debug")]
        [SerializeField] private string airlineop;
        [SerializeField] private string aircrafttype;
        [SerializeField] private string aircraftreg;        
        [SerializeField] private string iataFlightNumber;
        [SerializeField] private string liveryOutput;

        /// <summary>
        /// The shared schedule. It is replaced on a fresh load, appended on later loads, and
        /// replaced again by the output of FilterCrossingPlans once per load. The request methods
        /// change its entries in place (Callsign, Operator, IgnoreFlight and, for week-wrapped
        /// flights, OrigZuluSecs), so those changes persist across cycles.
        /// </summary>
        private List<TrafficFlightDB> trafficFlights = new List<TrafficFlightDB>();
        /// <summary>
        /// Parked aircraft waiting to be injected, prioritised by the week-second of their
        /// departure or arrival; ProcessQueues takes the lowest value as the next one out.
        /// </summary>
        private PriorityQueue<QueuedTrafficFlight, int> queuedTrafficFlightsGround = new PriorityQueue<QueuedTrafficFlight, int>();
        /// <summary>
        /// Holds aircraft external ids rather than flight records, prioritised by departure
        /// week-second.
        /// </summary>
        private PriorityQueue<string, int> queuedTrafficFlightsDeparture = new PriorityQueue<string, int>();
        /// <summary>
        /// Arrival and en-route entries are prioritised by distance in miles to the player, so the
        /// nearest is taken first; the request methods refresh that priority while an entry waits.
        /// </summary>
        private PriorityQueue<QueuedTrafficFlight, float> queuedTrafficFlightsArrivals = new PriorityQueue<QueuedTrafficFlight, float>();
        private PriorityQueue<QueuedTrafficFlight, float> queuedTrafficFlightsEnroute = new PriorityQueue<QueuedTrafficFlight, float>();        
        public bool nextAircraft=true;

        /// <summary>
        /// Set again by ResetTraffic; the first UpdateTraffic pass past the readiness check clears
        /// it and starts the map server updater once.
        /// </summary>
        private bool firstTrafficInjectionCycle = true;

        /// <summary>
        /// UpdateTraffic runs every 20 seconds and ProcessQueues every 0.2 seconds, so each queue
        /// injects at most five aircraft a second.
        /// </summary>
        private const float cycleTrafficUpdateSeconds = 20f;
        private const float cycleProcessQueueSeconds = 0.2f;

        /// <summary>
        /// Aircraft caps per density setting, indexed by setting minus one: ground setting 3 gives
        /// 20 parked aircraft, and departure setting 3 gives 3 taxiing at once. The top setting
        /// jumps well above the step before it.
        /// </summary>
        private static readonly int[] queueAllocationPerDensityBlockGround = new int[]   { 5, 10, 20, 30, 40, 55, 70, 85, 105, 200};
        private static readonly int[] queueAllocationPerDensityBlockDeparture = new int[] { 1, 2, 3, 5, 7, 9, 12, 15, 18, 100};
        private static readonly int[] queueAllocationPerDensityBlockArrival = new int[] { 1, 2, 4, 6, 8, 12, 15, 18, 23, 100 };
        private static readonly int[] queueAllocationPerDensityBlockEnroute = new int[] { 5, 10, 20, 30, 45, 60, 75, 90, 110, 200 };

        /// <summary>
        /// Inspector test for livery matching: it reinitialises matching with both flags false,
        /// matches the debug operator, type, registration and flight number, and stores the livery
        /// title or "No Match".
        /// </summary>
        public void CheckModels() {
            trafficModelManager.MatchingInitialize(false, false);
            var testLivery = trafficModelManager.MatchLiveries(airlineop, aircrafttype, aircraftreg, iataFlightNumber, 
                commonData.AirlineCodes.ReturnIsCargoByIcao(airlineop, aircraftreg), commonData);
            if (testLivery==null) liveryOutput = "No Match";
            else liveryOutput = testLivery.title;   
        }

        /// <summary>
        /// Current caps taken from the tables; ProcessQueues compares each one with the active plus
        /// pending aircraft of that kind.
        /// </summary>
        private int activeTrafficGroundDensityLimit;
        private int activeTrafficDepartureDensityLimit;
        private int activeTrafficArrivalDensityLimit;
        private int activeTrafficEnrouteDensityLimit;
        /// <summary>
        /// Set in Initialize before the livery check, so it is true even when no liveries were
        /// found.
        /// </summary>
        public bool isInitialized { get; private set; }
        /// <summary>
        /// Both load flags are cleared when a load starts; one of them becomes true when the
        /// coroutine ends, and UpdateTraffic waits until one is.
        /// </summary>
        public bool isTrafficDataLoaded { get; private set; }
        public bool isTrafficDataFailed { get; private set; }
        /// <summary>
        /// Mirrors the enabled setting; UpdateTraffic does nothing while it is false.
        /// </summary>
        private bool isTrafficActive;

        /// <summary>
        /// Keeps the load-failure message to one showing for the life of this component; resets do
        /// not clear it.
        /// </summary>
        private bool shownTrafficErrorMessage = false;

        private const int minutesPerDensityBloack = 8;

        /// <summary>
        /// Queues parked aircraft for one airport: flights leaving it from now on, and flights that
        /// have already arrived there. Each registration is used once and flights are walked in
        /// time order. Bad or unmatched flights are flagged ignored, and each queued one is flagged
        /// so later cycles skip it. With markAsInjected set, the airport is locked against further
        /// ground requests once anything is queued.
        /// </summary>
        public void RequestGroundAircraft(Airport anAirport, bool markAsInjected)
        {
            // Sim time as seconds into the week: day 2 at second 3600 gives 2*86400+3600 = 176400.
            // The schedule's Orig and Dest times use the same scale.
            int simZuluSeconds = commonData.PlayerData.simDayOfWeekNum*86400+commonData.PlayerData.simZuluSecondsOfDay;
            var filteredFlights = new List<TrafficFlightDB>();
            HashSet<string> uniqueRegistrations = new HashSet<string>();

            foreach (var trafficFlight in trafficFlights)
            {                
                // A departure counts if it leaves at or after now; an arrival counts if it landed
                // at or before now. Flights of other airports fall out here.
                if ((trafficFlight.OrigIcao == anAirport.icaoId && trafficFlight.OrigZuluSecs >= simZuluSeconds) ||
                    (trafficFlight.DestIcao == anAirport.icaoId && trafficFlight.DestZuluSecs <= simZuluSeconds))
                {
                    // Only the first flight seen for each registration is kept, so one airframe is
                    // never parked twice at the same airport. Flights with IgnoreFlight set still
                    // claim their registration but are not kept.
                    if (uniqueRegistrations.Add(trafficFlight.Registration) && !trafficFlight.IgnoreFlight)
                    {
                        filteredFlights.Add(trafficFlight);
                    }
                }
            }


            // Departures are ordered by their departure time and arrivals by their arrival time in
            // one sequence, so the ground queue receives the soonest relevant aircraft first. A
            // flight whose origin and destination are both this airport is ordered by departure
            // time.
            foreach (var trafficFlight in filteredFlights.OrderBy(aFlight => aFlight.OrigIcao == anAirport.icaoId ? aFlight.OrigZuluSecs : aFlight.DestZuluSecs))
            {
                // True only for an aircraft that has already landed here on a flight from
                // elsewhere. It decides parking at the destination, the 1.0 progress value, and
                // which time becomes the queue priority.
                bool atDestination = trafficFlight.DestIcao == anAirport.icaoId && trafficFlight.DestIcao != trafficFlight.OrigIcao 
                        && trafficFlight.DestZuluSecs < simZuluSeconds;

                // Builds a missing callsign from the operator plus the digits of the flight
                // number: operator XYZ with flight XY123 gives XYZ123.
                if (string.IsNullOrEmpty(trafficFlight.Callsign) && !string.IsNullOrEmpty(trafficFlight.Operator) && !string.IsNullOrEmpty(trafficFlight.Flight)) {
                    trafficFlight.Callsign = trafficFlight.Operator+new string(trafficFlight.Flight.Where(char.IsDigit).ToArray());
                }

                // Without a callsign or type the flight cannot be identified or matched, so it is
                // flagged ignored and is not queued again until a reset.
                if (string.IsNullOrEmpty(trafficFlight.Callsign) || string.IsNullOrEmpty(trafficFlight.Type)) 
                {
                    trafficFlight.IgnoreFlight = true;
                    continue;
                }

	            // Type plus callsign is the id looked up among spawned aircraft, pending ground
	            // inserts and the ground queue, so an aircraft already present or waiting is not
	            // queued twice.
	            var checkId = trafficFlight.Type+trafficFlight.Callsign;
                if (aiAircraftManager.GetAircraftByExternalId(checkId) == null && 
                    !aiAircraftManager.insertTriedGround.Contains(checkId) && 
                    !queuedTrafficFlightsGround.Exists(aFlight => aFlight.FlightId == checkId))
                {                    

                    // An empty operator is taken from the first three characters of the callsign,
                    // or from the whole callsign when it has three or fewer. It is kept only if
                    // the airline table returns a spoken callsign for it.
                    if (string.IsNullOrEmpty(trafficFlight.Operator))
                    {
                        //check if callsign begins with 3 letter ICAO
                        var possibleIcao = trafficFlight.Callsign.Length > 3 ? trafficFlight.Callsign.Substring(0, 3) : trafficFlight.Callsign;
                        if (!string.IsNullOrEmpty(commonData.AirlineCodes.ReturnTrafficCallsignByIcao(possibleIcao, commonData.PlayerData)))
                        {
                            trafficFlight.Operator = possibleIcao;
                        }
                    }

                    // The livery lookup uses operator, type, registration and flight number, plus
                    // a cargo flag derived from operator and registration.
                    var livery = trafficModelManager.MatchLiveries(trafficFlight.Operator, trafficFlight.Type, trafficFlight.Registration, 
                        trafficFlight.Flight, commonData.AirlineCodes.ReturnIsCargoByIcao(trafficFlight.Operator, trafficFlight.Registration), 
                        commonData);
                    // An unmatched flight is logged and flagged ignored so it is not matched again
                    // each cycle; ResetTraffic clears the flag.
                    if (livery == null)
                    {
                                EventLogger.Log("No livery found for departing " + trafficFlight.Callsign + " of type " + trafficFlight.Type + " at its " +
                        (atDestination ? "destination" : "origin") + " " + (atDestination ? trafficFlight.DestIcao : trafficFlight.OrigIcao));
                                var trafficFlightIndex = trafficFlights.IndexOf(trafficFlight);
                                trafficFlights[trafficFlightIndex].IgnoreFlight = true;
                        continue;
                    }

                    EventLogger.Log("Ground traffic for "+trafficFlight.Callsign+" with "+livery.title+" at its "+
						(atDestination ? "destination" : "origin") + " " + (atDestination ? trafficFlight.DestIcao : trafficFlight.OrigIcao), false);

                        // Queued as parked and not departing, with progress 1.0 at the destination
                        // and 0 at the origin. The priority is the arrival time at the
                        // destination, otherwise the departure time.
                        queuedTrafficFlightsGround.Enqueue(new QueuedTrafficFlight(trafficFlight.Type + trafficFlight.Registration, trafficFlight, 
                            livery, atDestination ? 1.0 : 0, atDestination, true, false), atDestination ? trafficFlight.DestZuluSecs : trafficFlight.OrigZuluSecs);

                    // The lock is set only when at least one flight gets queued here; an airport
                    // that yields nothing stays open for the next cycle.
                    if (markAsInjected)
                    {
                        // lock it in
                        anAirport.isInitialTrafficInserted = true;
                    }

                            // Flagged ignored after queuing, so the arrival and en-route passes,
                            // and later ground passes, leave this flight alone.
                            var queuedFlightIndex = trafficFlights.IndexOf(trafficFlight);
                            trafficFlights[queuedFlightIndex].IgnoreFlight = true;
                }             
            }
        }

        //arrival aircraft are only loaded within 145 miles of the player
        public void RequestArrivalAircraft(Airport anAirport) {

            // Queues airborne arrivals for one airport: flights arriving later than now, already
            // 5% to 100% of the way by time, whose interpolated position is within 145 miles of
            // the player. Entries are prioritised by that distance, and a queued flight has its
            // distance refreshed.
            int simZuluSeconds = commonData.PlayerData.simDayOfWeekNum*86400+commonData.PlayerData.simZuluSecondsOfDay;
            var filteredFlights = new List<TrafficFlightDB>();
            foreach (var trafficFlight in trafficFlights)
            {
                // Flights already ignored (queued, rejected or bad) are dropped here, before any
                // other check.
                if ((trafficFlight.DestIcao == anAirport.icaoId && trafficFlight.DestZuluSecs> simZuluSeconds && !trafficFlight.IgnoreFlight))
                {
                    filteredFlights.Add(trafficFlight);
                }
            }

            // Walked in order of arrival time, soonest first.
            filteredFlights.Sort(delegate(TrafficFlightDB a, TrafficFlightDB b) { return a.DestZuluSecs.CompareTo(b.DestZuluSecs); });
            foreach (var trafficFlight in filteredFlights)
            {
                if (string.IsNullOrEmpty(trafficFlight.Callsign) && !string.IsNullOrEmpty(trafficFlight.Operator) && !string.IsNullOrEmpty(trafficFlight.Flight)) {
                    trafficFlight.Callsign = trafficFlight.Operator+new string(trafficFlight.Flight.Where(char.IsDigit).ToArray());
                }

					//ignore the flight if it is one with bad data
					if(string.IsNullOrEmpty(trafficFlight.Callsign) || string.IsNullOrEmpty(trafficFlight.Type)) 
					{
						trafficFlight.IgnoreFlight = true;
						continue;
					}

						// Only flights with distinct origin and destination, distinct times, and a
						// departure that has already happened can be placed in the air; the rest
						// stay untouched for later cycles.
						if (trafficFlight.OrigZuluSecs!=trafficFlight.DestZuluSecs
                        && trafficFlight.OrigIcao!=trafficFlight.DestIcao 
                        && trafficFlight.OrigZuluSecs <= simZuluSeconds) 
                    {
                        double elapsedTime = simZuluSeconds-trafficFlight.OrigZuluSecs;
                        if (elapsedTime <0) continue;
                        double totalTime = trafficFlight.DestZuluSecs-trafficFlight.OrigZuluSecs;
                        if (totalTime <= 0) continue;
                        // Progress by time: departed 170000, arriving 180000, now 176400 gives
                        // 6400/10000 = 0.64.
                        var elapsedPercent = elapsedTime / totalTime;

                        // Below 5% the flight is left for a later cycle; at 100% it has landed and
                        // is handled as ground traffic.
                        if (elapsedPercent > 0.05 && elapsedPercent < 1.0)
                        {
                            var checkId = trafficFlight.Type+trafficFlight.Callsign;
                            if (aiAircraftManager.GetAircraftByExternalId(checkId) == null && 
	                            !aiAircraftManager.insertTriedArrival.Contains(checkId) && 
	                            !queuedTrafficFlightsArrivals.Exists(aFlight => aFlight.FlightId == checkId) && !trafficFlight.IgnoreFlight)
                            {
	                            // The position is interpolated between the origin and destination
	                            // coordinates by the time fraction, with no account of the real
	                            // route.
	                            var lerpCoord = TransformUtilities.LerpWorldCoordsDouble(new WorldCoordinate(trafficFlight.OrigLat, trafficFlight.OrigLon),
		                            new WorldCoordinate(trafficFlight.DestLat, trafficFlight.DestLon), elapsedPercent);
	                            var distance = TransformUtilities.WorldCoordDistanceMilesFloat(lerpCoord, commonData.PlayerData.PlayerWorldCoord);
	                            // Too far away for now, but not flagged, so it is tried again as
	                            // the player moves.
	                            if (distance > 145) continue;	                            	

                                // Here only a null operator is inferred. A callsign shorter than
                                // three characters is flagged ignored, since no prefix can be
                                // taken from it.
                                if (trafficFlight.Operator == null)
                                    {
                                        //check if callsign begins with 3 letter ICAO
                                        if(trafficFlight.Callsign.Length<3) 
                                        {
                                            trafficFlight.IgnoreFlight = true;
                                            continue;
                                        }
                                        var possibleIcao = trafficFlight.Callsign.Substring(0, 3);
                                        if (!string.IsNullOrEmpty(commonData.AirlineCodes.ReturnTrafficCallsignByIcao(possibleIcao, commonData.PlayerData)))
                                        {
                                            trafficFlight.Operator = possibleIcao;
                                        }
                                    }

                                    var livery = trafficModelManager.MatchLiveries(trafficFlight.Operator, trafficFlight.Type, trafficFlight.Registration, 
                                        trafficFlight.Flight, commonData.AirlineCodes.ReturnIsCargoByIcao(trafficFlight.Operator, trafficFlight.Registration), 
                                        commonData);
                                    if (livery == null)
                                    {
                                        EventLogger.Log("No livery found for arriving " + trafficFlight.Callsign + " of type " + trafficFlight.Type + " heading to destination " + trafficFlight.DestIcao);
                                        var trafficFlightIndex = trafficFlights.IndexOf(trafficFlight);
                                        trafficFlights[trafficFlightIndex].IgnoreFlight = true;
                                        continue;
                                    }
                             		EventLogger.Log($"Arrival traffic {trafficFlight.Callsign} with livery {livery.title} heading to destination {trafficFlight.DestIcao} - {(elapsedPercent*100).ToString("0.0")}% complete - {(int)distance}nm remaining ", debug: false);

                                    // Queued under type plus callsign with the time fraction as
                                    // progress; the priority is the distance just computed.
                                    queuedTrafficFlightsArrivals.Enqueue(new QueuedTrafficFlight(checkId, trafficFlight, 
                                        livery, elapsedPercent, false, false, false), distance );
                                        var queuedFlightIndex = trafficFlights.IndexOf(trafficFlight);
                                        trafficFlights[queuedFlightIndex].IgnoreFlight = true;
                            }
                            else if (queuedTrafficFlightsArrivals.Exists(aFlight => aFlight.FlightId == checkId)) {
                                var lerpCoord = TransformUtilities.LerpWorldCoordsDouble(new WorldCoordinate(trafficFlight.OrigLat, trafficFlight.OrigLon),
                                        new WorldCoordinate(trafficFlight.DestLat, trafficFlight.DestLon), elapsedPercent);    
	                            var distance = TransformUtilities.WorldCoordDistanceMilesFloat(lerpCoord, commonData.PlayerData.PlayerWorldCoord);
                                queuedTrafficFlightsArrivals.ChangePriority(aFlight => aFlight.FlightId == checkId, distance);
                            }
                        }
                    }
            }
        }

		/// <summary>
		/// Queues flights in the air between two other airports. They must not touch the player's
		/// departure or destination airport, not be round trips, not be ignored, must arrive after
		/// now and must have departed before now. The 5% to 100% progress window, 145-mile range
		/// and distance priority match those for arrivals. It reads the player's flight plan, so
		/// the player aircraft must be set.
		/// </summary>
		public void RequestEnrouteAircraft() {

            int simZuluSeconds = commonData.PlayerData.simDayOfWeekNum*86400+commonData.PlayerData.simZuluSecondsOfDay;
            // A departure time more than a day after the arrival time marks a flight that left
            // late in the week and lands early in the next; it is let through here and shifted
            // below.
            var filteredFlights = trafficFlights.Where(aFlight => (aFlight.DestZuluSecs > simZuluSeconds && (aFlight.OrigZuluSecs< simZuluSeconds 
                        || aFlight.OrigZuluSecs > aFlight.DestZuluSecs+86400) && 
                        aFlight.OrigIcao != commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao &&
                        aFlight.OrigIcao != commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao &&
                        aFlight.DestIcao != commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao &&
                        aFlight.DestIcao != commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao && 
                        aFlight.DestIcao != aFlight.OrigIcao && !aFlight.IgnoreFlight));

            foreach (var trafficFlight in filteredFlights)
            {
                // Moves such a departure back one week (604800 s): departing 600000 and arriving
                // 3600, it becomes -4800; at now 2000 the progress is 6800/8400 ≈ 0.81. The stored
                // record is changed, so later cycles see the shifted time.
                if (trafficFlight.OrigZuluSecs> trafficFlight.DestZuluSecs+86400) trafficFlight.OrigZuluSecs-=604800;
                double elapsedTime = simZuluSeconds-trafficFlight.OrigZuluSecs;
                if (elapsedTime<0) continue;
                double totalTime = trafficFlight.DestZuluSecs-trafficFlight.OrigZuluSecs;
                // A zero or negative duration gives no progress value and is skipped.
                if (totalTime >0) {
                    var elapsedPercent = elapsedTime / totalTime;
                    if (elapsedPercent > 0.05 && elapsedPercent < 1d)
                    {
                        var checkId = trafficFlight.Type+trafficFlight.Callsign;
                        if (aiAircraftManager.GetAircraftByExternalId(checkId) == null && 
	                        !aiAircraftManager.insertTriedEnroute.Contains(checkId) && 
	                        !queuedTrafficFlightsEnroute.Exists(aFlight => aFlight.FlightId == checkId) && !trafficFlight.IgnoreFlight) {
                            var lerpCoord = TransformUtilities.LerpWorldCoordsDouble(new WorldCoordinate(trafficFlight.OrigLat, trafficFlight.OrigLon),
                                new WorldCoordinate(trafficFlight.DestLat, trafficFlight.DestLon), elapsedPercent);
                            var lerpDistance = TransformUtilities.WorldCoordDistanceMilesFloat(lerpCoord, commonData.PlayerData.PlayerWorldCoord);
	                        // Out of range is skipped without flagging, so the flight can qualify
	                        // later.
	                        if (lerpDistance > 145) continue;
                                if (trafficFlight.Operator == null)
                                    {
                                            //check if callsign begins with 3 letter ICAO
                                            if(trafficFlight.Callsign.Length<3) 
                                            {
                                                trafficFlight.IgnoreFlight = true;
                                                continue;
                                            }
                                            var possibleIcao = trafficFlight.Callsign.Substring(0, 3);
                                            if (!string.IsNullOrEmpty(commonData.AirlineCodes.ReturnTrafficCallsignByIcao(possibleIcao, commonData.PlayerData)))
                                            {
                                                trafficFlight.Operator = possibleIcao;
                                            }
                                    }
                                    var livery = trafficModelManager.MatchLiveries(trafficFlight.Operator, trafficFlight.Type, trafficFlight.Registration, 
                                        trafficFlight.Flight, commonData.AirlineCodes.ReturnIsCargoByIcao(trafficFlight.Operator, trafficFlight.Registration), 
                                        commonData);
                                    if (livery == null)
                                    {
                                        EventLogger.Log("No livery found for enroute traffic " + trafficFlight.Callsign + " of type " + trafficFlight.Type + " from " + trafficFlight.OrigIcao + " to " + trafficFlight.DestIcao);
                                        var trafficFlightIndex = trafficFlights.IndexOf(trafficFlight);
                                        trafficFlights[trafficFlightIndex].IgnoreFlight = true;
                                        continue;
                                    }

                                    EventLogger.Log("Enroute traffic "+trafficFlight.Callsign+" with livery "+livery.title+" from "+trafficFlight.OrigIcao+" to "+
		                                    trafficFlight.DestIcao, false);

                                    // Progress value and distance priority are set as for
                                    // arrivals.
                                    queuedTrafficFlightsEnroute.Enqueue(new QueuedTrafficFlight(checkId, trafficFlight, 
                                        livery, elapsedPercent, false, false, false), lerpDistance);
                                        var queuedFlightIndex = trafficFlights.IndexOf(trafficFlight);
                                        trafficFlights[queuedFlightIndex].IgnoreFlight = true;
                        } else if (queuedTrafficFlightsEnroute.Exists(aFlight => aFlight.FlightId == checkId)) {
                            var lerpCoord = TransformUtilities.LerpWorldCoordsDouble(new WorldCoordinate(trafficFlight.OrigLat, trafficFlight.OrigLon),
                                        new WorldCoordinate(trafficFlight.DestLat, trafficFlight.DestLon), elapsedPercent);    
                            var distance = TransformUtilities.WorldCoordDistanceMilesFloat(lerpCoord, commonData.PlayerData.PlayerWorldCoord);
                            queuedTrafficFlightsEnroute.ChangePriority(aFlight => aFlight.FlightId == checkId, distance);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the enabled and density settings, turns density into caps, prepares livery
        /// matching and counts liveries by author. With none of the three authors present, it
        /// reports loading complete, warns the user and returns without loading data, so
        /// UpdateTraffic stays blocked at its load check. Otherwise it starts the first load.
        /// </summary>
        public void Initialize() {
            isTrafficActive = activeTrafficEnabledSetting.Value;
			//if traffic is turned off by default ignore traffic in loading condition
			if (!isTrafficActive) commonData.TrafficLoadingComplete.SetValue(true);
            // Setting 1..10 maps to table index 0..9: density 5 gives a ground cap of 40.
            activeTrafficGroundDensityLimit = queueAllocationPerDensityBlockGround[activeTrafficGroundDensitySetting.Value-1];
            activeTrafficDepartureDensityLimit = queueAllocationPerDensityBlockDeparture[activeTrafficDepartureDensitySetting.Value-1];
            activeTrafficArrivalDensityLimit = queueAllocationPerDensityBlockArrival[activeTrafficArrivalDensitySetting.Value-1];
            activeTrafficEnrouteDensityLimit = queueAllocationPerDensityBlockEnroute[activeTrafficEnrouteDensitySetting.Value-1];
            trafficModelManager.MatchingInitialize(IsSimconnectEnababled.Value, commonData.PlayerData.simIs2024);
            
            var fsltlCount = trafficModelManager.CountLiveriesOfType(ModelAuthor.FSLTL);
            var aigCount = trafficModelManager.CountLiveriesOfType(ModelAuthor.AIG);
            var jfCount = trafficModelManager.CountLiveriesOfType(ModelAuthor.JF);
            EventLogger.Log($"Traffic available liveries {fsltlCount} FSLTL, {aigCount} AIG and {jfCount} FS Traffic", debug: true);

            // Set before the livery check so both paths leave the component initialised.
            isInitialized = true;
            if (fsltlCount == 0 && aigCount == 0 && jfCount == 0) {
                EventLogger.LogError("No traffic liveries found, traffic will not be displayed.");
                commonData.TrafficLoadingComplete.SetValue(true);
                commonData.OnDisplayWarning.Invoke("No traffic liveries found, traffic will not be displayed.\n" +
                    "You must have at least one of FSLTL, AIG or FS Traffic models installed.");
                return;
            }

            EventLogger.Log($"Traffic density: Parked-{activeTrafficGroundDensitySetting.Value} Departure-{activeTrafficDepartureDensitySetting.Value} Arrival-{activeTrafficArrivalDensitySetting.Value} Enroute-{activeTrafficEnrouteDensitySetting.Value}");
            LoadTrafficData();
        }

        private int secondsOfLoadedData = -1;
        private bool dataUpdateHasHappened = true;
        
        /// <summary>
        /// Starts one async range load. The first call (secondsOfLoadedData is -1) replaces the
        /// schedule; later calls append the next hour.
        /// </summary>
        private void LoadTrafficData() {
            bool append = secondsOfLoadedData!=-1;
            if (!append) {
                secondsOfLoadedData = commonData.PlayerData.simDayOfWeekNum*86400+commonData.PlayerData.simZuluSecondsOfDay;
            }

            // On the first load the window runs from one hour before sim time to three hours
            // after. At sim second 36000 that is 32400..46800, and 46800 becomes
            // secondsOfLoadedData. An append asks for 3600 seconds starting at the stored end, so
            // with that stored end it asks for 46800..50400.
            int timeTargetLowerBounds = secondsOfLoadedData;
            if (!append) timeTargetLowerBounds = secondsOfLoadedData-3600;
            int timeTargetUpperBounds = timeTargetLowerBounds+3600;
            if (!append) timeTargetUpperBounds = secondsOfLoadedData+10800;

            isTrafficDataFailed = false;
            // Clearing the loaded flag makes UpdateTraffic skip all its loaded-data work until
            // this load finishes, and that holds during an append too.
            isTrafficDataLoaded = false;
            StartCoroutine(LoadTrafficDataAsync(timeTargetLowerBounds, timeTargetUpperBounds, append));
            // The stored end moves forward when the request starts, not when it succeeds, so the
            // next append continues from here either way.
            secondsOfLoadedData=timeTargetUpperBounds;

            if (isTrafficDataFailed) EventLogger.Log("Traffic data failed to load!");
        }

        /// <summary>
        /// Posts a JSON body with the session id and the low and high week-second bounds, then
        /// yields every frame until the request is done. The week runs 0..604800, so a range past
        /// either end is clamped, and a second request fetches the wrapped part from the other end
        /// of the week. A failed request sets the failure flag and stops; the loaded flag is set
        /// only after all requests succeed.
        /// </summary>
        private IEnumerator LoadTrafficDataAsync(long lowerSimZuluSeconds, long upperSimZuluSeconds, bool append = false) {
            // Example: at sim second 603000 a first load asks for 599400..613800; this sends
            // 599400..604800, then 0..9000. At sim second 0 the range -3600..10800 becomes
            // 0..10800, then 601200..604800.
            bool doAppendUpper = upperSimZuluSeconds > 604800;
            bool doAppendLower = lowerSimZuluSeconds < 0;

            var sessionId = sessionAsset.SessionId;
            
            var jsonStr = new StringBuilder("{\"session_id\":\"");
            jsonStr.Append(sessionId+"\",\"low_end\":"+(doAppendLower? 0 : lowerSimZuluSeconds).ToString());
            jsonStr.Append(",\"high_end\":"+(doAppendUpper? 604800 : upperSimZuluSeconds).ToString());
            jsonStr.Append("}");

            var requestUrl = "https://ds.traffic-data.example/ds/api/v1/range";
            UnityWebRequest webRequest = UnityWebRequest.Post(requestUrl, jsonStr.ToString(), "application/json");
            var result = webRequest.SendWebRequest();
            // Yields one frame at a time so the game keeps running while the request is in flight.
            while (!webRequest.isDone) {
                yield return null;
            }
            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                // Any flights already in the list stay; only the flags change.
                isTrafficDataFailed = true;
                EventLogger.LogError("Traffic data could not be loaded, traffic will not be displayed.");
                yield break;
            }

            var resultBody = webRequest.downloadHandler.data;
            // The bytes are decoded with the platform default encoding before JSON parsing.
            var resultJsonStr = Encoding.Default.GetString(resultBody);
            // An append keeps the existing entries; a fresh load replaces the list object.
            if (append) {
                trafficFlights.AddRange(JsonConvert.DeserializeObject<List<TrafficFlightDB>>(resultJsonStr));
            } else {
                trafficFlights = JsonConvert.DeserializeObject<List<TrafficFlightDB>>(resultJsonStr);
            }

            // need to query twice because this is a range in the database
            if (doAppendUpper) {
                jsonStr = new StringBuilder("{\"session_id\":\"");
                jsonStr.Append(sessionId+"\",\"low_end\":"+(0.ToString()));
                jsonStr.Append(",\"high_end\":"+(upperSimZuluSeconds-604800).ToString());
                jsonStr.Append("}");

                requestUrl = "https://ds.traffic-data.example/ds/api/v1/range";
                webRequest = UnityWebRequest.Post(requestUrl, jsonStr.ToString(), "application/json");
                result = webRequest.SendWebRequest();
                while (!webRequest.isDone) {
                    yield return null;
                }
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    isTrafficDataFailed = true;
                    EventLogger.LogError("Traffic data could not be loaded (upper end past wrap), traffic will not be displayed.");
                    yield break;
                }

                resultBody = webRequest.downloadHandler.data;
                resultJsonStr = Encoding.Default.GetString(resultBody);
                trafficFlights.AddRange(JsonConvert.DeserializeObject<List<TrafficFlightDB>>(resultJsonStr));
            }

            if (doAppendLower) {
                jsonStr = new StringBuilder("{\"session_id\":\"");
                jsonStr.Append(sessionId+"\",\"low_end\":"+((604800+lowerSimZuluSeconds).ToString()));
                jsonStr.Append(",\"high_end\":"+604800.ToString());
                jsonStr.Append("}");

                requestUrl = "https://ds.traffic-data.example/ds/api/v1/range";
                webRequest = UnityWebRequest.Post(requestUrl, jsonStr.ToString(), "application/json");
                result = webRequest.SendWebRequest();
                while (!webRequest.isDone) {
                    yield return null;
                }
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    isTrafficDataFailed = true;
                    EventLogger.LogError("Traffic data could not be loaded (lower end past wrap), traffic will not be displayed.");
                    yield break;
                }

                resultBody = webRequest.downloadHandler.data;
                resultJsonStr = Encoding.Default.GetString(resultBody);
                trafficFlights.AddRange(JsonConvert.DeserializeObject<List<TrafficFlightDB>>(resultJsonStr));
            }

            if (commonData.PlayerData.playerAircraft != null) {
                // Drops any flight with the player's own callsign, so the player is not also
                // spawned as traffic.
                trafficFlights.RemoveAll(aFlight => aFlight.Callsign == commonData.PlayerData.playerAircraft.FlightPlan.planCallsign);
            }

            EventLogger.Log($"{(append ? "Appended" : "Loaded")} {trafficFlights.Count} flights for traffic");
            isTrafficDataLoaded = true;
            yield return null;
        }


        /// <summary>
        /// Keeps flights that touch the player's departure or destination airport, plus flights
        /// whose straight origin-to-destination line, projected to the local x/z plane, crosses or
        /// comes within 145000 units of the player's route line. Both player airports must exist in
        /// airportData.Airports; otherwise FirstOrDefault gives null and the coordinate transform
        /// reads from it.
        /// </summary>
        public List<TrafficFlightDB> FilterCrossingPlans()
        {
            var filteredTrafficFlights = new List<TrafficFlightDB>();

            var playerDepAirport = airportData.Airports.FirstOrDefault(anAirport => anAirport.icaoId == commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao);
            var playerArrAirport = airportData.Airports.FirstOrDefault(anAirport => anAirport.icaoId == commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);

            var p1Temp = TransformUtilities.TransformCoord(playerDepAirport.WorldCoord, commonData.PlayerData);
            var p1 = new Vector2(p1Temp.x, p1Temp.z);
            var p2Temp = TransformUtilities.TransformCoord(playerArrAirport.WorldCoord, commonData.PlayerData);
            var p2 = new Vector2(p2Temp.x, p2Temp.z);


            foreach (var trafficFlight in trafficFlights) {
                if (trafficFlight.OrigIcao == playerDepAirport.icaoId || trafficFlight.DestIcao == playerDepAirport.icaoId) {
                    filteredTrafficFlights.Add(trafficFlight);
                    continue;
                } else if (trafficFlight.OrigIcao == playerArrAirport.icaoId || trafficFlight.DestIcao == playerArrAirport.icaoId) {
                    filteredTrafficFlights.Add(trafficFlight);
                    continue;
                }

                var p3Temp = TransformUtilities.TransformCoord(new WorldCoordinate(trafficFlight.OrigLat, trafficFlight.OrigLon),
                                                commonData.PlayerData);
                var p3 = new Vector2(p3Temp.x, p3Temp.z);
                var p4Temp = TransformUtilities.TransformCoord(new WorldCoordinate(trafficFlight.DestLat, trafficFlight.DestLon),
                                                commonData.PlayerData);
                var p4 = new Vector2(p4Temp.x, p4Temp.z);

                // Both lines are reduced to x/z, so the crossing test is two-dimensional.
                if (MathUtilities.ReturnLinesIntersectOrClose(p1, p2, p3, p4, 145000f)) {
                    filteredTrafficFlights.Add(trafficFlight);
                }
            }

            // Dropping empty registrations here also keeps them out of the turnaround search and
            // the per-registration ground filter.
            return filteredTrafficFlights.FindAll(aPlan => !aPlan.Registration.IsNullOrEmpty());
        }

        /// <summary>
        /// A repeat of the current state does nothing. Any change, on or off, removes all AI
        /// aircraft and clears the queues through ResetTraffic.
        /// </summary>
        public void ToggleTrafficOnState(bool state) {
            if (isTrafficActive == state) return;
            isTrafficActive = state;
            ResetTraffic();
        }

        /// <summary>
        /// Nothing happens if the new cap equals the current one; otherwise traffic is reset and
        /// the new cap applied. density must be 1..10.
        /// </summary>
        public void OnTrafficGroundDensityChange(int density) {
            if (activeTrafficGroundDensityLimit==queueAllocationPerDensityBlockGround[density-1]) return;
            ResetTraffic();
            activeTrafficGroundDensityLimit = queueAllocationPerDensityBlockGround[density-1];
        }

        /// <summary>
        /// Same pattern for the departure cap.
        /// </summary>
        public void OnTrafficDepartureDensityChange(int density) {
            if (activeTrafficDepartureDensityLimit == queueAllocationPerDensityBlockDeparture[density-1]) return;
            ResetTraffic();
            activeTrafficDepartureDensityLimit = queueAllocationPerDensityBlockDeparture[density-1];
        }

        /// <summary>
        /// Same pattern for the arrival cap.
        /// </summary>
        public void OnTrafficArrivalDensityChange(int density) {
            if (activeTrafficArrivalDensityLimit==queueAllocationPerDensityBlockArrival[density-1]) return;
            ResetTraffic();
            activeTrafficArrivalDensityLimit = queueAllocationPerDensityBlockArrival[density-1];
        }

        /// <summary>
        /// Same pattern for the en-route cap.
        /// </summary>
        public void OnTrafficEnrouteDensityChange(int density) {
            if (activeTrafficEnrouteDensityLimit==queueAllocationPerDensityBlockEnroute[density-1]) return;
            ResetTraffic();
            activeTrafficEnrouteDensityLimit = queueAllocationPerDensityBlockEnroute[density-1];
        }

        /// <summary>
        /// Clears spawned traffic and queues but keeps the loaded schedule. It removes all AI
        /// aircraft, reopens player airports for their initial ground insert, clears every
        /// IgnoreFlight flag so all flights can be queued again, and rearms the first-cycle map
        /// updater start.
        /// </summary>
        private void ResetTraffic() {
            aiAircraftManager.RemoveAllAircraft();
            foreach(var anAirport in airportData.Airports.Where(anAirport => anAirport.isPlayerAirport).ToList()) {
                anAirport.isInitialTrafficInserted = false;
            }
            foreach(var aTrafficFlight in trafficFlights.Where(aFlight => aFlight.IgnoreFlight)) {
                aTrafficFlight.IgnoreFlight = false;
            }
            queuedTrafficFlightsGround.EmptyQueue();
            queuedTrafficFlightsDeparture.EmptyQueue();
            queuedTrafficFlightsArrivals.EmptyQueue();
            queuedTrafficFlightsEnroute.EmptyQueue();

            firstTrafficInjectionCycle = true;
        }

        /// <summary>
        /// For a new flight: resets as above, then discards the schedule and sets
        /// secondsOfLoadedData to -1, so the next LoadTrafficData makes a fresh, non-appending
        /// load. With both load flags false, UpdateTraffic waits until that load is done.
        /// </summary>
        private void ResetTrafficNewFlight() {
            ResetTraffic();

            isTrafficDataFailed = false;
            isTrafficDataLoaded = false;
            trafficFlights.Clear();
            secondsOfLoadedData = -1;
        }

        /// <summary>
        /// Ignores an id that is already queued; the priority is the current sim second, so
        /// requests leave in the order they came.
        /// </summary>
        private void AddToDepartureQueue(string id) {
            if (queuedTrafficFlightsDeparture.Exists(id)) return;
            queuedTrafficFlightsDeparture.Enqueue(id, commonData.PlayerData.simDayOfWeekNum*86400+commonData.PlayerData.simZuluSecondsOfDay);
        }

        /// <summary>
        /// Every subscription here has a matching removal in OnDisable. They must stay paired, or
        /// handlers would fire on a disabled component, or fire twice after it is re-enabled.
        /// </summary>
        private void OnEnable() {
            activeTrafficEnabledSetting.OnValueChanged += ToggleTrafficOnState;
            activeTrafficGroundDensitySetting.OnValueChanged += OnTrafficGroundDensityChange;
            activeTrafficDepartureDensitySetting.OnValueChanged += OnTrafficDepartureDensityChange;
            activeTrafficArrivalDensitySetting.OnValueChanged += OnTrafficArrivalDensityChange;
            activeTrafficEnrouteDensitySetting.OnValueChanged += OnTrafficEnrouteDensityChange;

            onInitializeTrafficDataFeeder.OnEvent += Initialize;
            onDepartTrafficAircraft.OnEvent += AddToDepartureQueue;
            onResetTraffic.OnEvent += ResetTrafficNewFlight;
        }

        private void OnDisable() {
            activeTrafficEnabledSetting.OnValueChanged -= ToggleTrafficOnState;
            activeTrafficGroundDensitySetting.OnValueChanged -= OnTrafficGroundDensityChange;
            activeTrafficDepartureDensitySetting.OnValueChanged -= OnTrafficDepartureDensityChange;
            activeTrafficArrivalDensitySetting.OnValueChanged -= OnTrafficArrivalDensityChange;
            activeTrafficEnrouteDensitySetting.OnValueChanged -= OnTrafficEnrouteDensityChange;

            onInitializeTrafficDataFeeder.OnEvent -= Initialize;
            onDepartTrafficAircraft.OnEvent -= AddToDepartureQueue;
            onResetTraffic.OnEvent -= ResetTrafficNewFlight;
        }

        private float nextUpdateTime = 0.0f;
        private float nextQueueProcessTime = 0.0f;
        /// <summary>
        /// Both timers start at 0, so the first frame runs UpdateTraffic and ProcessQueues
        /// together; after that each waits its own interval.
        /// </summary>
        private void Update() {
            if (Time.time >= nextUpdateTime)
            {
                UpdateTraffic();
                nextUpdateTime = Time.time + cycleTrafficUpdateSeconds;
            }

            if (Time.time >= nextQueueProcessTime)
            {
                ProcessQueues();
                nextQueueProcessTime = Time.time + cycleProcessQueueSeconds;
            }
        }

        private void UpdateTraffic() {
            if (!isInitialized) return;
            if (!isTrafficActive) return;
            
            // Nothing happens until a load has finished, either way.
            if (isTrafficDataLoaded || isTrafficDataFailed)
            {
                if (!trafficReadyForSpawning.Value) return;
                var zuluSimSecond = commonData.PlayerData.simDayOfWeekNum*86400+commonData.PlayerData.simZuluSecondsOfDay;
                if (isTrafficDataLoaded)
                {
                    // Runs the route filter once per finished load; the filtered list replaces the
                    // full one.
                    if (dataUpdateHasHappened) {
                        trafficFlights = FilterCrossingPlans();
                        EventLogger.Log($"Filtered {trafficFlights.Count} flights for traffic");

                        dataUpdateHasHappened = false;
                    }

                    EventLogger.Log("Ground traffic queue: Count: "+queuedTrafficFlightsGround.Count+" - active: "+aiAircraftManager.ActiveGroundAircraftCount+" - pending active: "+aiAircraftManager.insertTriedGround.Count+" - limt: "+activeTrafficGroundDensityLimit, false);
                    EventLogger.Log("Departure traffic queue: Count: "+queuedTrafficFlightsDeparture.Count+" - active: "+aiAircraftManager.ActiveGroundTaxiingAircraftCount+" - pending active: "+aiAircraftManager.insertTriedGround.Count+" - limt: "+activeTrafficDepartureDensityLimit, false);
                    EventLogger.Log("Arrival traffic queue: Count: "+queuedTrafficFlightsArrivals.Count+" - active: "+aiAircraftManager.ActiveAirbouneArrivalAircraftCount+" - pending active: "+aiAircraftManager.insertTriedArrival.Count+" - limt: "+activeTrafficArrivalDensityLimit, false);
                    EventLogger.Log("Enroute traffic queue: Count: "+queuedTrafficFlightsEnroute.Count+" - active: "+aiAircraftManager.ActiveAirbouneEnrouteAircraftCount+" - pending active: "+aiAircraftManager.insertTriedEnroute.Count+" - limt: "+activeTrafficEnrouteDensityLimit, false);

                    foreach (var anAirport in airportData.Airports)
                    {
                        if (anAirport.isPlayerAirport == false) {
                            continue;
                        }

                        anAirport.DistanceToPlayer = TransformUtilities.WorldCoordDistanceMilesFloat(commonData.PlayerData.PlayerWorldCoord, anAirport.WorldCoord);

                        // Ground traffic is requested inside 145 miles until the airport is
                        // locked. Inside 50 miles the request itself locks the airport once a
                        // flight is queued; inside 25 miles it is locked regardless. At 40 miles
                        // an airport that yields nothing is retried each cycle.
                        if (anAirport.DistanceToPlayer < 145 && !anAirport.isInitialTrafficInserted) {
                            RequestGroundAircraft(anAirport, anAirport.DistanceToPlayer < 50);
                            if (anAirport.DistanceToPlayer < 25) {
                                anAirport.isInitialTrafficInserted = true;
                            }
                        }

                        // Arrivals are requested for every player airport, whatever its distance.
                        RequestArrivalAircraft(anAirport);
                    }

                    RequestEnrouteAircraft();

                    for (int i = 0; i < aiAircraftManager.ActiveAircraft.Count; i++)
                        {
                            // Each spawned aircraft's distance from the player drives the forced
                            // parking updates, lights, removal from the sim and reinjection below.
                            var anAircraft = aiAircraftManager.ActiveAircraft[i];
                            var distance = TransformUtilities.WorldCoordDistanceMilesFloat(
                                anAircraft.WorldPosition.worldCoord, commonData.PlayerData.PlayerWorldCoord);

                            //update final parking position (2 attempts) 
                            if (!commonData.PlayerData.isOnGround){
				                        if (commonData.PlayerData.playerAircraft.AircraftStateFlags.isLandingPhase || commonData.PlayerData.playerAircraft.AircraftStateFlags.isOnApproach){
                                            if (distance < 10) {
                                                if (anAircraft.AILogicController.CurrentFlightState.Equals(FlightState.Parked) &&
                                                    !anAircraft.AircraftData.isArrival5UpdateDone) {
                                                    anAircraft.AircraftData.SetIsArrival5UpdateDone(true);
                                                    anAircraft.AircraftData.SetIsArrival10UpdateDone(true);
                                                    EventLogger.Log("Force update parked position at 5nm for "+anAircraft.FlightPlan.planCallsign, false);
                                                    if (anAircraft.AircraftData.InSim) {
                                                        anAircraft.AircraftData.TrafficInjector.UpdateAircraft(anAircraft.AircraftData.SimObjectId, anAircraft, true);
                                                    }
                                                }
                                            }
                                        }
                            }
				            if (!commonData.PlayerData.isOnGround){
				                        if (commonData.PlayerData.playerAircraft.AircraftStateFlags.isLandingPhase || commonData.PlayerData.playerAircraft.AircraftStateFlags.isOnApproach){
                                            if (distance < 10) {
                                                if (anAircraft.AILogicController.CurrentFlightState.Equals(FlightState.Parked) &&
                                                    !anAircraft.AircraftData.isArrival10UpdateDone) {
                                                    anAircraft.AircraftData.SetIsArrival10UpdateDone(true);
                                                    EventLogger.Log("Force update parked position at 10nm for "+anAircraft.FlightPlan.planCallsign, false);
                                                    if (anAircraft.AircraftData.InSim) {
                                                        anAircraft.AircraftData.TrafficInjector.UpdateAircraft(anAircraft.AircraftData.SimObjectId, anAircraft, true);
                                                    }
                                                }
                                            }
                                        }
                            }

                            // Lights go on once when an aircraft in the sim is airborne, and off
                            // once when it is parked on the ground; the stored flag stops repeated
                            // calls.
                            if (anAircraft.AircraftData.InSim) {
                                if (!anAircraft.AircraftData.IsOnGround) {
                                    if (!anAircraft.AircraftData.isPrimaryLightOn) {
                                        anAircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(anAircraft.AircraftData.SimObjectId, true);
                                        anAircraft.AircraftData.TrafficInjector.UpdateAircraftBeaconLights(anAircraft.AircraftData.SimObjectId, true);
                                        anAircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(anAircraft.AircraftData.SimObjectId, true);
                                        anAircraft.AircraftData.SetIsPrimaryLightOn(true);
                                    }
                                } else if (anAircraft.AILogicController.CurrentFlightState == FlightState.Parked &&
                                    anAircraft.AircraftData.isPrimaryLightOn) {
                                    anAircraft.AircraftData.TrafficInjector.UpdateAircraftNavLights(anAircraft.AircraftData.SimObjectId, false);
                                    anAircraft.AircraftData.TrafficInjector.UpdateAircraftBeaconLights(anAircraft.AircraftData.SimObjectId, false);
                                    anAircraft.AircraftData.TrafficInjector.UpdateAircraftStrobeLights(anAircraft.AircraftData.SimObjectId, false);
                                    anAircraft.AircraftData.SetIsPrimaryLightOn(false);
                                }
                            }

                            // Going out of range removes only the sim object, and the aircraft
                            // stays managed. The limits are 30 miles on the ground and 55 in the
                            // air.
                            if (distance > (anAircraft.AircraftData.IsOnGround ? 30 : 55) &&
                                anAircraft.AircraftData.InSim) {
                                aiAircraftManager.RemoveAircraftFromSim(anAircraft);
                            }

                            // Reinjection needs the aircraft 5 miles closer than the removal range
                            // (25 on the ground, 50 in the air), so one near the edge does not
                            // flip in and out each cycle. It also needs a connected server
                            // communicator and an aircraft that is not waiting for spawn or
                            // already injecting.
                            if ((distance < (anAircraft.AircraftData.IsOnGround ? 25 : 50)) && 
                                !anAircraft.AircraftData.InSim && !anAircraft.AircraftData.InjectingSim && Singleton<SimConnectServerCommunicator>.exists && 
                                Singleton<SimConnectServerCommunicator>.main.IsConnected && anAircraft.AILogicController != null && 
                                anAircraft.AILogicController.CurrentLogicState is not TrafficWaitingForSpawnState) {
                                anAircraft.AircraftData.TrafficInjector.TryInjectAircraftFromFeeder(anAircraft, null);
                            }

                            // Beyond 150 miles the aircraft is removed from the manager entirely,
                            // unless it is still waiting to spawn.
                            if (anAircraft.AILogicController.CurrentLogicState is not TrafficWaitingForSpawnState) {
                                if (distance > (anAircraft.AircraftData.IsOnGround ? 150 : 150)) {
                                    aiAircraftManager.RemoveAircraft(anAircraft);
                                }
                            }
                        }

                        // Aircraft are walked by departure time; this local lets only the earliest
                        // parked candidate get the next-departure log line.
                        var nextAircraft = true;
                        foreach (var anAircraftSorted in aiAircraftManager.ActiveAircraft.OrderBy(
                                     anAircraft => anAircraft.AircraftData.zuluDepartTimeSeconds)) {
                        //departure logic for parked AI
				            if (anAircraftSorted.AircraftData.IsOnGround && !anAircraftSorted.AircraftData.TrafficAtDestination) {
					            if(anAircraftSorted.AILogicController.CurrentFlightState.Equals(FlightState.Parked) &&
						            !queuedTrafficFlightsDeparture.Exists(anAircraftSorted.AircraftData.AIExternalId)) {
						            if (nextAircraft) {
						                var dif = TimeSpan.FromSeconds(anAircraftSorted.AircraftData.zuluDepartTimeSeconds-zuluSimSecond);
						                EventLogger.Log("Next "+anAircraftSorted.FlightPlan.planDepartureIcao+": "+anAircraftSorted.FlightPlan.planCallsign+" departs to "+
									    anAircraftSorted.FlightPlan.planDestinationIcao+" in "+
									    string.Format("{0:D2}h:{1:D2}m:{2:D2}s", dif.Hours, dif.Minutes, dif.Seconds), false);
						            }
						            nextAircraft = false;

						            // Within 20 minutes of departure at a player airport, the
						            // pushback tug is spawned once; its flag blocks repeats.
						            if (anAircraftSorted.AircraftData.zuluDepartTimeSeconds < zuluSimSecond + 20 * 60 && //spawned pushback tug early to avoid clipping
							            !anAircraftSorted.AILogicController.PushbackTugController.tugSpawnedFlag &&
							            anAircraftSorted.AircraftData.TrafficDepartureIsPlayerAirport)
						            anAircraftSorted.AILogicController.PushbackTugController.SpawnTug();

						            // Within 20 seconds of departure the aircraft id is queued
						            // with its departure time as priority; the Exists check above
						            // keeps it from being queued twice.
						            if (anAircraftSorted.AircraftData.zuluDepartTimeSeconds < zuluSimSecond + 20)
							            queuedTrafficFlightsDeparture.Enqueue(
								            anAircraftSorted.AircraftData.AIExternalId,
								            anAircraftSorted.AircraftData.zuluDepartTimeSeconds);
					            }
				            }
                            //Turnaround Traffic Logic - tells parked aircraft at destination to return as a new flight, continue if the parked aircraft has not been scheduled
                            if (anAircraftSorted.AircraftData.TrafficAtDestination && anAircraftSorted.AircraftData.IsOnGround && 
                                anAircraftSorted.AILogicController.CurrentFlightState == FlightState.Parked && !anAircraftSorted.AircraftData.TailNumber.IsNullOrEmpty())
                            {
                                // Turnaround: finds, in list order, the first flight with the same
                                // registration that leaves this airport more than 20 seconds from
                                // now for a different airport. An aircraft with no such flight
                                // stays parked.
                                var searchReg = anAircraftSorted.AircraftData.TailNumber;
                                var searchDest = anAircraftSorted.FlightPlan.planDestinationIcao;

                                TrafficFlightDB nextFlight = null;

                                foreach (var trafficFlight in trafficFlights)
                                {

                                    if (trafficFlight.Registration == searchReg && trafficFlight.OrigZuluSecs > zuluSimSecond + 20 &&
                                        trafficFlight.OrigIcao == searchDest && trafficFlight.OrigIcao != trafficFlight.DestIcao)
                                    {
                                        nextFlight = trafficFlight;
                                        break;
                                    }
                                }

                                // Reuses the parked aircraft for the next flight. It clears the
                                // at-destination flag, resets state, and rewrites the plan
                                // airports, player-airport flags, object name, callsign, flight
                                // number, cruise level, times and route points. It then returns
                                // the aircraft to Parked, so the departure logic above picks it up
                                // on a later cycle.
                                if (nextFlight != null && nextFlight.OrigIcao!=nextFlight.DestIcao) //ignore parked aircraft that do not have more scheduled flights or return to the same origin airport
                                {
                                    anAircraftSorted.AircraftData.SetTrafficAtDestination(false);
                                    anAircraftSorted.ResetAircraftState();
                                    anAircraftSorted.FlightPlan.planDepartureIcao = nextFlight.OrigIcao;
                                    anAircraftSorted.FlightPlan.planDestinationIcao = nextFlight.DestIcao;
                                    anAircraftSorted.AircraftData.SetTrafficDepartureIsPlayerAirport(
                                        anAircraftSorted.FlightPlan.planDepartureIcao == commonData.PlayerData.playerAircraft.FlightPlan
                                            .planDepartureIcao ||
                                        anAircraftSorted.FlightPlan.planDepartureIcao ==
                                        commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);
                                    anAircraftSorted.AircraftData.SetTrafficDestinationIsPlayerAirport(
                                        anAircraftSorted.FlightPlan.planDestinationIcao == commonData.PlayerData.playerAircraft.FlightPlan
                                            .planDepartureIcao ||
                                        anAircraftSorted.FlightPlan.planDestinationIcao ==
                                        commonData.PlayerData.playerAircraft.FlightPlan
                                            .planDestinationIcao);
                                    var goName = nextFlight.Type+"_"+nextFlight.Callsign+"_"+(nextFlight.OrigIcao)+"_"+(nextFlight.DestIcao);
                                    anAircraftSorted.gameObject.name = goName;

                                    anAircraftSorted.FlightPlan.planCallsign = nextFlight.Callsign;
                                    anAircraftSorted.AircraftData.SetCallsignIcao(string.IsNullOrEmpty(nextFlight.Operator) ? "" : nextFlight.Operator);

                                    // The flight number is the callsign after its three-letter
                                    // prefix: XYZ123 gives 123. This happens only when an operator
                                    // is known and the callsign is longer than three.
                                    if(!string.IsNullOrEmpty(nextFlight.Callsign) && nextFlight.Callsign.Length>3 && !string.IsNullOrEmpty(nextFlight.Operator))
                                    anAircraftSorted.AircraftData.SetFlightNumber(nextFlight.Callsign.Substring(3, nextFlight.Callsign.Length - 3));
                                    // The cruise level comes from the aircraft type table, given
                                    // the type and the scheduled cruise altitude.
                                    anAircraftSorted.FlightPlan.planCruiseLevelFeet =
                                        commonData.AircraftTypes.ReturnMaxAltbyIcao(nextFlight.Type, nextFlight.CruiseAlt).ToString();
                                    anAircraftSorted.AircraftData.SetZuluDepartTime(nextFlight.OrigZuluSecs);
                                    anAircraftSorted.AircraftData.SetZuluArrivalTime(nextFlight.DestZuluSecs);
                                    // A zero latitude or longitude is treated as absent, so the
                                    // previous value is kept.
                                    if (nextFlight.DestLat!=0 && nextFlight.DestLon!=0) {
                                        anAircraftSorted.FlightPlan.TrafficDestinationParkPosition = new WorldCoordinate(nextFlight.DestLat, nextFlight.DestLon);
                                    }
                                    if (nextFlight.TOCLat!=0 && nextFlight.TOCLon!=0) {
                                        anAircraftSorted.FlightPlan.TrafficTOCPosition = new WorldCoordinate(nextFlight.TOCLat, nextFlight.TOCLon);
                                    }
                                    if (nextFlight.TODLat!=0 && nextFlight.TODLon!=0) {
                                        anAircraftSorted.FlightPlan.TrafficTODPosition = new WorldCoordinate(nextFlight.TODLat, nextFlight.TODLon);
                                    }
                                    // With no operator the tail number is the spoken callsign;
                                    // otherwise the airline table's callsign for the operator is
                                    // used.
                                    if (string.IsNullOrEmpty(anAircraftSorted.AircraftData.CallsignIcao)) {
                                        anAircraftSorted.AircraftData.SetCallsign(anAircraftSorted.AircraftData.TailNumber, commonData.CustomUserDataAsset);
                                    } else {
                                        anAircraftSorted.AircraftData.SetCallsign(
                                            commonData.AirlineCodes.ReturnTrafficCallsignByIcao(
                                                anAircraftSorted.AircraftData.CallsignIcao, commonData.PlayerData), commonData.CustomUserDataAsset);
                                    }

                                    anAircraftSorted.AircraftStateFlags.hasFlightPlan = true;
                                    anAircraftSorted.AILogicController.PushFlightState(FlightState.Parked);
                                    
                                    var dif = TimeSpan.FromSeconds(anAircraftSorted.AircraftData.zuluDepartTimeSeconds-zuluSimSecond);
						            EventLogger.Log("Turnaround: "+anAircraftSorted.AircraftData.CallsignIcao+" departs to "+anAircraftSorted.FlightPlan.planDestinationIcao+
						                    " in "+string.Format("{0:D2}h:{1:D2}m:{2:D2}s", dif.Hours, dif.Minutes, dif.Seconds), false);
                                }
                            }
                        }

                    // Once sim time comes within one hour of the end of the loaded data, the next
                    // window is fetched. The flag makes the next cycle run the route filter again
                    // on the grown list.
                    // After sim time wraps to the start of the week, the loaded end is moved onto
                    // the same timeline.
                    if (secondsOfLoadedData > 604800 && secondsOfLoadedData - 86400 > zuluSimSecond) secondsOfLoadedData -= 604800;
                    // Example: loaded end 46800 and sim time 43300 give 43200 < 43300, so the next
                    // hour, 46800..50400, is requested.
                    if (secondsOfLoadedData-3600<zuluSimSecond) {
                        LoadTrafficData();
                        dataUpdateHasHappened = true;
                    }
                }

                // The failure is reported to the user once; traffic stays off for this flight.
                if (isTrafficDataFailed && !shownTrafficErrorMessage)
                {
                    commonData.OnDisplayError?.Invoke("Traffic data failed to load and will not be displayed for this flight.", false);
                    shownTrafficErrorMessage = true;
                }

                // Either outcome lets the loading state finish, so a failed load does not hold it
                // up.
                if (isTrafficDataLoaded || isTrafficDataFailed)
                {
                    commonData.TrafficLoadingComplete.SetValue(true);
                }

                if (firstTrafficInjectionCycle)
                {
                    firstTrafficInjectionCycle = false;
                    aiAircraftManager.StartMapServerUpdater();
                }
            }
        }

        /// <summary>
        /// Injects at most one aircraft per queue per call. Departures are limited by the taxiing
        /// count. The other three queues compare active plus pending inserts against their caps, so
        /// aircraft still being inserted count toward the cap.
        /// </summary>
        private void ProcessQueues() {
            if (queuedTrafficFlightsDeparture.Count > 0 && aiAircraftManager.ActiveGroundTaxiingAircraftCount < activeTrafficDepartureDensityLimit) {
                //dequeue flight that is in departure window
                var flightId = queuedTrafficFlightsDeparture.Dequeue();
                // A dequeued id whose aircraft is gone, or is no longer in its parked logic state,
                // is dropped without being requeued.
                var anAircraft = aiAircraftManager.GetAircraftByExternalId(flightId);
                if (anAircraft != null && anAircraft.AILogicController != null && anAircraft.AILogicController.CurrentLogicState is TrafficParkedState)
                {
                    aiAircraftManager.OnDepartAircraft(flightId, true);
                }
            }

            if (queuedTrafficFlightsGround.Count > 0 && aiAircraftManager.ActiveGroundAircraftCount + aiAircraftManager.insertTriedGround.Count < activeTrafficGroundDensityLimit) {
                //dequeue earliest flight
                var flightData = queuedTrafficFlightsGround.Dequeue();
                
                // The stored flight, livery, progress and placement flags are passed unchanged to
                // the manager; the lowest priority, meaning the earliest time, comes out first.
                aiAircraftManager.OnInjectAircraftFromTrafficFlight(flightData.TrafficFlight, flightData.Livery, flightData.TimeElapsedPercent, flightData.IsAtDestination, 
                    flightData.IsParked, flightData.IsDeparting);
            }

            if (queuedTrafficFlightsArrivals.Count > 0 && aiAircraftManager.ActiveAirbouneArrivalAircraftCount + aiAircraftManager.insertTriedArrival.Count < activeTrafficArrivalDensityLimit) {
                //dequeue flight closest to player
                var flightData = queuedTrafficFlightsArrivals.Dequeue();

                // The nearest waiting arrival is injected, using the distance priority refreshed
                // by RequestArrivalAircraft.
                aiAircraftManager.OnInjectAircraftFromTrafficFlight(flightData.TrafficFlight, flightData.Livery, flightData.TimeElapsedPercent, flightData.IsAtDestination, 
                    flightData.IsParked, flightData.IsDeparting);
            }

            if (queuedTrafficFlightsEnroute.Count > 0 && aiAircraftManager.ActiveAirbouneEnrouteAircraftCount + aiAircraftManager.insertTriedEnroute.Count < activeTrafficEnrouteDensityLimit) {
                //dequeue flight closest to player
                var flightData = queuedTrafficFlightsEnroute.Dequeue();

                // The nearest waiting en-route flight is injected under its own cap, independent
                // of the arrival cap.
                aiAircraftManager.OnInjectAircraftFromTrafficFlight(flightData.TrafficFlight, flightData.Livery, flightData.TimeElapsedPercent, flightData.IsAtDestination, 
                    flightData.IsParked, flightData.IsDeparting);
            }
        }
    }
}
