/*
 * Drives the main interface through a built test scene and checks what its panels show. Each test
 * builds a fresh scene, fires UI commands, key presses or asset events through it, and runs the
 * player loop for a while so the listeners can react. Private widget fields are reached through
 * the reflection helper `Field`. The second class shares one session setup: two airports loaded,
 * the player placed on the ground and a flight plan downloaded. Its tests check the radio list
 * panel and the taxi map against that session.
 */
using System.Linq;
using AICommunicationSystem;
using Michsky.MUIP;
using UI;
using UnityEngine;
using Xunit;

// Roadmap, input actions, transmission log, info boxes and overlays.
public class InterfaceTests
{
    /// <summary>
    /// Reads a private field through the scene builder and casts it to `T`, so asking for the wrong
    /// type throws at the cast.
    /// </summary>
    static T Field<T>(object owner, string field) => (T)SceneBuilder.FieldValue(owner, field);

    [Fact]
    public void RoadmapListsTheAssetsItemsAndShowsTheSelectedOnesDescription()
    {
        // A fresh scene per test, so state set by other tests does not carry into this one.
        Scene scene = TestScene.Build();
        scene.Ui("MainInterface OpenWindow Roadmap");
        var items = scene.Get<RoadmapPanel>().GetComponentsInChildren<RoadmapItem>();
        var data = scene.Asset<RoadmapDataAsset>().RoadmapItems;
        // Compares titles in order, so the panel must create one item per asset entry in the
        // asset's order.
        Assert.Equal(data.Select(d => d.name), items.Select(i => Field<TMPro.TextMeshProUGUI>(i, "roadmapTitle").text));
        // Picks the second item (index 1), so the asset needs at least two entries.
        Field<UnityEngine.UI.Toggle>(items[1], "selectionToggle").isOn = true;
        // Two simulated seconds let the typewriter effect finish writing the text before it is
        // read.
        PlayerLoop.RunSeconds(2f);
        // The typewriter effect holds its own text component, also called `description`, and that
        // inner text is what shows the selected entry's description.
        Assert.Equal(data[1].description, Field<TMPro.TextMeshProUGUI>(Field<TypewriterEffect>(scene.Get<RoadmapPanel>(), "description"), "description").text);
    }

    [Fact]
    public void InputActionsReachTheirEventsAndKeyboardPushToTalkIsLeftToTheHelper()
    {
        Scene scene = TestScene.Build();
        int tabs = 0;
        scene.Asset<VoidEvent>("onTabKeyDown").OnEvent += () => tabs++;
        // A full press and release should raise the tab event exactly once.
        scene.Ui("press <Keyboard>/tab");
        scene.Ui("release <Keyboard>/tab");
        Assert.Equal(1, tabs);

        scene.Ui("MainInterface OpenWindow ATCInterface");
        // Rebinding writes the server config file, so its text is kept here and written back at
        // the end of this block.
        string config = System.IO.File.ReadAllText(Constants.serverConfigFilePath);
        var pushToTalk = scene.Asset<BoolValue>("pushToTalkDown");
        scene.Ui("press <Keyboard>/space");
        // A plain keyboard space press must not set the push-to-talk value.
        Assert.False(pushToTalk.Value);
        // After rebinding starts, the first trigger press and release become the new binding. The
        // second press then counts as push-to-talk.
        scene.Ui("PushToTalkRebind StartRebinding");
        scene.Ui("press <Joystick>/trigger");
        scene.Ui("release <Joystick>/trigger");
        scene.Ui("press <Joystick>/trigger");
        Assert.True(pushToTalk.Value);
        // Holding push-to-talk also turns the microphone icon's animator on.
        Assert.True(Field<Animator>(scene.Get<MicrophoneIcon>(), "animator").GetBool("MicrophoneOn"));
        scene.Ui("release <Joystick>/trigger");
        Assert.False(pushToTalk.Value);
        System.IO.File.WriteAllText(Constants.serverConfigFilePath, config);

        var exit = Field<ModalWindowManager>(scene.Get<MainInterface>(), "exitFlightModal");
        // Escape does nothing while `applicationReady` is false.
        scene.Ui("press <Keyboard>/escape");
        Assert.False(exit.isOn);
        scene.Asset<BoolValue>("applicationReady").SetValue(true);
        // Escape is released and pressed again so the input sees a new press once the application
        // is ready.
        scene.Ui("release <Keyboard>/escape");
        scene.Ui("press <Keyboard>/escape");
        Assert.True(exit.isOn);

        // Scrolling zooms the taxi map camera only while `isTaxiMapActive` is true.
        scene.Asset<BoolValue>("isTaxiMapActive").SetValue(true);
        scene.Ui("press <Mouse>/scroll/y -1");
        // One scroll step down must leave the orthographic size between 19 and 30.
        Assert.InRange(Field<Camera>(scene.Get<TaxiMap.TaxiMapCameraController>(), "targetCamera").orthographicSize, 19f, 30f);
    }

