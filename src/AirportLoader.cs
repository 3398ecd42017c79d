using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

// gets our aiport data from sim, or our existing saved airport json
public class AirportLoader : MonoBehaviour
{
    [SerializeField]
    private CommonData commonData;
    [SerializeField]
    private AirportData airportData;
    [SerializeField]
    private LoadAirportEvent onLoadAirport;
    [SerializeField]
    private AirportEvent onDownloadMetarForAirport;
    [SerializeField]
    private VoidEvent onApplicationStart;
    [SerializeField]
    private AirportInstance airportInstancePrefab;
    [SerializeField]
    private AirportDataExtractorSim extractorSim;

    // prevent the loader from attempting to process an airport it has already loaded
    private HashSet<string> loadedAirports = new HashSet<string>();
    private HashSet<string> airportLoadRequests = new HashSet<string>();
    private const int maxAirportLoadRequests = 50; // Maximum allowed simultaneous airport load operations is 50.
    private const float trafficFileWaitTimeout = 60f; // Seconds a traffic load waits for the sim's facility file.
    private int airportLoadRequestCount; // Current number of ongoing airport load operations.

    public void LoadAirport(string icao, bool loadAirportFromFile, string sceneryCode = "", bool isTraffic = false)
    {
        // Each ICAO is requested once until ClearAirportData runs. Repeat calls are dropped before
        // any coroutine starts.
        if (airportLoadRequests.Contains(icao))
        {
            return;
        }

        airportLoadRequests.Add(icao);

        if (isTraffic)
        {
            StartCoroutine(LoadTrafficAirportAsync(icao, sceneryCode));
        }
        else
        {
            StartCoroutine(LoadAirportAsync(icao, loadAirportFromFile, sceneryCode));
        }
    }

