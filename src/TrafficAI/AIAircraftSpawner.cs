/*
 * Holds AI aircraft that are waiting to enter traffic and admits them one at a time.
 * CreateTrafficSpawnIntent buffers an aircraft with its spline and route position and places it on
 * the route. Update then runs SpawnCheck on one buffered entry per timed tick, after re-sorting
 * the buffer nearest-to-player first whenever the rotating index is back at zero. SpawnCheck
 * either moves the aircraft into the manager's active list, leaves it queued for a later pass, or
 * deletes it when its data is unusable. Success and removal both drop the aircraft's external id
 * from the manager's insert-tried sets.
 */
using System.Collections.Generic;
using UnityEngine;
using Pathing;
using static FlightController;
using static TransformUtilities;
using System;

namespace TrafficAI
{
    public class AIAircraftSpawner : MonoBehaviour
    {

        [SerializeField] private AIAircraftManager aircraftManager;
        [SerializeField] private CommonData commonData;

        /// <summary>
        /// One pending spawn request: the aircraft, the spline it will follow, and the route
        /// position that is passed to PositionAircraftAtPercentage.
        /// </summary>
        public struct AircraftSpawnData
        {
            public Aircraft aircraft;
            public FlightSpline flightSpline;
            public double routePercent;
            /// <summary>
            /// Recomputed in miles on every read from the aircraft's and the player's current world
            /// coordinates, so the sort in Update reads it afresh for each comparison.
            /// </summary>
            public float DistanceToPlayer => TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, aircraft.CommonData.PlayerData.PlayerWorldCoord) ;

            public AircraftSpawnData(Aircraft aircraft, FlightSpline flightSpline, double routePercent)
            {
                this.aircraft = aircraft;
                this.flightSpline = flightSpline;
                this.routePercent = routePercent;
            }
        }

        private const float checkTimeInFuture = 200f;

        /// <summary>
        /// Seconds between spawn checks. Update resets it to the 2 s maximum on each tick, and
        /// SpawnCheck drops it to 0.5 s after a rejection so that queued aircraft are retried
        /// sooner.
        /// </summary>
        private float dutyCycleInterval = dutyCycleIntervalMax;
        /// <summary>
        /// Time.time of the last tick; Start seeds it.
        /// </summary>
        private float dutyCycleTimer;
        private const float dutyCycleIntervalMin = 0.50f;
        private const float dutyCycleIntervalMax = 2.0f;

        private List<AircraftSpawnData> aircraftSpawnIntentBuffer = new List<AircraftSpawnData>();
        /// <summary>
        /// Buffer index of the entry SpawnCheck examines next. It advances after each rejection and
        /// returns to zero on success or when it runs past the end.
        /// </summary>
        private int rotatingQueryIndex = 0;

        /// <summary>
        /// The aircraft is positioned at once but not activated; it stays buffered until SpawnCheck
        /// admits or deletes it.
        /// </summary>
        public void CreateTrafficSpawnIntent(AircraftSpawnData spawnIntent)
        {
            FlightPlan fp = spawnIntent.aircraft.FlightPlan;

            EventLogger.Log($"Traffic Spawner: Aircraft ({fp.planCallsign}) spawn intention created. Awaiting approval...");

            aircraftSpawnIntentBuffer.Add(spawnIntent);

            PositionAircraftAtPercentage(spawnIntent.aircraft, spawnIntent.flightSpline, spawnIntent.routePercent);
        }

        public void RemoveTrafficSpawnIntent(Aircraft aircraft)
        {
            // Find returns a default struct when nothing matches, so a null aircraft means there
            // was no pending intent.
            AircraftSpawnData data = aircraftSpawnIntentBuffer.Find(x => x.aircraft == aircraft);

            if(data.aircraft == null)
            {
                return;
            }

            EventLogger.Log($"Traffic Spawner: Aircraft ({data.aircraft.FlightPlan.planCallsign}) spawn intention removed.");

            if (data.aircraft.AircraftData.IsEnrouteTraffic)
            {
                aircraftManager.insertTriedEnroute.Remove(data.aircraft.AircraftData.AIExternalId);
            }
            else
            {
                aircraftManager.insertTriedArrival.Remove(data.aircraft.AircraftData.AIExternalId);
            }

            aircraftSpawnIntentBuffer.Remove(data);
            // The spline is cleared but the aircraft object stays alive, whereas
            // RemoveAllTrafficSpawnIntent destroys each aircraft.
            data.flightSpline.Clear();
        }

        public void RemoveAllTrafficSpawnIntent()
        {
            for (int i = 0; i < aircraftSpawnIntentBuffer.Count; i++)
            {
                aircraftSpawnIntentBuffer[i].flightSpline.Clear();
                Destroy(aircraftSpawnIntentBuffer[i].aircraft.gameObject);
            }
            aircraftSpawnIntentBuffer.Clear();
        }

