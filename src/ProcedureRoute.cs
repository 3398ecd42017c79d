using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Updated procedure route container to support descent and approach procedures
// as a single object type to reduce development process of these functions
[Serializable]
public class ProcedureRoute
{
    /// <summary>
    /// None is the default and stays in place unless the constructor is asked to set a type from
    /// its flags.
    /// </summary>
    public enum ProcedureType { None, Vectors, Hybrid, PilotNav, RNav }

    [field: SerializeField] public ProcedureType Type { get; private set; }
    [field: SerializeField] public TextSpeakPhrase ProcedureName { get; private set; } // Stores the procedure name e.g. KJFK7
    [field: SerializeField] public TextSpeakPhrase TransitionName { get; private set; }
    [field: SerializeField] public int TopAltitude { get; private set; }
    [field: SerializeField] public bool HasAltitudeRestrictions { get; private set; } = false;
    [field: SerializeField] public bool HasSpeedRestrictions { get; private set; } = false;
    [field: SerializeField] public int HighestRestriction { get; private set; }
    [field: SerializeField] public int LowestRestriction { get; private set; } = -1;
    [field: SerializeField] public WaypointPath Path { get; private set; } = new WaypointPath();
    public bool HasTransition => !string.IsNullOrEmpty(TransitionName.text);
    public bool HasTopAltitude => TopAltitude > 0;
    const int LOWER_ALT_THRESHOLD = 999999;

    public ProcedureRoute(string airportIcao, TextSpeakPhrase tsProcedureName, string transitionName, 
        List<Waypoint> waypoints, CommonData commonData, bool setType = false, 
        bool hasVM = false, bool hasWaypoint = false)
    {
        ProcedureName = tsProcedureName;
        // Transition names of three characters or fewer are spoken as a VOR and longer ones as a
        // procedure name; an empty name also takes the VOR path.
        string convertedTransitionName = transitionName.Length <= 3 ? 
            WordConverter.ConvertAsVor(transitionName, commonData) : WordConverter.ConvertProcedureName(transitionName, commonData);
        TransitionName = new TextSpeakPhrase(transitionName, convertedTransitionName);
        // The path is filled before the restriction scan, but that scan reads the raw list, so
        // both use the same waypoints.
        Path.PopulatePath(waypoints, true);

        // Determine top altitude where available
        if (!string.IsNullOrEmpty(tsProcedureName.text))
            TopAltitude = commonData.CustomUserDataAsset.TryGetTopAltitude(airportIcao, tsProcedureName.text);

        // HighestRestriction starts at 0, so a route with no altitude restrictions reports 0 for
        // both highest and lowest.
        HighestRestriction = 0;
        // The threshold is the "nothing found yet" mark; a restriction at or above it would never
        // count as the lowest.
        int lowestRestriction = LOWER_ALT_THRESHOLD;
        foreach(Waypoint waypoint in waypoints)
        {
            if (waypoint.HasAltRestriction)
            {
                // Min and Max restriction work
                HasAltitudeRestrictions = true;
                if (waypoint.altRestrictionLower > HighestRestriction)
                    HighestRestriction = waypoint.altRestrictionLower;
                if (waypoint.altRestrictionUpper > HighestRestriction)
                    HighestRestriction = waypoint.altRestrictionUpper;

                // Bounds of 0 or less are skipped so an unset bound cannot become the lowest
                // restriction.
                if (waypoint.altRestrictionLower > 0 && waypoint.altRestrictionLower < lowestRestriction)
                    lowestRestriction = waypoint.altRestrictionLower;
                if (waypoint.altRestrictionUpper > 0 && waypoint.altRestrictionUpper < lowestRestriction)
                    lowestRestriction = waypoint.altRestrictionUpper;
            }
        }
        int speedRestrictionIndex = waypoints.FindIndex(x => x.HasSpeedRestriction);
        HasSpeedRestrictions = speedRestrictionIndex != -1;

        // Set lowest restriction where one was found
        if (lowestRestriction != LOWER_ALT_THRESHOLD)
            LowestRestriction = lowestRestriction;
        // With no positive restriction, lowest falls back to highest. Example: bounds 5000 and
        // 11000 give 11000 and 5000; no restrictions give 0 and 0.
        if (LowestRestriction == -1)
            LowestRestriction = HighestRestriction;

        // Cease execution where no waypoints are loaded
        if (waypoints.Count == 0) return;

        // The flags are trusted as given; without setType the type is left at None whatever the
        // waypoints contain.
        if(setType)
        {
            // Set type of procedure
            if (!hasVM && hasWaypoint) // Has no VMs but does have altitude restrictions
                Type = ProcedureType.RNav;
            else if (hasVM && hasWaypoint) // Has VM's and has altitude restrictions
                Type = ProcedureType.Hybrid;
            else if (!hasWaypoint) // Does not have altitude restrictions
                Type = ProcedureType.Vectors;
            else // Outlier, should not happen
                Type = ProcedureType.PilotNav;
        }
    }
    
