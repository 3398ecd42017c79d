/*
 * Runs the program's radio exchanges in-process. RadioSession builds a session parked at KPAO with
 * KWVI also loaded, moves the player by rewriting the SIM_STATE file, and types pilot calls into
 * the say-it box. It collects every logged line through the communication log event. Tests chain
 * Say, Reply, Call, Sim and Fly to walk a flight through clearance, taxi, takeoff, handoffs,
 * arrival and landing, checking the controller text and the aircraft's state flags. Each helper
 * advances simulated frames with Run, then waits in Idle for speech and the controller to settle,
 * so the next call starts from a quiet state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AICommunicationSystem;
using Xunit;

/// <summary>
/// A session as Fly leaves it, without the helper server: the SimBrief plan's airports loaded from the
/// editor's files, the simulator library reading SIM_STATE, the player aircraft with its plan, tuned
/// to COM1. Calls are typed into the ATC window's "say it" box.
/// </summary>
public sealed class RadioSession
{
    /// <summary>
    /// Tests retune COM1 by replacing "125.000" in this text, so the frequency must appear in it
    /// just once.
    /// </summary>
    public const string Parking = "latitude=37.458384 longitude=-122.108459 altitude=7 heading=233 com1=125.000 on_ground=1 groundaltitude=7";
    public readonly Scene Scene;
    /// <summary>
    /// Grows for the whole session; helpers note Count before an action and read only the lines
    /// after it.
    /// </summary>
    public readonly List<string> Log = new List<string>();
    /// <summary>
    /// Path returned by FlyTests.SimState; Sim and SimUntilAtc overwrite this same file, so the
    /// simulator library keeps reading one path.
    /// </summary>
    private readonly string state;

    public RadioSession(string simState = Parking)
    {
        _ = ServicesFixture.Url;
        // Written before the scene is built, so the file already exists when the simulator library
        // connects below.
        state = FlyTests.SimState(simState);
        Scene = AirportTests.Load("KPAO");
        // Voices off (options window): the lines are logged and held a second each instead of being spoken.
        Scene.Get<UI.OptionsWindowManager>().OnControllerQualityChanged(0);
        // Loads the plan's arrival airport too, so Airport("KWVI") and the arrival tests find it.
        Scene.Asset<LoadAirportEvent>("onLoadAirport").Invoke("KWVI", true, "", false);
        // Each entry is the log type, a colon and the text, so controller lines begin "ATC" and
        // the pilot's begin "Player".
        Scene.Asset<LogEvent>("onLogCommunication").OnEvent += (text, type, _) => Log.Add(type + ": " + text);
        // These steps set by hand the flags and events Fly would reach, without starting the
        // helper server.
        Scene.Get<SimConnectServerCommunicator>().ConnectToSimconnectDLL();
        Scene.Asset<StringValue>("simbriefId").SetValue("123456");
        Scene.Asset<BoolValue>("applicationReady").SetValue(true);
        Common.TrafficLoadingComplete.SetValue(true);
        Scene.Asset<VoidEvent>("onLoadObjects").Invoke();
        // Up to 30 simulated seconds, 300 frames, for the flight plan download; if it never
        // arrives the constructor fails.
        Assert.True(Run(() => Scene.Asset<BoolValue>("isFlightplanDownloaded").Value, 30f));
        // Lets any speech from setup finish before the first call.
        Idle();
    }

    /// <summary>Frames of a tenth of a second (1 ms real each, for the services' answers) until done.</summary>
    public static bool Run(Func<bool> done, float seconds)
    {
        // Each pass is 0.1 s of game time and about 1 ms of real time. For example, 15 seconds is
        // about 150 frames.
        for (float t = 0; t < seconds && !done(); t += 0.1f)
        {
            UnityEngine.PlayerLoop.RunFrame(0.1f);
            System.Threading.Thread.Sleep(1);
        }
        // Checked once more, so a condition that became true on the last frame still counts.
        return done();
    }

    public CommonData Common => Scene.Asset<CommonData>();
    public PlayerAircraft Player => Common.PlayerData.playerAircraft;
    public AircraftStateFlags Flags => Player.AircraftStateFlags;
    public Airport Airport(string icao) => Common.AirportData.ReturnAirportByIcao(icao);

    /// <summary>Moves the player as the simulator reports it.</summary>
    public void Sim(string simState, float seconds = 1f)
    {
        // The simulator library picks up the new text on its next read, and the player moves to
        // it.
        File.WriteAllText(state, simState);
        // The condition never holds, so the full time always runs: 1 s is 10 frames, and the 4 s
        // Fly uses is 40.
        Run(() => false, seconds);
        Idle();
    }

    /// <summary>Moves the player and waits for the next thing a controller says.</summary>
    public string SimUntilAtc(string simState)
    {
        int n = Log.Count;
        File.WriteAllText(state, simState);
        // Waits up to 15 s for a new controller line; if none comes, the method returns "", which
        // callers compare against.
        Run(() => Log.Skip(n).Any(l => l.StartsWith("ATC")), 15f);
        Idle();
        return Log.Skip(n).FirstOrDefault(l => l.StartsWith("ATC")) ?? "";
    }

    /// <summary>SIM_STATE text for a point at a distance (feet) from a runway's threshold along its extended centreline.</summary>
    public static string At(Airport airport, string runway, double feetOut, int altitude, string com1)
    {
        // Throws KeyNotFoundException for a runway id the airport lacks.
        RunwayDetails r = airport.runwaysById[runway];
        // Distance as a fraction of runway length. For example, 12000 ft out from a 3000 ft runway
        // gives k = 4, four runway lengths away.
        double k = feetOut / r.lengthFeet;
        // Stepping from the start along start minus end goes away from the runway, onto the
        // approach side. A negative feetOut lands on the runway past the threshold; -1500 on a
        // 4000 ft runway is 37.5% of the way toward the far end.
        double lat = r.latitudeStart + (r.latitudeStart - r.latitudeEnd) * k, lon = r.longitudeStart + (r.longitudeStart - r.longitudeEnd) * k;
        // Runway elevation, truncated; the altitude argument is added to it as height above the
        // ground.
        int ground = (int)r.altitudeCenter;
        // Invariant formatting keeps '.' as the decimal sign in any culture. Any altitude above 0
        // means airborne at 90 kt; 0 means on the ground at 0 kt. Both headings are set to the
        // runway's magnetic bearing.
        return FormattableString.Invariant($"latitude={lat} longitude={lon} altitude={ground + altitude} heading={r.magneticBearingDegrees} heading_magnetic={r.magneticBearingDegrees} airspeed={(altitude > 0 ? 90 : 0)} com1={com1} on_ground={(altitude > 0 ? 0 : 1)} groundaltitude={ground}");
    }

    private void Idle()
    {
        var speech = Scene.Get<SpeechEngine.SpeechGenerator>();
        // Settled means the mic is ready and no speech is playing. The tuned controller must also
        // be idle, or else waiting on the pilot with responses pending. With no tuned controller
        // the `?.` yields null, which counts as not communicating. The wait is up to 60 s.
        Run(() => Common.SpeechState.State == Speech.SpeechInputState.MicReady && speech.IsReadyAndNotPlaying
            && (Player.TunedControllerAI?.State != ControllerAI.AIState.Communicating || Common.ActionStack.HasResponses), 60f);
    }

    /// <summary>Types a call and returns what the controllers answer until they wait for the pilot or fall silent.</summary>
    public string Say(string text)
    {
        int n = Log.Count;
        // Both UI events must be accepted, or the test fails here instead of waiting for an
        // answer.
        Assert.True(StartProgram.UiEvent(Scene, "SayItButton.inputField = " + text));
        Assert.True(StartProgram.UiEvent(Scene, "SayItButton SubmitPhrase"));
        // Waits up to 20 s for the first controller line; Idle then lets follow-up lines arrive
        // before they are collected.
        Run(() => Log.Skip(n).Any(l => l.StartsWith("ATC")), 20f);
        Idle();
        // All new controller lines joined by newlines; "" means no answer, which some tests expect
        // after a correct readback.
        return string.Join("\n", Log.Skip(n).Where(l => l.StartsWith("ATC")));
    }

    /// <summary>Reads back each pending response in its own words (what auto-respond would say).</summary>
    public string Reply()
    {
        string said = "";
        // Always reads the first pending response. The cap of five bounds the loop if responses
        // keep coming.
        for (int i = 0; i < 5 && Common.ActionStack.HasResponses; i++)
        {
            PlayerAction a = Common.ActionStack.ResponseActions[0];
            // "roger" is used when the response has no phrases to read back.
            said += Say(a.transmission.HasPhrases ? a.transmission.ReturnRandomPhrase().text : "roger") + "\n";
        }
        return said;
    }

    /// <summary>Makes the call a request action offers, in its own words.</summary>
    public string Call(string action)
    {
        // First throws when no offered request action has exactly this name.
        PlayerAction a = Common.ActionStack.RequestActions.First(x => x.actionName == action);
        // Regenerated so the phrase reflects the current state before one is picked.
        a.RegenerateAction();
        return Say(a.transmission.ReturnRandomPhrase().text);
    }

    /// <summary>Flies in steps from one point to another, reading back what the controllers say on the way.</summary>
    public string Fly((double lat, double lon, int alt) from, (double lat, double lon, int alt) to, string com1, int steps)
    {
        int n = Log.Count;
        for (int i = 1; i <= steps; i++)
        {
            // f runs from 1/steps up to 1, so the start point itself is never sent. With steps = 3
            // the player goes to 1/3, 2/3 and the end point.
            double f = (double)i / steps;
            // Each step holds 4 s of frames. It sends the currently assigned squawk, so a code
            // given mid-flight is used from the next step on.
            Sim(FormattableString.Invariant($"latitude={from.lat + (to.lat - from.lat) * f} longitude={from.lon + (to.lon - from.lon) * f} altitude={from.alt + (to.alt - from.alt) * f} heading=160 heading_magnetic=160 airspeed=110 com1={com1} xpndr={Flags.assignedSquawk} on_ground=0 groundaltitude=100"), 4f);
            // Answers each step's pending responses before moving on, so the controller's next
            // instruction can follow.
            Reply();
        }
        return string.Join("\n", Log.Skip(n).Where(l => l.StartsWith("ATC")));
    }

    /// <summary>
    /// Lazy sequences, read only when an assertion enumerates them.
    /// </summary>
    public IEnumerable<string> Responses => Common.ActionStack.ResponseActions.Select(a => a.actionName);
    public IEnumerable<string> Requests => Common.ActionStack.RequestActions.Select(a => a.actionName);
}

// Radio communication: typed call, ground, tower, departure and en route, descent and
// approach, pilot requests, extras, readback checking, player action buttons.
public class RadioTests
{
    /// <summary>
    /// Cruise over San Jose on the departure frequency with a fixed squawk; tests retune by
    /// replacing "120.100".
    /// </summary>
    const string Sjc = "latitude=37.3747 longitude=-121.9447 altitude=5500 heading=150 heading_magnetic=150 airspeed=110 com1=120.100 xpndr=4521 on_ground=0 groundaltitude=50";
    /// <summary>
    /// Latitude, longitude and altitude of the descent points, passed in this order as Fly legs.
    /// </summary>
    static readonly (double, double, int) Tod = (37.2901, -121.8586, 5500), Mossy = (37.204258, -121.773092, 5000), Wendl = (37.09924, -121.777743, 4000), Final = (36.99, -121.78, 1500);

    /// <summary>
    /// Only the clearance request; the readback is still pending, for the tests to answer or vary.
    /// </summary>
    static RadioSession Cleared()
    {
        var r = new RadioSession();
        r.Say("N172SP request IFR clearance to Watsonville");
        return r;
    }

    [Fact]
    public void TypedCallFromTheStartGetsTheIfrClearanceSpoken()
    {
        // Starts from the full Fly path, helper server included, instead of a RadioSession.
        _ = ServicesFixture.Url;
        Environment.SetEnvironmentVariable("SIM_SCENERY", Path.Combine(AppContext.BaseDirectory, "Editor/StreamingAirports/GeneratedAirports"));
        Scene scene = FlyTests.Fly(RadioSession.Parking);
        var log = new List<string>();
        scene.Asset<LogEvent>("onLogCommunication").OnEvent += (text, type, _) => log.Add(type + ": " + text);
        Assert.True(FlyTests.Ready(scene));
        Assert.True(FlyTests.RunUntil(() => scene.Asset<BoolValue>("isFlightplanDownloaded").Value));
        PlayerAircraft player = scene.Asset<CommonData>().PlayerData.playerAircraft;
        // Palo Alto has no delivery frequency: its ground controller takes the clearance on.
        Assert.Equal("ControllerAI_KPAO_Ground_125.000", player.TunedControllerAI.name);
        scene.Ui("SayItButton.inputField = N172SP request IFR clearance to Watsonville");
        scene.Ui("SayItButton SubmitPhrase");
        var speech = scene.Get<SpeechEngine.SpeechGenerator>();
        // Waits until a line is logged and speech has finished; log.Single below then requires
        // exactly one line.
        Assert.True(FlyTests.RunUntil(() => log.Count > 0 && speech.IsReadyAndNotPlaying, 60f));
        foreach (string part in new[] { "ATC: N172SP, Palo Alto Ground, cleared to Watsonville Muni", "PALO1 departure", "SJC transition", "Departure frequency 120.1", "Squawk " + player.AircraftStateFlags.assignedSquawk })
            Assert.Contains(part, log.Single());
        // A transponder code: four digits, each 0 to 7.
        Assert.Matches("^[0-7]{4}$", player.AircraftStateFlags.assignedSquawk);
        // Read through reflection. A clip over 3 s shows the clearance was synthesized, not
        // skipped.
        var voice = (UnityEngine.AudioSource)SceneBuilder.FieldValue(speech, "playbackSource");
        Assert.True(voice.clip.length > 3f, "the clearance is spoken by the basic voice");
        scene.Ui("MainInterface OnQuitToMainMenu");
    }

    [Fact]
    public void WithNoAtisLetterTheClearanceFollowsTheRequest()
    {
        var r = new RadioSession();
        // Clears the airport's ATIS letter, so the clearance cannot depend on it.
        r.Airport("KPAO").atisInformationLetter = "";
        Assert.Contains("cleared to Watsonville Muni", r.Say("N172SP request IFR clearance to Watsonville"));
    }

    [Fact]
    public void ReadbackMissingTheSquawkIsCorrectedThenAccepted()
    {
        var r = Cleared();
        string squawk = r.Flags.assignedSquawk;
        // A readback that leaves out the squawk.
        Assert.Equal("ATC: Negative, squawk " + squawk + ".", r.Say("cleared to Watsonville PALO1 departure SJC transition then as filed climb via SID departure 120.1 N172SP"));
        Assert.Contains("readback correct", r.Say("squawk " + squawk + " N172SP"));
        Assert.True(r.Flags.hasIfrClearance);
    }

    [Fact]
    public void GroundTaxisTowerClearsTakeoffAndDepartureTakesOver()
    {
        var r = Cleared();
        // Reads back the clearance, so the ground controller takes the next request.
        r.Reply();
        Assert.Contains("Palo Alto Ground, pushback", r.Say("N172SP request push and start"));
        r.Reply();
        Assert.Equal("ATC: N172SP, runway 31 taxi via A, A3.", r.Say("N172SP request taxi"));
        Assert.Equal("ATC: Negative, taxi via A, A3.", r.Say("runway 31 taxi via alpha N172SP"));
        // A full taxi readback draws no reply.
        Assert.Equal("", r.Say("runway 31 taxi via alpha alpha 3 N172SP"));
        Assert.Equal("31", r.Flags.assignedRunway);

        // Runway 31's threshold, on the ground, still on the ground frequency, squawking the
        // assigned code.
        string threshold = RadioSession.At(r.Airport("KPAO"), "31", 0, 0, "125.000") + " xpndr=" + r.Flags.assignedSquawk;
        Assert.StartsWith("ATC: N172SP, contact Palo Alto Tower 118.6", r.SimUntilAtc(threshold));
        r.Reply();
        Assert.True(r.Flags.handedOffTower);
        r.Sim(threshold.Replace("125.000", "118.600"));
        Assert.Contains("Request Departure", r.Requests);
        Assert.Matches("^ATC: N172SP, Palo Alto Tower, wind .*runway 31, cleared for takeoff.$", r.Say("Palo Alto tower N172SP holding short runway 31 ready for departure"));
        // A takeoff readback without the runway is refused.
        Assert.Equal("ATC: NO! N172SP cleared for takeoff runway 31!", r.Say("cleared for takeoff N172SP"));
        r.Say("runway 31 cleared for takeoff N172SP");
        Assert.True(r.Flags.hasTakeoffClearance);
        // The spline database's list, read through reflection; the player's link must appear in it
        // within 2 s.
        var splines = (List<FlightSpline>)SceneBuilder.FieldValue(r.Scene.Get<FlightSplineDB>(), "splines");
        Assert.True(RadioSession.Run(() => splines.Contains(r.Player.FlightSplineLink), 2f), "the player's take-off spline");

        Airport kpao = r.Airport("KPAO");
        // Climbs from runway 13's start, the far end of 31, to 1,700 ft in three steps on the
        // tower frequency.
        string handoff = r.Fly((kpao.runwaysById["13"].latitudeStart, kpao.runwaysById["13"].longitudeStart, 200), (37.48, -122.13, 1700), "118.600", 3);
        Assert.Contains("N172SP, contact Norcal Departure departure 120.1", handoff);
        r.Sim("latitude=37.48 longitude=-122.13 altitude=1700 heading=310 airspeed=100 com1=120.100 on_ground=0 groundaltitude=7 xpndr=" + r.Flags.assignedSquawk);
        Assert.Contains("radar contact, climb to 5,500", r.Call("Announce On Frequency"));
        Assert.Equal("ATC: Negative, climb to 5,500.", r.Say("climb and maintain 6,500 N172SP"));
        // A bare altitude is checked as a readback too.
        Assert.Equal("ATC: Negative, climb to 5,500.", r.Say("4500"));
    }

    /// <summary>The flight from cruise over San Jose down the MOSSY1 arrival and the ILS 20 to Watsonville tower.</summary>
    static RadioSession Arrival()
    {
        // Starts at the San Jose point rather than at parking.
        var r = new RadioSession(Sjc);
        r.Call("Announce On Frequency");
        r.Reply();
        string descent = r.Fly((37.3747, -121.9447, 5500), Tod, "120.100", 3);
        Assert.Contains("N172SP, descend via MOSSY1 arrival, Watsonville Muni", descent);
        Assert.Contains("contact Norcal Approach approach 127.95", descent);
        // The San Jose point again, now on the approach frequency.
        r.Sim(Sjc.Replace("120.100", "127.950"));
        Assert.Contains("expect the ILS 20 with the WENDL transition", r.Call("Announce On Frequency"));
        r.Reply();
        // Both legs' controller lines are joined, since the clearance may come on either.
        Assert.Contains("N172SP, cleared direct WENDL, cross WENDL at or above 4,000, cleared ILS 20.", r.Fly(Tod, Mossy, "127.950", 3) + r.Fly(Mossy, Wendl, "127.950", 3));
        r.Call("Report Established");
        Assert.Contains("N172SP, contact Watsonville Tower 118.575", r.Fly(Wendl, Final, "127.950", 4));
        // Ends 12,000 ft out on runway 20's approach, 1,200 ft above the field, on the tower
        // frequency.
        r.Sim(RadioSession.At(r.Airport("KWVI"), "20", 12000, 1200, "118.575") + " xpndr=" + r.Flags.assignedSquawk);
        return r;
    }

    [Fact]
    public void ArrivalIsClearedForTheIlsLandedAndTaxiedIn()
    {
        var r = Arrival();
        Airport kwvi = r.Airport("KWVI");
        string squawk = " xpndr=" + r.Flags.assignedSquawk;
        Assert.Matches("^ATC: N172SP, Watsonville Tower, wind .*, runway 20 cleared to land.$", r.Call("Announce on Frequency"));
        r.Reply();
        Assert.Contains("Declare Go Around", r.Requests);
        var shown = new List<string>();
        r.Scene.Asset<InfoBoxItemEvent>("onUpdateInfoBoxItems").OnEvent += data => shown.AddRange(data.infoBoxItems.Select(i => i.title));
        // 1,500 ft past runway 20's threshold, on the ground, as after touchdown.
        Assert.Matches("^ATC: N172SP, (exit|vacate)", r.SimUntilAtc(RadioSession.At(kwvi, "20", -1500, 0, "118.575") + squawk));
        Assert.Contains(InfoBoxItemData.provisionalRamp, shown); // the assigned ramp, as a ramp
        r.Reply();
        RunwayDetails runway = kwvi.runwaysById["20"];
        // 0.004 degrees west of runway 20's centre, on the ground at 163 ft, still on the tower
        // frequency.
        string apron = FormattableString.Invariant($"latitude={runway.latitudeCenter} longitude={runway.longitudeCenter - 0.004} altitude=163 heading=90 com1=118.575 on_ground=1 groundaltitude=163") + squawk;
        Assert.StartsWith("ATC: N172SP, contact ground 121.8", r.SimUntilAtc(apron));
        r.Reply();
        r.Sim(apron.Replace("118.575", "121.800"));
        // Captures the ramp name the controller assigns, "Ramp" and one digit; it is empty if the
        // answer differs.
        string ramp = System.Text.RegularExpressions.Regex.Match(r.Say("N172SP request taxi to assigned ramp"), @"^ATC: N172SP, (Ramp \d) taxi via A.  Hold short runway 11.$").Groups[1].Value;
        Assert.NotEmpty(ramp);
        Assert.Equal("", r.Say(ramp + " taxi via alpha hold short runway 11 N172SP"));
        Assert.StartsWith("ATC: N172SP, cross runway 11", r.Call("Waiting to Cross Runway 11"));
    }

    /// <summary>A departure handed to Norcal departure and given radar contact, at cruise over San Jose.</summary>
    static RadioSession Enroute()
    {
        // Checks in with departure and reads back the radar contact, leaving no response pending.
        var r = new RadioSession(Sjc);
        r.Call("Announce On Frequency");
        r.Reply();
        return r;
    }

    [Fact]
    public void TowerAnswersAGoAroundAfterTheLandingClearance()
    {
        var r = Arrival();
        r.Call("Announce on Frequency");
        r.Reply();
        string goAround = r.Say("N172SP going around");
        // The tower may give either a centerline heading with an altitude or the published missed
        // approach.
        Assert.Matches("^ATC: N172SP, roger. (Fly runway centerline, maintain .*|Fly the published missed approach procedure.)", goAround);
        Assert.True(r.Flags.isGoingAround);
        Assert.False(r.Flags.hasLandingClearance);
        // The altitude in the readback is checked: a wrong one is corrected, the one given passes.
        string altitude = System.Text.RegularExpressions.Regex.Match(goAround, "maintain ([^.]*)").Groups[1].Value;
        Assert.StartsWith("ATC: Negative", r.Say("Fly runway centerline, maintain 9,000, N172SP"));
        Assert.DoesNotContain("Negative", r.Say("Fly runway centerline, maintain " + altitude + ", N172SP"));
    }

    [Fact]
    public void CentreAnswersACheckInEnRoute()
    {
        // Tuned to 133.5, where the centre controller is found.
        var r = new RadioSession(Sjc.Replace("120.100", "133.500"));
        Assert.Equal("ControllerAI_Center_OAKLAND CENTER_133.5", r.Player.TunedControllerAI.name);
        Assert.Contains("N172SP, Oakland Center", r.Call("Announce On Frequency") + r.Reply());
    }

    [Fact]
    public void PilotRequestsAltitudeDirectAndRunwayChange()
    {
        var r = Enroute();
        Assert.Contains("Request Altitude Change", r.Requests);
        string altitude = r.Say("N172SP request altitude 7000");
        Assert.Matches("N172SP.*7,000", altitude);
        r.Reply();
        // Direct to a point on the arrival is refused before descent clearance.
        Assert.Equal("ATC: N172SP, you have not yet been cleared for your descent and WENDL is part of your STAR. Unable direct WENDL at this time.", r.Say("N172SP request direct WENDL"));
        Assert.Matches("^ATC: N172SP, .*02.*Unable runway change.$", r.Say("N172SP request runway 02"));
    }

    [Fact]
    public void AltitudeRequestedInWordsIsAnsweredAndSoIsTheNextCall()
    {
        var r = Enroute();
        Assert.Matches("N172SP.*7,000", r.Say("Norcal, N172SP, request climb to seven thousand"));
        r.Reply();
        Assert.Matches("N172SP.*6,500", r.Say("Norcal, N172SP, request climb to six thousand five hundred"));
        Assert.StartsWith("ATC: N172SP, ", r.Say("N172SP radio check"));
    }

    [Fact]
    public void WithoutAFlightPlanAnAmericanAltitudeUnder18000IsGivenInFeet()
    {
        var r = new RadioSession();
        r.Flags.hasFlightPlan = false;
        r.Flags.assignedAltitude = 9000;
        // Builds a vector instruction directly, without a radio call, for the tuned controller.
        var vector = ScriptCommon.ReturnVectorInstruction(r.Player, r.Player.TunedControllerAI, new VectorInstructions.VectorInstruction(r.Player), false, false, true);
        Assert.Contains("climb to 9,000", vector.instruction.text);
    }

    [Fact]
    public void ExtrasPirepsRadioAndWindCheckSayAgainAndNotUnderstood()
    {
        var r = Enroute();
        Assert.StartsWith("ATC: N172SP, ", r.Say("N172SP radio check"));
        Assert.Matches(@"^ATC: Wind \d+ at \d+.$", r.Say("N172SP wind check"));
        Assert.Equal("ATC: N172SP, roger, thanks for the PIREP.", r.Say("N172SP moderate turbulence"));
        Assert.Equal("ATC: N172SP, say type.", r.Say("N172SP icing"));
        Assert.Equal("ATC: N172SP, say type.", r.Say("say again N172SP"));
        Assert.Equal("ATC: N172SP, say intensity.", r.Say("rime icing N172SP"));
        Assert.Equal("ATC: N172SP, roger, thanks for the PIREP.", r.Say("light N172SP"));
        Assert.StartsWith("ATC: N172SP, ", r.Say("N172SP how are you"));
        Assert.StartsWith("ATC: N172SP, emergency calls are not currently supported", r.Say("mayday mayday mayday N172SP engine failure"));
        // Any of three wordings counts as the not-understood reply.
        Assert.Matches("^ATC: N172SP, (request not understood|I didn't get that|did not copy).$", r.Say("N172SP banana"));
    }

    [Fact]
    public void ActionButtonSpeaksTheCallForThePilotAndTheControllerAnswers()
    {
        var r = new RadioSession();
        // Submits the action by name as a button press would; the pilot's line is logged before
        // the controller's.
        r.Player.SubmitPlayerActionString("Radio Check");
        RadioSession.Run(() => r.Log.Count >= 2, 20f);
        Assert.Equal("Player: N172SP, radio check.", r.Log[0]);
        Assert.StartsWith("ATC: N172SP, ", r.Log[1]);
    }

    [Fact]
    public void ACallOnAFrequencyWithNoControllerIsDropped()
    {
        // No controller is on 130.000, so TunedControllerAI stays null.
        var r = new RadioSession(RadioSession.Parking.Replace("125.000", "130.000"));
        Assert.Null(r.Player.TunedControllerAI);
        Assert.Equal("", r.Say("N172SP radio check"));
        // Nothing is transcribed either.
        Assert.Equal("", r.Common.SpeechTranscription.Transcription);
    }

    [Fact]
    public void TheParserTakesAnActionThatPassesOnAnyKeywordBeforeTheBestFit()
    {
        var r = new RadioSession();
        // Best fit among plain actions: three small-talk phrases outscore one bird phrase.
        Assert.DoesNotContain("bird", r.Say("N172SP how are you, how's it going, what's up, we have birds"));
        r.Flags.assignedRunway = "31";
        // Holding at runway 31's threshold on the tower frequency, so a departure request applies.
        r.Sim(RadioSession.At(r.Airport("KPAO"), "31", 0, 0, "118.600"));
        // "Request Departure" passes on any of its keywords though the small talk scores higher.
        Assert.Contains("cleared for takeoff", r.Say("N172SP how are you, how's it going, what's up, ready for departure"));
    }

    [Fact]
    public void TowerHoldsADepartureWhileTheRunwayIsInUseThenClearsIt()
    {
        var r = Cleared();
        r.Flags.assignedRunway = "31";
        r.Sim(RadioSession.At(r.Airport("KPAO"), "31", 0, 0, "118.600"));
        // The airport's runway controller, used below to occupy and then free runway 31.
        AirportRunwayController runways = r.Airport("KPAO").airportInstance.RunwayController;
        // An AI aircraft made from the manager's prefab, read through reflection.
        Aircraft traffic = UnityEngine.Object.Instantiate((Aircraft)SceneBuilder.FieldValue(r.Scene.Get<TrafficAI.AIAircraftManager>(), "aiAircraftPrefab"));
        // Occupying runway 31 makes the tower hold the departure.
        runways.AddAircraftOnRunwayById("31", traffic);
        Assert.Matches("^ATC: N172SP, .*[Hh]old short of 31.$", r.Say("N172SP ready for departure"));
        r.Reply();
        Assert.True(r.Flags.isToldToHoldTaxiPosition);
        // Frees the runway; the tower then clears the player without another call.
        runways.CleanupOnAircraftRemoval(traffic);
        // Up to 10 s for the last logged line to become the takeoff clearance.
        RadioSession.Run(() => r.Log.Last().Contains("cleared for takeoff"), 10f);
        Assert.Matches("^ATC: N172SP, Palo Alto Tower, wind .*runway 31, cleared for takeoff.$", r.Log.Last());
    }
}
