/*
 * Records push-to-talk speech from the selected microphone and sends it away for transcription. A
 * press starts a looping microphone clip played through an AudioSource, and Update measures that
 * source's loudness to note whether speech was heard. A release ends the recording, trims silence
 * and posts the WAV bytes to a web service. The first transcript field of the reply is cleaned
 * through the conversion table, split into words and passed to SpeechTranscription. Start and stop
 * do nothing unless a mic test is running or the player is tuned to a non-Unicom controller.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Networking;
using UnityEngine.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using AICommunicationSystem;

namespace SpeechEngine
{
    public class SpeechRecognitionEngine : Singleton<SpeechRecognitionEngine>
    {
        /// <summary>
        /// Latches true once loudness passes the threshold during a hold, and is reset at each
        /// start.
        /// </summary>
        public bool MicHasDetectedInput { get; private set; }

        /// <summary>
        /// True only while the latest measured frame is above the threshold.
        /// </summary>
        public bool MicDetectsInput { get; private set; }

        /// <summary>
        /// Set when a release finds no usable audio, and reset at each start.
        /// </summary>
        public bool NoAudioDetected { get; private set; }

        private readonly string fileName = "SpeechCapture.wav";
        [SerializeField] private SpeechConversionTable transcriptionErrorConverter;

        [SerializeField] private SpeechTranscription speechTranscription;

        [SerializeField] private VoidEvent onDisableMicrophone;

        [SerializeField] private BoolEvent onPushToTalk;

        [SerializeField] private AudioSource micRecognition;
        [SerializeField] private StringValue micInputSelection;
        [SerializeField] private CommonData commonData;
        [SerializeField] private BoolValue isRunningMicTest;
        [SerializeField] private BoolValue awaitingTranscription;
        [SerializeField] private BoolValue micDisabledState;
        [SerializeField] private VoiceQualityValue voiceQuality;

        private bool isListening;

        private float[] clipSampleData = new float[1024];
        private bool processMicHasInput;
        /// <summary>
        /// Captures the first "transcript" string value without being greedy, so it ends at the
        /// next double quote.
        /// </summary>
        private readonly Regex regex = new Regex(@"""transcript"":""(.*?)""");

        private readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CustomNamingStrategy()
            },
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Culture = CultureInfo.InvariantCulture
        };

        private AudioClip audioClip;
        private float startTime;
        /// <summary>
        /// Holds shorter than this, in seconds, are dropped without a transcription.
        /// </summary>
        private const float minTime = 0.25f;

        public void StartProcessingMicHasInput()
        {
            processMicHasInput = true;
        }

        public void StartListening()
        {
            if (!IsSpeakStateValid())
                return;

            NoAudioDetected = false;
            MicHasDetectedInput = false;
            processMicHasInput = true;

            string selectedDevice = ReturnSelectedMicrophone();
            if (string.IsNullOrEmpty(selectedDevice))
            {
                return;
            }

            // Records into a looping 100-second clip at 44.1 kHz, so a longer hold wraps over
            // earlier audio.
            audioClip = Microphone.Start(selectedDevice, true, 100, 44100);

            if (processMicHasInput)
            {
                micRecognition.clip = audioClip;

                // Keeps calling Play within this frame until the device reports a position past
                // zero, so playback, and with it loudness sampling, starts only once recording has
                // begun.
                while (Microphone.GetPosition(selectedDevice) <= 0)
                {
                    micRecognition.Play();
                }
            }

            startTime = Time.time;
        }

        public void StopListeningAndProcessData()
        {
            if (!IsSpeakStateValid())
                return;

            // Stops loudness sampling before the device is ended.
            processMicHasInput = false;

            string selectedDevice = ReturnSelectedMicrophone();
            if (string.IsNullOrEmpty(selectedDevice))
            {
                return;
            }

            Microphone.End(selectedDevice);

            // Example: a release 0.2 s after the press ends the microphone and returns without
            // setting NoAudioDetected or sending anything.
            if (Time.time - startTime < minTime) //get the minimum amount of time
            {
                return;
            }

            if (audioClip == null)
            {
                NoAudioDetected = true;
                return;
            }

            audioClip = SaveWav.TrimSilence(audioClip, 0.0001f);
            // A null result from trimming counts as no audio.
            if (audioClip == null)
            {
                NoAudioDetected = true;
                return;
            }

            // Audio that survives trimming is still rejected if Update never heard loudness above
            // the threshold during the hold.
            if (!MicHasDetectedInput)
            {
                NoAudioDetected = true;
                return;
            }

            // Stays true until the transcription coroutine reaches one of its end paths.
            awaitingTranscription.SetValue(true);

            byte[] audioData = SaveWav.Save(fileName, audioClip);

            TranscribeAudioSpeechToText(audioData);
        }

        private void StopListening()
        {
            string selectedDevice = ReturnSelectedMicrophone();
            if (string.IsNullOrEmpty(selectedDevice))
            {
                return;
            }

            Microphone.End(selectedDevice);
        }

        /// <summary>
        /// Returns the stored device name only while it is still in Microphone.devices. An empty
        /// string makes callers stop.
        /// </summary>
        private string ReturnSelectedMicrophone()
        {
            if (string.IsNullOrEmpty(micInputSelection.Value))
            {
                return string.Empty;
            }
            
            foreach (var device in Microphone.devices)
            {
                if (device == micInputSelection.Value)
                {
                    return device;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// isListening pairs each press with one release, so repeated events of the same state are
        /// ignored. A press while the microphone is disabled leaves isListening false, so its
        /// release is ignored too.
        /// </summary>
        private void PushToTalkHandler(bool state)
        {
            if (state && !isListening)
            {
                if (micDisabledState.Value)
                    return;
                
                isListening = true;
                StartListening();
            }
            else if (!state && isListening)
            {
                isListening = false;
                StopListeningAndProcessData();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            onPushToTalk.OnEvent += PushToTalkHandler;
            onDisableMicrophone.OnEvent += StopListening;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            onPushToTalk.OnEvent -= PushToTalkHandler;
            onDisableMicrophone.OnEvent -= StopListening;
        }

        void Update()
        {
            if (!processMicHasInput)
                return;

            micRecognition.GetOutputData(clipSampleData, 0);

            float clipLoudness = 0f;

            for (int i = 0; i < clipSampleData.Length; ++i)
            {
                clipLoudness += Mathf.Abs(clipSampleData[i]);
            }

            // Mean absolute amplitude of the 1024 latest output samples. Example: samples
            // averaging 0.01 pass the 0.008 threshold and mark input as heard.
            clipLoudness /= clipSampleData.Length;

            if (clipLoudness > 0.008f) //adjust this for better results
            {
                MicHasDetectedInput = true;
                MicDetectsInput = true;
            }
            else
            {
                if (MicDetectsInput)
                {
                    MicDetectsInput = false;
                }
            }
        }

        private void TranscribeAudioSpeechToText(byte[] audioData)
        {
            GenerateTranscriptionRequest(audioData);
        }

        private void GenerateTranscriptionRequest(byte[] audioData)
        {
            // Drops any transcription still pending, so only the latest recording is posted.
            StopAllCoroutines();
            StartCoroutine(TranscribeSpeechToTextAsync(audioData));
        }

        private IEnumerator TranscribeSpeechToTextAsync(byte[] audioData)
        {
            string cf_worker_url = "https://speech-worker.example/";
            
            UnityWebRequest uwr = new UnityWebRequest(cf_worker_url, "POST");

            UploadHandlerRaw uploadHandler = new UploadHandlerRaw(audioData);
            uwr.uploadHandler = uploadHandler;

            uwr.SetRequestHeader("X-Auth", MetarHandler.GetToken());
            uwr.SetRequestHeader("BATC-Service","en_recog");
            uwr.SetRequestHeader("Content-Type", "audio/wav");
            uwr.downloadHandler = new DownloadHandlerBuffer();

            yield return uwr.SendWebRequest();
            
            // A null reply body ends the request before its result is checked.
            byte[] curlReturn = uwr.downloadHandler.data;
            if (curlReturn == null)
            {
                EventLogger.Log("No data in byte steam from speech recognition. Aborting.", true);
                awaitingTranscription.SetValue(false);
                yield break;
            }

            // The decoded body is used only in the failure log.
            string fromCloudflare = Encoding.Default.GetString(curlReturn);
            if (uwr.result != UnityWebRequest.Result.Success)
            {
                EventLogger.Log(uwr.error + " - " + fromCloudflare, true);
                awaitingTranscription.SetValue(false);
            }
            else
            {
                Match match = regex.Match(uwr.downloadHandler.text);
                string answer = "";

                if (match.Success)
                {
                    answer = match.Groups[1].Value;
                }
                else
                {
                      EventLogger.Log("Speech Transcription Did not match regex. Aborting.", true);
                      awaitingTranscription.SetValue(false);
                      yield break;
                }
                
                var rawTranscript = answer;
                
                answer = StringUtilities.ParseSpeechTranscription(rawTranscript, transcriptionErrorConverter);
               
                List <string> transcriptionWords = StringUtilities.ReturnWordsInStringAsList(answer);

                // An answer that cleans down to nothing is dropped silently.
                if (string.IsNullOrEmpty(answer) || transcriptionWords.Count == 0)
                {
                    awaitingTranscription.SetValue(false);
                    yield break;
                }
                
                // Both the raw transcript and the cleaned word list are passed on.
                speechTranscription.PostTranscription(rawTranscript, transcriptionWords, false);
                EventLogger.Log("------------------------------", true);
                EventLogger.Log("Speech Transcription Raw: " + rawTranscript, true);
                EventLogger.Log("Speech Transcription Processed: " + answer, true);
                EventLogger.Log("------------------------------", true);
                awaitingTranscription.SetValue(false);
            }
        }
        
        /// <summary>
        /// A running mic test bypasses the aircraft checks. Otherwise a player aircraft must be
        /// tuned to a controller that is not Unicom.
        /// </summary>
        private bool IsSpeakStateValid()
        {
            if (isRunningMicTest.Value)
            {
                return true;
            }
                
            var playerAircraft = commonData.PlayerData.playerAircraft;
            if (playerAircraft == false)
            {
                return false;
            }
                
            if (playerAircraft.TunedControllerAI == null)
            {
                return false;
            }
                
            if (playerAircraft.TunedControllerAI.IsUnicom)
            {
                return false;
            }

            return true;
        }
    }
}
