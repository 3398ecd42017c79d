/*
 * Pairs display text with spoken text; the one-string constructor uses it for both, and IsEmpty
 * needs both null or empty.
 */
using System;

[Serializable]
public struct TextSpeakPhrase
{
	public string text;

	public string speak;

	public bool IsEmpty
	{
		get
		{
			if (string.IsNullOrEmpty(text))
			{
				return string.IsNullOrEmpty(speak);
			}
			return false;
		}
	}

	public TextSpeakPhrase(string textPhrase, string speakPhrase)
	{
		text = textPhrase;
		speak = speakPhrase;
	}

	public TextSpeakPhrase(string textSpeechPhrase)
	{
		text = textSpeechPhrase;
		speak = textSpeechPhrase;
	}
}
