/*
 * Holds editor-only debug switches and test inputs in one asset, together with methods that feed
 * those inputs to parsers, matchers, terrain queries and flight planners and then log the result
 * or write it back into an Inspector field. Many switches are exposed through getters that check
 * Application.isEditor and return false, an empty string or Undefined in a built player, so values
 * left set in the asset do not change a build. Several other switches, such as LoadSimbriefOnStart
 * and the draw flags, are not gated and apply everywhere. The flight-plan methods reach the player
 * aircraft through the referenced CommonData, find airports by ICAO code, and then start a METAR
 * download, runway definition or plan regeneration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Created from the TorriLio/Debugging menu; the methods act on the values stored in that asset
/// instance.
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Debugging/Debug Data Asset")]
public class DebugData : ScriptableObject
{
    // Settings
    [Header("Program Debug Settings")]
    [SerializeField] bool verboseDebugLogging = true;
    /// <summary>
    /// Unlike AutoSetSquawk, this getter has no editor check, so its value applies in builds as
    /// well.
    /// </summary>
    [field: SerializeField] public bool LoadSimbriefOnStart { get; private set; } = true;
    [SerializeField] bool autoSetSquawk = true;
    /// <summary>
    /// Both draw flags are plain properties with no editor gating.
    /// </summary>
    [field: SerializeField] public bool DrawTrafficIntersections { get; private set; } = false;
    [field: SerializeField] public bool DrawAircraftData { get; private set; } = true;
    /// <summary>
    /// In a built player this is always false, even though the serialized default is true.
    /// </summary>
    public bool AutoSetSquawk 
    { 
        get
        {
            if (!Application.isEditor) return false;
            return autoSetSquawk;
        }
    }
    [SerializeField] bool forceAircraftGA;
    /// <summary>
    /// Same gating as AutoSetSquawk: a forced GA aircraft only happens inside the editor.
    /// </summary>
    public bool ForceAircraftGA
    {
        get
        {
            if (!Application.isEditor) return false;
            return forceAircraftGA;
        }
    }
    [SerializeField] bool forceDoNotTransferToCenter;
    /// <summary>
    /// Read only through ForceApproachType, which hides it outside the editor.
    /// </summary>
    [SerializeField] Airport.ApproachType forceApproachType;
    [SerializeField] bool showAirportTaxiMapInEditor;
    [SerializeField] bool skipOffFrequencyMessageDelays;
    /// <summary>
    /// Raised once for each airport by UpdateMetars; the work of fetching the METAR belongs to
    /// whatever listens to this event.
    /// </summary>
    [SerializeField] AirportEvent onDownloadMetarForAirport;
    [field: Header("Airports")]
    [field: SerializeField] public List<string> DebugLoadAirports { get; private set; } = new List<string>();
    
    [Header("Wind and METAR")]
    [SerializeField] string windSpeed;
    [SerializeField] string windDirection;
    /// <summary>
    /// Exposed through OverideMetar, which returns an empty string outside the editor.
    /// </summary>
    [SerializeField] string overideMetar;

    [Header("ATIS")]
    [SerializeField] string atisInput;
    /// <summary>
    /// Every method that reaches the player, the airports or the phonetic alphabet goes through
    /// this reference, so it must be assigned or those methods throw.
    /// </summary>
    [SerializeField] CommonData commonData;
    
    [Header("Metaphone")]
    [SerializeField] List<string> waypointsRaw;
    [SerializeField] string waypointName;

    [Header("Operative Word Extractor")]
    [SerializeField] string spokenRequestDirect;

    [Header("Altitude Extractor")]
    [SerializeField] string spokenAltitudeRequest;

    [Header("Altitude Extractor")]
    [SerializeField] string testTranscriptionErrorConverter;
    /// <summary>
    /// Shared by TestTranscriptionErrorConverter and TestTranscriptionString, so both tests use the
    /// same conversion table.
    /// </summary>
    [SerializeField] SpeechConversionTable transcriptionErrorConverter;

    [Header("Gate Extractor")]
    [SerializeField] string spokenGateRequest;
    
    [Header("Runway Extractor")]
    [SerializeField] string spokenRunwayRequest;

    [Header("Test Transcription String")]
    [SerializeField] string transcriptionString;

    [Header("Words to numerals")]
    [SerializeField] string wordsToNumbers;

    [Header("Procedure Name Tester")]
    [SerializeField] string procedureName;
    
    [Header("Terrain Alt Tests")]
    [SerializeField] double terrainTestLatitude;
    [SerializeField] double terrainTestLongitude;
    [SerializeField] int terrainTestRadius;
    /// <summary>
    /// Written by the two terrain methods, so the elevation appears in the Inspector instead of the
    /// console.
    /// </summary>
    [SerializeField] int terrainTestOutput;
    [Header("Player Aircraft Gate Tester")]
    [SerializeField] GateDetails destinationGate = new GateDetails();

    [Header("Word Converters")]
    [SerializeField] string testWordConvertInput;

    [Header("TO Parser")]
    [SerializeField] string testToWord;

    [Header("Player Pref Deleter")]
    [SerializeField] string deletePrefKey;

    [Header("Taxi Path Collation Tester")]
    [SerializeField] string splitTaxiPath;
    /// <summary>
    /// Filled by SplitTaxiPath and read by TestTaxiPathCollation; it can also be edited by hand in
    /// the Inspector.
    /// </summary>
    [SerializeField] List<string> taxiPathTester = new List<string>();

    [field: Header("Aircraft")] // Aircraft Test Support
    [field: SerializeField] public Debugging.DebugAircraftData DebugAircraftData { get; private set; }

    /// <summary>
    /// Returns string.Empty rather than the stored text when not running in the editor.
    /// </summary>
    public string OverideMetar
    {
        get
        {
            if (!Application.isEditor) return string.Empty;
            return overideMetar;
        }
    }

    /// <summary>
    /// Same editor gating as OverideMetar, returning string.Empty in builds.
    /// </summary>
    public string WindDirection
    {
        get
        {
            if (!Application.isEditor) return string.Empty;
            return windDirection;
        }
    }

    public string WindSpeed
    {
        get
        {
            if (!Application.isEditor) return string.Empty;
            return windSpeed;
        }
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so outside the editor this returns false without reading the
    /// field.
    /// </summary>
    public bool ForceDoNotTransferToCenter
    {
        get
        {
            return Application.isEditor && forceDoNotTransferToCenter;
        }
    }

    /// <summary>
    /// Undefined is what builds return, whatever value is stored in the asset.
    /// </summary>
    public Airport.ApproachType ForceApproachType
    {
        get
        {
            if (Application.isEditor)
                return forceApproachType;
            return Airport.ApproachType.Undefined;
        }
    }

    /// <summary>
    /// Both use the same editor gating as the getters above, written as expression bodies.
    /// </summary>
    public bool ShowAirportTaxiMapInEditor => Application.isEditor && showAirportTaxiMapInEditor;
    public bool SkipOffFrequencyMessageDelays => Application.isEditor && skipOffFrequencyMessageDelays;

    /// <summary>
    /// Raises the download event for the destination first and then for the departure, each time
    /// using the airport looked up by the ICAO code in the player's flight plan.
    /// </summary>
    public void UpdateMetars()
    {
        // Update Arrival Metar
        Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);
        onDownloadMetarForAirport.Invoke(destinationAirport);
        Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao);
        onDownloadMetarForAirport.Invoke(departureAirport);
    }

    /// <summary>
    /// Runs runway definition on the departure airport only, passing the shared asset so it can
    /// reach the other data.
    /// </summary>
    public void UpdateDepartureRunway()
    {
        // Update Departure METAR
        Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao);
        departureAirport.DefineRunwaysFromMetar(commonData);
    }

    /// <summary>
    /// Destination counterpart of UpdateDepartureRunway.
    /// </summary>
    public void UpdateDestinationRunway()
    {
        Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);
        destinationAirport.DefineRunwaysFromMetar(commonData);
    }

    /// <summary>
    /// Regenerates the departure plan for the player's aircraft and logs the boolean result; the
    /// trailing false is passed unchanged to the planner.
    /// </summary>
    public void RegenDeparturePlan()
    {
        Airport departureAirport = commonData.AirportData.ReturnAirportByIcao(commonData.PlayerData.playerAircraft.FlightPlan.planDepartureIcao);
        bool result = Singleton<FlightPlanningUtilities>.main.RegenerateDeparturePlan(departureAirport, commonData.PlayerData.playerAircraft, commonData, false);
        Debug.Log($"Departure Regeneration result: {result}");

    }

    /// <summary>
    /// Unlike the departure call, this regeneration takes no extra flag.
    /// </summary>
    public void RegenArrivalPlan()
    {
        Airport destinationAirport = commonData.AirportData.ReturnAirportByIcao(commonData.PlayerData.playerAircraft.FlightPlan.planDestinationIcao);
        bool result = Singleton<FlightPlanningUtilities>.main.RegenerateDestinationPlan(destinationAirport, commonData.PlayerData.playerAircraft, commonData);
        Debug.Log($"Arrival Regeneration result: {result}");
    }


    /// <summary>
    /// Unity calls OnValidate in the editor when the asset loads or an Inspector value changes, so
    /// the static EventLogger flag follows the checkbox without any play-mode code.
    /// </summary>
    private void OnValidate()
    {
        EventLogger.verboseEventLogging = verboseDebugLogging;
    }

    /// <summary>
    /// Builds a throwaway airport with a single runway, 24L, marked as the active arrival runway,
    /// so the ATIS parser has a runway list to read; it then parses atisInput with fixed arguments
    /// and logs the text.
    /// </summary>
    public void TestAtis()
    {
        Airport testAirport = new Airport();
        testAirport.name = "Test Airport";
        testAirport.runways = new List<RunwayDetails>();
        RunwayDetails testRunway = new RunwayDetails();
        testRunway.runwayIdentifier = "24L";
        testRunway.isActiveArrival = true;
        testAirport.runways.Add(testRunway);

        Debug.Log(StringUtilities.ParseMetarToAtis(atisInput, 1, "1300", new List<int>(), testAirport, commonData.PhoneticAlphabet, commonData));
    }

    /// <summary>
    /// A new matcher is built over waypointsRaw on every call, so edits to the list take effect the
    /// next time this runs.
    /// </summary>
    private void ComputePhoneticMatching()
    {
        PhoneticMatcher pMatch = new PhoneticMatcher(waypointsRaw);
        Debug.Log(pMatch.FindBestMatch(waypointName));
    }

    private void ExtractOperativeWord()
    {
        Debug.Log(PhoneticMatcher.FindOperativeWord(spokenRequestDirect));
    }

    /// <summary>
    /// Chains the two tests above: the operative word is pulled from the spoken request first, and
    /// only that word is matched against the waypoints.
    /// </summary>
    private void ParseStringForWaypoint()
    {
        string operativeText = PhoneticMatcher.FindOperativeWord(spokenRequestDirect);
        PhoneticMatcher pMatch = new PhoneticMatcher(waypointsRaw);
        Debug.Log(pMatch.FindBestMatch(operativeText));
    }

    private void ExtractAltitude()
    {
        Debug.Log(PhoneticMatcher.FindAltitude(spokenAltitudeRequest));
    }
    private void TestTranscriptionErrorConverter()
    {
        Debug.Log("Result: " + transcriptionErrorConverter.ConvertSpeech(testTranscriptionErrorConverter));
    }

    private void ExtractGate()
    {
        Debug.Log(PhoneticMatcher.FindGate(spokenGateRequest));
    }

    /// <summary>
    /// Logs the shorthand conversion and the phonetic runway extraction for the same input, so the
    /// two results can be compared.
    /// </summary>
    private void ExtractRunway()
    {
        Debug.Log(StringUtilities.ConvertRunwayShorthandToFull(spokenRunwayRequest));
        Debug.Log(PhoneticMatcher.FindRunway(spokenRunwayRequest));
    }

    private void TestTranscriptionString()
    {
        Debug.Log(StringUtilities.ParseSpeechTranscription(transcriptionString, transcriptionErrorConverter));
    }

    /// <summary>
    /// The number words are converted to numerals first, and then the spaces before those numerals
    /// are removed from the converted string.
    /// </summary>
    private void TestWordsToNumbers()
    {
        string result = StringUtilities.WordsToNumbers(wordsToNumbers);
        result = StringUtilities.RemoveSpacesBeforeNumbers(result);
        Debug.Log("Result: " + result);
    }

    /// <summary>
    /// Logs both halves of the phrase: the display text and the spoken form.
    /// </summary>
    private void TestParseProcedureName()
    {
        TextSpeakPhrase test = StringUtilities.ParseProcedureName(procedureName, commonData);
        Debug.Log("Result: " + test.text);
        Debug.Log("Result: " + test.speak);
    }

    /// <summary>
    /// Stores the elevation for the test coordinate in terrainTestOutput so it is visible in the
    /// Inspector.
    /// </summary>
    private void GetElevationAtPoint()
    {
        terrainTestOutput = TerrainWrapper.GetElevation(
            new WorldCoordinate(terrainTestLatitude, terrainTestLongitude));
    }

    /// <summary>
    /// Uses terrainTestRadius as the search radius and overwrites the same output field as the
    /// single-point query.
    /// </summary>
    private void GetMaxElevationInRadius()
    {
        terrainTestOutput = TerrainWrapper.GetMaxElevationInRadius(
            new WorldCoordinate(terrainTestLatitude, terrainTestLongitude), terrainTestRadius);
    }

    /// <summary>
    /// Walks the SID, the enroute route and the STAR in flight order and logs the frequency center
    /// found at each waypoint's position; the player's plan must have both a SID and a STAR
    /// assigned, or the null Path access throws.
    /// </summary>
    private void TestCentersForRoute()
    {
        foreach (Waypoint wp in commonData.PlayerData.playerAircraft.FlightPlan.assignedSid.Path.Waypoints)
        {
            FrequencyCenter center = AirspaceData.GetFrequencyCenter(wp.worldPos.worldCoord, 0);
            Debug.Log($"SID Waypoint: {wp.nameId} has center: {center.CallSign} at {center.RemoteName} on {center.Frequency}");
        }

        foreach (Waypoint wp in commonData.PlayerData.playerAircraft.FlightPlan.route.Waypoints)
        {
            FrequencyCenter center = AirspaceData.GetFrequencyCenter(wp.worldPos.worldCoord, 0);
            Debug.Log($"Route Waypoint: {wp.nameId} has center: {center.CallSign} at {center.RemoteName} on {center.Frequency}");
        }

        foreach (Waypoint wp in commonData.PlayerData.playerAircraft.FlightPlan.assignedStar.Path.Waypoints)
        {
            FrequencyCenter center = AirspaceData.GetFrequencyCenter(wp.worldPos.worldCoord, 0);
            Debug.Log($"STAR Waypoint: {wp.nameId} has center: {center.CallSign} at {center.RemoteName} on {center.Frequency}");
        }
    }

    public void TestWordConverterInput()
    {
        Debug.Log(WordConverter.ConvertAbbreviationsToPhonetic(testWordConvertInput));
    }

    public void TestToWord()
    {
        Debug.Log(WordConverter.ConvertErroneousNumberWords(testToWord));
    }

    /// <summary>
    /// Unity's DeleteKey removes the stored value for the key and has no effect if the key does not
    /// exist.
    /// </summary>
    public void DeletePlayerPref()
    {
        PlayerPrefs.DeleteKey(deletePrefKey);
    }

    /// <summary>
    /// If the text contains any comma, it is split on commas and each part is trimmed, so "A, B,C"
    /// gives A, B, C; otherwise it is split on single spaces, so "A  B" with two spaces gives A, an
    /// empty entry and B.
    /// </summary>
    public void SplitTaxiPath()
    {
        // Split using comma
        if (splitTaxiPath.Contains(','))
            taxiPathTester = splitTaxiPath.Split(',').Select(s => s.Trim()).ToList();

        // Split by spance
        else
            taxiPathTester = splitTaxiPath.Split(' ').Select(s => s.Trim()).ToList();
    }

    /// <summary>
    /// Each item is appended with ", ", and TrimEnd then strips the trailing separator, so A and B
    /// give "A, B, " and then "A, B".
    /// </summary>
    public void TestTaxiPathCollation()
    {
        List<string> result = StringUtilities.CollateTaxiPath(taxiPathTester);
        StringBuilder output = new StringBuilder();
        foreach(string s in result)
        {
            output.Append(s + ", ");
        }

        Debug.Log(output.ToString().TrimEnd(new char[] { ',', ' ' }));
    }

    /// <summary>
    /// List.Find returns null when no airport matches the destination ICAO code, and the next line
    /// would then throw; the result is stored in destinationGate for inspection.
    /// </summary>
    public void GetPlayerDestinationGate()
    {
        PlayerAircraft player = commonData.PlayerData.playerAircraft;
        Airport airport = commonData.AirportData.Airports.Find(anAirport => anAirport.icaoId == player.FlightPlan.planDestinationIcao);
        destinationGate = airport.airportInstance.GateController.AssignGateByPosition(player, commonData, false, false);
    }
}