    // Function returns the first waypoint in a procedure
    public Waypoint ReturnFirstWaypointInProcedure()
    {
        // An empty path returns the invalid-waypoint marker rather than throwing, and callers must
        // check for it.
        if (Path.Waypoints.Count == 0) 
            return Waypoint.invalidWaypoint;
        return Path.Waypoints[0];
    }

    // Function returns the last waypoint in the procedure (may not be a transitioning waypoint)
    public Waypoint ReturnLastWaypointInProcedure()
    {
        if (Path.Waypoints.Count == 0) return Waypoint.invalidWaypoint;
        return Path.Waypoints.Last();
    }

    // Function returns the name of the procedure without its numer e.g. SULLY2 = SULLY. Used to define ILS fix
    public string ReturnProcedureNameBase()
    {
        // This cuts at the first digit, so "SULLY2" gives "SULLY"; a name starting with a digit
        // gives an empty string.
        for (int i = 0; i < ProcedureName.text.Length; i++)
            if (char.IsNumber(ProcedureName.text[i])) return ProcedureName.text.Substring(0, i);

        // No numbers found, return full string
        return ProcedureName.text;
    }

    // Function return the next Alt Restrction after the current waypoint
    public int ReturnNextAltRestriction(string startingWpId)
    {
        // The search includes the starting waypoint itself, and an id not in the path searches
        // from the first waypoint.
        int nextWp = Path.Waypoints.FindIndex(x => x.nameId == startingWpId);
        if (nextWp == -1) nextWp = 0;
        for (int i = nextWp; i < Path.Waypoints.Count; i++)
        {
            Waypoint checkWaypoint = Path.Waypoints[i];
            if (checkWaypoint.HasAltRestriction)
            {
                // Mins and max defined - return the lower of the 2
                if (checkWaypoint.altRestrictionUpper != Waypoint.noRestrictionFlag && checkWaypoint.altRestrictionLower != Waypoint.noRestrictionFlag)
                    return Mathf.Min(checkWaypoint.altRestrictionUpper, checkWaypoint.altRestrictionLower);

                // No upper restriction - return lower only
                if (checkWaypoint.altRestrictionUpper == Waypoint.noRestrictionFlag) return checkWaypoint.altRestrictionLower;

                // No lower restriction - return upper only (likely unreachable due to varriability in lower/upper defintion
                return checkWaypoint.altRestrictionUpper;
            }
        }
        
        // The no-restriction flag is returned as a marker, so check for it before comparing it as
        // an altitude.
        return Waypoint.noRestrictionFlag; // No restrictions found
    }

