/*
 * Drives a built scene through its network-backed flows: the version check and updater, METAR
 * lookup, the map viewer feed, SimBrief plan download and the traffic schedule. Each test builds a
 * scene with AccountTests.Build and runs the player loop through ServicesFixture.RunUntil until a
 * condition holds. It then checks windows, assets, private component fields read through
 * SceneBuilder.FieldValue, and the ServicesFixture request log. Every RunUntil result is asserted,
 * so a condition that never comes true fails the test instead of letting it check half-finished
 * state.
 */
using System.IO;
using UnityEngine;
using Xunit;

// Update check, SimBrief download, METAR download, traffic schedule, map viewer feed, against the services stand-in.
public class ServicesTests
{
    /// <summary>
    /// Uses activeSelf, so a step counts as shown when its own GameObject is active, even if a
    /// parent is inactive.
    /// </summary>
    private static bool Shown(Scene scene, string step) => scene.Find(step).activeSelf;

    [Fact]
    public void SameVersionContinuesToTheDisclaimer()
    {
        Scene scene = AccountTests.Build();
        // With the build version left as it is, the check finds nothing to update and moves on to
        // the Disclaimer window.
        Assert.True(ServicesFixture.RunUntil(() => scene.Window() == "Disclaimer"));
        Assert.True(Shown(scene, "HasLatestVersion"));
    }

    [Fact]
    public void OtherVersionDownloadsChecksUnzipsAndRunsTheUpdater()
    {
        Scene scene = AccountTests.Build();
        // A build version of 0.9.0 differs from the one the services report, and the updater file
        // is expected to mention 1.0.0. That sends the check down the download path, which ends
        // with the program asking to quit.
        scene.Asset<VersionMasterAsset>().BuildVersion.Version = "0.9.0";
        Assert.True(ServicesFixture.RunUntil(() => PlayerLoop.QuitRequested));
        // The updater is looked for under temporaryCachePath, in a folder named after the current
        // OS user.
        string updater = Path.Combine(Application.temporaryCachePath, System.Environment.UserName, Constants.updaterName);
        Assert.Contains("1.0.0", File.ReadAllText(updater));
        Assert.True(Shown(scene, "DownloadComplete"));
    }

    [Fact]
    public void UnknownVersionClassShowsTheUpdateError()
    {
        Scene scene = AccountTests.Build();
        // A version class the check does not know stops it on the UpdateError step, and the
        // Updater window stays current.
        scene.Asset<VersionMasterAsset>().BuildVersion.VersionClass = "nightly";
        Assert.True(ServicesFixture.RunUntil(() => Shown(scene, "UpdateError")));
        Assert.Equal("Updater", scene.Window());
    }

    /// <summary>
    /// Waits until the downloader's private MetarsList is set, then raises
    /// onDownloadMetarForAirport for a new airport flagged metarUpdating. It returns once the
    /// downloader clears that flag, by which point metar holds the report or FAILED.
    /// </summary>
    private static Airport Metar(Scene scene, string icao)
    {
        var airport = new Airport { icaoId = icao, metarUpdating = true };
        var downloader = scene.Get<MetarDownloader>();
        Assert.True(ServicesFixture.RunUntil(() => SceneBuilder.FieldValue(downloader, "MetarsList") != null));
        scene.Asset<AirportEvent>("onDownloadMetarForAirport").Invoke(airport);
        Assert.True(ServicesFixture.RunUntil(() => !airport.metarUpdating));
        return airport;
    }

    [Fact]
    public void BulkMetarGivesTheAirportItsReportAndCategory()
    {
        // The bulk entry for KSJC comes back with its flight category, isMVFR, appended to the
        // report text.
        Assert.Equal("KSJC 121753Z 32012KT 10SM BKN025 19/08 A3001 isMVFR", Metar(AccountTests.Build(), "KSJC").metar);
    }

    [Fact]
    public void AirportMissingFromTheBulkCacheIsAskedAloneAndFails()
    {
        // KZZZ is not in the bulk list, so a single-airport request is sent; its 404 leaves the
        // metar as FAILED.
        Assert.Equal("FAILED", Metar(AccountTests.Build(), "KZZZ").metar);
        Assert.Contains("GET /metar.vatsim.net/KZZZ -> 404", ServicesFixture.Log);
    }

