using System.Collections.Generic;
using UnityEngine;

public static partial class SceneBuilder
{
    // The airport data assets as the editor filled them: each table loaded by the asset's own loader
    // (its inspector context menu) from StreamingAssets/StreamingData/Raw, then woken as the player
    // wakes a saved asset, which builds its lookups. The phonetic alphabet and the transcription
    // error converter's entries the inspector holds.
    static partial void ConfigureAirports(Scene scene)
    {
        var alphabet = scene.Asset<PhoneticAlphabet>();
        if (alphabet.AlphabetData.Count == 0)
            foreach (string code in "Alpha Bravo Charlie Delta Echo Foxtrot Golf Hotel India Juliett Kilo Lima Mike November Oscar Papa Quebec Romeo Sierra Tango Uniform Victor Whiskey X-ray Yankee Zulu".Split(' '))
                alphabet.AlphabetData.Add(new PhoneticAlphabet.AlphabetPairs { letter = code.Substring(0, 1), code = code });
        Lifecycle.Call(alphabet, "Awake");

        // The spoken decimal point of a frequency: "point", and ICAO's "decimal".
        var converter = scene.Asset<SpeechConversionTable>();
        if (converter.ConversionData.Count == 0)
            foreach (string word in new[] { "point", "decimal" })
                converter.ConversionData.Add(new SpeechConversionTable.ConversionEntry { parseAsWholeWord = true, rawSpeech = word, conversionOutput = "." });
        Lifecycle.Call(converter, "Awake");

        foreach (var (asset, loader) in new List<(ScriptableObject, string)>
        {
            (scene.Asset<AirlineCodes>(), "LoadAirlineDB"), (scene.Asset<AirlineOperators>(), "LoadOperatorDB"),
            (scene.Asset<AircraftTypes>(), "LoadAircraftTypeDB"), (scene.Asset<AircraftPerformance>(), "LoadAircraftPerformanceDB"),
            (scene.Asset<AirportOps>(), "LoadAirportOpsDB"), (scene.Asset<AirportParking>(), "LoadAiportParking"),
            (scene.Asset<AirportTransLevels>(), "LoadAirportTransAltsDB"),
        })
        {
            Lifecycle.Call(asset, loader);
            Lifecycle.Call(asset, "Awake");
        }

        // The airports whose facility files the simulator writes when the facilities download is on.
        SetField(scene.Asset<UI.LoadFacilitiesDataAsset>(), "facilityIcaos", new List<string> { "KPAO", "KWVI" });

        // Pushback: turn at a junction at least 20 m out, into a branch 60° off both taxi directions,
        // stopping short of another parking spot.
        var pushback = scene.Asset<TorriLio.PushbackCalculator>();
        foreach (var (field, value) in new (string, object)[] { ("refineAngle", 30f), ("minOutAngle", 60f), ("minInAngle", 60f),
            ("refinePath", true), ("minPathDistance", 20f), ("minPivotDistance", 20f), ("avoidGates", true) })
            SetField(pushback, field, value);

        // The player aircraft prefab carries the manager that keeps its taxi route reserved.
        GameObject player = ((PlayerAircraft)FieldValue(scene.Get<ObjectLoader>(), "playerAircraftPrefab")).gameObject;
        Wire(player.AddComponent<PlayerTaxiReservationManager>(), player, true);

        // An aircraft prefab's serialized flight plan, as Unity's serializer holds it: empty texts and
        // empty SID and STAR routes (classes the scene convention leaves unmade).
        var commonData = scene.Asset<CommonData>();
        foreach (GameObject prefab in scene.prefabs.Values)
            if (prefab.GetComponent<Aircraft>() is Aircraft aircraft)
            {
                FlightPlan plan = aircraft.FlightPlan;
                foreach (var field in typeof(FlightPlan).GetFields())
                    if (field.FieldType == typeof(string) && field.GetValue(plan) == null) field.SetValue(plan, "");
                plan.assignedSid ??= new ProcedureRoute("", default, "", new List<Waypoint>(), commonData);
                plan.assignedStar ??= new ProcedureRoute("", default, "", new List<Waypoint>(), commonData);
            }
    }
}
