/*
 * Tracks, per runway path, which aircraft are taking off or landing, which are physically on the
 * runway surface and what wake turbulence they left, so other code can ask whether a runway is
 * blocked or under wake, by path or by either end's identifier. SyncAirport must run first: it
 * creates one entry per runway path in all four dictionaries, and every lookup and add only
 * touches paths found there. Every two seconds Update moves grounded takeoff/landing aircraft into
 * the on-runway lists, drops them once they leave the runway's width, and prunes the
 * takeoff/landing lists as each phase ends. Timed wakes expire lazily when queried, while the last
 * wake designation steps down every three minutes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class AirportRunwayController : MonoBehaviour, IAirportController
{
    /// <summary>
    /// Seconds between runway occupancy passes in Update; the wake downgrade check runs on every
    /// frame regardless of this gate.
    /// </summary>
    private const float runwayCheckInterval = 2.0f;
    private float checkStartTime;

    /// <summary>
    /// Aircraft seen inside a runway's bounds since joining an on-runway list; one set shared by
    /// all paths, so an aircraft is dropped only after it has been inside and then left.
    /// </summary>
    private HashSet<Aircraft>                                     aircraftWithinRunwayFlag     = new HashSet<Aircraft>();
    /// <summary>
    /// Aircraft announced for takeoff or landing on each path, kept until Update decides the phase
    /// is over.
    /// </summary>
    private Dictionary<Pathing.RunwayPath, List<Aircraft>>        aircraftTakeoffLandingRunways = new Dictionary<Pathing.RunwayPath, List<Aircraft>>();
    /// <summary>
    /// Aircraft counted as physically on each runway, fed from the takeoff/landing lists in Update
    /// or by AddAircraftOnRunwayById.
    /// </summary>
    private Dictionary<Pathing.RunwayPath, List<Aircraft>>        aircraftOnRunway             = new Dictionary<Pathing.RunwayPath, List<Aircraft>>();
    private Dictionary<Pathing.RunwayPath, WakeTurbulence>        wakeOnRunways                = new Dictionary<Pathing.RunwayPath, WakeTurbulence>();
    /// <summary>
    /// Most recent wake designation per path; it outlives the timed wake and only changes through
    /// new wakes or the downgrade timer in Update.
    /// </summary>
    private Dictionary<Pathing.RunwayPath, AircraftData.WakeDesignation> lastWakeOnRunway      = new Dictionary<Pathing.RunwayPath, AircraftData.WakeDesignation>();

    private const float wakeDowngradeInterval = 180f;
    private float wakeDowngradeStartTime;

    /// <summary>
    /// Timed wake flag for one runway path, cleared lazily when queried after its duration has
    /// passed.
    /// </summary>
    [Serializable] private class WakeTurbulence
    {
        private bool  hasWake;
        private float wakeStartTime;
        private float wakeDuration;

        /// <summary>
        /// Restarts the timer, so a new wake replaces the remaining time of an older one rather
        /// than adding to it.
        /// </summary>
        public void SetWakeTurbulence(float wakeDuration)
        {
            wakeStartTime      = Time.time;
            this.wakeDuration  = wakeDuration;
            hasWake            = true;
        }

        public bool ReturnHasWake()
        {
            if (!hasWake) return false;
            // Example: set with 60 at Time.time 100; a query at 150 returns true, one at 161
            // clears the flag, and every later query returns false until the next
            // SetWakeTurbulence.
            hasWake = Time.time - wakeStartTime < wakeDuration;
            return hasWake;
        }
    }

    // ── IAirportController ────────────────────────────────────────────────────

    public void SyncAirport(Airport airport, AirportInstance airportInstance)
    {
        // Every path starts with empty lists, no active wake and a Light last-wake designation;
        // Dictionary.Add throws if the same path is synced twice.
        foreach (Pathing.RunwayPath path in airport.airportInstance.Pathing.RunwayPaths)
        {
            aircraftTakeoffLandingRunways.Add(path, new List<Aircraft>());
            aircraftOnRunway.Add(path, new List<Aircraft>());
            wakeOnRunways.Add(path, new WakeTurbulence());
            lastWakeOnRunway.Add(path, AircraftData.WakeDesignation.Light);
        }
    }

    // ── Public API ────────────────────────────────────────────────────────────

    public bool ReturnRunwayBlockedForCrossing(string id, Aircraft excludeFromSearch = null)
    {
        // Blocked when any aircraft other than the excluded one is taking off or landing in either
        // direction, or sits within the bounds without a line-up-and-wait instruction; aircraft
        // lined up and waiting do not block a crossing.
        if (ReturnHasAircraftTakingOffOrLanding(id, excludeFromSearch) != null) return true;
        if (ReturnAircraftWithinRunwayBoundsTakeoffLanding(id, excludeFromSearch) > 0) return true;
        return false;
    }

    /// <summary>
    /// Returns the first listed aircraft other than excludeFromSearch, on the first matching path
    /// in dictionary order, or null when there is none.
    /// </summary>
    public Aircraft ReturnHasAircraftTakingOffOrLanding(string runwayId, Aircraft excludeFromSearch = null)
    {
        foreach (Pathing.RunwayPath path in aircraftTakeoffLandingRunways.Keys)
        {
            bool match = false;
            if (path.IdentifierStart == runwayId) match = true;
            if (path.IdentifierEnd   == runwayId) match = true;
            if (match)
            {
                foreach (Aircraft aircraft in aircraftTakeoffLandingRunways[path])
                    if (excludeFromSearch == null || aircraft != excludeFromSearch)
                        return aircraft;
            }
        }
        return null;
    }

    /// <summary>
    /// True when another takeoff/landing aircraft on this runway is heading away from aircraftA or
    /// is abeam of it, judged by the dot product of that aircraft's heading vector with the vector
    /// from aircraftA to it.
    /// </summary>
    public bool ReturnRunwayHasAircraftTakeoffLandingsQueryDirection(string runwayId, Aircraft aircraftA)
    {
        // Unity's bool conversion treats a destroyed aircraft like null, so either case returns
        // false.
        if (!aircraftA) return false;

        foreach (Pathing.RunwayPath path in aircraftTakeoffLandingRunways.Keys)
        {
            bool match = false;
            if (path.IdentifierStart == runwayId) match = true;
            if (path.IdentifierEnd   == runwayId) match = true;
            if (!match) continue;

            foreach (Aircraft aircraft in aircraftTakeoffLandingRunways[path])
            {
                if (!aircraft || aircraft == aircraftA) continue;

                Vector3 rwayDir   = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
                Vector3 aircraftDir = (aircraft.transform.position - aircraftA.transform.position).normalized;
                // Example: an aircraft due north of aircraftA and heading north gives a dot of 1
                // and returns true; heading south gives -1 and is skipped.
                if (Vector3.Dot(rwayDir, aircraftDir) >= 0) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes the aircraft from every path's lists and from the bounds flag, so it no longer
    /// counts in any runway query.
    /// </summary>
    public void CleanupOnAircraftRemoval(Aircraft aircraft)
    {
        foreach (Pathing.RunwayPath path in aircraftTakeoffLandingRunways.Keys.ToList())
            if (aircraftTakeoffLandingRunways[path].Contains(aircraft))
                aircraftTakeoffLandingRunways[path].Remove(aircraft);

        foreach (Pathing.RunwayPath path in aircraftOnRunway.Keys.ToList())
            if (aircraftOnRunway[path].Contains(aircraft))
                aircraftOnRunway[path].Remove(aircraft);

        aircraftWithinRunwayFlag.Remove(aircraft);
    }

    /// <summary>
    /// Adds the aircraft to the first path with either end matching runwayId; a duplicate or an
    /// unknown identifier changes nothing.
    /// </summary>
    public void AddAircraftToTakeoffLandings(string runwayId, Aircraft aircraft)
    {
        foreach (Pathing.RunwayPath path in aircraftTakeoffLandingRunways.Keys)
        {
            bool match = false;
            if (path.IdentifierStart == runwayId) match = true;
            if (path.IdentifierEnd   == runwayId) match = true;
            if (!match) continue;

            if (aircraftTakeoffLandingRunways[path].Contains(aircraft)) return;
            aircraftTakeoffLandingRunways[path].Add(aircraft);
            Debug.Log("ADDED AIRCRAFT RUN TAKEOFF LANDING " + aircraft.name);
            return;
        }
    }

    /// <summary>
    /// Counts aircraft on the runway that have no line-up-and-wait instruction; together with the
    /// line-up-and-wait count it splits the same set.
    /// </summary>
    public int ReturnAircraftWithinRunwayBoundsTakeoffLanding(string runwayId, Aircraft excludeAircraft)
    {
        return ReturnAllAircraftOnRunwayById(runwayId, excludeAircraft).FindAll(x => !x.AircraftStateFlags.lineupAndWaitInstruction).Count;
    }

    public int ReturnAircraftWithinRunwayBoundsLineupAndWait(string runwayId, Aircraft excludeAircraft)
    {
        return ReturnAllAircraftOnRunwayById(runwayId, excludeAircraft).FindAll(x => x.AircraftStateFlags.lineupAndWaitInstruction).Count;
    }

    private List<Aircraft> ReturnAllAircraftOnRunwayById(string runwayId, Aircraft excludeAircraft)
    {
        List<Aircraft> aircraft = new List<Aircraft>();
        foreach (Pathing.RunwayPath path in aircraftOnRunway.Keys)
        {
            if (path.IdentifierStart != runwayId && path.IdentifierEnd != runwayId) continue;
            // When the excluded aircraft is this path's only occupant, returns what has been
            // gathered so far without checking later matching paths.
            if (aircraftOnRunway[path].Count == 1 && aircraftOnRunway[path][0] == excludeAircraft) return aircraft;
            foreach (Aircraft ac in aircraftOnRunway[path])
                if (!excludeAircraft || ac != excludeAircraft)
                    aircraft.Add(ac);
        }
        return aircraft;
    }

    public void AddAircraftOnRunwayById(string runwayId, Aircraft aircraft)
    {
        foreach (Pathing.RunwayPath path in aircraftOnRunway.Keys)
        {
            bool match = false;
            if (path.IdentifierStart == runwayId) match = true;
            if (path.IdentifierEnd   == runwayId) match = true;
            if (!match) continue;
            if (aircraftOnRunway[path].Contains(aircraft)) return;
            aircraftOnRunway[path].Add(aircraft);
            return;
        }
    }

    /// <summary>
    /// An unknown path reports no wake; querying a known path also clears its wake once it has
    /// expired.
    /// </summary>
    public bool ReturnWakeOnRunwayByPath(Pathing.RunwayPath path)
    {
        if (!wakeOnRunways.ContainsKey(path)) return false;
        return wakeOnRunways[path].ReturnHasWake();
    }

    /// <summary>
    /// Only the first path matching either end is consulted.
    /// </summary>
    public bool ReturnWakeOnRunwayById(string runwayId)
    {
        foreach (Pathing.RunwayPath path in wakeOnRunways.Keys)
        {
            if (path.IdentifierStart == runwayId) return wakeOnRunways[path].ReturnHasWake();
            if (path.IdentifierEnd   == runwayId) return wakeOnRunways[path].ReturnHasWake();
        }
        return false;
    }

    public AircraftData.WakeDesignation ReturnLastWakeOnRunwayById(string runwayId)
    {
        foreach (Pathing.RunwayPath path in lastWakeOnRunway.Keys)
        {
            if (path.IdentifierStart == runwayId) return lastWakeOnRunway[path];
            if (path.IdentifierEnd   == runwayId) return lastWakeOnRunway[path];
        }
        // Light is the answer for an identifier that matches no synced path.
        return AircraftData.WakeDesignation.Light;
    }

    public void AddWakeToRunwayByPath(Pathing.RunwayPath path, float wakeDuration, AircraftData.WakeDesignation wakeDesignation)
    {
        // A path not created by SyncAirport is ignored, so its wake is dropped.
        if (!wakeOnRunways.ContainsKey(path)) return;
        wakeOnRunways[path].SetWakeTurbulence(wakeDuration);
        lastWakeOnRunway[path] = wakeDesignation;
    }

    public void AddWakeToRunwayById(string runwayId, float wakeDuration, AircraftData.WakeDesignation wakeDesignation)
    {
        foreach (Pathing.RunwayPath path in wakeOnRunways.Keys)
        {
            bool match = false;
            if (path.IdentifierStart == runwayId) match = true;
            if (path.IdentifierEnd   == runwayId) match = true;
            if (!match) continue;
            wakeOnRunways[path].SetWakeTurbulence(wakeDuration);
            lastWakeOnRunway[path] = wakeDesignation;
            return;
        }
    }

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Start()
    {
        // Both timers start here, so the first occupancy pass comes after two seconds and the
        // first downgrade after three minutes.
        checkStartTime        = Time.time;
        wakeDowngradeStartTime = Time.time;
    }

    private void Update()
    {
        // Wake downgrade timer
        if (Time.time - wakeDowngradeStartTime > wakeDowngradeInterval)
        {
            // Steps each path down by one in the enum's numeric order; a value at or below zero is
            // set to Light. Example: a value of 2 becomes 1 after 180 s and 0 after 360 s.
            foreach (Pathing.RunwayPath path in lastWakeOnRunway.Keys.ToList())
            {
                if (lastWakeOnRunway[path] > 0)
                    lastWakeOnRunway[path]--;
                else
                    lastWakeOnRunway[path] = AircraftData.WakeDesignation.Light;
            }
            wakeDowngradeStartTime = Time.time;
        }

        if (Time.time - checkStartTime < runwayCheckInterval) return;
        checkStartTime = Time.time;

        // Move takeoff/landing aircraft that are on the ground onto the runway list
        foreach (Pathing.RunwayPath path in aircraftTakeoffLandingRunways.Keys)
        {
            // Grounded aircraft go into the same path's on-runway list, which relies on
            // SyncAirport creating matching keys in both dictionaries; a landing aircraft that
            // touches down is added here before the cleanup below drops it from the
            // takeoff/landing list.
            for (int i = 0; i < aircraftTakeoffLandingRunways[path].Count; i++)
            {
                Aircraft aircraft = aircraftTakeoffLandingRunways[path][i];
                if (aircraft == null) continue;
                if (!aircraft.AircraftData.IsOnGround) continue;
                if (aircraftOnRunway[path].Contains(aircraft)) continue;
                aircraftOnRunway[path].Add(aircraft);
            }
        }

        // Remove aircraft that have left the runway
        foreach (Pathing.RunwayPath path in aircraftOnRunway.Keys)
        {
            if (aircraftOnRunway[path].Count == 0) continue;

            // Destroyed aircraft are removed first; the backward loop keeps RemoveAt from shifting
            // entries not yet visited.
            for (int i = aircraftOnRunway[path].Count - 1; i >= 0; i--)
                if (aircraftOnRunway[path][i] == null)
                    aircraftOnRunway[path].RemoveAt(i);

            for (int i = aircraftOnRunway[path].Count - 1; i >= 0; i--)
            {
                Aircraft aircraft = aircraftOnRunway[path][i];
                if (aircraft == null) continue;

                // The aircraft's ground position, with height set to 0, is compared with its
                // nearest point on the centreline from the start end to the far end, using the
                // runway width.
                Vector3[] positions  = path.ReturnStartEndPoints(path.IdentifierStart, true);
                Vector3   posStart   = positions[0];
                Vector3   posEnd     = positions[1];
                Vector3   posAircraft = aircraft.transform.position.ReturnWith(null, 0f, null);
                float     widthFeet  = path.WidthFeet;
                Vector3   posAlongPath = TransformUtilities.ReturnPositionAlongPath(posStart, posEnd, posAircraft);

                bool pathIn = PositionUtilities.DistanceWithinFeet(widthFeet, posAlongPath, posAircraft, 5f);
                // Only an aircraft that was once inside and is now outside is removed, so one
                // added while still outside the width stays listed until it enters and then
                // leaves.
                if (pathIn && !aircraftWithinRunwayFlag.Contains(aircraft))
                    aircraftWithinRunwayFlag.Add(aircraft);
                else if (!pathIn && aircraftWithinRunwayFlag.Contains(aircraft))
                {
                    aircraftOnRunway[path].Remove(aircraft);
                    aircraftWithinRunwayFlag.Remove(aircraft);
                }
            }
        }

        // Clean up takeoff/landing list
        foreach (Pathing.RunwayPath path in aircraftTakeoffLandingRunways.Keys)
        {
            // Forward loop with i-- after each RemoveAt, so the entry that shifts into slot i is
            // still checked.
            for (int i = 0; i < aircraftTakeoffLandingRunways[path].Count; i++)
            {
                Aircraft aircraft = aircraftTakeoffLandingRunways[path][i];
                if (aircraft == null)
                {
                    aircraftTakeoffLandingRunways[path].RemoveAt(i);
                    i--;
                    continue;
                }

                if (aircraft.AircraftData.IsParked)
                {
                    aircraftTakeoffLandingRunways[path].RemoveAt(i);
                    i--;
                    continue;
                }

                float distStart = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, path.StartCoord);
                float distEnd   = TransformUtilities.WorldCoordDistanceMilesFloat(aircraft.WorldPosition.worldCoord, path.EndCoord);

                // Removed once the aircraft is 2 miles or more from both ends, so an aircraft
                // near either threshold or on the runway is kept.
                if (distStart >= 2f && distEnd >= 2f)
                {
                    aircraftTakeoffLandingRunways[path].RemoveAt(i);
                    i--;
                    continue;
                }

                // The checks below keep an aircraft while its phase is active: a departure under
                // 50 knots, a landing aircraft still airborne, or a go-around that has not passed
                // the airport. Anything else, such as a departure at 50 knots or more or a landing
                // aircraft that has touched down, falls through to removal.
                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                if (!flags.isGoingAround && !flags.isLandingPhase && aircraft.AircraftData.AirSpeedKnots < 50f)
                    continue;

                if (!flags.isGoingAround && flags.isLandingPhase && !aircraft.AircraftData.IsOnGround)
                    continue;

                if (flags.isGoingAround && !flags.hasGoAroundPassedAirport)
                    continue;

                aircraftTakeoffLandingRunways[path].RemoveAt(i);
                i--;
            }
        }
    }
}