    [Fact]
    public void AirportsAskedOneAfterTheOtherEachGetTheirAnswer()
    {
        Scene scene = AccountTests.Build();
        // The first airport is raised without waiting, and a second is requested while the first
        // may still be pending. Both must end with their own FAILED result, so one request may not
        // swallow the other.
        var first = new Airport { icaoId = "KYYY", metarUpdating = true };
        Assert.True(ServicesFixture.RunUntil(() => SceneBuilder.FieldValue(scene.Get<MetarDownloader>(), "MetarsList") != null));
        scene.Asset<AirportEvent>("onDownloadMetarForAirport").Invoke(first);
        Assert.Equal("FAILED", Metar(scene, "KZZZ").metar);
        Assert.True(ServicesFixture.RunUntil(() => !first.metarUpdating));
        Assert.Equal("FAILED", first.metar);
    }

    [Fact]
    public void MapViewerGetsThePlayerAndIsClearedWithTheTraffic()
    {
        Scene scene = AccountTests.Build();
        scene.Asset<VoidEvent>("onLoadObjects").Invoke();
        var manager = scene.Get<TrafficAI.AIAircraftManager>();
        // Only log text written after this length is searched, so lines from earlier tests or
        // startup cannot satisfy the waits.
        int from = ServicesFixture.Log.Length;
        manager.StartMapServerUpdater();
        Assert.True(ServicesFixture.RunUntil(() => ServicesFixture.Log.Substring(from).Contains("map viewer: 1 received")));
        // Clearing the traffic must also send a clear-all message to the map viewer.
        manager.RemoveAllAircraft();
        Assert.True(ServicesFixture.RunUntil(() => ServicesFixture.Log.Substring(from).Contains("map viewer: clear all")));
    }

    [Fact]
    public void SimbriefPanelFetchesThePlanOfTheIdAfterAnUnknownIdIsRefused()
    {
        Scene scene = AccountTests.Build();
        var commonData = scene.Asset<CommonData>();
        // With ID 999999, the fetch made when objects load fails with the "cannot be reached"
        // error.
        commonData.SimbriefId.SetValue("999999");
        scene.Asset<VoidEvent>("onLoadObjects").Invoke();
        Assert.True(ServicesFixture.RunUntil(() => AccountTests.Error(scene) != ""));
        Assert.Equal("Simbrief cannot be reached. Please try again.", AccountTests.Error(scene));

        // "12345a" is not all digits; it is refused with a "not valid" error, and the downloading
        // flag must end false.
        commonData.SimbriefId.SetValue("12345a");
        scene.Ui("simbriefDownloadPanel OnDownloadSimbriefButton");
        Assert.True(ServicesFixture.RunUntil(() => AccountTests.Error(scene).Contains("not valid")));
        Assert.False(scene.Asset<BoolValue>("isFlightplanDownloading").Value);

        commonData.SimbriefId.SetValue("123456");
        scene.Ui("simbriefDownloadPanel OnDownloadSimbriefButton");
        var title = scene.Asset<StringValue>("simbriefDownloadTaskTitle");
        // The title moving on to loading departure airport KPAO shows that the plan was parsed.
        // Its departure, destination and callsign are then read from the player aircraft.
        Assert.True(ServicesFixture.RunUntil(() => title.Value == "Loading Airport KPAO..."));
        FlightPlan plan = commonData.PlayerData.playerAircraft.FlightPlan;
        Assert.Equal(("KPAO", "KWVI", "N172SP"), (plan.planDepartureIcao, plan.planDestinationIcao, plan.planCallsign));
    }

    [Fact]
    public void TrafficScheduleIsAskedForTheHoursAroundSimTime()
    {
        Scene scene = AccountTests.Build();
        // XDG_CONFIG_HOME is pointed at the SimConfig folder next to the test binaries and is not
        // reset afterwards.
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(System.AppContext.BaseDirectory, "SimConfig"));
        PlayerLoop.RunSeconds(0.1f);
        var player = scene.Asset<CommonData>().PlayerData;
        (player.simDayOfWeekNum, player.simZuluSecondsOfDay) = (1, 18 * 3600);
        // Sim time is set to day 1 at 18:00 Zulu (18 × 3600 = 64800 seconds), so the feeder asks
        // for the hours around that time; six flights are expected back.
        scene.Asset<VoidEvent>("onInitializeTrafficDataFeeder").Invoke();
        var feeder = scene.Get<TrafficAI.TrafficDataFeeder>();
        Assert.True(ServicesFixture.RunUntil(() => (bool)SceneBuilder.FieldValue(feeder, "isTrafficDataLoaded")));
        Assert.Equal(6, ((System.Collections.IList)SceneBuilder.FieldValue(feeder, "trafficFlights")).Count);
    }
}
