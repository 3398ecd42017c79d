/*
 * Converts between the written and spoken forms of radio phraseology. It cleans speech-recognition
 * text into compact digits; turns frequencies, runways, flight numbers, registrations, altitudes,
 * taxi routes, gates and compass bearings into TextSpeakPhrase pairs of display text and speech
 * text; and builds a spoken ATIS from a METAR string. ParseSpeechTranscription chains the cleanup
 * helpers in a fixed order. ParseMetarToAtis walks the METAR tokens, calls the wind,
 * number-to-words and runway helpers, and finishes with a WordConverter pass. The only static
 * state is two number-word dictionaries, which the code here only reads; ParseMetarToAtis also
 * writes the airport's transitionLevel. The altitude and frequency helpers that call
 * UnityEngine.Random can give different speech for the same input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public static partial class StringUtilities {
    /// <summary>
    /// Spoken number words, including the radio forms "tree" and "niner", mapped to digit text for
    /// WordsToNumbers. "hundred" and "thousand" map to bare zeros that are written after the
    /// preceding digit, so "two hundred" first becomes "2 00" and only reads as 200 once spaces are
    /// removed later. Value lengths carry meaning: one character marks a unit, and two characters
    /// ending in 0 mark a tens word.
    /// </summary>
    private static Dictionary<string, string> numberTable = new Dictionary<string, string> {
        {"zero", "0"},
        {"one", "1"},
        {"two", "2"},
        {"three", "3"},
        {"tree", "3"},
        {"four", "4"},
        {"five", "5"},
        {"six", "6"},
        {"seven", "7"},
        {"eight", "8"},
        {"nine", "9"},
        {"niner", "9"},
        {"ten", "10"},
        {"eleven", "11"},
        {"twelve", "12"},
        {"thirteen", "13"},
        {"fourteen", "14"},
        {"fifteen", "15"},
        {"sixteen", "16"},
        {"seventeen", "17"},
        {"eighteen", "18"},
        {"nineteen", "19"},
        {"twenty", "20"},
        {"thirty", "30"},
        {"forty", "40"},
        {"fifty", "50"},
        {"sixty", "60"},
        {"seventy", "70"},
        {"eighty", "80"},
        {"ninety", "90"},
        {"hundred", "00"},
        {"thousand", "000"}
    };

    /// <summary>
    /// Only the ten digit words, used by ReplaceWordWithNumber inside regex matches. Unlike
    /// numberTable it has no "tree" or "niner" and no tens words or multipliers.
    /// </summary>
    private static readonly Dictionary<string, string> numberWords = new Dictionary<string, string>
    {
        {"zero", "0"},
        {"one", "1"},
        {"two", "2"},
        {"three", "3"},
        {"four", "4"},
        {"five", "5"},
        {"six", "6"},
        {"seven", "7"},
        {"eight", "8"},
        {"nine", "9"}
    };

    #region General Parsing/Construction

    /// <summary>
    /// Each stage feeds the next, so the order matters. Punctuation goes first so tokens such as
    /// "two," match numberTable keys. That step deletes every ".", so any decimal point seen by the
    /// last three steps comes from the converters in between. WordsToNumbers leaves space-separated
    /// digits, then the table converter and the two WordConverter passes run. The regex steps then
    /// turn leftover digit words into digits and close the gaps around numbers and decimal points.
    /// </summary>
    public static string ParseSpeechTranscription(this string rawTranscription, SpeechConversionTable transcriptionErrorConverter) {
        string cleanTranscription = rawTranscription;
        cleanTranscription  = RemovePunctuation(cleanTranscription);
        cleanTranscription  = WordsToNumbers(cleanTranscription);
        cleanTranscription  = transcriptionErrorConverter.ConvertSpeech(cleanTranscription);
        cleanTranscription  = WordConverter.ConvertErroneousNumberWords(cleanTranscription);
        cleanTranscription  = WordConverter.ConvertErroneousPhonetics(cleanTranscription);
        cleanTranscription  = RemoveWordNumbersNextToActualNumber(cleanTranscription);
        cleanTranscription  = RemoveSpacesBetweenNumbersWithDecimal(cleanTranscription);
        cleanTranscription  = RemoveLettersInMiddleOfDecimalNumber(cleanTranscription);

        return cleanTranscription;
    }
    
    /// <summary>
    /// Splits on spaces, lowercases every word and rebuilds the text with a space after each word,
    /// so the result ends in a space whenever any word exists. Number words become their
    /// numberTable values. The last two words seen are kept so that a unit can merge into a
    /// preceding tens word, or hundreds can be pulled into a preceding thousand. Example: "Heading
    /// Twenty One" gives "heading 21 ".
    /// </summary>
    public static string WordsToNumbers(this string input) {
        List<string> inputWords = ReturnWordsInStringAsList(input);
        StringBuilder parsedString = new StringBuilder();
        string previous = string.Empty, beforePrevious = string.Empty;
            
        foreach (string word in inputWords) {
            string wordDown = word.ToLower();
            if (!numberTable.ContainsKey(wordDown)) {
                parsedString.Append(wordDown);
                parsedString.Append(" ");
            }
            else {
                // A unit is any single-digit value except zero, so "zero" never merges, and "ten"
                // to "nineteen", having two characters, are not units.
                bool isUnit = numberTable[wordDown].Length == 1 && wordDown != "zero";
                // A unit after a tens word fills its zero ("twenty one" gives 21), and hundreds after
                // thousands take the thousands' zeros ("one thousand two hundred" gives 1 2 00).
                if (isUnit && numberTable.TryGetValue(previous, out string tens) && tens.Length == 2 && tens[1] == '0' && tens != "10") {
                    // Drops the "0 " just written for the tens word. The test only needs a
                    // two-character value ending in 0 that is not "10", so "hundred" ("00") also
                    // qualifies: "two hundred one" goes from "2 00 " to "2 0" and then to "2 01 ",
                    // which reads 201 once spaces are removed.
                    parsedString.Length -= 2;
                }
                else if (wordDown == "hundred" && beforePrevious == "thousand" && numberTable.TryGetValue(previous, out string unit) && unit.Length == 1) {
                    // At this point the buffer ends in the thousand's "000 ", the unit digit and
                    // its space. Starting six characters from the end and removing four therefore
                    // deletes exactly "000 ": "1 000 2 " becomes "1 2 " before "00 " is appended.
                    parsedString.Remove(parsedString.Length - 6, 4);
                }
                // Replacing the whole word with its value is the same as appending the table
                // value.
                parsedString.Append(wordDown.Replace(wordDown, numberTable[wordDown]));
                parsedString.Append(" ");
            }
            // Every word, number or not, moves the history along, so any other word between
            // "twenty" and "one" stops them merging.
            beforePrevious = previous;
            previous = wordDown;
        }
            
        return parsedString.ToString();
    }

    /// <summary>
    /// Gives a delay proportional to text length, 0.05 seconds per character, so a 40-character
    /// message waits 2 seconds. The debug flag in CommonData turns every delay off.
    /// </summary>
    public static float CalculateSpokenDelayForStringSeconds(string input, CommonData commonData) {
        if(commonData.DebugData.SkipOffFrequencyMessageDelays)
            return 0;
        
        return input.Length * 0.05f;
    }

    /// <summary>
    /// Spells a whole number in English words. It peels off millions, thousands and hundreds with
    /// recursive calls, then adds "and" before any remainder below 100 when something came before
    /// it. Tens and units are joined by a hyphen. Example: 1250 gives "one thousand two hundred and
    /// fifty", 21 gives "twenty-one", and -7 gives "minus seven". Math.Abs throws OverflowException
    /// for int.MinValue, so that one value cannot be converted.
    /// </summary>
    public static string NumberToWords(int number) {
        if (number == 0) {
            return "zero";
        }
        
        if (number < 0) {
            return "minus " + NumberToWords(Math.Abs(number));
        }
        
        string words = "";
            
        if ((number / 1000000) > 0) {
            words += NumberToWords(number / 1000000) + " million ";
            number %= 1000000;
        }

        if ((number / 1000) > 0) {
            words += NumberToWords(number / 1000) + " thousand ";
            number %= 1000;
        }

        // Hundreds recurse too, but the value here is at most 9, so it always comes back as a
        // single word.
        if ((number / 100) > 0) {
            words += NumberToWords(number / 100) + " hundred ";
            number %= 100;
        }

        // Example: 105 gives "one hundred and five"; 100 skips this block because nothing remains.
        if (number > 0) {
            if (words != "")
                words += "and ";
            
            string[] units = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", 
                "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
            
            string[] tens = { "zero", "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

            if (number < 20) {
                words += units[number];
            }
            
            else {
                words += tens[number / 10];
                if ((number % 10) > 0) {
                    words += "-" + units[number % 10];
                }
            }
        }
        // Multiples of 100, 1000 or a million end with the group word and a space, which is
        // trimmed. words is never empty here because zero and negatives returned earlier.
        if (words[words.Length-1] == ' ')
        {
            words = words.TrimEnd();
        }
        return words;
    }

    /// <summary>
    /// Joins digit groups split by whitespace first, then deletes each of . , - ' / ! ? $ : and
    /// backslash. Decimal points go too, so "121.5" becomes "1215", and hyphenated words fuse, so
    /// "x-ray" becomes "xray".
    /// </summary>
    public static string RemovePunctuation(string input) {
        return RemoveSpacesBetweenNumbers(input.Trim()).Replace(".", string.Empty).Replace(",", string.Empty).Replace("-", string.Empty).Replace("'", string.Empty)
            .Replace("/", string.Empty).Replace("!", string.Empty).Replace("?", string.Empty).Replace("$", string.Empty).Replace(":", string.Empty).Replace("\\", string.Empty);
    }

    /// <summary>
    /// Trims and removes every space, so "2 7 left" becomes "27left".
    /// </summary>
    public static string RemoveSpaces(string input) {
        return RemoveSpacesBetweenNumbers(input.Trim()).Replace(" ", string.Empty);
    }

    /// <summary>
    /// Lowercases before stripping, so the result is lowercase with none of the listed punctuation
    /// and no spaces: "Runway 2-7, Left" becomes "runway27left".
    /// </summary>
    public static string RemovePunctuationAndSpaces(string input) {
        input = input.ToLower();
        input = RemovePunctuation(input);
        input = RemoveSpaces(input);
        return input;
    }

    /// <summary>
    /// Prepares spoken numbers for parsing: lowercases, drops commas and hyphens, turns " point "
    /// into ".", then removes any "." that is not between two digits. The "point" swap must come
    /// before that last step, so "121 point 5." gives "121.5." and then "121.5". " point " needs a
    /// space on both sides to match.
    /// </summary>
    public static string ReturnParseReadyString(string input)
    {
        input = input.ToLower();
        input = input.Replace(",", "");
        input = input.Replace(" point ", ".");
        input = input.Replace("-", string.Empty);
        input = RemoveDecimalsNotWithinDigits(input);
        return input;
    }

    /// <summary>
    /// Only ASCII 0 to 9 count, and an empty string returns true.
    /// </summary>
    public static bool ReturnIsOnlyDigits(string input) {
        foreach (char c in input) {
            if (c < '0' || c > '9')
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds runway speech by replacing the digit group with itself (spaced out when asked) plus a
    /// space, then spelling a final L, R or C. Example with addSpaces: "27L" gives "2 7  Left". The
    /// input needs at least one digit, because StringBuilder.Replace throws ArgumentException on an
    /// empty search string.
    /// </summary>
    public static string ParseSpokenRunway(string input, bool addSpaces = false) {
        string numbers = ReturnNumbersInString(input, false);
        string spokenNumbers = numbers;
        
        if (addSpaces) 
            spokenNumbers = AddSpacesBetweenCharacters(spokenNumbers);
        
        StringBuilder parsedString = new StringBuilder(input);
        parsedString.Replace(numbers, spokenNumbers + " ");

        if (input.EndsWith("L"))
            parsedString.Replace("L", "Left");
        
        if (input.EndsWith("R")) 
            parsedString.Replace("R", "Right");
        
        if (input.EndsWith("C"))
            parsedString.Replace("C", "Center");

        return parsedString.ToString();
    }

    /// <summary>
    /// Splits a procedure name whose last two characters are a digit and a letter. The text becomes
    /// "NAME 4K", and the speech replaces the letter with its PhoneticAlphabet word, or the
    /// character itself when that is missing. Names under two characters are logged and returned
    /// unchanged. Names that fail the digit-letter test keep their raw text and get speech from
    /// WordConverter.ConvertProcedureName.
    /// </summary>
    public static TextSpeakPhrase ParseProcedureName(string nameRaw, CommonData commonData) {
        if (nameRaw.Length < 2) {
            EventLogger.LogError("Trying to parse procedure name " + nameRaw + " but it is too short!");
            return new TextSpeakPhrase(nameRaw, nameRaw);
        }
        
        string phraseRaw, phraseSpoken;
        char[] chars = nameRaw.ToCharArray(); 
        int index = nameRaw.Length - 1;
        
        // The hand-off happens only when the last character is not a letter and the one before it
        // is not a number. If either test passes, the final two characters are taken as the digit
        // and letter, whatever they are.
        if (!char.IsLetter(chars[index]) && !char.IsNumber(chars[index - 1])) {
            phraseRaw = WordConverter.ConvertProcedureName(nameRaw, commonData);
            return new TextSpeakPhrase(nameRaw, phraseRaw);
        }
        
        char numberChar = chars[index - 1];
        char letterChar = chars[index];
        
        string letterSpoken = commonData.PhoneticAlphabet.Alphabet.ContainsKey(letterChar.ToString()) ? commonData.PhoneticAlphabet.Alphabet[letterChar.ToString()] : chars[index].ToString();
        
        string name = RemoveSpaces(nameRaw);
        // The length comes from the space-free name, so only the final digit and letter are
        // dropped.
        name = name.Substring(0, name.Length - 2);

        // Example: "ABCDE4K" gives text "ABCDE 4K" and speech "ABCDE 4" followed by the alphabet's
        // word for K.
        phraseRaw = name + " " + numberChar + letterChar;
        phraseSpoken = name + " " + numberChar + letterSpoken;

        return new TextSpeakPhrase(phraseRaw, phraseSpoken);
    }
    
    /// <summary>
    /// Builds an approach name such as "R-NAV-Y 27L" and its speech from the type, an optional
    /// suffix and an optional runway. The runway's L, R or C side is the first non-digit after a
    /// digit. Digits in the procedure suffix replace the runway number, and a letter suffix is
    /// spoken through the phonetic alphabet.
    /// </summary>
    public static TextSpeakPhrase ParseApproachProcedureNameFacilities(string procedureType, string procedureSuffix, string procedureRunway, PhoneticAlphabet phoneticAlphabet) {
        string procedureRaw;
        string runwayNumber = string.Empty;
        string procedureSuffixSpoken = string.Empty;
        string procedureSuffixRaw = string.Empty;
        string runwaySuffix = string.Empty;
        string runwaySpoken = string.Empty;
        string runwaySpokenPrior = string.Empty;
        
        if(procedureRunway != "") {
            bool hasDigitAppeared = false;
            // The scan stops at the first non-digit that follows a digit, so only that character
            // can set the side. Anything other than L, R or C leaves the side empty.
            for (int i = 0; i < procedureRunway.Length; i++) {
                if (char.IsDigit(procedureRunway[i])) {
                    hasDigitAppeared = true;
                }
                else if (hasDigitAppeared) {
                    if(procedureRunway[i] == 'L') {
                        runwaySuffix = "L";
                        runwaySpoken = " Left ";
                    }
                    else if(procedureRunway[i] == 'R') {
                        runwaySuffix = "R";
                        runwaySpoken = " Right ";
                    }
                    else if(procedureRunway[i] == 'C') {
                        runwaySuffix = "C";
                        runwaySpoken = " Center ";
                    }
                    break;
                }
            }
            runwayNumber = ReturnNumbersInString(procedureRunway, false);
        }

        if(procedureSuffix != "") {
            // A numeric suffix overrides runwayNumber, even when a runway was given, and is spoken
            // as its digits.
            if (ReturnHasNumbersInString(procedureSuffix)) {
                runwayNumber = ReturnNumbersInString(procedureSuffix, false);
                procedureSuffixSpoken = runwayNumber;
            }
            else {
                // A letter suffix is looked up exactly as given; it is not uppercased here.
                procedureSuffixSpoken = phoneticAlphabet.Alphabet[procedureSuffix];
            }

            procedureSuffixRaw = procedureSuffix;
        }

        string readbackTypeRaw;
        // Only three type names get readback forms; every other type string passes through
        // unchanged.
        switch (procedureType) {
            case "RNAV":
                readbackTypeRaw = "R-NAV";
                break;
            case "LOCALIZER":
                readbackTypeRaw = "Localizer";
                break;
            case "LOCALIZER_BACK_COURSE":
                readbackTypeRaw = "Localizer Backcourse";
                break;
            default:
                readbackTypeRaw = procedureType;
                break;
        }

        // Example: type "RNAV", suffix "Y", runway "27L" gives text "R-NAV-Y 27L"; with no suffix
        // it would be "R-NAV 27L".
        procedureRaw = string.IsNullOrEmpty(procedureSuffixRaw) ? readbackTypeRaw + " " + runwayNumber + runwaySuffix : readbackTypeRaw + "-" + procedureSuffixRaw + " " + runwayNumber + runwaySuffix;
        runwaySpokenPrior = procedureRunway != "" ? " runway " : string.Empty;
        // The same example speaks as "R-NAV ", the word for Y, then " runway 27 Left ". " runway "
        // appears only when a runway string was supplied, and the side word keeps its surrounding
        // spaces.
        string procedureSpoken = readbackTypeRaw + " " + procedureSuffixSpoken + runwaySpokenPrior + runwayNumber + runwaySpoken;
        return new TextSpeakPhrase(procedureRaw, procedureSpoken);
    }

    /// <summary>
    /// ICAO keeps the identifier as it is. Other regions drop one leading zero, so "09L" becomes
    /// "9L". For those regions the input must be non-empty, because its first character is read.
    /// </summary>
    public static string RunwayRemoveLeadingZeroForRegion(string input, Phraseology region) {
        if(region == Phraseology.ICAO) return input;
        if (input.ToCharArray()[0] != '0') return input;
        return input.Remove(0, 1);
    }

    /// <summary>
    /// Only letters are checked, so digits and symbols are ignored, and a string with no letters,
    /// or an empty one, counts as all upper case.
    /// </summary>
    public static bool GetStringAllUpper(this string input) {
        for (int i = 0; i < input.Length; i++)
        {
            // Check if the character is a letter
            if (char.IsLetter(input[i]) && !char.IsUpper(input[i]))
            {
                return false;
            }
        }

        return true;
    }
    
    /// <summary>
    /// Mirror of GetStringAllUpper: true when no letter is upper case, including strings with no
    /// letters at all.
    /// </summary>
    public static bool GetStringAllLower(string input) {
        for (int i = 0; i < input.Length; i++) {
            // Check if the character is a letter
            if (char.IsLetter(input[i]) && char.IsUpper(input[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Frequencies containing ".000" keep one zero, so "121.000" gives "121.0". Anything else loses
    /// every trailing zero, so "118.700" gives "118.7".
    /// </summary>
    public static string RemoveAllButOneTrailingZero(string input) {
        if (input.Contains(".000")) {
            return input.Replace(".000", ".0");
        }

        return RemoveAllTrailingZeros(input);
    }

    public static string RemoveAllTrailingZeros(string input) {
        return input.TrimEnd('0');
    }

    /// <summary>
    /// Reports whether the character right after the first occurrence of tag is a period or a
    /// comma. Returns false when the tag ends the string.
    /// </summary>
    public static bool ReturnIndexIsPeriodCommaAtTag(string input, string tag) {
        int tagIndex = input.IndexOf(tag) + tag.Length;
        if (tagIndex >= input.Length) {
            return false;
        }
        
        return input[tagIndex] == '.' || input[tagIndex] == ',';
    }

    /// <summary>
    /// Reports whether the character right before the first occurrence of tag is a space. The tag
    /// must be present and not at the start, or the index falls outside the string.
    /// </summary>
    public static bool ReturnIndexIsSpaceAtTag(string input, string tag) {
        int tagIndex = input.IndexOf(tag) - 1;
        return input[tagIndex] == ' ';
    }

    /// <summary>
    /// Tidies punctuation after phrases are joined. It collapses comma and period pairs, strips one
    /// leading comma and then one leading space, strips one trailing space, and turns a final comma
    /// into a period. Example: "Climb ,, descend ," gives "Climb , descend ," after the pair step,
    /// "Climb, descend," after the space-comma step, and "Climb, descend." at the end.
    /// </summary>
    public static string RemoveCommaAnomalies(string input) {
         input = input.Replace(".,", ",");
         input = input.Replace(",,", ",");
         input = input.Replace(", ,", ",");
         input = input.Replace(" ,", ",");
         input = input.Replace(". .", ".");
         input = input.Replace("..", ".");
        
         if(input.StartsWith(',')) {
             input = input.Remove(0, 1);
         }

         if (input.StartsWith(' '))
         {
             input = input.Remove(0, 1);
         }

         if (input.EndsWith(' '))
         {
             input = input.Remove(input.ToCharArray().Length - 1, 1);
         }

         if(input.EndsWith(',')) {
            char[] charArr = input.ToCharArray();
            charArr[charArr.Length - 1] = '.';
            input = new string(charArr);
        }

        return input;
    }

    /// <summary>
    /// Spells one digit for digit-by-digit readouts, with 9 as "niner". Any other character is
    /// logged and read as "zero".
    /// </summary>
    private static string ToSpokenNumber(char c) {
        switch (c) {
            case '1':
                return "one";
            case '2':
                return "two";
            case '3':
                return "three";
            case '4':
                return "four";
            case '5':
                return "five";
            case '6':
                return "six";
            case '7':
                return "seven";
            case '8':
                return "eight";
            case '9':
                return "niner";
            case '0':
                return "zero";
            default: 
                EventLogger.LogError($"Illegal character seen, returning 'zero' {c}");
                return "zero";
        }
    }

    private static string Hyphenate(string strIn) {
        return $"-{strIn}";
    }

    /// <summary>
    /// Copies the input but skips any dash that directly follows another dash, so "a--b" becomes
    /// "a-b" and a lone dash stays.
    /// </summary>
    private static string RemoveDuplicateDashes(string strIn) {
        char DASH = '-';
        bool seenDash = false;
        string strOut = "";
        foreach(char c in strIn.ToCharArray()) {
            if (c == DASH) {
                if (seenDash) {
                    continue;
                }
                seenDash = true;
            }
            else {
                seenDash = false;
            }
            strOut = $"{strOut}{c}";
        }

        return strOut;
    }

    /// <summary>
    /// Turns display text into a dash-joined token. Text inside parentheses is dropped, digits
    /// become words, whitespace becomes a dash, letters and dashes are kept, and other characters
    /// vanish. Null or empty text gives null. Example: "AB 12" builds "AB--one-two" and returns
    /// "AB-one-two". "12" gives "one-two", because a digit at the very start gets no leading dash.
    /// </summary>
    public static string ConvertToVocabulary ( string text ) {
        if ( string.IsNullOrEmpty ( text ) ) {
            return null;
        }

        string textTrimmed = text.Trim ();

        bool hasNumber = false;
        bool inParens = false;
        bool isAtStart = true;
        char previousChar = ' ';
        string textVocabulary = "";

        foreach ( char c in textTrimmed.ToCharArray () ) {
            if ( inParens ) {
                if ( c == ')' ) {
                    inParens = false;
                }

                continue;
            }

            // previousChar already holds the current character when whitespace is tested, so each
            // whitespace character appends a dash. RemoveDuplicateDashes at the end merges the
            // resulting runs.
            previousChar = c;
            if ( char.IsNumber ( c ) ) {
                hasNumber = true;
                string numberText = Hyphenate( ToSpokenNumber ( c ) ) ;
                if ( isAtStart ) {
                    numberText = ToSpokenNumber ( c );
                    isAtStart = false;
                }

                textVocabulary = $"{textVocabulary}{numberText}";
                continue;
            }

            if ( char.IsWhiteSpace ( c ) ) {
                if ( previousChar != '-' ) {
                    textVocabulary = $"{textVocabulary}-";
                    previousChar = '-';
                }

                continue;
            }

            isAtStart = false;
            if ( char.IsLetter ( c ) || c == '-' ) {
                // Once any digit has been seen, every later letter gets its own leading dash:
                // "1AB" gives "one-A-B".
                if ( hasNumber ) {
                    textVocabulary = $"{textVocabulary}-{c}";
                }
                else {
                    textVocabulary = $"{textVocabulary}{c}";
                }

                continue;
            }

            // An opening parenthesis skips everything up to and including the next ")"; nesting is
            // not counted. Any other character, such as punctuation, is dropped.
            if ( c == '(' ) {
                inParens = true;
            }
        }

        return RemoveDuplicateDashes ( textVocabulary );
    }

    #endregion

    #region Flights & Aircraft
    
    /// <summary>
    /// Builds the spoken form of a flight number. For ICAO, a trailing letter becomes a space and
    /// its phonetic word. The digits are then grouped: three digits read as one digit and a pair,
    /// four or more as two pairs from the first four digits, and fewer than three return the text
    /// with only the suffix swapped. Other regions read every character alone, digits as words and
    /// letters phonetically, each followed by a space. For ICAO the input must be non-empty,
    /// because its last character is read first.
    /// </summary>
    public static string ParseFlightNumberToSpoken(string input, Phraseology region) {
        if (region == Phraseology.ICAO) {
            string suffixString = string.Empty;
            char suffixChar = input[input.Length - 1];
            
            // Check if the last character is a letter
            if (char.IsLetter(suffixChar)) {
                // e.g. numeric appended by a phonetic letter
                suffixString = $" {ConvertToPhonetic(suffixChar)}";
            }

            if(!string.IsNullOrEmpty(suffixString)) {
                input = input.Substring(0, input.Length - 1) + suffixString;
            }

            string numbers = ReturnNumbersInString(input, false);
            // Example for three digits: "345" gives "3 forty-five" (the first digit stays a
            // numeral), and "305" gives "3 0 5".
            if (numbers.Length < 4) {
                if (numbers.Length == 3) {
                    char c = numbers[0];
                    int rawNumber = int.Parse(numbers.Substring(1, 2));
                    // For three digits, a second pair below 10 is spoken as separate digits,
                    // followed by any suffix.
                    if (rawNumber < 10) {
                        return $"{numbers[0]} {numbers[1]} {numbers[2]}{suffixString}";
                    }
                    string numberWords = NumberToWords(rawNumber);
                    return $"{c} {numberWords}{suffixString}";
                }

                return input;
            }

            string readback1 = "";
            // A pair with a leading zero reads as "zero" plus its second digit, so "0512" gives
            // "zero five twelve", while "1234" gives "twelve thirty-four".
            if (numbers.Substring(0, 1) == "0") {
                readback1 = NumberToWords(0) + " " + NumberToWords(int.Parse(numbers[1].ToString()));
            }
            else {
                readback1 = numbers.Substring(0, 2);
                readback1 = ReturnNumbersInString(readback1, false);
                readback1 = NumberToWords(int.Parse(readback1));
            }

            string readback2 = "";
            if (numbers.Substring(2, 1) == "0") {
                readback2 = NumberToWords(0) + " " + NumberToWords(int.Parse(numbers[3].ToString()));
            }
            else {
                readback2 = numbers.Substring(2, 2);
                readback2 = ReturnNumbersInString(readback2, false);
                readback2 = NumberToWords(int.Parse(readback2));
            }
            
            return $"{readback1} {readback2}{suffixString}";
        }

        // FAA
        else {
            // Example: "AB1" gives "alpha bravo one " with a trailing space. Characters that are
            // neither digits nor letters read as "unknown".
            string s = "";
            foreach ( char c in input) {
                if (char.IsDigit(c)) {
                    s += NumberToWords ( int.Parse(c.ToString()) );
                }
                else {
                    s += ConvertToPhonetic ( c );
                }
                s += " ";
            }
            return s;
        }
    }
    
    /// <summary>
    /// Same character-by-character reading as the non-ICAO flight number branch: "N12" gives
    /// "november one two ", trailing space included.
    /// </summary>
    public static string ParseRegistrationToSpoken(string input) {
        string s = "";
        foreach ( char c in input) {
            if (char.IsDigit(c)) {
                s += NumberToWords ( int.Parse(c.ToString()) );
            }
            else {
                s += ConvertToPhonetic ( c );
            }
            s += " ";
        }
        return s;
    }

    #endregion

    #region Airports

    /// <summary>
    /// Looks up the airport by ICAO code and the comm entry for this frequency and runway, then
    /// trims trailing zeros for the text. The speech goes through ParseRadioShorthandToWords, with
    /// each "." swapped for the region's decimal word from WordConverter.PointDecimal.
    /// </summary>
    public static TextSpeakPhrase ReturnTextSpeakFrequencyByAirport(string airportIcao, Frequency targetFrequency, Phraseology region, CommonData commonData, string targetRunway)
    {
        string commRaw = commonData.AirportData.AirportsByIcao[airportIcao].ReturnCommDetailsByFrequency(targetFrequency, targetRunway).commValue;
        string commRawParsed = RemoveAllButOneTrailingZero(commRaw);
        string commPostProcessing = ParseRadioShorthandToWords(commRawParsed, region).Replace(".", WordConverter.PointDecimal(region)); 
        return new TextSpeakPhrase(commRawParsed, commPostProcessing);
    }
    
    /// <summary>
    /// Same as the airport form, but starts from a comm value already in hand, so no lookup is
    /// involved.
    /// </summary>
    public static TextSpeakPhrase ReturnTextSpeakFrequencyByComm(string commValue, Phraseology region)
    {
        string commRawParsed = RemoveAllButOneTrailingZero(commValue);
        string commPostProcessing = ParseRadioShorthandToWords(commRawParsed, region).Replace(".", WordConverter.PointDecimal(region)); 
        return new TextSpeakPhrase(commRawParsed, commPostProcessing);
    }

    /// <summary>
    /// Spells the side letter after "Runway" and two digits: "Runway 09R" gives "Runway 09 right".
    /// "Runway 27" stays "Runway 27" once the trailing space is trimmed. Text without a match is
    /// returned as it is.
    /// </summary>
    public static string ConvertRunwayShorthandToFull(this string input) {
        var regex = new Regex(@"Runway (\d{2})([LRC]?)", RegexOptions.IgnoreCase);
        return regex.IsMatch(input) ? regex.Replace(input, RunwayEvaluator) : input;
    }
 
    /// <summary>
    /// Group 1 holds the two digits and group 2 the optional side letter, which maps to left, right
    /// or center, or to nothing when it is empty.
    /// </summary>
    private static string RunwayEvaluator( Match match ) {
        string number = match.Groups[1].Value;
        string letter = match.Groups[2].Value;

        string fullLetter = letter switch {
            "L" => "left",
            "R" => "right",
            "C" => "center",
            _ => "" };

        return $"Runway {number} {fullLetter}".Trim();
    }

    /// <summary>
    /// The taxiways of the route, in order. Each is spoken by its letters (phonetic) and digits,
    /// except a name that is a whole word (INNER, OUTER, LINK), which is spoken as that word.
    /// </summary>
    public static TextSpeakPhrase ParseTaxiRoute(TaxiReadback taxiReadback, CommonData commonData) {
        List<string> speak = new List<string>();
        foreach (string taxiway in taxiReadback.taxiIcao) {
            // Names longer than two characters made only of letters count as words; "A1", "B" or
            // "TL" are spelled instead.
            bool isWord = taxiway.Length > 2 && taxiway.All(char.IsLetter);
            speak.Add(isWord ? CapitalizeFirstInString(taxiway) : ParsePhoneticAlphabet(taxiway, commonData.PhoneticAlphabet));
        }
        // Text and speech are both joined with ", ", so each taxiway keeps the same position in
        // both strings.
        return new TextSpeakPhrase(string.Join(", ", taxiReadback.taxiIcao), string.Join(", ", speak));
    }

    /// <summary>
    /// Joins the route and its hold-short clause with no separator of its own. ParseTaxiHoldShort,
    /// with punctuation on, supplies ". " and the " Hold short runway " lead-in, and gives empty
    /// strings when there is no hold short.
    /// </summary>
    public static TextSpeakPhrase ParseTaxiRouteFull(TaxiReadback taxiReadback, Phraseology region, CommonData commonData) {
        TextSpeakPhrase taxiRoute = ParseTaxiRoute(taxiReadback, commonData);
        TextSpeakPhrase taxiHoldShort = ParseTaxiHoldShort(taxiReadback, true, region);

        string textBuilder = taxiRoute.text + taxiHoldShort.text;
        string speakBuilder = taxiRoute.speak + taxiHoldShort.speak;
        return new TextSpeakPhrase(textBuilder, speakBuilder);
    }

    /// <summary>
    /// Builds a spoken gate name. Name and suffix are lowercased and stripped of underscores and
    /// the words none, gate, ramp and parking. A single remaining letter is spelled with the
    /// phonetic alphabet; a longer name stays lowercase. For a single-letter suffix, the words
    /// "Lima" and "Romeo" in its phonetic form are then swapped for Left and Right. Empty parts
    /// keep their separating spaces, so the output can hold double or trailing spaces.
    /// </summary>
    public static string ParseGateNameSpoken(GateDetails.GateType gateType, int gateNumber, string gateName, string gateSuffix, CommonData commonData) {
        string parsedGateName = gateName.ToLower();
        parsedGateName = parsedGateName.Replace("_", string.Empty);
        parsedGateName = parsedGateName.Replace("none", string.Empty);
        parsedGateName = parsedGateName.Replace("gate", string.Empty);
        parsedGateName = parsedGateName.Replace("ramp", string.Empty);
        parsedGateName = parsedGateName.Replace("parking", string.Empty);

        string parsedGateSuffix = gateSuffix.ToLower();
        parsedGateSuffix = parsedGateSuffix.Replace("_", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("none", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("gate", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("ramp", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("parking", string.Empty);
        parsedGateSuffix = parsedGateSuffix.ToUpper();

        if (parsedGateName.Length == 1) {
            parsedGateName = ParsePhoneticAlphabet(parsedGateName, commonData.PhoneticAlphabet);
        }

        if (parsedGateSuffix.Length == 1) {
            parsedGateSuffix = ParsePhoneticAlphabet(parsedGateSuffix, commonData.PhoneticAlphabet);
            parsedGateSuffix = parsedGateSuffix.Replace("Lima", "Left");
            parsedGateSuffix = parsedGateSuffix.Replace("Romeo", "Right");
        }

        string gateTypeParsed = CapitalizeFirstInSentence(gateType.ToString());
        return $"{gateTypeParsed} {parsedGateName} {gateNumber} {parsedGateSuffix}";
    }

    /// <summary>
    /// Same stripping as the spoken form, but name and suffix are uppercased and joined with no
    /// spaces: name "gate_b", number 12, suffix "none" gives "B12".
    /// </summary>
    public static string ParseGateSampleName(int gateNumber, string gateName, string gateSuffix) {
        string parsedGateName = gateName.ToLower();
        parsedGateName = parsedGateName.Replace("_", string.Empty);
        parsedGateName = parsedGateName.Replace("none", string.Empty);
        parsedGateName = parsedGateName.Replace("gate", string.Empty);
        parsedGateName = parsedGateName.Replace("ramp", string.Empty);
        parsedGateName = parsedGateName.Replace("parking", string.Empty);
        parsedGateName = parsedGateName.ToUpper();

        string parsedGateSuffix = gateSuffix.ToLower();
        parsedGateSuffix = parsedGateSuffix.Replace("_", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("none", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("gate", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("ramp", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("parking", string.Empty);
        parsedGateSuffix = parsedGateSuffix.ToUpper();

        return $"{parsedGateName}{gateNumber}{parsedGateSuffix}";
    }

    /// <summary>
    /// Like ParseGateSampleName, with the gate type in front, capitalized by
    /// CapitalizeFirstInSentence and followed by a space: "{Type} B12".
    /// </summary>
    public static string ParseGateName(GateDetails.GateType gateType, int gateNumber, string gateName, string gateSuffix) {
        string parsedGateName = gateName.ToLower();
        parsedGateName = parsedGateName.Replace("_", string.Empty);
        parsedGateName = parsedGateName.Replace("none", string.Empty);
        parsedGateName = parsedGateName.Replace("gate", string.Empty);
        parsedGateName = parsedGateName.Replace("ramp", string.Empty);
        parsedGateName = parsedGateName.Replace("parking", string.Empty);
        parsedGateName = parsedGateName.ToUpper();

        string parsedGateSuffix = gateSuffix.ToLower();
        parsedGateSuffix = parsedGateSuffix.Replace("_", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("none", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("gate", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("ramp", string.Empty);
        parsedGateSuffix = parsedGateSuffix.Replace("parking", string.Empty);
        parsedGateSuffix = parsedGateSuffix.ToUpper();

        string gateTypeParsed = CapitalizeFirstInSentence(gateType.ToString());
        return $"{gateTypeParsed} {parsedGateName}{gateNumber}{parsedGateSuffix}";
    }

    /// <summary>
    /// Removes "Gate", "Ramp" and "Cargo" in any case and trims, so "Cargo Ramp 5" becomes "5".
    /// </summary>
    public static string TrimGateName(string gateName) {
        gateName = gateName.Replace("Gate", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Replace("Ramp", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Replace("Cargo", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Replace("Cargo Ramp", string.Empty, StringComparison.OrdinalIgnoreCase);
        gateName = gateName.Trim();
        return gateName;
    }

    /// <summary>
    /// Describes only the first hold-short runway; with none, both strings are empty. With
    /// punctuation the clause starts with ". " and a capital "Hold"; otherwise it starts with a
    /// lowercase " hold". The runway passes through RunwayRemoveLeadingZeroForRegion, and only the
    /// speech spells L, C and R. The fixed lead-in holds none of those capitals, so only the
    /// identifier changes. Example, non-ICAO "09L" without punctuation: text " hold short runway
    /// 9L", speech " hold short runway 9 Left".
    /// </summary>
    public static TextSpeakPhrase ParseTaxiHoldShort(TaxiReadback taxiReadback, bool addPunctuation, Phraseology region) {
        StringBuilder textBuilder = new StringBuilder();
        StringBuilder speakBuilder= new StringBuilder();

        if (taxiReadback.runwayHoldShorts.Count > 0) {
            if (addPunctuation) {
                textBuilder.Append(". ");
                speakBuilder.Append(". ");
            }

            StringBuilder textBuilderProcedureRunway = new StringBuilder();
            StringBuilder speakBuilderProcedureRunway = new StringBuilder();

            if (addPunctuation) {
                textBuilderProcedureRunway.Append(" Hold short runway ");
                speakBuilderProcedureRunway.Append(" Hold short runway ");
            }
            else {
                textBuilderProcedureRunway.Append(" hold short runway ");
                speakBuilderProcedureRunway.Append(" hold short runway ");
            }

            string runway = RunwayRemoveLeadingZeroForRegion(taxiReadback.runwayHoldShorts[0].RunwayIdentifier, region);
            textBuilderProcedureRunway.Append(runway);
            speakBuilderProcedureRunway.Append(runway);
            speakBuilderProcedureRunway.Replace("L", " Left");
            speakBuilderProcedureRunway.Replace("C", " Center");
            speakBuilderProcedureRunway.Replace("R", " Right");

            textBuilder.Append(textBuilderProcedureRunway);
            speakBuilder.Append(speakBuilderProcedureRunway);
        }

        string text = textBuilder.ToString();
        string speak = speakBuilder.ToString();

        return new TextSpeakPhrase(text, speak);
    }

    #endregion

    #region Various Phraseology Stuff
    
    /// <summary>
    /// Picks QNH or altimeter by what the METAR actually holds, through GetQNHOrAltimeterFromMetar,
    /// and returns a label with the phrase. In the ICAO branch an "A2992" group gives text "A29.92"
    /// and speech "altimeter 2992". Otherwise text and speech are both "QNH " plus the Q-group
    /// digits.
    /// </summary>
    public static (string, TextSpeakPhrase) ReturnAltimeterParsed(string metarRaw, Phraseology region) {
        // The incoming region only sets the first choice; it is then replaced by the phraseology
        // whose value was found.
        region = GetQNHOrAltimeterFromMetar(region, metarRaw, false).Item2;
        TextSpeakPhrase textSpeakPhrase = region == Phraseology.ICAO ?
            new TextSpeakPhrase("A" + GetAltimeterFromMetar(metarRaw, true), "altimeter " + GetAltimeterFromMetar(metarRaw, false)) :
            new TextSpeakPhrase("QNH " + GetQNHFromMetar(metarRaw), "QNH " + GetQNHFromMetar(metarRaw));
        return (region == Phraseology.ICAO ? "Altimeter" : "QNH", textSpeakPhrase);
    }

    /// <summary>
    /// Spells text letter by letter with PhoneticAlphabet words, separated by single spaces with
    /// none at the end. Characters missing from the alphabet are kept as they are. A dash is the
    /// exception: it copies the rest of the input, dash included, and stops. Example: with A in the
    /// alphabet, "A-1" gives the word for A, a space, then "-1". Null or empty input returns an
    /// empty string.
    /// </summary>
    public static string ParsePhoneticAlphabet(string input, PhoneticAlphabet phoneticAlphabet) {
        if (string.IsNullOrEmpty(input)) {
            return string.Empty;
        }

        input = input.ToUpper();
        StringBuilder stringBuilder = new StringBuilder();
        
        for (int i = 0; i < input.Length; i++) {
            string letter = input[i].ToString();
            if (!phoneticAlphabet.Alphabet.ContainsKey(letter)) {
                if (letter == "-") {
                    stringBuilder.Append(input.Substring(i));
                    return stringBuilder.ToString();
                }

                stringBuilder.Append(letter);
                
                if (i < input.Length - 1) {
                    stringBuilder.Append(" ");
                }
            }
            
            else {
                stringBuilder.Append(phoneticAlphabet.Alphabet[letter]);
                
                if (i < input.Length - 1) {
                    stringBuilder.Append(" ");
                }
            }
        }
        
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Repeatedly unwraps the first tag1 pair, keeping its inner text, and after each unwrap
    /// deletes the first tag2 pair together with its content. String.Replace changes every
    /// identical copy of the matched span. The loop ends when tag1Start is gone or no tag1End
    /// remains.
    /// </summary>
    public static string ParseReplacementTags(string input, string tag1Start, string tag1End, string tag2Start, string tag2End) {
        if (!input.Contains(tag1Start)) {
            return input;
        }

        string inputTrimmed = input;
        while (inputTrimmed.Contains(tag1Start)) {
            if (!inputTrimmed.Contains(tag1End)) {
                break;
            }

            string textBetweenTags = GetStringBetweenTags(inputTrimmed, tag1Start, tag1End);
            string textPlusTags = GetStringWithTags(inputTrimmed, tag1Start, tag1End);
            inputTrimmed = inputTrimmed.Replace(textPlusTags, textBetweenTags);

            if (inputTrimmed.Contains(tag2Start) && inputTrimmed.Contains(tag2End)) {
                textPlusTags = GetStringWithTags(inputTrimmed, tag2Start, tag2End);
                inputTrimmed = inputTrimmed.Replace(textPlusTags, string.Empty);
            }
        }

        return inputTrimmed;
    }
    
    /// <summary>
    /// Wraps the bearing into 0 to 360, so -90 becomes 270 (west), then picks one of eight
    /// 45-degree sectors centred on the compass points. A value of exactly 337.5 fails the north
    /// test and ends as northwest, while 22.5 is northeast.
    /// </summary>
    public static string GetCompassDirectionCardinal(float bearing) {
        bearing %= 360;
        if (bearing < 0) bearing += 360;
        
        if (bearing > 337.5f || bearing < 22.5f) {
            return "north";
        }
        
        if (bearing >= 22.5f && bearing < 67.5f) {
            return "northeast";
        }
        
        if (bearing >= 67.5f && bearing < 112.5f) {
            return "east";
        }
        
        if (bearing >= 112.5f && bearing < 157.5f) {
            return "southeast";
        }
        
        if (bearing >= 157.5f && bearing < 202.5f) {
            return "south";
        }
        
        if (bearing >= 202.5f && bearing < 247.5f) {
            return "southwest";
        }

        if (bearing >= 247.5f && bearing < 292.5f) {
            return "west";
        }
        
        return "northwest";
    }

    /// <summary>
    /// Same wrap as the eight-point version, but with four 90-degree sectors. The lower edges 45,
    /// 135, 225 and 315 belong to east, south, west and north.
    /// </summary>
    public static string GetCompassDirectionCardinalPrimaryPoints(float bearing) {
        bearing %= 360;
        if (bearing < 0) bearing += 360;
        if (bearing >= 315 || bearing < 45) {
            return "north";
        }
        if (bearing >= 45 && bearing < 135) {
            return "east";
        }
        if (bearing >= 135 && bearing < 225) {
            return "south";
        }
        if (bearing >= 225 && bearing < 315) {
            return "west";
        }

        return "north";
    }

    /// <summary>
    /// Returns the abbreviation and spellings a speaker might use for a lowercase cardinal name
    /// from the compass methods; intercardinals also get a two-word form. Any other string gives an
    /// empty list.
    /// </summary>
    public static List<string> ReturnCompassSpokenVariants(string cardinal) {
        List<string> spokenVariants = new List<string>();
        switch (cardinal) {
            case "north":
                spokenVariants.Add("n");
                spokenVariants.Add("north");
                break;
            case "northeast":
                spokenVariants.Add("ne");
                spokenVariants.Add("northeast");
                spokenVariants.Add("north east");
                break;
            case "northwest":
                spokenVariants.Add("nw");
                spokenVariants.Add("northwest");
                spokenVariants.Add("north west");
                break;
            case "south":
                spokenVariants.Add("s");
                spokenVariants.Add("south");
                break;
            case "southeast":
                spokenVariants.Add("se");
                spokenVariants.Add("southeast");
                spokenVariants.Add("south east");
                break;
            case "southwest":
                spokenVariants.Add("sw");
                spokenVariants.Add("southwest");
                spokenVariants.Add("south west");
                break;
            case "east":
                spokenVariants.Add("e");
                spokenVariants.Add("east");
                break;
            case "west":
                spokenVariants.Add("w");
                spokenVariants.Add("west");
                break;
        }

        return spokenVariants;
    }
    
    /// <summary>
    /// Maps a relative bearing to clock positions in 30-degree sectors centred on each hour. The
    /// bearing is not wrapped, so any value below 15 (negative ones included), or at or above 345,
    /// gives twelve o'clock. Values from 315 up to 345 reach the final eleven o'clock case.
    /// </summary>
    public static TextSpeakPhrase GetCompassDirectionClock(float bearing) {
        if (bearing >= 345 || bearing < 15) {
            return new TextSpeakPhrase("12 o' clock", "twelve o' clock");
        }
        if (bearing >= 15 && bearing < 45) {
            return new TextSpeakPhrase("1 o' clock", "one o' clock");
        }
        if (bearing >= 45 && bearing < 75) {
            return new TextSpeakPhrase("2 o' clock", "two o' clock");
        }
        if (bearing >= 75 && bearing < 105) {
            return new TextSpeakPhrase("3 o' clock", "three o' clock");
        }
        if (bearing >= 105 && bearing < 135) {
            return new TextSpeakPhrase("4 o' clock", "four o' clock");
        }
        if (bearing >= 135 && bearing < 165) {
            return new TextSpeakPhrase("5 o' clock", "five o' clock");
        }
        if (bearing >= 165 && bearing < 195) {
            return new TextSpeakPhrase("6 o' clock", "six o' clock");
        }
        if (bearing >= 195 && bearing < 225) {
            return new TextSpeakPhrase("7 o' clock", "seven o' clock");
        }
        if (bearing >= 225 && bearing < 255) {
            return new TextSpeakPhrase("8 o' clock", "eight o' clock");
        }
        if (bearing >= 255 && bearing < 285) {
            return new TextSpeakPhrase("9 o' clock", "nine o' clock");
        }
        if (bearing >= 285 && bearing < 315) {
            return new TextSpeakPhrase("10 o' clock", "ten o' clock");
        }

        return new TextSpeakPhrase("11 o clock", "eleven o' clock");
    }

    /// <summary>
    /// Integer division turns feet into a flight level, shown with three digits: 35000 gives
    /// "FL350" and 9000 gives "FL090". Speech uses the same digits, except in ICAO when the level
    /// is a multiple of 100, where 10000 gives "flight level one hundred".
    /// </summary>
    public static TextSpeakPhrase ReturnAltitudeAsFlightLevel(int altitude, Phraseology region)
    {
        TextSpeakPhrase textSpeakPhrase = new TextSpeakPhrase();
        int flightLevel = altitude / 100;
        bool speakUsingRawNumbers = region == Phraseology.ICAO && ((flightLevel % 100) == 0);
        
        string flString = flightLevel.ToString("000");
        textSpeakPhrase.speak = speakUsingRawNumbers ? "flight level " + NumberToWords(flightLevel) : "flight level " + flString;
        textSpeakPhrase.text = "FL" + flString;
        return textSpeakPhrase;
    }
    
    /// <summary>
    /// Text uses the "N0" number format with current-culture group separators. For speech, half of
    /// ICAO calls spell the whole number in words with no "feet". Otherwise, five or more digits
    /// read as two separate digits, "thousand", the words for the last three digits and "feet";
    /// shorter numbers read as words plus "feet".
    /// </summary>
    public static TextSpeakPhrase ReturnAltitudeBelowFlightLevel(int altitude, Phraseology region)
    {
        string altitudeStringRaw = altitude.ToString("N0");
        string altitudeCleanString = altitude.ToString();
        altitudeCleanString = altitudeCleanString.Replace(",", string.Empty);
        TextSpeakPhrase textSpeakPhraseFinal = new TextSpeakPhrase
        {
            text = altitudeStringRaw
        };
        // Unity's integer Random.Range excludes the upper bound, so this is 0 or 1.
        int randomOption = UnityEngine.Random.Range ( 0, 2 );
        bool speakCanDoFull = region == Phraseology.ICAO && randomOption == 0;
        if ( speakCanDoFull ) {
            string readback = NumberToWords(altitude);
            // Example: 12500 gives "twelve thousand five hundred".
            if (altitude >= 10000 && altitude < 100000) {
                textSpeakPhraseFinal.speak = readback;
            }
            else {
                textSpeakPhraseFinal.speak = readback;
            }
        }
        else if (altitudeCleanString.Length >= 5) {
            // Example: 12500 gives "1 2 thousand five hundred feet". 11000 leaves out the last
            // part because the rest is "000". Only the first five digits are read.
            string thousand = altitudeCleanString.Substring(0, 1);
            string hundred = altitudeCleanString.Substring(1, 1);
            string rest = altitudeCleanString.Substring(2, 3);
            string readbackString = string.Empty;
            if (rest != "000") {
                readbackString = NumberToWords(int.Parse(rest));
            }
            textSpeakPhraseFinal.speak = thousand + " " + hundred + " thousand " + readbackString + " feet";
        }
        
        else {
            // Example: 3500 gives "three thousand five hundred feet".
            textSpeakPhraseFinal.speak = NumberToWords(altitude) + " feet";
        }

        return textSpeakPhraseFinal;
    }

    /// <summary>
    /// Chooses between a flight level and a plain altitude and reports which through belowFl. ICAO
    /// always uses 18000, whatever transAlt is passed; other regions use transAlt, or 6000 when it
    /// is 0. ICAO switches at the boundary, other regions only above it. So at 6000 with transAlt 0
    /// a non-ICAO altitude stays plain, while 7000 gives "FL070".
    /// </summary>
    public static TextSpeakPhrase ReturnAltitudeDynamic(int altitude, int transAlt, Phraseology region, out bool belowFl, bool parseAsSimpleNumbers = false) {
        if(region == Phraseology.ICAO) {
            transAlt = 18000;
        }
        else if (transAlt == 0) {
            transAlt = 6000;
        }
        
        bool useFlightLevel = region == Phraseology.ICAO ? altitude >= transAlt : altitude > transAlt;
        belowFl = !useFlightLevel;
        
        if (!useFlightLevel) {
            // The simple form gives text such as "5,000" (separator per culture) and speech
            // "5000".
            return parseAsSimpleNumbers ? new TextSpeakPhrase(altitude.ToString("N0"), altitude.ToString()) : ReturnAltitudeBelowFlightLevel(altitude, region);
        }
        return ReturnAltitudeAsFlightLevel(altitude, region);
    }

    /// <summary>
    /// Appends a space after every character, trailing one included: "27" gives "2 7 ".
    /// </summary>
    public static string AddSpacesBetweenCharacters(string input) {
        return input.Aggregate(string.Empty, (c, i) => c + i + ' ');
    }
    
    /// <summary>
    /// Returns the text between the first startTag and the first endTag, or null when either is
    /// missing: "&lt;a&gt;hi&lt;/a&gt;" with "&lt;a&gt;" and "&lt;/a&gt;" gives "hi". The first
    /// endTag must lie after the end of the first startTag; otherwise Substring gets a negative
    /// length and throws.
    /// </summary>
    public static string GetStringBetweenTags(this string value, string startTag, string endTag) {
        if (!value.Contains(startTag) || !value.Contains(endTag)) {
            return null;
        }
        int startTagIndex = value.IndexOf(startTag) + startTag.Length; 
        return value.Substring(startTagIndex, value.IndexOf(endTag) - startTagIndex);
    }

    /// <summary>
    /// Adds minutes to a clock time, carrying into hours and wrapping at 24. 23:50 plus 20 gives
    /// text "00:10" and speech "zero ten". A whole hour speaks its minutes as "hundred", so 14:00
    /// is "fourteen hundred".
    /// </summary>
    public static TextSpeakPhrase ReturnTextSpeakTime(int startHour, int startMinute, int addMinutes) {
        int totalMinutes = startMinute + addMinutes;
        int hoursToAdd = totalMinutes / 60;
        int newHour = (startHour + hoursToAdd) % 24;
        int newMinute = totalMinutes % 60;

        string hourText = NumberToWords(newHour);
        string minuteText = (newMinute == 0) ? "hundred" : NumberToWords(newMinute);

        TextSpeakPhrase textSpeakPhrase = new TextSpeakPhrase();
        textSpeakPhrase.text = $"{newHour:D2}:{newMinute:D2}";
        textSpeakPhrase.speak = $"{hourText} {minuteText}";
        return textSpeakPhrase;
    }

    #endregion

    #region Regex Stuff
    
    /// <summary>
    /// Swaps each digit word found inside the match for its digit. A decimal match holds no digit
    /// word and comes back as it was, apart from lowercasing.
    /// </summary>
    private static string ReplaceWordWithNumber(Match match) {
        string matchValue = match.Value.ToLower();
        foreach (KeyValuePair<string, string> entry in numberWords)
        {
            if (matchValue.Contains(entry.Key)) {
                matchValue = matchValue.Replace(entry.Key, entry.Value);
            }
        }

        return matchValue;
    }
    
    public static string RemoveWordNumbersNextToActualNumber(string input) {
        // The alternative \d+\.\d+ matches decimals first so that they pass through unchanged.
        // Word digits touching a number or standing as whole words become digits. Example:
        // "1two3" gives "123".
        string pattern = @"(\d+|\b)(zero|one|two|three|four|five|six|seven|eight|nine)(\d+|\b)|\d+\.\d+";
        // The pattern is case-sensitive, so only lowercase digit words change.
        return Regex.Replace(input, pattern, ReplaceWordWithNumber);
    }
    
    /// <summary>
    /// Closes spaces around decimal points, then joins a number to the number after it across
    /// whitespace: "121 . 5" gives "121.5" and "118 7" gives "1187".
    /// </summary>
    public static string RemoveSpacesBetweenNumbersWithDecimal(string input) {
        input = input.Replace ( " . ", "." );
        input = input.Replace ( ". ", "." );
        input = input.Replace ( " .", "." );
        return Regex.Replace(input, @"(\d+(\.\d+)?)\s+(\d+(\.\d+)?)", "$1$3");
    }

    public static string RemoveSpacesBetweenNumbers(string input) {
        // The lookarounds match only the whitespace, so every gap between digit groups closes in
        // one pass: "1 2 3" gives "123". Because of the \b, digits glued to a letter, as in "a1
        // 2", do not start a match.
        return Regex.Replace(input, @"(?<=\b\d+)\s+(?=\d+\b)", "");
    }

    public static string RemoveLettersInMiddleOfDecimalNumber(string input) {
        // Drops one non-digit character between a number and a decimal fraction: "121x.5" or "121
        // .5" gives "121.5".
        return Regex.Replace(input, @"(\d+)\D(\.\d+)", "$1$2");
    }
    
    /// <summary>
    /// Like GetStringBetweenTags, but keeps both tags in the result; the same ordering rule
    /// applies.
    /// </summary>
    public static string GetStringWithTags(this string value, string startTag, string endTag) {
        if (!value.Contains(startTag) || !value.Contains(endTag)) {
            return null;
        }
        int startTagIndex = value.IndexOf(startTag);
        return value.Substring(startTagIndex, value.IndexOf(endTag) + endTag.Length - startTagIndex);
    }

    /// <summary>
    /// Splits on spaces, carriage returns and line feeds and ignores empty pieces, so "a  b\nc"
    /// counts 3. Tabs do not separate words.
    /// </summary>
    public static int ReturnNumberOfWordsInPhrase(string input) {
        char[] delimiters = new char[] {' ', '\r', '\n'};
        return input.Split(delimiters, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>
    /// Leaves text unchanged unless it holds a digit and ends in a letter. In that case the letter
    /// becomes a space and its phonetic word: "ABC2X" gives "ABC2" followed by the word for X. The
    /// letter is looked up as written, not uppercased.
    /// </summary>
    public static string ParseStarNamePhoneticSpoken(string input, PhoneticAlphabet alphabet) {
        if (!ReturnHasNumbersInString(input)) {
            return input;
        }

        // Check if the last character is a letter
        char suffixChar = input.Last();
        if (!char.IsLetter(suffixChar)) {
            return input;
        }
            
        // e.g. numeric appended by a phonetic letter
        var suffixString = alphabet.Alphabet[suffixChar.ToString()];
        return input.Substring(0, input.Length - 1) + " " + suffixString;
    }
    
    /// <summary>
    /// Splits on the space character only and drops empty pieces, so repeated spaces create no
    /// empty words, while tabs and line breaks stay inside words.
    /// </summary>
    public static List<string> ReturnWordsInStringAsList(string input) {
        List<string> outWords = new List<string>();
        foreach (string subString in input.Split(' ')) {
            if (!string.IsNullOrEmpty(subString)) {
                outWords.Add(subString);
            }
        }
        return outWords;
    }
    
    public static int CountWordsInString(string input) {
        return ReturnWordsInStringAsList(input).Count;
    }

    /// <summary>
    /// Keeps a "." only when a digit sits on both sides: "5. then .6 and 1.5" gives "5 then 6 and
    /// 1.5".
    /// </summary>
    public static string RemoveDecimalsNotWithinDigits(string input)
    {
        return Regex.Replace(input, @"(?<!\d)\.|\.(?!\d)", "");
    }

    /// <summary>
    /// Keeps only characters for which char.IsDigit is true, plus "." when includeDecimal is set.
    /// "RWY 27L" gives "27", and "118.70" with decimals kept stays "118.70".
    /// </summary>
    public static string ReturnNumbersInString(string input, bool includeDecimal = false)
    {
        StringBuilder parsedString = new StringBuilder();
        foreach (char c in input) {
            if (char.IsDigit(c)) {
                parsedString.Append(c);
            }
            else if (includeDecimal && c == '.') {
                parsedString.Append(c);
            }
        }
        return parsedString.ToString();
    }

    /// <summary>
    /// The inverse of ReturnNumbersInString without decimals: "27L" gives "L".
    /// </summary>
    public static string ReturnStringWithoutNumbers(string input) {
        StringBuilder parsedString = new StringBuilder();
        foreach (char c in input) {
            if (!char.IsDigit(c)) {
                parsedString.Append(c);
            }
        }
        return parsedString.ToString();
    }

    /// <summary>
    /// True as soon as any char.IsDigit character is found; empty text gives false.
    /// </summary>
    public static bool ReturnHasNumbersInString(string input) {
        foreach (char c in input) {
            if (char.IsDigit(c))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Sometimes shortens a frequency for non-ICAO speech. It is left alone for ICAO, for fewer
    /// than five digits, when the part before the decimal point contains "20", and nine times out
    /// of ten by the random draw. Otherwise a leading 1 is dropped and the decimal point becomes a
    /// space. So "118.75" can give "18 75", while "118.7" (four digits) and "120.15" never change.
    /// </summary>
    public static string ParseRadioShorthandToWords(string commValue, Phraseology region) {
        if(region == Phraseology.ICAO)
            return commValue;
        if(ReturnNumbersInString(commValue, false).Length < 5)
            return commValue;
        if(commValue.Contains('.') && commValue.Split(".")[0].Contains("20"))
            return commValue;
        if(UnityEngine.Random.Range(0, 10) != 0)
            return commValue;
        commValue = ReturnNumbersInString(commValue, true);
        if(commValue[0] == '1')
            commValue = commValue.Remove(0, 1);
        commValue = commValue.Replace(".", " ");
        commValue = commValue.Replace("  ", " ");
        return commValue;
    }

    /// <summary>
    /// Always gives the shortened form: "118.700" becomes "118 .700", then "18 .700", then "18
    /// 700", and finally "18 700". The value needs at least one digit or decimal point, because its
    /// first character is read.
    /// </summary>
    public static string ReturnCommAsShorthand(string commValue, CommonData commonData) {
        commValue = ReturnNumbersInString(commValue, true);
        if(commValue[0] == '1') {
            commValue = commValue.Insert(3, " ");
            commValue = commValue.Remove(0, 1);
        }
        commValue = commValue.Replace(".", " ");
        commValue = commValue.Replace("  ", " ");
        return commValue;
    }

    /// <summary>
    /// wordToFind goes into the pattern without escaping, so characters such as "." keep their
    /// regex meaning. Matching ignores case unless other options are passed.
    /// </summary>
    public static string ReplaceWholeWord(this string original, string wordToFind, string replacement, RegexOptions regexOptions = RegexOptions.IgnoreCase ) {
        string pattern = string.Format("\\b{0}\\b", wordToFind);
        return Regex.Replace(original, pattern, replacement, regexOptions);
    }

    /// <summary>
    /// Lowercases the text and replaces each phonetic word with its letter, including the spellings
    /// "gulf", "leema" and "xray"; "x-ray" is handled before "xray". Matching is by substring
    /// anywhere in the text, not by whole words, and every copy is replaced: "bravo two alpha"
    /// gives "b two a".
    /// </summary>
    public static string ReturnPhoneticLetter(string input) {
        var phrase = input.ToLower();
        
        if(phrase.Contains("alpha"))
            phrase = phrase.Replace("alpha", "a");
        if (phrase.Contains("bravo"))
            phrase = phrase.Replace("bravo", "b");
        if (phrase.Contains("charlie"))
            phrase = phrase.Replace("charlie", "c");
        if (phrase.Contains("delta"))
            phrase = phrase.Replace("delta", "d");
        if (phrase.Contains("echo"))
            phrase = phrase.Replace("echo", "e");
        if (phrase.Contains("foxtrot"))
            phrase = phrase.Replace("foxtrot", "f");
        if (phrase.Contains("golf"))
            phrase = phrase.Replace("golf", "g");
        if (phrase.Contains("gulf"))
            phrase = phrase.Replace("gulf", "g");
        if (phrase.Contains("hotel"))
            phrase = phrase.Replace("hotel", "h");
        if (phrase.Contains("india"))
            phrase = phrase.Replace("india", "i");
        if (phrase.Contains("juliet"))
            phrase = phrase.Replace("juliet", "j");
        if (phrase.Contains("kilo"))
            phrase = phrase.Replace("kilo", "k");
        if (phrase.Contains("lima"))
            phrase = phrase.Replace("lima", "l");
        if (phrase.Contains("leema"))
            phrase = phrase.Replace("leema", "l");
        if (phrase.Contains("mike"))
            phrase = phrase.Replace("mike", "m");
        if (phrase.Contains("november"))
            phrase = phrase.Replace("november", "n");
        if (phrase.Contains("papa"))
            phrase = phrase.Replace("papa", "p");
        if (phrase.Contains("quebec"))
            phrase = phrase.Replace("quebec", "q");
        if (phrase.Contains("romeo"))
            phrase = phrase.Replace("romeo", "r");
        if (phrase.Contains("sierra"))
            phrase = phrase.Replace("sierra", "s");
        if (phrase.Contains("tango"))
            phrase = phrase.Replace("tango", "t");
        if (phrase.Contains("uniform"))
            phrase = phrase.Replace("uniform", "u");
        if (phrase.Contains("victor"))
            phrase = phrase.Replace("victor", "v");
        if (phrase.Contains("whiskey"))
            phrase = phrase.Replace("whiskey", "w");
        if (phrase.Contains("x-ray"))
            phrase = phrase.Replace("x-ray", "x");
        if (phrase.Contains("xray"))
            phrase = phrase.Replace("xray", "x");
        if (phrase.Contains("yankee"))
            phrase = phrase.Replace("yankee", "y");
        if (phrase.Contains("zulu"))
            phrase = phrase.Replace("zulu", "z");

        return phrase;
    }

    /// <summary>
    /// Lowercases and shortens "left" and "right" to "l" and "r", also inside longer words: "27
    /// Left" gives "27 l".
    /// </summary>
    public static string ReturnLeftRightLetter(string input) {
        var phrase = input.ToLower();

        if (phrase.Contains("left"))
            phrase = phrase.Replace("left", "l");
        if (phrase.Contains("right"))
            phrase = phrase.Replace("right", "r");

        return phrase;
    }

    /// <summary>
    /// Uppercases input only when it is exactly one lowercase ASCII letter: "b" gives "B", while
    /// "bc" or "B" come back unchanged.
    /// </summary>
    public static string CapitalizeIndividualLetters(string input) {
        if (input == "a") input = "A";
        if (input == "b") input = "B";
        if (input == "c") input = "C";
        if (input == "d") input = "D";
        if (input == "e") input = "E";
        if (input == "f") input = "F";
        if (input == "g") input = "G";
        if (input == "h") input = "H";
        if (input == "i") input = "I";
        if (input == "j") input = "J";
        if (input == "k") input = "K";
        if (input == "l") input = "L";
        if (input == "m") input = "M";
        if (input == "n") input = "N";
        if (input == "o") input = "O";
        if (input == "p") input = "P";
        if (input == "q") input = "Q";
        if (input == "r") input = "R";
        if (input == "s") input = "S";
        if (input == "t") input = "T";
        if (input == "u") input = "U";
        if (input == "v") input = "V";
        if (input == "w") input = "W";
        if (input == "x") input = "X";
        if (input == "y") input = "Y";
        if (input == "z") input = "Z";

        return input;
    }
    
    public static string CapitalizeLettersGroupedWithNumbers(string input) {
        // Regex pattern to find digits followed directly by letters
        string pattern = @"(\d+)([a-zA-Z]+)";
        
        // Replace the matched pattern with the number followed by its capitalized letters
        return Regex.Replace(input, pattern, m => m.Groups[1].Value + m.Groups[2].Value.ToUpper());
    }
    
    /// <summary>
    /// Keeps runs of capital letters or digits. When other text lies between two runs, that text is
    /// copied followed by a space before the next run; adjacent runs join directly. The result is
    /// trimmed: "12Lx" gives "12L x" and "ab12" gives "ab 12".
    /// </summary>
    public static string ConcatenateNumbersAndCapitalLetters(string text) {
        // Match sequences of digits and capital letters
        var matches = new Regex(@"([A-Z]+|\d+)").Matches(text);
        
        int lastIndex = 0;
        string result = "";

        foreach (Match match in matches) {
            
            if (lastIndex != match.Index) {
                result += text.Substring(lastIndex, match.Index - lastIndex) + " ";
            }

            result += match.Value;

            lastIndex = match.Index + match.Length;
        }

        
        if (lastIndex != text.Length) {
            result += " " + text.Substring(lastIndex);
        }

        return result.Trim();
    }
    
    /// <summary>
    /// Joins every digit run and discards everything else: "a1 b23" gives "123".
    /// </summary>
    public static string ConcatenateNumbers(string text) {
        // Define the regex pattern to match sequence of digits
        var regex = new Regex(@"\d+");
        var matches = regex.Matches(text);

        string result = "";
        foreach (Match match in matches) {
            result += match.Value;
        }

        return result;
    }
    
    
    
    #endregion

    #region Aircraft State
    
    /// <summary>
    /// Case-insensitive; anything that is not an ASCII letter gives "unknown".
    /// </summary>
    public static string ConvertToPhonetic(char inputChar) {
        switch (Char.ToUpper(inputChar))
        {
            case 'A':
                return "alpha";
            case 'B':
                return "bravo";
            case 'C':
                return "charlie";
            case 'D':
                return "delta";
            case 'E':
                return "echo";
            case 'F':
                return "foxtrot";
            case 'G':
                return "golf";
            case 'H':
                return "hotel";
            case 'I':
                return "india";
            case 'J':
                return "juliet";
            case 'K':
                return "kilo";
            case 'L':
                return "lima";
            case 'M':
                return "mike";
            case 'N':
                return "november";
            case 'O':
                return "oscar";
            case 'P':
                return "papa";
            case 'Q':
                return "quebec";
            case 'R':
                return "romeo";
            case 'S':
                return "sierra";
            case 'T':
                return "tango";
            case 'U':
                return "uniform";
            case 'V':
                return "victor";
            case 'W':
                return "whiskey";
            case 'X':
                return "x-ray";
            case 'Y':
                return "yankee";
            case 'Z':
                return "zulu";
            default:
                return "unknown";
        }
    }

    public static string FirstCharToLowerCase(this string input) {
        if (!string.IsNullOrEmpty(input) && char.IsUpper(input[0]))
            return char.ToLower(input[0]) + input.Substring(1);

        return input;
    }

    public static bool IsValidEmail(string email) {
        string pattern = @"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$";
        return Regex.IsMatch(email, pattern);
    }
    #endregion
    
    #region Weather

    /// <summary>
    /// Reads the A-group for an ICAO region and the Q-group otherwise. For a non-ICAO region whose
    /// METAR has no Q-group but does have an A-group, it switches the phraseology to ICAO and
    /// returns the altimeter digits instead. The returned phraseology says which group the value
    /// came from.
    /// </summary>
    public static (string, Phraseology) GetQNHOrAltimeterFromMetar(Phraseology region, string metar, bool addDecimal) {
        string weatherValue;
        Phraseology weatherValuePhraseology = region;
        
        if (region == Phraseology.ICAO) {
            weatherValue = GetAltimeterFromMetar(metar, addDecimal);
        }
        else {
            weatherValue = GetQNHFromMetar(metar);
        }

        if(string.IsNullOrEmpty(weatherValue) && !string.IsNullOrEmpty(GetAltimeterFromMetar(metar, addDecimal))) {
            weatherValuePhraseology = region == Phraseology.ICAO ? Phraseology.FAA : Phraseology.ICAO;
            weatherValue = region == Phraseology.ICAO ? GetQNHFromMetar(metar) : GetAltimeterFromMetar(metar, addDecimal);
        }

        return (weatherValue, weatherValuePhraseology);
    }

    /// <summary>
    /// Shortens a taxi path by replacing a run of entries with the same letter code and consecutive
    /// numbers, such as A1, A2, A3, with the bare code A, while keeping the path's first and last
    /// entries. Example: B, A1, A2, A3, C gives B, A, C. A1, A2, B first gives A, B, and then A1 is
    /// put back in front, giving A1, A, B. Numbers that jump, as in A1, A5, stay separate.
    /// Duplicates are removed at the end, keeping first positions. Null or empty input gives an
    /// empty list.
    /// </summary>
    public static List<string> CollateTaxiPath(List<string> taxiPath) {
        if (taxiPath == null || taxiPath.Count == 0) {
            return new List<string>();
        }

        List<string> newPath = new List<string>();
        int? previousValue = null;
        string previousCode = string.Empty;
        bool hasPrevious = false;
        bool isFirstInSequence = true;

        for (int i = 0; i < taxiPath.Count; i++) {
            string element = taxiPath[i];
            // The code is the entry's leading letters; an entry with no leading letters uses the
            // whole entry as its code. The number is whatever follows the letters, so it parses
            // only when that remainder is an integer.
            string code = new string(element.TakeWhile(c => char.IsLetter(c)).ToArray());
            if (string.IsNullOrEmpty(code)) {
                code = element;
            }

            bool parseSuccess = int.TryParse(new string(element.SkipWhile(c => char.IsLetter(c)).ToArray()), out int value);

            if (code != previousCode || !parseSuccess) {
                // A finished run is closed by removing its first member, which was added when the
                // run began, and adding the bare code instead.
                if (hasPrevious) {
                    if (isFirstInSequence && newPath.Count > 0) {
                        newPath.RemoveAt(newPath.Count - 1);
                        isFirstInSequence = false;
                    }
                    newPath.Add(previousCode);
                    hasPrevious = false;
                }

                newPath.Add(element);
                previousCode = code;
                previousValue = parseSuccess ? (int?) value : null;
                isFirstInSequence = true;
            }
            else if (parseSuccess) {
                // Neighbouring numbers may rise or fall by one, so a descending run such as A3,
                // A2, A1 is collapsed the same way.
                if (previousValue.HasValue && (value == previousValue + 1 || value == previousValue - 1)) {
                    previousValue = value; 
                    hasPrevious = true;
                }
                else {
                    if (hasPrevious) {
                        if(isFirstInSequence && newPath.Count > 0) {
                            newPath.RemoveAt(newPath.Count - 1);
                            isFirstInSequence = false;
                        }
                        newPath.Add(previousCode);
                    }

                    newPath.Add(element);
                    previousValue = value;
                    hasPrevious = false;
                }
            }
        }

        
        if (hasPrevious) {
            if(isFirstInSequence && newPath.Count > 0) {
                newPath.RemoveAt(newPath.Count - 1);
            }
            newPath.Add(previousCode);
        }

        // Restores the original endpoints when collapsing replaced them with a bare code.
        if (newPath.Count > 0 && taxiPath.Count > 0 && newPath[0] != taxiPath[0]) {
            newPath.Insert(0, taxiPath[0]);
        }

        if (newPath.Count > 0 && taxiPath.Count > 0 && newPath[newPath.Count - 1] != taxiPath[taxiPath.Count - 1]) {
            newPath.Add(taxiPath[taxiPath.Count - 1]);
        }

        newPath = RemoveDuplicateEntriesFromStringList(newPath);
        return newPath;
    }

    /// <summary>
    /// Keeps the first copy of each string, comparing exactly, and preserves the order.
    /// </summary>
    public static List<string> RemoveDuplicateEntriesFromStringList(List<string> input) {
        HashSet<string> seen = new HashSet<string>();
        List<string> distinctPath = new List<string>();

        foreach (string item in input) {
            if (!seen.Contains(item)) {
                seen.Add(item);
                distinctPath.Add(item);
            }
        }

        return distinctPath;
    }

    /// <summary>
    /// Returns the digits of the first word starting with "Q", so "Q1013" gives "1013". Null,
    /// empty, or no such word gives an empty string.
    /// </summary>
    private static string GetQNHFromMetar(string metar) {
        if (string.IsNullOrEmpty(metar)) {
            return string.Empty;
        }

        foreach (string word in ReturnWordsInStringAsList(metar)) {
            if (word.StartsWith("Q")) {
                return ReturnNumbersInString(word);    
            }
        }
        
        return string.Empty;
    }

    /// <summary>
    /// Uses the first five-character word that starts with "A" and is not "AUTO". With addDecimal a
    /// point goes after two digits, so "A2992" gives "29.92". No match gives an empty string.
    /// </summary>
    private static string GetAltimeterFromMetar(string metar, bool addDecimal) {
        foreach (string word in ReturnWordsInStringAsList(metar)) {
            if (word.StartsWith("A") && word != "AUTO" && word.Length == 5) {
                string num = ReturnNumbersInString(word);
                if (addDecimal) {
                    num = num.Insert(2, ".");
                }
                return num;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Turns a METAR wind group into speech. "VRB" or no digits gives "wind variable". With five or
    /// more digits, the first three are the direction and the next two the speed, unless debug
    /// overrides are set. The direction is corrected by
    /// PositionUtilities.AdjustHeadingWithDeclination, rounded, passed through RoundToNearestFive
    /// and shown as three digits; the speed loses its leading zeros. Fewer than five digits leave
    /// the speed at "00", which reads as calm, as does "00000". Gusts add every digit after the
    /// first G: "27015G25KT" ends with ", gusts 25".
    /// </summary>
    public static string GetWindFromMetar(string metarChunk, int magneticDeclination, CommonData commonData)
    {
        StringBuilder parsedString = new StringBuilder();
        string input = ReturnNumbersInString(metarChunk, false);
        if (metarChunk.Contains("VRB") || string.IsNullOrEmpty(input))
        {
            parsedString.Append("wind variable");
        }
        else
        {
            string windSpeed = "00";
            string windDirection = "000";

            if (input.Length >= 5)
            {
                string windDirectionRaw = string.IsNullOrEmpty(commonData.DebugData.WindDirection) ? input.Substring(0, 3) : commonData.DebugData.WindDirection;
                windSpeed = string.IsNullOrEmpty(commonData.DebugData.WindSpeed) ? input.Substring(3, 2) : commonData.DebugData.WindSpeed;
                windDirection = Mathf.RoundToInt(PositionUtilities.AdjustHeadingWithDeclination(int.Parse(windDirectionRaw), magneticDeclination)).RoundToNearestFive().ToString("D3");
                windSpeed = windSpeed.TrimStart('0');
            }

            if (input == "00000" || windSpeed.Contains("00"))
            {
                parsedString.Append("wind calm");
            }

            else
            {
                parsedString.Append($"wind {windDirection} at {windSpeed}");
                if (metarChunk.Contains("G"))
                {
                    StringBuilder gustStringBuilder = new StringBuilder();
                    for (int i = metarChunk.IndexOf('G'); i < metarChunk.Length; i++)
                    {
                        char c = metarChunk[i];
                        if (char.IsDigit(c))
                        {
                            gustStringBuilder.Append(c);
                        }
                    }
                    parsedString.Append($", gusts {gustStringBuilder}");
                }
            }
        }
        
        return parsedString.ToString();
    }
    
    
    /// <summary>
    /// Uppercases the first letter of the text and the first letter after each ".", "!" or "?",
    /// leaving the rest alone: "hello. world" gives "Hello. World".
    /// </summary>
    public static string CapitalizeFirstInSentence(this string s) {
        if (string.IsNullOrEmpty(s)) {
            return s;
        }
        bool capitalizeNext = true;
        StringBuilder result = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++) {
            if (capitalizeNext && char.IsLetter(s[i])) {
                result.Append(char.ToUpper(s[i]));
                capitalizeNext = false;
            }
            else {
                result.Append(s[i]);
            }
            if (s[i] == '!' || s[i] == '?' || s[i] == '.') {
                capitalizeNext = true;
            }
        }
        return result.ToString();
    }
    
    /// <summary>
    /// Makes the first character upper case and every other one lower case: "INNER" gives "Inner".
    /// Empty text gives an empty string.
    /// </summary>
    public static string CapitalizeFirstInString(string s) {
        var result = new StringBuilder();
        for (int i = 0; i < s.Length; i++) {
            if (i == 0) {
                result.Append(char.ToUpper(s[i]));
            }
            else {
                result.Append(char.ToLower(s[i]));
            }
        }
        return result.ToString();
    }
    
    /// <summary>
    /// Lowercasing first matters because TextInfo.ToTitleCase leaves words that are entirely upper
    /// case unchanged; this way "RUNWAY LEFT" gives "Runway Left".
    /// </summary>
    public static string CapitalizeFirstLetterInAllWords(this string s) {
        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLower());
    }
    
    /// <summary>
    /// Computes an edit distance with two rolling rows over the characters of s. Each cell takes
    /// the cheapest of an insertion, a deletion or a substitution, and a substitution costs 0 on
    /// matching characters, so "kitten" and "sitting" give 3. Equal strings give 0; otherwise a
    /// null or empty string on either side gives 100.
    /// </summary>
    public static int GetDamerauLevenshteinDistance(string s, string t) {
        if (string.Equals(s, t)) {
            return 0;
        }
        if (string.IsNullOrEmpty(s)) {
            return 100;
        }
        if (string.IsNullOrEmpty(t)) {
            return 100;
        }

        int n = s.Length;
        int m = t.Length;

        if (n == 0) {
            return m;
        }

        if (m == 0) {
            return n;
        }

        int[] prevRow = new int[n + 1];
        int[] currRow = new int[n + 1];
        
        for (int i = 0; i <= n; i++) {
            prevRow[i] = i;
        }

        for (int j = 1; j <= m; j++) {
            char t_j = t[j - 1];
            currRow[0] = j;

            for (int i = 1; i <= n; i++) {
                int cost = (s[i - 1] == t_j) ? 0 : 1;
                currRow[i] = Mathf.Min(Mathf.Min(currRow[i - 1] + 1, prevRow[i] + 1), prevRow[i - 1] + cost);
            }

            
            (prevRow, currRow) = (currRow, prevRow);
        }

        // After the last swap, prevRow holds the row for all of t, so its last cell is the
        // distance between the whole strings.
        return prevRow[n];
    }
    
    /// <summary>
    /// Removes the single space before each digit: "FL 350" gives "FL350" and "1 2 3" gives "123".
    /// </summary>
    public static string RemoveSpacesBeforeNumbers(string input) {
        string pattern = @" \d";
        return Regex.Replace(input, pattern, match => match.Value.TrimStart());
    }

    /// <summary>
    /// The output always has three decimals, so "121.5" gives "121.500".
    /// </summary>
    public static string TrimFrequency(string frequencyIn) {
        // The parse and format use the invariant culture, so "121.5" reads the same on every
        // system.
        return float.Parse(frequencyIn, CultureInfo.InvariantCulture).ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds a full ATIS from a METAR. A header carries the airport name, the information letter
    /// at position cycle of the alphabet, and the time digits. Wind, visibility, weather, cloud,
    /// temperature and pressure follow in METAR order up to "RMK", then active runways, an ICAO
    /// transition level, notices and a closing line. A first pass over the tokens finds the lowest
    /// broken or overcast layer, so that only it is spoken as the ceiling. The method also writes
    /// airport.transitionLevel, and the text finally passes through
    /// WordConverter.ConvertNumericsToWords.
    /// </summary>
    public static string ParseMetarToAtis(string metar, int cycle, string atisTime, List<int> notices, Airport airport, PhoneticAlphabet alphabet, CommonData commonData) {
        List<string> metarWords = ReturnWordsInStringAsList(metar);
        StringBuilder atisStringBuilder = new StringBuilder();

        // ElementAt follows the alphabet's enumeration order, so cycle selects by position and
        // must be less than the alphabet's count.
        KeyValuePair<string, string> cyclePhonetic = alphabet.Alphabet.ElementAt(cycle);
        string cyclePhoneticAlphabet = cyclePhonetic.Value;
        string airportNameClean = WordConverter.ParseAirportName ( airport.name );
        string qnhString = "";
        atisStringBuilder.Append ( $"{airportNameClean} Airport information {cyclePhoneticAlphabet}." );
        atisStringBuilder.Append(" ");
        string atisTimeParsed = ReturnNumbersInString(atisTime, false);
        atisStringBuilder.Append($"{atisTimeParsed} zulu.");
        atisStringBuilder.Append(" ");
        
        
        // Example: for "BKN030 OVC015" both layers are stored, at 3000 and 1500 feet, and after
        // sorting "OVC015" becomes the ceiling token.
        List<CeilingByAlt> cloudCeilings = new List<CeilingByAlt>();
        foreach (string metarWord in metarWords) {
            if ( metarWord.Contains ( "OVC" ) ) {
                if ( ReturnHasNumbersInString(metarWord) ) {
                    int ceilingFeet = int.Parse(ReturnNumbersInString(metarWord, false)) * 100;
                    cloudCeilings.Add(new CeilingByAlt { chunkKey = metarWord, altitude = ceilingFeet });
                }
            }

            else if ( metarWord.Contains ( "BKN" ) ) {
                if ( ReturnHasNumbersInString(metarWord) ) {
                    int ceilingFeet = int.Parse(ReturnNumbersInString(metarWord, false) ) * 100;
                    cloudCeilings.Add ( new CeilingByAlt { chunkKey = metarWord, altitude = ceilingFeet } );
                }
            }
        }

        string chunkKey = string.Empty;
        if ( cloudCeilings.Count > 0) {
            cloudCeilings.Sort ( ( x, y ) => x.altitude.CompareTo ( y.altitude ) );
            chunkKey = cloudCeilings[0].chunkKey;
        }
        
        // Tokens are handled in their METAR order, and everything from "RMK" on is left out.
        foreach (string metarWord in metarWords) {
            // break when we reach remarks - just not providing at this point
            if ( metarWord.Contains ( "RMK" ) ) {
                break;
            }
            
            // Wind groups end in KT or MPS, and a token equal to the airport's identifier is not
            // treated as wind. The wind text goes in followed by a period and a space.
            if (metarWord.EndsWith("KT") || metarWord.EndsWith("MPS")) {
                if (airport.icaoId != metarWord) {
                    var wind = GetWindFromMetar(metarWord, airport.magneticDeclination, commonData);
                    wind = $"{wind}. ";
                    wind = wind.Replace("Wind", "Weend");
                    atisStringBuilder.Append(wind);
                    continue;
                }
            }

            // The fractions 1/4, 1/2 and 3/4 are read as words; other visibilities keep only their
            // digits, so "10SM" gives "Visibility 10.".
            if (metarWord.EndsWith("SM")) {
                string visibility;
                if (metarWord.Contains("1/4")) {
                    visibility = "one quarter";
                }
                else if (metarWord.Contains("1/2")) {
                    visibility = "half";
                }
                else if (metarWord.Contains("3/4")) {
                    visibility = "three quarter";
                }
                else {
                    visibility = ReturnNumbersInString(metarWord);
                }
                atisStringBuilder.Append($"Visibility {visibility}.");
                atisStringBuilder.Append(" ");
            }

            else if (metarWord != airport.icaoId && (metarWord.Contains("TS") || metarWord.Contains("BR") || metarWord.Contains("RA") || metarWord.Contains("SN") || metarWord.Contains("HZ"))) {
                // The first of TS, BR, RA, SN or HZ found, in that order, names the weather, so
                // "+TSRA" gives "Heavy thunderstorms.". "-" gives "Light" and "+" gives "Heavy",
                // and "Heavy" wins when both appear.
                string s = string.Empty;
                string modifierText = string.Empty;
                if (metarWord.Contains("-")) {
                    modifierText = "Light ";
                }
                if (metarWord.Contains("+")) {
                    modifierText = "Heavy ";
                }

                if (metarWord.Contains("TS")) {
                    s = $"{modifierText}thunderstorms.";
                }
                else if (metarWord.Contains("BR")) {
                    s = $"{modifierText}mist.";
                }
                else if (metarWord.Contains("RA")) {
                    s = $"{modifierText}rain.";
                }
                else if (metarWord.Contains("SN")) {
                    s = $"{modifierText}snow.";
                }
                else if (metarWord.Contains("HZ")) {
                    s = $"{modifierText}haze.";
                }

                // Capitalizes the first letter for the case with no modifier, so "rain." becomes
                // "Rain.".
                char s0 = char.ToUpper(s[0]);
                s = s0 + s.Substring(1);
                atisStringBuilder.Append(s);
                atisStringBuilder.Append(" ");
            }

            else if (metarWord.Contains("CLR")) {
                atisStringBuilder.Append("Sky condition clear.");
                atisStringBuilder.Append(" ");
            }

            else if (metarWord.Contains("FEW")) {
                // Heights are in hundreds of feet: "FEW025" gives "Few clouds at two thousand five
                // hundred.".
                if ( ReturnHasNumbersInString(metarWord) ) {
                    string cloudCeilingWords = NumberToWords ( int.Parse(ReturnNumbersInString(metarWord, false) ) * 100 );
                    atisStringBuilder.Append($"Few clouds at {cloudCeilingWords}.");
                    atisStringBuilder.Append(" ");
                }
            }

            else if (metarWord.Contains("OVC")) {
                if ( ReturnHasNumbersInString(metarWord) ) {
                    // Only the ceiling token is spoken in words after "Ceiling"; other overcast
                    // layers keep the height as digits, such as "3000 overcast.".
                    bool sayCeiling = !string.IsNullOrEmpty(chunkKey) && chunkKey == metarWord;
                    int ceilingFeet = int.Parse(ReturnNumbersInString(metarWord, false)) * 100;
                    string cloudCeilingWords = NumberToWords ( ceilingFeet );
                    if(sayCeiling) {
                        atisStringBuilder.Append($"Ceiling {cloudCeilingWords} overcast.");
                    }
                    else {
                        atisStringBuilder.Append($"{ceilingFeet} overcast.");
                    }
                    atisStringBuilder.Append(" ");
                }
            }

            else if (metarWord.Contains("BKN")) {
                if ( ReturnHasNumbersInString(metarWord) ) {
                    bool sayCeiling = !string.IsNullOrEmpty(chunkKey) && chunkKey == metarWord;
                    int ceilingFeet = int.Parse(ReturnNumbersInString(metarWord, false)) * 100;
                    string cloudCeilingWords = NumberToWords ( ceilingFeet );
                    if ( sayCeiling ) {
                        atisStringBuilder.Append($"Ceiling {cloudCeilingWords} broken.");
                    }
                    else {
                        atisStringBuilder.Append($"{ceilingFeet} broken.");
                    }         
                    atisStringBuilder.Append(" ");
                }
            }

            else if (!metarWord.EndsWith("SM")) {
                // A temperature group has one "/" and fewer than seven characters, and each side
                // keeps only its digits. An "M" means minus: with one M, a leading M marks the
                // temperature and any other position marks the dewpoint, so "05/M02" gives
                // "Temperature 05. Dewpoint minus 02.". Two Ms mark both.
                if (metarWord.Contains("/") && !metarWord.Contains("//") && !metarWord.Contains("///") && metarWord.Length < 7) {
                    string[] temperatureParts = metarWord.Split('/');
                    string temperature = "0";
                    string dewpoint = "0";
                    if(temperatureParts.Length == 2) {
                        temperature = ReturnNumbersInString(temperatureParts[0], false);
                        dewpoint = ReturnNumbersInString(temperatureParts[1], false);
                    }

                    if (metarWord.Contains("M")) {
                        if (metarWord.Count(t => t == 'M') == 1) {
                            if (metarWord.IndexOf("M") == 0) {
                                temperature = "minus " + temperature;
                            }
                            else {
                                dewpoint = "minus " + dewpoint;
                            }
                        }
                        else {
                            temperature = "minus " + temperature;
                            dewpoint = "minus " + dewpoint;
                        }
                    }
                    else {
                        temperature = temperature ?? "";
                        dewpoint = dewpoint ?? "";
                    }
                    atisStringBuilder.Append("Temperature " + temperature + ". Dewpoint " + dewpoint + ".");
                    atisStringBuilder.Append(" ");
                }

                else if(metarWord.StartsWith("A") && metarWord != "AUTO" && metarWord.Length == 5) {
                    var alStr = metarWord.Substring(1);
                    atisStringBuilder.Append("Altimeter " + alStr + ".");
                    atisStringBuilder.Append(" ");
                }

                else if(metarWord.StartsWith("Q") && metarWord.Length == 5) {
                    // The QNH digits are kept for the transition level calculation below.
                    qnhString = metarWord.Substring(1);
                    atisStringBuilder.Append("QNH " + qnhString + ".");
                    atisStringBuilder.Append(" ");
                }
            }
        }

        // The runway lists follow the order of airport.runways and include each runway flagged as
        // active for departure or arrival.
        List<string> readbackRunwaysDep = new List<string>();
        List<string> readbackRunwaysArr = new List<string>();
        foreach(RunwayDetails runwayDetails in airport.runways) {
            if(runwayDetails.isActiveDeparture)
                readbackRunwaysDep.Add(runwayDetails.runwayIdentifier);
            if(runwayDetails.isActiveArrival)
                readbackRunwaysArr.Add(runwayDetails.runwayIdentifier);
        }
        
        // Identical lists in the same order give one combined sentence; otherwise landing and
        // departing runways get separate sentences. Each runway is spoken through
        // ParseSpokenRunway with spaces, so "27L" reads "2 7  Left". The last runway ends with a
        // period and the others with a comma.
        if(readbackRunwaysDep.Count > 0 && readbackRunwaysArr.Count > 0 && readbackRunwaysDep.SequenceEqual(readbackRunwaysArr)) {
            string s1 = readbackRunwaysDep.Count > 1 ? "s" : "";
            atisStringBuilder.Append($"Landing and departing runway{s1} ");
            string lastRwy = readbackRunwaysDep.Last();
            foreach(string rwy in readbackRunwaysDep) {
                atisStringBuilder.Append(ParseSpokenRunway(rwy, true) ?? "");
                if(rwy == lastRwy) {
                    atisStringBuilder.Append(".");
                }
                else {
                    atisStringBuilder.Append(", ");
                }
            }
            atisStringBuilder.Append(" ");
        }
        else {
            if(readbackRunwaysArr.Count > 0) {
                string s1 = readbackRunwaysArr.Count > 1 ? "s" : "";
                atisStringBuilder.Append($"Landing runway{s1} ");
                string lastRwy = readbackRunwaysArr.Last();
                foreach (string rwy in readbackRunwaysArr)
                {
                    atisStringBuilder.Append(ParseSpokenRunway(rwy, true) ?? "");
                    if (rwy == lastRwy)
                    {
                        atisStringBuilder.Append(".");
                    }
                    else
                    {
                        atisStringBuilder.Append(", ");
                    }
                }
                atisStringBuilder.Append(" ");
            }        
            if(readbackRunwaysDep.Count > 0) {
                string s1 = readbackRunwaysDep.Count > 1 ? "s" : "";
                atisStringBuilder.Append($"Departing runway{s1} ");
                string lastRwy = readbackRunwaysDep.Last();
                foreach (string rwy in readbackRunwaysDep)
                {
                    atisStringBuilder.Append(ParseSpokenRunway(rwy, true) ?? "");
                    if (rwy == lastRwy)
                    {
                        atisStringBuilder.Append(".");
                    }
                    else
                    {
                        atisStringBuilder.Append(", ");
                    }
                }
                atisStringBuilder.Append(" ");
            }
        }

        // Only ICAO airports get a transition level. A table value above zero is stored on the
        // airport as it is and divided by 100 for speech. Otherwise both a transition altitude and
        // a QNH are needed: the level is (transAlt + 28 × (1013 − QNH)) / 100 in integer
        // arithmetic, passed to RoundUpToNearestTen, and stored times 100. Example: 5000 with QNH
        // 1003 gives 5280, which is 52 before rounding.
        if(airport.region == Phraseology.ICAO) {
            int tl = 0;
            int tlValue = commonData.AirportTransLevels.ReturnTransLevelByIcao(airport.icaoId);
            
            if(tlValue > 0) {
                airport.transitionLevel = tlValue;
                tl = tlValue / 100;
            }
            else {
                int transAltValue = commonData.AirportTransLevels.ReturnTransAltByIcao(airport.icaoId);
                if(transAltValue > 0 && !string.IsNullOrEmpty(qnhString)) {
                    tl = ((transAltValue + 28 * (1013 - int.Parse(qnhString))) / 100).RoundUpToNearestTen();
                    airport.transitionLevel = tl * 100;
                }
            }

            if(tl > 0) {
                string tlChunk = "";
                // The level is padded to three digits and read one digit at a time with
                // ToSpokenNumber, so 70 reads "zero seven zero" and any 9 reads as "niner".
                string tlString = tl.ToString("000");
                for(int i = 0; i < tlString.Length; i++) {
                    char c = tlString[i];
                    if(char.IsDigit(c))
                        tlChunk += ToSpokenNumber(c);
                    tlChunk += ' ';
                }
                atisStringBuilder.Append($"Transition level {tlChunk.TrimEnd()}.");
                atisStringBuilder.Append(" ");
            }
        }

        // Each notice code from 1 to 6 adds its fixed sentence; other codes add nothing, and a
        // repeated code repeats its sentence.
        for(int i = 0; i < notices.Count; i++) {
            if(notices[i] == 1) {
                atisStringBuilder.Append("Bird activity in vicinity of airport.");
                atisStringBuilder.Append(" ");
            }
            if(notices[i] == 2) {
                atisStringBuilder.Append("5G notice in effect.");
                atisStringBuilder.Append(" ");
            }
            if(notices[i] == 3) {
                atisStringBuilder.Append("Readback all hold short instructions.");
                atisStringBuilder.Append(" ");
            }
            if(notices[i] == 4) {
                atisStringBuilder.Append($"Numerous cranes in operation around {airportNameClean}.");
                atisStringBuilder.Append(" ");
            }
            if(notices[i] == 5) {
                atisStringBuilder.Append($"Temporary flight restrictions are in effect for {airportNameClean}.");
                atisStringBuilder.Append(" ");
            }
            if(notices[i] == 6) {
                atisStringBuilder.Append("Read back all hold short instructions.");
                atisStringBuilder.Append(" ");
            }
        }

        atisStringBuilder.Append ( $"Advise on initial contact you have information {cyclePhoneticAlphabet}."  );
        atisStringBuilder.Append(" ");

        return WordConverter.ConvertNumericsToWords(atisStringBuilder.ToString(), true);
    }
    
    /// <summary>
    /// Pairs a cloud token with its height in feet (digits × 100), so that after sorting by height
    /// the lowest layer's token can be recognized again in the second pass.
    /// </summary>
    private struct CeilingByAlt {
        public int altitude;
        public string chunkKey;
    }

    #endregion
}
