using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

/// <summary>
/// Sorts by Score ascending; a null other throws.
/// </summary>
public class BestFitResult : IComparable<BestFitResult>
{
    public int Score;
    public string ParserName = string.Empty;

    public BestFitResult(string name, int score)
    {
        Score = score;
        ParserName = name;
    }

    public int CompareTo(BestFitResult other)
    {
        return Score.CompareTo(other.Score);
    }
}
    
public class ParserKeywords
{
    public string ParserName = string.Empty;
    public List<string> RequiredKeywords = new();
    public List<string> OptionalKeywords = new();
    public List<List<string>> RequiredKeywordAlternates = new();
    public List<List<string>> OptionalKeywordAlternates = new();

    public ParserKeywords(string name)
    {
        ParserName = name;
    }

    public void AddKeyword(string keyword, bool isRequired = false)
    {

        if (isRequired)
        {
            RequiredKeywords.Add(keyword);
        }

        else
        {
            OptionalKeywords.Add(keyword);
        }
    }

    public void AddKeywordAlternates(List<string> keywordAlternates, bool isRequired = false)
    {
        if (isRequired)
        {
            RequiredKeywordAlternates.Add(keywordAlternates);
        }

        else
        {
            OptionalKeywordAlternates.Add(keywordAlternates);
        }
    }
}

/// <summary>
/// Sets the keyword condition once with AnyOf or AllOf. Later AND/OR clauses are ignored until one
/// of these has run, and a second AnyOf or AllOf is ignored.
/// </summary>
public class ConditionBuilder
{
    private List<string> initialMatches = new();
    private bool isAnyOf;
    private bool isInitialized;

    private List<List<string>> allMatchesAnd = new();
    private List<List<string>> anyMatchesAnd = new();
    
    private List<List<string>> allMatchesOr = new();
    private List<List<string>> anyMatchesOr = new();

    /// <summary>
    /// Set this condition builder to be any of the specified matching condition
    /// </summary>
    /// <param name="matches"></param>
    /// <returns></returns>
    public ConditionBuilder AnyOf(List<string> matches)
    {
        if (isInitialized)
        {
            return this;
        }

        isInitialized = true;
        
        initialMatches.AddRange(matches);

        isAnyOf = true;

        return this;
    }

    /// <summary>
    /// Set this condition builder to be all of the specified matching conditions
    /// </summary>
    /// <param name="matches"></param>
    /// <returns></returns>
    public ConditionBuilder AllOf(List<string> matches)
    {
        if (isInitialized)
        {
            return this;
        }
        
        isInitialized = true;

        initialMatches.AddRange(matches);
        
        return this;
    }

    /// <summary>
    /// AND Match if all exist
    /// </summary>
    /// <param name="matches"></param>
    /// <returns></returns>
    public ConditionBuilder AndAllOf(List<string> matches)
    {
        if (!isInitialized)
        {
            return this;
        }
        
        allMatchesAnd.Add(matches);
        return this;
    }

    /// <summary>
    /// AND Match if any exist
    /// </summary>
    /// <param name="matches"></param>
    /// <returns></returns>
    public ConditionBuilder AndAnyOf(List<string> matches)
    {
        if (!isInitialized)
        {
            return this;
        }
        
        anyMatchesAnd.Add(matches);
        return this;
    }

    /// <summary>
    /// Or match if all in the list exist
    /// </summary>
    /// <param name="matches"></param>
    /// <returns></returns>
    public ConditionBuilder OrAllOf(List<string> matches)
    {
        if (!isInitialized)
        {
            return this;
        }
        allMatchesOr.Add(matches);
        return this;
    }

    /// <summary>
    /// Or match if any in the list exist
    /// </summary>
    /// <param name="matches"></param>
    /// <returns></returns>
    public ConditionBuilder OrAnyOf(List<string> matches)
    {
        if (!isInitialized)
        {
            return this;
        }
        anyMatchesOr.Add(matches);
        return this;
    }

    private bool MatchesAnyIn(List<string> matches, string transcription)
    {
        SpeechParser.Initialize(matches);
        SpeechParser.ComparisonParse(transcription);
        return SpeechParser.AnyMatched;
    }

    private bool MatchesAllIn(List<string> matches, string transcrption)
    {
        SpeechParser.Initialize(matches);
        return SpeechParser.ComparisonParse(transcrption) == 0;
    }

    /// <summary>
    /// Parse to determine if the condition is met given the transcrpition and the parameters
    /// that were setup in this condition
    /// </summary>
    /// <param name="transcription"></param>
    /// <returns></returns>
    public bool Parse(string transcription)
    {
        if (!isInitialized)
        {
            return false;
        }
        
        bool match = false;
        
        SpeechParser.Initialize(initialMatches);
        SpeechParser.ComparisonParse(transcription);
        
        // Early exit - an all-of condition needs every initial match
        if (!SpeechParser.AllMatched && !isAnyOf)
        {
            return false;
        }

        // With an empty initial list, AnyMatched is false and Parse returns false.
        if (SpeechParser.AnyMatched)
        {
            // AND
            // Match all we accept
            foreach (List<string> allMatches in allMatchesAnd)
            {
                SpeechParser.Initialize(allMatches);
                if (SpeechParser.ComparisonParse(transcription) > 0)
                {
                    return false;
                }
            }

            foreach (List<string> anyMatches in anyMatchesAnd)
            {
                SpeechParser.Initialize(anyMatches);
                SpeechParser.ComparisonParse(transcription);
                if (!SpeechParser.AnyMatched)
                {
                    return false;
                }
            }

            // The OR clauses pass when any one OR list matches; with no OR lists, a transcription
            // that passes the AND clauses matches.
            bool orMatched = allMatchesOr.Count == 0 && anyMatchesOr.Count == 0;
            foreach(List<string> allMatches in allMatchesOr)
            {
                bool isMatch = false;
                SpeechParser.Initialize(allMatches);
                
                if (SpeechParser.ComparisonParse(transcription) == 0)
                {
                    isMatch = true;
                    orMatched = true;
                }
                
                if (isMatch)
                {
                    break;
                }
            }
            
            foreach (List<string> anyMatches in anyMatchesOr)
            {
                bool isMatch = false;
                
                SpeechParser.Initialize(anyMatches);
                SpeechParser.ComparisonParse(transcription);
                if (SpeechParser.MatchedStrings.Count > 0)
                {
                    isMatch = true;
                    orMatched = true;
                }
                
                if (isMatch)
                {
                    break;
                }
            }

            match = orMatched;
        }
        
        return match;
    }
}
   

