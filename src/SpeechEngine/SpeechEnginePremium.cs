/*
 * Speech backend that posts the text, the selected character's voice key and its stability,
 * clarity, style and model as JSON to a remote speech service, authenticated with a token from
 * MetarHandler.GetToken. The returned audio bytes are written to filePath; this coroutine does not
 * play them. Like the basic engine it waits for and takes the shared file lock, releasing it on
 * request failure or after the write, and on failure it sets speechError and shows an error.
 */
using Newtonsoft.Json;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine.Networking;

namespace SpeechEngine
{
    public class SpeechEnginePremium : SpeechEngine
    {
        private string voiceKey;
        private float clarity;
        private float stability;
        private float style;
        private ElevenLabsModel model;

        /// <summary>
        /// Must run before conversion; it copies the character's settings used to build the
        /// request.
        /// </summary>
        public override void SelectVoice(ControllerVoices.ControllerCharacter character, CommonData commonData)
        {
            voiceKey = character.ElevenLabsVoiceKey;
            clarity = character.Clarity;
            stability = character.Stability;
            style = character.Style;
            model = character.ModelId;
        }

        /// <summary>
        /// Copies in 16 KB chunks until Read returns 0 at the end of the input stream.
        /// </summary>
        private static void CopyTo(Stream input, Stream outputAudio)
        {
            byte[] buffer = new byte[16 * 1024]; // Fairly arbitrary size
            int bytesRead;

            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                outputAudio.Write(buffer, 0, bytesRead);
            }
        }

        public override IEnumerator ConvertTextToSpeechAsync(string inputSpeech, string filePath, ErrorEvent onDisplayError, BoolValue speechError, BoolValue lockSpeechFile)
        {
            while (lockSpeechFile.Value) yield return null;
            lockSpeechFile.SetValue(true);

            //-------------------------------------------------------------------
            //Attention! Don't change Url OR Headers without understanding backend.
            //-------------------------------------------------------------------
            ElevenLabsVoiceSettings settings = new ElevenLabsVoiceSettings(stability, clarity, style);
            // The payload bundles the text, the settings built just above (stability, clarity,
            // style in that order) and the model; the container adds the voice key before
            // serialization.
            ElevenLabsSpeechPayload payload = new ElevenLabsSpeechPayload(inputSpeech, settings, model);
            string elevenLabsContainerJson = JsonConvert.SerializeObject(new ElevenLabsSpeechContainer(voiceKey, payload));

            string url = "https://speech-proxy.example/";
            // A POST with a raw UTF-8 JSON body and a buffered download; the timeout of 30 gives
            // up after 30 seconds with a failed result.
            UnityWebRequest www = new UnityWebRequest(url, "POST");
            www.SetRequestHeader("Content-Type", "application/json");
            // The auth header value is fetched from MetarHandler.GetToken on every request.
            www.SetRequestHeader("X-Auth", MetarHandler.GetToken());
            byte[] jsonToSend = new UTF8Encoding().GetBytes(elevenLabsContainerJson);
            www.uploadHandler = new UploadHandlerRaw(jsonToSend);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.timeout = 30;

            //-------------------------------------------------------------------
            //Attention! Don't change Url OR Headers without understanding backend.
            //-------------------------------------------------------------------

            yield return www.SendWebRequest();
            while (www.result == UnityWebRequest.Result.InProgress) yield return null;
            // Audio downloaded
            if (www.result != UnityWebRequest.Result.Success)
            {
                // Failure path: release the lock, flag speechError and show the request error to
                // the user.
                lockSpeechFile.SetValue(false);
                speechError.SetValue(true);
                onDisplayError.Invoke("An error occurred contacting the speech service (" + www.error + ").", false, false);
                yield break;
            }

            // Load byte arrow into memory stream
            MemoryStream msMpeg = new MemoryStream(www.downloadHandler.data);

            try
            {
                // File.Create replaces any existing file at filePath. The finally block releases
                // the lock even if creating or writing the file throws, in which case the
                // exception leaves the coroutine.
                using (var outputStream = File.Create(filePath))
                {
                    CopyTo(msMpeg, outputStream);
                    outputStream.Flush();
                }
            }
            finally
            {
                lockSpeechFile.SetValue(false);
            }
            yield break;
        }
    }
}
