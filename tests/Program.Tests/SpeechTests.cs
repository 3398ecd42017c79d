/*
 * Drives the speech features end to end in a built scene. Microphone synthesises a WAV with
 * espeak-ng or flite and hands it to the program through UNITY_MICROPHONE_WAV. Every clip the
 * program plays is read back from this instance's UNITY_AUDIO_OUT folder, where Played finds clips
 * by source name. xUnit builds a new instance for each test, so the constructor points the audio
 * output at a new folder before the test builds its scene, and Dispose clears both variables
 * afterwards. Waits are counted in simulated frames through PlayerLoop and FlyTests.RunUntil, not
 * in wall-clock time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SpeechEngine;
using UnityEngine;
using Xunit;

// Microphone test, voice call, controller speech, ATIS broadcast (speech part).
// The microphone hears a WAV spoken by espeak-ng (or flite, which pocketsphinx hears word for word);
// played clips are written to a fresh UNITY_AUDIO_OUT.
public class SpeechTests : IDisposable
{
    /// <summary>
    /// The folder is named here but not created, which is why Played checks that it exists before
    /// listing it.
    /// </summary>
    private readonly string audioOut = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs before any test body, so the scene the test builds already sees this folder.
    /// </summary>
    public SpeechTests() => Environment.SetEnvironmentVariable("UNITY_AUDIO_OUT", audioOut);

    /// <summary>
    /// Clears both variables rather than restoring earlier values; clearing UNITY_MICROPHONE_WAV is
    /// harmless when Microphone was never called.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("UNITY_AUDIO_OUT", null);
        Environment.SetEnvironmentVariable("UNITY_MICROPHONE_WAV", null);
    }

    /// <summary>Makes the microphone hear text spoken by espeak-ng, or by flite's voice rms.</summary>
    private static void Microphone(string text, string voice = "en-us+klatt3", bool flite = false)
    {
        // A new file name on each call, so one test never hears the WAV written for another.
        string wav = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N") + ".wav");
        Directory.CreateDirectory(Path.GetDirectoryName(wav));
        // espeak-ng speaks at 140 words per minute into the file. Blocking on WaitForExit makes
        // sure the WAV is complete before the variable points at it.
        using (var p = flite ? Process.Start("flite", new[] { "-voice", "rms", "-t", text, "-o", wav })
            : Process.Start("espeak-ng", new[] { "-v", voice, "-s", "140", "-w", wav, text })) p.WaitForExit();
        // Each test that uses this calls it before building its scene.
        Environment.SetEnvironmentVariable("UNITY_MICROPHONE_WAV", wav);
    }

    /// <summary>The clips played so far, by the source that played them.</summary>
    private string[] Played(string source) => Directory.Exists(audioOut) ? Directory.GetFiles(audioOut, "*-" + source + ".wav").Order().ToArray() : new string[0];

    /// <summary>
    /// Counts 2 bytes per sample at 22050 samples per second, header included. For example, a
    /// 88200-byte file gives 88200 / 2 / 22050 = 2 s.
    /// </summary>
    private static float Seconds(string wav) => new FileInfo(wav).Length / 2f / 22050f;

    /// <summary>
    /// Runs the microphone test through its UI and returns the text shown as its result. The
    /// answered flag picks which wait follows the reading.
    /// </summary>
    private static string MicTestResult(Scene scene, bool answered = true)
    {
        scene.Ui("MainInterface MicrophoneTestButton");
        scene.Ui("MicrophoneTest StartTest");
        // The countdown takes 5.5 simulated seconds before the reading starts.
        PlayerLoop.RunSeconds(5.5f); // the countdown
        var testing = scene.Asset<BoolValue>("isRunningMicTest");
        // At most 600 frames of 1/60 s, which is 10 s of reading. The loop ends early once
        // isRunningMicTest turns false.
        for (int frame = 0; frame < 600 && testing.Value; frame++) PlayerLoop.RunFrame(1f / 60f); // reading, then silence
        var test = scene.Get<UI.MicrophoneTest>();
        // In step with the clock while the worker transcribes; with no answer coming, the test's 10 s wait runs out.
        if (answered) Assert.True(FlyTests.RunUntil(() => ((GameObject)SceneBuilder.FieldValue(test, "resultFrame")).activeSelf, 15f));
        else Assert.True(FlyTests.RunUntil(() => !scene.Asset<BoolValue>("awaitingTranscription").Value, 5f));
        // Zero when answered, since the result frame is already shown. Otherwise 10.5 s lets the
        // 10 s wait lapse, with half a second to spare before the text is read.
        PlayerLoop.RunSeconds(answered ? 0f : 10.5f);
        return ((TMPro.TextMeshProUGUI)SceneBuilder.FieldValue(test, "resultText")).text;
    }

    /// <summary>
    /// Builds an ATC transmission of the text in the voice of the controller character for the
    /// given code, placed at 51.47, -0.45. It uses static intensity index 3 and the audio tone; the
    /// other arguments are passed as they stand. Tests raise it on onGenerateSpeechRequest.
    /// </summary>
    private static SpeechTransmission ControllerLine(Scene scene, string icao, string text)
    {
        var character = scene.Get<ControllerVoices.ControllerCharacterManager>().ReturnCharacterByCodePosition(icao, new WorldCoordinate(51.47, -0.45), icao);
        return new SpeechTransmission(new TextSpeakPhrase(text), SpeechTransmission.TransmissionType.ATC, character, UI.TransmissionLogType.ATC, 1,
            new WorldCoordinate(51.47, -0.45), 30, true, staticIntensityIndex: 3, useAudioTone: true);
    }

    /// <summary>
    /// True once the generator is ready and runs no speech routine, within 20 simulated seconds. It
    /// says nothing about what played, so callers then check Played or speechError.
    /// </summary>
    private static bool Spoken(Scene scene)
    {
        var generator = scene.Get<SpeechGenerator>();
        return FlyTests.RunUntil(() => generator.IsReady && !generator.IsRunningSpeechRoutine, 20f);
    }

    /// <summary>Flies from KPAO parking (the SimBrief sample's departure, which the simulator has) with the helper's input lines.</summary>
    private static Scene Flying(out StreamWriter helperInput)
    {
        // The value is discarded; only the read is wanted.
        _ = ServicesFixture.Url;
        string fifo = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N") + ".in");
        // mkfifo with mode 0600 (octal, 384 decimal) gives the owner read and write. libc returns
        // 0 on success and -1 on failure, so the assert stops the test if the pipe cannot be made.
        Assert.Equal(0, mkfifo(fifo, Convert.ToUInt32("600", 8)));
        Environment.SetEnvironmentVariable("SIM_INPUT", fifo);
        Environment.SetEnvironmentVariable("SIM_SCENERY", Path.Combine(AppContext.BaseDirectory, "Editor/StreamingAirports/GeneratedAirports"));
        StreamWriter input = null;
        // Opening a FIFO for writing blocks until a reader opens it, so the writer is opened on a
        // background thread. input stays null until the program opens SIM_INPUT.
        new System.Threading.Thread(() => input = new StreamWriter(File.OpenWrite(fifo)) { AutoFlush = true }) { IsBackground = true }.Start();
        try
        {
            // Parked on the ground with COM1 on 125.000, the frequency the voice-call test then
            // sets through the toolbar.
            Scene scene = FlyTests.Fly("latitude=37.458384 longitude=-122.108459 altitude=7 heading=233 com1=125.000 on_ground=1 groundaltitude=7");
            Assert.True(FlyTests.Ready(scene));
            Assert.True(FlyTests.RunUntil(() => scene.Asset<AirportData>().ReturnHasAirportLoaded("KPAO"), 10f));
            // Assigned only when the asserts pass; the finally clears SIM_INPUT in either case.
            helperInput = input;
            return scene;
        }
        finally { Environment.SetEnvironmentVariable("SIM_INPUT", null); }
    }

    /// <summary>
    /// P/Invoke of libc's mkfifo; mode carries the POSIX permission bits.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc")] private static extern int mkfifo(string path, uint mode);

    [Fact]
    public void VoiceCallIsRecordedTranscribedAndAnsweredInTheControllersVoice()
    {
        // Uses the klatt voice here, not the default klatt3.
        Microphone("radio check, november one seven two sierra papa", "en-us+klatt");
        Scene scene = Flying(out StreamWriter helper);
        scene.Ui("ToolbarServer SetFrequency 125.0");
        // The helper line presses push-to-talk; the assert waits until pushToTalkDown follows it.
        helper.WriteLine("MicState on");
        Assert.True(FlyTests.RunUntil(() => scene.Asset<BoolValue>("pushToTalkDown").Value, 5f));
        // Four simulated seconds of recording pass before the release.
        PlayerLoop.RunSeconds(4f);
        helper.WriteLine("MicState off");
        var transcription = scene.Asset<SpeechTranscription>();
        Assert.True(FlyTests.RunUntil(() => transcription.TranscriptionReady, 10f));
        Assert.StartsWith("radio shack november", transcription.Transcription); // the radio check, as heard
        Assert.True(FlyTests.RunUntil(() => Played("playbackSource").Length > 0, 20f));
        // The log shows the reply went through the speech proxy with an en-US premium voice; the
        // rest of the voice name is left open.
        Assert.Contains("speech proxy: voice premium-en-US-", ServicesFixture.Log);
    }

    [Fact]
    public void AtisOfTheLoadedAirportIsSpokenAndLoopedOverStatic()
    {
        Scene scene = Flying(out _);
        // Tuning 135.275 makes the tuned controller's ATIS engine start playing.
        scene.Ui("ToolbarServer SetFrequency 135.275");
        var atis = scene.Asset<PlayerData>().playerAircraft.TunedControllerAI.AtisSpeechEngine;
        Assert.True(FlyTests.RunUntil(() => atis.IsPlayingAtis, 20f));
        Assert.StartsWith("Palo Alto Airport information", scene.Asset<AirportData>().ReturnAirportByIcao("KPAO").atis);
        // Reads the private staticSource field to see that static plays under the broadcast.
        Assert.True(((AudioSource)SceneBuilder.FieldValue(atis, "staticSource")).isPlaying);
        PlayerLoop.RunSeconds(25f); // to the end of the broadcast (tuned in at a random point), 3 s of static, and again
        // A second clip shows the broadcast started again after its first run.
        Assert.True(Played("atisSource").Length >= 2);
    }

    [Fact]
    public void SecondRadioOnAnAutomatedAtisPlaysTheSynthesizersBroadcast()
    {
        Scene scene = Flying(out _);
        // Marks KPAO as an automated ATIS airport before the second radio is tuned.
        scene.Asset<AutomatedAtisAirportsData>().AutomatedAtisAirports.Add("KPAO");
        string state = Environment.GetEnvironmentVariable("SIM_STATE");
        // Appends com2=135.275 to the state file named by SIM_STATE, which tunes the second radio.
        File.WriteAllText(state, File.ReadAllText(state) + " com2=135.275");
        Assert.True(FlyTests.RunUntil(() => Played("atisSource").Length > 0, 20f));
        Assert.True(File.Exists(Constants.generatedWavPath)); // generateATIS.exe's file
        // No playbackSource clip, so nothing was spoken through the controller-voice path.
        Assert.Empty(Played("playbackSource"));
    }

    [Fact]
    public void MicrophoneTestTranscribesTheReadingAndGradesIt()
    {
        Microphone("united two five three, turn left heading zero six zero. contact departure one two five point two", flite: true);
        _ = ServicesFixture.Url;
        Scene scene = TestScene.Build();
        string result = MicTestResult(scene);
        // Numbers appear as digits, and the string ends with a trailing space, exactly as stored.
        Assert.Equal("united 253 turn left heading 060 contact departure 125.2 ", scene.Asset<SpeechTranscription>().Transcription);
        Assert.StartsWith("Perfect accuracy!", result);
        Assert.Single(Played("micOnSfx"));
    }

    [Fact]
    public void ControllerLineIsSpokenByThePremiumProxyInTheVoiceOfItsRegionWithRadioEffects()
    {
        _ = ServicesFixture.Url;
        Scene scene = TestScene.Build();
        // Premium speech needs remaining units, and 50000 lets the premium path run.
        scene.Asset<SessionInformationAsset>().SetUnitsRemaining(50000);
        PlayerLoop.RunSeconds(0.5f);
        scene.Asset<SpeechTransmissionEvent>("onGenerateSpeechRequest").Invoke(ControllerLine(scene, "EGLL", "Speedbird 12, cleared for takeoff runway 27 left"));
        Assert.True(Spoken(scene));
        Assert.Contains("speech proxy: voice premium-en-GB-", ServicesFixture.Log);
        // Single also fails if more than one playbackSource clip was written; the one written must
        // be longer than 2 s.
        Assert.True(Seconds(Played("playbackSource").Single()) > 2f);
        Assert.Single(Played("staticSource"));
        Assert.Single(Played("toneSource"));
        Assert.Single(Played("chatterBucket"));
        var mixer = (UnityEngine.Audio.AudioMixer)SceneBuilder.FieldValue(scene.Get<AudioManager>(), "masterMixer");
        Assert.Equal("Standard1", mixer.current.name); // the line's snapshot index
        Assert.True(mixer.GetFloat("Volume", out float db) && db == 1f); // the saved voice volume, full
    }

    [Fact]
    public void AnUnreachableSpeechProxyLeavesTheGeneratorReadyForTheNextLine()
    {
        string services = ServicesFixture.Url;
        // Afterwards the variable is set back to the ServicesFixture.Url value, not cleared.
        Environment.SetEnvironmentVariable("UNITY_WEB_REDIRECT", "http://127.0.0.1:9"); // nothing listens there
        try
        {
            Scene scene = TestScene.Build();
            scene.Asset<SessionInformationAsset>().SetUnitsRemaining(50000);
            PlayerLoop.RunSeconds(0.5f);
            scene.Asset<SpeechTransmissionEvent>("onGenerateSpeechRequest").Invoke(ControllerLine(scene, "EGLL", "Speedbird 12, cleared for takeoff runway 27 left"));
            Assert.True(Spoken(scene));
            // The generator flags the failed request through speechError while still ending ready.
            Assert.True(scene.Asset<BoolValue>("speechError").Value);
            Assert.Empty(Played("playbackSource"));
        }
        finally { Environment.SetEnvironmentVariable("UNITY_WEB_REDIRECT", services); }
    }

    [Fact]
    public void WithNoPremiumTimeLeftTheBasicEngineSpeaks()
    {
        Scene scene = TestScene.Build();
        PlayerLoop.RunSeconds(0.5f);
        // No units are set, yet the saved quality stays Premium; the basic engine speaks because
        // no premium time is left.
        Assert.Equal(SpeechGenerator.SpeechVoiceQuality.Premium, scene.Asset<VoiceQualityValue>("controllerVoiceQuality").speechVoiceQuality);
        scene.Asset<SpeechTransmissionEvent>("onGenerateSpeechRequest").Invoke(ControllerLine(scene, "KSFO", "November 1 2 3, radio check, loud and clear"));
        Assert.True(Spoken(scene));
        // SpeechEngineBasic.exe wrote speech.wav; the engine plays it, then the generator plays it again.
        Assert.True(File.Exists(Constants.generatedSpeechPath));
        Assert.Equal(2, Played("playbackSource").Length);
        // Both plays are longer than a second each.
        Assert.All(Played("playbackSource"), wav => Assert.True(Seconds(wav) > 1f));
    }

    [Fact]
    public void WithoutAMicrophoneTheTestDoesNotStart()
    {
        // No Microphone call is made, so UNITY_MICROPHONE_WAV is unset here.
        Scene scene = TestScene.Build();
        scene.Ui("MainInterface MicrophoneTestButton");
        scene.Ui("MicrophoneTest StartTest");
        var modal = (Michsky.MUIP.ModalWindowManager)SceneBuilder.FieldValue(scene.Get<UI.MainInterfaceErrorHandler>(), "fatalErrorModal");
        Assert.StartsWith("No microphone has been selected!", modal.windowDescription.text);
        // The test never started, as well as showing the error.
        Assert.False(scene.Asset<BoolValue>("isRunningMicTest").Value);
    }

    [Fact]
    public void APressShorterThanAQuarterSecondIsDropped()
    {
        Microphone("radio check");
        Scene scene = TestScene.Build();
        scene.Ui("MainInterface MicrophoneTestButton");
        scene.Ui("MicrophoneTest StartTest"); // the test's countdown runs: the microphone may record
        var pushToTalk = scene.Asset<BoolEvent>("onPushToTalk");
        pushToTalk.Invoke(true);
        // 0.2 s of press, under the quarter-second limit.
        PlayerLoop.RunSeconds(0.2f);
        pushToTalk.Invoke(false);
        // Half a second more, so anything the release had started would show.
        PlayerLoop.RunSeconds(0.5f);
        // Nothing awaits a transcription, nothing is flagged as no audio, and no capture file was
        // written: the short press left no trace.
        Assert.False(scene.Asset<BoolValue>("awaitingTranscription").Value);
        Assert.False(scene.Get<SpeechRecognitionEngine>().NoAudioDetected);
        Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "SpeechCapture.wav")));
    }

    [Fact]
    public void AFailedTranscriptionRequestPostsNothing()
    {
        Microphone("united two fifty three. turn left heading zero six zero. contact departure one twenty five point two");
        string services = ServicesFixture.Url;
        Environment.SetEnvironmentVariable("UNITY_WEB_REDIRECT", "http://127.0.0.1:9"); // nothing listens there
        try
        {
            Scene scene = TestScene.Build();
            // With answered false no result frame is expected, so MicTestResult waits out the
            // test's own timeout.
            Assert.StartsWith("No audio was detected", MicTestResult(scene, false));
            // The capture is still written; only the request fails.
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "SpeechCapture.wav")));
            Assert.False(scene.Asset<BoolValue>("awaitingTranscription").Value);
            // The transcription stays empty, so nothing was posted from the failed request.
            Assert.Equal("", scene.Asset<SpeechTranscription>().Transcription);
        }
        finally { Environment.SetEnvironmentVariable("UNITY_WEB_REDIRECT", services); }
    }
}
