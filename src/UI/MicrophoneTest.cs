/*
 * Runs a spoken accuracy test. StartTest checks that a microphone is selected, resets the shared
 * speech state and starts a coroutine. The coroutine counts down, opens push-to-talk and records
 * until 2.5 seconds of silence after speech or 10 seconds in total. It then waits up to 10 seconds
 * for a transcription and grades it by Damerau-Levenshtein distance against a fixed phrase,
 * clamped to 0–20 and turned into a percentage. Update animates the countdown scale and eases the
 * progress bar toward that percentage, and ConcludeTest aborts a run and restores the shared
 * state.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using Michsky.MUIP;
using Speech;
using SpeechEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// Controls the microphone test, the process by which the player may evaluate how the software is hearing and recording their communications, and get a sense of how accurately other ATC-like communications will be recorded.
    /// The test is able to capture how many words the player said correctly and incorrectly, and display a grade to the player quantifying this difference.
    /// </summary>
    public class MicrophoneTest : MonoBehaviour
    {
        [SerializeField] private Gradient accuracyGradiant;
        [SerializeField] private TextMeshProUGUI countdownText;
        [SerializeField] private TextMeshProUGUI resultText;
        [SerializeField] private TextMeshProUGUI testReadText;
        [SerializeField] private ProgressBar progressBar;
        [SerializeField] private Image progressBarImage;
        
        [SerializeField] private GameObject introFrame;
        [SerializeField] private GameObject testFrame;
        [SerializeField] private GameObject resultFrame;
        [SerializeField] private GameObject processingFrame;

        [SerializeField] private GameObject speechEnginePrefab;

        [SerializeField] private MainInterface mainInterface;

        [SerializeField] [Space(height: 15f)] private Transform countdownTransform;

        [SerializeField] [Space(height: 15f)] private StringEvent onNewSpeechTranscription;
        [SerializeField] private ErrorEvent onDisplayError;
        [SerializeField] private BoolEvent onPushToTalk;
        
        [SerializeField] private BoolValue isRunningMicTest;
        [SerializeField] private StringValue micInputSelection;

        [SerializeField] private CommonData commonData;

        /// <summary>
        /// Holds the latest transcription delivered through SpeechOutput. If it is still empty
        /// after the wait, the result is reported as no audio.
        /// </summary>
        private string testOutput = String.Empty;

        private bool scaleCount = false;
        private bool lerpBar = false;
        private float testResultPercent = 0f;

        /// <summary>
        /// Lets ConcludeTest remove the SpeechOutput handler only when the coroutine actually
        /// attached it.
        /// </summary>
        private bool subscribedToSpeechOutput = false;
        private bool hasTranscription = false;

        /// <summary>
        /// ConcludeTest destroys this object when it is set. Unity's bool conversion on
        /// UnityEngine.Object is false for both null and destroyed objects.
        /// </summary>
        private GameObject deleteObjectWhenComplete = null;

        /// <summary>
        /// Initializes the microphone test panel with its intro frame settings
        /// </summary>
        public void Inititalize()
        {
            introFrame.SetActive(true);
            testFrame.SetActive(false);
            resultFrame.SetActive(false);
        }

        /// <summary>
        /// Kicks off the microphone test routine, turning off our microphone mute and beginning to process speech input from the user
        /// </summary>
        public void StartTest()
        {
            if (String.IsNullOrEmpty(micInputSelection.Value))
            {
                // Shows the error without kicking to the menu or quitting (false, false), and
                // closes the test panel at once instead of starting the coroutine.
                onDisplayError.Invoke("No microphone has been selected! Please select a microphone and try again.", false, false);
                mainInterface.ConcludeMicrophoneTest();
                return;
            }
            
            // Unmutes the mic and starts from a ready speech state with a cleared transcription
            // before the test sequence begins.
            commonData.MicDisabledState.SetValue(false);
            commonData.SpeechState.SetValue(SpeechInputState.MicReady);
            commonData.SpeechTranscription.ClearTranscription();
            StartCoroutine(TestSequenceAsync());
        }

        /// <summary>
        /// Concludes the microphone test, kicking the player back out to the main options panel.
        /// </summary>
        public void ConcludeTest()
        {
            // Push-to-talk is released only if a test was in progress, so concluding from the
            // intro or result frame sends no stray release.
            if (isRunningMicTest.Value) onPushToTalk.Invoke(false);
            isRunningMicTest.SetValue(false);
            // Stopping the coroutines skips their own cleanup, so this method unsubscribes and
            // resets the shared speech state itself.
            StopAllCoroutines();
            
            // Unit tests may break this so we need to make sure to check it if we're using null conditional operators
            // https://github.com/Unity-Technologies/UnityCsReference/blob/master/Runtime/Export/Scripting/UnityEngineObject.cs#L163
            
            if (subscribedToSpeechOutput)
            {
                onNewSpeechTranscription.OnEvent -= SpeechOutput;
            }

            if (deleteObjectWhenComplete)
            {
                Destroy(deleteObjectWhenComplete);
            }

            mainInterface.ConcludeMicrophoneTest();
            commonData.MicDisabledState.SetValue(false);
            commonData.SpeechState.SetValue(SpeechInputState.MicReady);
            commonData.SpeechTranscription.ClearTranscription();
        }

        private IEnumerator TestSequenceAsync()
        {
            isRunningMicTest.SetValue(true);
            subscribedToSpeechOutput = false;
            hasTranscription = false;
            
            introFrame.SetActive(false);
            testFrame.SetActive(true);
            resultFrame.SetActive(false);
            processingFrame.SetActive(false);
            
            // The transcript is graded against compareText, the phrase in the form the test
            // expects spoken words to take. The request string is only what the player reads on
            // screen.
            string compareText = "united 253 turn left heading 060 contact departure 125.2";

            string request = "United 253, turn left heading 060. Contact departure 125.2.";
            
            testReadText.text = request;
            
            yield return CountdownAsync();
            lerpBar = false;
            
            // The handler is attached only after the countdown, so transcriptions raised during
            // the countdown are not captured.
            onNewSpeechTranscription.OnEvent += SpeechOutput;
            subscribedToSpeechOutput = true;

            // Waits frame by frame until the engine exists, because its main instance is used on
            // the next line.
            while (!SpeechRecognitionEngine.exists)
            {
                yield return null;
            }
            
            SpeechRecognitionEngine.main.StartProcessingMicHasInput();

            // Cleared just before push-to-talk opens, so only transcriptions from this attempt are
            // graded.
            testOutput = String.Empty;
            onPushToTalk.Invoke(true);
            
            float startTime = Time.time;
            float stopSpeakingTime = 0f;
            bool testComplete = false;

            bool isSpeaking = false;
            bool hasSpokenAtAll = false;
            
            while (!testComplete)
            {
                // isSpeaking follows mic input, and stopSpeakingTime is stamped on the frame
                // speech drops out. For example, if speech stops at t=6.0 and no input returns,
                // the test completes on the first frame after t=8.5.
                if (SpeechRecognitionEngine.main.MicDetectsInput)
                {
                    isSpeaking = true;
                    hasSpokenAtAll = true;
                }
                else if (hasSpokenAtAll & isSpeaking)
                {
                    stopSpeakingTime = Time.time;
                    isSpeaking = false;
                }

                // This ends the test once dead air lasts for a little bit
                if (!isSpeaking & hasSpokenAtAll && Time.time - stopSpeakingTime > 2.5f)
                {
                    testComplete = true;
                }
                
                // Fallback, to let the player talk as long as they wanted within the maximum time to speak
                if (Time.time - startTime > 10f)
                {
                    testComplete = true;
                }
                else
                {
                    yield return null;
                }
            }
            
            onPushToTalk.Invoke(false);
            isRunningMicTest.SetValue(false);
            
            introFrame.SetActive(false);
            testFrame.SetActive(false);
            resultFrame.SetActive(false);
            processingFrame.SetActive(true);

            startTime = Time.time;
            
            // Leaves the processing frame as soon as a transcription arrives, 10 seconds pass, or
            // the engine reports no audio.
            while (!hasTranscription && Time.time - startTime < 10f && !SpeechRecognitionEngine.main.NoAudioDetected)
            {
                // This holds the coroutine until the speech engine has completed doing its final pass
                yield return null;
            }

            testResultPercent = 0f;

            lerpBar = true;
            onNewSpeechTranscription.OnEvent -= SpeechOutput;
            subscribedToSpeechOutput = false;
            
            // Grade the players test score
            bool noAudioDetected = false;
            // 999 is only a placeholder when nothing was transcribed. The noAudioDetected branch
            // is checked before score is ever read.
            int score = 999;

            if (String.IsNullOrEmpty(testOutput))
            {
                noAudioDetected = true;
            }
            else
            {
                compareText = StringUtilities.RemovePunctuationAndSpaces(compareText);
                testOutput = StringUtilities.RemovePunctuationAndSpaces(testOutput);
                score = StringUtilities.GetDamerauLevenshteinDistance(compareText.ToLower(), testOutput.ToLower());
                EventLogger.Log($"TEST RESULT SCORE: {score}");
                // For example, a distance of 5 gives (1 - 5/20) * 100 = 75%, and a distance of 25
                // clamps to 20, giving 0%.
                score = Mathf.Clamp(score, 0, 20);
                testResultPercent = (1f - (score / 20f)) * 100f;
            }

            // The bar restarts from 0, so the Lerp in Update animates it up from empty to
            // testResultPercent.
            progressBar.currentPercent = 0f;
            progressBar.speed = 0;
            
            introFrame.SetActive(false);
            testFrame.SetActive(false);
            resultFrame.SetActive(true);
            processingFrame.SetActive(false);

            lerpBar = true;

            string resultString;

            // On the clamped distance, 0 is perfect, 1–3 near perfect, 4–8 degraded and 9–20
            // mostly missed.
            if (noAudioDetected)
            {
                resultString = "No audio was detected. Please ensure you mic is set up correctly.";
            }
            else if (score == 0)
            {
                resultString = "Perfect accuracy! You're all set!";
            }
            else if (score < 4)
            {
                resultString = "Near perfect accuracy. You may experience some missed communications but they should be rare.";
            }
            else if (score < 9)
            {
                resultString = "We missed quite a few words. You will experience degrated recognition.";
            }
            else
            {
                resultString = "We missed almost all the words. Check your microphone is working correctly and please try again.";
            }

            resultText.text = resultString;
        }

        private void SpeechOutput(string output)
        {
            // Each transcription event replaces the previous one, so only the last one received is
            // graded.
            testOutput = output;
            hasTranscription = true;
        }

        private IEnumerator CountdownAsync()
        {
            scaleCount = true;

            countdownText.gameObject.SetActive(true);
            
            // Counts from 5 to 0 at one-second steps and resets the scale to 2 on each tick;
            // Update shrinks it back toward 1, giving one pulse per number.
            int countdownValue = 5;
            countdownText.text = "5";
            countdownTransform.localScale = new Vector3(2f, 2f, 1f);
            
            while (countdownValue > 0)
            {
                yield return new WaitForSeconds(1f);
                countdownValue--;
                countdownText.text = countdownValue.ToString();
                countdownTransform.localScale = new Vector3(2f, 2f, 1f);
            }
            
            countdownText.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (lerpBar)
            {
                // Using t = deltaTime * 5 closes that fraction of the remaining gap each frame,
                // about 8% per frame at 60 fps. The bar's colour is sampled from the gradient at
                // percent / 100.
                progressBar.SetPercent(Mathf.Lerp(progressBar.currentPercent, testResultPercent,
                Time.deltaTime * 5f));
                progressBarImage.color = accuracyGradiant.Evaluate(Mathf.Clamp01(progressBar.currentPercent / 100f));
            }
            
            if (scaleCount)
            {
                float xScale = countdownTransform.localScale.x;
                xScale = Mathf.Lerp(xScale, 1f, Time.deltaTime * 5f);
                countdownTransform.localScale = new Vector3(xScale, xScale, 1f);
            }
        }

        private void Start()
        {
            // Starts the shared flag at false, so ConcludeTest sends a push-to-talk release only
            // once a test has actually begun.
            isRunningMicTest.SetValue(false);
        }
    }
}