    [Fact]
    public void TransmissionAppearsInTheLogAndItsFilterHidesIt()
    {
        Scene scene = TestScene.Build();
        scene.Ui("MainInterface OpenWindow ATCInterface");
        // Logged with type ATC and flag true. This entry becomes `logs[0]`.
        scene.Asset<LogEvent>("onLogCommunication").Invoke("November one two three, taxi to runway three one via alpha", TransmissionLogType.ATC, true);
        scene.Asset<LogEvent>("onLogCommunication").Invoke("Delta four, cleared for takeoff", TransmissionLogType.Traffic, false);
        // A tenth of a second lets the controller create the message entries.
        PlayerLoop.RunSeconds(0.1f);
        // Passing `true` also finds inactive entries, so the filter check below can see hidden
        // ones.
        var logs = Field<Transform>(scene.Get<TransmissionLogController>(), "messageHolder").GetComponentsInChildren<MessageLog>(true);
        Assert.Equal("November one two three, taxi to runway three one via alpha", Field<TMPro.TextMeshProUGUI>(logs[0], "text").text);
        Assert.True(logs.All(l => l.gameObject.activeSelf));

        // The filter button hides only the first entry, keeps the Traffic one visible, and stores
        // 0 for this filter in PlayerPrefs.
        scene.Ui("logFilterPilot OnClick");
        Assert.False(logs[0].gameObject.activeSelf);
        Assert.True(logs[1].gameObject.activeSelf);
        Assert.Equal(0, PlayerPrefs.GetInt("transmissionLogFilterPilot"));

        // Setting the speech state to AwaitingSpeech should show the overlay's waiting panel and
        // turn its animator on.
        scene.Asset<Speech.SpeechStateAsset>().SetValue(Speech.SpeechInputState.AwaitingSpeech);
        PlayerLoop.RunSeconds(0.1f);
        Assert.True(Field<GameObject>(scene.Get<ActionOverlay>(), "awaitingSpeechPanel").activeSelf);
        Assert.True(Field<Animator>(scene.Get<ActionOverlay>(), "animator").GetBool("OverlayOn"));
    }

    [Fact]
    public void InfoBoxesAreReplacedOrAppendedAndAnEmptyEntryClearsThoseBeforeIt()
    {
        Scene scene = TestScene.Build();
        var update = scene.Asset<InfoBoxItemEvent>("onUpdateInfoBoxItems");
        // Not additive, so this update replaces whatever boxes are shown.
        var first = new InfoBoxItemData();
        first.NewInfoBoxItem(InfoBoxItemData.squawk, "4721");
        first.NewInfoBoxItem(InfoBoxItemData.sid, "SSTIK4");
        update.Invoke(first);
        // `additive` makes this update append to the current boxes, giving three boxes.
        var more = new InfoBoxItemData { additive = true };
        more.NewInfoBoxItem(InfoBoxItemData.altimeter, "two niner niner two");
        update.Invoke(more);
        PlayerLoop.RunSeconds(0.1f);
        var holder = Field<Transform>(Field<InfoBoxController>(scene.Get<MainInterface>(), "infoBoxController"), "infoBoxHolder");
        // Joins the box texts in child order with `|`.
        string Shown() => string.Join("|", holder.GetComponentsInChildren<InfoBoxItem>().Select(i => Field<TMPro.TextMeshProUGUI>(i, "infoText").text));
        // The altimeter text comes back in title case, as "Two Niner Niner Two".
        Assert.Equal("4721|SSTIK4|Two Niner Niner Two", Shown());

        var cleared = new InfoBoxItemData { additive = true };
        cleared.NewInfoBoxItem(InfoBoxItemData.groundFreq, "121.9");
        // The clear entry sits between the two boxes. The ground box added before it and the three
        // boxes already shown are dropped, even though this update is additive.
        cleared.ClearInfoBoxes();
        cleared.NewInfoBoxItem(InfoBoxItemData.towerFreq, "118.3");
        update.Invoke(cleared);
        PlayerLoop.RunSeconds(0.1f);
        // Only the tower box, added after the clear entry, is left.
        Assert.Equal("118.3", Shown());
    }
}

