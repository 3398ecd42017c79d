using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared limits, texts and file locations. Shipped data is read from StreamingAssets; files the
/// program, its helper server and its speech tools write go under persistentDataPath; editor-only
/// debug data lives under the project's Assets folder.
/// </summary>
public static class Constants
{
    public static class RegionCode
    {
        // No Phraseology member stands for Japan yet, so this matches no airport until one does.
        public const Phraseology JP = (Phraseology)(-1);
    }

    // Readback failures accepted before the reply is taken anyway (IFR clearances override to 4).
    public const int transmissionFailureCountMax = 3;
    // Timeouts on which the last call is repeated; at this count a generic failure call plays.
    public const int transmissionRepeatMax = 3;
    public const string nothingTuned = "Nothing Tuned";
    public const string updaterName = "Updater.exe";
    // Registrations the airline tables don't mark as cargo; none are known.
    public static readonly HashSet<string> cargoTailNumbers = new HashSet<string>();

    public static string assetsPath => Application.dataPath;
    public static string streamingDataPath => Application.streamingAssetsPath + "/StreamingData";

    // Appended to the helper server's working directory (StreamingAssets) in its config file.
    public const string flightDBPath = "/StreamingData/Sqlite/Flight.db";
    public static string databaseFile => Application.streamingAssetsPath + flightDBPath;
    public static string serverConfigFilePath => Application.streamingAssetsPath + "/config.json";

    public static string rawAircraftPerformancePath => streamingDataPath + "/Raw/AircraftPerformance.json";
    public static string rawAircraftTypesPath => streamingDataPath + "/Raw/AircraftTypes.json";
    public static string rawAirlinesPath => streamingDataPath + "/Raw/Airlines.json";
    public static string rawOperatorsPath => streamingDataPath + "/Raw/Operators.json";
    public static string rawAirportParkingPath => streamingDataPath + "/Raw/AirportParking.json";
    public static string rawAirportsOpsPath => streamingDataPath + "/Raw/AirportOps.json";
    public static string rawAirportsTransAltsPath => streamingDataPath + "/Raw/AirportTransAlts.json";

    public static string procedurePronunciationTablePath => streamingDataPath + "/CustomUserData/ProcedurePronunciation.csv";
    public static string nounPronunciationPath => streamingDataPath + "/CustomUserData/NounPronunciation.csv";
    public static string airlinePronunciationTablePath => streamingDataPath + "/CustomUserData/AirlinePronunciation.csv";
    public static string topAltsTablePath => streamingDataPath + "/CustomUserData/TopAltitudes.csv";
    public static string vorPronunciationTablePath => streamingDataPath + "/CustomUserData/VorPronunciation.csv";

    // Written by the speech engines and the ATIS generator.
    public static string generatedSpeechPath => Application.persistentDataPath + "/speech.wav";
    public static string generatedWavPath => Application.persistentDataPath + "/atis.wav";
    // Facility files the helper server writes (ICAO.json, ICAO.traffic.json); trailing slash.
    public static string generatedJsonAiportPath => Application.persistentDataPath + "/GeneratedAirports/";
    public static string terrainDonwloadPath => Application.persistentDataPath + "/Terrain/";

    // Editor debug data, read when no simulator is connected.
    public static string generatedJsonTrafficAiportPath => assetsPath + "/Editor/StreamingAirports/GeneratedTrafficAirports/";
    public static string trafficDebugModelsPath => assetsPath + "/Editor/TrafficDebugModels/";
}
