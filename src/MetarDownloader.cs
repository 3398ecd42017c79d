/*
 * Keeps airport METAR text up to date. At start and then every five minutes it downloads the
 * gzipped aviationweather.gov METAR cache, parses its XML and swaps the result into MetarsList.
 * When an airport requests weather through the subscribed event, the answer comes from the
 * regeneration lock, a debug override, the bulk list or, failing those, a single-station VATSIM
 * request, in that order. Each path that completes clears the airport's metarUpdating flag.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

public class MetarDownloader : MonoBehaviour
{
    [SerializeField]
    private CommonData commonData;

    [SerializeField]
    private AirportEvent onDownloadMetarForAirport;

    [SerializeField]
    private BoolValue lockMetarRegeneration;

    /// <summary>
    /// Null until the first bulk download parses; afterwards replaced as a whole on each successful
    /// refresh.
    /// </summary>
    private List<METAR> MetarsList;

    public void GenerateMetarForAirport(Airport airport)
    {
        if (lockMetarRegeneration.Value)
        {
            EventLogger.Log("Metar regeneration is locked", true);
            airport.metarUpdating = false;
            return;
        }
        // The override is checked before the bulk list, so it wins even for airports that have a
        // downloaded METAR.
        if (!string.IsNullOrEmpty(commonData.DebugData.OverideMetar)) // There is a debug override set
        {
            airport.metar = commonData.DebugData.OverideMetar;
            airport.metarUpdating = false;
            return;
        }
        if (MetarsList != null)
        {
            // Linear search; the first entry whose station id equals the airport ICAO is used.
            METAR metarForAirport = MetarsList.Find(m => m.icao == airport.icaoId);
            if (metarForAirport != null)
            {
                airport.metar = metarForAirport.metar + (metarForAirport.status != "" ? " is" + metarForAirport.status : "");
                airport.metarUpdating = false;
                return;
            }
        }
        // Each per-airport download runs on its own, so no pending request or bulk download is
        // cancelled.
        StartCoroutine(GetMetarDataAsync(airport));
    }

    public void FetchMetars()
    {
        StartCoroutine(GetMetarsAsync());
    }

    private UnityWebRequest CreateMetarRequest(string icao, string source)
    {
        UnityWebRequest request = UnityWebRequest.Get(String.Format("https://metar.vatsim.net/{0}", icao, source));
        request.SetRequestHeader("Accept", "application/json");
        return request;
    }

    private IEnumerator GetMetarDataAsync(Airport airport)
    {
        string metarSource = "vatsim";
        UnityWebRequest request = CreateMetarRequest(airport.icaoId, metarSource);

        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.InProgress)
        {
            yield return null;
        }
        // A non-success result, or a missing or empty body, sets the airport's METAR to the FAILED
        // marker before the flag is cleared, so earlier METAR text is overwritten.
        if (request.result != UnityWebRequest.Result.Success || request.downloadHandler.data == null || request.downloadHandler.data.Length == 0)
        {
            SetAirportMetarToFailed(airport);
            EventLogger.Log("No metar for : " + airport.icaoId, true);
            airport.metarUpdating = false;
            yield break;
        }
        else {
            byte[] bytes = request.downloadHandler.data;
            string mdata = System.Text.Encoding.Default.GetString(bytes);
            // The body is decoded with the system default encoding and the usage banner text is
            // removed; everything else is kept as received.
            airport.metar = mdata.Replace("VATSIM USE ONLY", "");
            airport.metarUpdating = false;
        }
    }

    private IEnumerator GetMetarsAsync()
    {
        UnityWebRequest request = UnityWebRequest.Get(@"https://aviationweather.gov/data/cache/metars.cache.xml.gz");
        yield return request.SendWebRequest();

        // On a failed download the previous MetarsList stays in place.
        if (request.result != UnityWebRequest.Result.Success)
        {
            EventLogger.LogError("Metars failed to download: " + request.error);
            yield break;
        }

        using (MemoryStream ms = new MemoryStream(request.downloadHandler.data))
        {
            using (GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress))
            {
                using (StreamReader reader = new StreamReader(gzip, System.Text.Encoding.UTF8))
                {
                    string fullXmlContent = reader.ReadToEnd();
                    List<METAR> metars = new List<METAR>();

                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        // With no resolver, external DTDs and entities referenced by the document
                        // are not fetched.
                        doc.XmlResolver = null;
                        doc.LoadXml(fullXmlContent);

                        // Selects every METAR element that is a child of a data element anywhere
                        // in the document; each one is then deserialized on its own.
                        XmlNodeList metarNodes = doc.SelectNodes("//data/METAR");
                        XmlSerializer serializer = new XmlSerializer(typeof(METAR));


                        foreach (XmlNode node in metarNodes)
                        {
                            // An XmlException on one entry is logged and that entry skipped, so
                            // the remaining entries still load.
                            try
                            {
                                using (StringReader stringReader = new StringReader(node.OuterXml))
                                {
                                    METAR metarObject = (METAR)serializer.Deserialize(stringReader);


                                    metars.Add(metarObject);
                                }
                            }
                            catch (XmlException ex)
                            {
                                EventLogger.Log("Error deserializing METAR entry: " + ex.Message, false);
                            }
                        }


                        // The list is assigned only after the loop, so GenerateMetarForAirport
                        // never sees a half-built list.
                        MetarsList = metars;
                    }
                    catch (XmlException ex)
                    {
                        EventLogger.Log("Overall METAR XML processing error: " + ex.Message, false);
                    }
                }
            }
        }
    }

    private void SetAirportMetarToFailed(Airport airport)
    {
        airport.metar = "FAILED";
    }

    private void OnEnable()
    {
        // Subscribed while enabled and removed in OnDisable, so a disabled downloader no longer
        // answers airport requests.
        onDownloadMetarForAirport.OnEvent += GenerateMetarForAirport;
    }

    private void OnDisable()
    {
        onDownloadMetarForAirport.OnEvent -= GenerateMetarForAirport;
    }

    private void Start()
    {
        FetchMetars();
    }

    /// <summary>
    /// Refresh interval in seconds: 5 * 60 = 300.
    /// </summary>
    private const float cycleDuration = 5 * 60;
    private float startTime = 0;
    void Update()
    {
        // startTime begins at 0 and Start has already fetched once, so timed refreshes happen when
        // Time.time first reaches 300, then 600, and so on.
        if (Time.time - startTime < cycleDuration)
            return;

        startTime = Time.time;

        EventLogger.Log("Refreshing all metars.", true);
        FetchMetars();
    }
}
