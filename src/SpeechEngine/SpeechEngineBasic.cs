/*
 * Speech backend that runs the SpeechEngineBasic.exe program in StreamingAssets with the text,
 * voice, rate and pitch as command-line arguments, then loads the WAV at filePath and plays it on
 * the AudioSource given to InitializeBasicTTS. SelectVoice must run first to pick the character's
 * accented or no-accent voice key and store its rate. A shared BoolValue lock makes concurrent
 * requests wait, and every exit after taking it releases it. Start and load failures set
 * speechError and show an error, while a file timeout only logs.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace SpeechEngine
{
    public class SpeechEngineBasic : SpeechEngine
    {
        private AudioSource audioSource;
        private string characterVoice;
        private int Rate;
        private int Pitch;

        /// <summary>
        /// Must be called with the AudioSource that plays the finished clip before any conversion
        /// reaches its play step.
        /// </summary>
        public void InitializeBasicTTS(AudioSource asource)
        {
            audioSource = asource;
        }

        public override void SelectVoice(ControllerVoices.ControllerCharacter character, CommonData commonData)
        {
            // User selected complex accents so get profile specific voice
            if (commonData.UseComplexAccents.Value)
            {
                characterVoice = character.EdgeTTSVoiceKey;
            }
            else
            {
                // User selected simple accents so get the generic No Accent voice
                characterVoice = character.EdgeTTSNoAccentVoiceKey;
            }
            Rate = character.Rate;
        }

        public override IEnumerator ConvertTextToSpeechAsync(string inputSpeech, string filePath, ErrorEvent onDisplayError, BoolValue speechError, BoolValue lockSpeechFile)
        {
            while (lockSpeechFile.Value) yield return null;
            // Waits frame by frame for the lock, then takes it so no other conversion uses the
            // speech file meanwhile.
            lockSpeechFile.SetValue(true);

            // Example: Rate -10 gives "-10%", Rate 25 gives "+25%", and a pitch of 0 gives "+0Hz".
            string Rate_String = IntegerToPercentage(Rate);
            string Pitch_String = IntegerToPitchHertz(Pitch);

            // Text and voice pass through SanitizeArgument so they cannot close their quotes
            // early; the rate and pitch strings are built here and need no changes.
            string arguments = "-t \"" + SanitizeArgument(inputSpeech) + "\" -v \"" + SanitizeArgument(characterVoice) + "\" -r \"" + Rate_String + "\" -p \"" + Pitch_String + "\"";
            string exe_path = Path.Combine(Application.streamingAssetsPath, "SpeechEngineBasic.exe");

            // Shell execution is off so the executable path is started directly, with the
            // StreamingAssets folder as its working directory.
            Process engineProcess = new Process();
            engineProcess.StartInfo.UseShellExecute = false;
            engineProcess.StartInfo.RedirectStandardOutput = false;
            engineProcess.StartInfo.CreateNoWindow = false;
            engineProcess.StartInfo.WorkingDirectory = Application.streamingAssetsPath;
            engineProcess.StartInfo.FileName = exe_path;
            engineProcess.StartInfo.Arguments = arguments;
            try
            {
                engineProcess.Start();
            }
            catch
            {
                // Start failed, for example because the executable is missing: release the lock,
                // flag the error and tell the user.
                lockSpeechFile.SetValue(false);
                speechError.SetValue(true);
                onDisplayError.Invoke("An error occurred starting the basic speech engine.", false, false);
                yield break;
            }

            // wait for process to stop
            while (!engineProcess.HasExited) yield return null;

            // speech engine should be done at this point, but check if file is ready
            float timeoutSeconds = 30;
            // After the process exits, the coroutine polls FileUtilities.IsFileReady each frame
            // for up to 30 seconds of Time.time, which is scaled game time; on timeout it releases
            // the lock and flags an error without showing it to the user.
            float startTime = Time.time;
            while (!FileUtilities.IsFileReady(filePath))
            {
                if (Time.time - startTime > timeoutSeconds)
                {
                    lockSpeechFile.SetValue(false);
                    speechError.SetValue(true);
                    EventLogger.Log("Timed out waiting for the basic speech file to be ready.", true);
                    yield break;
                }
                yield return null;
            }

            // load clip and play it
            string fileUri = "file://" + filePath;
            UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(fileUri, AudioType.WAV);
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                lockSpeechFile.SetValue(false);
                speechError.SetValue(true);
                onDisplayError.Invoke("An error occurred contacting the basic speech service (" + www.error + ").", false, false);
                yield break;
            }

            // The lock is released before playback because the request has already read the file.
            lockSpeechFile.SetValue(false);
            audioSource.clip = DownloadHandlerAudioClip.GetContent(www);
            audioSource.loop = false;
            // A clip that is not fully loaded is only logged; speechError stays unset and nothing
            // plays.
            if (audioSource.clip.loadState != AudioDataLoadState.Loaded)
            {
                EventLogger.Log("Basic speech audio not ready to play", true);
                yield break;
            }

            audioSource.Play();
        }

        // keeps a value inside its quoted command line argument
        private static string SanitizeArgument(string value)
        {
            // Example: He said "hi"\ becomes He said 'hi', so the value can neither end its quoted
            // argument nor escape the closing quote.
            if (value == null) return string.Empty;
            return value.Replace("\"", "'").TrimEnd('\\');
        }

        /// <summary>
        /// Builds a signed percentage: the minus is stripped from the digits and placed in front,
        /// and non-negative values get a plus, so 0 gives "+0%".
        /// </summary>
        private string IntegerToPercentage(int v)
        {
            string outstring = "+";
            if (v < 0)
            {
                outstring = "-";
            }
            outstring = outstring + v.ToString().TrimStart('-') + "%";
            return outstring;
        }
        /// <summary>
        /// Same sign handling as IntegerToPercentage with an Hz suffix: -3 gives "-3Hz".
        /// </summary>
        private string IntegerToPitchHertz(int v)
        {
            string outstring = "+";
            if (v < 0)
            {
                outstring = "-";
            }
            outstring = outstring + v.ToString().TrimStart('-') + "Hz";
            return outstring;
        }
    }
}
