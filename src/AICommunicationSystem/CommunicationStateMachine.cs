/*
 * Holds the common base for one step of a communication script, plus the keyword matching used to
 * judge a spoken reply. Each subclass is built with the current communication, the previous
 * communication and any evaluators that failed earlier. It implements the lifecycle hooks and
 * reports its outcome by setting nextCommunication, overrideBaseScript, advanceScript and
 * failedEvaluators, which ReturnNextCommunication hands back as one tuple. ReturnFailedEvaluators
 * expands each evaluator's keywords into candidate phrasings according to each keyword's rule. An
 * evaluator is marked failed only when the any-of, format and taxi checks all miss, and
 * TaxiComparer performs the taxi check.
 */
using System.Collections.Generic;
using System.Linq;

namespace AICommunicationSystem
{
    /// <summary>
    /// This is a base class for the various states of a communication system state in a script.
    /// For each kind of communication, it handles the emitting of the communication data,
    /// as well as determining when the state is complete, and 
    /// the next one should emit.  
    /// </summary>
    public abstract class CommunicationStateMachine
    {
        public Script Script { get; private set; }
        /// <summary>
        /// Evaluators that did not pass. The constructor replaces this initial list with the
        /// caller's list, and ReturnFailedEvaluators may later assign a fresh list through its ref
        /// parameter, so anyone holding the old list does not see later changes.
        /// </summary>
        public List<ParseEvaluator> failedEvaluators = new List<ParseEvaluator>();

        protected ControllerAI atcAI;
        protected Aircraft aircraft;

        /// <summary>
        /// Communication to run next. Subclasses set it in OnStart or EvaluateExitCondition and
        /// ReturnNextCommunication returns it; the constructor starts it at null.
        /// </summary>
        public Communication nextCommunication;
        /// <summary>
        /// Script generated by a subclass, for example from a pushScriptOnSuccess, and returned
        /// alongside the next communication. It stays null unless a subclass assigns it.
        /// </summary>
        public Script overrideBaseScript;
        /// <summary>
        /// First item of the ReturnNextCommunication tuple. It starts true, and every subclass
        /// shown that assigns it sets it to true.
        /// </summary>
        public bool advanceScript = true;

        protected Communication thisCommunication;
        protected Communication lastCommunication;

        /// <summary>
        /// Timed-wait fields used by TrafficSpeakState when no player is registered: the state
        /// waits notOnFrequencyWaitDuration seconds, counted from notOnFrequencyWaitTime, instead
        /// of waiting for audio to play.
        /// </summary>
        protected bool useNotOnFrequencyWait;
        protected float notOnFrequencyWaitDuration;
        protected float notOnFrequencyWaitTime;

        public CommunicationStateMachine(Script script, Communication thisCommunication, Communication lastCommunication, ControllerAI atcAI, Aircraft aircraft, List<ParseEvaluator> failedEvaluators)
        {
            this.nextCommunication = null;
            this.Script = script;
            this.aircraft = aircraft;
            this.atcAI = atcAI;

            this.thisCommunication = thisCommunication;
            this.lastCommunication = lastCommunication;

            // Stores the caller's list reference rather than a copy, so a subclass calling Clear
            // on failedEvaluators also empties the caller's list until ReturnFailedEvaluators
            // assigns a new one.
            this.failedEvaluators = failedEvaluators;
        }

        /// <summary>
        /// Check to see if the current state's "exiting" conditions are satisified,
        /// We are returning false when in a 'play phrase' state for example, because
        /// the state needs to hold there until we get done saying the phrase.  But
        /// most of the states return true after they're complete.
        /// </summary>
        public abstract bool EvaluateExitCondition();

        /// <summary>
        /// Return the next communication in the script; this is used by the 
        /// script system at the end of a tick cycle, for the script system's 'currently
        /// executing' state variable.  The ControllerAI keeps track of this with that
        /// 'currently executing' pointer.  
        /// </summary>
        public (bool, Communication, List<ParseEvaluator>, Script) ReturnNextCommunication()
        {
            return (advanceScript, nextCommunication, failedEvaluators, overrideBaseScript);
        }

