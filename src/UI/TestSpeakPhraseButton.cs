/*
 * Test control that sends the input field's text as a player speech transmission through the
 * generate-speech event. It uses the assigned controller character and turns the audio tone off.
 */
using UnityEngine;
using TMPro;
using ControllerVoices;
using SpeechEngine;

namespace UI
{
    public class TestSpeakPhraseButton : MonoBehaviour
    {
        [SerializeField] private TMP_InputField inputField;
        [SerializeField] private ControllerCharacter controllerCharacter;
        [SerializeField] private SpeechTransmissionEvent onGenerateSpeechRequest;

        public void SubmitPhrase()
        {
            SpeechTransmission transmission = new SpeechTransmission(new TextSpeakPhrase(inputField.text), SpeechTransmission.TransmissionType.Player, controllerCharacter, TransmissionLogType.Player, 0, new WorldCoordinate(), 0f, true);
            transmission.useAudioTone = false;
            onGenerateSpeechRequest.Invoke(transmission);
        }
    }

}