// Taxi map and radio comms panel, at the session start of the SimBrief sample plan (KPAO 31 → KWVI 20).
public class InterfaceAirportTests
{
    /// <summary>
    /// Same reflection helper as above.
    /// </summary>
    static T Field<T>(object owner, string field) => (T)SceneBuilder.FieldValue(owner, field);
    /// <summary>
    /// Text of the TextMeshPro label held in `field`.
    /// </summary>
    static string Text(Component owner, string field) => Field<TMPro.TextMeshProUGUI>(owner, field).text;

    static Scene Session()
    {
        // The property is read only so the services fixture is set up before the scene needs it.
        _ = ServicesFixture.Url;
        Scene scene = TestScene.Build();
        var commonData = scene.Asset<CommonData>();
        // Loads both airports of the plan before the session starts.
        foreach (string icao in new[] { "KPAO", "KWVI" })
            scene.Asset<LoadAirportEvent>("onLoadAirport").Invoke(icao, true, "", false);
        // Half a simulated second lets the airport loads finish.
        PlayerLoop.RunSeconds(0.5f);
        (commonData.PlayerData.playerLatitude, commonData.PlayerData.playerLongitude) = (37.457952, -122.108051);
        commonData.SimbriefId.SetValue("123456");
        // Traffic loading is marked complete, then `onLoadObjects` starts the session and the
        // flight plan download.
        commonData.TrafficLoadingComplete.SetValue(true);
        scene.Asset<VoidEvent>("onLoadObjects").Invoke();
        // Waits up to 60 for the plan download. A failure here fails every test that uses this
        // setup.
        Assert.True(ServicesFixture.RunUntil(() => commonData.IsFlightplanDownloaded.Value, 60));
        return scene;
    }

    [Fact]
    public void RadioPanelListsTheAirportsFrequenciesPerRunwayAndTunesTheChosenOne()
    {
        Scene scene = Session();
        scene.Ui("radioCommsPanel TogglePanelState");
        var panel = Field<AirportRadioListPanel>(scene.Get<MainInterface>(), "radioCommsPanel");
        var sets = Field<Transform>(panel, "commSetHolder").GetComponentsInChildren<RadioCommSet>();
        // Renders each comm set as "title: frequency (runways), ...", with sets joined by " | ".
        // For example, "Palo Alto Ground: 125.000 (31)".
        string Shown() => string.Join(" | ", Field<Transform>(panel, "commSetHolder").GetComponentsInChildren<RadioCommSet>().Select(s => Text(s, "titleText") + ": " +
            string.Join(", ", s.GetComponentsInChildren<RadioCommEntry>().Select(e => Text(e, "radioText") + " (" +
            string.Join(" ", e.GetComponentsInChildren<RadioCommRunwayEntry>().Select(r => Text(r, "runwayNumber"))) + ")"))));
        // One airport button per loaded airport, in load order.
        Assert.Equal(new[] { "KPAO", "KWVI" }, Field<Transform>(panel, "airportButtonHolder").GetComponentsInChildren<RadioCommsAirportButton>()
            .Select(b => Field<Michsky.MUIP.ButtonManager>(b, "buttonManager").buttonText));
        Assert.Equal("KPAO - PALO ALTO", Text(Field<AirportRadioCommHeader>(panel, "airportHeader"), "titleText"));
        // The trailing " | " checks that more sets follow the tower.
        Assert.Contains("Palo Alto Ground: 125.000 (31) | Palo Alto Tower: 118.600 (31) | ", Shown());

        // Index 1 selects the second airport's button, so the panel lists that airport's sets.
        scene.Ui("radioCommsPanel OnAirportButtonClicked 1");
        // Empty parentheses mean this entry has no runway entries.
        Assert.Contains("Watsonville Tower: 118.575 ()", Shown());
        // `Single` throws unless exactly one entry shows this frequency.
        var tower = Field<Transform>(panel, "commSetHolder").GetComponentsInChildren<RadioCommEntry>().Single(e => Text(e, "radioText") == "118.575");
        // Clicking a frequency tunes it and hides the panel. The hide is seen as alpha 0 after
        // half a second.
        tower.OnFrequencyButton();
        PlayerLoop.RunSeconds(0.5f);
        Assert.Equal(0, Field<CanvasGroup>(panel, "canvasGroup").alpha);
        var player = scene.Asset<CommonData>().PlayerData.playerAircraft;
        Assert.Equal("118.575", player.TunedControllerAI.CommDetails.commValue);
        // The ground button tunes back to 125.000.
        scene.Ui("TuneFrequencyButton OnTuneGroundButton");
        Assert.Equal("125.000", player.TunedControllerAI.CommDetails.commValue);
        // "118.6" typed in the input is stored as "118.600".
        scene.Ui("TuneFrequencyButton.frequencyInput = 118.6");
        scene.Ui("TuneFrequencyButton OnTuneFrequencyButton");
        Assert.Equal("118.600", player.TunedControllerAI.CommDetails.commValue);
        // The tune title label follows the tuned controller's name.
        Assert.Equal(player.TunedControllerAI.CommDetails.commNameTitle, Field<TMPro.TextMeshProUGUI>(scene.Get<MainInterface>(), "tuneTitle").text);
    }

