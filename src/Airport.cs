/*
 * Holds one airport's runway, procedure, gate and radio frequency data, and derives live state
 * from it: extended runway geometry and flags, which comms exist and which one serves a role or
 * runway, which runways are active from METAR wind and an operations table, each aircraft's
 * runway, an approach type and a generated ATIS. The runways and comms lists are shared, mutable
 * state. The Prune, Set and Apply passes rewrite comms and end by recomputing the has-flags
 * through DefineHasComms. Runway selection reads the active flags that DefineRunwaysFromMetar
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WebSocketSharp;
using Pathing;
using TorriLio;
using static Pathing.TaxiPathCalculator;
using System.Data;
using AsyncOperation = UnityEngine.AsyncOperation;
using Vector3 = UnityEngine.Vector3;
using Random = UnityEngine.Random;

/// <summary>
/// Marked serializable so Unity can serialize its public fields; the runways and comms lists are
/// rewritten in place by the setup methods below, so each reader sees whatever the last pass left.
/// </summary>
[System.Serializable]
public class Airport
{
    /// <summary>
    /// Serves as the database key in SetPreferredFrequencies, the operations lookup key, the log
    /// prefix and the source of areaCode and region.
    /// </summary>
    public string icaoId;
    public string name;
    /// <summary>
    /// When true, the active runway passes skip every runway that has no approach procedure.
    /// </summary>
    public bool hasIfr;
    public double latitude;
    public double longitude;
    public int elevationFeet;
    public string areaCode;
    public float magneticVariation;
    /// <summary>
    /// Added to the METAR wind direction through AdjustHeadingWithDeclination before the wind is
    /// compared with runway bearings.
    /// </summary>
    public int magneticDeclination;
    public int transitionLevel;
    /// <summary>
    /// Set by SetAreaCodeAndRegion; ICAO makes QueryApproachTypeFromMetar return Procedure whenever
    /// a METAR exists.
    /// </summary>
    public Phraseology region;
    /// <summary>
    /// Controls several branches. ApplyOpsFrequencies does nothing unless it is set. The
    /// simbriefRunway fallback without a METAR runs only when it is not set. Departure selection
    /// measures taxi paths only when it is set. Several log calls also pass it as their second
    /// argument.
    /// </summary>
    public bool isPlayerAirport = false;

    // Frequency
    public bool hasAtisFrequency = false;
    public bool hasClearanceFrequency = false;
    // Specific frequencies for operations
    public bool hasOperationsDefinedFrequencies = false;
    public bool hasSpecificApproachFrequency = false;
    public bool hasSpecificDepartureFrequency = false;
    /// <summary>
    /// True when a combined ApproachDeparture comm exists, which makes both derived properties
    /// below true.
    /// </summary>
    public bool hasApproachDepartureFrequency;
    // Frequencies deciphered by runway
    public bool hasTowerFrequency = false;
    public bool hasGroundFrequency = false;
    
    // LLM ATIS
    public string atisInformationPhonetic;
    public string atisInformationLetter;
    /// <summary>
    /// Passed together with atisInformationTime to ParseMetarToAtis in GenerateAtis.
    /// </summary>
    public int atisInformationIndex;
    public string atisInformationTime;

    public bool metarUpdating;
    /// <summary>
    /// An empty string and the literal FAILED are both treated as no METAR by the parsing methods.
    /// </summary>
    public string metar = string.Empty;
    public string atis = string.Empty;
    /// <summary>
    /// The combined comm counts for both roles, so each property is true when either the specific
    /// comm or the shared one exists.
    /// </summary>
    public bool hasDepartureFrequency => hasSpecificDepartureFrequency || hasApproachDepartureFrequency;
    public bool hasApproachFrequency => hasSpecificApproachFrequency || hasApproachDepartureFrequency;
    /// <summary>
    /// Stays -1 until QueryApproachTypeFromMetar runs; that method resets it to 0 and then fills it
    /// from the METAR.
    /// </summary>
    public int visibilityMiles = -1;

    public enum ApproachType
    {
        Undefined,
        Procedure,
        Visual,
    }

    /// <summary>
    /// Produced by GetRunwayStatus. DefineRunwaysFromMetar tries Headwind and LowCrosswind runways
    /// first and Crosswind second. Tailwind runways are reached only through the wind-independent
    /// fallbacks.
    /// </summary>
    public enum RunwayWindStatus
    {
        Headwind,
        Crosswind,
        Tailwind,
        LowCrosswind,
    }
    public ApproachType approachType;
    /// <summary>
    /// Together with GAParkingCount, sent in the job string built by GenerateStaticAircraft.
    /// </summary>
    public int AirlineParkingCount;
    public int GAParkingCount;
    public bool isInitialTrafficInserted;

    [Space]
    public AirportInstance airportInstance;
    /// <summary>
    /// False whenever airportInstance is missing; otherwise it defers to the path calculator.
    /// </summary>
    public bool PathTreeReady => airportInstance && airportInstance.Pathing.PathCalculator.PathTreeReady;
    public WorldCoordinate WorldCoord => new WorldCoordinate(latitude, longitude);

    [Space]
    public List<GateDetails> gates;
    /// <summary>
    /// Fallback runway for when the METAR or wind cannot decide. Some checks compare only its
    /// digits and others compare the exact identifier.
    /// </summary>
    public string simbriefRunway = string.Empty;

    /// <summary>
    /// SetExtraRunwayDetails and DefineRunwaysFromMetar write into these objects in place,
    /// including end coordinates, identifiers and active flags.
    /// </summary>
    public List<RunwayDetails> runways;
    /// <summary>
    /// Matched to runways by runwayIdentifier; an approachType of exactly ILS sets hasIls.
    /// </summary>
    public List<Approach> approaches;
    public List<Sid> sids;
    public List<Star> stars;

    // Frequency AKA "Comms".
    public List<CommDetails> comms;

    // Runways aren't linked to frequencies, so unfortunately we need to keep this dictionary
    // in order to pass back operational information to the user when referencing them.
    public Dictionary<string, RunwayDetails> runwaysById = new Dictionary<string, RunwayDetails>();

    // TaxiPoint - Also called the remote node as this is ONLY for players.
    // The pathing network is: Centerline -> Centerline, Centerline -> Pavement, Pavement -> Holding Points (Only done in the Network)
    // Taxi Point are the GPS coordinates that the pathing network uses. Not all of them become part of the network.
    public List<TaxiPointRaw> rawTaxiPoints;
    
    public float DistanceToPlayer = float.MaxValue;

    /// <summary>
    /// Builds the lookup from runways. The first runway with a given identifier wins, and later
    /// duplicates are skipped. SetExtraRunwayDetails re-keys an entry when it renames a runway to
    /// C, so the rename reaches the dictionary only if this ran first.
    /// </summary>
    public void DefineRunwaysById()
    {
        runwaysById.Clear();
        foreach(RunwayDetails aRunway in runways)
        {
            if (!runwaysById.ContainsKey(aRunway.runwayIdentifier))
            {
                runwaysById.Add(aRunway.runwayIdentifier, aRunway);
            }
        }
    }

    /// <summary>
    /// Fuzzy match of gate text. Each gate's key is gateName plus gateNumber, but names longer than
    /// two characters are dropped: A and 12 give A12, while Terminal and 12 give just 12. The gate
    /// with the smallest Damerau-Levenshtein distance to the input wins. Ties keep the earlier
    /// gate, and an empty gates list returns null.
    /// </summary>
    public GateDetails TryReturnGateDetailsFromInput(string input)
    {
        int closestMatch = 9999;
        GateDetails chosenGate = null;
        foreach(GateDetails aGate in gates)
        {
            string gateName = aGate.gateName.Length > 2 ? string.Empty : aGate.gateName;
            int dLf = StringUtilities.GetDamerauLevenshteinDistance(string.Format("{0}{1}", gateName, aGate.gateNumber), input);
            if (dLf < closestMatch)
            {
                closestMatch = dLf;
                chosenGate = aGate;
            }
        }
        return chosenGate;
    }

    /// <summary>
    /// Returns every gate whose type is in the given list, in gates order; an empty gates list logs
    /// an error and returns an empty list, not null.
    /// </summary>
    public List<GateDetails> ReturnGatesOfType(List<GateDetails.GateType> returnGatesOfType)
    {
       List<GateDetails> returnGates = new List<GateDetails>();
       if (gates.Count == 0)
        {
            EventLogger.LogError("No gate data found at airport " + icaoId + "!");
            return returnGates;
        }
        foreach (GateDetails aGate in gates)
        {
            if (returnGatesOfType.Contains(aGate.gateType)) returnGates.Add(aGate);
        }
        return returnGates;
    }

    /// <summary>
    /// True when at least one gate has the given type, since Find returns null only when none does.
    /// </summary>
    public bool ReturnHasGateOfType(GateDetails.GateType gateType)
    {
        return gates.Find(x => x.gateType == gateType) != null;
    }

    /// <summary>
    /// Derives per-runway data in a fixed order: extended lengths and start points, ILS and
    /// procedure flags, parallel flags, reciprocal end points, and finally the C suffix for a
    /// middle runway. The C rename reads hasParallel from the earlier step. The reciprocal step
    /// overwrites the end point that the overrun step moved. End coordinates are changed in place,
    /// so each further call moves overrun ends again.
    /// </summary>
    public void SetExtraRunwayDetails()
    {
        WorldCoordinate thresholdCoord;
        WorldCoordinate overrunCoord;
        foreach (RunwayDetails aRunway in runways)
        {
            // thresholdLength is added directly to lengthFeet. The start point is projected
            // backwards, along the reverse of the magnetic bearing, by the same number passed as
            // meters.
            if (aRunway.thresholdLength > 0)
            {
                aRunway.lengthFeetExtended = aRunway.lengthFeet + (int)aRunway.thresholdLength;
                thresholdCoord = TransformUtilities.WorldCoordProjectionByBearingMeters(new WorldCoordinate(aRunway.latitudeStart, aRunway.longitudeStart), (float)PositionUtilities.GetReverseBearing(aRunway.magneticBearingDegrees), aRunway.thresholdLength);
                aRunway.latitudeStartExtended = thresholdCoord.latitude;
                aRunway.longitudeStartExtended = thresholdCoord.longitude;
            }
            else
            {
                // Without a threshold the extended values copy the plain ones, so later code can
                // read them unconditionally.
                aRunway.lengthFeetExtended = aRunway.lengthFeet;
                aRunway.latitudeStartExtended = aRunway.latitudeStart;
                aRunway.longitudeStartExtended = aRunway.longitudeStart;
            }

            // Unlike the threshold case, the overrun moves latitudeEnd and longitudeEnd themselves
            // forward along the bearing, so no unextended end point is kept.
            if (aRunway.overrunLength > 0)
            {
                aRunway.lengthFeetLanding = aRunway.lengthFeet + (int)aRunway.overrunLength;
                overrunCoord = TransformUtilities.WorldCoordProjectionByBearingMeters(new WorldCoordinate(aRunway.latitudeEnd, aRunway.longitudeEnd), (float)aRunway.magneticBearingDegrees, aRunway.overrunLength);
                aRunway.latitudeEnd = overrunCoord.latitude;
                aRunway.longitudeEnd = overrunCoord.longitude;
            }
            else
            {
                aRunway.lengthFeetLanding = aRunway.lengthFeet;
            }
        }

        foreach(RunwayDetails aRunway in runways)
        {
        // hasIls needs an approach on the exact identifier whose type is exactly the string ILS;
        // an approach filed for 09L does not count for 09.
        List<Approach> approachPerRunway = approaches.Where(appoach => appoach.runwayIdentifier == aRunway.runwayIdentifier && appoach.approachType == "ILS").ToList();

        if (approachPerRunway.Count > 0)
            {
                aRunway.hasIls = true;
            }
            else
            {
                aRunway.hasIls = false;
            }
        }

        foreach(RunwayDetails aRunway in runways)
        {
            // Any approach type counts here. hasAnyProcedure later keeps runways without
            // procedures out of active selection at IFR airports.
            List<Approach> approachPerRunway = approaches.Where(appoach => appoach.runwayIdentifier == aRunway.runwayIdentifier).ToList();

            if (approachPerRunway.Count > 0)
            {
                aRunway.hasAnyProcedure = true;
            }
            else
            {
                aRunway.hasAnyProcedure = false;
            }
        }

        // Runways whose identifiers reduce to the same digits are parallel: 09L and 09R both
        // reduce to 09. Only a runway compared with itself is skipped, and the inner loop stops at
        // the first match.
        foreach (RunwayDetails aRunway in runways)
        {
            foreach (RunwayDetails compareRunway in runways)
            {
                if (aRunway == compareRunway) continue;

                string aRunwayId = StringUtilities.ReturnNumbersInString(aRunway.runwayIdentifier, false);
                string compareRunwayId = StringUtilities.ReturnNumbersInString(compareRunway.runwayIdentifier, false);
                if (aRunwayId != compareRunwayId) continue;
                
                aRunway.hasParallel = true;
                break;
            }
        }

        // Pairs each runway with another whose center matches within Mathf.Approximately on
        // float-cast coordinates, which for the two ends of one strip means its reciprocal. This
        // runway's end is then set to the other's start. Only the first match is used.
        for (int i = 0; i < runways.Count; i++)
        {
            RunwayDetails aRunway = runways[i];

            for (int j = 0; j < runways.Count; j++)
            {
                if (i == j) continue;
                RunwayDetails compareRunway = runways[j];
                if (!Mathf.Approximately((float)aRunway.longitudeCenter, (float)compareRunway.longitudeCenter)) continue;
                if (!Mathf.Approximately((float)aRunway.latitudeCenter, (float)compareRunway.latitudeCenter)) continue;

                aRunway.latitudeEnd = compareRunway.latitudeStart;
                aRunway.longitudeEnd = compareRunway.longitudeStart;
                break;
            }
        }
        
        // A parallel runway with no L, R or C in its identifier becomes the C runway when both an
        // L and an R with the same digits exist. For example, with 09, 09L and 09R present, 09 is
        // renamed 09C. Its dictionary entry is moved from the old key to the new one.
        foreach(RunwayDetails aRunway in runways)
        {
            if (!aRunway.hasParallel) continue;
            if (aRunway.runwayIdentifier.Contains("L")) continue;
            if (aRunway.runwayIdentifier.Contains("R")) continue;
            if (aRunway.runwayIdentifier.Contains("C")) continue;

            string aRunwayId = StringUtilities.ReturnNumbersInString(aRunway.runwayIdentifier, false);
            bool hasL = false;
            bool hasR = false;
            foreach(RunwayDetails compareRunway in runways)
            {
                string compareRunwayId = StringUtilities.ReturnNumbersInString(compareRunway.runwayIdentifier, false);
                if (aRunwayId != compareRunwayId) continue;
                if (compareRunway.runwayIdentifier.Contains("L"))
                {
                    hasL = true;
                }
                if (compareRunway.runwayIdentifier.Contains("R"))
                {
                    hasR = true;
                }
            }

            if (!hasL) continue;
            if (!hasR) continue;
            aRunway.runwayIdentifier = aRunwayId + 'C';
            if (runwaysById.ContainsKey(aRunwayId))
            {
                RunwayDetails saveRunwayDetails = runwaysById[aRunwayId];
                runwaysById.Remove(aRunwayId);
                runwaysById.Add(aRunway.runwayIdentifier, saveRunwayDetails);
            }
        }
    }

    /// <summary>
    /// Returns the type of the first comm whose commValue appears anywhere inside the input. A
    /// stored 118.3 therefore matches the input 118.300, and list order decides between overlapping
    /// values. Returns None if nothing matches.
    /// </summary>
    public Frequency ReturnFrequencyByComm(string commValue)
    {
        foreach (CommDetails comm in comms)
        {
            if (!commValue.Contains(comm.commValue)) continue;
            return comm.frequency;
        }
        return Frequency.None;
    }
    
    /// <summary>
    /// Three passes. When a runway is given, the first comm of the type that lists that runway, or
    /// has no runway list, is returned. Next comes the first preferred comm of the type, then the
    /// first comm of the type. Returns null when the type is absent.
    /// </summary>
    public CommDetails ReturnCommDetailsByFrequency(Frequency frequency, string currentRunway = "")
    {
        if (!string.IsNullOrEmpty(currentRunway))
        {
            foreach (CommDetails aComm in comms)
            {
                if (aComm.frequency != frequency) continue;
                // A null runwayIds list acts as a wildcard for every runway, while an empty list
                // matches none.
                if (aComm.runwayIds != null)
                {
                    if (!aComm.runwayIds.Exists(aRunway => aRunway == currentRunway)) continue;
                }
                return aComm;
            }
        }

        foreach (CommDetails aComm in comms)
        {
            if (aComm.frequency != frequency) continue;
            if (!aComm.preferred) continue;
            return aComm;
        }

        foreach (CommDetails aComm in comms)
        {
            if (aComm.frequency != frequency) continue;
            return aComm;
        }

        return null;
    }

    /// <summary>
    /// Uses the same substring matching as ReturnFrequencyByComm but returns the comm itself, or
    /// null.
    /// </summary>
    public CommDetails ReturnCommDetailsByComm(string commValue)
    {
        foreach(CommDetails comm in comms)
        {
            if (!commValue.Contains(comm.commValue)) continue;
            return comm;
        }
        return null;
    }

    /// <summary>
    /// False unless both specific flags are set. It then compares the runway-resolved values, so a
    /// runway whose two roles resolve to the same value gives false.
    /// </summary>
    public bool RunwayHasSeperateDepartureApproachComms(string runwayId, CommonData commonData)
    {
        if (!hasSpecificApproachFrequency) return false;
        if (!hasSpecificDepartureFrequency) return false;
        string departureFrequency = ReturnFrequencyByType(Frequency.Departure, commonData, runwayId);
        string approachFrequency = ReturnFrequencyByType(Frequency.Approach, commonData, runwayId);
        return departureFrequency != approachFrequency;
    }

    /// <summary>
    /// Formats the comm's active runways as a suffix such as " (27L, 27R)", or returns an empty
    /// string when there are none.
    /// </summary>
    public string GetActiveRunwaysString(CommDetails commDetails)
    {
        List<string> activeRunways = GetActiveRunwaysStringList(commDetails);
        if (activeRunways.Count() <= 0) return "";
        return " (" + string.Join(", ", activeRunways) + ")";
    }

    /// <summary>
    /// Keeps the comm's runway ids that are active in a role the comm serves. Departure gets active
    /// departures, Approach gets active arrivals, and ApproachDeparture, Ground and Tower get both.
    /// Output follows the order of commDetails.runwayIds, and a null or empty list returns an empty
    /// list.
    /// </summary>
    public List<string> GetActiveRunwaysStringList(CommDetails commDetails)
    {
        if (commDetails.runwayIds == null || commDetails.runwayIds.Count == 0) return new List<string>();
        List<string> commRunwayIds = new List<string>();
        List<RunwayDetails> chooseRunways = new List<RunwayDetails>();

        Frequency[] departureFreqs = new Frequency[] { Frequency.Departure, Frequency.ApproachDeparture, Frequency.Ground, Frequency.Tower};
        Frequency[] landingFreqs = new Frequency[] { Frequency.Approach, Frequency.ApproachDeparture, Frequency.Ground, Frequency.Tower };
        if (departureFreqs.Contains(commDetails.frequency))
            chooseRunways.AddRange(runways.FindAll(aRunway => aRunway.isActiveDeparture));
        if (landingFreqs.Contains(commDetails.frequency))
            chooseRunways.AddRange(runways.FindAll(aRunway => aRunway.isActiveArrival));

        foreach (string runwayId in commDetails.runwayIds)
        {
            RunwayDetails ending = chooseRunways.Find(aRunway => aRunway.runwayIdentifier == runwayId);
            if (ending == null) continue;
            commRunwayIds.Add(ending.runwayIdentifier);
        }
        return commRunwayIds;
    }

    /// <summary>
    /// Returns Departure only when operations-defined comms exist and a specific departure comm is
    /// present. Otherwise it returns the shared ApproachDeparture type, else None.
    /// GetApproachFrequencyType mirrors this for approach.
    /// </summary>
    public Frequency GetDepartureFrequencyType()
    {
        if (hasOperationsDefinedFrequencies)
        {
            if (hasSpecificDepartureFrequency)
            {
                return Frequency.Departure;
            }
        }

        if (hasApproachDepartureFrequency)
        {
            return Frequency.ApproachDeparture;
        }
        return Frequency.None;
    }

    public Frequency GetApproachFrequencyType()
    {
        if (hasOperationsDefinedFrequencies)
        {
            if (hasSpecificApproachFrequency)
            {
                return Frequency.Approach;
            }
        }

        if (hasApproachDepartureFrequency)
        {
            return Frequency.ApproachDeparture;
        }
        return Frequency.None;
    }

    /// <summary>
    /// Runs the same three-pass search as ReturnCommDetailsByFrequency, returning commValue, or an
    /// empty string when no comm of the type exists.
    /// </summary>
    public string ReturnFrequencyByType(Frequency frequency, CommonData commonData, string currentRunway = "")
    {
        List<CommDetails> frequenciesToSearch = comms;
        if (!string.IsNullOrEmpty(currentRunway))
        {
            foreach (CommDetails aComm in frequenciesToSearch)
            {
                if (aComm.frequency != frequency) continue;
                if (aComm.runwayIds != null)
                {
                    if (aComm.runwayIds.Exists(aRunway => aRunway == currentRunway) == false) continue;
                }
                return aComm.commValue;
            }
        }
        foreach(CommDetails aComm in frequenciesToSearch)
        {
            if (aComm.frequency != frequency) continue;
            if (aComm.preferred == false) continue;
            return aComm.commValue;
        }
        foreach(CommDetails aComm in frequenciesToSearch)
        {
            if (aComm.frequency != frequency) continue;
            return aComm.commValue;
        }
        return string.Empty;
    }

    public bool ReturnHasFrequency(Frequency frequency)
    {
        foreach(CommDetails comm in comms)
        {
            if (comm.frequency == frequency) return true;
        }
        return false;
    }
    /// <summary>
    /// Resolves comms that share one commValue. The grouping collects every comm whose value also
    /// belongs to another comm, sorted by the Frequency enum value. An entry that is the only
    /// remaining comm of its type keeps its value and removes the other types on it; otherwise the
    /// entry itself is removed. Survivors then record shared types, Center comms are dropped, the
    /// list is sorted by type in descending order, and colliding UNICOM or approach-side comms are
    /// removed.
    /// </summary>
    public void PruneDuplicateFrequencies()
    {
        List<CommDetails> duplicates = comms
            .GroupBy(c => c.commValue) // Group by related property
            .Where(g => g.Skip(1).Any()) // Filter for groups with two or more entries
            .SelectMany(g => g) // Flatten the groups
            .OrderBy(c => c.frequency) // Sort by category property
            .ToList();
        
        // Now remove any duplicates that we don't want
        List<CommDetails> duplicatesToRemove = new List<CommDetails>();
        for (int i = 0; i < duplicates.Count; i++)
        {
            CommDetails duplicate = duplicates[i];
            // Clearance, ATIS, and Unicom frequencies can be kept
            if (ReturnCommsOfFreqType(duplicate.frequency) == 1)
            {
                duplicatesToRemove.Add(duplicate);
                foreach (CommDetails aComm in duplicates)
                {
                    if (aComm.commValue != duplicate.commValue) continue;
                    if (aComm.frequency == duplicate.frequency) continue;
                    RemoveComm(aComm);
                }
                // The group leaves the list; the index steps back over its entries up to here.
                i -= duplicates.Take(i + 1).Count(c => c.commValue == duplicate.commValue);
                duplicates.RemoveAll(c => c.commValue == duplicate.commValue);
            }
            // But everything else we don't need on North American sims
            else
            {
                // RemoveComm deletes one comm that matches both type and value, so each identical
                // twin is removed on its own turn.
                RemoveComm(duplicate);
            }
        }
        
        // Each comm appends the type of every other comm with the same value; ReturnSharedIsLower
        // reads these lists. They are appended to, never cleared here.
        foreach (CommDetails aComm in comms)
        {
            foreach (CommDetails bComm in comms)
            {
                if (aComm.Equals(bComm)) continue;
                if (aComm.commValue != bComm.commValue) continue;
                aComm.sharedFrequencies.Add(bComm.frequency);
            }
        }
        
        // OrderBy followed by Reverse leaves comms sorted by Frequency value, highest first, with
        // equal types in reverse of their previous order.
        comms = comms.OrderBy(t => t.frequency).Reverse().ToList();
        for (int i = comms.Count - 1; i >= 0; i--)
        {
            if (comms[i].frequency == Frequency.Center)
            {
                comms.RemoveAt(i);
            }
        }

        DefineHasComms();
        // Convert the center frequency to the current area's frequency
        FrequencyCenter freqCenter = AirspaceData.GetFrequencyCenter(WorldCoord, 0);
        // If AirspaceData returns an empty result this stays 0.000, so only a comm whose value is
        // literally 0.000 could match in the loop below.
        string centerFrequency = "0.000";
        if (!freqCenter.IsEmpty)
        {
            // Formatted with the invariant culture and trimmed so it can be compared as a string
            // with commValue.
            centerFrequency = StringUtilities.TrimFrequency(freqCenter.Frequency.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        
        // Now, convert tower -> unicom and center -> tower if there's not a tower frequency, and remove any leftover duplicates
        for (int i = comms.Count - 1; i >= 0; i--) {
            if (comms.Exists(aClasshComm =>
                    {
                        return aClasshComm.commValue == comms[i].commValue && comms[i].frequency == Frequency.UNICOM && aClasshComm.frequency == Frequency.Tower;
                    }))
            {
                comms.RemoveAt(i);
                DefineHasComms();
                continue;
            }

            if (new Frequency[]{Frequency.Departure, Frequency.Approach, Frequency.ApproachDeparture}.Contains(comms[i].frequency))
            {
                if(comms[i].commValue == centerFrequency)
                {
                    comms.RemoveAt(i);
                    DefineHasComms();
                }
            }
            
        }
    }

    /// <summary>
    /// Keeps only comms whose value parses to at least 118 and below 137, so 136.975 stays and
    /// 137.000 goes. float.Parse throws on a null or non-numeric value.
    /// </summary>
    public void PruneFrequenciesNotTunable()
    {
        for (int i = comms.Count - 1; i >= 0; i--)
        {
            if (float.Parse(comms[i].commValue, System.Globalization.CultureInfo.InvariantCulture) < 137 && float.Parse(comms[i].commValue, System.Globalization.CultureInfo.InvariantCulture) >= 118) continue;
            comms.RemoveAt(i);
        }
    }

    /// <summary>
    /// Runs one database query per comm and sets preferred when any row matches this airport and
    /// value under the listed filters. It only ever sets preferred to true, never back to false.
    /// Single quotes in the identifier and the value are doubled before they are placed into the
    /// SQL text.
    /// </summary>
    public void SetPreferredFrequencies()
    {
        for (int i = comms.Count - 1; i >= 0; i--)
        {
            string queryString = @"SELECT *  
                    FROM tbl_airport_communication
                    WHERE airport_identifier = '" + (icaoId ?? string.Empty).Replace("'", "''") + @"'
                    AND communication_frequency = '" + (comms[i].commValue ?? string.Empty).Replace("'", "''") + @"'
                    AND frequency_units = 'V'
                    AND communication_type IN ('ATI','TWR','GND','APP','DEP','CLD')
                    AND (service_indicator IS NULL OR service_indicator NOT LIKE '%S%')
                    ORDER BY communication_frequency";
            // A new connection is opened and disposed for each comm by the using block.
            using (DatabaseConnection connection = new DatabaseConnection())
            {
                connection.ExecuteQuery(queryString, record =>
                {
                    comms[i].preferred = true;
                });
            }
        }
    }

    // Adds similar comms already assigned to a duplicate frequency
    public void ApplyOpsFrequencies()
    {
        // Only the player's airport takes operations frequencies. If there are no runway frequency
        // entries, every specific Departure and Approach comm is removed and their flags cleared,
        // while combined and other comms stay.
        if (!isPlayerAirport) return;
        AirportOps.AirportOperations? airportOperations = airportInstance.CommonData.AirportOps.ReturnOpsByIcao(icaoId);
        if (airportOperations == null || airportOperations.Value.runway_frequencies == null || airportOperations.Value.runway_frequencies.Count == 0)
        {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Departure);
            hasSpecificDepartureFrequency = false;
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Approach);
            hasSpecificApproachFrequency = false;
            return;
        }

        // Each flag becomes true when a new comm of its type is created from the operations data;
        // the cleanup after the loop reads them.
        bool removedTowerDuplicate = false;
        bool removedGroundDuplicate = false;
        bool removedDepartureDuplicate = false;
        bool removedApproachDuplicate = false;
        bool removedDepartureApproachDuplicate = false;
        foreach (AirportOps.AirportOperationsFrequency opsFreq in airportOperations.Value.runway_frequencies)
        {
            // Process assigning existing frequencies
            if (!opsFreq.towerComm.frequency.IsNullOrEmpty())
            {
                // Only comms already created from operations can match, so the first entry for a
                // value always creates a new comm. Later entries whose value the stored one starts
                // with add their runway ids to it.
                CommDetails towerComm = comms.Find(aComm => aComm.frequency == Frequency.Tower && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.towerComm.frequency));
                if (towerComm == null)
                {
                    towerComm = new CommDetails(opsFreq.towerComm.frequency);
                    towerComm.frequency = Frequency.Tower;
                    towerComm.commName = opsFreq.towerComm.name.ToUpper();
                    towerComm.runwayIds = opsFreq.runwayid.ToList();
                    towerComm.fromOperations = true;
                    removedTowerDuplicate = true;
                    comms.Add(towerComm);
                }
                else
                {
                    towerComm.runwayIds.AddRange(opsFreq.runwayid.ToList());
                }
            }
            if (!opsFreq.groundComm.frequency.IsNullOrEmpty())
            {
                CommDetails groundComm = comms.Find(aComm => aComm.frequency == Frequency.Ground && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.groundComm.frequency));
                if (groundComm == null)
                {
                    groundComm = new CommDetails(opsFreq.groundComm.frequency);
                    groundComm.frequency = Frequency.Ground;
                    groundComm.commName = opsFreq.groundComm.name.ToUpper();
                    groundComm.runwayIds = opsFreq.runwayid.ToList();
                    groundComm.fromOperations = true;
                    removedGroundDuplicate = true;
                    comms.Add(groundComm);
                }
                else
                {
                    groundComm.runwayIds.AddRange(opsFreq.runwayid.ToList());
                }
            }
            
            // If they're not the same frequency, then process the Departure / Approach frequencies
            // For the case where they are, add comms to the airport and filter it down later automatically.
            if (opsFreq.departureComm.frequency != opsFreq.approachComm.frequency)
            {
                if (!opsFreq.departureComm.frequency.IsNullOrEmpty())
                {
                    CommDetails departureComm = comms.Find(aComm => 
                        aComm.frequency == Frequency.Departure && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.departureComm.frequency));
                    if (departureComm == null)
                    {
                        departureComm = new CommDetails(opsFreq.departureComm.frequency);
                        departureComm.frequency = Frequency.Departure;
                        departureComm.commName = opsFreq.departureComm.name.ToUpper();
                        departureComm.runwayIds = opsFreq.runwayid.ToList();
                        departureComm.fromOperations = true;
                        removedDepartureDuplicate = true;
                        comms.Add(departureComm);
                    } else {
                        departureComm.runwayIds.AddRange(opsFreq.runwayid.ToList());
                    }
                }
                if (!opsFreq.approachComm.frequency.IsNullOrEmpty())
                {
                    CommDetails approachComm = comms.Find(aComm =>
                        aComm.frequency == Frequency.Approach && aComm.fromOperations && aComm.commValue.StartsWith(opsFreq.approachComm.frequency));
                    if (approachComm == null) {
                        approachComm = new CommDetails(opsFreq.approachComm.frequency);
                        approachComm.frequency = Frequency.Approach;
                        approachComm.commName = opsFreq.approachComm.name.ToUpper();
                        approachComm.runwayIds = opsFreq.runwayid.ToList();
                        approachComm.fromOperations = true;
                        removedApproachDuplicate = true;
                        comms.Add(approachComm);
                    } else {
                        approachComm.runwayIds.AddRange(opsFreq.runwayid.ToList());
                    }
                }
            }
            else
            {
                if (!opsFreq.departureComm.frequency.IsNullOrEmpty())
                { 
                    CommDetails equalComm = comms.Find(aComm =>
                        aComm.frequency == Frequency.ApproachDeparture && aComm.commValue.StartsWith(opsFreq.departureComm.frequency));
                    // Fall back to any combined approach / departure frequency when none matches the operations frequency.
                    if (equalComm == null)
                    {
                        equalComm = comms.Find(aComm => 
                            aComm.frequency == Frequency.ApproachDeparture);
                    }

                    // The combined comm is reused rather than created: its value, name and runway
                    // ids are overwritten with the operations data. If no ApproachDeparture comm
                    // exists at all, nothing is added for this entry.
                    if (equalComm != null)
                    {
                        equalComm.commValue = opsFreq.departureComm.frequency;
                        equalComm.commName = opsFreq.departureComm.name.ToUpper();
                        equalComm.runwayIds = opsFreq.runwayid;
                        equalComm.fromOperations = true;
                        removedDepartureApproachDuplicate = true;
                        comms.Add(equalComm);
                    }
                }
            }
        }
        
        // First assignment round - Line up any duplicate frequencies for the same job we can manually define.
        // Deletes old frequencies with the same type after assigning new frequencies.
        
        // Like modifying a frequency for departure, instead of having to go to approach.
        // Ground and tower is easier, just replace whatever is there with the assigned ones.
        // If there's a new frequency, remove the duplicate.
        if (removedTowerDuplicate)
        {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Tower && !aComm.fromOperations);
            hasTowerFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Tower && aComm.fromOperations);
        }
        if (removedGroundDuplicate)
        {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Ground && !aComm.fromOperations);
            hasGroundFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Ground && aComm.fromOperations);
        }
        // Approach-side cleanup runs only when both a new departure and a new approach were
        // created, or a combined comm was taken over. A single new departure or approach leaves
        // the older approach-side comms in place.
        if ((removedDepartureDuplicate && removedApproachDuplicate) || removedDepartureApproachDuplicate)
        {
            comms.RemoveAll(aComm => aComm.frequency == Frequency.ApproachDeparture && !aComm.fromOperations);
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Approach && !aComm.fromOperations);
            comms.RemoveAll(aComm => aComm.frequency == Frequency.Departure && !aComm.fromOperations);
            hasApproachDepartureFrequency = comms.Exists(aComm => aComm.frequency == Frequency.ApproachDeparture && aComm.fromOperations);
            hasSpecificDepartureFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Departure && aComm.fromOperations);
            hasSpecificApproachFrequency = comms.Exists(aComm => aComm.frequency == Frequency.Approach && aComm.fromOperations);
        }
        // Recomputes every has-flag from the final list, replacing the values assigned just above.
        DefineHasComms();
    }

    /// <summary>
    /// Clears every has-flag and derives it again from comms, so it can be called after any
    /// removal. Tower, Ground and Clearance count only where ReturnSharedIsLower lets the comm
    /// claim its shared value. Approach and Departure also set hasOperationsDefinedFrequencies.
    /// </summary>
    public void DefineHasComms()
    {
        // Select all frequency results and compare them against the list of expected ones.
        hasAtisFrequency = false;
        hasClearanceFrequency = false;
        hasSpecificApproachFrequency = false;
        hasSpecificDepartureFrequency = false;
        hasApproachDepartureFrequency = false;
        hasOperationsDefinedFrequencies = false;
        hasTowerFrequency = false;
        hasGroundFrequency = false;
        foreach (CommDetails aComm in comms)
        {
            if (aComm.frequency == Frequency.ATIS)
            {
                hasAtisFrequency = true;
            }
            if (aComm.frequency == Frequency.ApproachDeparture)
            {
                hasApproachDepartureFrequency = true;
            }
            if (aComm.frequency == Frequency.Approach)
            {
                hasSpecificApproachFrequency = true;
                hasOperationsDefinedFrequencies = true;
            }
            if (aComm.frequency == Frequency.Departure)
            {
                hasSpecificDepartureFrequency = true;
                hasOperationsDefinedFrequencies = true;
            }
            if (aComm.frequency == Frequency.Tower && ReturnSharedIsLower(aComm))
            {
                hasTowerFrequency = true;
            }
            if (aComm.frequency == Frequency.Ground && ReturnSharedIsLower(aComm))
            {
                hasGroundFrequency = true;
            }
            if (aComm.frequency == Frequency.Clearance && ReturnSharedIsLower(aComm))
            {
                hasClearanceFrequency = true;
            }
        }
    }

    /// <summary>
    /// Returns true when there are no shared types. Otherwise it returns false as soon as any
    /// shared type has a larger enum value than this comm's type. On a shared value, only the type
    /// with the largest enum value reports itself. A Tower comm ignores a shared UNICOM.
    /// </summary>
    private bool ReturnSharedIsLower(CommDetails commDetails)
    {
        if (commDetails.sharedFrequencies.Count == 0) return true;
        int currentFrequency = ((int)commDetails.frequency);
        foreach (Frequency otherFrequency in commDetails.sharedFrequencies)
        {
            // Special exception code to prevent letting unicom being deleted in the north american sim
            if (commDetails.frequency == Frequency.Tower && otherFrequency == Frequency.UNICOM) continue;
            int otherCurrentFrequency = (int)otherFrequency;
            if (currentFrequency < otherCurrentFrequency) return false;
        }
        return true;
    }

    public void SetApproachType(ApproachType approachType)
    {
        this.approachType = approachType;
    }

    /// <summary>
    /// Parses the METAR for the lowest BKN or OVC layer in feet and for visibility, storing the
    /// visibility in visibilityMiles as a side effect. The decision then follows a precedence. A
    /// forced debug type wins first. An unknown runway gives Undefined. A missing or failed METAR
    /// gives Procedure, and so does the ICAO region. Only then can the weather give Visual.
    /// </summary>
    public ApproachType QueryApproachTypeFromMetar(string runwayId, CommonData commonData)
    {
        List<string> metarSplit = StringUtilities.ReturnWordsInStringAsList(metar);
        visibilityMiles = 0;
        int cloudCeiling = 9999;
        foreach (string word in metarSplit)
        {
            if (word == "BKN") continue;
            if (word.Contains("OVC") || word.Contains("BKN"))
            {
                string cloudsOvercast = StringUtilities.ReturnNumbersInString(word, false);
                if (cloudsOvercast != "")
                {
                    // Layer heights are in hundreds of feet: BKN035 gives 35 and so 3500 feet. The
                    // lowest layer wins.
                    int cloudsOvercastInt = int.Parse(cloudsOvercast) * 100;
                    if (cloudsOvercastInt < cloudCeiling) cloudCeiling = cloudsOvercastInt;
                }
            }
            if (word.EndsWith("SM"))
            {
                // Fractional visibilities are skipped, leaving visibilityMiles at 0 or at an
                // earlier whole value; 10SM gives 10.
                if (word.Contains("1/4")) continue;
                if (word.Contains("1/2")) continue;
                if (word.Contains("3/4")) continue;
                string visibility = StringUtilities.ReturnNumbersInString(word, false);
                if (visibility != "")
                {
                    visibilityMiles = int.Parse(visibility);
                }
            }
            // A word beginning with lower-case is that contains IFR or MVFR sets visibility back
            // to 0, which rules out Visual.
            if (word.StartsWith("is"))
            {
                if (word.Contains("IFR") || word.Contains("MVFR"))
                {
                    visibilityMiles = 0;
                }
            }
        }

        if (commonData.DebugData.ForceApproachType != ApproachType.Undefined)
        {
            return commonData.DebugData.ForceApproachType;
        }
        if (string.IsNullOrEmpty(runwayId) || !runwaysById.ContainsKey(runwayId))
        {
            EventLogger.Log("Trying to assign approach type to runway " + runwayId + " but runway does not exist at " + icaoId + ".", true);
            return ApproachType.Undefined;
        }
        int airportElevation = elevationFeet;

        // Prefer procedure approaches if we cannot fetch the METAR.
        if (string.IsNullOrEmpty(metar) || metar == "FAILED")
        {
            EventLogger.Log("Trying to assign approach type to airport " + icaoId + ", but no metar data exists.", true);
            return ApproachType.Procedure;
        }

        if (region == Phraseology.ICAO)
        {
            // International regions always use procedure approaches
            return ApproachType.Procedure;
        }
        
        // Converts the ceiling to height above the airport, clamped at 0. With elevation 500 and
        // BKN050, 5000 minus 500 gives 4500, which passes the 4000 test. With no layer the 9999
        // starting value is used, so an airport above 5999 feet never gets Visual.
        cloudCeiling = Mathf.Max(cloudCeiling - airportElevation, 0);

        if (visibilityMiles >= 8 && cloudCeiling > 4000)
        {
            return ApproachType.Visual;
        }
        return ApproachType.Procedure;
    }

    /// <summary>
    /// A single candidate is returned directly. An empty list is filled with all active departure
    /// runways, which changes the caller's list, and a single result is again returned directly.
    /// Otherwise the choice goes to ReturnClosestRunwayByPathDistance.
    /// </summary>
    private string ReturnClosestActiveDepartureRunwayByPathDistance(Aircraft aircraft, PlayerData playerData, List<RunwayDetails> runwaysToCheck)
    {
        if (runwaysToCheck.Count == 1)
        {
            return runwaysToCheck[0].runwayIdentifier;
        }
        else if (runwaysToCheck.Count == 0)
        {
            runwaysToCheck.AddRange(runways.FindAll(aRunway => aRunway.isActiveDeparture));
            if (runwaysToCheck.Count == 1)
            {
                return runwaysToCheck[0].runwayIdentifier;
            }
        }
        return ReturnClosestRunwayByPathDistance(aircraft, playerData, runwaysToCheck);
    }

    /// <summary>
    /// For each candidate, finds the taxi point on the extended runway closest to the aircraft. It
    /// then asks the path calculator for an outgoing route to that point and sums the straight
    /// segments between consecutive path points. The shortest total wins, and on equal totals the
    /// later runway wins. A null route for any runway ends the whole search with an empty string,
    /// as does an empty candidate list.
    /// </summary>
    public string ReturnClosestRunwayByPathDistance(Aircraft aircraft, PlayerData playerData, List<RunwayDetails> considerRunways)
    {
        RunwayDetails closestRunway = null;
        AirportPathing airportPathing = airportInstance.Pathing;
        Vector3 aircraftPosition = aircraft.WorldPosition.Position;
        float closestDistance = Single.MaxValue;
        foreach (RunwayDetails runway in considerRunways)
        {
            string runwayId = runway.runwayIdentifier;

            // We are actually going down the other end of the runway for arrival
            Vector3 runwayExtendedStart = airportInstance.Pathing.ReturnRunwayPathById(runwayId).
                ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, aircraftPosition);

            TaxiReadback potentialPath = airportPathing.PathCalculator.ReturnTaxiReadback(aircraftPosition, runwayExtendedStart,
                runway.runwayIdentifier, new List<string>(), TaxiDirection.Outgoing, Vector3.zero, false,
                false, true, true, PathingSearchType.DirectionAndAngle);
            
            if (potentialPath == null) // They are overlapping completely for some reason
            {
                return string.Empty;
            }
            List<TaxiPoint> taxiPointPath = potentialPath.taxiPointPath;
            
            float cumulativeDistance = 0.0f;

            // Iterate through the path and accumulate distance
            for (int i = 1; i < taxiPointPath.Count; i++)
            {
                TaxiPoint lastPoint = taxiPointPath[i - 1];
                TaxiPoint currentPoint = taxiPointPath[i];
        
                // Calculate the distance between the current and last TaxiPoint positions
                float segmentDistance = UnityEngine.Vector3.Distance(lastPoint.Position, currentPoint.Position);
                
                cumulativeDistance += segmentDistance;
            }

            if (cumulativeDistance > closestDistance) continue;
            closestDistance = cumulativeDistance;
            closestRunway = runway;
        }

        if (closestRunway == null)
        {
            if (considerRunways.Count > 0)
                return considerRunways[0].runwayIdentifier;
            return String.Empty;
        }
        return closestRunway.runwayIdentifier;
    }

    /// <summary>
    /// Sets isActiveDeparture and isActiveArrival on every runway, after first clearing all of
    /// them. Stages run in order: the simbriefRunway fallback without a METAR, low-wind runways
    /// from operations data, simbriefRunway in calm or variable wind without an operations entry,
    /// then wind-status passes, and finally an exact simbriefRunway match for any role still empty.
    /// Each early stage returns only once it has both an arrival and a departure runway.
    /// </summary>
    public void DefineRunwaysFromMetar(CommonData commonData)
    {
        // Runways shorter than 1550 feet are never made active by the wind or operations passes,
        // though the final simbriefRunway fallback matches on identifier alone.
        int minimumLengthFt = 1550; // Minimum length of a runway we want to go down
        
        foreach (RunwayDetails runway in runways)
        {
            runway.isActiveDeparture = false;
            runway.isActiveArrival = false;
        }
        
        if (string.IsNullOrEmpty(metar) || metar == "FAILED")
        {
            // A backup for users without an internet connection
            if (!isPlayerAirport)
            {
                EventLogger.Log("Trying to assign active runways to airport " + icaoId + ", but no metar data exists using simbrief data.", true);
                
                // At a non-player airport with no METAR, every paved runway whose digits equal
                // those of simbriefRunway becomes active both ways, so 27L yields 27L, 27R and
                // 27C. At an IFR airport, runways without procedures are skipped. A player airport
                // falls through and parses the empty or failed METAR, finding no wind.
                foreach (RunwayDetails aRunway in runways.Where(aRunway => aRunway.isPaved))
                {
                    if (!aRunway.hasAnyProcedure && hasIfr == true) continue;
                    aRunway.isActiveDeparture = StringUtilities.ReturnNumbersInString(aRunway.runwayIdentifier, false) == StringUtilities.ReturnNumbersInString(simbriefRunway, false);
                    aRunway.isActiveArrival = StringUtilities.ReturnNumbersInString(aRunway.runwayIdentifier, false) == StringUtilities.ReturnNumbersInString(simbriefRunway, false);
                }
                return;
            }
        }
        List<string> metarSplit = StringUtilities.ReturnWordsInStringAsList(metar); // Split each word of the metar into a list

        string metarWindDirection = "";
        string metarWindSpeed = "";
        bool metarWindIsMetric = false;
         // What part of the METAR contains wind information
        foreach (string word in metarSplit)
        {
            if (word.Length < 3) continue;
            if (!word.EndsWith("KT") && !word.EndsWith("MPS")) continue;
            if (word == icaoId) continue;

            if (word.EndsWith("MPS")) {
                metarWindIsMetric = true;
            }
            
            string windDirSpeedCombo = StringUtilities.ReturnNumbersInString(word, false); // Discard the letters from the word
            if (string.IsNullOrEmpty(windDirSpeedCombo)) continue;
            if (word.Substring(0, 3) == "VRB")
            {
                // If only two characters follow, it's a speed / gust only result
                if (windDirSpeedCombo.Length < 2) continue;
                metarWindDirection = string.IsNullOrEmpty(commonData.DebugData.WindDirection) ? "VRB" : commonData.DebugData.WindDirection; // Variable wind direction, ignore these
                metarWindSpeed = string.IsNullOrEmpty(commonData.DebugData.WindSpeed) ? windDirSpeedCombo.Substring(0, 2) : commonData.DebugData.WindSpeed;
                break;
            }
            // Fewer than five digits cannot hold a three-digit direction plus a two-digit speed,
            // so the word is skipped.
            if (windDirSpeedCombo.Length < 5) continue;
            metarWindDirection = string.IsNullOrEmpty(commonData.DebugData.WindDirection) ? windDirSpeedCombo.Substring(0, 3) : commonData.DebugData.WindDirection;
            metarWindSpeed = string.IsNullOrEmpty(commonData.DebugData.WindSpeed) ? windDirSpeedCombo.Substring(3, 2) : commonData.DebugData.WindSpeed;
            break;
        }
        int headWindDir = 0;
        int headWindSpeed = 0;
        if (metarWindDirection != "" && metarWindDirection != "VRB")
        {
            // Adjusts the direction with the airport declination. An MPS speed is converted to
            // knots with truncation, so 10 MPS gives 19.
            headWindDir = Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(int.Parse(metarWindDirection), magneticDeclination));
            headWindSpeed = int.Parse(metarWindSpeed);
            headWindSpeed = metarWindIsMetric == true ? (int)((float)headWindSpeed * 1.94384f) : headWindSpeed;
        }

        // Reads .Value directly, so this expects ReturnOpsByIcao to always return a value. A null
        // icao inside it marks an airport without an operations entry. The primary runway lists
        // count as absent when they are null or empty.
        AirportOps.AirportOperations? airportOperations = commonData.AirportOps.ReturnOpsByIcao(icaoId);
        bool hasDepartureRunways = airportOperations.Value.primary_departing_runways != null &&
            airportOperations.Value.primary_departing_runways.Count > 0;
        bool hasArrivalRunways = airportOperations.Value.primary_arrival_runways != null &&
            airportOperations.Value.primary_arrival_runways.Count > 0;
        
        if (airportOperations.Value.icao != null && airportOperations.Value.low_wind_runways != null
             && airportOperations.Value.low_wind_runways.Count > 0)
        {
            // Low wind, or variable wind at any speed, selects runways of at least 1550 feet that
            // are in low_wind_runways and, where primary lists exist, in those lists too. If a
            // role stays empty the method continues. The flags set here are not cleared before the
            // later passes, which read them through the reciprocal check.
            if (headWindSpeed <= airportOperations.Value.low_wind_speed || metarWindDirection == "VRB") 
            {
                bool hasFoundTowerActiveDepartureRunway = false;
                bool hasFoundTowerActiveArrivalRunway = false;
                for (int i = 0; i < runways.Count; i++)
                {
                    if (runways[i].lengthFeet < minimumLengthFt) continue;
                    runways[i].isActiveDeparture = (!hasDepartureRunways || airportOperations.Value.primary_departing_runways.Contains(runways[i].runwayIdentifier)) &&
                        airportOperations.Value.low_wind_runways.Contains(runways[i].runwayIdentifier);
                    runways[i].isActiveArrival = (!hasArrivalRunways || airportOperations.Value.primary_arrival_runways.Contains(runways[i].runwayIdentifier)) && 
                        airportOperations.Value.low_wind_runways.Contains(runways[i].runwayIdentifier);
                    hasFoundTowerActiveDepartureRunway = hasFoundTowerActiveDepartureRunway || runways[i].isActiveDeparture;
                    hasFoundTowerActiveArrivalRunway = hasFoundTowerActiveArrivalRunway || runways[i].isActiveArrival;
                }
                if (hasFoundTowerActiveDepartureRunway && hasFoundTowerActiveArrivalRunway)
                {
                    EventLogger.Log(icaoId + " runway status: Low wind ops " + string.Join(", ", airportOperations.Value.low_wind_runways), isPlayerAirport);
                    return;
                }
            }
        }

        if (airportOperations.Value.icao == null) // Can specify any active runway, so look at simbrief
        {
            // Below 2 knots or in variable wind, runways whose digits match simbriefRunway become
            // active both ways. The method returns only if that found a runway.
            if (headWindSpeed < 2 || metarWindDirection == "VRB")
            {
                if (simbriefRunway != string.Empty)
                {
                    bool hasFoundTowerActiveDepartureRunway = false;
                    bool hasFoundTowerActiveArrivalRunway = false;
                    for (int i = 0; i < runways.Count; i++)
                    {
                        if (runways[i].lengthFeet < minimumLengthFt) continue;
                        runways[i].isActiveDeparture = StringUtilities.ReturnNumbersInString(runways[i].runwayIdentifier, false) == StringUtilities.ReturnNumbersInString(simbriefRunway, false);
                        runways[i].isActiveArrival = StringUtilities.ReturnNumbersInString(runways[i].runwayIdentifier, false) == StringUtilities.ReturnNumbersInString(simbriefRunway, false);
                        hasFoundTowerActiveDepartureRunway = hasFoundTowerActiveDepartureRunway || runways[i].isActiveDeparture;
                        hasFoundTowerActiveArrivalRunway = hasFoundTowerActiveArrivalRunway || runways[i].isActiveArrival;
                    }
                    if (hasFoundTowerActiveDepartureRunway && hasFoundTowerActiveArrivalRunway)
                    {
                        EventLogger.Log(icaoId + " runway status: Low wind using simbrief " + simbriefRunway, isPlayerAirport);
                        return;
                    }
                }
            }
        }

        // Computes each runway's wind status once; a repeated identifier keeps its first status.
        Dictionary<string, RunwayWindStatus> runwayStatuses = new Dictionary<string, RunwayWindStatus>();
        foreach (RunwayDetails aRunway in runways)
        {
            RunwayWindStatus runwayStatus = GetRunwayStatus(aRunway, headWindSpeed, headWindDir);
            if (runwayStatuses.ContainsKey(aRunway.runwayIdentifier)) continue;
            runwayStatuses.Add(aRunway.runwayIdentifier, runwayStatus);
        }

        EventLogger.Log(icaoId + " runway status: " + String.Join(", ", runwayStatuses.Select(x=> x.Key + " " + x.Value.ToString()).ToArray()), isPlayerAirport);
        
        bool hasActiveDepartureRunway = false;
        bool hasActiveArrivalRunway = false;
        bool hasActiveDepartureRunwayCrosswind = false;
        bool hasActiveArrivalRunwayCrosswind = false;
        // First wind pass. Eligible runways are long enough, have a procedure when the airport has
        // IFR, and face a headwind or light crosswind. With a primary list only listed runways
        // qualify; without one, only airports with no operations entry qualify. A runway is
        // skipped when its reciprocal is already active for the role, so list order decides. In
        // calm wind every runway is Headwind, and 09 listed before 27 blocks 27.
        if (runwayStatuses.ContainsValue(RunwayWindStatus.Headwind) || runwayStatuses.ContainsValue(RunwayWindStatus.LowCrosswind))
        {
            for (int i = 0; i < runways.Count; i++)
            {
                if (runways[i].lengthFeet < minimumLengthFt) continue;
                if (!runways[i].hasAnyProcedure && hasIfr == true) continue;
                if (runwayStatuses[runways[i].runwayIdentifier] != RunwayWindStatus.Headwind
                    && runwayStatuses[runways[i].runwayIdentifier] != RunwayWindStatus.LowCrosswind) continue;
                runways[i].isActiveDeparture = (hasDepartureRunways ? airportOperations.Value.primary_departing_runways.Contains(runways[i].runwayIdentifier) :
                    airportOperations.Value.icao == null) && !runways.Exists(aRunway => aRunway.isActiveDeparture && aRunway.runwayIdentifier == runways[i].reverseRunwayIdentifier);
                runways[i].isActiveArrival = (hasArrivalRunways ? airportOperations.Value.primary_arrival_runways.Contains(runways[i].runwayIdentifier) : 
                    airportOperations.Value.icao == null) && !runways.Exists(aRunway => aRunway.isActiveArrival && aRunway.runwayIdentifier == runways[i].reverseRunwayIdentifier);
                if (!hasActiveDepartureRunway && runways[i].isActiveDeparture) hasActiveDepartureRunway = true;
                if (!hasActiveArrivalRunway && runways[i].isActiveArrival) hasActiveArrivalRunway = true;
            }
        }
        // The crosswind pass runs for a role only when the first pass found nothing for it. It
        // reassigns every eligible runway, clearing those whose status is not Crosswind.
        if (runwayStatuses.ContainsValue(RunwayWindStatus.Crosswind) && !hasActiveDepartureRunway)
        {
            for (int i = 0; i < runways.Count; i++)
            {
                if (runways[i].lengthFeet < minimumLengthFt) continue;
                if (!runways[i].hasAnyProcedure && hasIfr == true) continue;
                runways[i].isActiveDeparture = runwayStatuses[runways[i].runwayIdentifier] == RunwayWindStatus.Crosswind && (hasDepartureRunways ?
                    airportOperations.Value.primary_departing_runways.Contains(runways[i].runwayIdentifier) :
                    airportOperations.Value.icao == null) && !runways.Exists(aRunway => aRunway.isActiveDeparture && aRunway.runwayIdentifier == runways[i].reverseRunwayIdentifier);
                if (!hasActiveDepartureRunwayCrosswind && runways[i].isActiveDeparture) hasActiveDepartureRunwayCrosswind = true;
            }
        }
        if (runwayStatuses.ContainsValue(RunwayWindStatus.Crosswind) && !hasActiveArrivalRunway)
        {
            for (int i = 0; i < runways.Count; i++)
            {
                if (runways[i].lengthFeet < minimumLengthFt) continue;
                if (!runways[i].hasAnyProcedure && hasIfr == true) continue;
                runways[i].isActiveArrival = runwayStatuses[runways[i].runwayIdentifier] == RunwayWindStatus.Crosswind && (hasArrivalRunways ?
                    airportOperations.Value.primary_arrival_runways.Contains(runways[i].runwayIdentifier) :
                    airportOperations.Value.icao == null) && !runways.Exists(aRunway => aRunway.isActiveArrival && aRunway.runwayIdentifier == runways[i].reverseRunwayIdentifier);
                if (!hasActiveArrivalRunwayCrosswind && runways[i].isActiveArrival) hasActiveArrivalRunwayCrosswind = true;
            }
        }

        // Any combination with at least one runway for each role ends here.
        if (hasActiveDepartureRunway && hasActiveArrivalRunway)
        {
            return;
        }
        if (hasActiveDepartureRunway && hasActiveArrivalRunwayCrosswind)
        {
            return;
        }
        if (hasActiveDepartureRunwayCrosswind && hasActiveArrivalRunway)
        {
            return;
        }
        if (hasActiveDepartureRunwayCrosswind && hasActiveArrivalRunwayCrosswind)
        {
            return;
        }

        // Wind-independent fallback for a role that is still empty. It takes any eligible runway
        // allowed by the primary list, or by the absence of an operations entry, still one of each
        // reciprocal pair.
        if (!hasActiveDepartureRunway && !hasActiveDepartureRunwayCrosswind)
        {
            for (int i = 0; i < runways.Count; i++)
            {
                if (runways[i].lengthFeet < minimumLengthFt) continue;
                if (!runways[i].hasAnyProcedure && hasIfr == true) continue;
                runways[i].isActiveDeparture = (hasDepartureRunways ?
                    airportOperations.Value.primary_departing_runways.Contains(runways[i].runwayIdentifier) :
                    airportOperations.Value.icao == null) && !runways.Exists(aRunway => aRunway.isActiveDeparture && aRunway.runwayIdentifier == runways[i].reverseRunwayIdentifier);
            }
        }
        
        if (!hasActiveArrivalRunway && !hasActiveArrivalRunwayCrosswind)
        {
            for (int i = 0; i < runways.Count; i++)
            {
                if (runways[i].lengthFeet < minimumLengthFt) continue;
                if (!runways[i].hasAnyProcedure && hasIfr == true) continue;
                runways[i].isActiveArrival = (hasArrivalRunways ?
                    airportOperations.Value.primary_arrival_runways.Contains(runways[i].runwayIdentifier) :
                    airportOperations.Value.icao == null) && !runways.Exists(aRunway => aRunway.isActiveArrival && aRunway.runwayIdentifier == runways[i].reverseRunwayIdentifier);
            }
        }

        // If either role is still empty, both roles are reassigned to runways whose identifier
        // exactly equals simbriefRunway. A simbriefRunway that matches no identifier leaves no
        // runway active at all.
        if (runways.Count(runway => runway.isActiveArrival) == 0 || runways.Count(runway => runway.isActiveDeparture) == 0)
        {
            for (int i = 0; i < runways.Count; i++)
            {
                runways[i].isActiveArrival = runways[i].runwayIdentifier == simbriefRunway;
                runways[i].isActiveDeparture = runways[i].runwayIdentifier == simbriefRunway;
            }
        }
    }
    
    // Return a current active departure runway, or return the plan departure runway, or return a departure runway
    // that is closest to the aircraft + gate - this order is important to keep in mind for any future code refactoring
    public string GetDepartureRunwayForAircraft(Aircraft aircraft, PlayerData playerData)
    {
        // A planned runway that the airport does not have is treated as no plan.
        string planRunway = aircraft.FlightPlan.planDepartRunway;
        if (!runways.Exists(aRunway => aRunway.runwayIdentifier == planRunway))
        {
            planRunway = "";
        }
        
        // MinRunwayLengthTakeoff is converted from meters with 3.28084. GA aircraft also get a
        // ceiling of 1.9 times that, so 500 meters gives a window of 1640 to 3116 feet. If no
        // active runway fits, the window relaxes to a lengthFeetExtended of at least the minimum,
        // with no ceiling.
        int minRunwayLengthFeet = (int)(aircraft.AircraftData.MinRunwayLengthTakeoff * 3.28084f);
        int maxRunwayLengthFeet = aircraft.AircraftPerformanceData.isGA ? (int)(minRunwayLengthFeet * 1.9) : int.MaxValue;
        // Choose an active departure runway that is generally within distance for the aircraft
        List<RunwayDetails> activeDepartureRunways = runways
            .Where(aRunway => 
            aRunway.isActiveDeparture && aRunway.lengthFeet >= minRunwayLengthFeet && aRunway.lengthFeet <= maxRunwayLengthFeet)
            .ToList();
        if (!activeDepartureRunways.Any())
        {
            activeDepartureRunways = runways
            .Where(aRunway => 
                aRunway.isActiveDeparture && aRunway.lengthFeetExtended >= minRunwayLengthFeet).ToList();
        }

        // Sort the dumb way on purpose because few airliners will be able to physically take off on runway 22W at KSFO, and to have active departure logic there
        // having ifr input runway and performance both working - its too much. We want to err on the side of bigger friendlier airports.
        activeDepartureRunways = aircraft.AircraftPerformanceData.isGA ?
            activeDepartureRunways.OrderBy(aRunway => aRunway.lengthFeet).ToList() :
            activeDepartureRunways.OrderByDescending(aRunway => aRunway.lengthFeet).ToList();
        
        // Try the user plan runway
        if (!activeDepartureRunways.Any(aRunway => aRunway.runwayIdentifier == planRunway))
        {
            // When the plan itself is not active, an active runway whose reverse is the planned
            // one is taken, so a plan of 09 with 27 active returns 27.
            RunwayDetails planDepartureRunway = activeDepartureRunways.FirstOrDefault(aRunway => 
                aRunway.reverseRunwayIdentifier == planRunway);
            if (planDepartureRunway != null)
            {
                EventLogger.Log(icaoId + " departure runway - reverse planned runway active match", aircraft.IsPlayer);
                return planDepartureRunway.runwayIdentifier;
            }
            
            // For players, pick the closest active runway by taxiway distance to the aircraft
            // For AI, just pick the first runway
            if (aircraft.AircraftData.IsOnGround && isPlayerAirport)
            {
                // Player aircraft on the ground at the player airport get the active runway with
                // the shortest taxi route. An empty result falls through to list order.
                string closestRunwayId = ReturnClosestActiveDepartureRunwayByPathDistance(aircraft, playerData, activeDepartureRunways);
                if (!string.IsNullOrEmpty(closestRunwayId))
                {
                    EventLogger.Log(icaoId + " departure runway - closest active departure match", aircraft.IsPlayer);
                    return closestRunwayId;
                }
            }
            
            // Falls back to the first runway of the sorted list, which is the shortest for GA and
            // the longest otherwise. After that it takes any active departure, then the first
            // runway; runways.First throws if the airport has no runways.
            RunwayDetails departureRunway = activeDepartureRunways.FirstOrDefault();
            RunwayDetails groundRunway = departureRunway ?? runways.FirstOrDefault(aRunway => aRunway.isActiveDeparture);
            if (groundRunway != null)
            {
                EventLogger.Log(icaoId + " departure runway - fallback match to an active departure", aircraft.IsPlayer);
                return groundRunway.runwayIdentifier;
            }
                
            EventLogger.Log(icaoId + " departure runway - fallback match to any runway", aircraft.IsPlayer);
            return runways.First().runwayIdentifier;
        }
        
        EventLogger.Log(icaoId + " departure runway - exact planned runway match", aircraft.IsPlayer);
        return planRunway;
    }

    // 1. The arrival runway should generally be the same as the departure runway + not choosing opposite of the active departure runway
    // 2. For the player aircraft, prefer simbrief (after checking active runway match), but this isn't a strict preference? Look into this
    // 3. For AI aircraft, prefer the closest match to where they started their descend position.
    public string GetArrivalRunwayForAircraft(Aircraft aircraft)
    {
        // An unknown planned destination runway is cleared on the flight plan itself, so later
        // callers see it empty too.
        if (!runways.Exists(aRunway => aRunway.runwayIdentifier == aircraft.FlightPlan.planDestRunway))
        {
            aircraft.FlightPlan.planDestRunway = "";
        }

        bool isDefaultLengthSetting = true;
        // The landing window is in feet converted from meters, and GA aircraft also get a ceiling
        // of 1.8 times the minimum. Two relaxations follow: first the ceiling is dropped, then any
        // active arrival is taken. Only the last relaxation clears isDefaultLengthSetting, which
        // is only logged.
        int minRunwayLengthFeet = (int)(aircraft.AircraftData.MinRunwayLengthLanding * 3.28084f);
        int maxRunwayLengthFeet = aircraft.AircraftPerformanceData.isGA ? (int)(aircraft.AircraftData.MinRunwayLengthLanding * 1.8 * 3.28084f) : int.MaxValue;
        List<RunwayDetails> arrivalRunways = runways.FindAll(aRunway => 
            aRunway.isActiveArrival && aRunway.lengthFeet >= minRunwayLengthFeet && aRunway.lengthFeet <= maxRunwayLengthFeet);

        if (arrivalRunways.Count == 0) // We couldn't find any within reason, so just try something
        {
            arrivalRunways = runways.FindAll(aRunway => 
                aRunway.isActiveArrival && aRunway.lengthFeet >= minRunwayLengthFeet);

            if (arrivalRunways.Count == 0) // Any non-smallest runway then        
            {
                arrivalRunways.AddRange(runways.FindAll(aRunway => aRunway.isActiveArrival));
                isDefaultLengthSetting = false;
            }
        }
        
        arrivalRunways = aircraft.AircraftPerformanceData.isGA ?
            arrivalRunways.OrderBy(aRunway => aRunway.lengthFeet).ToList() :
            arrivalRunways.OrderByDescending(aRunway => aRunway.lengthFeet).ToList();
        
        // Rule 1: the planned destination runway wins whenever it is in the filtered list.
        if (arrivalRunways.Exists(runway => runway.runwayIdentifier == aircraft.FlightPlan.planDestRunway))
        {
            EventLogger.Log(icaoId + " arrival runway - rule 1 match - runway length match " + isDefaultLengthSetting, aircraft.IsPlayer);
            return aircraft.FlightPlan.planDestRunway;
        }
        
        // Player only: first simbriefRunway itself, then the active runway whose reverse it is.
        if (aircraft.IsPlayer)
        {
            if (arrivalRunways.Exists(runway => runway.runwayIdentifier == simbriefRunway))
            {
                EventLogger.Log(icaoId + " arrival runway - rule 2 match - runway length match " + isDefaultLengthSetting, aircraft.IsPlayer);
                return simbriefRunway;
            }

            if (arrivalRunways.Exists(runway => runway.reverseRunwayIdentifier == simbriefRunway))
            {
                EventLogger.Log(icaoId + " arrival runway - rule 3 match - runway length match " + isDefaultLengthSetting, aircraft.IsPlayer);
                return arrivalRunways.Find(runway => runway.reverseRunwayIdentifier == simbriefRunway).runwayIdentifier;
            }
        }
        
        if (arrivalRunways.Count > 0)
        {
            // Otherwise the order is distance from the traffic descent position to each runway
            // start, or from the current position when that is invalid. An ILS runway comes first,
            // then any runway with a procedure, then the nearest. OrderBy keeps the earlier length
            // order between equal distances.
            WorldCoordinate comparePosition = !aircraft.AircraftData.TrafficDescendPosition.Equals(WorldCoordinate.invalidCoord)
                ? aircraft.AircraftData.TrafficDescendPosition : aircraft.WorldPosition.worldCoord;
            EventLogger.Log(icaoId + " arrival runway - rule 4 match - runway length match " + isDefaultLengthSetting, aircraft.IsPlayer);
            if (comparePosition.Equals(WorldCoordinate.invalidCoord)) // Fallback for situations like airborne traffic N1234K taking off at a local field
                return arrivalRunways.First().runwayIdentifier;
            List<RunwayDetails> withinLength = arrivalRunways.OrderBy(aRunway => TransformUtilities.WorldCoordDistanceMiles
                (new WorldCoordinate(aRunway.latitudeStart, aRunway.longitudeStart), comparePosition)).ToList();
            // First try to find a ILS approach runway that is closest and matches the arrival length
            RunwayDetails runway = withinLength.Find(aRunway => aRunway.hasIls);
            if (runway != null) return runway.runwayIdentifier;
            
            // Then any approach to the closest
            runway = withinLength.Find(aRunway => aRunway.hasAnyProcedure);
            if (runway != null) return runway.runwayIdentifier;
            
            RunwayDetails groundRunway = withinLength.First();
            
            return groundRunway != null ? groundRunway.runwayIdentifier : arrivalRunways.First().runwayIdentifier;
        }

        EventLogger.Log(icaoId + " arrival runway - rule 5 match - runway length match " + isDefaultLengthSetting, aircraft.IsPlayer);
        // With no active arrival runway at all, simbriefRunway is used if it is set, else the
        // first runway.
        if (!string.IsNullOrEmpty(simbriefRunway))
        {
            return simbriefRunway;
        }

        EventLogger.Log(icaoId + " arrival runway - rule 6 match - runway length match " + isDefaultLengthSetting, aircraft.IsPlayer);
        return runways.First().runwayIdentifier;
    }

    /// <summary>
    /// Compares the wind against the runway bearing minus 180, which makes headWind negative for
    /// wind on the nose. Worked examples for bearing 270: wind 270 at 10 gives -10 and 0, Headwind.
    /// 330 at 20 gives -10 and -17, Crosswind. 330 at 10 gives -5 and -9, LowCrosswind. 360 at 20
    /// gives 0 and -20, Crosswind. 090 at 10 gives +10, Tailwind.
    /// </summary>
    private RunwayWindStatus GetRunwayStatus(RunwayDetails aRunway, int windSpeed, int windDirection)
    {
        double aRunwayHdg = (aRunway.magneticBearingDegrees - 180); // Just want the right numbers, not to be technically accurate
        int headWind = Convert.ToInt32(windSpeed * Math.Cos(MathUtilities.ConvertDegToRad(windDirection - aRunwayHdg)));
        int crossWind = Convert.ToInt32(windSpeed * Math.Sin(MathUtilities.ConvertDegToRad(windDirection - aRunwayHdg)));
        // A positive headWind means Tailwind. If the headWind is at least the crossWind, the
        // result is Headwind. Otherwise a crossWind of 17 or more, or a headWind of zero, gives
        // Crosswind, and everything else gives LowCrosswind. Calm wind therefore makes every
        // runway Headwind.
        if (headWind <= 0)
        {
            if (headWind > 0 || Math.Abs(headWind) < Math.Abs(crossWind))
            {
                if (headWind >= 0 || Math.Abs(crossWind) >= 17) return RunwayWindStatus.Crosswind;
                return RunwayWindStatus.LowCrosswind;
            }
            return RunwayWindStatus.Headwind;
        }
        return RunwayWindStatus.Tailwind;
    }
    
    /// <summary>
    /// Counts the comms of one type in the live list.
    /// </summary>
    private int ReturnCommsOfFreqType(Frequency frequency)
    {
        int countForType = 0;
        foreach(CommDetails comm in comms)
        {
            if (comm.frequency == frequency) countForType++;
        }
        return countForType;
    }

    /// <summary>
    /// Removes only the last comm that matches both type and value, then refreshes the has-flags.
    /// </summary>
    private void RemoveComm(CommDetails comm)
    {
        for(int i = comms.Count - 1; i >= 0; i--)
        {
            if (comm.frequency != comms[i].frequency) continue;
            if (comm.commValue != comms[i].commValue) continue;
            comms.RemoveAt(i);
            DefineHasComms();
            break;
        }
    }

    /// <summary>
    /// The region comes from the first two letters of icaoId. A prefix in the listed set gives FAA
    /// phraseology and anything else ICAO, so KSFO gives FAA and EGLL gives ICAO. Substring throws
    /// when icaoId has fewer than two characters.
    /// </summary>
    public void SetAreaCodeAndRegion()
    {
        areaCode = icaoId.Substring(0, 2).ToUpper();
        if (areaCode.StartsWith("K") || areaCode.StartsWith("PH") || areaCode.StartsWith("PA") || areaCode.StartsWith("PG") || areaCode.StartsWith("TJ") || areaCode.StartsWith("TI"))
        {
            region = Phraseology.FAA;
        }
        else
        {
            region = Phraseology.ICAO;
        }
    }

    // Fake ATIS is nice because it doesn't impact or otherwise need to be included within the network.
    public void GenerateAtis(CommonData commonData)
    {
        // Notices are picked once per identifier and cached, so regenerating the ATIS after a
        // METAR change keeps the same notices. Integer Random.Range excludes its upper bound, so
        // the count is 0 or 1, and at most one notice from 1 to 6 is chosen.
        string jobIcao = icaoId;
        List<int> atisINotices;
        if (AtisNoticesCached.ContainsKey(jobIcao))
        {
            atisINotices = AtisNoticesCached[jobIcao];
        }
        else
        {
            atisINotices = new List<int>();
            List<int> noticeNumbers = new List<int> {1, 2, 3, 4, 5, 6};
            int noticeNumbersToAddRandom = Random.Range(0, 2);
            if (noticeNumbersToAddRandom > 0)
            {
                for (int i = 0; i < noticeNumbersToAddRandom; i++)
                {
                    int index = Random.Range(0, noticeNumbers.Count);
                    atisINotices.Add(noticeNumbers[index]);
                    noticeNumbers.RemoveAt(index);
                }
            }
            AtisNoticesCached.Add(jobIcao, atisINotices);
        }
        atis = StringUtilities.ParseMetarToAtis(metar, atisInformationIndex, atisInformationTime, atisINotices, this, commonData.PhoneticAlphabet, commonData);
    }
    
    public void GenerateStaticAircraft()
    {
        string jobIcao = icaoId;
        // The job string joins the identifier, airline parking count and GA parking count with
        // colons, for example KSFO:12:4.
        string jobString = string.Format("{0}:{1}:{2}", jobIcao, AirlineParkingCount, GAParkingCount);
        airportInstance.OnRequestStaticAIAircraft.Invoke(jobString);
    }
    
    public void GenerateGroundAircraft()
    {
        airportInstance.OnRequestGroundAIAircraft.Invoke(icaoId);
    }

    /// <summary>
    /// Per-instance cache keyed by icaoId. GenerateAtis always uses this airport's own identifier,
    /// so it holds one entry unless icaoId changes.
    /// </summary>
    private Dictionary<string, List<int>> AtisNoticesCached = new Dictionary<string, List<int>>();
    
}
