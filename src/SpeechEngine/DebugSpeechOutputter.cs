/*
 * Debug display of spoken text: each speech request raised on onGenerateSpeechRequest while
 * enabled has its text appended to a list, and the whole list is rewritten into the text box, one
 * entry per line via the <br> tag.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace SpeechEngine
{
    public class DebugSpeechOutputter : MonoBehaviour
    {
        [SerializeField] private SpeechTransmissionEvent onGenerateSpeechRequest;
        [SerializeField] private TMP_Text textBox;
        List<string> textEntries = new List<string>();

        private void GenerateSpeech(SpeechTransmission request)
        {
            textEntries.Add(request.textSpeakPhrase.text);

            // The box is rebuilt from every stored entry on each request, so it shows the full
            // history since this component was created, not just the latest line.
            StringBuilder builder = new StringBuilder();
            foreach(string word in textEntries)
            {
                builder.Append(word + "<br>");
            }

            textBox.text = builder.ToString();
        }

        private void Start()
        {
            textBox.text = string.Empty;
        }

        private void OnEnable()
        {
            onGenerateSpeechRequest.OnEvent += GenerateSpeech;
        }

        private void OnDisable()
        {
            onGenerateSpeechRequest.OnEvent -= GenerateSpeech;
        }
    }
}
