/*
 * Holds an ordered list of waypoints plus a cursor, WaypointIndex and CurrentSegmentProgress, that
 * tracks where an aircraft is along them. ProgressPath is the per-update driver: it periodically
 * recomputes top of descent from the aircraft's complete flight-plan path, re-anchors the cursor
 * to the nearest remaining segment, and advances it when the aircraft nears the segment end or can
 * cut the corner onto the following leg. Queries for the current and next waypoint, restrictions
 * and track miles resolve relative to that cursor, while CalculateAltitudesOnPath and
 * CalculateTodOnPath walk the list backward to build a vertical profile. Every method that adds
 * waypoints runs PruneDuplicateWaypoints unless told not to.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class WaypointPath
{
    /// <summary>
    /// Once the path has started, this is the index of the waypoint the aircraft is flying from.
    /// Before that, it names the first target. ProgressPath caps forward moves at Count - 2 so that
    /// a following waypoint always remains.
    /// </summary>
    [field: SerializeField]
    public int WaypointIndex { get; private set; }

    /// <summary>
    /// Written only by ProgressPath from ReturnPercentAlongPath. Any positive value counts as
    /// started, even at index 0.
    /// </summary>
    [field: SerializeField]
    public float CurrentSegmentProgress { get;  private set; }

    [field: Space]
    [field: SerializeField]
    public List<Waypoint> Waypoints { get; private set; } = new List<Waypoint>();

    /// <summary>
    /// The path counts as started when the cursor has moved off the first waypoint or progress on
    /// the first segment is positive. This flag changes what the three properties below return.
    /// </summary>
    public bool PathStarted => (WaypointIndex > 0 || CurrentSegmentProgress > 0);

    /// <summary>
    /// Before the start, the aircraft is treated as flying to the waypoint at WaypointIndex, so
    /// there is no last waypoint. After the start, the index is the segment start. Example: started
    /// at index 2 gives last 2, current 3, next 4; not started at index 0 gives last invalid,
    /// current 0, next 1.
    /// </summary>
    public Waypoint LastWaypoint => PathStarted ? ReturnWaypointAtIndex(WaypointIndex) : Waypoint.invalidWaypoint;
    public Waypoint CurrentWaypoint => PathStarted ? ReturnNextWaypointFromIndex(WaypointIndex) : ReturnWaypointAtIndex(WaypointIndex);
    public Waypoint NextWaypoint => PathStarted ? ReturnNextWaypointFromIndex(WaypointIndex + 1) : ReturnNextWaypointFromIndex(WaypointIndex);

    public bool HasWaypoints => Waypoints.Count > 0;
    public bool HasAtLeastTwoWaypoints => Waypoints.Count > 1;
    public bool HasSegmentStarted => CurrentSegmentProgress > 0;

    /// <summary>
    /// Same test as PathStarted, but also false for an empty list.
    /// </summary>
    public bool PathHasStarted => (HasWaypoints && WaypointIndex == 0 && CurrentSegmentProgress > 0) || (HasWaypoints && WaypointIndex > 0);
    /// <summary>
    /// True when the list is empty or the cursor sits on the final waypoint or beyond.
    /// PathNextComplete applies the same test one index ahead, so it turns true one segment
    /// earlier.
    /// </summary>
    public bool PathComplete => !HasWaypoints || (HasWaypoints && !(WaypointIndex < Waypoints.Count - 1));
    public bool PathNextComplete => !HasWaypoints || (HasWaypoints && !(WaypointIndex + 1 < Waypoints.Count - 1));

    /// <summary>
    /// This compares the cursor itself with the last index, so it is true only when WaypointIndex
    /// equals Count - 1.
    /// </summary>
    public bool NextWpIsLast => HasWaypoints && WaypointIndex == Waypoints.Count - 1;

    /// <summary>
    /// Reads the terminus flag set by AddWaypointsToPathCollate. It is false before the path
    /// starts, because LastWaypoint is invalid then.
    /// </summary>
    public bool LastIsTermimus => !LastWaypoint.Equals(Waypoint.invalidWaypoint) && LastWaypoint.isTerminus;

    /// <summary>
    /// Radius in miles within which PruneDuplicateWaypoints treats two waypoints as the same place.
    /// </summary>
    public const float cornerCutMiles = 1.0f;

    // Recalc the path's TOD every 2 seconds
    private const float todRecalcCycleDuration = 2.0f;
    /// <summary>
    /// -1 means no timer yet. ProgressPath stamps Time.time on the first call, so the first top of
    /// descent is computed only after a full cycle has passed.
    /// </summary>
    private float todRecalcTimer = -1;

    public WaypointPath()
    {
    }

    public WaypointPath(List<Waypoint> waypoints)
    {
        PopulatePath(waypoints);
    }

    /// <summary>
    /// Call once per update with the aircraft's sampled position and altitude. Steps run in a fixed
    /// order: the timed top-of-descent refresh, re-anchoring to the closest remaining segment, then
    /// advancing the index. The index advances past a segment that is too short, when the segment
    /// end is reached, or when the aircraft can cut the corner. Each early return leaves
    /// WaypointIndex where the earlier step put it.
    /// </summary>
    public void ProgressPath(Aircraft targetAircraft, Vector3 samplePos, float sampleAlt, PlayerData playerData)
    {
        // ToD Recalc Logic:
        // #1. for this cycle, recalc ToD if timer is given
        if (todRecalcTimer == -1)
        {
            // The first call only starts the timer.
            todRecalcTimer = Time.time;
        }

        if(Time.time - todRecalcTimer > todRecalcCycleDuration)
        {
            todRecalcTimer = Time.time;
            
            // update tod 
            WaypointPath tempPath = targetAircraft.FlightPlan.ReturnCompletePath(true);
            // The descent point is computed on the complete path returned by the flight plan,
            // using the sampled altitude rounded to whole feet, and is handed to the aircraft.
            // This instance's waypoints are not used for it.
            WorldPosition newTopOfDescent = tempPath.CalculateTodOnPath(Mathf.RoundToInt(sampleAlt), targetAircraft, playerData);
            targetAircraft.SetTopOfDescent(newTopOfDescent);
        }


        AircraftStateFlags stateFlags = targetAircraft.AircraftStateFlags;
        // Re-anchoring is allowed when the aircraft is not going around, or during a go-around
        // only after it has passed the airport and this path has started.
        bool progressGoAroundCondition = !stateFlags.isGoingAround || (stateFlags.isGoingAround && stateFlags.hasGoAroundPassedAirport && PathHasStarted);
        // Don't prog path on ground
        if (!targetAircraft.AircraftData.IsOnGround && progressGoAroundCondition)
        {
            // Recalculate the targeted waypoint index if it's a lost cause
            int closestAnchorPoint = -1;
            float closestPointDist = float.MaxValue;
            // Scans segments from the cursor forward, so the index can jump ahead past several
            // waypoints but never moves back. The aircraft is projected onto each segment from i
            // to i+1 and the nearest projection wins. Because equal distances overwrite, ties go
            // to the later segment.
            for (int i = WaypointIndex; i < Waypoints.Count; i++)
            {
                Waypoint tempWaypoint = ReturnWaypointAtIndex(i);
                Waypoint segmentNextWaypoint = ReturnNextWaypointFromIndex(i);
                if (tempWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    continue;
                }

                if (segmentNextWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    // The last waypoint starts no segment, so the scan ends there.
                    break;
                }

                // if the player has recieved re-entry vectors, never go beyond the established final waypoint
                if(targetAircraft.IsPlayer && !targetAircraft.AircraftStateFlags.calledEstablished)
                {
                    // if we have a waypoint that is beyond the following, don't attempt to WP increment
                    if(segmentNextWaypoint.isPastIfOrIaf || (!segmentNextWaypoint.isInFlightPlan && !segmentNextWaypoint.isDepartureVector))
                    {
                        break;
                    }
                }

                Vector3 candidateEndPos = segmentNextWaypoint.worldPos.Position;
                Vector3 candidateStartPos = tempWaypoint.worldPos.Position;
                Vector3 aircraftPos = targetAircraft.WorldPosition.Position;
                Vector3 anchorPoint = TransformUtilities.ReturnPositionAlongPath(candidateEndPos, candidateStartPos, aircraftPos);
                float anchorPointDist = Vector3.Distance(aircraftPos, anchorPoint);

                if (anchorPointDist > closestPointDist)
                {
                    continue;
                }
                
                closestPointDist = anchorPointDist;
                closestAnchorPoint = i;
            }

            // Stays -1 when the scan examined no segment, and the cursor is then left as it was.
            if (closestAnchorPoint != -1)
            {
                WaypointIndex = closestAnchorPoint;
            }
        }

        Waypoint lastWaypoint = ReturnWaypointAtIndex(WaypointIndex);
        Waypoint nextWaypoint = ReturnNextWaypointFromIndex(WaypointIndex);

        // The cursor is on the final waypoint, so there is no segment to measure.
        if (nextWaypoint.Equals(Waypoint.invalidWaypoint))
        {
            return;
        }

        // A segment shorter than one scene unit gives no usable percentage, so it is stepped over.
        // The cap at Count - 2 keeps a next waypoint available.
        if (Vector3.Distance(lastWaypoint.worldPos.Position, nextWaypoint.worldPos.Position) < 1.0f)
        {
            WaypointIndex = Mathf.Min(WaypointIndex + 1, Waypoints.Count - 2);
            return;
        }

        Vector3 segmentStartPos = lastWaypoint.worldPos.Position;
        Vector3 segmentEndPos = nextWaypoint.worldPos.Position;
        // Progress is measured with samplePos, while the end-of-segment check below projects
        // targetAircraft.WorldPosition instead.
        float percentAlong = TransformUtilities.ReturnPercentAlongPath(segmentStartPos, segmentEndPos, samplePos);
        CurrentSegmentProgress = percentAlong;

        // Handles an edge case where we are at the beginning of the first segment
        if (percentAlong <= 0.0f)
        {
            // With zero or negative progress none of the advancing rules below can fire, so the
            // index stays on the current segment.
            return;
        }

        WorldCoordinate projectedCoord = TransformUtilities.InverseTransformCoord(TransformUtilities.ReturnPositionAlongPath(segmentStartPos, segmentEndPos, targetAircraft.WorldPosition.Position), playerData);

        // Advances when the aircraft's projection onto the segment is within 1 mile of the next
        // waypoint or more than 98% along it. Example: on a 20-mile segment, 95% along leaves 1
        // mile, so the distance test fires before the percentage test does.
        if (TransformUtilities.WorldCoordDistanceMilesFloat(nextWaypoint.worldPos.worldCoord, projectedCoord) <= 1f || percentAlong > 0.98f)
        {
            WaypointIndex = Mathf.Min(WaypointIndex + 1, Waypoints.Count - 2);
            return;
        }

        // Conditionals:
        // 1. To do this, aircraft must established on a final course: localizer joined
        // 2. Also, next waypoint must be a procedure waypoint
        Waypoint tempNextWaypoint = PathStarted ? ReturnNextWaypointFromIndex(WaypointIndex + 1) : lastWaypoint;

        // Corner cutting is skipped in these cases: the following leg ends at a departure vector
        // or runway, or at a flight-plan waypoint other than the IF; or the next waypoint is the
        // IF or is aligned to the localizer.
        if (tempNextWaypoint.Equals(Waypoint.invalidWaypoint) || tempNextWaypoint.isDepartureVector || tempNextWaypoint.isRunway)
        {
            return;
        }

        if (tempNextWaypoint.isInFlightPlan && !tempNextWaypoint.isIF)
        {
            return;
        }

        if (nextWaypoint.isIF)
        {
            return;
        }

        if(nextWaypoint.isAlignedToLocalizer)
        {
            return;
        }

        // Find the intersection to next waypoint projected off of current fms heading
        // Accomplish this by projecting 2 miles along current heading, then intersecting a path
        // from the last waypoint to the next through that projected point
        Vector3 followingLegStart = nextWaypoint.worldPos.Position;
        Vector3 followingLegEnd = tempNextWaypoint.worldPos.Position;

        // Only check if the nxt waypoint is within 5 miles
        if (TransformUtilities.WorldCoordDistanceMilesFloat(nextWaypoint.worldPos.worldCoord, targetAircraft.WorldPosition.worldCoord) >= 5)
        {
            return;
        }

        Vector3 projectedAircraftPos = PositionUtilities.ProjectAircraftPositionBySpeed(targetAircraft, 2.0f);
        Vector3 intersectionAlongPath = TransformUtilities.ReturnIntersectionAlongPlane(followingLegStart, followingLegEnd, projectedAircraftPos);
        // A NaN intersection from ReturnIntersectionAlongPlane ends the check without advancing.
        if (ExtensionMethods.HasNaN(intersectionAlongPath))
        {
            return;
        }

        // The projected point must lie within 1500 of the following leg when that leg ends at a
        // final waypoint, and within 2000 otherwise, in the units DistanceWithinMeters uses.
        bool nearFollowingLeg = PositionUtilities.DistanceWithinMeters(tempNextWaypoint.isFinal ? 1500 : 2000, projectedAircraftPos, intersectionAlongPath);
        // This parses as (percentAlong > 0 && percentAlong < 1) || isIF, so an IF at the far end
        // of the following leg passes regardless of progress.
        bool withinSegment = percentAlong > 0 && percentAlong < 1 || tempNextWaypoint.isIF;
        // PathStarted blocks this before the path begins, so the first waypoint is never cut.
        if (PathStarted && withinSegment && nearFollowingLeg)
        {

            WaypointIndex = Mathf.Min(WaypointIndex + 1, Waypoints.Count - 2);
        }
    }

    /// <summary>
    /// True only once the path has started and samplePos is within one scene unit of the waypoint
    /// that starts the current segment.
    /// </summary>
    public bool IsAtLastWaypoint(Vector3 samplePos)
    {
        if (LastWaypoint.Equals(Waypoint.invalidWaypoint))
        {
            return false;
        }

        return Vector3.Distance(LastWaypoint.worldPos.Position, samplePos) < 1.0f;
    }

    /// <summary>
    /// Scans forward from the cursor for the first waypoint with an altitude restriction and a
    /// positive planned altitude, skipping SID waypoints when excludeSID is set. A sampleAlt of
    /// zero or less turns off both altitude filters. Example: sampleAlt 8000 with lowerOnly, and
    /// restricted waypoints planned at 12000 then 4000, returns the 4000 one. If nothing qualifies,
    /// the search falls back to ReturnNextWaypointWithPlannedAlt, which does not apply lowerOnly.
    /// </summary>
    public Waypoint ReturnNextWaypointWithRestriction(int sampleAlt, bool breakOnIF, bool lowerOnly, bool excludeSID = true)
    {
        for (int i = WaypointIndex; i < Waypoints.Count; i++)
        {
            Waypoint sample = ReturnWaypointAtIndex(i);
            if (sample.Equals(Waypoint.invalidWaypoint))
            {
                continue;
            }

            // With breakOnIF, the IF is returned as soon as it is reached, whether it is
            // restricted or not.
            if (breakOnIF && sample.isIF)
            {
                return sample;
            }

            if (sample.HasAltRestriction && !(sample.isSid && excludeSID) && sample.plannedAlt > 0)
            {

                // withing 1000 feet of the desired restriction? keep skipping
                if (sampleAlt > 0 && AltitudeUtilities.ReturnWithinAltitude(sampleAlt, sample.plannedAlt, 1000))
                {
                    continue;
                }

                // if we only want lower waypoints, skip those at or above the sampled alt
                if (sampleAlt > 0 && lowerOnly && sample.plannedAlt >= sampleAlt)
                {
                    continue;
                }

                return sample;
            }

        }

        return ReturnNextWaypointWithPlannedAlt(sampleAlt, breakOnIF, excludeSID);
    }


    /// <summary>
    /// Works like ReturnNextWaypointWithRestriction, but any positive planned altitude qualifies.
    /// Returns invalidWaypoint when nothing from the cursor onward does.
    /// </summary>
    public Waypoint ReturnNextWaypointWithPlannedAlt(int sampleAlt, bool breakOnIF, bool excludeSID = true)
    {
        for (int i = WaypointIndex; i < Waypoints.Count; i++)
        {
            Waypoint sample = ReturnWaypointAtIndex(i);
            if (sample.Equals(Waypoint.invalidWaypoint))
            {
                continue;
            }

            if (breakOnIF && sample.isIF)
            {
                return sample;
            }

            if (sample.isSid && excludeSID)
            {
                continue;
            }

            // withing 1000 feet of the desired restriction? keep skipping
            if (sampleAlt > 0 && sample.plannedAlt > 0 && AltitudeUtilities.ReturnWithinAltitude(sampleAlt, sample.plannedAlt, 1000))
            {
                continue;
            }

            if (sample.plannedAlt > 0)
            {
                return sample;
            }

        }
        return Waypoint.invalidWaypoint;
    }

    /// <summary>
    /// Sets the cursor to the first waypoint whose nameId matches; queryGoAround limits matches to
    /// go-around waypoints. The loop stops before the last waypoint, so a match there is reported
    /// as not found and the cursor stays where it is.
    /// </summary>
    public bool SetIndexFromSampleId(string waypointId, bool queryGoAround = false)
    {
        for (int i = 0; i < Waypoints.Count - 1; i++)
        {
            Waypoint sample = ReturnWaypointAtIndex(i);

            if (queryGoAround && !(sample.isGoAround))
            {
                continue;
            }

            if (sample.nameId != waypointId)
            {
                continue;
            }

            WaypointIndex = i;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same search, but the cursor lands one before the match and never below 0. Once the path has
    /// started, the matched waypoint is then the end of the active segment.
    /// </summary>
    public bool SetIndexFromSampleIdMinusOne(string waypointId, bool queryGoAround = false)
    {
        for (int i = 0; i < Waypoints.Count - 1; i++)
        {
            Waypoint sample = ReturnWaypointAtIndex(i);

            if (queryGoAround && !(sample.isGoAround))
            {
                continue;
            }

            if (sample.nameId != waypointId)
            {
                continue;
            }

            WaypointIndex = Mathf.Max(0, i - 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sums leg lengths in miles from the cursor onward, counting only the unflown part of the
    /// first leg: a 10-mile leg with samplePos 30% along adds 7 miles. Summing stops at the last
    /// waypoint, at a leg that starts on a runway, or, when excludeGoAround is set, at a leg
    /// touching a go-around waypoint.
    /// </summary>
    public float ReturnTrackMilesRemaining(Vector3 samplePos, bool excludeGoAround = true)
    {
        float totalMiles = 0.0f;
        for (int i = WaypointIndex; i < Waypoints.Count - 1; i++)
        {
            Waypoint tempWaypoint = ReturnWaypointAtIndex(i);
            Waypoint tempNextWaypoint = ReturnNextWaypointFromIndex(i);
            if (tempNextWaypoint.Equals(Waypoint.invalidWaypoint) || (excludeGoAround && tempWaypoint.isGoAround) || (excludeGoAround && tempNextWaypoint.isGoAround) || tempWaypoint.isRunway)
            {
                break;
            }
            float segmentMiles = (float) TransformUtilities.WorldCoordDistanceMiles(tempWaypoint.worldPos.worldCoord, tempNextWaypoint.worldPos.worldCoord);

            if (i == WaypointIndex)
            {

                float percentAlong = TransformUtilities.ReturnPercentAlongPath(tempWaypoint.worldPos.Position, tempNextWaypoint.worldPos.Position, samplePos);
                // A degenerate first leg can give NaN, and it then adds nothing.
                if (float.IsNaN(percentAlong))
                {
                    segmentMiles = 0;
                }
                else
                {
                    segmentMiles = (1 - percentAlong) * segmentMiles;
                }
            }

            totalMiles += segmentMiles
                ;
        }

        return totalMiles;
    }


    /// <summary>
    /// Length of the whole path from its first waypoint, ignoring the cursor. Summing stops at the
    /// first leg that starts on a go-around waypoint.
    /// </summary>
    public float ReturnTotalTrackMiles()
    {
        float totalMiles = 0.0f;
        for (int i = 0; i < Waypoints.Count - 1; i++)
        {
            Waypoint tempWaypoint = ReturnWaypointAtIndex(i);
            Waypoint tempNextWaypoint = ReturnNextWaypointFromIndex(i);
            if (tempWaypoint.isGoAround || tempNextWaypoint.Equals(Waypoint.invalidWaypoint))
            {
                break;
            }
            totalMiles += (float)TransformUtilities.WorldCoordDistanceMiles(tempWaypoint.worldPos.worldCoord, tempNextWaypoint.worldPos.worldCoord);
        }

        return totalMiles;
    }

    // Returns the alt as an int measured in feet
    public int ReturnHighestPlannedAltInPath(int sampleAlt = 0, bool sampleProcedureWpsOnly = false)
    {
        // Procedure-only mode keeps the list from the first IF onward. With no IF the whole list
        // is used instead, and non-procedure waypoints are skipped in either case.
        List<Waypoint> tempWaypoints =  sampleProcedureWpsOnly ? Waypoints.SkipWhile(x => !x.isIF).ToList() : Waypoints.ToList();

        if(sampleProcedureWpsOnly && tempWaypoints.Count == 0)
        {
            tempWaypoints = Waypoints.ToList();
        }

        // Starts at 0, so the result is 0 when no waypoint that is considered has a positive
        // planned altitude.
        int tempAlt = 0;
        foreach(Waypoint waypoint in tempWaypoints)
        {
            if(sampleProcedureWpsOnly && !waypoint.isProcedure)
            {
                continue;
            }

            // withing 1000 feet of the desired restriction? keep skipping
            if (sampleAlt > 0 && AltitudeUtilities.ReturnWithinAltitude(sampleAlt, waypoint.plannedAlt, 1000))
            {
                continue;
            }

            if (waypoint.plannedAlt > tempAlt)
            {
                tempAlt = waypoint.plannedAlt;
            }
        }

        return tempAlt;
    }


    // Returns the alt as an int measured in feet
    public int ReturnLowestPlannedAltInPath()
    {
        // 99999 is a sentinel, and the result is -1 only if no waypoint is below it. plannedAlt is
        // not filtered, so a waypoint holding 0 or -1 is returned as the lowest.
        int tempAlt = 99999;
        foreach (Waypoint waypoint in Waypoints)
        {
            if (waypoint.plannedAlt < tempAlt)
            {
                tempAlt = waypoint.plannedAlt;
            }
        }

        if(tempAlt == 99999)
        {
            return -1;
        }

        return tempAlt;
    }

    public int ReturnLastFoundPlannedAltInPath()
    {
        // Walks from the end and returns the first plannedAlt other than -1, so a 0 counts as
        // found.
        for(int i = Waypoints.Count - 1; i >= 0; i--)
        {
            Waypoint waypoint = Waypoints[i];
            if (waypoint.plannedAlt != -1)
            {
                return waypoint.plannedAlt;
            }
        }

        return -1;
    }

    /// <summary>
    /// Builds a climb profile backward from the last waypoint toward the first and writes
    /// plannedAlt into the list. The first waypoint processed gets startingAlt or a terrain floor.
    /// Each earlier waypoint adds the height gained over its leg at about 3 degrees, then is
    /// clamped to maxAlt/minAlt, raised to clear terrain by 2000 ft, rounded, capped by earlier
    /// waypoints' restrictions and fitted to its own restriction. tempAlt carries the running
    /// altitude from one waypoint to the next.
    /// </summary>
    public void CalculateAltitudesOnPath(int startingAlt, int maxAlt = -1, int minAlt = -1, bool ignoreExistingAlts = false)
    {
        // tempAlt is copied here, so later raises of startingAlt by final procedure waypoints
        // change only the first-point assignment, not the running climb.
        double tempAlt = startingAlt;
        Waypoint previous = Waypoint.invalidWaypoint;
        Waypoint current;
        bool isStart = true;

        // Do not recalculate altitude for final waypoints in flight plan
        for (int i = Waypoints.Count - 1; i >= 0; i--)
        {
            current = Waypoints[i];

            // Traffic tracking waypoints other than the one named EXT, departure vectors and final
            // procedure waypoints never get an altitude here and never become the previous point
            // for leg distances.
            if (current.isTrafficTrackingWaypoint && current.nameId != "EXT")
            {
                continue;
            }

            if (current.isDepartureVector)
            {
                continue;
            }

            // if isFinal is true and it has a pre-determined plan alt, we have established
            // our starting altitude, and will begin the "interpolation" from this point
            // In this case, we have just found the final waypoint
            if (current.isFinal && current.isProcedure)
            {
                if (current.plannedAlt > startingAlt)
                {
                    // A final procedure waypoint can only raise startingAlt, never lower it.
                    startingAlt = current.plannedAlt;
                }
                continue;
            }

            // If we passed ignore planned alts, skip if we have an alt (make sure not to use tempAlt as this will pollute)
            if (ignoreExistingAlts && current.plannedAlt > 0)
            {
                continue;
            }

            // If this is the first waypoint (aka we are at the starting altitude) set the altitude and continue
            if (isStart)
            {
                isStart = false;
                // A terrain elevation of -1 is treated as unknown.
                current.groundElevation = TerrainWrapper.GetElevation(current.worldPos.worldCoord);

                // If we have an altitude restriction for any SID waypoints in the flight plan, ignore the actual altitude
                // restriction, as we likely want to hit this altitude from the current altitude (continent hexes reference
                // could result in heavy overclimbs)
                if (current.isFinal || current.isDepartureVector || current.groundElevation == -1 || current.plannedAlt >= current.groundElevation + 2000)
                {
                    current.plannedAlt = startingAlt.RoundToNearestHundred();
                }
                else
                {
                    current.plannedAlt = Mathf.Max(current.groundElevation + 2000, startingAlt.RoundUpToNearestThousand());
                }

                Waypoints[i] = current;
                // previous becomes the anchor for the next leg's distance.
                previous = Waypoints[i];
                continue;
            }

            // Calculate the amount of distance between next plannedAlt waypoint (previous) and this one
            double distanceBetween = TransformUtilities.WorldCoordDistanceMiles(current.worldPos.worldCoord, previous.worldPos.worldCoord);
            // The leg length is converted from miles to metres only to set the terrain sample
            // count.
            int distance = (int)(distanceBetween * 1609.34f);

            // altitude gained = (tangent of flight path angle) * (distance between points)
            double newAltGained = distanceBetween * 5280.0f * Mathf.Atan(0.0523599f);

            // Add this to our tempAlt
            tempAlt += newAltGained;
            // maxAlt and minAlt apply only when positive.
            if (maxAlt > 0 && tempAlt > maxAlt)
            {
                tempAlt = maxAlt;
            }

            if (minAlt > 0 && tempAlt < minAlt)
            {
                tempAlt = minAlt;
            }

            current.groundElevation = TerrainWrapper.GetElevation(current.worldPos.worldCoord);

            if(!current.isFinal && current.groundElevation != -1)
            {
                int baseAlt = current.groundElevation + 2000;
                // resample the path the highest points in terrain
                int resampleCount = distance / 100;

                for (int i2 = 0; i2 < resampleCount; i2++)
                {
                    WorldCoordinate sampleTemp = TransformUtilities.LerpWorldCoords(current.worldPos.worldCoord, previous.worldPos.worldCoord, (float)i2 / (float)resampleCount);
                    baseAlt = Mathf.Max(baseAlt, TerrainWrapper.GetElevation(sampleTemp) + 2000);
                }

                if (baseAlt > (int)tempAlt)
                {
                    tempAlt = baseAlt;
                }
            }

            // With maxAlt left at -1 this test holds for any non-negative tempAlt, so rounding is
            // to the nearest hundred. Rounding to thousands happens only when a positive maxAlt
            // has not been reached and none of the approach or go-around flags is set.
            bool roundToHundred = tempAlt >= maxAlt || current.isAlignedToLocalizer ||  current.isIAF || current.isIF || current.isGoAround;
            int roundedAlt;
            if (roundToHundred)
            {
                roundedAlt = AltitudeUtilities.RoundToNearestHundred((int)tempAlt);
            }
            else
            {
                roundedAlt = AltitudeUtilities.RoundToNearestThousand((int)tempAlt);
            }

            // If the waypoint has an altitude restriction that is opposite the direction of the aircraft (either lower or higher), skip these calcs,
            // and use the increased alt restriction of that point
            if(!current.HasAltRestriction)
            {
                for (int i2 = i - 1; i2 >= 0; i2--)
                {
                    Waypoint tempWaypoint = Waypoints[i2];
                    if ((tempWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower ||
                        tempWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower)
                        && tempWaypoint.altRestrictionLower < roundedAlt)
                    {
                        tempAlt = tempWaypoint.altRestrictionLower;
                        if (roundToHundred)
                        {
                            roundedAlt = AltitudeUtilities.RoundToNearestHundred((int)tempAlt);
                        }
                        else
                        {
                            roundedAlt = AltitudeUtilities.RoundToNearestThousand((int)tempAlt);
                        }

                        break;
                    }

                    if (tempWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower &&
                         tempWaypoint.altRestrictionUpper < roundedAlt)
                    {
                        tempAlt = tempWaypoint.altRestrictionUpper;
                        if (roundToHundred)
                        {
                            roundedAlt = AltitudeUtilities.RoundToNearestHundred((int)tempAlt);
                        }
                        else
                        {
                            roundedAlt = AltitudeUtilities.RoundToNearestThousand((int)tempAlt);
                        }

                        break;
                    }
                }
            }

            

            // Check if the waypoint has an altitude restriction on it
            if (current.plannedAlt < roundedAlt)
            {
                // BelowLower treats the lower bound as a ceiling. Example: bound 6000 and computed
                // 7000 gives 6000, and tempAlt is reset to 6000 for earlier waypoints.
                if (current.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower)
                {
                    if (current.altRestrictionLower > roundedAlt)
                    {
                        current.plannedAlt = roundedAlt;
                    }
                    else
                    {
                        current.plannedAlt = current.altRestrictionLower;
                        tempAlt = current.plannedAlt;
                    }
                }
                else if (current.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower)
                {
                    // A value strictly inside the bounds is kept. Otherwise it is clamped into
                    // them and the running altitude follows.
                    if (current.altRestrictionUpper > roundedAlt && current.altRestrictionLower < roundedAlt)
                    {
                        current.plannedAlt = roundedAlt;
                    }
                    else
                    {
                        current.plannedAlt = Mathf.Clamp(roundedAlt, current.altRestrictionLower, current.altRestrictionUpper);
                        tempAlt = current.plannedAlt;
                    }

                }
                else if (current.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper)
                {
                    // AboveUpper treats the upper bound as a floor.
                    if (current.altRestrictionUpper < roundedAlt)
                    {
                        current.plannedAlt = roundedAlt;
                    }
                    else
                    {
                        current.plannedAlt = current.altRestrictionUpper;
                        tempAlt = current.plannedAlt;
                    }

                }
                else if (current.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower)
                {
                    // AtLower keeps the waypoint's existing plannedAlt and makes it the running
                    // altitude.
                    tempAlt = current.plannedAlt;
                }
                else
                {
                    // Any other restriction type takes the computed altitude.
                    current.plannedAlt = roundedAlt;
                }
            }


            Waypoints[i] = current;
            previous = current;
        }
    }

    /// <summary>
    /// Finds the top-of-descent position for descending from topAlt. The tail of the path is walked
    /// backward until a waypoint with plannedAlt at or above topAlt or the cruise level is found.
    /// From the waypoint after it, the distance needed to lose the height on a 3-degree path is
    /// computed, and legs are used up backward until one contains the remainder, where the point is
    /// interpolated. The truncated miles from the aircraft to that point are also stored in
    /// DistanceToTOD.
    /// </summary>
    public WorldPosition CalculateTodOnPath(int topAlt, Aircraft targetAircraft, PlayerData playerData)
    {
        Waypoint nextWaypoint = Waypoint.invalidWaypoint;
        Waypoint currentWaypoint = Waypoint.invalidWaypoint;
        Waypoint prevWaypoint = Waypoint.invalidWaypoint;

        double maxMilesToTravelToTOD = 0.0f;
        float todCalcInterval = 0;

        // Don't recalc points past the last waypoint with an alt restriction
        int startIndex = Waypoints.Count - 1;
        // The start is the lowest-index waypoint with any altitude restriction in the tail after
        // the last route or SID waypoint; that waypoint is itself checked before the break. If
        // none is found, the start stays at the last index.
        for (int i = Waypoints.Count - 1; i >= 0; i--)
        {
            currentWaypoint = Waypoints[i];
            if(currentWaypoint.altitudeRestrictionType != Waypoint.AltitudeRestriction.None)
            {
                startIndex = i;
            }

            if(currentWaypoint.isRoute || currentWaypoint.isSid)
            {
                break;
            }
        }

        for (int i = startIndex; i >= 0; i--)
        {
            currentWaypoint = Waypoints[i];
            if (i < Waypoints.Count - 1)
            {
                // prevWaypoint is the waypoint after i in flying order. At the last index it stays
                // invalid, so the last waypoint can never serve as the anchor.
                prevWaypoint = Waypoints[i + 1];
            }

            // Skip if this is a go around waypoint
            // or if this waypoint is projected
            if (currentWaypoint.isGoAround || currentWaypoint.isTodClamp)
            {
                continue;
            }

            

            // if waypoint is at or above top alt, start here
            if (currentWaypoint.plannedAlt >= topAlt 
                || currentWaypoint.plannedAlt >= int.Parse(targetAircraft.FlightPlan.planCruiseLevelFeet))
            {
                if (nextWaypoint.Equals(Waypoint.invalidWaypoint))
                {
                    nextWaypoint = prevWaypoint;
                    // descent distance in miles along a 3 degree path
                    maxMilesToTravelToTOD = (topAlt - nextWaypoint.plannedAlt) / Mathf.Atan(0.0523599f) / 5280f;
                }
            }


            // If tod is valid, we can return it when we have travelled the actual distance
            if (!nextWaypoint.Equals(Waypoint.invalidWaypoint) && i < Waypoints.Count - 1)
            {
                // Distance between the two and calculate travel interval
                double milesTraveled = TransformUtilities.WorldCoordDistanceMiles(prevWaypoint.worldPos.worldCoord, currentWaypoint.worldPos.worldCoord);

                // have we travelled the actual distance? Return that waypoint
                if (milesTraveled < maxMilesToTravelToTOD)
                {
                    maxMilesToTravelToTOD -= milesTraveled;
                }
                else
                {
                    // Lerp to find exact point between points
                    todCalcInterval = Mathf.Clamp01((float)(maxMilesToTravelToTOD / milesTraveled));
                    WorldPosition actualPosition = new WorldPosition(TransformUtilities.LerpWorldCoords(prevWaypoint.worldPos.worldCoord, currentWaypoint.worldPos.worldCoord, todCalcInterval), playerData);
                    targetAircraft.AircraftStateFlags.DistanceToTOD = (int)TransformUtilities.WorldCoordDistanceMiles(targetAircraft.WorldPosition.worldCoord, actualPosition.worldCoord);
                    return actualPosition;
                }
            }
        }

        // Without enough track behind the anchor, or with no anchor, this returns the first
        // waypoint's position and does not update DistanceToTOD.
        return currentWaypoint.worldPos;
    }

    public float ReturnDistanceToCurrentMiles(WorldPosition samplePos)
    {
        // Measures to CurrentWaypoint, whose meaning shifts once the path has started.
        return (float)TransformUtilities.WorldCoordDistanceMiles(CurrentWaypoint.worldPos.worldCoord, samplePos.worldCoord);
    }

    /// <summary>
    /// Indexes out of range on either side give invalidWaypoint instead of throwing. Callers test
    /// results with Equals(invalidWaypoint).
    /// </summary>
    public Waypoint ReturnWaypointAtIndex(int index)
    {
        if (index >= Waypoints.Count)
        {
            return Waypoint.invalidWaypoint;
        }

        if (index < 0)
        {
            return Waypoint.invalidWaypoint;
        }

        return Waypoints[index];
    }

    public Waypoint ReturnNextWaypointFromIndex(int index)
    {
        if (index + 1 >= Waypoints.Count)
        {
            return Waypoint.invalidWaypoint;
        }

        return Waypoints[index + 1];
    }
    /// <summary>
    /// Only the lower bound is checked, so index must be at most Count.
    /// </summary>
    public Waypoint ReturnPreviousWaypointFromIndex(int index)
    {
        if (index - 1 < 0)
        {
            return Waypoint.invalidWaypoint;
        }

        return Waypoints[index - 1];
    }

    /// <summary>
    /// With onlyInFlightPlan, the first flight-plan waypoint wins. If there is none, the search
    /// falls through to the first waypoint of any kind.
    /// </summary>
    public Waypoint ReturnFirstWaypointInPath(bool onlyInFlightPlan = false)
    {
        // prevent double counting and grab from flight plan first
        if(onlyInFlightPlan)
        {
            foreach(Waypoint waypoint in Waypoints)
            {
                if(waypoint.isInFlightPlan)
                {
                    return waypoint;
                }
            }
        }

        if (Waypoints.Count == 0)
        {
            return Waypoint.invalidWaypoint;
        }

        return Waypoints[0];
    }

    /// <summary>
    /// Any IF in the list takes precedence over an IAF, even an IAF that comes earlier.
    /// </summary>
    public Waypoint ReturnIFInPath()
    {
        foreach(Waypoint waypoint in Waypoints)
        {
            if(waypoint.isIF)
            {
                return waypoint;
            }
        }

        foreach(Waypoint waypoint in Waypoints)
        {
            if(waypoint.isIAF)
            {
                return waypoint;
            }
        }

        return Waypoint.invalidWaypoint;
    }

    public Waypoint ReturnLastWaypointInPath()
    {
        if (Waypoints.Count == 0)
        {
            return Waypoint.invalidWaypoint;
        }

        return Waypoints[Waypoints.Count - 1];
    }

    public Waypoint ReturnFirstApproachWaypoint()
    {
        // Prevent double counting and grab from flight plan first
        foreach (Waypoint waypoint in Waypoints)
        {
            // Grab first match only -- incase we have multiple (can happen) this will grab
            // the first lateral waypoint that leads into the localizer and not the actual IAF waypoint
            if (waypoint.isApproach)
            {
                return waypoint;
            }
        }

        return Waypoint.invalidWaypoint;
    }

    /// <summary>
    /// Before the path starts LastWaypoint is invalid, so samplePos is returned unchanged. After
    /// that, the position is projected onto the segment from the last waypoint to the current one.
    /// </summary>
    public Vector3 ReturnPosOnCurrentSegment(Vector3 samplePos)
    {
        if (LastWaypoint.Equals(Waypoint.invalidWaypoint))
        {
            return samplePos;
        }

        if (CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
        {
            return samplePos;
        }

        return TransformUtilities.ReturnPositionAlongPath(LastWaypoint.worldPos.Position, CurrentWaypoint.worldPos.Position, samplePos);
    }

    /// <summary>
    /// Same projection, wrapped in a new WorldPosition tied to playerData. The fallbacks return the
    /// samplePos instance that was passed in.
    /// </summary>
    public WorldPosition ReturnWorldPosOnCurrentSegment(WorldPosition samplePos, PlayerData playerData)
    {
        if (LastWaypoint.Equals(Waypoint.invalidWaypoint))
        {
            return samplePos;
        }

        if (CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
        {
            return samplePos;
        }

        return new WorldPosition(TransformUtilities.ReturnPositionAlongPath(LastWaypoint.worldPos.Position, CurrentWaypoint.worldPos.Position, samplePos.Position), playerData);
    }

    /// <summary>
    /// Finds the segment of the given list nearest samplePos and returns its end waypoint. Ties go
    /// to the later segment, and fewer than two waypoints gives invalidWaypoint. It neither reads
    /// nor changes any instance's cursor.
    /// </summary>
    public static Waypoint ReturnCurrentWaypointFromPath(List<Waypoint> waypoints, Vector3 samplePos)
    {
        Waypoint closestSegmentEnd = Waypoint.invalidWaypoint;
        float closestDistance = float.MaxValue;
        for (int i = 0; i < (waypoints.Count - 1); i++)
        {
            Waypoint lastWaypoint = waypoints[i];
            Waypoint nextWaypoint = waypoints[i + 1];
            Vector3 nextWaypointPos = nextWaypoint.worldPos.Position;
            Vector3 lastWaypointPos = lastWaypoint.worldPos.Position;
            Vector3 projectedPos = TransformUtilities.ReturnPositionAlongPath(nextWaypointPos, lastWaypointPos, samplePos);
            float distance = Vector3.Distance(samplePos, projectedPos);
            if (distance > closestDistance)
            {
                continue;
            }

            closestDistance = distance;
            closestSegmentEnd = nextWaypoint;
        }

        return closestSegmentEnd;
    }

    /// <summary>
    /// Runs two passes: first by name, then by proximity. Waypoints without a name are dropped
    /// outright.
    /// </summary>
    public void PruneDuplicateWaypoints()
    {
        List<Waypoint> prunedWaypoints = new List<Waypoint>();

        // Foremost: remove waypoints sharing the same name - this can sometimes happen when we add
        // proposed sid path
        foreach (Waypoint waypoint in Waypoints)
        {
            if (string.IsNullOrEmpty(waypoint.nameId))
            {
                continue;
            }

            // A name that matches an already kept waypoint drops the incoming one, unless its name
            // contains Vector or Runway, which are never merged by name. If the dropped waypoint
            // is not a go-around and the kept one has no positive planned altitude, the kept one
            // takes over its plannedAlt.
            int nameIndex = prunedWaypoints.FindIndex(c => (c.nameId == waypoint.nameId && !waypoint.nameId.Contains("Vector") && !waypoint.nameId.Contains("Runway")));
            if (nameIndex != -1)
            {
                if(!waypoint.isGoAround && prunedWaypoints[nameIndex].plannedAlt <= 0)
                {
                    Waypoint tempWp = prunedWaypoints[nameIndex];
                    tempWp.plannedAlt = waypoint.plannedAlt;
                    prunedWaypoints[nameIndex] = tempWp;
                }
                continue;
            }

            // No duplicate names - add in
            prunedWaypoints.Add(waypoint);
        }

        // Update the waypoint collection as well - note that we need to re-assign
        // it, reducing the count will cancel out of progression
        Waypoints = prunedWaypoints.ToList();

        // Second: find waypoints with similar or the exact worldcoords, and mark them for deletion
        HashSet<Waypoint> duplicates = new HashSet<Waypoint>();
        // Every ordered pair within cornerCutMiles is examined, go-around waypoints excluded. If
        // both are in the flight plan, the first of the pair is marked unless the second already
        // is; for A then B, 0.5 miles apart, A is removed and B kept. If only one is in the plan,
        // the other is marked. If neither is, both stay.
        foreach(Waypoint a in Waypoints)
        {
            foreach(Waypoint b in Waypoints)
            {
                if(a.isGoAround || b.isGoAround)
                {
                    continue;
                }

                if(a.Equals(b))
                {
                    continue;
                }

                if(TransformUtilities.WorldCoordDistanceMilesFloat(a.worldPos.worldCoord, b.worldPos.worldCoord) > cornerCutMiles)
                {
                    continue;
                }

                // This logic takes into account the priority in which we should leave behind waypoints
                // "a and b" represent the two waypoints which we need to resolve
                if(a.isInFlightPlan && b.isInFlightPlan)
                {
                    // we'll remove a if they're the same (which would lead to our DOUBLEBACK situation)
                    if (!duplicates.Contains(b))
                    {
                        duplicates.Add(a);
                    }
                }
                else if(a.isInFlightPlan && !b.isInFlightPlan)
                {
                    duplicates.Add(b);
                }
                else if (!a.isInFlightPlan && b.isInFlightPlan)
                {
                    duplicates.Add(a);
                }
            }
        }

        // WaypointIndex is not adjusted, so removals before it shift which waypoint it points to.
        foreach(Waypoint dupe in duplicates)
        {
            // List.Remove deletes the first entry equal to each marked waypoint.
            Waypoints.Remove(dupe);
        }
    }

    /// <summary>
    /// An empty list leaves the existing path and cursor untouched. Otherwise the cursor and
    /// progress reset and the caller's list object is adopted. Pruning then replaces it with a new
    /// list, while pruneDuplicates false keeps sharing it with the caller.
    /// </summary>
    public void PopulatePath(List<Waypoint> waypoints, bool pruneDuplicates = true)
    {
        if (waypoints.Count == 0)
        {
            return;
        }

        WaypointIndex = 0;
        Waypoints = waypoints;
        CurrentSegmentProgress = 0;

        if (pruneDuplicates)
        {
            PruneDuplicateWaypoints();
        }
    }

    /// <summary>
    /// Clears the list in place and resets the index, but CurrentSegmentProgress keeps its value,
    /// so PathStarted can still be true afterwards. A list shared through PopulatePath is emptied
    /// for its owner too.
    /// </summary>
    public void ClearPath()
    {
        WaypointIndex = 0;
        Waypoints.Clear();
    }

    /// <summary>
    /// Appends without touching the cursor.
    /// </summary>
    public void AddWaypointsToPath(List<Waypoint> waypoints, bool pruneDuplicates = true)
    {
        if (waypoints.Count == 0)
        {
            return;
        }

        Waypoints.AddRange(waypoints);

        if (pruneDuplicates)
        {
            PruneDuplicateWaypoints();
        }
    }

    public void AddWaypointToPath(Waypoint waypoint, bool pruneDuplicates = true)
    {
        Waypoints.Add(waypoint);

        if (pruneDuplicates)
        {
            PruneDuplicateWaypoints();
        }
    }

    /// <summary>
    /// Inserts before the existing waypoints without shifting WaypointIndex, so the cursor then
    /// points at a different waypoint.
    /// </summary>
    public void AddWaypointsToPathFront(List<Waypoint> waypoints, bool pruneDuplicates = true)
    {
        if (waypoints.Count == 0)
        {
            return;
        }

        Waypoints.InsertRange(0, waypoints);

        if (pruneDuplicates)
        {
            PruneDuplicateWaypoints();
        }
    }

    /// <summary>
    /// Sets the terminus flag on the last waypoint of the path passed by ref: true when the first
    /// new waypoint lies more than 5 scene units from it. The new waypoints are then appended to
    /// this instance's list, and path may be this same instance or another one.
    /// </summary>
    public void AddWaypointsToPathCollate(List<Waypoint> waypoints, ref WaypointPath path, bool pruneDuplicates = true)
    {
        if (waypoints.Count == 0)
        {
            return;
        }

        if (path.Waypoints.Count > 0)
        {
            Waypoint sample = waypoints[0];
            Waypoint last = path.Waypoints[path.Waypoints.Count - 1];
            if (Vector3.Distance(sample.worldPos.Position, last.worldPos.Position) > 5f)
            {
                last.isTerminus = true;
            }
            else
            {
                last.isTerminus = false;
            }
            // The modified last waypoint is stored back so that the flag change reaches the list.
            path.Waypoints[path.Waypoints.Count - 1] = last;
        }

        Waypoints.AddRange(waypoints);

        if (pruneDuplicates)
        {
            PruneDuplicateWaypoints();
        }
    }
}
