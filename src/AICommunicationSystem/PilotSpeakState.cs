/*
 * Waits for the player's spoken reply to a pilot communication, works out which player action it
 * answers, and checks it against that action's evaluators. OnStart sets the failure limit, may
 * speak an automatic reply instead, adds a default say-again action and registers the actions.
 * OnTick runs the silence timer, which TrySendTimeoutRequest turns into a repeat.
 * EvaluateExitCondition consumes a transcription and picks an action; on success it pushes a
 * script, replays the last communication or advances, and on failure it pushes a failure script or
 * queues an ATC response. Failure and repeat counts live on atcAI.StateMachine.
 */
using System.Collections.Generic;
using Speech;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// This is a communication state used for pilot communications
    /// </summary>
    public class PilotSpeakState : CommunicationStateMachine
    {
        private PilotCommunication pilotCommunication;
        /// <summary>
        /// When true, a plain success does not raise OnSpeechRecognized; pushed scripts still raise
        /// it.
        /// </summary>
        private bool isEvaluator;
        /// <summary>
        /// Silence timer. OnTick sets hasTimedOut once lastCommRepeatTime seconds have passed since
        /// startTime, and push-to-talk or a reset restarts the timer.
        /// </summary>
        private bool hasTimedOut;
        private float startTime;
        /// <summary>
        /// Set while an automatic reply is being spoken. It pauses the timer and makes
        /// EvaluateExitCondition wait for the speech to finish.
        /// </summary>
        private bool autoReplyState;
        private bool suppressAutoRespondFromCommunicator = false;
        /// <summary>
        /// Stays -1 until OnStart reads either the communication's override or the constant.
        /// </summary>
        private int maxFailureCount = -1;

        public PilotSpeakState(
            Script script,
            Communication thisCommunication,
            Communication lastCommunication,
            ControllerAI atcAI,
            Aircraft aircraft,
            List<ParseEvaluator> failedEvaluators,
            bool isEvaluator,
            bool suppressAutoRespond = false
            ) : base(
                script,
                thisCommunication,
                lastCommunication,
                atcAI,
                aircraft,
                failedEvaluators
                )
        {
            suppressAutoRespondFromCommunicator = suppressAutoRespond;
            this.isEvaluator = isEvaluator;
        }

        public override bool EvaluateExitCondition()
        {
            // Cleared on every check so that a value from an earlier call cannot carry into this
            // result.
            nextCommunication = null;

            if (atcAI.SpeechError.Value)
            {
                atcAI.ResetSpeechHandler();
                return true;
            }


            // After an automatic reply, the state waits while speech is in PlayerAutoRespond or
            // AwaitingSpeech, then exits with failures cleared and no evaluation.
            if (autoReplyState)
            {
                if (
                    atcAI.CommonData.SpeechState.State == SpeechInputState.PlayerAutoRespond ||
                    atcAI.CommonData.SpeechState.State == SpeechInputState.AwaitingSpeech
                ) {
                    return false;
                }


                failedEvaluators.Clear();
                return true;
            }

            // A timeout ends the state with the repeat chosen by TrySendTimeoutRequest, before any
            // transcription is read.
            if (TrySendTimeoutRequest())
            {
                return true;
            }

            if (!atcAI.CommonData.SpeechTranscription.TranscriptionReady)
            {
                return false;
            }

            PilotCommunication pilotComm = (PilotCommunication)thisCommunication;

            // With no actions the state exits without consuming the transcription.
            if (!pilotComm.HasActions)
            {
                return true;
            }

            var postedTranscription = atcAI.CommonData.SpeechTranscription.ReturnAndConsumeTranscription();

            var transcription = postedTranscription.Item1;
            var words = postedTranscription.Item2;

            PlayerAction successfulAction = TryFindBestAction(pilotComm, transcription);

            // TryFindBestAction returns null whenever there is a single action, so a single action
            // is evaluated only when passAndCacheIfNoActionsFound is off; otherwise the state
            // passes with the transcription cached.
            if (successfulAction == null)
            {
                // if no action is found, pass and keep the transcription for later evaluation
                if (pilotComm.passAndCacheIfNoActionsFound)
                {
                    atcAI.CommonData.SpeechTranscription.CacheTranscription();
                    return true;
                }

                successfulAction = pilotComm.playerActions[0];
            }

            if (successfulAction.cacheTranscription)
            {
                atcAI.CommonData.SpeechTranscription.CacheTranscription();
            }

            if (successfulAction.clearFailedEvaluators)
            {
                failedEvaluators.Clear();
            }

            // A retry rechecks only the evaluators that failed last time; otherwise the chosen
            // action's full set is used.
            List<ParseEvaluator> use = failedEvaluators.Count > 0
                ? failedEvaluators
                : successfulAction.parseEntry.parseEvaluators;
            
            // Replies posted as automatic responses are not evaluated, which leaves
            // failedEvaluators as it was.
            if (!atcAI.CommonData.SpeechTranscription.ReturnAndConsumeLastPostIsAutoResponse())
            {
                ReturnFailedEvaluators(
                    use,
                    transcription,
                    words,
                    ref failedEvaluators
                );
            }

            // Success when nothing failed, or when the failure count has reached the limit. In
            // that second case a still-failing reply is accepted, and the failure count restarts.
            if (failedEvaluators.Count == 0 || atcAI.StateMachine.TransmissionFailureCount >= maxFailureCount)
            {
                failedEvaluators.Clear();
                atcAI.StateMachine.ResetFailureCount();

                if (successfulAction.pushScriptOnSuccess != null)
                {
                    TryRecognizeSpeech();

                    overrideBaseScript = successfulAction.pushScriptOnSuccess.GenerateScript();
                    atcAI.StateMachine.ResetRepeatCount();

                    return true;
                }

                // Scripted successes always raise OnSpeechRecognized for the player aircraft;
                // plain successes skip it in evaluator mode.
                if (!isEvaluator)
                {
                    TryRecognizeSpeech();
                }

                // A say-again action replays the previous communication, marked as a repeat;
                // without a previous communication the state just advances.
                if (successfulAction.sayAgainAction && lastCommunication != null)
                {
                    nextCommunication = this.lastCommunication;
                    nextCommunication.isRepeat = true;
                    atcAI.StateMachine.ResetRepeatCount();
                    return true;
                }

                return true;
            }
            else
            {
                // On failure, a failure script resets both counts and takes over. Otherwise an ATC
                // communication speaking the action's response phrase for the failed evaluators is
                // queued, and the failure count goes up by one. failedEvaluators stays filled, so
                // ReturnNextCommunication returns these failures.
                if (successfulAction.pushScriptOnFailure != null)
                {
                    TryRecognizeSpeech();

                    overrideBaseScript = successfulAction.pushScriptOnFailure.GenerateScript();
                    atcAI.StateMachine.ResetFailureCount();
                    atcAI.StateMachine.ResetRepeatCount();

                    return true;
                }
                else
                {
                    AtcCommunication newCommunication = new AtcCommunication();

                    // The new communication inherits terminateScriptOnAtcExit from this one.
                    newCommunication.terminateScriptOnAtcExit = this.thisCommunication.terminateScriptOnAtcExit;

                    newCommunication.transmission.textSpeakPhrases.Add(successfulAction.parseEntry.ReturnResponsePhrase(failedEvaluators));

                    nextCommunication = newCommunication;

                    atcAI.StateMachine.ResetRepeatCount();
                    atcAI.StateMachine.IterateFailureCount();

                    return true;
                }
            }
        }

        public override void OnExit()
        {
            // Clearing the constructor's suppress flag means a later OnReset can auto-respond
            // unless the communication itself suppresses it.
            autoReplyState = false;
            suppressAutoRespondFromCommunicator = false;
        }

        public override void OnReset()
        {
            // While auto-responding, the timer is left alone, since OnTick ignores it in that
            // state.
            if (TrySpeakAutoRespond())
            {
                return;
            }

            hasTimedOut = false;
            startTime = Time.time;
        }

        public override void OnStart()
        {

            pilotCommunication = (PilotCommunication)thisCommunication;
            // An override of -1 means Constants.transmissionFailureCountMax is used instead.
            maxFailureCount = pilotCommunication.maxFailureCountOverride == -1 ? Constants.transmissionFailureCountMax : pilotCommunication.maxFailureCountOverride;
            
            // An automatic reply skips adding the say-again action and does not register the
            // actions on the ActionStack.
            if (TrySpeakAutoRespond())
            {
                return;
            }

            var sayAgainExists = false;

            var justNone = pilotCommunication.playerActions.Count == 1 && pilotCommunication.playerActions[0].actionName == "none";

            foreach (var action in pilotCommunication.playerActions)
            {
                if (action.sayAgainAction)
                {
                    sayAgainExists = true;
                    break;
                }
            }

            // A say-again action is added only when none exists, the actions are not just a lone
            // "none", and an aircraft is present, because the phrase speaks the aircraft's
            // callsign.
            if (!sayAgainExists && !justNone && aircraft != null)
            {
                var pAction = pilotCommunication.NewAction(
                    this.aircraft,
                    this.atcAI.CommonData,
                    "Say Again",
                    true,
                    "",
                    ""
                    );

                pAction.sayAgainAction = true;

                var csignCaps = aircraft.AircraftData.CallsignText;
                var csignSpoken = aircraft.AircraftData.CallsignSpoken;

                pAction.transmission.NewPhrase(
                    "Say again, " + csignCaps + ".",
                    "Say again, " + csignSpoken + "."
                    );

                var evaluator = pAction.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword("say again", KeywordParseRule.Exact);
                evaluator.NewKeyword("repeat", KeywordParseRule.Exact);
                evaluator.NewKeyword("go ahead", KeywordParseRule.Exact);
            }

            startTime = Time.time;
            hasTimedOut = false;

            // Registration happens last, so any say-again action added above is included.
            atcAI.CommonData.ActionStack.AddResponseActions(pilotCommunication.playerActions, true);
        }

        public override void OnTick()
        {
            if (autoReplyState)
            {
                return;
            }

            // Holding push-to-talk restarts the timer on every tick, so the timeout only counts
            // silence after release.
            if (atcAI.CommonData.PushToTalkDown.Value)
            {
                startTime = Time.time;
                hasTimedOut = false;
            }

            // With lastCommRepeatTime 10 and the timer started at 100 s, hasTimedOut is set on the
            // first tick at or after 110 s.
            if (Time.time - startTime < pilotCommunication.lastCommRepeatTime)
            {
                return;
            }

            hasTimedOut = true;
        }

        private bool TrySpeakAutoRespond()
        {
            // Either the constructor flag or the communication's own flag suppresses the automatic
            // reply.
            var suppressAutoRespond = suppressAutoRespondFromCommunicator || pilotCommunication.suppressAutoRespond;
            
            // handle possibility of a response keyword appearing at the start of a dialogue
            // example start scenario message, someone says, selcal check, instead of callsign first
            if (!suppressAutoRespond && atcAI.CommonData.AutoRespond.Value)
            {
                List<PlayerAction> actions = pilotCommunication.playerActions;

                // Only a single action that has phrases is spoken automatically: a random phrase
                // is sent as a player transmission and its text is posted as the last
                // transcription.
                if (actions.Count == 1 && actions[0].transmission.HasPhrases)
                {
                    autoReplyState = true;

                    TextSpeakPhrase phrase = actions[0].transmission.ReturnRandomPhrase();
                    WorldCoordinate worldCoordinate = aircraft.WorldPosition.worldCoord;

                    SpeechEngine.SpeechTransmission t = new SpeechEngine.SpeechTransmission(
                        phrase,
                        SpeechEngine.SpeechTransmission.TransmissionType.Player,
                        aircraft.ReturnCharacter(),
                        UI.TransmissionLogType.Player,
                        0,
                        worldCoordinate,
                        999f,
                        aircraft.SpeaksTree,
                        aircraft,
                        true
                        );

                    List<string> words = StringUtilities.ReturnWordsInStringAsList(phrase.text);

                    atcAI.CommonData.SpeechTranscription.PostLastTranscription(phrase.text, words, true);

                    // The success script is set before the speech request is raised;
                    // EvaluateExitCondition still waits for the speech to finish.
                    if (actions[0].pushScriptOnSuccess != null)
                    {
                        TryRecognizeSpeech();

                        overrideBaseScript = actions[0].pushScriptOnSuccess.GenerateScript();
                        atcAI.StateMachine.ResetRepeatCount();
                    }

                    atcAI.CommonData.OnGenerateSpeechRequest.Invoke(t);
                    return true;
                }
            }

            return false;
        }

        private PlayerAction TryFindBestAction(PilotCommunication pilotComm, string transcription)
        {
            PlayerAction action = null;

            // Best-fit matching runs only with more than one action; with one or none, this
            // returns null.
            if (pilotComm.playerActions.Count > 1)
            {
                BestFitParser parser = new BestFitParser();

                Dictionary<string, PlayerAction> parserToActions = new Dictionary<string, PlayerAction>();

                foreach (PlayerAction act in pilotComm.playerActions)
                {
                    // Actions are keyed by name, so a later action with a repeated name is ignored
                    // along with its evaluators.
                    if (!parserToActions.ContainsKey(act.actionName))
                    {
                        parserToActions.Add(act.actionName, act);

                        foreach (ParseEvaluator evaluator in act.parseEntry.parseEvaluators)
                        {
                            List<string> alternatives = new List<string>();

                            foreach (string s in evaluator.ReturnKeywordsStrings())
                            {
                                alternatives.Add(s);

                                // Multi-word keywords also get a compacted form, so "say again"
                                // adds "sayagain".
                                if (StringUtilities.CountWordsInString(s) > 1)
                                {
                                    alternatives.Add(StringUtilities.RemovePunctuationAndSpaces(s));
                                }
                            }

                            parser.AddKeywordAlternatives(act.actionName, alternatives, evaluator.isRequired);
                        }
                    }
                }

                BestFitResult result = parser.GetBestFitForText(transcription);

                // No fit, or a fitted name missing from the map, gives null, and the caller then
                // falls back.
                if (result == null)
                {
                    return null;
                }

                if (!parserToActions.ContainsKey(result.ParserName))
                {
                    return null;
                }

                action = parserToActions[result.ParserName];

                return action;
            }

            return action;
        }

        private void TryRecognizeSpeech()
        {
            // Only the player aircraft raises OnSpeechRecognized.
            if (!aircraft.IsPlayer)
            {
                return;

            }
            atcAI.OnSpeechRecognized.Invoke();
        }

        private bool TrySendTimeoutRequest()
        {
            // Consumes the timeout, restarts the timer and raises the repeat count. Below
            // Constants.transmissionRepeatMax the previous communication is replayed; at exactly
            // the maximum, the first communication of a GenericFailRepeatScript is used; past it,
            // or with no previous communication, nothing is queued. If the count starts at 0 and
            // the maximum is 3, the first two timeouts replay, the third uses the fail script, and
            // later ones queue nothing. It returns true in every case.
            if (!hasTimedOut)
            {
                return false;
            }

            hasTimedOut = false;
            startTime = Time.time;

            atcAI.StateMachine.IterateRepeatCount();

            if (lastCommunication != null && atcAI.StateMachine.TransmissionRepeatCount < Constants.transmissionRepeatMax)
            {
                nextCommunication = lastCommunication;
                nextCommunication.isRepeat = true;
            }
            else if (atcAI.StateMachine.TransmissionRepeatCount == Constants.transmissionRepeatMax)
            {
                var generic = new GenericFailRepeatScript(this.aircraft, this.atcAI, false);
                var script = generic.GenerateScript();

                nextCommunication = script.communications[0];
                nextCommunication.isRepeat = true;
            }
            else
            {                
                nextCommunication = null;
            }

            return true;
        }
    }
}