    // Retunr the lowest altitude restriction value available for this procedure
    public int ReturnLowestAltRestriction()
    {
        bool valueFound= false;
        int lowestRestriction = int.MaxValue;
        foreach(Waypoint wp in Path.Waypoints)
        {
            if(wp.HasAltRestriction)
            {
                // Mins and max defined - return the lower of the 2
                int check;
                if (wp.altRestrictionUpper != Waypoint.noRestrictionFlag && wp.altRestrictionLower != Waypoint.noRestrictionFlag)
                    check = Mathf.Min(wp.altRestrictionUpper, wp.altRestrictionLower);

                // No upper restriction - return lower only
                else if (wp.altRestrictionUpper == Waypoint.noRestrictionFlag) check = wp.altRestrictionLower;

                // No lower restriction - return upper only (likely unreachable due to varriability in lower/upper defintion
                else check = wp.altRestrictionUpper;
                // Each restricted waypoint is reduced to its lower bound when both are set, and
                // the smallest of those across the path wins.
                if(check <= lowestRestriction)
                {
                    valueFound = true;
                    lowestRestriction = check;
                }
            }
        }

        if (valueFound) return lowestRestriction;
        else return Waypoint.noRestrictionFlag; // No restrictions found
    }

    // Search backwards through the restriction list to retrieve the last altitude
    // restriction at the end of the procedure
    public int ReturnLastAltRestriction()
    {
        for (int i = Path.Waypoints.Count - 1; i >= 0; i--)
        {
            Waypoint checkWaypoint = Path.Waypoints[i];
            if(checkWaypoint.HasAltRestriction)
            {
                // A below-lower restriction at the last restricted waypoint counts as no floor and
                // gives 0.
                if (checkWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower)
                    return 0;

                // Mins and max defined - return the lower of the 2
                if (checkWaypoint.altRestrictionUpper != Waypoint.noRestrictionFlag && checkWaypoint.altRestrictionLower != Waypoint.noRestrictionFlag)
                    return Mathf.Min(checkWaypoint.altRestrictionUpper, checkWaypoint.altRestrictionLower);

                // No upper restriction - return lower only
                else if (checkWaypoint.altRestrictionUpper == Waypoint.noRestrictionFlag) return checkWaypoint.altRestrictionLower;

                // No lower restriction - return upper only (likely unreachable due to varriability in lower/upper defintion
                else return checkWaypoint.altRestrictionUpper;
            }
        }
        return Waypoint.noRestrictionFlag;
    }

    public int ReturnLowestPlannedAlt()
    {
        bool altFound = false;
        int lowestAlt = int.MaxValue;
        // A planned altitude of 0 or the no-restriction flag means "not planned" and is ignored.
        foreach (Waypoint waypoint in Path.Waypoints)
            if (waypoint.plannedAlt != 0 &&
                waypoint.plannedAlt != Waypoint.noRestrictionFlag &&
                waypoint.plannedAlt <= lowestAlt)
            {
                altFound = true;
                lowestAlt = waypoint.plannedAlt;
            }

        if (altFound)
            return lowestAlt;

        return Waypoint.noRestrictionFlag;
    }

    public int ReturnHighestPlannedAlt()
    {
        bool altFound = false;
        // Starting at 0 is enough because only positive planned altitudes are expected; altFound
        // still decides between a result and the flag.
        int highestAlt = 0;
        foreach (Waypoint waypoint in Path.Waypoints)
            if (waypoint.plannedAlt != 0 &&
                waypoint.plannedAlt != Waypoint.noRestrictionFlag &&
                waypoint.plannedAlt >= highestAlt)
            {
                altFound = true;
                highestAlt = waypoint.plannedAlt;
            }

        if (altFound)
            return highestAlt;

        return Waypoint.noRestrictionFlag;
    }

    // Updates the altitude at a waypoint without any consideratino of current altitude
    public void UpdatePlannedAltWaypoint(string waypointId, int newAlt)
    {
        // The id must exist in the path; the copy is written back so the change holds even if
        // Waypoint is a value type.
        int wpIndex = Path.Waypoints.FindIndex(x => x.nameId == waypointId);
        Waypoint waypoint = Path.Waypoints[wpIndex];
        waypoint.plannedAlt = newAlt;
        Path.Waypoints[wpIndex] = waypoint;
    }
}
