/*
 * Holds the evaluators that check one player readback, and builds the controller's correction when
 * the readback fails. NewEvaluator creates evaluators and appends them in order.
 * ReturnResponsePhrase takes whatever evaluators the caller passes and keeps only those with the
 * lowest priority value. It then returns a standalone evaluator's reply outright, or joins the
 * Join replies into one sentence that begins with failurePrefix.
 */
using System.Collections.Generic;
using System;
using System.Text;

namespace AICommunicationSystem
{
    public class ParseEntry
    {
        /// <summary>
        /// Kept in creation order; that order decides which standalone reply wins and the order of
        /// joined corrections.
        /// </summary>
        public List<ParseEvaluator> parseEvaluators = new List<ParseEvaluator>();

        /// <summary>
        /// Pieces of the merged correction: the prefix, the separator between items, and the word
        /// placed before the last item.
        /// </summary>
        public string failurePrefix = "Negative,";
        public string failureDivider = ",";
        public string faiurePenultimate = "and";

        public bool HasEvaluators
        {
            get
            {
                if (parseEvaluators.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// With the defaults the evaluator is required, has priority 0 and no key, and joins its
        /// reply with others.
        /// </summary>
        public ParseEvaluator NewEvaluator(bool isRequired = true, int priority = 0, string key = "", ElementAppendRule appendRule = ElementAppendRule.Join)
        {
            ParseEvaluator evaluator = new ParseEvaluator();
            evaluator.isRequired = isRequired;
            evaluator.priority = priority;
            evaluator.scriptKey = key;
            evaluator.elementAppendRule = appendRule;

            parseEvaluators.Add(evaluator);

            return evaluator;
        }

        // Get the response phrase from a provided set of evaluators
        public TextSpeakPhrase ReturnResponsePhrase(List<ParseEvaluator> useEvaluators)
        {
            // Get the highest priority out of the evaluators
            int highestPriority = int.MaxValue;
            // Starts above any priority and only moves down, so the result is the lowest priority
            // value among the evaluators.
            foreach (ParseEvaluator evaluator in useEvaluators)
            {
                if (highestPriority >= evaluator.priority)
                {
                    highestPriority = evaluator.priority;
                }
            }

            // Get the evaluators that have the highest priority
            List<ParseEvaluator> prioritisedEvaluators = new List<ParseEvaluator>();
            foreach (ParseEvaluator evaluator in useEvaluators)
            {
                // Ties are kept, so every evaluator at the lowest value contributes; priorities 2,
                // 0, 0 keep the two evaluators at 0.
                if (evaluator.priority <= highestPriority)
                {
                    prioritisedEvaluators.Add(evaluator);
                }
            }

            // If any of the evaluators is a standalone, return it
            foreach (ParseEvaluator evaluator in prioritisedEvaluators)
            {
                // The first standalone evaluator in list order wins, and its reply is returned
                // alone without the prefix.
                if (evaluator.elementAppendRule is ElementAppendRule.Standalone)
                {
                    return evaluator.atcResponse.ReturnRandomPhrase();
                }
            }

            // Merge responses based on prioritised evaluators
            StringBuilder sbText = new StringBuilder();
            StringBuilder sbSpeak = new StringBuilder();

            sbText.Append(failurePrefix);
            sbSpeak.Append(failurePrefix);

            // Only Join evaluators add text, but the separator checks count every prioritised
            // evaluator. With Join replies A, B and C, i=0 gives "Negative, A,", i=1 adds " B
            // and", i=2 adds " C", and the final full stop gives "Negative, A, B and C."
            for (int i = 0; i < prioritisedEvaluators.Count; i++)
            {
                ParseEvaluator evaluator = prioritisedEvaluators[i];

                if (evaluator.elementAppendRule is ElementAppendRule.Join)
                {
                    sbText.Append(" " + evaluator.atcResponse.ReturnRandomPhrase().text);
                    sbSpeak.Append(" " + evaluator.atcResponse.ReturnRandomPhrase().speak);

                    // A single prioritised evaluator returns at once as "Negative, A."
                    if (prioritisedEvaluators.Count < 2)
                    {
                        sbText.Append(".");
                        sbSpeak.Append(".");
                        return new TextSpeakPhrase(sbText.ToString(), sbSpeak.ToString());
                    }
                    else if (i == prioritisedEvaluators.Count - 2)
                    {
                        sbText.Append(" " + faiurePenultimate);
                        sbSpeak.Append(" " + faiurePenultimate);
                    }
                    else if (i < prioritisedEvaluators.Count - 2)
                    {
                        sbText.Append(failureDivider);
                        sbSpeak.Append(failureDivider);
                    }
                }
            }

            // With no prioritised evaluators the result is just the prefix followed by a full
            // stop.
            sbText.Append(".");
            sbSpeak.Append(".");

            return new TextSpeakPhrase(sbText.ToString(), sbSpeak.ToString());
        }
    }
}
