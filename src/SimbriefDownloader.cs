/*
 * Fetches a pilot's latest SimBrief flight plan as JSON and turns it into the aircraft's flight
 * plan and aircraft data, and sets up the state of the departure and arrival airports. A single
 * coroutine works in stages. It copies the plan fields, loads both airports, waits for the sim,
 * picks and checks runways against METAR, builds the SID, STAR, approach and go-around paths, and
 * then hands off to traffic spawning. Progress, task text and download flags are published through
 * shared value assets, while events raise errors, airport loads and METAR downloads. Each early
 * exit goes through ResetOnError, which destroys the component, and success destroys it a few
 * seconds later, so each instance serves a single download.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;


public class SimbriefDownloader : MonoBehaviour
{
    /// <summary>
    /// Shared data used by every stage: airport, aircraft type, airline and player lookups, debug
    /// switches and traffic flags.
    /// </summary>
    [SerializeField] private CommonData commonData = default;
    [SerializeField] private ErrorEvent onDisplayError = default;
    [SerializeField] private LoadAirportEvent onLoadAirport = default;
    [SerializeField] private StringEvent onSetPlayerCallsignUI = default;
    [SerializeField] private StringEvent onTryTuneFrequency = default;
    /// <summary>
    /// Cleared at the start of each download and by ResetOnError. It is checked at several
    /// checkpoints, so anything that sets it while the plan is being built stops the download
    /// there.
    /// </summary>
    [SerializeField] private BoolValue errorOccurredState = default;
    [SerializeField] private AirportEvent onDownloadMetarForAirport = default;
    [SerializeField] private VoidEvent onMidAirFlightModal = default;

    [Space, SerializeField] private StringValue simbriefDownloadTaskTitle = default;
    /// <summary>
    /// Progress value from 0 to 100, set only through SetUIValue together with the task title
    /// above.
    /// </summary>
    [SerializeField] private IntValue simbriefDownloadProgress = default;
    /// <summary>
    /// Downloading is true only while the coroutine runs. Downloaded becomes true only on the
    /// success path and is cleared on any reset.
    /// </summary>
    [SerializeField] private BoolValue isFlightplanDownloaded = default;
    [SerializeField] private BoolValue isFlightplanDownloading = default;
    /// <summary>
    /// Set to true for the whole download and back to false when it completes or when ResetOnError
    /// runs.
    /// </summary>
    [SerializeField] private BoolValue micDisabledState = default;

    /// <summary>
    /// Entry point. It logs and starts the coroutine on this component, so destroying the
    /// GameObject stops the download as well.
    /// </summary>
    public void DownloadFlightPlan(string simbriefId, Aircraft aircraft)
    {
        EventLogger.Log("Starting Simbrief download...", true);
        StartCoroutine(DownloadFlightPlanAsync(simbriefId, aircraft));
    }

    /// <summary>
    /// Each stage updates the progress text and yields frames while it waits on other systems.
    /// Every check that fails calls ResetOnError and then yield break, so no later stage runs on a
    /// half-built plan.
    /// </summary>
    public IEnumerator DownloadFlightPlanAsync(string simbriefId, Aircraft aircraft)
    {
        // In raw-file-only mode it exits before any flag or UI value changes.
        if (Singleton<SimConnectServerCommunicator>.main.loadRawfileOnly) { yield break; }

        isFlightplanDownloaded.SetValue(false);
        isFlightplanDownloading.SetValue(true);
        micDisabledState.SetValue(true);

        EventLogger.Log($"Version: {commonData.VersionMaster.BuildVersion.Version}", true);

        SetUIValue(0, "Downloading Flightplan...");

        errorOccurredState.SetValue(false);

        FlightPlan flightPlan = aircraft.FlightPlan;

        // The id must be all digits. Any other text, or none, shows an error and ends the download.
        if (!int.TryParse(simbriefId, out int userId))
        {
            onDisplayError.Invoke("Your SimBrief pilot id is not valid. Please check it and try again.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // json=1 asks for a JSON response. userId is the parsed integer, so only digits reach the
        // query string.
        string Url = $"https://www.simbrief.com/api/xml.fetcher.php?json=1&userid={userId}";

        var request = UnityWebRequest.Get(Url);
        yield return request.SendWebRequest();

        // When the request is no longer in progress, one extra frame passes before the result is
        // checked.
        if (request.result != UnityWebRequest.Result.InProgress)
        {
            yield return null;
        }

        if (request.result != UnityWebRequest.Result.Success)
        {
            onDisplayError.Invoke("Simbrief cannot be reached. Please try again.", true, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        byte[] responseBytes = request.downloadHandler.data;
        // The body is decoded with Encoding.Default and parsed as one JSON object. A missing
        // section comes back from the indexer as null.
        var json = JObject.Parse(Encoding.Default.GetString(responseBytes));

        JToken generalJson = json["general"];
        JToken destinationJson = json["destination"];
        JToken originJson = json["origin"];
        JToken alternateJson = json["alternate"];
        JToken acfJson = json["aircraft"];
        JToken atcJson = json["atc"];

        // general, destination, origin and atc are required, and each missing one gives the
        // bad-data error. alternate and aircraft are optional and are read with null checks
        // further down.
        if (generalJson is null)
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }
        if (destinationJson is null)
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }
        if (originJson is null || atcJson is null)
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        flightPlan.planRouteRaw = generalJson["route"].ToObject<string>();
        // An empty JSON object (its text is "{}") stands for no value and becomes an empty string.
        // The scenery codes below follow the same rule.
        flightPlan.planAirlineIcao = generalJson["icao_airline"].ToString() == "{}" ? "" : generalJson["icao_airline"].ToObject<string>();
        flightPlan.planFlightNumber = generalJson["flight_number"].ToObject<string>();
        string callsign = atcJson["callsign"].ToObject<string>();
        // Only letters and digits are kept, so "ABC-123" becomes "ABC123".
        flightPlan.planCallsign = new string(callsign.Where(char.IsLetterOrDigit).ToArray());
        // When SimBrief gives no airline code, it is taken from the callsign with the flight
        // number removed. For callsign "DAL123" and flight number "123" this gives "DAL". Replace
        // removes every copy of the number.
        if (string.IsNullOrEmpty(flightPlan.planAirlineIcao) && !string.IsNullOrEmpty(flightPlan.planFlightNumber) && !string.IsNullOrEmpty(flightPlan.planCallsign))
        {
            flightPlan.planAirlineIcao = flightPlan.planCallsign.Replace(flightPlan.planFlightNumber, "");
        }
        flightPlan.planAircraftType = acfJson?["icaocode"]?.ToObject<string>() ?? "";
        flightPlan.planDepartureIcao = originJson["icao_code"].ToObject<string>();
        flightPlan.planDestinationIcao = destinationJson["icao_code"].ToObject<string>();
        // The alternate may be an array, and then only its first entry is used, or a single
        // object. When it is missing or empty, the ICAO and scenery codes become "".
        flightPlan.planAlternateIcao = alternateJson != null && alternateJson.HasValues ? alternateJson.Type == JTokenType.Array ? alternateJson.First["icao_code"].ToObject<string>() : alternateJson["icao_code"].ToObject<string>() : "";
        flightPlan.planDepartureSceneryCode = originJson["faa_code"].ToString() == "{}" ? "" : originJson["faa_code"].ToObject<string>();
        flightPlan.planDestinationSceneryCode = destinationJson["faa_code"].ToString() == "{}" ? "" : destinationJson["faa_code"].ToObject<string>();
        flightPlan.planAlternateSceneryCode = alternateJson != null && alternateJson.HasValues ? alternateJson.Type == JTokenType.Array ? alternateJson.First["faa_code"].ToString() == "{}" ? "" : alternateJson.First["faa_code"].ToObject<string>() : alternateJson["faa_code"].ToString() == "{}" ? "" : alternateJson["faa_code"].ToObject<string>() : "";
        flightPlan.planCruiseLevelFeet = generalJson["initial_altitude"].ToObject<string>();

        var navlogJson = json["navlog"];
        if (navlogJson is null)
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }
        if (navlogJson["fix"] is null)
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // Each navlog fix becomes a raw waypoint that keeps its fields as strings. is_sid_star
        // counts as true only when its text is exactly "1".
        foreach (JToken jToken in JArray.Parse(navlogJson["fix"].ToString()))
        {
            RouteRawWaypoint newRouteWaypoint = new RouteRawWaypoint
            {
                fixId = jToken["ident"].ToString(),
                fixName = jToken["name"].ToString(),
                fixType = jToken["type"].ToString(),
                lat = jToken["pos_lat"].ToString(),
                lon = jToken["pos_long"].ToString(),
                planAltitude = jToken["altitude_feet"].ToString(),
                isSidStar = jToken["is_sid_star"].ToString() == "1"
            };
            flightPlan.planRouteRawWaypoints.Add(newRouteWaypoint);
        }

        flightPlan.planDepartRunway = originJson["plan_rwy"].ToObject<string>();
        flightPlan.planDestRunway = destinationJson["plan_rwy"].ToObject<string>();

        aircraft.AircraftData.SetIcaoType(acfJson?["icaocode"]?.ToObject<string>() ?? "");
        string reg = acfJson?["reg"]?.ToObject<string>() ?? "";
        aircraft.AircraftData.SetTailNumber(new string(reg.Where(char.IsLetterOrDigit).ToArray()));
        // If the airline code does not match the first three characters of the callsign, those
        // characters replace it. For airline "BAW" and callsign "SHT12" it becomes "SHT". If the
        // callsign equals the tail number, it becomes "" because the flight then uses its
        // registration.
        if (!string.IsNullOrEmpty(flightPlan.planAirlineIcao) && flightPlan.planCallsign.Length >= 3 && flightPlan.planAirlineIcao != flightPlan.planCallsign.Substring(0, 3))
        {
            flightPlan.planAirlineIcao = flightPlan.planCallsign == aircraft.AircraftData.TailNumber ? "" : flightPlan.planCallsign.Substring(0, 3);
        }
        // The flight number is the callsign with the airline code removed, so "SHT12" minus "SHT"
        // gives "12". With no airline code it is "".
        aircraft.AircraftData.SetFlightNumber(string.IsNullOrEmpty(flightPlan.planAirlineIcao) ? "" : flightPlan.planCallsign.Replace(flightPlan.planAirlineIcao, ""));
        aircraft.AircraftData.SetIsCargo(commonData.AirlineCodes.ReturnIsCargoByIcao(flightPlan.planAirlineIcao, aircraft.AircraftData.TailNumber));
        aircraft.AircraftData.SetWakeTurbulenceDesignation(commonData.AircraftTypes.ReturnWakebyIcao(aircraft.AircraftData.IcaoType ?? ""));
        // A callsign with no airline code, or one equal to the tail number, is used as it is.
        // Otherwise the callsign is looked up by airline ICAO.
        aircraft.AircraftData.SetCallsign(
            string.IsNullOrEmpty(flightPlan.planAirlineIcao) || flightPlan.planCallsign == aircraft.AircraftData.TailNumber
                ? flightPlan.planCallsign
                : commonData.AirlineCodes.ReturnCallsignByIcao(flightPlan.planAirlineIcao, commonData)
            , commonData.CustomUserDataAsset);
        aircraft.AircraftData.SetMaxFlightLevel(commonData.AircraftTypes.ReturnMaxAltbyIcao(aircraft.AircraftData.IcaoType ?? "", 41000));
        aircraft.AircraftData.SetMinRunwayLengthTakeoff(commonData.AircraftTypes.ReturnMinRunwayLengthTakeoff(aircraft.AircraftData.IcaoType ?? ""));
        aircraft.AircraftData.SetMinRunwayLengthLanding(commonData.AircraftTypes.ReturnMinRunwayLengthLanding(aircraft.AircraftData.IcaoType ?? ""));

        onSetPlayerCallsignUI.Invoke(aircraft.AircraftData.CallsignText);

        var performanceProfile = commonData.AircraftTypes.ReturnPerformanceProfile(aircraft.AircraftData.IcaoType);
        // List.Find returns null when no performance entry has a configId equal to the type's
        // profile.
        aircraft.SetAircraftPerformanceData(commonData.AircraftPerformance.AircraftPerformanceList.Find(aProfile => aProfile.configId == performanceProfile));

        string departAirport = flightPlan.planDepartureIcao;
        string departScenery = string.IsNullOrEmpty(flightPlan.planDepartureSceneryCode) ? "" : flightPlan.planDepartureSceneryCode;
        SetUIValue(10, $"Loading Airport {departAirport}...");
        // The airport loads are started through events. Each loop then polls once per frame until
        // the airport reports it has loaded, with no time limit, and the departure loads before
        // the destination.
        onLoadAirport.Invoke(departAirport, false, departScenery, false);
        while (!commonData.AirportData.ReturnHasAirportLoaded(departAirport))
        {
            yield return null;
        }

        string destAirport = flightPlan.planDestinationIcao;
        string destScenery = string.IsNullOrEmpty(flightPlan.planDestinationSceneryCode) ? "" : flightPlan.planDestinationSceneryCode;
        SetUIValue(20, $"Loading Airport {destAirport}...");
        onLoadAirport.Invoke(destAirport, false, destScenery, false);
        while (!commonData.AirportData.ReturnHasAirportLoaded(destAirport))
        {
            yield return null;
        }

        // Waits for the player only while the sim connection is up. Without a connection this step
        // goes straight on.
        SetUIValue(30, $"Waiting for Player to be Ready at {departAirport}");
        while (Singleton<SimConnectServerCommunicator>.main.IsConnected && !commonData.PlayerData.simIsActive)
        {
            yield return null;
        }

        // The debug flag can force GA handling, but it never clears a profile that is already GA.
        aircraft.AircraftPerformanceData.isGA = commonData.DebugData.ForceAircraftGA || aircraft.AircraftPerformanceData.isGA;

        Airport playerDepartAirport = commonData.AirportData.ReturnAirportByIcao(departAirport);
        playerDepartAirport.isPlayerAirport = true;
        // When the planned runway identifier is not at the airport, a nearby identifier is looked
        // for. An exception thrown during the search is handled like finding no match: the error
        // is shown and the download ends.
        if (playerDepartAirport.runways.Count(runway => runway.runwayIdentifier == flightPlan.planDepartRunway) == 0)
        {
            try
            {
                string closestRunway = CheckAlternativeRunway(playerDepartAirport, flightPlan.planDepartRunway);
                if (string.IsNullOrEmpty(closestRunway))
                {
                    onDisplayError.Invoke($"Planned runway {flightPlan.planDepartRunway} does not exist in the sim for {playerDepartAirport.icaoId} and a replacement cannot be found.{'\n'}{'\n'}TorriLio cannot continue.", false, false);
                    ResetOnError(flightPlan, aircraft);
                    yield break;
                }
                EventLogger.Log($"Planned runway {flightPlan.planDepartRunway} is not available in the sim for {playerDepartAirport.icaoId} and has been updated to the closest match {closestRunway}{'\n'}{'\n'}TorriLio can continue but procedures may not exist for this runway or may need to be updated.", false);
                flightPlan.planDepartRunway = closestRunway;
            }
            catch
            {
                onDisplayError.Invoke($"Planned runway {flightPlan.planDepartRunway} does not exist in the sim for {playerDepartAirport.icaoId} and a replacement cannot be found.{'\n'}{'\n'}TorriLio cannot continue.", false, false);
                ResetOnError(flightPlan, aircraft);
                yield break;
            }
        }
        // The runway recorded as the SimBrief runway is the one checked here, before the
        // METAR-based choice below may change the plan's runway.
        playerDepartAirport.simbriefRunway = flightPlan.planDepartRunway;
        // The ATIS time is the sim zulu time of day as hours and minutes. 45300 seconds gives
        // "12:35".
        playerDepartAirport.atisInformationTime = TimeSpan.FromSeconds((float)commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");

        SetUIValue(40, $"Building Path Tree for {departAirport}...");
        // Yields one frame so the new progress text can show before the METAR wait starts.
        yield return null;
        // The flag is raised before the event fires, and the loop waits until the METAR handler
        // clears it. Setting it after the call could overwrite a clear made during the call, and
        // the loop would then never end.
        playerDepartAirport.metarUpdating = true;
        onDownloadMetarForAirport.Invoke(playerDepartAirport);
        while (playerDepartAirport.metarUpdating)
        {
            yield return null;
        }
        // Active runways come from the METAR. The download needs at least one active departure
        // runway to go on.
        playerDepartAirport.DefineRunwaysFromMetar(commonData);
        if (playerDepartAirport.runways.Count(runway => runway.isActiveDeparture) == 0)
        {
            onDisplayError.Invoke($"Your departure airport has no active runways defined.{'\n'}This is likely due to a discrepancy in runway data between scenery and AIRAC.{'\n'}{'\n'}TorriLio cannot continue.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }
        // A non-empty result replaces the planned departure runway. An empty one keeps the plan's
        // runway.
        var closestActiveRunway = playerDepartAirport.GetDepartureRunwayForAircraft(aircraft, commonData.PlayerData);
        if (!string.IsNullOrEmpty(closestActiveRunway))
        {
            flightPlan.planDepartRunway = closestActiveRunway;
            EventLogger.Log($"Planned departure runway is not active, updated to closest active {flightPlan.planDepartRunway}", false);
        }
        playerDepartAirport.SetApproachType(playerDepartAirport.QueryApproachTypeFromMetar(aircraft.FlightPlan.planDepartRunway, commonData));
        playerDepartAirport.GenerateAtis(commonData);
        // A positive transition level from the airport wins. Otherwise SimBrief's trans_alt is
        // used and, when present, parsed as an integer and written back to the airport.
        if (playerDepartAirport.transitionLevel > 0)
        {
            flightPlan.planOriginTransitionAltitude = playerDepartAirport.transitionLevel.ToString();
        }
        else
        {
            flightPlan.planOriginTransitionAltitude = originJson["trans_alt"].ToObject<string>();
            if (!string.IsNullOrEmpty(flightPlan.planOriginTransitionAltitude)) { playerDepartAirport.transitionLevel = int.Parse(flightPlan.planOriginTransitionAltitude); }
        }
        flightPlan.planOriginAirportAltitude = playerDepartAirport.elevationFeet;

        // The departure runway assigned to the aircraft is the final one, after any sim match and
        // active-runway swap.
        aircraft.AircraftStateFlags.assignedRunway = flightPlan.planDepartRunway;

        Airport playerDestAirport = commonData.AirportData.ReturnAirportByIcao(destAirport);
        playerDestAirport.isPlayerAirport = true;
        if (playerDestAirport.runways.Count(runway => runway.runwayIdentifier == flightPlan.planDestRunway) == 0)
        {
            try
            {
                string closestRunway = CheckAlternativeRunway(playerDestAirport, flightPlan.planDestRunway);
                if (string.IsNullOrEmpty(closestRunway))
                {
                    onDisplayError.Invoke($"Planned runway {flightPlan.planDestRunway} does not exist in the sim for {playerDestAirport.icaoId} and a replacement cannot be found.{'\n'}{'\n'}TorriLio cannot continue.", false, false);
                    ResetOnError(flightPlan, aircraft);
                    yield break;
                }
                EventLogger.Log($"Planned runway {flightPlan.planDestRunway} is not available in the sim for {playerDestAirport.icaoId} and has been updated to the closest match {closestRunway}{'\n'}{'\n'}TorriLio can continue but procedures may not exist for this runway or may need to be updated.", false);
                flightPlan.planDestRunway = closestRunway;
            }
            catch
            {
                onDisplayError.Invoke($"Planned runway {flightPlan.planDestRunway} does not exist in the sim for {playerDestAirport.icaoId} and a replacement cannot be found.{'\n'}{'\n'}TorriLio cannot continue.", false, false);
                ResetOnError(flightPlan, aircraft);
                yield break;
            }
        }
        playerDestAirport.atisInformationTime = TimeSpan.FromSeconds((float)commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");
        // The flight stays off center frequencies when a debug flag forces it, or when the
        // airports are at most 60 miles apart and both have approach frequencies. For example, 45
        // miles with approach at both ends gives true.
        var distance = TransformUtilities.WorldCoordDistanceMilesFloat(playerDepartAirport.WorldCoord, playerDestAirport.WorldCoord);
        var bothHaveApproach = playerDepartAirport.hasApproachFrequency && playerDestAirport.hasApproachFrequency;
        flightPlan.doNotTransferToCenter = commonData.DebugData.ForceDoNotTransferToCenter || (distance <= 60 && bothHaveApproach);
        // Hold for release is set only when the departure airport has neither ground nor tower
        // frequency.
        flightPlan.holdForRelease = !playerDepartAirport.hasGroundFrequency && !playerDepartAirport.hasTowerFrequency;
        playerDestAirport.simbriefRunway = flightPlan.planDestRunway;

        SetUIValue(50, $"Building Path Tree for {destAirport}...");
        yield return null;
        playerDestAirport.metarUpdating = true;
        onDownloadMetarForAirport.Invoke(playerDestAirport);
        while (playerDestAirport.metarUpdating)
        {
            yield return null;
        }
        playerDestAirport.DefineRunwaysFromMetar(commonData);
        if (playerDestAirport.runways.Count(runway => runway.isActiveArrival) == 0)
        {
            onDisplayError.Invoke($"Your arrival airport has no active runways defined.{'\n'}This is likely due to a discrepancy in runway data between scenery and AIRAC.{'\n'}{'\n'}TorriLio cannot continue.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }
        var closestActiveArrRunway = playerDestAirport.GetArrivalRunwayForAircraft(aircraft);
        if (!string.IsNullOrEmpty(closestActiveArrRunway))
        {
            flightPlan.planDestRunway = closestActiveArrRunway;
            EventLogger.Log($"Planned arrival runway is not active, updated to best active {flightPlan.planDestRunway}", false);
        }
        playerDestAirport.SetApproachType(playerDestAirport.QueryApproachTypeFromMetar(flightPlan.planDestRunway, commonData));
        playerDestAirport.GenerateAtis(commonData);
        if (playerDestAirport.transitionLevel > 0)
        {
            flightPlan.planDestinationTransitionAltitude = playerDestAirport.transitionLevel.ToString();
        }
        else
        {
            flightPlan.planDestinationTransitionAltitude = destinationJson["trans_alt"].ToObject<string>();
            if (!string.IsNullOrEmpty(flightPlan.planDestinationTransitionAltitude)) { playerDestAirport.transitionLevel = int.Parse(flightPlan.planDestinationTransitionAltitude); }
        }
        flightPlan.planDestinationAirportAltitude = playerDestAirport.elevationFeet;

        // success and error carry results through the route steps. SID generation runs only if the
        // plan has a SID, STAR generation only if the step before it succeeded, and waypoint
        // pruning only if both succeeded.
        bool success = true;
        string error = string.Empty;

        FlightPlanParser.ExtractRouteData(flightPlan.planRouteRaw, aircraft, commonData);

        if (success && flightPlan.planHasSid)
        {
            (success, error) = ProcedureDataExtractor.GenerateSidBasedOnFlightPlan(flightPlan, commonData, true);
        }

        if (success && flightPlan.planHasStar)
        {
            (success, error) = ProcedureDataExtractor.GenerateStarBasedOnFlightPlan(flightPlan, commonData, true);
        }

        if (success)
        {
            Singleton<FlightPlanningUtilities>.main.PruneErroneousWaypoints(flightPlan, commonData);
        }

        // Only a failure that carries a message stops the download here. A failure with an empty
        // message is not reported, and the method goes on to the checks below.
        if (!success && !string.IsNullOrEmpty(error))
        {
            onDisplayError.Invoke(error, false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // Route parsing must leave at least one of a SID, a STAR or route waypoints. Otherwise
        // there is nothing to fly.
        if (!flightPlan.planHasSid && !flightPlan.planHasStar && !flightPlan.planHasRoute)
        {
            onDisplayError.Invoke($"Your flight plan does not contain at least one SID, STAR or route waypoint more than 8nm from either airport.{'\n'}{'\n'}Adjust your flight plan and try again.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // A SID or STAR that was assigned but whose path has no waypoints is rejected for each end
        // separately.
        if (flightPlan.planHasSid && !flightPlan.assignedSid.Path.HasWaypoints)
        {
            onDisplayError.Invoke($"Your flight plan's SID does not contain any waypoint data at this airport.{'\n'}If this airport is default scenery, it appears to contain incomplete data.{'\n'}{'\n'}Your flight plan has not been downloaded.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }
        if (flightPlan.planHasStar && !flightPlan.assignedStar.Path.HasWaypoints)
        {
            onDisplayError.Invoke($"Your flight plan's STAR does not contain any waypoint data at this airport.{'\n'}If this airport is default scenery, it appears to contain incomplete data.{'\n'}{'\n'}Your flight plan has not been downloaded.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // Catches an error flagged by another system during the steps above. The progress shows
        // "Error!" for one frame before the reset.
        if (errorOccurredState.Value)
        {
            SetUIValue(100, "Error!");
            yield return null;
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // The shelf altitude comes from the final-approach-fix altitude of the chosen destination
        // runway, looked up by its identifier.
        flightPlan.shelfAltitide = playerDestAirport.runwaysById[flightPlan.planDestRunway].fafAltitude;

        // An approach is built for procedure approaches, or whenever the plan has a STAR or route
        // waypoints.
        if (playerDestAirport.approachType == Airport.ApproachType.Procedure || flightPlan.planHasStar || flightPlan.planHasRoute)
        {
            (success, error) = ProcedureDataExtractor.GenerateApproachFromRunwayFacilities(flightPlan.planDestRunway, flightPlan, playerDestAirport, commonData);
            if (!success && !string.IsNullOrEmpty(error))
            {
                onDisplayError.Invoke(error, false, false);
                ResetOnError(flightPlan, aircraft);
                yield break;
            }
            // When the STAR ends on the fix that starts the approach, the STAR's planned altitude
            // there is set to the approach's, so both agree at the shared fix.
            if (flightPlan.lastInStarIsFirstInApproach)
            {
                var starWPT = flightPlan.assignedStar.ReturnLastWaypointInProcedure();
                var appWPT = flightPlan.assignedApproach.ReturnFirstWaypointInPath(false);
                if (starWPT.nameId == appWPT.nameId)
                {
                    flightPlan.assignedStar.UpdatePlannedAltWaypoint(starWPT.nameId, appWPT.plannedAlt);
                }
            }
        }

        // The destination is joined to the last route fix before the approach waypoints are
        // validated, and a failed validation counts as bad data.
        Singleton<FlightPlanningUtilities>.main.ConnectDestAirportToLastFixInRoute(aircraft, playerDestAirport, flightPlan, false);

        if (!Singleton<FlightPlanningUtilities>.main.ValidateApproachWaypoints(flightPlan))
        {
            OnBadDataError();
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        SetUIValue(60, "Calculating Terrain Avoidance...");
        yield return null;

        // Altitude passes run in this order. Localizer-aligned waypoints are assigned before the
        // altitude passes and once more after the arrival runway altitude is set.
        Singleton<FlightPlanningUtilities>.main.AssignLocalizerAlignedWaypoints(flightPlan, playerDestAirport);
        Singleton<FlightPlanningUtilities>.main.TrySetAltsAcrossAllFlightSegments(flightPlan, aircraft.IsPlayer);
        Singleton<FlightPlanningUtilities>.main.TryCopyAltsFromStartToEndFixes(flightPlan, aircraft.IsPlayer);
        Singleton<FlightPlanningUtilities>.main.FixZeroAltsInSIDS(flightPlan);
        Singleton<FlightPlanningUtilities>.main.SetAltitudeOnArrivalRunway(playerDestAirport, flightPlan);
        Singleton<FlightPlanningUtilities>.main.AssignLocalizerAlignedWaypoints(flightPlan, playerDestAirport);

        // Waypoints past the IF or IAF are marked only after all altitude work is done.
        Singleton<FlightPlanningUtilities>.main.AssignWaypointsPastIfOrIaf(flightPlan);

        if (errorOccurredState.Value)
        {
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        SetUIValue(80, "Building Go Around...");
        yield return null;

        // The go-around path is built from the destination airport and the aircraft's assigned
        // extended threshold.
        Singleton<FlightPlanningUtilities>.main.GenerateGoAroundPath(flightPlan, playerDestAirport, aircraft.AircraftStateFlags.assignedExtendedThreshold);

        if (!aircraft.FlightPlan.planHasSid && !aircraft.FlightPlan.planHasRoute && !aircraft.FlightPlan.planHasStar)
        {
            onDisplayError.Invoke($"Your flight plan contains no SID, route or STAR. Please create another. Your flight plan has not been downloaded.", false, false);
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        if (errorOccurredState.Value)
        {
            ResetOnError(flightPlan, aircraft);
            yield break;
        }

        // The aircraft becomes IFR with a flight plan only at this point, after every check has
        // passed. The IFR type is derived from the finished plan.
        aircraft.AircraftData.SetRegion(playerDepartAirport.region, commonData);
        aircraft.AircraftStateFlags.isIfr = true;
        aircraft.AircraftStateFlags.hasFlightPlan = true;
        aircraft.AircraftStateFlags.SetIfrType(aircraft.FlightPlan);
        aircraft.FlightPlan.InitializeFlightPlan(departAirport, destAirport, playerDepartAirport.region, playerDestAirport.region, playerDepartAirport);

        SetUIValue(80, "Reticulating Splines...");
        // The short wait keeps the progress text on screen before logging and the terrain check.
        yield return new WaitForSeconds(0.35f);

        PrintFlightData(flightPlan, playerDepartAirport, playerDestAirport);
        flightPlan.SetFlightPlanDomesticStatus();
        // Terrain collisions left in the plan only raise a warning, and the download still
        // completes.
        if (Singleton<FlightPlanningUtilities>.main.CheckFlightPlanForAnyTerrainCollisions(flightPlan))
        {
            commonData.OnDisplayWarning.Invoke($"Your flight plan contains terrain collision warnings that could not be avoided.{'\n'}You may wish to review your plan before flying.");
        }

        // COM1 is tuned only when its stored value parses as a number.
        if (float.TryParse(commonData.PlayerData.comm1Value, out _)) { onTryTuneFrequency.Invoke(commonData.PlayerData.comm1Value); }

        // In the editor with no sim, the player is placed at the first airport. After one second
        // the gate is assigned by position and the altitude instruction is complied with, but only
        // if the aircraft is on the ground. With a sim, the code waits one second and marks the
        // player's closest gate as occupied.
        if (!Singleton<SimConnectServerCommunicator>.main.IsConnected && Application.isEditor)
        {
            commonData.PlayerData.SetPlayerToFirstAirport();
            yield return new WaitForSeconds(1.0f);
            if (commonData.PlayerData.playerAircraft.AircraftData.IsOnGround)
            {
                playerDepartAirport.airportInstance.GateController.AssignGateByPosition(aircraft, commonData, true, true);
                commonData.PlayerData.ComplyAlititudeInstruction();
            }
        }
        else
        {
            yield return new WaitForSeconds(1.0f);
            playerDepartAirport.airportInstance.GateController.MarkPlayerClosetGateOccupied(commonData);
        }
        // Parking data for the player is loaded at the destination airport on both paths.
        playerDestAirport.airportInstance.GateController.LoadParkingDataPlayer(commonData.PlayerData);

        SetUIValue(90, "Initializing Traffic...");

        // Lets traffic start spawning. If loading is not yet complete, it waits one second, then
        // polls each frame until the traffic loading flag is true.
        commonData.TrafficReadyForSpawning.SetValue(true);

        if (!commonData.TrafficLoadingComplete.Value)
        {
            yield return new WaitForSeconds(1.0f);
        }
        while (!commonData.TrafficLoadingComplete.Value)
        {
            yield return null;
        }

        SetUIValue(100, "Completed!");
        // The mic is enabled again only after traffic is ready and the progress reaches 100.
        micDisabledState.SetValue(false);

        var midAirFlightModalConfirmed = false;
        // For a player already in the air, the mid-air modal is raised after two seconds. The flag
        // is set as soon as the event fires, and that alone makes the squawk step below run.
        if (aircraft.IsPlayer && !aircraft.AircraftData.IsOnGround)
        {
            yield return new WaitForSeconds(2.0f);
            onMidAirFlightModal.Invoke();
            midAirFlightModalConfirmed = true;
        }

        // The aircraft's transponder code is copied to the player and set as the assigned squawk.
        // This happens when the debug auto-squawk is on or after the mid-air modal.
        if (commonData.DebugData.AutoSetSquawk || midAirFlightModalConfirmed)
        {
            commonData.PlayerData.transponderValue = aircraft.AircraftData.TransponderValue;
            aircraft.AircraftStateFlags.assignedSquawk = aircraft.AircraftData.TransponderValue;
        }

        isFlightplanDownloading.SetValue(false);
        isFlightplanDownloaded.SetValue(true);

        // The component is single-use and removes its own GameObject three seconds after success.
        yield return new WaitForSeconds(3.0f);
        Destroy(gameObject);
    }

    /// <summary>
    /// Shared exit for failures. It clears the plan and the has-flight-plan flag, resets every
    /// download flag, including the error flag, and destroys the GameObject. Callers yield break
    /// right after it, so no stage runs afterwards.
    /// </summary>
    private void ResetOnError(FlightPlan flightPlan, Aircraft aircraft)
    {
        flightPlan.ResetFlightPlan();
        aircraft.AircraftStateFlags.hasFlightPlan = false;
        errorOccurredState.SetValue(false);
        micDisabledState.SetValue(false);
        isFlightplanDownloading.SetValue(false);
        isFlightplanDownloaded.SetValue(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Writes a summary block to the event log on the success path. The callsign line joins the
    /// plan's airline code and flight number fields.
    /// </summary>
    private void PrintFlightData(FlightPlan plan, Airport departAirport, Airport destinationAirport)
    {
        EventLogger.Log("", true);
        EventLogger.Log("--------------------FLIGHT INFORMATION--------------------", true);
        EventLogger.Log($"Version: {commonData.VersionMaster.BuildVersion.Version}", true);
        EventLogger.Log($"Player Callsign: {plan.planAirlineIcao}{plan.planFlightNumber}", true);
        EventLogger.Log($"Departure Airport: {plan.planDepartureIcao}", true);
        EventLogger.Log($"Departure Runway: {plan.planDepartRunway}", true);
        EventLogger.Log($"Departure METAR: ${departAirport.metar}", true);
        EventLogger.Log($"Destination Airport: {plan.planDestinationIcao}", true);
        EventLogger.Log($"Arrival Runway: {plan.planDestRunway}", true);
        EventLogger.Log($"Arrival METAR: ${destinationAirport.metar}", true);
        EventLogger.Log($"Route RAW: {plan.planRouteRaw}", true);
        EventLogger.Log($"Plan has SID: {plan.planHasSid}", true);
        // SID and STAR names and transitions are logged only when the plan has that procedure.
        if (plan.planHasSid)
        {
            EventLogger.Log($"SID: {plan.plannedSid}", true);
        }
        if (plan.planHasSid)
        {
            EventLogger.Log($"SID Trans: {plan.plannedSidX}", true);
        }
        EventLogger.Log($"Plan has STAR: {plan.planHasStar}", true);
        if (plan.planHasStar)
        {
            EventLogger.Log($"STAR: {plan.plannedStar}", true);
        }
        if (plan.planHasStar)
        {
            EventLogger.Log($"STAR Trans: {plan.plannedStarX}", true);
        }
        EventLogger.Log($"Aircraft Type: {plan.planAircraftType}", true);
        // The day number is cast to the PlayerData.SimDaysWeek enum for display. The time uses the
        // same hh:mm format as the ATIS time.
        EventLogger.Log($"Zulu Sim Time: {(PlayerData.SimDaysWeek)commonData.PlayerData.simDayOfWeekNum} {TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay):hh\\:mm}", true);
        EventLogger.Log("------------------FLIGHT INFORMATION END------------------", true);
        EventLogger.Log("", true);
    }

    /// <summary>
    /// Only shows the bad-data message, so callers must also call ResetOnError.
    /// </summary>
    private void OnBadDataError()
    {
        onDisplayError.Invoke($"Your flight plan contains bad or incomplete data.{'\n'}Ensure 'Detailed Navlog' is enabled in SimBrief.{'\n'}Ensure your flight plan contains at least one SID, STAR or route waypoint more than 8nm from either airport.{'\n'}{'\n'}Your flight plan has not been downloaded.", false, false);
    }

    /// <summary>
    /// The progress is always set. The task title changes only when text is given, so an empty task
    /// keeps the previous title.
    /// </summary>
    private void SetUIValue(int progress, string task = "")
    {
        simbriefDownloadProgress.SetValue(progress);
        if (!string.IsNullOrEmpty(task)) { simbriefDownloadTaskTitle.SetValue(task); }
    }
    
    /// <summary>
    /// Finds a sim runway close to a planned one that does not exist. It returns the first runway
    /// containing the planned number, else the identifier one number up or down, else null.
    /// int.Parse throws when the number text is empty, and callers catch that.
    /// </summary>
    private string CheckAlternativeRunway(Airport airport, string flightPlanRunway)
    {
        string number = StringUtilities.ConcatenateNumbers(flightPlanRunway);
        var numberInt = int.Parse(number);
        // Contains matches any runway holding the number, so "27" matches "27R". In that case the
        // full identifier of the first match is returned.
        var runwayExists = airport.runways.Count(runway => runway.runwayIdentifier.Contains(number)) > 0;

        if (runwayExists) 
        {
            return airport.runways.First(runway => runway.runwayIdentifier.Contains(number)).runwayIdentifier;
        }

        // Runway numbers wrap between 36 and 01. For "36L" the up candidate is "01L" and the down
        // one is "35L". For "09R" they are "10R" and "08R", padded to two digits.
        var numberUpper = numberInt == 36 ? 1 : numberInt + 1;
        var numberUpperString = numberUpper.ToString("D2");
        var numberLower = numberInt == 1 ? 36 : numberInt - 1;
        var numberLowerString = numberLower.ToString("D2");

        // The candidates keep any side letter by replacing only the number part of the planned
        // identifier. The up candidate is tried first.
        var flightPlanRunwayUpper = flightPlanRunway.Replace(number, numberUpperString);
        var flightPlanRunwayLower = flightPlanRunway.Replace(number, numberLowerString);

        if (airport.runways.Count(runway => runway.runwayIdentifier == flightPlanRunwayUpper) > 0) { return flightPlanRunwayUpper; }
        if (airport.runways.Count(runway => runway.runwayIdentifier == flightPlanRunwayLower) > 0) { return flightPlanRunwayLower; }
        return null;
    }
}