        /// <summary>
        /// Examines only the entry at rotatingQueryIndex; Update ensures the buffer is non-empty
        /// and the index is in range. Bad data (a non-player with no logic controller, a missing or
        /// unknown airport, 10 miles or less left on the spline) marks the aircraft for deletion,
        /// while player distance or nearby traffic only defers it.
        /// </summary>
        private void SpawnCheck()
        {
            bool canSpawn = true;
            AircraftSpawnData data = aircraftSpawnIntentBuffer[rotatingQueryIndex];
            Aircraft aircraft = data.aircraft;

            // data is a copy of the buffered struct, so the refreshed value serves this check only
            // and is recomputed on the next one.
            data.routePercent = aircraftManager.CalculateRoutePercent(aircraft);
            PositionAircraftAtPercentage(aircraft, data.flightSpline, data.routePercent);

            Aircraft aircraftToDelete = null;

            if (!aircraft.HasLogicController && !aircraft.IsPlayer)
            {
                aircraftToDelete = aircraft;
                canSpawn = false;
            }

            string depID = aircraft.FlightPlan.planDepartureIcao;
            string destID = aircraft.FlightPlan.planDestinationIcao;

            // Each later test is gated on canSpawn, so only the first failing reason applies, and
            // the dictionary lookups never receive an empty code.
            if (canSpawn == true && string.IsNullOrEmpty(depID))
            {
                aircraftToDelete = aircraft;
                canSpawn = false;
            }

            if (canSpawn == true && string.IsNullOrEmpty(destID))
            {
                aircraftToDelete = aircraft;
                canSpawn = false;
            }

            if (canSpawn == true && !commonData.AirportData.AirportsByIcao.ContainsKey(depID))
            {
                aircraftToDelete = aircraft;
                canSpawn = false;
            }

            if (canSpawn == true && !commonData.AirportData.AirportsByIcao.ContainsKey(destID))
            {
                aircraftToDelete = aircraft;
                canSpawn = false;
            }

            if (canSpawn == true)
            {
                float playerProximityDistance = aircraftManager.AircraftDistanceToPlayerMilesFloat(aircraft);

                // Example: at 150 miles, or at 5 miles with the player airborne, the aircraft
                // stays queued; at 5 miles with the player on the ground it goes on to the next
                // test.
                if (playerProximityDistance > 145f)
                {
                    canSpawn = false;
                }
                else if (playerProximityDistance < 10f && (!aircraft.CommonData.PlayerData.isOnGround))
                {
                    canSpawn = false;
                }
            }

            if (canSpawn == true)
            {
                // This is the distance along the spline from the current position to its end. With
                // 10 miles or less remaining, the aircraft is deleted rather than deferred.
                canSpawn = data.flightSpline.EvaluateDistanceInMiles((float)data.routePercent, 1) > 10f;

                if (canSpawn == false)
                {
                    aircraftToDelete = aircraft;
                }
            }

            if (canSpawn == true)
            {
                // Any airborne traffic within 8 miles defers the spawn without deleting the
                // aircraft.
                canSpawn = aircraftManager.CountInAirTrafficWithinRange(aircraft, 8f) == 0;
            }

            if(!canSpawn)
            {
                // After any rejection the next tick comes 0.5 s later instead of 2 s.
                dutyCycleInterval = dutyCycleIntervalMin;
            }

            if (canSpawn == true)
            {
                aircraft.AILogicController.UpdateFlightSpline(FlightSplineGenerator.GenerateFlightSpline(aircraft, TaxiDirection.Incoming, false));
                PositionAircraftAtPercentage(aircraft, data.flightSpline, data.routePercent, true);                
                aircraft.AILogicController.PushFlightState(FlightState.Flight);
                aircraftManager.AddAircraftToActiveList(aircraft);

                if(aircraft.AircraftData.IsEnrouteTraffic)
                {
                    aircraftManager.insertTriedEnroute.Remove(aircraft.AircraftData.AIExternalId);
                }
                else
                {
                    aircraftManager.insertTriedArrival.Remove(aircraft.AircraftData.AIExternalId);
                }

                RemoveTrafficSpawnIntent(aircraft);
                // Back to zero so that the next tick re-sorts the now smaller buffer before
                // checking.
                rotatingQueryIndex = 0;
            }
            else
            {
                // This can run past the end; Update wraps it to zero before the next check.
                rotatingQueryIndex++;
            }

            // Uses Unity's implicit bool conversion, which is true when the reference is set and
            // the object is not destroyed.
            if (aircraftToDelete)
            {
                if (aircraft.AircraftData.IsEnrouteTraffic)
                {
                    aircraftManager.insertTriedEnroute.Remove(aircraft.AircraftData.AIExternalId);
                }
                else
                {
                    aircraftManager.insertTriedArrival.Remove(aircraft.AircraftData.AIExternalId);
                }

                aircraftManager.RemoveAircraft(aircraft, true);
                EventLogger.Log("Traffic Spawner: Aircraft deleted due to improper data. Cleaning up the spawn intent buffer.");
            }
        }

        private void Update()
        {
            // Only one entry is checked per interval, so a buffer of n entries needs at least n
            // ticks for a full pass.
            if (Time.time - dutyCycleTimer < dutyCycleInterval)
            {
                return;
            }

            dutyCycleTimer = Time.time;
            dutyCycleInterval = dutyCycleIntervalMax;

            if (aircraftSpawnIntentBuffer.Count == 0)
            {
                return;
            }

            if(rotatingQueryIndex >= aircraftSpawnIntentBuffer.Count)
            {
                rotatingQueryIndex = 0;
            }

            if(rotatingQueryIndex == 0)
            {
                // Sorting only at index zero keeps the order fixed during a pass, so each
                // increment visits the next entry, nearest to the player first.
                aircraftSpawnIntentBuffer.Sort((x, y) => x.DistanceToPlayer.CompareTo(y.DistanceToPlayer));
            }

            SpawnCheck();
        }

        private void Start()
        {
            // Seeds the timer so that the first check runs one full interval after start.
            dutyCycleTimer = Time.time;
        }
    }
}
