/*
 * A list of text and speech variants for one transmission; ReturnRandomPhrase picks one of them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    [System.Serializable]
    public class Transmission
    {
        public List<TextSpeakPhrase> textSpeakPhrases = new List<TextSpeakPhrase>();

        public bool HasPhrases
        {
            get
            {
                if (textSpeakPhrases.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public void NewPhrase(string text, string speak)
        {
            TextSpeakPhrase phrase = new TextSpeakPhrase(text, speak);
            textSpeakPhrases.Add(phrase);
        }

        public void NewPhrase(string input)
        {
            TextSpeakPhrase phrase = new TextSpeakPhrase(input);
            textSpeakPhrases.Add(phrase);
        }

        public void NewPhrase(TextSpeakPhrase tsPhrase)
        {
            textSpeakPhrases.Add(tsPhrase);
        }

        /// <summary>
        /// An empty list gives a default phrase, a single phrase is returned without a random draw,
        /// and a longer list is sampled uniformly because Range excludes its upper bound.
        /// </summary>
        public TextSpeakPhrase ReturnRandomPhrase()
        {
            if (textSpeakPhrases.Count == 0)
            {
                return new TextSpeakPhrase();
            }
            else if (textSpeakPhrases.Count == 1)
            {
                return textSpeakPhrases[0];
            }
            else
            {
                int random = UnityEngine.Random.Range(0, textSpeakPhrases.Count);
                return textSpeakPhrases[random];
            }
        }
    }
}
