/*
 * Loads five comma-separated user tables from disk and uses them to rewrite identifiers into
 * spoken text: procedure, noun and airline pronunciations, top altitudes by airport and procedure,
 * and VOR pronunciations with positions. LoadAllUserData runs on Awake and OnValidate and rebuilds
 * every table from the files, because Unity does not serialize Dictionary fields. The Convert
 * methods and TryGetTopAltitude read only these tables. When nothing matches they return the input
 * unchanged, or 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// ScriptableObject containing custom user data tables for procedure pronunciations, 
/// nouns, airline callsigns, top altitudes and VORs
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Data/Custom User Data Asset")]
public class CustomUserDataAsset : ScriptableObject
{
    [SerializeField] private Dictionary<string, string> procedurePronunciationTable = new Dictionary<string, string>();
    [SerializeField] private Dictionary<string, string> nounPronunciationTable = new Dictionary<string, string>();
    [SerializeField] private Dictionary<string, string> airlinePronunciationTable = new Dictionary<string, string>();
    [SerializeField] private Dictionary<string, TopAltitude> topAltitudeTable = new Dictionary<string, TopAltitude>();
    /// <summary>
    /// One id can map to several VORs at different positions; ConvertVorPronunciation chooses
    /// between them by distance.
    /// </summary>
    [SerializeField] private Dictionary<string, List<VORData>> vorPronunciationTable = new Dictionary<string, List<VORData>>();

    [Serializable]
    private struct VORData
    {
        /// <summary>
        /// Never assigned, so it holds the default struct and serves as the marker for "no VOR
        /// chosen".
        /// </summary>
        public static VORData InvalidVorData;
    
        public string vorSpoken;
        public WorldCoordinate worldCoord;

        public VORData(string vorSpoken, double lat, double lon)
        {
            this.vorSpoken = vorSpoken;
            this.worldCoord = new WorldCoordinate(lat, lon);
        }
    }

    [Serializable]
    private struct TopAltitude
    {
        /// <summary>
        /// Top Altitude by Procedure
        /// </summary>
        public Dictionary<string, int> procedureAltitude;
    }

    /// <summary>
    /// Try to get the top altitude allowed given an airport ICAO and a procedure that flight is on.
    /// Returns 0 when no entry matches.
    /// </summary>
    public int TryGetTopAltitude(string airportIcao, string procedureId)
    {
        // The airport key is matched exactly, case included.
        if(!topAltitudeTable.ContainsKey(airportIcao))
            return 0;        // indicates that it was not found

        var topAltitude = topAltitudeTable[airportIcao];
        // Procedures match by substring, so a key "ABC" matches the procedure id "ABC2". The first
        // matching key in dictionary enumeration order wins.
        foreach (var procedureName in topAltitude.procedureAltitude.Keys)
        {
            if (procedureId.Contains(procedureName))
                return topAltitude.procedureAltitude[procedureName];
        }
       
        return 0;        // indicates that it was not found
    }
    
    public string ConvertProcedurePronunciation(string input)
    {
        //try removing all numbers and replace with spoken words
        var secondaryInput = StringUtilities.ReturnStringWithoutNumbers(input);
        // Only the number-free form is looked up, and on a hit only that part is replaced. For
        // example, if the helper returns "ABC" for "ABC2" and "ABC" maps to "alpha bravo charlie",
        // the result is "alpha bravo charlie2".
        if (!procedurePronunciationTable.ContainsKey(secondaryInput)) return input;
        input = input.Replace(secondaryInput, procedurePronunciationTable[secondaryInput]);

        return input;
    }

    public string ConvertSingleNoun(string input)
    {
        // The result is lowercased even when no entry matches.
        input = input.ToLower();
        if (!nounPronunciationTable.ContainsKey(input))
        {
            //try add spaces before and after
            var secondaryInput = " " + input + " ";
            if (!nounPronunciationTable.ContainsKey(secondaryInput)) return input;
            input = secondaryInput;
        }

        // Once either form matches, every table entry is applied by whole-word replacement, not
        // only the matched one.
        foreach (var noun in nounPronunciationTable.Keys)
        {
            input = WordConverter.ReplaceWholeWord(input, noun, nounPronunciationTable[noun]);
        }

        return input;
    }

    public string ConvertFullStringNouns(string input)
    {
        input = input.ToLower();
        //Try to replace the exact match of each input noun with the replacement noun
        foreach (var noun in nounPronunciationTable.Keys)
        {
            // This is plain substring replacement in enumeration order. Keys also change inside
            // longer words, and text produced by one replacement can be rewritten by a later key.
            input = input.Replace(noun, nounPronunciationTable[noun]);
        }
        return input;
    }

    public string ConvertAirlinePronunciation(string icao)
    {
        
        // Keys in the file must be uppercase to match. Unknown codes come back uppercased.
        icao = icao.ToUpper();
        if (airlinePronunciationTable.ContainsKey(icao))
        {
            return airlinePronunciationTable[icao];
        }

        return icao;
    }

    public string ConvertVorPronunciation(string vorId, WorldCoordinate sampleCoord, bool addVORSpoken)
    {
        vorId = vorId.ToUpper();
        // With int bounds, Random.Range leaves out the upper bound, so it yields 0, 1 or 2. When
        // requested, " V O R" is therefore appended about two times in three. The draw happens
        // even when the id is unknown.
        var randomVOR = UnityEngine.Random.Range(0, 3);
        var vorSpoken = addVORSpoken && randomVOR != 0 ? " V O R" : string.Empty;

        // Unknown ids come back uppercased with no suffix.
        if (!vorPronunciationTable.ContainsKey(vorId))
            return vorId;
        
        var vorList = vorPronunciationTable[vorId];
        if (vorList.Count == 1)
            return vorList[0].vorSpoken + vorSpoken;
        
        //determine which is closest
        var closestVOR = VORData.InvalidVorData;
        var closestDistance = Double.MaxValue;
        foreach (var vor in vorList)
        {
            var distanceMiles = TransformUtilities.WorldCoordDistanceMiles(vor.worldCoord, sampleCoord);
            // Only greater distances are skipped, so a tie replaces the current choice and the
            // last of several equally close VORs wins.
            if(distanceMiles > closestDistance)
                continue;

            closestDistance = distanceMiles;
            closestVOR = vor;
        }
            
        // This is reached only when the loop chose no entry.
        if (closestVOR.Equals(VORData.InvalidVorData))
        {
            return vorId;
        }

        return closestVOR.vorSpoken + vorSpoken;
    }
    
    private void LoadAllUserData()
    {
        //load procedure pronunciation table
        procedurePronunciationTable.Clear();
        var inputFileLocation = Constants.procedurePronunciationTablePath;
        // Each file is read whole, and a missing file makes ReadAllLines throw out of Awake or
        // OnValidate.
        var lines = System.IO.File.ReadAllLines(inputFileLocation, System.Text.Encoding.GetEncoding("utf-8"));
        EventLogger.Log(String.Format($"CSVReader reading file: {inputFileLocation}. There are {lines.Length} lines in the file"));

        var numberFields = 2;
        foreach (var line in lines)
        {
            var fields = line.Split(',');
            // Lines with any other field count are skipped, including lines whose value itself
            // contains a comma. A repeated key keeps its first value; the noun and airline tables
            // load the same way.
            if (fields.Length != numberFields)
                continue;

            if(!procedurePronunciationTable.ContainsKey(fields[0]))
                procedurePronunciationTable.Add(fields[0], fields[1]);
        }
        
        //load noun pronunciation table
        nounPronunciationTable.Clear();
        inputFileLocation = Constants.nounPronunciationPath;
        lines = System.IO.File.ReadAllLines(inputFileLocation, System.Text.Encoding.GetEncoding("utf-8"));
        EventLogger.Log(String.Format($"CSVReader reading file: {inputFileLocation}. There are {lines.Length} lines in the file"));

        numberFields = 2;
        foreach (var line in lines)
        {
            var fields = line.Split(',');
            if (fields.Length != numberFields)
                continue;

            if(!nounPronunciationTable.ContainsKey(fields[0]))
                nounPronunciationTable.Add(fields[0], fields[1]);
        }
        
        //load airline pronunciation table
        airlinePronunciationTable.Clear();
        inputFileLocation = Constants.airlinePronunciationTablePath;
        lines = System.IO.File.ReadAllLines(inputFileLocation, System.Text.Encoding.GetEncoding("utf-8"));
        EventLogger.Log(String.Format($"CSVReader reading file: {inputFileLocation}. There are {lines.Length} lines in the file"));

        numberFields = 2;
        foreach (var line in lines)
        {
            var fields = line.Split(',');
            if (fields.Length != numberFields)
                continue;

            if(!airlinePronunciationTable.ContainsKey(fields[0]))
                airlinePronunciationTable.Add(fields[0], fields[1]);
        }
        
        //load top altitude table
        topAltitudeTable.Clear();
        inputFileLocation = Constants.topAltsTablePath;
        lines = System.IO.File.ReadAllLines(inputFileLocation, System.Text.Encoding.GetEncoding("utf-8"));
        EventLogger.Log(String.Format($"CSVReader reading file: {inputFileLocation}. There are {lines.Length} lines in the file"));

        numberFields = 3;
        foreach (var line in lines)
        {
            var fields = line.Split(',');
            if (fields.Length != numberFields)
                continue;

            var airportIcao = fields[0];
            if (topAltitudeTable.ContainsKey(airportIcao))
            {
                // A repeated airport and procedure pair keeps the first entry, like the other tables.
                if (!topAltitudeTable[airportIcao].procedureAltitude.ContainsKey(fields[1]))
                    topAltitudeTable[airportIcao].procedureAltitude.Add(fields[1], int.Parse(fields[2]));
            }
            else
            {
                var topAlt = new TopAltitude();
                var newTable = new Dictionary<string, int>();
                // The altitude goes through int.Parse, so a non-numeric value throws and stops the
                // load.
                newTable.Add(fields[1], int.Parse(fields[2]));
                topAlt.procedureAltitude = newTable;
                topAltitudeTable.Add(fields[0], topAlt);
            }
        }

        //load VOR pronunciation table
        vorPronunciationTable.Clear();
        inputFileLocation = Constants.vorPronunciationTablePath;
        lines = System.IO.File.ReadAllLines(inputFileLocation, System.Text.Encoding.GetEncoding("utf-8"));
        EventLogger.Log(String.Format($"CSVReader reading file: {inputFileLocation}. There are {lines.Length} lines in the file"));

        numberFields = 4;
        foreach (var line in lines)
        {
            var fields = line.Split(',');
            if (fields.Length != numberFields)
                continue;

            var vorIcao = fields[0];
            // Latitude and longitude parse with the invariant culture, so a period is the decimal
            // separator whatever the machine's locale.
            var vorData = new VORData(fields[1], double.Parse(fields[2],CultureInfo.InvariantCulture), double.Parse(fields[3],CultureInfo.InvariantCulture));
            // Repeated VOR ids are all kept, collected in one list per id.
            if (vorPronunciationTable.ContainsKey(vorIcao))
            {
                vorPronunciationTable[vorIcao].Add(vorData);
            }
            else
            {
                vorPronunciationTable.Add(fields[0], new List<VORData>(){vorData});
            }
                
        }
        
        ValidateEntries();
    }

    private void ValidateEntries()
    {
        //Validation
        EventLogger.Log(String.Format($"Procedure Pronunciation Table Contains: {procedurePronunciationTable.Count} entries"));
        EventLogger.Log(String.Format($"Noun Pronunciation Table Contains: {nounPronunciationTable.Count} entries"));
        EventLogger.Log(String.Format($"Top Alt Table Contains: {topAltitudeTable.Count} primary entries"));
        EventLogger.Log(String.Format($"VOR Table Contains: {vorPronunciationTable.Count} primary entries"));
    }

    private void Awake()
    {
        LoadAllUserData();
    }

    /// <summary>
    /// Every inspector change reads all five files again.
    /// </summary>
    private void OnValidate()
    {
        LoadAllUserData();
    }
}
