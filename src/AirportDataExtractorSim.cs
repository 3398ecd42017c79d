/*
 * Turns generated JSON airport files into Airport objects. The file name is the upper-cased FAA
 * code when one is given, otherwise the ICAO code. For FAA-named files the ICAO code and area code
 * "K" are written onto the result before SetAreaCodeAndRegion runs. The sim coroutine requests
 * facility data, waits until the sim reports it ready, then reads the file and adds the airport to
 * the given AirportData.
 */
using System.Collections;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

public class AirportDataExtractorSim
{
    public void ExtractAirpotDataFromFile(string icao, string faa, AirportData airportData, bool fromLocalFile)
    {
        StringBuilder stringBuilder = new();
        // The generated-path prefix from Constants has the file name appended directly, so it must
        // already end with a separator.
        if (fromLocalFile)
        {
            stringBuilder.Append(Constants.assetsPath + "/Editor/StreamingAirports/GeneratedAirports/");
        }
        else
        {
            stringBuilder.Append(Constants.generatedJsonAiportPath);
        }
        stringBuilder.Append((string.IsNullOrEmpty(faa) ? icao.ToUpper() : faa.ToUpper()) + ".json");

        // A missing file is logged with a banner and nothing is added, so the caller sees no error
        // beyond the log.
        if (!File.Exists(stringBuilder.ToString()))
        {
            EventLogger.Log($"The file requested {stringBuilder} does not exist, can't load it", showBanner: true);
            return;
        }

        EventLogger.Log(string.Format("{0}", stringBuilder), showBanner: false);

        string jsonString = File.ReadAllText(stringBuilder.ToString());

        EventLogger.Log(jsonString, showBanner: false);

        var airport = JsonConvert.DeserializeObject<Airport>(jsonString);
        if (!string.IsNullOrEmpty(faa))
        {
            airport.icaoId = icao;
            airport.areaCode = "K";
        }
        airport.SetAreaCodeAndRegion();

        airportData.AddAirport(airport);
    }

    /// <summary>
    /// Opens the file with a shared read lock. When deserialisation yields null, the method logs
    /// and returns null instead of adding to an AirportData.
    /// </summary>
    public Airport ExtractTrafficAirportDataFromFile(string icao, string faa, string jsonPath)
    {
        string jsonString = string.Empty;

        using (var stream = new FileStream(jsonPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                jsonString = reader.ReadToEnd();
                reader.Close();
                stream.Close();
            }
        }

        Airport airport = JsonConvert.DeserializeObject<Airport>(jsonString);

        if (airport == null)
        {
            EventLogger.LogError("Failed to load airport data from json file: " + icao);
            return null;
        }

        if (!string.IsNullOrEmpty(faa))
        {
            airport.icaoId = icao;
            airport.areaCode = "K";
        }
        airport.SetAreaCodeAndRegion();

        return airport;
    }

    private IEnumerator ExtractAirportData(string icao, string faa, AirportData airportData, bool loadFromFile)
    {
        // Polled once per frame with no timeout, so the coroutine keeps waiting for as long as the
        // sim does not report ready.
        while (!Singleton<SimConnectServerCommunicator>.main.IsFacilityDataReady())
        {
            yield return null;
        }

        // make sure the file is written to be loaded
        if (Singleton<SimConnectServerCommunicator>.main.loadRawfileOnly)
        {
            yield return new WaitForSeconds(5f);
        }

        ExtractAirpotDataFromFile(icao, faa, airportData, loadFromFile);
        yield return null;
    }

    public IEnumerator LoadAirportsAsync(string icao, string faa, AirportData airportData, bool loadFromFile)
    {
        // Without a sim connection the coroutine ends at once, and nothing is requested or loaded.
        if (!Singleton<SimConnectServerCommunicator>.main.IsConnected)
        {
            yield break;
        }

        EventLogger.Log("Requesting facility data from sim for icao code: " + icao, showBanner: false);

        // The request uses the FAA code when present, which matches the file name
        // ExtractAirpotDataFromFile later looks for.
        Singleton<SimConnectServerCommunicator>.main.RequestFacilityData(string.IsNullOrEmpty(faa) ? icao : faa);

        yield return ExtractAirportData(icao, faa, airportData, loadFromFile);
    }

    /// <summary>
    /// Reads synchronously from the editor folder with no existence check and no FAA handling, then
    /// yields once.
    /// </summary>
    private IEnumerator ExtractFacilityTestAirportData(string icao, AirportData airportData)
    {
        StringBuilder stringBuilder = new(Constants.assetsPath + "/Editor/StreamingAirports/GeneratedAirports/");
        stringBuilder.Append(icao.ToUpper() + ".json");

        EventLogger.Log(string.Format("{0}", stringBuilder), showBanner: false);

        string jsonString = File.ReadAllText(stringBuilder.ToString());

        EventLogger.Log(jsonString, showBanner: false);

        Airport airport = JsonConvert.DeserializeObject<Airport>(jsonString);
        airport.SetAreaCodeAndRegion();

        airportData.AddAirport(airport);

        yield return null;

    }

    public IEnumerator LoadAirportFromLocalJsonAsync(string icao, AirportData airportData)
    {
        if (!Singleton<ServerUtilitiesCommunicator>.main.IsConnected)
        {
            yield break;
        }

        yield return ExtractFacilityTestAirportData(icao, airportData);
    }
}
