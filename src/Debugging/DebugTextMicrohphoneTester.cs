/*
 * Sends text typed into an input field to the speech transcription as if it were spoken, along
 * with its word list, for testing without a microphone.
 */
using TMPro;
using UnityEngine;

namespace Debugging {
    public class DebugTextMicrohphoneTester : MonoBehaviour
    {    
        [SerializeField]
        private SpeechTranscription speechTranscription;
        [SerializeField]
        private TMP_InputField inputField;

        public void SubmitPhrase() {
           var splitString = StringUtilities.ReturnWordsInStringAsList(inputField.text);
           speechTranscription.PostTranscription(inputField.text, splitString, false);
        }
    }
}