    [Fact]
    public void TaxiMapDrawsTheClosestAirportsTaxiwaysRunwaysAndGates()
    {
        Scene scene = Session();
        Airport airport = AirportTests.Airport(scene, "KPAO");
        var visualizer = airport.airportInstance.AirportVisualizer;
        // One node prefab is drawn under the visualizer for each node in the airport's path graph.
        Assert.Equal(airport.airportInstance.Pathing.PathCalculator.AirportGraph.Count(), visualizer.transform.Find("AirportVisualizer").Cast<Transform>().Count(t => t.name.StartsWith("taxiMapNodePrefab")));
        Assert.Equal(2, visualizer.GetComponentsInChildren<TaxiMap.TaxiMapRunway>().Length);
        Assert.Equal(3, visualizer.GetComponentsInChildren<TaxiMap.TaxiMapGateNode>().Length);

        scene.Ui("TaxiMapPanel TogglePanelState");
        var panel = scene.Get<UI.TaxiMap.TaxiMapPanel>();
        // Collects each label text once, sorts them and joins them with spaces. An empty label
        // sorts first and leaves a leading space.
        string Labels(string holder) => string.Join(" ", Field<Transform>(panel, holder).GetComponentsInChildren<UI.TaxiMap.TaxiMapIcao>().Select(l => l.TextValue).Distinct().OrderBy(t => t));
        Assert.Equal(" A A1 A2 A3 B C", Labels("taxiMapIcaoHolder")); // runway links have no name
        // Gate and ramp labels carry `<br>` line breaks inside their text.
        Assert.Equal("GATE<br>A1 RAMP<br>1 RAMP<br>2", Labels("taxiMapGateNumberHolder"));
        Assert.Equal("KPAO", Labels("taxiMapAirportIcaoHolder"));
        // Opening the panel sets `isTaxiMapActive`.
        Assert.True(scene.Asset<BoolValue>("isTaxiMapActive").Value);

        // An aircraft on the map gets a hover target that shows its plan.
        var aircraft = scene.Asset<CommonData>().PlayerData.playerAircraft;
        // Registering the aircraft adds one clicker to the panel.
        scene.Asset<AircraftEvent>("onRegisterTaxiMapAircraft").Invoke(aircraft);
        var clicker = Field<Transform>(panel, "trafficClickerHolder").GetComponentsInChildren<UI.TaxiMap.TaxiMapTrafficClicker>().Single();
        // Pointer data is not needed here, so `null` is passed, and the info text shows the
        // aircraft's plan.
        clicker.OnPointerEnter(null);
        Assert.Contains("<b>Departure:</b> KPAO<br><b>Destination:</b> KWVI", Text(panel, "trafficInfoText"));
        scene.Asset<AircraftEvent>("onUnregisterTaxiMapAircraft").Invoke(aircraft);
        // Unregistering the aircraft and closing the panel leave no clickers and clear the active
        // flag.
        scene.Ui("TaxiMapPanel TogglePanelState");
        Assert.Empty(Field<Transform>(panel, "trafficClickerHolder").GetComponentsInChildren<UI.TaxiMap.TaxiMapTrafficClicker>());
        Assert.False(scene.Asset<BoolValue>("isTaxiMapActive").Value);
    }
}
