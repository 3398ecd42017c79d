using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps an airport's ATIS current: every fifteen minutes of game time it asks for a fresh METAR,
/// and only when the text differs does it advance the information letter and rebuild runways and
/// the broadcast.
/// </summary>
public class AirportAtisController : MonoBehaviour, IAirportController
{
    [SerializeField] AirportEvent onDownloadMetarForAirport;
    [SerializeField] CommonData commonData;
    [SerializeField] PhoneticAlphabet phoneticAlphabet;

    public void SyncAirport(Airport airport, AirportInstance instance)
    {
        this.airport = airport;
        this.instance = instance;

        // Starts on a random letter in 0..25, the same range the wrap in CreateNewAtisAsync keeps.
        airport.atisInformationIndex = Random.Range(0, 26);
        DefineAtisValue();

        startTime = Time.time;
        initialized = true;
    }

    private Airport airport;
    private AirportInstance instance;
    private float startTime;
    private bool initialized;
    private const float cycleDuration = 900; // fifteen mins

    private void Update()
    {
        if (!initialized)
        {
            return;
        }

        if (!airport.hasAtisFrequency)
        {
            return;
        }
            
        // Time.time is scaled game time, so pausing or changing the time scale stretches or
        // shrinks the real interval.
        if (Time.time - startTime < cycleDuration)
        {
            return;
        }
        startTime = Time.time;

        CreateNewAtis(airport);
    }

    public void CreateNewAtis(Airport airport)
    {
        StartCoroutine(CreateNewAtisAsync(airport));
    }

    public IEnumerator CreateNewAtisAsync(Airport airport)
    {
        // Ensure the metar is refreshed if it needs to be refreshed.
        // The airport has a check to see if a new download is needed based on time.
        string oldMetar = airport.metar;
        // Set before invoking so the wait loop cannot see a stale false; the download handler is
        // expected to clear it, otherwise this coroutine waits forever.
        airport.metarUpdating = true;
        onDownloadMetarForAirport.Invoke(airport);
        while (airport.metarUpdating)
        {
            yield return null;
        }

        EventLogger.Log("Refreshing ATIS for " + airport.icaoId + " if required", true);
        // If a download fails, there is no reason to continue the process of refreshing the ATIS.
        if (airport.metar == "FAILED" && oldMetar != "FAILED")
        {
            airport.metar = oldMetar;
        }

        // If the metar is the same as the one for the previous ATIS, exit.
        if (airport.metar == oldMetar)
        {
            yield break;
        }

        airport.atisInformationIndex++;
        // Wraps 25 back to 0, e.g. index 25 (the 26th letter) becomes 0.
        if (airport.atisInformationIndex > 25)
        {
            airport.atisInformationIndex = 0;
        }

        DefineAtisValue();
        if(!commonData.LockRunwayRegeneration.Value)
        {
            airport.DefineRunwaysFromMetar(commonData);
        } 
        airport.GenerateAtis(commonData);

        // Log the ATIS.
        EventLogger.Log("METAR updated to " + (airport.metar ?? "No Metar Available") + " at " + airport.icaoId, true);
        EventLogger.Log("ATIS updated to " + airport.atis + " at " + airport.icaoId, true);
        instance.SetNewAtisReady();
    }

    private void DefineAtisValue()
    {
        // ElementAt relies on Alphabet enumerating in a stable order and holding at least 26
        // entries; a shorter table throws here.
        airport.atisInformationPhonetic = phoneticAlphabet.Alphabet.ElementAt(airport.atisInformationIndex).Value;
        airport.atisInformationLetter = phoneticAlphabet.Alphabet.ElementAt(airport.atisInformationIndex).Key;
        // Formats sim seconds since midnight Zulu as hh:mm, e.g. 49500 seconds gives "13:45".
        airport.atisInformationTime = System.TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay).ToString(@"hh\:mm");
    }
}
