/*
 * Checks a transcription against a communication's evaluators in one pass and switches to another
 * script based on the result. All the work happens in OnStart, and EvaluateExitCondition returns
 * true straight away, so the state finishes on its first check. Depending on flags, OnStart can
 * cache the last transcription, push a start script without evaluating anything, or read either
 * the newly posted or the cached transcription. It then tests each evaluator on its own through
 * ReturnFailedEvaluators.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Script evaluator middle-ware
    /// </summary>
    public class EvaluatorState : CommunicationStateMachine
    {
        public EvaluatorState(
            Script script, 
            Communication thisCommunication, 
            Communication lastCommunication, 
            ControllerAI atcAI, 
            Aircraft aircraft, 
            List<ParseEvaluator> failedEvaluators
            ) : 
            base(
                script, 
                thisCommunication, 
                lastCommunication, 
                atcAI, 
                aircraft, 
                failedEvaluators
                )
        { }

        public override bool EvaluateExitCondition()
        {
            return true;
        }

        public override void OnExit() { }

        public override void OnReset() { }

        public override void OnStart()
        {
            // The communication must be an EvaluatorCommunication; the cast throws otherwise.
            var comm = (EvaluatorCommunication)thisCommunication;

            if (comm.pushLastTranscriptionToCachedOnStart)
            {
                atcAI.CommonData.SpeechTranscription.PushLastTranscriptionToCache();
            }

            // A start script takes priority: when one is set, no evaluator is tested.
            if (comm.pushScriptOnStart != null)
            {
                overrideBaseScript = comm.pushScriptOnStart.GenerateScript();
                return;
            }

            string transcription;
            List<string> words;

            if (!comm.evaluateCachedTranscription)
            {
                (string, List<string>) postedTranscription = atcAI.CommonData.SpeechTranscription.ReturnTranscription();
                transcription = postedTranscription.Item1;
                words = postedTranscription.Item2;
            }
            else
            {
                (string, List<string>) cachedTranscription =
                    (
                        atcAI.CommonData.SpeechTranscription.CachedTranscription,
                        atcAI.CommonData.SpeechTranscription.CachedWords
                    );
                transcription = cachedTranscription.Item1;
                words = cachedTranscription.Item2;
            }

            // switch to be ready for next message, but ignore all transcription posting
            atcAI.CommonData.SpeechTranscription.ReturnAndConsumeLastPostIsAutoResponse();


            // Each evaluator is tested alone into a local list, so the base failedEvaluators field
            // is never changed here. The first evaluator with a push script for its own outcome
            // sets the override script; evaluators with no script for their outcome are passed
            // over.
            foreach (var evaluator in comm.parseEvaluators)
            {
                var failedEvaluators = new List<ParseEvaluator>();

                ReturnFailedEvaluators(
                    new List<ParseEvaluator> { evaluator },
                    transcription,
                    words,
                    ref failedEvaluators
                    );

                if (failedEvaluators.Count > 0 && evaluator.pushScriptOnFailure != null)
                {
                    overrideBaseScript = evaluator.pushScriptOnFailure.GenerateScript();
                    return;
                }
                else if (failedEvaluators.Count == 0 && evaluator.pushScriptOnSuccess != null)
                {
                    overrideBaseScript = evaluator.pushScriptOnSuccess.GenerateScript();
                    return;
                }
            }
        }

        public override void OnTick() { }
    }
}
