/*
 * Creates runtime objects when the onLoadObjects event fires. In the editor it requests loading of
 * any debug airports and of each airport already in AirportData, then replaces the player
 * aircraft. When debug airports were requested it waits for an airport to exist and moves the
 * aircraft onto the first one. A SimBrief downloader is spawned at the end if configured, or on
 * its own event.
 */
using System.Collections;
using UnityEngine;


public class ObjectLoader : MonoBehaviour
{
    [SerializeField]
    private SimbriefDownloader simbriefDownloaderPrefab;

    [SerializeField]
    private PlayerAircraft playerAircraftPrefab;

    [SerializeField]
    private VoidEvent onLoadObjects;

    [SerializeField]
    private VoidEvent onLoadSimbriefDownloader;

    [SerializeField]
    private LoadAirportEvent onLoadAirport;

    [SerializeField]
    private CommonData commonData;

    private PlayerAircraft playerAircraft;

    private void LoadObjects()
    {
        StartCoroutine(LoadObjectsAsync());
    }

    private IEnumerator LoadObjectsAsync()
    {
        // True only in the editor with a non-empty debug list; outside the editor no airports are
        // requested here.
        bool loadDebugAirports = Application.isEditor && commonData.DebugData.DebugLoadAirports.Count > 0;
        if (Application.isEditor)
        {
            if (loadDebugAirports)
            {
                foreach (string icao in commonData.DebugData.DebugLoadAirports)
                {
                    onLoadAirport.Invoke(icao, true, string.Empty, false);
                }
            }

            foreach (Airport airport in commonData.AirportData.Airports)
            {
                onLoadAirport.Invoke(airport.icaoId, true, string.Empty, false);
            }
        }

        // One player aircraft per flight: the last flight's is replaced.
        if (playerAircraft)
        {
            Destroy(playerAircraft.gameObject);
        }

        playerAircraft = Instantiate(playerAircraftPrefab);

        if (loadDebugAirports)
        {
            // Waits frame by frame until some airport is registered; the aircraft goes to index 0,
            // whichever airport is first in the list, not necessarily the first debug ICAO.
            while (commonData.AirportData.Airports.Count == 0)
            {
                yield return null;
            }

            playerAircraft.WorldPosition.SetPositionToWorldCoord(commonData.AirportData.Airports[0].WorldCoord);
        }

        if (commonData.DebugData.LoadSimbriefOnStart)
        {
            LoadSimbriefFlightPlan();
        }
    }

    private void LoadSimbriefFlightPlan()
    {
        // Each call instantiates a new downloader and hands it the aircraft from the latest load.
        SimbriefDownloader simbriefDownloader = Instantiate(simbriefDownloaderPrefab);
        simbriefDownloader.DownloadFlightPlan(commonData.SimbriefId.Value, playerAircraft);
    }

    private void OnEnable()
    {
        onLoadObjects.OnEvent += LoadObjects;
        onLoadSimbriefDownloader.OnEvent += LoadSimbriefFlightPlan;
    }

    private void OnDisable()
    {
        onLoadObjects.OnEvent -= LoadObjects;
        onLoadSimbriefDownloader.OnEvent -= LoadSimbriefFlightPlan;
    }
}