/// <summary>
/// A class for setting up keywords and for parsing for the closest matching keywords
/// </summary>
public class BestFitParser
{
    private Dictionary<string, ParserKeywords> Keywords = new();

    private List<BestFitResult> possibles = new();

    /// <summary>
    /// Every match adds 10 points. If a required plain keyword, or any required alternate group,
    /// has no match, the result is 0.
    /// </summary>
    private int ScoreForText(List<string> keywords, List<List<string>> keywordList, string text, int startingScore,
        bool isRequired)
    {
        int score = startingScore;
        if (keywords.Count > 0)
        {
            SpeechParser.Initialize(keywords);
            SpeechParser.ComparisonParse(text);
            // Optional plain keywords score only when all of them match. Example: 3 matched
            // keywords plus one alternate group with 1 match gives 40.
            if (SpeechParser.NotMatchedStrings.Count == 0)
            {
                score += SpeechParser.MatchedStrings.Count * 10;
            }

            else if (isRequired)
            {
                return 0;
            }
        }

        foreach (List<string> keywordAlternates in keywordList)
        {
            SpeechParser.Initialize(keywordAlternates);
            SpeechParser.ComparisonParse(text);
            
            if (SpeechParser.MatchedStrings.Count > 0)
            {
                score += SpeechParser.MatchedStrings.Count * 10;
            }

            else if (isRequired)
            {
                return 0;
            }
        }

        return score;
    }
    
    /// <summary>
    /// A parser whose required score is 0 is dropped. A parser with no required keywords also
    /// scores 0 and is never a candidate.
    /// </summary>
    private void FindAndScoreAllForText(string text)
    {
        possibles.Clear();
        
        foreach ((string parserName, ParserKeywords parserKeywords) in Keywords)
        {
            int score = 0;
            score = ScoreForText(parserKeywords.RequiredKeywords, parserKeywords.RequiredKeywordAlternates, text, score, true);

            if (score > 0)
            {
                score = ScoreForText(parserKeywords.OptionalKeywords, parserKeywords.OptionalKeywordAlternates, text, score, false);
                possibles.Add(new BestFitResult(parserName, score));
            }
        }
    }
    
    /// <summary>
    /// Parse the text input and return the best fit name
    /// </summary>
    /// <param name="text"></param>
    /// <returns>If there was no BestFit then null, otherwise the best fit parser</returns>
    [CanBeNull]
    public BestFitResult GetBestFitForText(string text)
    {
        List<BestFitResult> allPossibles = GetAllPossibleForText(text);
        if (allPossibles.Count > 0)
        {
            allPossibles = allPossibles.OrderByDescending(o => o.Score).ToList();
            return allPossibles[0];
        }

        return null;
    }

    public List<BestFitResult> GetAllPossibleForText(string text)
    {
        FindAndScoreAllForText(text);
        // Sorts ascending, so the list returned here has the lowest score first; GetBestFitForText
        // reorders descending.
        possibles.Sort();
        // Returns the internal list, which the next call clears and refills.
        return possibles;
    }    
    
    /// <summary>
    /// Internal helper method to find a parser for a key and create a new one if the parser doesn't exist.
    /// </summary>
    /// <param name="parserName"></param>
    /// <returns></returns>
    private ParserKeywords FindOrCreateParser(string parserName)
    {
        if (Keywords.ContainsKey(parserName))
        {
            return Keywords[parserName];
        }

        ParserKeywords newParser = new ParserKeywords(parserName);
        Keywords[parserName] = newParser;
        return newParser;
    }
    
    /// <summary>
    /// Add keywords that count as the alternate to the specified keyword for the given parser
    /// </summary>
    /// <param name="parserName"></param>
    /// <param name="keywords"></param>
    /// <param name="isRequired"></param>
    public void AddKeywordAlternatives(string parserName, List<string> keywords, bool isRequired = false)
    {
        ParserKeywords parser = FindOrCreateParser(parserName);
        parser.AddKeywordAlternates(keywords, isRequired);
    }

    /// <summary>
    /// Add a keyword to the underlying parser
    /// </summary>
    /// <param name="parserName"></param>
    /// <param name="keyword"></param>
    /// <param name="isRequired"></param>
    public void AddKeyword(string parserName, string keyword, bool isRequired = false)
    {
        ParserKeywords parser = FindOrCreateParser(parserName);
        parser.AddKeyword(keyword, isRequired);
    }
}
