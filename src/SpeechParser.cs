using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Static helper for speech parsing. Can search for exact matches between strings or a list of strings and compare
/// all of the values against the string. If we find a match that is removed from the list of strings to parse so that
/// we don't try to find it again.
///
/// This will also format from a list off words in case we need to validate that a series of values look like
/// they are in a certain format for callsigns etc...
/// </summary>
public static class SpeechParser
{
    #region Status Propertites

    /// <summary>
    /// Do we have any matches?
    /// </summary>
    public static bool AnyMatched { get => MatchedStrings.Count > 0; }
    
    /// <summary>
    /// Are all of the expected strings matched?
    /// </summary>
    public static bool AllMatched { get => NotMatchedStrings.Count == 0; }
    #endregion
    
    
    #region Data Properties
    /// <summary>
    /// Shared static state: every caller reuses these lists, so nested or concurrent parses
    /// overwrite each other's results.
    /// </summary>
    private static List<string> ExpectedStrings = new();
    public static List<string> NotMatchedStrings = new();
    public static List<string> MatchedStrings = new();

    #endregion
    
    
    #region Public Methods
    /// <summary>
    /// For the beginning of a comparison session, give the class a list of strings to initialize the comparison.
    /// </summary>
    /// <param name="strings">List of string values to initialise with and look for in the input of the comparison
    /// string.</param>
    public static void Initialize(List<string> strings)
    {
        ExpectedStrings.Clear();
        // The list is copied so that matched entries removed later do not change the caller's
        // list.
        ExpectedStrings = strings.ToList();
    }
    
    /// <summary>
    /// Compare all the expected strings to the input string. Default to lower case comparison. We return the count
    /// of the remaining expected strings to try to match later if we need it.
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static int ComparisonParse(string input)
    {
        // Null or empty input returns 0 and leaves the previous Matched and NotMatched lists in
        // place, so AllMatched reflects the last non-empty parse.
        if (string.IsNullOrEmpty(input))
        {
            return 0;
        }

        MatchedStrings.Clear();
        NotMatchedStrings.Clear();

        string  lowerCaseInput = input.ToLower();
        // Iterates backwards so RemoveAt does not shift indices that are still to be visited. A
        // matched string is removed, so a second parse without re-initializing skips it.
        for (int idx = ExpectedStrings.Count - 1; idx >= 0; idx--)
        {
            // Contains is a substring test, so "one" also matches inside "someone".
            if (lowerCaseInput.Contains(ExpectedStrings[idx], StringComparison.OrdinalIgnoreCase))
            {
                MatchedStrings.Add(ExpectedStrings[idx]);
                ExpectedStrings.RemoveAt(idx);
                continue;
            }

            NotMatchedStrings.Add(ExpectedStrings[idx]);
        }
        return NotMatchedStrings.Count;
    }

    /// <summary>
    /// Format parse attempts to match a list of input words with a provided format. and excluded strings that should not
    /// count in the string count length
    /// </summary>
    /// <param name="inputWords"></param>
    /// <param name="formats"></param>
    /// <param name="excludeStrings"></param>
    /// <returns></returns>
    public static bool FormatParse(List<string> inputWords, List<string> formats, List<string> excludeStrings)
    {
        // Modifies the caller's list in place by stripping punctuation from each word.
        for (int idx = 0; idx < inputWords.Count; idx++)
        {
            inputWords[idx] = StringUtilities.RemovePunctuation(inputWords[idx]);
        }
        
        List<string> trimmedInput = inputWords.ToList();
        foreach (string exclusion in excludeStrings)
        {
            // List.Remove drops only the first occurrence, so a duplicated excluded word still
            // counts once.
            if (trimmedInput.Contains(exclusion))
            {
                trimmedInput.Remove(exclusion);
            }
        }
        
        foreach (string format in formats)
        {
            // True if any word's digits match any format's length; for example, "123" fits the
            // format "ABC" (3 characters).
            int formatLen = format.Length;
            foreach (string word in trimmedInput)
            {
                string numericWord = StringUtilities.ReturnNumbersInString(word, false);
                if (string.IsNullOrEmpty(numericWord))
                {
                    continue;
                }
                
                if (numericWord.Length == formatLen)
                {
                    return true;
                }
            }
        }
        
        return false;
    }

    #endregion // Public Methods
}
