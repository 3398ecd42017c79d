/*
 * Rewrites recognized speech text using a serialized list of raw-to-output entries.
 * BuildDictionary runs on Awake and OnValidate and rebuilds three lookups from that list.
 * ConvertSpeech first replaces entries that are not marked whole-word anywhere in the text, then
 * replaces whole space-separated words. The reversed table maps each output back to the first raw
 * text that produced it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Speech Conversion Table Asset")]
public class SpeechConversionTable : ScriptableObject
{
    [field:SerializeField] public List<ConversionEntry> ConversionData { get; private set; } = new();
    public Dictionary<string, bool> ParseAsWholeWordTable {get; private set; } = new();
    public Dictionary<string, string> ConversionTable {get; private set; } = new();
    public Dictionary<string, string> ConversionTableReversed { get; private set; } = new();

    [Serializable]
    public struct ConversionEntry
    {
        public bool parseAsWholeWord;
        public string rawSpeech;
        public string conversionOutput;
    }

    public string ConvertSpeech(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        string retVal = input;
        foreach (string key in ConversionTable.Keys)
        {
            // Whether an entry applies is checked against the original input, but the replacement
            // is made on the running result, case-insensitively and even inside longer words.
            if (!ParseAsWholeWordTable[key] && input.Contains(key, StringComparison.OrdinalIgnoreCase))
            {
                retVal = retVal.Replace(key, ConversionTable[key], StringComparison.OrdinalIgnoreCase);
            }
        }
        
        foreach (string s in input.Split(' '))
        {
            // The dictionary lookup is case-sensitive, but the replacement is not; it only
            // replaces space-delimited occurrences of the word.
            if (ConversionTable.ContainsKey(s) && (!ParseAsWholeWordTable.ContainsKey(s) || ParseAsWholeWordTable[s]))
            {
                // Example: with a whole-word entry "two" to "2", the input "two twenty" becomes "2
                // twenty", because the lookarounds require whitespace or a string edge on each
                // side; the lambda inserts the output literally, so a $ in it is not read as a
                // substitution.
                retVal = Regex.Replace(retVal, @"(?<!\S)" + Regex.Escape(s) + @"(?!\S)", _ => ConversionTable[s], RegexOptions.IgnoreCase);
            }
        }

        return retVal;
    }

    private void Awake()
    {
        BuildDictionary();
    }

    private void OnValidate()
    {
        BuildDictionary();
    }

    private void BuildDictionary()
    {
        // Clear them up first
        ParseAsWholeWordTable.Clear();
        ConversionTable.Clear();
        ConversionTableReversed.Clear();
        
        foreach (ConversionEntry entry in ConversionData)
        {
            // Dictionary.Add throws on a repeated rawSpeech, so raw values must be unique when
            // compared case-sensitively; repeated outputs are allowed, and only the first one
            // enters the reversed table.
            ParseAsWholeWordTable.Add(entry.rawSpeech, entry.parseAsWholeWord);
            ConversionTable.Add(entry.rawSpeech, entry.conversionOutput);
            if (!ConversionTableReversed.ContainsKey(entry.conversionOutput))
            {
                ConversionTableReversed.Add(entry.conversionOutput, entry.rawSpeech);
            }
        }
    }

    private void ReverseList()
    {
        ConversionData.Reverse();
    }
    
    private void ClearList()
    {
        ConversionTable.Clear();
        ConversionTableReversed.Clear();
    }
}
