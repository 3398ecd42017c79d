/*
 * Fuzzy-matches recognized speech against known fix names. The constructor precomputes a
 * four-character phonetic code per name. FindBestMatch keeps the names whose code equals the
 * input's code and ranks them by Jaro-Winkler similarity, falling back to ranking every name.
 * Static regex helpers pull a direct-to target, an altitude, a gate or a runway out of a
 * transcript.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class PhoneticMatcher
{
    /// <summary>
    /// Keyed by fix name exactly as given; each name maps to its primary and alternate codes.
    /// </summary>
    private Dictionary<string, (string primary, string alternate)> fixNamesToPhonetic = new Dictionary<string, (string primary, string alternate)>();
    /// <summary>
    /// Every code is cut or right-padded with spaces to exactly this length, so codes compare as
    /// fixed-width strings.
    /// </summary>
    private const int MaxCodeLen = 4;

    // Contructor
    public PhoneticMatcher(List<string> fixNames)
    {
        // Initialize phonetic codes first
        foreach (var fixName in fixNames)
        {
            // A repeated fix name overwrites its earlier entry, so each name is stored once.
            var code = ComputeMetaphone(fixName);
            fixNamesToPhonetic[fixName] = (code.primary, code.alternate);
        }
    }

    /// <summary>
    /// The input is uppercased before coding and ranking, but stored names are ranked as given, so
    /// their case affects the similarity score. With no fix names the method returns null.
    /// </summary>
    public string FindBestMatch(string input)
    {
        input = input.ToUpper();

        var inputPhonetic = ComputeMetaphone(input);

        List<string> candidates = new();

        foreach (var kvp in fixNamesToPhonetic)
        {
            // A name qualifies when either its primary or its alternate code equals the input's.
            if (kvp.Value.primary == inputPhonetic.primary || kvp.Value.alternate == inputPhonetic.alternate)
            {
                candidates.Add(kvp.Key);
            }
        }

        if (candidates.Count == 0)
        {
            // No phonetic match, so every name is ranked by spelling alone. OrderByDescending is
            // stable, so ties keep dictionary enumeration order.
            return fixNamesToPhonetic.Keys.OrderByDescending(name => StringSimilarity(input, name)).FirstOrDefault();
        }

        return candidates.OrderByDescending(name => StringSimilarity(input, name)).FirstOrDefault();
    }

    private double StringSimilarity(string input, string candidate)
    {
        return JaroWinklerDistance(input, candidate);
    }

    /// <summary>
    /// Handles only a few letters. A vowel or Y is coded as A only in first position. B becomes P,
    /// with BB read as one B. Ç becomes S. C is skipped. D becomes T, or J when followed by G and
    /// then I, E or Y, which consumes all three letters. Every other letter is skipped. Example:
    /// DOBBS becomes "TP  " and EDGE becomes "AJ  ".
    /// </summary>
    public static (string primary, string alternate) ComputeMetaphone(string input)
    {
        if (string.IsNullOrEmpty(input)) return (string.Empty, string.Empty);

        StringBuilder primary = new StringBuilder();
        StringBuilder alternate = new StringBuilder();

        input = input.ToUpperInvariant();

        int index = 0;

        // Handle word silence at start
        if (input.StartsWith("GN") || input.StartsWith("KN") || input.StartsWith("PN") || input.StartsWith("WR") || input.StartsWith("PS"))
            index++;

        while (index < input.Length)
        {
            switch (input[index])
            {
                case 'A':
                case 'E':
                case 'I':
                case 'O':
                case 'U':
                case 'Y':
                    if (index == 0)
                    {
                        primary.Append('A');
                        alternate.Append('A');
                    }
                    index++;
                    break;

                case 'B':
                    primary.Append('P');
                    alternate.Append('P');
                    if (input.Length > index + 1 && input[index + 1] == 'B')
                        index++;
                    index++;
                    break;

                case 'Ç':
                    primary.Append('S');
                    alternate.Append('S');
                    index++;
                    break;

                case 'C':
                    index++;
                    break;

                case 'D':
                    if (input.Length > index + 2 && input[index + 1] == 'G' && "IEY".Contains(input[index + 2]))
                    {
                        primary.Append('J');
                        alternate.Append('J');
                        index += 3;
                    }
                    else
                    {
                        primary.Append('T');
                        alternate.Append('T');
                        index++;
                    }
                    break;

                default:
                    index++;
                    break;
            }

            // Stops reading once both codes reach four characters, since anything further would be
            // cut off.
            if(primary.Length >= MaxCodeLen && alternate.Length >= MaxCodeLen)
                break;
        }

        // Pads short codes with spaces and cuts long ones, so an empty result becomes four spaces.
        return (primary.ToString().PadRight(MaxCodeLen, ' ').Substring(0, MaxCodeLen), alternate.ToString().PadRight(MaxCodeLen, ' ').Substring(0, MaxCodeLen));
    }

    /// <summary>
    /// Returns a similarity from 0 to 1, with 1 for identical strings. Characters count as matching
    /// only within maxDist positions of each other, and each character of s2 can be claimed once.
    /// Transpositions are matched characters that appear out of order, counted in halves. Example:
    /// MARTHA and MARHTA have 6 matches and 2 out-of-order characters, giving (1 + 1 + 5/6) / 3 ≈
    /// 0.944.
    /// </summary>
    public static double JaroDistance(string s1, string s2)
    {
        if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
            return 0.0;

        int len1 = s1.Length, len2 = s2.Length;
        int maxDist = Mathf.Max(len1, len2) / 2 - 1;

        bool[] s1Matches = new bool[len1];
        bool[] s2Matches = new bool[len2];

        int matches = 0, transpositions = 0;

        // Find the matches
        for (int i = 0; i < len1; i++)
        {
            int start = Mathf.Max(0, i - maxDist);
            int end = Mathf.Min(i + maxDist + 1, len2);

            for (int j = start; j < end; j++)
            {
                if (!s2Matches[j] && s1[i] == s2[j])
                {
                    s1Matches[i] = true;
                    s2Matches[j] = true;
                    ++matches;
                    break;
                }
            }
        }

        if (matches == 0)
            return 0;

        // Find transpositions
        int k = 0;
        for (int i = 0; i < len1; ++i)
        {
            if (!s1Matches[i])
                continue;

            // Advances to the next matched character of s2. Both strings have the same number of
            // matches, so the walk pairs them in order.
            while (!s2Matches[k])
                ++k;

            if (s1[i] != s2[k])
                ++transpositions;
            ++k;
        }

        return ((double)matches / len1 + (double)matches / len2 + (matches - transpositions / 2.0) / matches) / 3.0;
    }

    /// <summary>
    /// Adds a bonus for a shared prefix of up to four characters, weighted by scalingFactor. MARTHA
    /// and MARHTA share MAR, giving 0.944 + 3 * 0.1 * 0.056 ≈ 0.961.
    /// </summary>
    public static double JaroWinklerDistance(string s1, string s2, double scalingFactor = 0.1)
    {
        double jaroDistance = JaroDistance(s1, s2);

        int prefixLength = 0;
        for (int i = 0; i < Mathf.Min(s1.Length, s2.Length); i++)
        {
            if (s1[i] != s2[i])
                break;
            prefixLength++;
        }
        prefixLength = Mathf.Min(4, prefixLength);

        return jaroDistance + prefixLength * scalingFactor * (1.0 - jaroDistance);
    }

    /// <summary>
    /// Captures the word after "direct", with an optional "to" in between, for example "proceed
    /// direct to BRAVO" gives BRAVO. Only the first occurrence counts.
    /// </summary>
    private static Regex regexDirectPattern = new Regex(@"\b(direct)\s+(?:to\s+)?(\w+)", RegexOptions.IgnoreCase);
    public static string FindOperativeWord(string input)
    {
        Match m = regexDirectPattern.Match(input);
        if (m.Success)
        {
            return m.Groups[2].Value;
        }

        return string.Empty;
    }

    /// <summary>
    /// A trigger phrase followed by up to five digits or a run of number words. When a short phrase
    /// such as "request" is not followed by a number, the regex backtracks to longer alternatives
    /// such as "request climb".
    /// </summary>
    private static Regex regexAltitudePattern = new Regex(@"\b(request altitude|request new altitude|flight level|request|can we get|climb|descend|descent|request climb|request descend|request descent|climb to|descend to|descent to)\s+((\d{1,5})|(\b(?:zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety|hundred|thousand)\b\s*)+)",
                                              RegexOptions.IgnoreCase);

    private static Regex regexNumbersOnly = new Regex(@"^\s*(\d[\d,\s]*\d|\d)\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Returns the number text unconverted: "climb to 12000" gives 12000, and "flight level three
    /// five zero" gives the words, possibly with trailing whitespace. The fallback accepts input
    /// that is only digits with commas or spaces, so "12,000" becomes 12000.
    /// </summary>
    public static string FindAltitude(string input)
    {
        Match m = regexAltitudePattern.Match(input);
        if (m.Success)
        {
            return m.Groups[2].Value;
        }

        m = regexNumbersOnly.Match(input);
        if (m.Success)
        {
            return m.Groups[1].Value.Replace(",", "").Replace(" ", "");
        }

        return string.Empty;
    }

    /// <summary>
    /// A gate keyword followed by an optional letter, digits and an optional letter.
    /// </summary>
    private static Regex regexGatePattern = new Regex(@"\b(gate|stand|cargo ramp|cargo|ramp|parking|ram)\s+([A-Za-z]?\s?[0-9]+\s?[A-Za-z]?)\b", RegexOptions.IgnoreCase);
    public static string FindGate(string input)
    {
        Match m = regexGatePattern.Match(input);
        if (m.Success)
        {
            // Returns the whole match, keyword included, with runs of whitespace collapsed, for
            // example "gate  B 12" becomes "gate B 12".
            return Regex.Replace(m.Value, @"\s+", " ");
        }

        return string.Empty;
    }

    // i.e 29 left 32 left 29 right
    private static string regexRunwayPattern = @"(?:runway\s*)?(\d{1,3})(?:\s(left|right|center))?";
    public static string FindRunway(string input)
    {
        // Spoken numbers are turned into digits and spaced digits are joined first, so the pattern
        // sees one digit run.
        input = StringUtilities.WordsToNumbers(input);
        input = StringUtilities.RemoveSpacesBetweenNumbers(input);

        // Takes the first run of one to three digits anywhere in the input; the word "runway" is
        // optional.
        Match m = Regex.Match(input, regexRunwayPattern, RegexOptions.IgnoreCase);

        if (m.Success)
        {
            string runwayNumber = m.Groups[1].Value;
            string direction = m.Groups[2].Value;

            // Maps the spoken side to its letter; any other captured text adds no letter.
            string directionChar = direction switch
            {
                "left" => "L",
                "right" => "R",
                "center" => "C",
                _ => ""
            };

            string runway = runwayNumber + directionChar;

            // Pad single digit runways with '0' at the start
            if (runway.Length == 1 && Char.IsNumber(runway[0]))
            {
                // Example: 9 becomes 09.
                return "0" + runway;
            }
            // Pad single digit runways with letter i.e 9L (Closses: 9RL)
            if(runway.Length > 1 && Char.IsNumber(runway[0]) && Char.IsLetter(runway[1]))
            {
                // Example: 9L becomes 09L.
                return "0" + runway;
            }

            // Drop the leading digit when more than two digits were recognized
            if (StringUtilities.ReturnNumbersInString(runway, false).Length > 2)
            {
                // Example: if 129L is reported with more than two digits, it becomes 29L.
                runway = runway.Substring(1);
            }

            return runway;
        }

        return string.Empty;
    }
}
