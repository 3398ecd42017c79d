/*
 * Turns SpeechTransmission requests into spoken radio audio. InvokeSpeechAudio cancels any running
 * request and starts a coroutine. That coroutine rewrites the text, picks a voice quality and
 * engine, converts the text to an audio file, loads it back as a clip and plays it between two
 * clicks. The IsPlaying setter switches the static, chatter, tone and per-aircraft engine-noise
 * layers together and mirrors playback into a shared flag. IsReady, IsPlaying and the awaiting
 * flag tell other code when the next request may go. Characters sent through non-basic engines are
 * added to a shared counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AICommunicationSystem;
using UI;
using UnityEngine;
using UnityEngine.Networking;

namespace SpeechEngine
{
    public class SpeechGenerator : MonoBehaviour
    {
        /// <summary>
        /// When set, the component does not subscribe to the request and stop events, does not
        /// delete the speech file on destroy, and leaves the shared speechPlaying and
        /// awaitingSpeech flags alone except when a generation fails.
        /// </summary>
        [SerializeField]
        private bool isProxy; 
        
        public enum SpeechVoiceQuality {Off,Basic,Standard,Premium}

        [Space, SerializeField] private AudioSource playbackSource;
        [SerializeField] private AudioSource staticSource;
        [SerializeField] private AudioSource toneSource;
        [Space, SerializeField] private List<AudioClip> staticClips = new List<AudioClip>();

        [Space, SerializeField] private AudioSource sfx_clickStart;
        [SerializeField] private AudioSource sfx_clickEnd;

        [Space, SerializeField] private AudioBucket chatterBucket;
        [SerializeField] private AudioBucket lightPropBucket;
        [SerializeField] private AudioBucket turboPropBucket;
        [SerializeField] private AudioBucket jetBucket;

        /// <summary>
        /// Keeps the background source handed to each traffic aircraft, so later calls from that
        /// aircraft reuse the same engine noise. This class only ever adds entries.
        /// </summary>
        private Dictionary<Aircraft, AudioSource> backgroundSourceByAircraft = new Dictionary<Aircraft, AudioSource>();

        [Space, SerializeField] private SpeechTransmissionEvent onGenerateSpeechRequest;

        [SerializeField] private SessionInformationAsset sessionAsset;

        public bool IsPlaying
        {
            get { return isPlaying;}
            // Each audio layer below is started when value is true and the layer is idle, and
            // stopped in every other case.
            set
            {
                isPlaying = value;
                if (!isProxy)
                {
                    speechPlaying.SetValue(value);
                }

                if (value && staticSource.isPlaying == false)
                {
                    staticSource.Play();
                }
                else
                {
                    staticSource.Stop();
                }

                // Background chatter is used only for ATC transmissions, and the request's
                // backgroundChatterIndex selects the bucket source.
                var isAtcTransmission = currentTransmission != null && currentTransmission.transmissionType == SpeechTransmission.TransmissionType.ATC;
                if (value && isAtcTransmission && chatterBucket.IsPlaying == false)
                {
                    chatterBucket.Play(currentTransmission.backgroundChatterIndex);

                }
                else
                {
                    chatterBucket.Stop();
                }

                if (value && toneSource.isPlaying == false)
                {
                    toneSource.Play();
                }
                else
                {
                    toneSource.Stop();
                }

                // Engine noise applies only to traffic transmissions that name a target aircraft.
                if (currentTransmission == null)
                    return;

                if (currentTransmission.transmissionType != SpeechTransmission.TransmissionType.Traffic)
                    return;
                
                if (currentTransmission.targetAircraft == null)
                    return;

                    var targetAircraft = currentTransmission.targetAircraft;
                // A known aircraft reuses its stored source, which plays only while the aircraft
                // is airborne and is stopped otherwise.
                if (backgroundSourceByAircraft.ContainsKey(currentTransmission?.targetAircraft))
                {
                    var source = backgroundSourceByAircraft[currentTransmission.targetAircraft];
                    if (value && source.isPlaying == false  && !targetAircraft.AircraftData.IsOnGround)
                    {
                        source.Play();
                    }
                    else
                    {
                        source.Stop();
                    }
                }
                else
                {
                    // On the first airborne call, a random source from the bucket matching the
                    // aircraft's background type is stored and played. A type not listed in the
                    // switch leaves source null, so nothing is stored or played.
                    if (value && !targetAircraft.AircraftData.IsOnGround)
                    {
                        var bgType = currentTransmission?.targetAircraft?.ReturnBackgroundSfxType() ?? default;
                        AudioSource source = null;
                        switch (bgType)
                        {
                            case Aircraft.AircraftBackgroundType.LightProp:
                                source = lightPropBucket.ReturnRandomSource();
                                backgroundSourceByAircraft.Add(currentTransmission.targetAircraft, source);
                                break;
                            case Aircraft.AircraftBackgroundType.TurboProp:
                                source = turboPropBucket.ReturnRandomSource();
                                backgroundSourceByAircraft.Add(currentTransmission.targetAircraft, source);
                                break;
                            case Aircraft.AircraftBackgroundType.Jet:
                                source = jetBucket.ReturnRandomSource();
                                backgroundSourceByAircraft.Add(currentTransmission.targetAircraft, source);
                            break;
                        }

                        if (source)
                        {
                            source.Play();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts true and is cleared when a request begins. It is set again when playback ends, on
        /// failure, after the Off simulation, or when only a file is written.
        /// </summary>
        public bool IsReady { get; private set; } = true;

        public bool IsReadyAndNotPlaying => IsReady && !IsPlaying;

        public bool IsRunningSpeechRoutine { get; private set; }

        public SpeechTransmission CurrentSpeechRequest { get; private set; }

        private SpeechEnginePremium enginePremium = new SpeechEnginePremium();
        private SpeechEngineBasic engineBasic = new SpeechEngineBasic();
        /// <summary>
        /// Static, so it is shared by every generator. Once any instance has initialised its basic
        /// engine, the switch in GenerateSpeechFileAsync stops re-initialising. Start still
        /// initialises each instance.
        /// </summary>
        private static bool edgeInitialized;

        [Space, SerializeField] private CommonData commonData;
        [SerializeField] private VoiceQualityValue controllerVoiceQuality;
        [SerializeField] private VoiceQualityValue trafficVoiceQuality;

        [SerializeField] private BoolValue voicesEnabledSetting;
        [SerializeField] private BoolValue speechPlaying;
        [SerializeField] private BoolValue awaitingSpeech;
        [SerializeField] private BoolValue speechError;
        [SerializeField] private BoolValue lockSpeechFile;

        [SerializeField] private IntEvent onSetSnapshotIndex;
        
        [SerializeField] private IntValue characterCounter;

        [SerializeField] private List<ControllerVoices.ControllerCharacter> testCharacters =
            new List<ControllerVoices.ControllerCharacter>();

        /// <summary>
        /// Captured in Start from the inspector volume; a request with useAudioTone restores the
        /// tone to this level, and any other request mutes it.
        /// </summary>
        private float toneMaxVolume;

        [SerializeField] private BoolValue radioDegredationSetting;
        [SerializeField] private VoidEvent onSetHeadsetSnapshot;
        [SerializeField] private PlayerData playerData;
        [SerializeField] private VoidEvent onStopAllSpeechAndReset;
        /// <summary>
        /// True from just before engine conversion until conversion ends without error. It lets a
        /// cancelling call release lockSpeechFile.
        /// </summary>
        private bool myFileLocked;
        private SpeechTransmission currentTransmission;
        private bool isPlaying;
        private Coroutine speechRoutine;

        private void OnEnable()
        {
            if (isProxy)
                return;
            onGenerateSpeechRequest.OnEvent += InvokeSpeechAudio;
            onStopAllSpeechAndReset.OnEvent += StopSpeechAudio;
        }

        private void OnDisable()
        {
            if (isProxy)
                return;
            
            onGenerateSpeechRequest.OnEvent -= InvokeSpeechAudio;
            onStopAllSpeechAndReset.OnEvent -= StopSpeechAudio;
        }

        void Start()
        {
            InitializeSpeechEngineBasic();
            characterCount = 0;

            toneMaxVolume = toneSource.volume;
        }

        /// <summary>
        /// Only a non-proxy running in the editor deletes the shared generated speech file.
        /// </summary>
        private void OnDestroy()
        {
            if (isProxy)
                return;

            if (!Application.isEditor)
                return;

            File.Delete(Constants.generatedSpeechPath);
        }

        [Space, SerializeField] private LogEvent onLogCommunication;
        [SerializeField] private ErrorEvent onDisplayError;

        bool isLoading;

        void CopyPlayerWorldCoord()
        {
            worldCoord = playerData.PlayerWorldCoord;
        }

        [Multiline(3), SerializeField] string testString;
        [SerializeField] ControllerVoices.ControllerCharacter character;
        [Range(0, 6), SerializeField] int staticIndex;
        [Range(0, 4), SerializeField] int snapshotIndex;
        [SerializeField] bool useAudioTone;
        [SerializeField] SpeechTransmission.TransmissionType transmissionType;
        [SerializeField] WorldCoordinate worldCoord;
        [SerializeField] float radioStrengthMiles;

        /// <summary>
        /// Builds a request from the inspector test fields and sends it down the normal path.
        /// </summary>
        void TestAudio()
        {
          
            var speech = new SpeechTransmission(new TextSpeakPhrase(testString), transmissionType, character, TransmissionLogType.Player, snapshotIndex,worldCoord,radioStrengthMiles, true);
            speech.staticIntensityIndex = staticIndex;
            speech.useAudioTone = useAudioTone;
            InvokeSpeechAudio(speech);
        }

        void TestAllAudios()
        {
            StartCoroutine(TestAllAudiosAsync());
        }

        /// <summary>
        /// Speaks the test string with each test character that has a basic voice, two seconds
        /// apart. Each new call cancels one that is still running.
        /// </summary>
        IEnumerator TestAllAudiosAsync()
        {
            for (int i = 0; i < testCharacters.Count; i++)
            {
                var characterPhrase = new TextSpeakPhrase(testString);
                var testCharacter = testCharacters[i];
                if (testCharacter.HasBasic)
                {
                    var speech = new SpeechTransmission(characterPhrase, transmissionType, testCharacter, TransmissionLogType.Player, snapshotIndex,worldCoord,radioStrengthMiles, true);
                    speech.staticIntensityIndex = staticIndex;
                    speech.useAudioTone = useAudioTone;
                    
                    InvokeSpeechAudio(speech);
                    yield return new WaitForSeconds(2);
                }
            }
        }

        public void InvokeSpeechAudio(SpeechTransmission speechRequest)
        {
            // With voices disabled, the transcript is still logged when requested, but no audio is
            // made and no flags change.
            if (voicesEnabledSetting.Value == false)
            {
                if (speechRequest.postAsTranscription)
                {
                    LogCommunication(speechRequest);
                }

                return;
            }
            
            // An empty output path means generate to the default path and play. A given path means
            // the file is only written there.
            bool playSpeech = string.IsNullOrEmpty(speechRequest.outputFileToPath);
            if (IsRunningSpeechRoutine && speechRoutine != null)
            {
                // Stops the earlier request's coroutine before the new one starts, and frees the
                // file lock and playback it may hold.
                StopCoroutine(speechRoutine);
                playbackSource.Stop();
                if (myFileLocked) lockSpeechFile.SetValue(false);
            }
            speechRoutine = StartCoroutine(InvokeSpeechAudioAsync(speechRequest, playSpeech, speechRequest.outputFileToPath));
        }

        /// <summary>
        /// Marks the generator busy for the whole request. Setting IsPlaying to false also runs the
        /// setter, which stops any layer left running.
        /// </summary>
        public IEnumerator InvokeSpeechAudioAsync(SpeechTransmission speechRequest, bool playSpeech = true, string overrideAudioPath = "")
        {
            IsRunningSpeechRoutine = true;
            CurrentSpeechRequest = speechRequest;
            IsReady = false;
            IsPlaying = false;

            string audioPath = string.IsNullOrEmpty(overrideAudioPath) ? Constants.generatedSpeechPath : overrideAudioPath;

            yield return GenerateSpeechFileAsync(speechRequest, playSpeech, audioPath);
            CurrentSpeechRequest = null;
            IsRunningSpeechRoutine = false;
        }

        int characterCount;
        int aiCharacterCount;

       private IEnumerator GenerateSpeechFileAsync(SpeechTransmission speechRequest,
            bool playFileOnCreation, string audioPath)
        {
            // Empty speak text ends the request at once, with no logging or audio.
            if (string.IsNullOrEmpty(speechRequest.textSpeakPhrase.speak))
                yield break;

            // Set before any playback, so the IsPlaying setter can choose chatter and engine noise
            // for this request.
            currentTransmission = speechRequest;

            string inputSpeech = speechRequest.textSpeakPhrase.speak;
            var character = speechRequest.character;

            bool isPlayerRequest = speechRequest.transmissionType == SpeechTransmission.TransmissionType.Player;

            SpeechEngine useEngine;

            // A static index of zero mutes the static layer. Any other value must be a valid index
            // into staticClips.
            if (speechRequest.staticIntensityIndex != 0)
            {
                var playerWorldCoord = playerData.PlayerWorldCoord;
                var transmitterWorldCoord = speechRequest.worldCoord;
                if (radioDegredationSetting.Value)
                {
                    
               
                    // Static grows louder with distance up to the radio range. Example: with a
                    // 50-mile range, a transmitter 20 miles away gives min(20, 50) / 50 = 0.4, and
                    // any distance of 50 miles or more gives 1.
                    float volume = Mathf.Clamp01(Mathf.Min(TransformUtilities.WorldCoordDistanceMilesFloat(playerWorldCoord,transmitterWorldCoord),speechRequest.radioStrengthMiles) / speechRequest.radioStrengthMiles);
                    staticSource.volume = volume;
                }
                else
                {
                    staticSource.volume = 0;
                }
                
                staticSource.clip = staticClips[speechRequest.staticIntensityIndex];
            }
            else
            {
                staticSource.volume = 0;
            }

            toneSource.volume =
                speechRequest.useAudioTone
                ? toneMaxVolume
                : 0;
            
            SpeechVoiceQuality useQuality;
   
            // Traffic calls use the traffic quality setting, and every other type uses the
            // controller setting.
            useQuality = (speechRequest.transmissionType == SpeechTransmission.TransmissionType.Traffic)
                ? trafficVoiceQuality.speechVoiceQuality
                : controllerVoiceQuality.speechVoiceQuality;

            // When the session has no time left, any enabled quality drops to Basic, while Off
            // stays Off.
            if (useQuality != SpeechVoiceQuality.Off && sessionAsset.HasNoTimeRemaining)
            {
                useQuality = SpeechVoiceQuality.Basic;
            }
            
            // The text is rewritten in this order: numbers, full nouns, punctuation, names,
            // abbreviations, then lowercase. The final string is what the engine speaks and what
            // is counted later.
            inputSpeech = WordConverter.ConvertNumericsToWords(inputSpeech, speechRequest.speaksTree);
            inputSpeech = WordConverter.ConvertFullStringNouns(inputSpeech, commonData);
            inputSpeech = WordConverter.RemovePunctuationAnomalies(inputSpeech);
            inputSpeech = WordConverter.RemoveNameAnomalies(inputSpeech);
            inputSpeech = WordConverter.ConvertAbbreviationsToPhonetic(inputSpeech);
            inputSpeech = inputSpeech.ToLower();

            // Quality steps down for missing voices. Premium without a premium voice becomes
            // Standard, and Standard without a basic voice becomes Basic, so Premium with neither
            // voice ends as Basic.
            if (useQuality == SpeechVoiceQuality.Premium && !character.HasPremium)
            {
                useQuality = SpeechVoiceQuality.Standard;
            }

            if (useQuality == SpeechVoiceQuality.Standard && !character.HasBasic)
            {
                useQuality = SpeechVoiceQuality.Basic;
            }

            // Standard has no case of its own and falls to default, which uses the basic engine.
            switch (useQuality)
            {
                // Off fakes a one-second transmission with no speech. Because the IsPlaying setter
                // runs, static and tone still sound.
                case SpeechVoiceQuality.Off:

                    if (speechRequest.postAsTranscription)
                    {
                        LogCommunication(speechRequest);
                    }

                    if (isProxy == false)
                    {
                        awaitingSpeech.SetValue(true);
                    }

                    IsPlaying = true;
                    IsReady = false;
                    yield return new WaitForSeconds(1);
                    IsPlaying = false;
                    IsReady = true;
                    if (isProxy == false)
                    {
                        awaitingSpeech.SetValue(false);
                    }
                    currentTransmission = null;
                    yield break;
                case SpeechVoiceQuality.Basic:
                    if (edgeInitialized == false)
                    {
                        InitializeSpeechEngineBasic();
                    }

                    useEngine = engineBasic;
                    break;
                case SpeechVoiceQuality.Premium:
                    useEngine = enginePremium;
                    break;
                default:
                    if (edgeInitialized == false)
                    {
                        InitializeSpeechEngineBasic();
                    }

                    useEngine = engineBasic;
                    break;
            }
            
            if (isProxy == false)
            {
                awaitingSpeech.SetValue(true);
            }
            
            useEngine.SelectVoice(character,commonData);
            // Set before the engine call, so a cancellation during conversion can release
            // lockSpeechFile.
            myFileLocked = true;
            yield return useEngine.ConvertTextToSpeechAsync(inputSpeech, audioPath, onDisplayError,speechError,lockSpeechFile);
            
            if (speechError.Value == false)
            {
                myFileLocked = false;
            }

            // The transcript is logged after generation whether or not it failed.
            if (speechRequest.postAsTranscription)
            {
                LogCommunication(speechRequest);
            }

            // On error the locks and the awaiting flag are cleared even for a proxy, the generator
            // is ready again, and nothing is loaded or played.
            if (speechError.Value)
            {
                lockSpeechFile.SetValue(false);
                awaitingSpeech.SetValue(false);
                currentTransmission = null;
                IsReady = true;
                yield break;
            }

            // LoadAudioClip sets isLoading before its first await and then returns. PlayAudioClip
            // waits on that flag rather than on this call.
            LoadAudioClip(audioPath);
            if (isProxy == false)
            {
                awaitingSpeech.SetValue(false);
            }

            // Player requests switch to the headset snapshot. Other requests use their own
            // snapshot index, and only a non-proxy applies it.
            if (isPlayerRequest)
            {
                onSetHeadsetSnapshot.Invoke(); 
            }
            else
            {
                if (isProxy == false)
                {
                    onSetSnapshotIndex.Invoke(speechRequest.snapshotIndex);
                }
            }

            if (isPlayerRequest)
            {
                EventLogger.Log($"Voice Key: {character.name}, Snapshot: {speechRequest.snapshotIndex}");
            }

            if (playFileOnCreation)
            {
                yield return PlayAudioClip();
            }
            else
            {
                // When only a file is written, the generator reports ready at once, even though
                // the clip may still be loading.
                IsReady = true;
            }

            // Only Basic skips counting, so Standard and Premium both add to the totals.
            if (useQuality == SpeechVoiceQuality.Basic) //basic quality does not charge from budget
            {
                yield break;
            }

            if (isPlayerRequest)
            {
                // Player and AI totals are kept per instance, and the shared counter gets both.
                // Example: a 12-character final phrase adds 12.
                characterCount += inputSpeech.Length;
                EventLogger.Log($"Total characters sent to Service: {characterCount}", true);
            }
            else
            {
                aiCharacterCount += inputSpeech.Length;
                EventLogger.Log($"Total AI characters sent to Service: {aiCharacterCount}",false);
            }

            characterCounter.SetValue(characterCounter.Value + inputSpeech.Length);
            currentTransmission = null;
        }

        public void StopSpeechAudio()
        {
            // Because && binds before ||, the lock is released when a proxy holds it or when the
            // last generation failed. The code then cancels every coroutine and resets the flags,
            // and the IsPlaying setter silences the layers.
            if (isProxy && myFileLocked || speechError.Value)
            {
                commonData.LockSpeechFile.SetValue(false);
            }

            StopAllCoroutines();
            playbackSource.Stop();
            IsPlaying = false;
            IsReady = true;
            IsRunningSpeechRoutine = false;
            CurrentSpeechRequest = null;
        }

        private void LogCommunication(SpeechTransmission speechRequest)
        {
            // A log entry counts as the player's only when both aircraft references are set and
            // are the same.
            bool isPlayerTransmission =
                speechRequest.targetAircraft != null &&
                commonData.PlayerData.playerAircraft != null &&
                commonData.PlayerData.playerAircraft == speechRequest.targetAircraft;

            onLogCommunication.Invoke(speechRequest.textSpeakPhrase.text, speechRequest.logType,isPlayerTransmission);
        }

        /// <summary>
        /// Waits for LoadAudioClip to finish, then gives up if loading failed or left no clip.
        /// Otherwise it plays the clip between the start and end clicks.
        /// </summary>
        private IEnumerator PlayAudioClip()
        {
            IsPlaying = false;
            while (isLoading)
                yield return null;

            if (speechError.Value || playbackSource.clip == null)
            {
                IsReady = true;
                yield break;
            }

            IsPlaying = true;
            sfx_clickStart.Play();
            playbackSource.Play();
            // Waits the clip length.
            yield return new WaitForSeconds(playbackSource.clip.length);
            sfx_clickEnd.Play();
            IsPlaying = false;
            IsReady = true;
        }

        /// <summary>
        /// Reads the file back through a web request as MPEG, polling every 5 ms. On failure it
        /// raises the error flag and message instead of setting a clip, so PlayAudioClip skips
        /// playback.
        /// </summary>
        async void LoadAudioClip(string audioPath)
        {
            
            using (var www = UnityWebRequestMultimedia.GetAudioClip(audioPath, AudioType.MPEG))
            {
                isLoading = true;
                www.SendWebRequest();

                while (!www.isDone)
                {
                    await Task.Delay(5);
                }

                if (www.result != UnityWebRequest.Result.Success)
                {
                    EventLogger.LogError(www.error ?? "");
                    speechError.SetValue(true);
                    onDisplayError.Invoke("An error occurred contacting the speech service. TorriLio may not work as expected.", false, false);
                }
                else
                {
                    playbackSource.clip = DownloadHandlerAudioClip.GetContent(www);
                }
            }

            isLoading = false;
        }

        private void InitializeSpeechEngineBasic()
        {
            // Binds the basic engine to the playback source and sets the shared static flag.
            engineBasic.InitializeBasicTTS(playbackSource);
            edgeInitialized = true;
        }
    }
}
