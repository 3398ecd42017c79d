/*
 * Rewrites text between written and spoken radio forms. It spaces out or respells abbreviations,
 * turns misheard words next to digits into digits, maps digits to spoken numbers and phonetic
 * words to letters, and builds spoken names for procedures, waypoints and frequencies.
 * Pronunciation lookups are delegated to CommonData.CustomUserDataAsset; ConvertProcedureName and
 * ConvertWaypoint choose between its VOR and procedure conversions depending on whether a lookup
 * changed the text. Most methods are chains of plain replacements in which the order of the steps
 * decides the output. FormatAirportName uses UnityEngine.Random, so its output can differ between
 * calls.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class WordConverter
{
    /// <summary>
    /// Trims the target, escapes it and wraps it in \b boundaries, so "ils" matches in "ILS
    /// approach" but not inside "ilsx". Matching ignores case. The replacement is a regex
    /// substitution string, so a "$" in it is treated specially.
    /// </summary>
    public static string ReplaceWholeWord(string input, string wordToReplace, string replacementWord)
    {
        wordToReplace = wordToReplace.Trim();

        string pattern = @"\b" + Regex.Escape(wordToReplace) + @"\b";
        return Regex.Replace(input, pattern, replacementWord, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Lowercases everything first, so the only capitals in the output come from replacement
    /// strings such as "I L S".
    /// </summary>
    public static string ConvertAbbreviationsToPhonetic(string input)
    {
        input = input.ToLower();

        input = ReplaceWholeWord(input, "ils", "I L S");
        input = ReplaceWholeWord(input, "ifr", "I F R");
        input = ReplaceWholeWord(input, "qnh", "Q N H");
        input = ReplaceWholeWord(input, "dme", "D M E");
        input = ReplaceWholeWord(input, "vor", "V O R");
        input = ReplaceWholeWord(input, "ndb", "N D B");
        input = ReplaceWholeWord(input, "gps", "G P S");
        // From here on the entries are respellings rather than letter-by-letter spacing.
        input = ReplaceWholeWord(input, "sid", "sidd");
        input = ReplaceWholeWord(input, "pirep", "pie rep");
        input = ReplaceWholeWord(input, "lima", "leema");
        input = ReplaceWholeWord(input, "rnav", "R nav");
        input = ReplaceWholeWord(input, "wind", "winnd");
        input = ReplaceWholeWord(input, "resume", "resoome");

        return input;
    }

    /// <summary>
    /// Replaces "to", "a", "for", "tree" and "each" with 2, 8, 4, 3 and 8 when the word before or
    /// after is all digits. The checks read the unmodified words array while edits go into numbers,
    /// so one replacement cannot make its neighbour count as numeric. Example: in "1 to for", only
    /// "to" changes. The result is joined and passed to StringUtilities.RemoveSpacesBetweenNumbers.
    /// </summary>
    public static string ConvertErroneousNumberWords(string transcription)
    {
        var words = transcription.Split(' ');
        var numbers = transcription.Split(' '); ;

        // Starts at index 1 and stops before the last index so that both neighbours exist; the
        // first and last words are therefore never converted.
        for (int i = 1; i < words.Length - 1; i++)
        {

            if (words[i].ToLower() == "to")
            {
                if (IsNumeric(words[i - 1]) || IsNumeric(words[i + 1]))
                {
                    numbers[i] = "2";
                }
            }

            if (words[i].ToLower() == "a")
            {
                if (IsNumeric(words[i - 1]) || IsNumeric(words[i + 1]))
                {
                    numbers[i] = "8";
                }
            }

            if (words[i].ToLower() == "for")
            {
                if (IsNumeric(words[i - 1]) || IsNumeric(words[i + 1]))
                {
                    numbers[i] = "4";
                }
            }

            if (words[i].ToLower() == "tree")
            {
                if (IsNumeric(words[i - 1]) || IsNumeric(words[i + 1]))
                {
                    numbers[i] = "3";
                }
            }

            if (words[i].ToLower() == "each")
            {
                if (IsNumeric(words[i - 1]) || IsNumeric(words[i + 1]))
                {
                    numbers[i] = "8";
                }
            }
        }

        return StringUtilities.RemoveSpacesBetweenNumbers(string.Join(" ", numbers));
    }

    /// <summary>
    /// The match is case-sensitive and has no word boundary, so "cr" followed by digits inside a
    /// longer token is also rewritten.
    /// </summary>
    public static string ConvertErroneousPhonetics(string input)
    {
        string pattern = @"cr(\d+)";  // Regex to match 'cr' followed by one or more digits
        string replacement = "sierra $1";  // Replace with 'sierra' followed by the captured number (using $1)

        // Replace the matched 'cr##' with 'sierra ##'
        return Regex.Replace(input, pattern, replacement);
    }

    /// <summary>
    /// Anchored at both ends, so an empty string, "-5", "1.5" or "10," all return false.
    /// </summary>
    public static bool IsNumeric(string input)
    {
        return Regex.IsMatch(input, @"^\d+$");
    }


    /// <summary>
    /// A digit followed by a period is converted first, so the period stays attached ("7." becomes
    /// " seven."); then every remaining digit is converted. None of the replacement words contain
    /// digits, so later passes never re-match them. Example: "27." becomes "2 seven." and then "
    /// two  seven."; the doubled spaces are left in place.
    /// </summary>
    public static string ConvertNumericsToWords(string input, bool speaksTree)
    {
        input = input.Replace("1.", " one.");
        input = input.Replace("2.", " two.");

        input = speaksTree ? input.Replace("3.", " tree.") : input.Replace("3.", " three.");

        input = input.Replace("4.", " four.");
        input = input.Replace("5.", " five.");
        input = input.Replace("6.", " six.");
        input = input.Replace("7.", " seven.");
        input = input.Replace("8.", " eight.");
        input = input.Replace("9.", " niner.");
        input = input.Replace("0.", " zero.");

        input = input.Replace("1", " one ");
        input = input.Replace("2", " two ");

        input = speaksTree ? input.Replace("3", " tree ") : input.Replace("3", " three ");

        input = input.Replace("3", " tree ");
        input = input.Replace("4", " four ");
        input = input.Replace("5", " five ");
        input = input.Replace("6", " six ");
        input = input.Replace("7", " seven ");
        input = input.Replace("8", " eight ");
        input = input.Replace("9", " niner ");
        input = input.Replace("0", " zero ");

        return input;
    }

    /// <summary>
    /// Lowercases everything first, then replaces plain substrings rather than whole words, so a
    /// code word embedded in a longer word is converted too. Letters come out uppercase unless
    /// outputToLower is set.
    /// </summary>
    public static string ConvertPhoneticToLetters(string input, bool outputToLower)
    {
        input = input.ToLower();
        input = input.Replace("alpha", "A");
        input = input.Replace("bravo", "B");
        input = input.Replace("charlie", "C");
        input = input.Replace("delta", "D");
        input = input.Replace("echo", "E");
        input = input.Replace("foxtrot", "F");
        input = input.Replace("golf", "G");
        input = input.Replace("hotel", "H");
        input = input.Replace("india", "I");
        input = input.Replace("juliet", "J");
        input = input.Replace("kilo", "K");
        input = input.Replace("lima", "L");
        input = input.Replace("mike", "M");
        // This must run after "mike"; otherwise "mike" would lose its "mic" and become "Mke".
        input = input.Replace("mic", "M");
        input = input.Replace("november", "N");
        input = input.Replace("oscar", "O");
        input = input.Replace("papa", "P");
        input = input.Replace("quebec", "Q");
        input = input.Replace("romeo", "R");
        input = input.Replace("sierra", "S");
        input = input.Replace("tango", "T");
        input = input.Replace("uniform", "U");
        input = input.Replace("victor", "V");
        input = input.Replace("viktor", "V");
        input = input.Replace("whiskey", "W");
        input = input.Replace("x-ray", "X");
        input = input.Replace("xray", "X");
        input = input.Replace("yankee", "Y");
        input = input.Replace("zulu", "Z");
        if (outputToLower)
            return input.ToLower();

        return input;
    }

    /// <summary>
    /// If the custom lookup leaves the name unchanged and its letter part has three characters or
    /// fewer, the letters are treated as a VOR and the digits are appended. Otherwise, if the
    /// converted name ends in space, letter, digit (as in "xyz B1"), those three characters are
    /// dropped and rebuilt as the prefix, the phonetic word for the last letter of the name, and
    /// procNumbers. The raw letter is used when the phonetic alphabet has no entry.
    /// </summary>
    public static string ConvertProcedureName(string name, CommonData commonData)
    {
        string convertedProc = commonData.CustomUserDataAsset.ConvertProcedurePronunciation(name);
        string procWithoutNumbers = StringUtilities.ReturnStringWithoutNumbers(name);
        string procNumbers = StringUtilities.ReturnNumbersInString(name, false);

        // If no proc conversion and proc is 3 or less letters, try VORs
        if (convertedProc == name && procWithoutNumbers.Length <= 3)
        {
            return commonData.CustomUserDataAsset.ConvertVorPronunciation(procWithoutNumbers, commonData.PlayerData.PlayerWorldCoord, false) + procNumbers;
        }

        // Updates phonetic
        if (char.IsNumber(convertedProc[convertedProc.Length - 1])) // if last char is number
        {
            if (char.IsLetter(convertedProc[convertedProc.Length - 2])) // if char is letter
            {
                if (char.IsWhiteSpace(convertedProc[convertedProc.Length - 3])) // if char is space
                {
                    var lastLetterWithoutNumber = procWithoutNumbers[procWithoutNumbers.Length - 1].ToString();
                    string postFixLetter = commonData.PhoneticAlphabet.Alphabet.ContainsKey(lastLetterWithoutNumber) ? commonData.PhoneticAlphabet.Alphabet[lastLetterWithoutNumber] : procWithoutNumbers[procWithoutNumbers.Length - 1].ToString();

                    var prefixName = convertedProc[..^3];
                    return prefixName + " " + postFixLetter + " " + procNumbers;
                }

            }
        }

        return convertedProc;
    }

    /// <summary>
    /// Passes the input straight to the custom asset's single-noun conversion.
    /// </summary>
    public static string ConvertSingleNoun(string input, CommonData commonData)
    {
        return commonData.CustomUserDataAsset.ConvertSingleNoun(input);
    }

    public static string ConvertFullStringNouns(string input, CommonData commonData)
    {
        return commonData.CustomUserDataAsset.ConvertFullStringNouns(input);
    }

    /// <summary>
    /// Passes true as the third argument, where ConvertProcedureName passes false, and uses the
    /// player's coordinate.
    /// </summary>
    public static string ConvertAsVor(string input, CommonData commonData)
    {
        return commonData.CustomUserDataAsset.ConvertVorPronunciation(input, commonData.PlayerData.PlayerWorldCoord, true);
    }

    /// <summary>
    /// Returns an empty string for the invalid sentinel. For a VOR, the VOR lookup uses the
    /// waypoint's own coordinate and wins only if it changed the name; every other case uses the
    /// procedure pronunciation.
    /// </summary>
    public static string ConvertWaypoint(Waypoint waypoint, CommonData commonData)
    {
        if (waypoint.Equals(Waypoint.invalidWaypoint))
        {
            return string.Empty;
        }
        else if (waypoint.isVor)
        {
            string tempName = commonData.CustomUserDataAsset.ConvertVorPronunciation(waypoint.nameId, waypoint.worldPos.worldCoord, true);

            if (waypoint.nameId != tempName)
            {
                return tempName;
            }
        }

        return commonData.CustomUserDataAsset.ConvertProcedurePronunciation(waypoint.nameId);
    }

    /// <summary>
    /// Each Replace makes one left-to-right pass, in this order. Example: "left ., turn" becomes
    /// "left , turn" after the first step, then " , " becomes "," and gives "left,turn".
    /// </summary>
    public static string RemovePunctuationAnomalies(string input)
    {
        input = input.Replace(".,", ",");
        input = input.Replace(",,", ",");
        input = input.Replace(", ,", ",");
        input = input.Replace(". .", ".");
        input = input.Replace("..", ".");
        input = input.Replace(" , ", ",");
        input = input.Replace("  ", " ");
        input = input.Replace(" ,", ",");

        return input;
    }

    /// <summary>
    /// Collapses doubled facility words left by appending a title to a name that already had one.
    /// Matching ignores case, and the kept word is capitalized. Example: "approach departure"
    /// becomes "Departure".
    /// </summary>
    public static string RemoveNameAnomalies(string input)
    {
        input = input.Replace("ground ground", "Ground", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("delivery delivery", "Delivery", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("approach approach", "Approach", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("approach departure", "Departure", StringComparison.OrdinalIgnoreCase);
        input = input.Replace("departure approach", "Approach", StringComparison.OrdinalIgnoreCase);

        return input;
    }

    /// <summary>
    /// If the name equals the airport's ICAO id, the airport's full name is used. The name is then
    /// lowercased and stripped of "intl", "international", periods and slashes, and the switch
    /// appends the facility title for the frequency. When commDetails.fromOperations is set,
    /// Ground, Tower, Departure and Approach keep the name with no title. Example: "Foo Intl" on
    /// Tower becomes "foo" plus " Tower".
    /// </summary>
    public static string ConvertFrequencyName(string name, Airport airport, CommDetails commDetails, Phraseology region, bool useTitleFormat)
    {
        string result = string.Empty;

        bool isFAA = region == Phraseology.FAA;

        if (airport != null)
        {
            name = name == airport.icaoId ? airport.name : name;
        }

        name = name.ToLower().Replace("intl", string.Empty);
        name = name.ToLower().Replace(" intl", string.Empty);
        name = name.ToLower().Replace("international", string.Empty);
        name = name.ToLower().Replace(" international", string.Empty);
        name = name.ToLower().Replace(".", string.Empty);
        name = name.ToLower().Replace(@"/", string.Empty);
        name = name.ToLower().Replace("  ", " ");
        name = name.TrimEnd();

        switch (commDetails.frequency)
        {
            case Frequency.ATIS:
                result = name + " Automated Terminal Information Service";
                break;
            case Frequency.Clearance:
                // FAA phraseology calls this position "Clearance"; every other region gets
                // "Delivery".
                result = isFAA ? name + " Clearance" : name + " Delivery";
                break;
            case Frequency.Ground:
                if (commDetails.fromOperations)
                {
                    result = name;
                    break;
                }

                // Strips "ramp" and "ground" so the title is not doubled. Names that mention an
                // apron get no " Ground" suffix.
                name = name.ToLower().Replace("ramp", string.Empty);
                name = name.ToLower().Replace("ground", string.Empty);

                if (!name.Contains("apron", StringComparison.OrdinalIgnoreCase))
                {
                    result = name + " Ground";
                }
                else
                {
                    result = name;
                }

                break;
            case Frequency.Tower:
                if (commDetails.fromOperations)
                {
                    result = name;
                    break;
                }

                name = name.ToLower().Replace("control", string.Empty);
                name = name.ToLower().Replace("tower", string.Empty);
                result = name + " Tower";
                break;
            case Frequency.Departure:
                if (commDetails.fromOperations)
                {
                    result = name;
                    break;
                }

                name = name.ToLower().Replace("departure", string.Empty);
                result = name + " Departure";
                break;
            case Frequency.Approach:
                if (commDetails.fromOperations)
                {
                    result = name;
                    break;
                }

                name = name.ToLower().Replace("approach", string.Empty);
                result = name + " Approach";
                break;
            case Frequency.ApproachDeparture:
                result = useTitleFormat ? name + " Terminal Radar Approach Control" : name ?? "";

                break;
            case Frequency.Center:
                result = name.ToLower(); // Town names are not used, only center name
                break;
        }

        // Collapses leftover pairs. Example: "foo approach" on a Departure frequency becomes "foo
        // approach Departure" and then "foo Departure". The spaces are then tidied and the words
        // capitalized by StringUtilities.
        result = RemoveNameAnomalies(result);

        result = result.Replace("  ", " ");
        result = result.TrimEnd();
        result = StringUtilities.CapitalizeFirstLetterInAllWords(result);

        return result;
    }

    /// <summary>
    /// Random.Range with integer bounds returns 0 or 1, so " airport" is appended about half the
    /// time. ParseAirportName has already removed "Airport", so this adds it back in lowercase.
    /// </summary>
    public static string FormatAirportName(string airportNameRaw)
    {
        TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;

        var airportNameResult = ParseAirportName(airportNameRaw);
        airportNameResult = textInfo.ToTitleCase(airportNameResult.ToLower());

        var postFix = UnityEngine.Random.Range(0, 2) == 0 ? string.Empty : " airport";
        airportNameResult += postFix;

        return airportNameResult;
    }

    /// <summary>
    /// Title-cases first so the capitalized patterns below match whatever the input case. Example:
    /// "FOO RGNL AIRPORT" becomes "Foo Rgnl Airport", then "Foo Airport", then "Foo " with a
    /// trailing space. Hyphens and slashes become spaces, and doubled spaces are not collapsed.
    /// </summary>
    public static string ParseAirportName(string airportNameRaw)
    {
        TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
        airportNameRaw = textInfo.ToTitleCase(airportNameRaw.ToLower());

        airportNameRaw = airportNameRaw.Replace(" Intl", string.Empty);
        airportNameRaw = airportNameRaw.Replace("Intl", string.Empty);
        airportNameRaw = airportNameRaw.Replace("International", string.Empty);
        airportNameRaw = airportNameRaw.Replace(" International", string.Empty);

        airportNameRaw = airportNameRaw.Replace(" Rgnl", string.Empty);
        airportNameRaw = airportNameRaw.Replace("Rgnl", string.Empty);

        airportNameRaw = airportNameRaw.Replace("-", " ");

        airportNameRaw = airportNameRaw.Replace(" / ", " ");
        airportNameRaw = airportNameRaw.Replace("/", " ");

        airportNameRaw = airportNameRaw.Replace("Airport", "");

        return airportNameRaw;
    }

    /// <summary>
    /// FAA phraseology says " point " and every other region says " decimal ". The padding spaces
    /// let the word sit between two digits.
    /// </summary>
    public static string PointDecimal(Phraseology region)
    {
        return region switch
        {
            Phraseology.FAA => " point ",
            _ => " decimal "
        };
    }
}