    private IEnumerator LoadTrafficAirportAsync(string icao, string faa)
    {
        //SimConnect requests go slowly, so batch off 50 at a time limiting request-wait cycles.
        // The counter is raised only once a slot is free, so queued coroutines do not count
        // themselves. Each exit path below must lower it again, or later loads stall here.
        while (airportLoadRequestCount >= maxAirportLoadRequests)
        {
            yield return null;
        }
        airportLoadRequestCount++;

        AirportDataExtractorSim extractorSim = new AirportDataExtractorSim();

        StringBuilder icaoFilePath = new StringBuilder();

        if (Singleton<SimConnectServerCommunicator>.exists && Singleton<SimConnectServerCommunicator>.main.IsConnected)
        {
            //Sim is the only way to read facility files, so make that call first, which game saves to file
            Singleton<SimConnectServerCommunicator>.main.RequestTrafficFacilityData(string.IsNullOrEmpty(faa) ? icao : faa);
            icaoFilePath.Append(Constants.generatedJsonAiportPath);
        }
        else
        {
            icaoFilePath.Append(Constants.generatedJsonTrafficAiportPath);
        }

        // append the rest of the path name
        icaoFilePath.Append($"{(string.IsNullOrEmpty(faa) ? icao.ToUpper() : faa.ToUpper())}.traffic.json");

        // Waits until the file appears; the slot is given up when the sim has not written it in
        // time.
        float fileWaitStart = Time.time;
        while (!File.Exists(icaoFilePath.ToString()))
        {
            if (Time.time - fileWaitStart > trafficFileWaitTimeout)
            {
                airportLoadRequestCount--;
                EventLogger.Log($"No traffic facility file {icaoFilePath} after {trafficFileWaitTimeout} seconds.", true);
                yield break;
            }
            yield return null;
        }

        bool fileReady = false;
        int maxRetries = 10;
        int retries = 0;
        float retryDelay = 0.5f;

        //Spin until game file is completely loaded.
        while (!fileReady && retries < maxRetries)
        {
            try
            {
                // An exclusive open only succeeds once the writer has released the file. A sharing
                // violation throws and counts as one retry.
                using (FileStream stream = File.Open(icaoFilePath.ToString(), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    fileReady = true;
                    stream.Close();
                }
            }
            catch
            {
                retries++;
            }
            if (!fileReady)
            {
                // At most 10 tries 0.5 s apart, about 5 seconds, before giving up.
                yield return new WaitForSeconds(retryDelay);
            }
        }

        //If couldn't sucessfully parse game file after X retries, just abort the load. 
        if (!fileReady)
        {
            airportLoadRequestCount--;
            EventLogger.Log($"Failed to access the file {icaoFilePath} after {maxRetries} retries due to sharing violations.", true);
            yield break;
        }

        Airport airport = extractorSim.ExtractTrafficAirportDataFromFile(icao, faa, icaoFilePath.ToString());

        if (airport == null)
        {
            airportLoadRequestCount--;
            yield break;
        }

        // set metar to updating in case the processing for the airport takes longer than the metar update
        airport.metarUpdating = true;
        // also request an updated metar for the airport
        onDownloadMetarForAirport.Invoke(airport);
        // wait for the airport metar to update
        while (airport.metarUpdating)
        {
            yield return null; // Wait until the can receive an updated metar
        }

        // we have an updated metar, so update our runway data with the new values
        airport.DefineRunwaysFromMetar(commonData);

        //Once post all the asynch awaits, check one more time if that airport was loaded by another call.
        if (loadedAirports.Contains(icao))
        {
            airportLoadRequestCount--;
            yield break;
        }
        loadedAirports.Add(icao);

        airport.magneticDeclination = PositionUtilities.CalculateMagneticDeclination(360, (int)airport.magneticVariation);

        airport.SetExtraRunwayDetails();

        airport.DefineRunwaysById();

        // Airports left without runways are dropped without being added to the airport data.
        if (airport.runways.Count == 0)
        {
            airportLoadRequestCount--;
            yield break;
        }

        airport.PruneFrequenciesNotTunable();
        airport.PruneDuplicateFrequencies();
        airport.SetPreferredFrequencies();

        airportData.AddAirport(airport);

        airportLoadRequestCount--;
    }

    private IEnumerator LoadAirportAsync(string icao, bool loadAirportFromFile, string faa)
    {
        double startTime = Time.realtimeSinceStartup;
        // In the editor an airport already in memory skips extraction and is reused.
        if (!Application.isEditor || !airportData.AirportsByIcao.ContainsKey(icao))
        {
            AirportDataExtractorSim extractorSim = new AirportDataExtractorSim();

            if (loadAirportFromFile && !Singleton<SimConnectServerCommunicator>.main.loadRawfileOnly)
            {
                extractorSim.ExtractAirpotDataFromFile(icao, faa, airportData, loadAirportFromFile);
            }
            else if (Singleton<SimConnectServerCommunicator>.exists && Singleton<SimConnectServerCommunicator>.main.IsConnected)
            {
                yield return extractorSim.LoadAirportsAsync(icao, faa, airportData, false);
                // In raw-file-only mode the sim data is only extracted to file and the airport is
                // not built.
                if (Singleton<SimConnectServerCommunicator>.main.loadRawfileOnly)
                {
                    yield break;
                }
            }
            else
            {
                yield return extractorSim.LoadAirportFromLocalJsonAsync(icao, airportData);
            }
        }
        double readDuration = Time.realtimeSinceStartup - startTime;
        EventLogger.Log($"Async load airport from sim or json {(float)(readDuration * 1000)}ms", true);

        Airport airport = airportData.ReturnAirportByIcao(icao);

        if (airport == null)
        {
            yield break;
        }

        // This should be false from the initial load requests check - except for the case of editor mode using this on  the same airport multiple times, so check here again
        if (loadedAirports.Contains(icao))
        {
            yield break;
        }

        // The instance is never created for a scenery the sim reported as fatally broken.
        if (Singleton<SimConnectServerCommunicator>.main.IsFacilityFatalErrorSeen())
        {
            commonData.OnDisplayError.Invoke($"Fatal error: Bad scenery file, cannot continue with this airport: " + airport.name, true);
            yield break;
        }

        AirportInstance airportInstance = Instantiate(airportInstancePrefab);
        airportInstance.gameObject.name = icao.ToUpper();

        // Marked loaded before the validation below, so an airport rejected later is not retried
        // until data is cleared.
        loadedAirports.Add(icao);

        // any runway whose start coordinates match its center coordinates is considered bad data, and should not spawn
        airport.runways.RemoveAll(x => x.latitudeStart == x.latitudeCenter && x.longitudeStart == x.longitudeCenter);

        // we have a single issue with asobo runway data where frankfurt am main has duplicate runways between 07C and 25L due to the presence of a highway
        // since we don't really have a means in the simdata for accounting for this, as well as the onladinof multiple versions of the same scenery..



        if (airport.runways.GroupBy(x => x.runwayIdentifier).Any(g => g.Count() > 1))
        {
            commonData.OnDisplayError.Invoke($"{airport.icaoId} contains duplicate runways for the same identifier, this airport can not be used.\nFor addon sceneries, check for an update from the scenery author.\nFor default airports, a future Asobo release may fix the problem, or look for a suitable addon scenery.", true);
            yield break;
        }

        List<RunwayDetails> usedRunways = new List<RunwayDetails>();

        airport.magneticDeclination = PositionUtilities.CalculateMagneticDeclination(360, (int)airport.magneticVariation);

        airport.SetExtraRunwayDetails();

        // Each runway end is paired with the first other end sharing its centre, within float
        // tolerance. Each pair becomes one runway path, and paired ends are skipped afterwards.
        foreach (RunwayDetails runwayA in airport.runways)
        {
            if (usedRunways.Contains(runwayA))
            {
                continue;
            }

            foreach (RunwayDetails runwayB in airport.runways)
            {
                if (runwayA == runwayB)
                {
                    continue;
                }

                //match the first two runways we find with opposiing start/ends
                if (Mathf.Approximately((float)runwayA.longitudeCenter, (float)runwayB.longitudeCenter) && Mathf.Approximately((float)runwayA.latitudeCenter, (float)runwayB.latitudeCenter))
                {
                    Pathing.RunwayPath runwayPath = new Pathing.RunwayPath();
                    runwayPath.SetRunwayData(runwayA, runwayB, commonData.PlayerData);

                    usedRunways.Add(runwayA);
                    usedRunways.Add(runwayB);
                    airportInstance.Pathing.AddRunwayPath(runwayPath);
                    break;
                }
            }
        }

        airport.DefineRunwaysById();

        if (airport.runways.Count == 0)
        {
            commonData.OnDisplayError.Invoke($"No runways found for airport {airport.icaoId}, this airport can not be used currently.", true);
            yield break;
        }

        if (airport.gates.Count == 0)
        {
            commonData.OnDisplayError.Invoke($"No parking found for airport {airport.icaoId}, this airport can not be used currently.", true);
            yield break;
        }


        // we have paved runways, remove any unpaved
        if (airport.runways.Count(aRunway => aRunway.isPaved) > 0)
        {
            airport.runways.RemoveAll(aRunway => !aRunway.isPaved);
        }

        // remove any runway without end coordinates, invalid data
        airport.runways.RemoveAll(x => x.latitudeEnd == 0 && x.longitudeEnd == 0);

        airport.isPlayerAirport = true;
        airport.PruneFrequenciesNotTunable();
        airport.PruneDuplicateFrequencies();
        airport.SetPreferredFrequencies();
        // Sync comes after pruning so the controllers see the final runway and frequency data.
        airportInstance.SyncAirport(airport);

        // this is our valid set of loadable airport frequencies/fequency names
        airport.ApplyOpsFrequencies();

        foreach (GateDetails gateDetails in airport.gates)
        {
            // A parking radius above 10 counts as airline parking. Anything else, including
            // exactly 10, counts as general aviation.
            if (gateDetails.radius > 10)
            {
                airport.AirlineParkingCount++;
            }
            else
            {
                airport.GAParkingCount++;
            }
            gateDetails.SyncAirport(airportInstance, commonData);
        }

        // The pathing tree is built last, after the runway paths and gates are set up.
        yield return airportInstance.Pathing.PathCalculator.GeneratePathingTreeAsync(airportInstance, airport);
    }

    public void ClearAirportData()
    {
        // Both sets are cleared so every airport can be requested and loaded again.
        loadedAirports.Clear();
        airportLoadRequests.Clear();
        airportData.ClearAirportData();
    }

    private void OnEnable()
    {
        onLoadAirport.OnEvent += LoadAirport;
        onApplicationStart.OnEvent += ClearAirportData;
    }

    private void OnDisable()
    {
        onLoadAirport.OnEvent -= LoadAirport;
        onApplicationStart.OnEvent -= ClearAirportData;
    }

    [SerializeField]
    private string airportIcao;

    private void DebugLoadAirport()
    {
        if (string.IsNullOrEmpty(airportIcao))
        {
            return;
        }
        LoadAirport(airportIcao, true);
    }
}
