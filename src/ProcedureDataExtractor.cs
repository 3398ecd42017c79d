/*
 * Turns the SID, STAR and approach filed on a FlightPlan into waypoint lists built from the
 * airport procedure data in CommonData, and writes them back onto the plan. The SID and STAR
 * builders first store an empty placeholder procedure. They then try a chain of ever looser
 * matches against the airport's procedures and expand the chosen runway transition, common legs
 * and enroute transition into Waypoints. The approach builder takes the last waypoint of the STAR,
 * route or SID already on the plan as its joining fix, so those are expected to be built first. It
 * then picks an approach for the runway, splices it onto that procedure and adds the
 * missed-approach path. All leg-to-waypoint conversion goes through three converters that share
 * one altitude-description mapping and carry a previous planned altitude forward, so a leg with no
 * altitude inherits the last known one.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Holds no state of its own; every method works only on the FlightPlan, CommonData and legs passed
/// in, and reports through a (success, message) tuple or a returned Waypoint.
/// </summary>
public static class ProcedureDataExtractor
{
    /// <summary>
    /// Every return in this method is (true, empty), so callers cannot detect a missing SID from
    /// the tuple. When the SID cannot be found, or none of its waypoints survive filtering,
    /// planHasSid is set to false and the departure falls back to vectors.
    /// </summary>
    public static (bool, string) GenerateSidBasedOnFlightPlan(FlightPlan plan, CommonData commonData, bool logOutput = true)
    {
        string departureIcao = plan.planDepartureIcao;

        // The placeholder is stored before any early return, so plan.assignedSid never keeps a
        // procedure from an earlier call; it has an empty name, no waypoints and all three flags
        // false.
        plan.assignedSid = new ProcedureRoute(departureIcao, new TextSpeakPhrase(), string.Empty, new List<Waypoint>(), commonData, false, false, false);

        // No filed SID: the placeholder stays and planHasSid is left as it is.
        if (string.IsNullOrEmpty(plan.plannedSid))
        {
            return (true, string.Empty);
        }
        bool sidHasTransitions = false;
        string targetProcedure = plan.plannedSid;
        // Four-character prefix used by the looser tiers, so a filed "SAMPL3" also matches
        // "SAMPL4"; names shorter than four characters are used whole.
        string targetProcedureShort = targetProcedure.Length >= 4 ? targetProcedure.Substring(0, 4) : targetProcedure;
        string targetTransition = plan.plannedSidX;
        string targetRunway = plan.planDepartRunway;
        // Each ??= tier runs only while nothing has matched, so the order below is the order of
        // preference. The first tier needs the exact name plus a runway transition for the
        // departure runway; the next relaxes the name to its prefix.
        Sid? foundSid = commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.Find(aSid => aSid.name == targetProcedure && aSid.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway));
        foundSid ??= commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.Find(aSid => aSid.name.StartsWith(targetProcedureShort) && aSid.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway));
        // Third tier ignores the SID name and takes a SID that has an enroute transition named
        // like the filed transition and also serves the runway.
        foundSid ??= commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.Find(aSid => aSid.enrouteTransitions.Exists(anEnrouteTransistion => anEnrouteTransistion.name == targetTransition && aSid.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway)));
        // These two tiers look for the transition fix inside a runway transition of the runway:
        // first as its last leg, then anywhere in its legs.
        foundSid ??= commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.Find(aSid => aSid.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway && aRunwayTransistion.legs.Count > 0 && aRunwayTransistion.legs.Last().fixICAO == targetTransition));
        foundSid ??= commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.Find(aSid => aSid.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway && aRunwayTransistion.legs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition)));
        // Among SIDs serving the runway, ordered by number of common legs, the first whose common
        // legs contain the transition fix wins, so the shortest such SID is preferred; OrderBy is
        // stable, so ties keep data order.
        foundSid ??= commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.FindAll(aSid => aSid.runwayTransitions.Exists(aRunwayTransition => aRunwayTransition.runwayIdentifier == targetRunway)).OrderBy(sid => sid.approachLegs.Count).FirstOrDefault(sid => sid.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition));
        // Looks for the transition fix inside the legs of any enroute transition of a SID that
        // serves the runway.
        foundSid ??= commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.Find(aSid => aSid.runwayTransitions.Exists(aRunwayTransition => aRunwayTransition.runwayIdentifier == targetRunway) && aSid.enrouteTransitions.Exists(anEnrouteTrans => anEnrouteTrans.legs.Exists(anEnrouteLeg => anEnrouteLeg.fixICAO == targetTransition)));
        // From here the transition is ignored: any SID for the runway is accepted.
        foundSid ??= commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.Find(aSid => aSid.runwayTransitions.Exists(aRunwayTransition => aRunwayTransition.runwayIdentifier == targetRunway));
        // The last two tiers drop the runway check, so the SID chosen may have no transition for
        // targetRunway and foundRwyTrans below can be null.
        foundSid ??= commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.Find(aSid => aSid.name == targetProcedure);
        foundSid ??= commonData.AirportData.ReturnAirportByIcao(departureIcao).sids.Find(aSid => aSid.name.StartsWith(targetProcedureShort));

        // Clearing the name and transition as well as the flag keeps later readers of the plan
        // from seeing the unmatched SID text.
        if (foundSid == null)
        {
            plan.planHasSid = false;
            plan.plannedSid = string.Empty;
            plan.plannedSidX = string.Empty;
            EventLogger.Log("Planned SID not found in AIRAC data and no alternative available for runway " + targetRunway + ", switching to vectors", logOutput);
            return (true, string.Empty);
        }

        // Null when the SID was matched only by name in the last two tiers; the runway legs are
        // then skipped below.
        RunwayTransition? foundRwyTrans = foundSid.runwayTransitions.Find(aTransition => aTransition.runwayIdentifier == targetRunway);
        List<Waypoint> initialWaypoints = new List<Waypoint>();
        List<Waypoint> finalWaypoints = new List<Waypoint>();
        List<Waypoint> transWaypoints = new List<Waypoint>();
        List<Waypoint> finalSidWaypoints = new List<Waypoint>();

        //waypoints need processing - initialWaypoints first, then finalWaypoints, and we need to scan waypoints to see if initial includes a valid, and to see if any are VORs
        //if we got to here, the SID is valid and we can use it
        EventLogger.Log("Target SID is " + foundSid.name + " for transition " + targetTransition + " using runway " + targetRunway, logOutput);

        // Both the plan and targetProcedure take the matched name, so the spoken procedure name
        // built below describes the SID actually used, not the filed one.
        plan.plannedSid = foundSid.name;
        targetProcedure = foundSid.name;
        if (!string.IsNullOrEmpty(targetTransition))
        {
            // The enroute transition is added only when the runway transition does not already
            // pass through the transition fix; if it does, the runway legs already reach that fix.
            if (foundRwyTrans == null || !foundRwyTrans.legs.Exists(aTransition => aTransition.fixICAO == targetTransition))
            {
                EnrouteTransition? foundTrans = foundSid.enrouteTransitions.Find(aTransition => aTransition.name == targetTransition);

                if (foundTrans != null)
                {
                    // previousAlt carries the last positive planned altitude forward; with legs
                    // planned at 5000, 0 and 7000, the middle waypoint inherits 5000 through
                    // ReturnWaypoint's fallback.
                    int previousAlt = 0;
                    foreach (ApproachLeg approachLeg in foundTrans.legs)
                    {
                        Waypoint waypoint = ReturnWaypoint(approachLeg, commonData, true, false, previousAlt);
                        transWaypoints.Add(waypoint);
                        if (waypoint.plannedAlt > 0)
                        {
                            previousAlt = waypoint.plannedAlt;
                        }
                        // Set inside the loop, so an enroute transition with no legs leaves the
                        // flag false; otherwise it follows whether the SID lists any enroute
                        // transitions.
                        sidHasTransitions = foundSid.numberEnrouteTransitions > 0;
                    }
                }
            }
        }

        if (foundRwyTrans != null && foundRwyTrans.legs.Count > 0)
        {
            int previousAlt = 0;
            foreach (ApproachLeg approachLeg in foundRwyTrans.legs)
            {
                Waypoint waypoint = ReturnWaypoint(approachLeg, commonData, true, false, previousAlt);
                initialWaypoints.Add(waypoint);
                if (waypoint.plannedAlt > 0)
                {
                    previousAlt = waypoint.plannedAlt;
                }
            }
            // Reaching the transition fix through the runway legs also counts as having a
            // transition, but only if the SID lists enroute transitions at all.
            sidHasTransitions = sidHasTransitions || (foundSid.numberEnrouteTransitions > 0 && foundRwyTrans.legs.Exists(aLeg => aLeg.fixICAO == targetTransition));
        }

        // previousAlt restarts at 0 for each segment, so altitudes are not carried from the runway
        // transition into the common legs.
        if (foundSid.approachLegs.Count > 0)
        {
            int previousAlt = 0;
            foreach (ApproachLeg approachLeg in foundSid.approachLegs)
            {
                Waypoint waypoint = ReturnWaypoint(approachLeg, commonData, true, false, previousAlt);
                finalWaypoints.Add(waypoint);
                if (waypoint.plannedAlt > 0)
                {
                    previousAlt = waypoint.plannedAlt;
                }
            }
        }
        // Departure order: runway transition, then common legs, then enroute transition outwards.
        finalSidWaypoints.AddRange(initialWaypoints);
        finalSidWaypoints.AddRange(finalWaypoints);
        finalSidWaypoints.AddRange(transWaypoints);

        List<Waypoint> dedupedWaypoints = [];
        bool hasVors = false;
        bool hasFixes = false;

        // Single pass that both sets the procedure flags and filters the waypoint list.
        foreach (Waypoint waypoint in finalSidWaypoints)
        {
            // A VM or FM leg sets hasVors; once true it stays true for the rest of the list.
            hasVors = waypoint.legType == "VM" || waypoint.legType == "FM" || hasVors;
            // Only waypoints before the first one with fixType "W" are checked on the next line.
            if (!hasFixes)
            {
                hasVors = waypoint.legType == "IF" || (waypoint.legType == "DF" && commonData.AirportData.ReturnAirportByIcao(departureIcao).region == Phraseology.FAA) || hasVors;
            }
            hasFixes = waypoint.fixType == "W" || hasFixes;
            // Keeps a waypoint only if it has a name, that name is not already kept, and neither
            // coordinate is 0 or -1; when a fix ends the runway transition and starts the common
            // legs, only its first copy stays.
            if (!string.IsNullOrEmpty(waypoint.nameId) && !dedupedWaypoints.Any(c => c.nameId == waypoint.nameId) && waypoint.worldPos.worldCoord.longitude != -1 && waypoint.worldPos.worldCoord.latitude != -1 && waypoint.worldPos.worldCoord.longitude != 0 && waypoint.worldPos.worldCoord.latitude != 0)
            {
                dedupedWaypoints.Add(waypoint);
            }
        }

        if (dedupedWaypoints.Count == 0)
        {
            //we didn't get back any valid waypoints - deal with this by setting this flag which will get back for us a vector
            plan.planHasSid = false;
            return (true, string.Empty);
        }

        // Builds the display and spoken form from the matched SID name.
        TextSpeakPhrase sidNameAndTrans = StringUtilities.ParseProcedureName(targetProcedure, commonData);
        // The transition name reaches the procedure only when one of the checks above found a
        // transition, which keeps the name from being announced when it was unused.
        string transitionNameOnly = sidHasTransitions ? targetTransition : string.Empty;
        plan.assignedSid = new ProcedureRoute(departureIcao, sidNameAndTrans, transitionNameOnly, dedupedWaypoints, commonData, true, hasVors, hasFixes);

        return (true, string.Empty);
    }

    /// <summary>
    /// Returns (false, message) when the destination airport is missing, or when the chosen STAR
    /// has neither a runway transition for the runway nor common legs; a STAR that cannot be found
    /// at all still returns (true, empty), with planHasStar cleared.
    /// </summary>
    public static (bool, string) GenerateStarBasedOnFlightPlan(FlightPlan plan, CommonData commonData, bool logOutput = true)
    {
        string destinationIcao = plan.planDestinationIcao;

        // Placeholder stored up front, as in the SID builder, so an early return never leaves an
        // old STAR assigned.
        plan.assignedStar = new ProcedureRoute(destinationIcao, new TextSpeakPhrase(), string.Empty, new List<Waypoint>(), commonData, false, false, false);

        // The guard tests the filed STAR transition, not the STAR name, so a plan with a STAR name
        // but no transition keeps the empty placeholder.
        if (string.IsNullOrEmpty(plan.plannedStarX))
        {
            return (true, string.Empty);
        }
        bool starHasTransitions = false;
        string targetProcedure = plan.plannedStar;
        string targetProcedureShort = targetProcedure.Length >= 4 ? targetProcedure.Substring(0, 4) : targetProcedure;
        string targetTransition = plan.plannedStarX;
        string targetRunway = plan.planDestRunway;
        // The airport is looked up once here and checked for null before the tiers use it.
        Airport airport = commonData.AirportData.ReturnAirportByIcao(destinationIcao);

        if (airport == null)
        {
            return (false, "Could not find target airport");
        }
        // Approaches for the arrival runway, used only by the tier that links a STAR into one of
        // them.
        List<Approach> possibleApproaches = airport.approaches.FindAll(anApproach => anApproach.runwayIdentifier == targetRunway);
        // This first tier compares the full STAR name with the filed name; the next takes the
        // first STAR that shares its four-character prefix.
        Star? foundStar = airport.stars.Find(aStar => aStar.name == targetProcedure && aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway && aRunwayTransistion.numberLegs > 0));
        foundStar ??= airport.stars.Find(aStar => aStar.name.StartsWith(targetProcedureShort) && aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway && aRunwayTransistion.numberLegs > 0));
        // These two tiers accept STARs with no runway transitions whose common legs contain the
        // transition fix coded as an IF or IAF leg, by exact name and then by prefix.
        foundStar ??= airport.stars.Find(aStar => aStar.name == targetProcedure && aStar.numberRunwayTransitions == 0 && aStar.numberApproachLegs > 0 && aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition && (anApproachLeg.legType == "IF" || anApproachLeg.legType == "IAF")));
        foundStar ??= airport.stars.Find(aStar => aStar.name.StartsWith(targetProcedureShort) && aStar.numberRunwayTransitions == 0 && aStar.numberApproachLegs > 0 && aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition && (anApproachLeg.legType == "IF" || anApproachLeg.legType == "IAF")));
        // Matches on the enroute transition name alone, as long as the STAR has legs for the
        // runway.
        foundStar ??= airport.stars.Find(aStar => aStar.enrouteTransitions.Exists(anEnrouteTransistion => anEnrouteTransistion.name == targetTransition && aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway && aRunwayTransistion.numberLegs > 0)));
        // Exact name with the named transition, ignoring the runway.
        foundStar ??= airport.stars.Find(aStar => aStar.name == targetProcedure && aStar.enrouteTransitions.Exists(anEnrouteTransistion => anEnrouteTransistion.name == targetTransition));
        // Accepts a STAR with the named transition whose common legs reach a fix named after one
        // of the runway's approach transitions, so the STAR links into an approach for the runway.
        foundStar ??= airport.stars.Find(aStar => aStar.enrouteTransitions.Exists(anEnrouteTransistion => anEnrouteTransistion.name == targetTransition && possibleApproaches.Exists(anApproach => anApproach.approachTransitions.Exists(aTransition => aStar.approachLegs.Exists(aLeg => aLeg.fixICAO == aTransition.name)))));
        foundStar ??= airport.stars.Find(aStar => aStar.name == targetProcedure && aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway && aRunwayTransistion.numberLegs > 0));
        foundStar ??= airport.stars.Find(aStar => aStar.name.StartsWith(targetProcedureShort) && aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway && aRunwayTransistion.numberLegs > 0));
        // From here the transition fix is searched for in the legs themselves: first in a runway
        // transition of the runway.
        foundStar ??= airport.stars.Find(aStar => aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway && aRunwayTransistion.legs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition)));
        // Prefix, exact name, then any name: STARs serving the runway whose common legs contain
        // the transition fix.
        foundStar ??= airport.stars.Find(aStar => aStar.name.StartsWith(targetProcedureShort) && aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway) && aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition));
        foundStar ??= airport.stars.Find(aStar => aStar.name == targetProcedure && aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway) && aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition));
        foundStar ??= airport.stars.Find(aStar => aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway) && aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition));
        // These two tiers accept STARs with no runway transitions, first by a common leg at the
        // fix, then by an enroute transition that starts at the fix.
        foundStar ??= airport.stars.Find(aStar => aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition) && aStar.runwayTransitions.Count == 0);
        foundStar ??= airport.stars.Find(aStar => aStar.enrouteTransitions.Exists(anEnroute => anEnroute.legs[0].fixICAO == targetTransition) && aStar.runwayTransitions.Count == 0 && aStar.approachLegs.Count > 0);
        // The final two tiers keep only one condition each: any STAR for the runway, then any STAR
        // whose common legs pass the fix.
        foundStar ??= airport.stars.Find(aStar => aStar.runwayTransitions.Exists(aRunwayTransistion => aRunwayTransistion.runwayIdentifier == targetRunway));
        foundStar ??= airport.stars.Find(aStar => aStar.approachLegs.Exists(anApproachLeg => anApproachLeg.fixICAO == targetTransition));

        if (foundStar == null)
        {
            //failed to find a valid STAR - switch to vectors
            plan.planHasStar = false;
            plan.plannedStar = string.Empty;
            plan.plannedStarX = string.Empty;
            return (true, string.Empty);
        }

        // Null when the STAR was chosen without a runway match; the common legs can still carry
        // it.
        RunwayTransition? foundRwyTrans = foundStar.runwayTransitions.Find(aTransition => aTransition.runwayIdentifier == targetRunway);

        // With no runway legs and no common legs there is nothing to fly, so this is the one case
        // the caller is told to reject the plan.
        if (foundRwyTrans == null && foundStar.numberApproachLegs == 0)
        {
            return (false, "The STAR " + targetProcedure + " is not available for active runway " + targetRunway + " at " + destinationIcao + " and an alternative couldn't be found. Please ensure you have the latest AIRAC cycle and your scenery contains the selected procedure. Your flight plan has not been downloaded.");
        }

        List<Waypoint> transWaypoints = new List<Waypoint>();
        List<Waypoint> finalWaypoints = new List<Waypoint>();
        List<Waypoint> initialWaypoints = new List<Waypoint>();
        List<Waypoint> finalStarWaypoints = new List<Waypoint>();

        //if we got to here, the STAR is valid and we can use it, so build the waypoint list
        EventLogger.Log("Target STAR is " + foundStar.name + " for transition " + targetTransition + " using runway " + targetRunway, logOutput);

        // Name update also feeds the spoken STAR name built below.
        plan.plannedStar = foundStar.name; //update the text in case we've defaulted to something else
        targetProcedure = foundStar.name; //update the text in case we've defaulted to something else

        // Enroute transitions are looked up only when the STAR lists some.
        if (!string.IsNullOrEmpty(targetTransition) && foundStar.numberEnrouteTransitions > 0)
        {
            EnrouteTransition? foundTrans = foundStar.enrouteTransitions.Find(aTransition => aTransition.name == targetTransition);

            if (foundTrans != null)
            {
                int previousAlt = 0;
                // Legs are walked from last to first so the altitude carry runs from the runway
                // end outwards. With legs A(0), B(6000), C(4000), the walk C, B, A gives A the
                // 6000 from B; Reverse then restores flying order.
                for (int legIndex = foundTrans.legs.Count - 1; legIndex >= 0; legIndex--)
                {
                    Waypoint waypoint = ReturnWaypoint(foundTrans.legs[legIndex], commonData, false, true, previousAlt);
                    transWaypoints.Add(waypoint);
                    if (waypoint.plannedAlt > 0)
                    {
                        previousAlt = waypoint.plannedAlt;
                    }
                    // Set only when the transition has at least one leg.
                    starHasTransitions = true;
                }
                transWaypoints.Reverse();
            }
        }

        // The common legs use the same backward walk and Reverse, starting again from a carry of
        // 0.
        if (foundStar.approachLegs.Count > 0)
        {
            int previousAlt = 0;
            for (int legIndex = foundStar.approachLegs.Count - 1; legIndex >= 0; legIndex--)
            {
                Waypoint waypoint = ReturnWaypoint(foundStar.approachLegs[legIndex], commonData, false, true, previousAlt);
                finalWaypoints.Add(waypoint);
                if (waypoint.plannedAlt > 0)
                {
                    previousAlt = waypoint.plannedAlt;
                }
            }
            finalWaypoints.Reverse();
        }

        if (foundRwyTrans != null && foundRwyTrans.legs.Count > 0)
        {
            int previousAlt = 0;
            for (int legIndex = foundRwyTrans.legs.Count - 1; legIndex >= 0; legIndex--)
            {
                Waypoint waypoint = ReturnWaypoint(foundRwyTrans.legs[legIndex], commonData, false, true, previousAlt);
                initialWaypoints.Add(waypoint);
                if (waypoint.plannedAlt > 0)
                {
                    previousAlt = waypoint.plannedAlt;
                }
            }
            initialWaypoints.Reverse();
            // Reaching the transition fix inside the runway legs also counts as flying a
            // transition.
            starHasTransitions = starHasTransitions || foundRwyTrans.legs.Exists(aLeg => aLeg.fixICAO == targetTransition);
        }

        // Arrival order: enroute transition, common legs, then runway transition.
        finalStarWaypoints.AddRange(transWaypoints);
        finalStarWaypoints.AddRange(finalWaypoints);
        finalStarWaypoints.AddRange(initialWaypoints);

        List<Waypoint> dedupedWaypoints = [];

        foreach (Waypoint waypoint in finalStarWaypoints)
        {
            // Same name and coordinate filter as the SID, and FM legs are dropped as well.
            if (!string.IsNullOrEmpty(waypoint.nameId) && waypoint.legType != "FM" && !dedupedWaypoints.Any(c => c.nameId == waypoint.nameId) && waypoint.worldPos.worldCoord.longitude != -1 && waypoint.worldPos.worldCoord.latitude != -1 && waypoint.worldPos.worldCoord.longitude != 0 && waypoint.worldPos.worldCoord.latitude != 0)
            {
                // IAF and IF markers are cleared on every STAR waypoint, so only the approach list
                // carries them.
                Waypoint tempWaypoint = waypoint;
                tempWaypoint.isIAF = false;
                tempWaypoint.isIF = false;
                dedupedWaypoints.Add(tempWaypoint);
            }
        }
        TextSpeakPhrase starNameAndTrans = StringUtilities.ParseProcedureName(targetProcedure, commonData);
        string transitionNameOnly = starHasTransitions ? targetTransition : string.Empty;
        // A STAR route is always built with the three flags false, unlike the SID.
        plan.assignedStar = new ProcedureRoute(destinationIcao, starNameAndTrans, transitionNameOnly, dedupedWaypoints, commonData, false, false, false);

        return (true, string.Empty);
    }

    /// <summary>
    /// Builds plan.assignedApproach for the runway, joins it onto the end of the STAR, route or
    /// SID, names it, and fills the go-around path and its highest altitude. Returns (false,
    /// message) when the plan has no procedure or route, and (false, empty) with forceVisualArrival
    /// set when the runway has no approach of a listed type.
    /// </summary>
    public static (bool, string) GenerateApproachFromRunwayFacilities(string runwayId, FlightPlan plan, Airport airport, CommonData commonData)
    {
        // Determine what the last fix should be on this approach transition
        bool assignedSid = plan.planHasSid;
        bool assignedStar = plan.planHasStar;
        bool assignedRoute = plan.planHasRoute;
        Waypoint finalFix = Waypoint.invalidWaypoint;

        // The joining fix comes from the STAR if there is one, else the route, else the SID.
        if (assignedStar)
        {
            finalFix = plan.assignedStar.ReturnLastWaypointInProcedure();
        }
        else if (assignedRoute)
        {
            finalFix = plan.route.ReturnLastWaypointInPath();
        }
        else if (assignedSid)
        {
            finalFix = plan.assignedSid.ReturnLastWaypointInProcedure();
        }
        else
        {
            return (false, "You flight plan contains no waypoints. Your flight plan has not been downloaded.");
        }

        // now build the actual waypoint list
        plan.assignedApproach = new WaypointPath();

        string assignedApproachUiName = string.Empty;

        // start by finding the exact approach from the AIRAC in the order of precedent: ILS, RNAV, GPS, VOR
        List<Approach> possibleApproaches = commonData.AirportData.ReturnAirportByIcao(airport.icaoId).approaches.FindAll(anApproach => anApproach.runwayIdentifier == runwayId);
        // Precedence list; the first type with any approach for the runway wins, so a type later
        // in the list is never tried while an earlier one exists.
        string[] approachOrder = ["ILS", "RNAV", "GPS", "LOCALIZER", "VORDME", "VOR", "LOCALIZER_BACK_COURSE", "NDBDME", "NDB"];
        Approach? foundApproach = null;

        foreach (string anApproachOrder in approachOrder)
        {
            // Within a type, an approach whose final legs contain the joining fix, or that has a
            // transition named after it, is preferred. Otherwise any approach of that type is
            // taken: with an ILS that misses the fix and an RNAV that has it, the ILS is still
            // chosen.
            foundApproach = possibleApproaches.Find(anApproach => anApproach.approachType == anApproachOrder && anApproach.finalApproachLegs.Exists(aLeg => (aLeg.fixICAO == finalFix.nameId || anApproach.approachTransitions.Exists(aTrans => aTrans.name == finalFix.nameId))));
            if (foundApproach != null)
            {
                break;
            }
            foundApproach = possibleApproaches.Find(anApproach => anApproach.approachType == anApproachOrder);
            if (foundApproach != null)
            {
                break;
            }
        }

        // No approach of any listed type for this runway: the arrival is flown visually and no
        // approach path is built.
        if (foundApproach == null)
        {
            //failed to find a valid approach - force a visual arrival
            plan.forceVisualArrival = true;
            return (false, string.Empty);
        }

        // build the waypoints for this approach transition
        List<Waypoint> initialWaypoints = new List<Waypoint>();
        List<Waypoint> finalWaypoints = new List<Waypoint>();
        List<Waypoint> goAroundWaypoints = new List<Waypoint>();
        List<Waypoint> finalApproachWaypoints = new List<Waypoint>();
        // A transition matches when its name, or the fix of its first leg, is the joining fix.
        ApproachTransition? foundTransition = foundApproach.approachTransitions.Find(anApproachTransition => anApproachTransition.name == finalFix.nameId || (anApproachTransition.numberLegs > 0 && anApproachTransition.legs[0].fixICAO == finalFix.nameId));

        // Set when the final legs contain an IF; used below to demote IFs in the transition so the
        // final segment keeps the only IF.
        bool foundOverheadIF = false;

        // validate we have legs to use in the approach
        if (foundApproach != null && foundApproach.finalApproachLegs.Count > 0)
        {
            int previousAlt = 0;
            // Final legs are walked backwards for the altitude carry and reversed after the loop,
            // as with the STAR legs.
            for (int i = foundApproach.finalApproachLegs.Count - 1; i >= 0; i--)
            {
                FinalApproachLeg finalApproachLeg = foundApproach.finalApproachLegs[i];
                Waypoint finalWaypoint = ReturnFinalWaypoint(finalApproachLeg, commonData, false, false, previousAlt, false);
                if (finalApproachLeg.isFAF)
                {
                    // The FAF sets the shelf altitude from alt2, else alt1, else keeps the current
                    // value; a FAF with alt1 2000 and alt2 0 gives 2000.
                    plan.shelfAltitide = finalApproachLeg.alt2 > 0 ? finalApproachLeg.alt2 : finalApproachLeg.alt1 > 0 ? finalApproachLeg.alt1 : plan.shelfAltitide;
                }
                // Runway waypoints are recognised by an "RW" name prefix.
                finalWaypoint.isRunway = finalWaypoint.nameId.StartsWith("RW");
                if (finalWaypoint.isIF)
                {
                    foundOverheadIF = true;
                    // if waypoint is IF and there is already an HF, set this to false because you can't depart on an overhead IF
                    if (initialWaypoints.Exists(aWaypoint => aWaypoint.legType == "HF" && aWaypoint.nameId == finalWaypoint.nameId))
                    {
                        int index = initialWaypoints.FindIndex(aWaypoint => aWaypoint.isIF);
                        if (index != -1)
                        {
                            Waypoint waypoint = initialWaypoints[index];
                            waypoint.isIF = false;
                            initialWaypoints[index] = waypoint;
                        }
                    }
                }
                finalApproachWaypoints.Add(finalWaypoint);
                // Unlike the SID and STAR loops, any nonzero altitude updates the carry, not only
                // positive ones.
                if (finalWaypoint.plannedAlt != 0)
                {
                    previousAlt = finalWaypoint.plannedAlt;
                }
            }
            finalApproachWaypoints.Reverse();
        }

        // find the right initial approach transition and add it (other than the IF or DF which is already in the FAL)
        if (foundTransition != null && foundTransition.legs.Count > 0)
        {
            int previousAlt = 0;
            for (int i = foundTransition.legs.Count - 1; i >= 0; i--)
            {
                Waypoint waypoint = ReturnWaypoint(foundTransition.legs[i], commonData, false, false, previousAlt, false);
                waypoint.isProcedure = true;
                // An IF in the transition is turned into an IAF when the final segment already has
                // one.
                if (waypoint.isIF && foundOverheadIF)
                {
                    waypoint.isIF = false;
                    waypoint.isIAF = true;
                }
                initialWaypoints.Add(waypoint);
                if (waypoint.plannedAlt != 0)
                {
                    previousAlt = waypoint.plannedAlt;
                }
            }
            initialWaypoints.Reverse();
            plan.tsPlannedApproachTransition.text = foundTransition.name;
            // When the transition starts at a VOR, the spoken name is the converted VOR waypoint;
            // otherwise the transition name is read as is.
            plan.tsPlannedApproachTransition.speak = initialWaypoints.Count > 0 && initialWaypoints[0].fixType == "V" ? WordConverter.ConvertWaypoint(initialWaypoints[0], commonData) : foundTransition.name;
        }

        // now swap the last item in the existing route with the first in this waypoint list - we can do this because the FAP is coded to only show the last item in the list for the route
        finalWaypoints.AddRange(initialWaypoints);
        finalWaypoints.AddRange(finalApproachWaypoints);
        if (finalWaypoints.Count > 0)
        {
            bool hasIndex = false;
            if (plan.planHasStar)
            {
                // Joining: the STAR's last fix is found in the approach list and everything before
                // it is removed, so the approach continues from where the STAR ends. If a removed
                // waypoint was an IF, the joining waypoint takes the IF marker so it is not lost.
                int workingIndex = finalWaypoints.FindIndex(aWaypoint => aWaypoint.nameId == plan.assignedStar.ReturnLastWaypointInProcedure().nameId);
                if (workingIndex >= 0)
                {
                    Waypoint approachWaypoint = finalWaypoints[workingIndex];
                    if (finalWaypoints.GetRange(0, workingIndex).Exists(aWaypoint => aWaypoint.isIF))
                    {
                        approachWaypoint.isIF = true;
                        finalWaypoints[workingIndex] = approachWaypoint;
                    }
                    finalWaypoints.RemoveRange(0, workingIndex);
                    plan.lastInStarIsFirstInApproach = true;
                    approachWaypoint.isStar = true;
                    approachWaypoint.isInFlightPlan = true;
                    // The joining waypoint keeps the tighter speed: with 250 at the STAR end, an
                    // approach speed of 220 stays, while 0 or 280 becomes 250.
                    if (plan.assignedStar.Path.Waypoints[^1].speedRestriction > 0)
                    {
                        if (approachWaypoint.speedRestriction == 0 || approachWaypoint.speedRestriction > plan.assignedStar.Path.Waypoints[^1].speedRestriction)
                        {
                            approachWaypoint.speedRestriction = plan.assignedStar.Path.Waypoints[^1].speedRestriction;
                            approachWaypoint.speedRestrictionType = plan.assignedStar.Path.Waypoints[^1].speedRestrictionType;
                        }
                    }
                    // The STAR's altitude restriction is copied only when the approach gives none
                    // at that fix.
                    if (plan.assignedStar.Path.Waypoints[^1].altitudeRestrictionType != Waypoint.AltitudeRestriction.None && approachWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.None)
                    {
                        approachWaypoint.altitudeRestrictionType = plan.assignedStar.Path.Waypoints[^1].altitudeRestrictionType;
                        approachWaypoint.altRestrictionLower = plan.assignedStar.Path.Waypoints[^1].altRestrictionLower;
                        approachWaypoint.altRestrictionUpper = plan.assignedStar.Path.Waypoints[^1].altRestrictionUpper;
                    }
                    // The merged waypoint replaces the STAR's last waypoint, so both lists
                    // describe the joining fix the same way.
                    plan.assignedStar.Path.Waypoints[^1] = approachWaypoint;
                    hasIndex = true;
                }
            }
            else if (plan.planHasSid)
            {
                // Same splice against the SID's last waypoint, with no speed or altitude merge.
                int workingIndex = finalWaypoints.FindIndex(aWaypoint => aWaypoint.nameId == plan.assignedSid.ReturnLastWaypointInProcedure().nameId);
                if (workingIndex >= 0)
                {
                    Waypoint approachWaypoint = finalWaypoints[workingIndex];
                    if (finalWaypoints.GetRange(0, workingIndex).Exists(aWaypoint => aWaypoint.isIF))
                    {
                        approachWaypoint.isIF = true;
                        finalWaypoints[workingIndex] = approachWaypoint;
                    }
                    finalWaypoints.RemoveRange(0, workingIndex);
                    plan.lastInSidIsFirstInApproach = true;
                    approachWaypoint.isSid = true;
                    approachWaypoint.isInFlightPlan = true;
                    plan.assignedSid.Path.Waypoints[^1] = approachWaypoint;
                    hasIndex = true;
                }
            }
            else if (plan.planHasRoute) 
            {
                // Same splice against the route's last waypoint.
                int workingIndex = finalWaypoints.FindIndex(aWaypoint => aWaypoint.nameId == plan.route.ReturnLastWaypointInPath().nameId);
                if (workingIndex >= 0)
                {
                    Waypoint approachWaypoint = finalWaypoints[workingIndex];
                    if (finalWaypoints.GetRange(0, workingIndex).Exists(aWaypoint => aWaypoint.isIF))
                    {
                        approachWaypoint.isIF = true;
                        finalWaypoints[workingIndex] = approachWaypoint;
                    }
                    finalWaypoints.RemoveRange(0, workingIndex);
                    plan.lastInRouteIsFirstInApproach = true;
                    approachWaypoint.isRoute = true;
                    approachWaypoint.isInFlightPlan = true;
                    plan.route.Waypoints[^1] = approachWaypoint;
                    hasIndex = true;
                }
            }
            // After a successful splice, every remaining approach waypoint is marked as part of
            // the flight plan.
            if (hasIndex)
            {
                for (int i = 0; i < finalWaypoints.Count; i++)
                {
                    Waypoint waypoint = finalWaypoints[i];
                    waypoint.isInFlightPlan = true;
                    finalWaypoints[i] = waypoint;
                }
            }
        }
        // Reversed so the filter walks from the runway end outwards. For T1, IF1, F1, RW it keeps
        // RW, F1, IF1 and stops at the IF, unless lastInFpIsFirstInApproach is set; the second
        // Reverse gives IF1, F1, RW.
        finalWaypoints.Reverse();

        List<Waypoint> dedupedWaypoints = [];
        foreach (Waypoint waypoint in finalWaypoints)
        {
            // Here the name is not required to be non-empty; only duplicates and 0 or -1
            // coordinates are filtered.
            if (!dedupedWaypoints.Any(c => c.nameId == waypoint.nameId) && waypoint.worldPos.worldCoord.longitude != -1 && waypoint.worldPos.worldCoord.latitude != -1 && waypoint.worldPos.worldCoord.longitude != 0 && waypoint.worldPos.worldCoord.latitude != 0)
            {
                dedupedWaypoints.Add(waypoint);
                if (waypoint.isIF && !plan.lastInFpIsFirstInApproach)
                {
                    break; // leave after the first IF
                }
            }
        }
        dedupedWaypoints.Reverse();

        //sort out any vectors between lists
        for (int i = 0; i < dedupedWaypoints.Count; i++)
        {
            Waypoint waypoint = dedupedWaypoints[i];
            // An FM leg and the waypoint after it are both flagged as a vector between legs; an FM
            // leg in last place has no successor and is left unchanged.
            if (waypoint.legType == "FM")
            {
                if (i == dedupedWaypoints.Count - 1)
                {
                    // nothing you can do here
                    break;
                }
                waypoint.isInFlightPlan = false; //invalidate this waypoint in the flight plan since we can't arrive on a heading (or departure)
                waypoint.isVectorBetweenLegs = true;
                dedupedWaypoints[i] = waypoint;

                //get the next waypoint so we make it a vector between points
                Waypoint nextWaypoint = dedupedWaypoints[i + 1];
                nextWaypoint.isVectorBetweenLegs = true;
                dedupedWaypoints[i + 1] = nextWaypoint;
            }
        }

        plan.assignedApproach.PopulatePath(dedupedWaypoints, true);
        plan.planHasApproach = true;

        // set the target approach names in the tower
        assignedApproachUiName = foundApproach.approachType;

        if (foundApproach.approachSuffix != "")
        {
            assignedApproachUiName += " " + foundApproach.approachSuffix;
        }

        if (foundApproach.runwayIdentifier != "")
        {
            assignedApproachUiName += " RW " + foundApproach.runwayIdentifier;
        }

        plan.approachNameRaw = assignedApproachUiName; // set this for use later i.e. tower script

        // Spoken form of the same name, built from its parts.
        plan.approachName = StringUtilities.ParseApproachProcedureNameFacilities(foundApproach.approachType, foundApproach.approachSuffix, foundApproach.runwayIdentifier, commonData.PhoneticAlphabet);

        // last of all, find and set the missed approach route
        int highestMissed = 0;
        if (foundApproach != null && foundApproach.missedApproachLegs.Count > 0)
        {
            int previousAlt = 0;
            foreach (MissedApproachLeg aLeg in foundApproach.missedApproachLegs)
            {
                if (aLeg.alt1.RoundToNearestHundred() > highestMissed)
                {
                    highestMissed = aLeg.alt1.RoundToNearestHundred();
                }
                Waypoint waypoint = ReturnMissedWaypoint(aLeg, commonData, previousAlt);
                // Missed legs with latitude or longitude 0 are left out of the go-around path, and
                // their altitude does not update the carry.
                if (waypoint.worldPos.worldCoord.latitude != 0 && waypoint.worldPos.worldCoord.longitude != 0)
                {
                    goAroundWaypoints.Add(waypoint);
                    if (waypoint.plannedAlt != 0)
                    {
                        previousAlt = waypoint.plannedAlt;
                    }
                }
            }
        }
        plan.highestInGoAround = highestMissed;
        plan.goAround.PopulatePath(goAroundWaypoints, true);

        return (true, string.Empty);
    }

    /// <summary>
    /// Converts one procedure leg into a Waypoint. setAsSid or setAsStar marks the procedure kind,
    /// and with neither the waypoint is marked as approach and TOD clamp. previousAlt is the
    /// planned altitude carried from the neighbouring leg; it decides whether a below or between
    /// restriction needs its own planned altitude, and it fills the planned altitude when the leg
    /// sets none.
    /// </summary>
    public static Waypoint ReturnWaypoint(ApproachLeg aLeg, CommonData commonData, bool setAsSid = false, bool setAsStar = false, int previousAlt = 0, bool setInFlightPlan = true)
    {
        //convert the Simbrief or CIFP waypoint back into a usable internal waypoint...
        WorldPosition aWorldPosition = new WorldPosition(new WorldCoordinate() { latitude = aLeg.fixLatitude, longitude = aLeg.fixLongitude }, commonData.PlayerData);
        Waypoint aWaypoint = new Waypoint(aWorldPosition, setInFlightPlan);
        aWaypoint.isSid = setAsSid;
        aWaypoint.isStar = setAsStar;
        aWaypoint.isIAF = aLeg.isIAF;
        // A leg flagged both IAF and IF is treated as IAF only.
        aWaypoint.isIF = aLeg.isIF && !aLeg.isIAF;
        if (!setAsSid && !setAsStar)
        {
            aWaypoint.isApproach = true;
            aWaypoint.isTodClamp = true;
        }

        //work out restrictions
        Waypoint.AltitudeRestriction restriction = ReturnAltitudeRestrictionTypeFacilities(aLeg.altDescription);
        // For "at" and "at or below" the single value goes in the lower box, from alt2 if
        // positive, else alt1. Every other type puts alt1 in the upper box and alt2 in the lower
        // one.
        if (restriction == Waypoint.AltitudeRestriction.BelowLower || restriction == Waypoint.AltitudeRestriction.AtLower)
        {
            if (aLeg.alt2 > 0)
            {
                aWaypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
            else if (aLeg.alt1 > 0)
            {
                aWaypoint.altRestrictionLower = aLeg.alt1.RoundToNearestHundred();
            }
        }
        else
        {
            if (aLeg.alt1 > 0)
            {
                aWaypoint.altRestrictionUpper = aLeg.alt1.RoundToNearestHundred();
            }
            if (aLeg.alt2 > 0) //set this regardless, because it fills the lower box
            {
                aWaypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
        }

        //if we have valid data, set it
        if (aWaypoint.altRestrictionLower != Waypoint.noRestrictionFlag || aWaypoint.altRestrictionUpper != Waypoint.noRestrictionFlag)
        {
            aWaypoint.altitudeRestrictionType = restriction;
            int restrictedAlt;
            // restrictedAlt prefers the lower box whenever it is filled.
            if (aWaypoint.altRestrictionLower == Waypoint.noRestrictionFlag)
            {
                restrictedAlt = aWaypoint.altRestrictionUpper.RoundToNearestHundred();
            }
            else
            {
                restrictedAlt = aWaypoint.altRestrictionLower.RoundToNearestHundred();
            }
            if (aWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AtLower || aWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.AboveUpper)
            {
                aWaypoint.plannedAlt = restrictedAlt;
            }
            // An "at or below" limit sets a planned altitude only when the carried altitude is
            // above it. With a limit of 8000, a carry of 10000 plans 8000, while a carry of 6000
            // leaves it to the fallback below, which plans 6000.
            if (aWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.BelowLower)
            {
                if (previousAlt > restrictedAlt)
                {
                    aWaypoint.plannedAlt = restrictedAlt;
                }
            }
            // A window sets a planned altitude only when the carried altitude falls outside the
            // band.
            if (aWaypoint.altitudeRestrictionType == Waypoint.AltitudeRestriction.WithinUpperLower)
            {
                if (previousAlt > aWaypoint.altRestrictionUpper || previousAlt < aWaypoint.altRestrictionLower)
                {
                    aWaypoint.plannedAlt = restrictedAlt;
                }
            }
        }

        //speed restrictions
        if (aLeg.speedLimit > 0)
        {
            aWaypoint.speedRestriction = (int)aLeg.speedLimit;
        }

        //speed type
        if (aWaypoint.speedRestriction != Waypoint.noRestrictionFlag)
        {
            aWaypoint.speedRestrictionType = Waypoint.SpeedRestriction.At;
        }

        //transition identifier
        aWaypoint.transitionIdentifier = aLeg.fixICAO;

        //is this a VOR
        aWaypoint.isVor = aLeg.fixType == "V";

        //append this to the resulting waypoint for ease of finding it later when decoding the ARINC leg type as part of the navigational hits
        aWaypoint.descriptionCode = aLeg.fixICAO;
        aWaypoint.fixType = aLeg.fixType;
        aWaypoint.legType = aLeg.legType;

        // Legs without their own planned altitude inherit the carried one.
        if (aWaypoint.plannedAlt == 0 && previousAlt > 0)
        {
            aWaypoint.plannedAlt = previousAlt;
        }

        //lastly, the name
        aWaypoint.SetName(aLeg.fixICAO, string.Empty, commonData);

        return aWaypoint;
    }

    /// <summary>
    /// Missed-approach version of ReturnWaypoint: the waypoint is always in the flight plan and
    /// marked as go-around. Any restriction sets the planned altitude directly, so previousAlt
    /// matters only when the leg has no altitude.
    /// </summary>
    public static Waypoint ReturnMissedWaypoint(MissedApproachLeg aLeg, CommonData commonData, int previousAlt = 0)
    {
        //convert the Simbrief or CIFP waypoint back into a usable internal waypoint...
        WorldPosition aWorldPosition = new WorldPosition(new WorldCoordinate() { latitude = aLeg.fixLatitude, longitude = aLeg.fixLongitude }, commonData.PlayerData);
        Waypoint aWaypoint = new Waypoint(aWorldPosition, true);
        aWaypoint.isGoAround = true;

        //work out restrictions
        Waypoint.AltitudeRestriction restriction = ReturnAltitudeRestrictionTypeFacilities(aLeg.altDescription);
        if (restriction == Waypoint.AltitudeRestriction.BelowLower || restriction == Waypoint.AltitudeRestriction.AtLower)
        {
            if (aLeg.alt2 > 0)
            {
                aWaypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
            else if (aLeg.alt1 > 0)
            {
                aWaypoint.altRestrictionLower = aLeg.alt1.RoundToNearestHundred();
            }
        }
        else
        {
            if (aLeg.alt1 > 0)
            {
                aWaypoint.altRestrictionUpper = aLeg.alt1.RoundToNearestHundred();
            }
            if (aLeg.alt2 > 0) //set this regardless, because it fills the lower box
            {
                aWaypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
        }

        //if we have valid data, set it
        if (aWaypoint.altRestrictionLower != Waypoint.noRestrictionFlag || aWaypoint.altRestrictionUpper != Waypoint.noRestrictionFlag)
        {
            aWaypoint.altitudeRestrictionType = restriction;
            int restrictedAlt;
            if (aWaypoint.altRestrictionLower == Waypoint.noRestrictionFlag)
            {
                restrictedAlt = aWaypoint.altRestrictionUpper;
            }
            else
            {
                restrictedAlt = aWaypoint.altRestrictionLower;
            }
            aWaypoint.plannedAlt = restrictedAlt;
        }

        //speed restrictions
        if (aLeg.speedLimit > 0)
        {
            aWaypoint.speedRestriction = (int)aLeg.speedLimit;
        }

        //speed type
        if (aWaypoint.speedRestriction != Waypoint.noRestrictionFlag)
        {
            aWaypoint.speedRestrictionType = Waypoint.SpeedRestriction.At;
        }

        //transition identifier
        aWaypoint.transitionIdentifier = aLeg.fixICAO;

        //append this to the resulting waypoint for ease of finding it later when decoding the ARINC leg type as part of the navigational hits
        aWaypoint.descriptionCode = aLeg.fixICAO;
        aWaypoint.fixType = aLeg.fixType;
        aWaypoint.legType = aLeg.legType;

        if (aWaypoint.plannedAlt == 0 && previousAlt > 0)
        {
            aWaypoint.plannedAlt = previousAlt;
        }

        //lastly, the name
        aWaypoint.SetName(aLeg.fixICAO, string.Empty, commonData);

        return aWaypoint;
    }

    /// <summary>
    /// Final-approach version of ReturnWaypoint that marks the waypoint as procedure and final. Any
    /// restriction sets the planned altitude, and a filled lower box turns the type into
    /// AboveLower: an "AT" 1800 leg ends up planned at 1800 as at-or-above.
    /// </summary>
    public static Waypoint ReturnFinalWaypoint(FinalApproachLeg aLeg, CommonData commonData, bool setAsSid = false, bool setAsStar = false, int previousAlt = 0, bool setAsInFlightPlan = true)
    {
        //convert the Simbrief or CIFP waypoint back into a usable internal waypoint...
        WorldPosition aWorldPosition = new WorldPosition(new WorldCoordinate() { latitude = aLeg.fixLatitude, longitude = aLeg.fixLongitude }, commonData.PlayerData);
        Waypoint aWaypoint = new Waypoint(aWorldPosition, setAsInFlightPlan);
        aWaypoint.isSid = setAsSid;
        aWaypoint.isStar = setAsStar;
        aWaypoint.isIAF = aLeg.isIAF;
        aWaypoint.isIF = aLeg.isIF && !aLeg.isIAF;
        if (!setAsSid && !setAsStar)
        {
            aWaypoint.isApproach = true;
            aWaypoint.isTodClamp = true;
        }

        //work out restrictions
        Waypoint.AltitudeRestriction restriction = ReturnAltitudeRestrictionTypeFacilities(aLeg.altDescription);
        if (restriction == Waypoint.AltitudeRestriction.BelowLower || restriction == Waypoint.AltitudeRestriction.AtLower)
        {
            if (aLeg.alt2 > 0)
            {
                aWaypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
            else if (aLeg.alt1 > 0)
            {
                aWaypoint.altRestrictionLower = aLeg.alt1.RoundToNearestHundred();
            }
        }
        else
        {
            if (aLeg.alt1 > 0)
            {
                aWaypoint.altRestrictionUpper = aLeg.alt1.RoundToNearestHundred();
            }
            if (aLeg.alt2 > 0) //set this regardless, because it fills the lower box
            {
                aWaypoint.altRestrictionLower = aLeg.alt2.RoundToNearestHundred();
            }
        }

        //if we have valid data, set it
        if (aWaypoint.altRestrictionLower != Waypoint.noRestrictionFlag || aWaypoint.altRestrictionUpper != Waypoint.noRestrictionFlag)
        {
            aWaypoint.altitudeRestrictionType = restriction;
            int restrictedAlt;
            if (aWaypoint.altRestrictionLower == Waypoint.noRestrictionFlag)
            {
                restrictedAlt = aWaypoint.altRestrictionUpper;
            }
            else
            {
                restrictedAlt = aWaypoint.altRestrictionLower;
                aWaypoint.altitudeRestrictionType = Waypoint.AltitudeRestriction.AboveLower;
            }
            aWaypoint.plannedAlt = restrictedAlt;
        }

        //speed restrictions
        if (aLeg.speedLimit > 0)
        {
            aWaypoint.speedRestriction = (int)aLeg.speedLimit;
        }

        //speed type
        if (aWaypoint.speedRestriction != Waypoint.noRestrictionFlag)
        {
            aWaypoint.speedRestrictionType = Waypoint.SpeedRestriction.At;
        }

        //transition identifier
        aWaypoint.transitionIdentifier = aLeg.fixICAO;

        aWaypoint.fixType = aLeg.fixType;
        aWaypoint.legType = aLeg.legType;

        //append this to the resulting waypoint for ease of finding it later when decoding the ARINC leg type as part of the navigational hits
        aWaypoint.descriptionCode = aLeg.fixICAO;
        aWaypoint.isProcedure = true;
        aWaypoint.isFinal = true;

        if (aWaypoint.plannedAlt == 0 && previousAlt > 0)
        {
            aWaypoint.plannedAlt = previousAlt;
        }

        //lastly, the name
        aWaypoint.SetName(aLeg.fixICAO, string.Empty, commonData);

        return aWaypoint;
    }

    /// <summary>
    /// Maps a textual altitude description to a restriction type; "AT OR ABOVE", "@" and any
    /// unlisted text, null included, all give AboveUpper.
    /// </summary>
    private static Waypoint.AltitudeRestriction ReturnAltitudeRestrictionTypeFacilities(string value)
    {
        switch (value)
        {
            case "AT OR ABOVE":
                return Waypoint.AltitudeRestriction.AboveUpper;
            case "AT":
                return Waypoint.AltitudeRestriction.AtLower;
            case "AT OR BELOW":
                return Waypoint.AltitudeRestriction.BelowLower;
            case "IN BETWEEN":
                return Waypoint.AltitudeRestriction.WithinUpperLower;
            case "@":
                return Waypoint.AltitudeRestriction.AboveUpper;
            default:
                return Waypoint.AltitudeRestriction.AboveUpper;
        }
    }
}
