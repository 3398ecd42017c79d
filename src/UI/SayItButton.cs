/*
 * Submits the typed text as if it were a spoken phrase, passing the full text and its list of
 * words to the speech transcription component.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class SayItButton : MonoBehaviour
    {
        [SerializeField] private SpeechTranscription speechTranscription;

        [SerializeField] private TMP_InputField inputField;

        public void SubmitPhrase()
        {
            var inputFieldWords = StringUtilities.ReturnWordsInStringAsList(inputField.text);
            speechTranscription.PostTranscription(inputField.text, inputFieldWords, false);
        }
    }
}