        /// <summary>
        /// Perform cleanup logic here, if needed
        /// </summary>
        public abstract void OnExit();

        /// <summary>
        /// This is called once per "tick" of the simulation, by the managing state system
        /// </summary>
        public abstract void OnTick();

        /// <summary>
        /// This will be called once, when the state first begins executing.
        /// </summary>
        public abstract void OnStart();

        /// <summary>
        /// This is used when entering the state for the first time or when returning to the 
        /// state via a previously executed loop back with multiple iterations.
        /// </summary>
        public abstract void OnReset();

        /// <summary>
        /// Process which keywords failed during the evaluation phase
        /// </summary>
        public void ReturnFailedEvaluators(
            List<ParseEvaluator> useEvaluators,
            string transcription,
            List<string> words,
            ref List<ParseEvaluator> FailedEvaluators
        )
        {
            // A fresh list is assigned before the loop, so the same list can be passed as both
            // useEvaluators and FailedEvaluators: the loop keeps reading the old list while
            // failures are written into the new one.
            FailedEvaluators = new List<ParseEvaluator>();

            foreach (var evaluator in useEvaluators)
            {
                // An evaluator flagged passOnAnyResponse ends the whole call with no failures. It
                // drops any failures already recorded for earlier evaluators and skips the
                // evaluators after it.
                if (evaluator.passOnAnyResponse)
                {
                    FailedEvaluators.Clear();
                    return;
                }

                var keywords = evaluator.keywords.ToList();
                var anyOfs = new List<string>();
                var formatParses = new List<string>();
                var excludeList = new List<string>();

                // A new comparer per evaluator, so taxi words required by one evaluator never
                // carry over to the next.
                var taxiComparer = new TaxiComparer();


                var has90 = false;

                // Looks for a literal "90" in any compacted keyword of this evaluator.
                foreach (var keyword in keywords)
                {
                    if (StringUtilities.RemovePunctuationAndSpaces(keyword.keyword).Contains("90"))
                    {
                        has90 = true;
                        break;
                    }
                }

                // When no keyword needs "90", every "90" in the transcription becomes "9", so
                // "runway 90" reads as "runway 9". The parameter itself is reassigned, so later
                // evaluators in the same call also see the rewritten text, while the words list is
                // left unchanged.
                if (!has90)
                {
                    if (transcription.Contains("90"))
                    {
                        transcription = transcription.Replace("90", "9");
                    }
                }

                foreach (ParseKeyword p in keywords)
                {
                    // The keyword with punctuation and spaces removed; most rules add it as a
                    // second candidate beside the raw keyword.
                    string compactKeyword = StringUtilities.RemovePunctuationAndSpaces(p.keyword);

                    if (p.rule == KeywordParseRule.Exact)
                    {

                        #region REGULAR_EXACT

                        anyOfs.Add(p.keyword);
                        anyOfs.Add(compactKeyword);



                        #endregion



                    }
                    else if (p.rule == KeywordParseRule.NumericExact)
                    {

                        #region NUMERICEXACT

                        // Numeric keywords also match as their digits alone and as the keyword
                        // with spelled-out numbers converted by WordsToNumbers.
                        anyOfs.Add(p.keyword);
                        anyOfs.Add(compactKeyword);
                        anyOfs.Add(StringUtilities.ReturnNumbersInString(p.keyword, false));
                        anyOfs.Add(StringUtilities.WordsToNumbers(p.keyword));

                        #endregion

                    }
                    else if (p.rule == KeywordParseRule.NumericFormat)
                    {
                        #region NUMERICFORMAT

                        // Format keywords add no any-of candidates. They and their exclude strings
                        // are checked together later against the word list by
                        // SpeechParser.FormatParse.
                        formatParses.Add(p.keyword);
                        excludeList.Add(p.exclude);

                        #endregion

                    }
                    else if (p.rule == KeywordParseRule.RadioExact)
                    {
                        #region RADIOTYPE

                        anyOfs.Add(p.keyword);
                        anyOfs.Add(compactKeyword);

                        // Radio keywords yield the digits with and without a leading 1, the
                        // shortened form with a space after its second digit, and that form with
                        // each 9 written as 90 or 99. If the digits were "1219", the candidates
                        // are "1219", "219", "21 9", "2190" and "2199".
                        string nums = StringUtilities.ReturnNumbersInString(p.keyword, false);
                        anyOfs.Add(nums);

                        if (nums[0] == '1')
                        {
                            nums = nums.Substring(1);
                        }

                        anyOfs.Add(nums);

                        anyOfs.Add(nums.Insert(2, " "));

                        anyOfs.Add(nums.Replace("9", "90"));

                        anyOfs.Add(nums.Replace("9", "99"));


                        #endregion

                    }
                    else if (p.rule == KeywordParseRule.RunwayExact)
                    {
                        #region RUNWAYS

                        // Runway keywords expand into every combination of a prefix (none, "runway
                        // ", "RW" or "RW "), a number form and a suffix (full word or single
                        // letter, joined or spaced). The suffix comes from the first of L, R and C
                        // found in the keyword, checked in that order; if none is found, both
                        // suffixes stay empty.
                        string pnum = StringUtilities.ReturnNumbersInString(p.keyword, false);
                        string rwy = System.String.Empty;
                        string abrv = System.String.Empty;

                        if (p.keyword.Contains("L"))
                        {
                            abrv = "l";
                            rwy = "left";
                        }
                        else if (p.keyword.Contains("R"))
                        {
                            abrv = "r";
                            rwy = "right";
                        }
                        else if (p.keyword.Contains("C"))
                        {
                            abrv = "c";
                            rwy = "center";
                        }

                        // One leading zero is dropped, and a bare "9" also gets a "90" form. For
                        // keyword "09L": pnum is "09", numbersOnly is "9" and numbersOnlyNine is
                        // "90", giving candidates such as "runway 9 left", "RW09l" and "90 l".
                        var numbersOnly = pnum;

                        if (pnum.StartsWith("0"))
                        {
                            numbersOnly = pnum.Substring(1);
                        }

                        var numbersOnlyNine = numbersOnly;
                        if (numbersOnly == "9")
                        {
                            numbersOnlyNine = "90";
                        }

                        anyOfs.Add(pnum + rwy);
                        anyOfs.Add(numbersOnly + rwy);
                        anyOfs.Add(numbersOnlyNine + rwy);

                        anyOfs.Add("runway " + pnum + rwy);
                        anyOfs.Add("runway " + numbersOnly + rwy);
                        anyOfs.Add("runway " + numbersOnlyNine + rwy);


                        anyOfs.Add("RW" + pnum + rwy);
                        anyOfs.Add("RW" + numbersOnly + rwy);
                        anyOfs.Add("RW" + numbersOnlyNine + rwy);


                        anyOfs.Add("RW " + pnum + rwy);
                        anyOfs.Add("RW " + numbersOnly + rwy);
                        anyOfs.Add("RW " + numbersOnlyNine + rwy);

                        anyOfs.Add(pnum + " " + rwy);
                        anyOfs.Add(numbersOnly + " " + rwy);
                        anyOfs.Add(numbersOnlyNine + " " + rwy);

                        anyOfs.Add("runway " + pnum + " " + rwy);
                        anyOfs.Add("runway " + numbersOnly + " " + rwy);
                        anyOfs.Add("runway " + numbersOnlyNine + " " + rwy);


                        anyOfs.Add("RW" + pnum + " " + rwy);
                        anyOfs.Add("RW" + numbersOnly + " " + rwy);
                        anyOfs.Add("RW" + numbersOnlyNine + " " + rwy);


                        anyOfs.Add("RW " + pnum + " " + rwy);
                        anyOfs.Add("RW " + numbersOnly + " " + rwy);
                        anyOfs.Add("RW " + numbersOnlyNine + " " + rwy);

                        anyOfs.Add(pnum + abrv);
                        anyOfs.Add(numbersOnly + abrv);
                        anyOfs.Add(numbersOnlyNine + abrv);

                        anyOfs.Add("runway " + pnum + abrv);
                        anyOfs.Add("runway " + numbersOnly + abrv);
                        anyOfs.Add("runway " + numbersOnlyNine + abrv);


                        anyOfs.Add("RW" + pnum + abrv);
                        anyOfs.Add("RW" + numbersOnly + abrv);
                        anyOfs.Add("RW" + numbersOnlyNine + abrv);


                        anyOfs.Add("RW " + pnum + abrv);
                        anyOfs.Add("RW " + numbersOnly + abrv);
                        anyOfs.Add("RW " + numbersOnlyNine + abrv);

                        anyOfs.Add(pnum + " " + abrv);
                        anyOfs.Add(numbersOnly + " " + abrv);
                        anyOfs.Add(numbersOnlyNine + " " + abrv);

                        anyOfs.Add("runway " + pnum + " " + abrv);
                        anyOfs.Add("runway " + numbersOnly + " " + abrv);
                        anyOfs.Add("runway " + numbersOnlyNine + " " + abrv);


                        anyOfs.Add("RW" + pnum + " " + abrv);
                        anyOfs.Add("RW" + numbersOnly + " " + abrv);
                        anyOfs.Add("RW" + numbersOnlyNine + " " + abrv);


                        anyOfs.Add("RW " + pnum + " " + abrv);
                        anyOfs.Add("RW " + numbersOnly + " " + abrv);
                        anyOfs.Add("RW " + numbersOnlyNine + " " + abrv);

                        // Every "2" becomes "to ", so for "27R" the candidates also include "to 7
                        // right" and "runway to 7right".
                        var toPNum = pnum.Replace("2", "to ");
                        var toNumbersOnly = numbersOnly.Replace("2", "to ");

                        anyOfs.Add(toPNum + " " + rwy);
                        anyOfs.Add(toNumbersOnly + " " + rwy);

                        anyOfs.Add("runway " + toPNum + " " + rwy);
                        anyOfs.Add("runway " + toNumbersOnly + " " + rwy);

                        anyOfs.Add("RW" + toPNum + " " + rwy);
                        anyOfs.Add("RW" + toNumbersOnly + " " + rwy);

                        anyOfs.Add("RW " + toPNum + " " + rwy);
                        anyOfs.Add("RW " + toNumbersOnly + " " + rwy);

                        anyOfs.Add(toPNum + rwy);
                        anyOfs.Add(toNumbersOnly + rwy);

                        anyOfs.Add("runway " + toPNum + rwy);
                        anyOfs.Add("runway " + toNumbersOnly + rwy);

                        anyOfs.Add("RW" + toPNum + rwy);
                        anyOfs.Add("RW" + toNumbersOnly + rwy);

                        anyOfs.Add("RW " + toPNum + rwy);
                        anyOfs.Add("RW " + toNumbersOnly + rwy);

                        #endregion
                    } 
                    else if (p.rule == KeywordParseRule.TaxiExact)
                    {
                        #region TAXIROUTE

                        // Taxi keywords match either as a whole phrase or, through the taxi check,
                        // word by word. Each word without digits is stripped, lowercased and
                        // normalised ("in" and "inn" become "inner", "out" becomes "outer") and
                        // then added to neededTaxiWords.
                        anyOfs.Add(p.keyword);
                        anyOfs.Add(compactKeyword);

                        var wds = StringUtilities.ReturnWordsInStringAsList(p.keyword);

                        foreach (var wd in wds)
                        {
                            if (!StringUtilities.ReturnHasNumbersInString(wd))
                            {
                                var cleaned = StringUtilities.RemovePunctuationAndSpaces(wd).ToLower();

                                if (cleaned == "in")
                                {
                                    cleaned = "inner";
                                }

                                if (cleaned == "inn")
                                {
                                    cleaned = "inner";
                                }

                                if (cleaned == "out")
                                { 
                                    cleaned = "outer";
                                }

                                taxiComparer.neededTaxiWords.Add(cleaned);
                            }
                        }
                        
                        #endregion
                    }
                    else if (p.rule == KeywordParseRule.CallsignExact)
                    {
                        #region CALLSIGN

                        anyOfs.Add(p.keyword);
                        anyOfs.Add(compactKeyword);

                        // Callsigns also match as their digits, as those digits with each 4
                        // written "for" (digits "412" give "for12"), and as the WordsToNumbers
                        // conversion.
                        anyOfs.Add(StringUtilities.ReturnNumbersInString(p.keyword, false));
                        anyOfs.Add(StringUtilities.ReturnNumbersInString(p.keyword, false).Replace("4", "for"));
                        anyOfs.Add(StringUtilities.WordsToNumbers(p.keyword));

                        #endregion
                    }
                }

                // With no any-of candidates this is true only when there are no format or taxi
                // checks either, so an evaluator with no keywords never fails.
                var anyOfsResult = formatParses.Count == 0 && taxiComparer.neededTaxiWords.Count == 0;

                // ConditionBuilder runs only when there are candidates; otherwise the default
                // computed above stands.
                if (anyOfs.Count > 0)
                {
                    anyOfsResult = new ConditionBuilder()
                        .AnyOf(anyOfs)
                        .Parse(transcription);
                }

                var formatParseResult = false;

                // Format matching reads the word list, so the "90" rewrite of the transcription
                // string does not affect it.
                if (formatParses.Count > 0)
                {
                    formatParseResult = SpeechParser.FormatParse(
                        words, 
                        formatParses, 
                        excludeList
                        );
                }

                var taxiParseResult = false;

                // The taxi check reads the word list and the phonetic alphabet from
                // atcAI.CommonData, so atcAI must be set whenever a TaxiExact keyword is present.
                if (taxiComparer.neededTaxiWords.Count > 0)
                {
                    taxiParseResult = taxiComparer.ReturnCompareAllTaxiWords(
                        words,
                        atcAI.CommonData
                    );
                }

                // An evaluator fails only when all three checks miss; any single check passing is
                // enough.
                if (anyOfsResult	== false
                    && formatParseResult == false
                    && taxiParseResult == false
                    )
                {
                    FailedEvaluators.Add(evaluator);
                }
            }
        }
    }


