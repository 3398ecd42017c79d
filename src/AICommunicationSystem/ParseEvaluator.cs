/*
 * Data holders for parsing a readback. A ParseEvaluator groups the keywords to look for, the
 * controller reply to give when they are missing, and the options ParseEntry uses to rank and
 * combine replies. A ParseKeyword pairs one keyword with its matching rule and an exclude string.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    [System.Serializable]
    public class ParseEvaluator
    {
        public bool isRequired = true;
        /// <summary>
        /// Set when any readback counts as correct, as for the missed-approach readback, which has
        /// no keywords.
        /// </summary>
        public bool passOnAnyResponse = false;
        public string scriptKey = string.Empty;
        public ElementAppendRule elementAppendRule = ElementAppendRule.Join;
        public int priority = 0;

        public List<ParseKeyword> keywords = new List<ParseKeyword>();
        public Transmission atcResponse = new Transmission();

        public ScriptGenerator pushScriptOnFailure;
        public ScriptGenerator pushScriptOnSuccess;

        public void NewKeyword(string keyword, KeywordParseRule rule = KeywordParseRule.Exact, string excludeString = "")
        {
            ParseKeyword newKeyword = new ParseKeyword(keyword, rule, excludeString);
            keywords.Add(newKeyword);
        }

        /// <summary>
        /// Returns the keyword strings in the order they were added.
        /// </summary>
        public List<string> ReturnKeywordsStrings()
        {
            List<string> returnStrings = new List<string>();
            foreach (ParseKeyword keyword in keywords)
            {
                returnStrings.Add(keyword.keyword);
            }

            return returnStrings;
        }
    }

    [System.Serializable]
    public struct ParseKeyword
    {
        public string keyword;
        public string exclude;
        public KeywordParseRule rule;

        public ParseKeyword(string keyword, KeywordParseRule rule, string exclude = "")
        {
            this.keyword = keyword;
            this.rule = rule;
            this.exclude = exclude;
        }
    }
}