    /// <summary>
    /// Decides whether every required taxi word appears among the spoken words once those words are
    /// mapped onto taxi vocabulary.
    /// </summary>
    public class TaxiComparer
    {
        /// <summary>
        /// Filled by ReturnFailedEvaluators with lowercased, normalised words. Duplicates are kept,
        /// and each one needs its own spoken occurrence.
        /// </summary>
        public List<string> neededTaxiWords = new List<string>();
        
        public bool ReturnCompareAllTaxiWords(
            List<string> spokenWords,
            CommonData commonData
        )
        {
            var spokenTaxiWords = new List<string>();

            // Lowercased phonetic alphabet words; any spoken word found in this list counts as a
            // taxi word.
            var alphabet = commonData.PhoneticAlphabet.Alphabet.Values.Select(value => value.ToLower()).ToList();

            foreach (var word in spokenWords)
            {
                // These variants are compared exactly as spoken, without lowercasing, and are
                // mapped to the same forms the keyword side produces; "enter" also maps to
                // "inner".
                if (word == "inn" || word == "in" || word == "inner" || word == "enter")
                {
                    spokenTaxiWords.Add("inner");
                }

                if (word == "out" || word == "outer")
                {
                    spokenTaxiWords.Add("outer");
                }

                if (word == "link")
                {
                    spokenTaxiWords.Add("link");
                }
                else if (alphabet.Contains(word.ToLower()))
                {
                    spokenTaxiWords.Add(word.ToLower());
                }
            }

            var matchResult = neededTaxiWords.ToList();

            // Each needed word consumes one spoken occurrence, so word order is ignored but
            // repeated words must be spoken repeatedly. Needed [alpha, alpha] fails for "taxi via
            // alpha" and passes for "alpha then alpha". Extra spoken taxi words never cause a
            // failure.
            foreach (var taxiWord in neededTaxiWords)
            {
                if (!spokenTaxiWords.Contains(taxiWord))
                {
                    return false;
                }
                
                matchResult.Remove(taxiWord);
                spokenTaxiWords.Remove(taxiWord);
            }

            // Reached only after every needed word was found, so this is true here. An empty
            // neededTaxiWords would also return true, but the caller only calls this method with
            // at least one word.
            return matchResult.Count == 0;
        }
    }
}
