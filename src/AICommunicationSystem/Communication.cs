/*
 * Defines the serializable communication kinds a Script holds in sequence: an evaluator step that
 * checks the player without audible output, ATC, traffic and automatic player transmissions, and
 * pilot steps that offer the player a list of actions. Every kind shares the two flags of the
 * abstract base. The factory methods on the evaluator and pilot kinds create an item, append it to
 * the owning list and return it so the caller can keep configuring it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem
{
    [System.Serializable]
    public abstract class Communication
    {
        public bool terminateScriptOnAtcExit;
        public bool isRepeat;
    }

    [System.Serializable]
    public class EvaluatorCommunication : Communication
    {
        public ScriptGenerator pushScriptOnStart;

        public bool evaluateCachedTranscription;
        public bool pushLastTranscriptionToCachedOnStart;

        /// <summary>
        /// Creates an evaluator with the given settings, appends it to parseEvaluators and returns
        /// it; calling it twice adds two separate evaluators.
        /// </summary>
        public ParseEvaluator NewEvaluator(bool isRequired = true, int priority = 0, string key = "", 
            ElementAppendRule appendRule = ElementAppendRule.Join)
        {
            var evaluator = new ParseEvaluator() { isRequired = isRequired, priority = priority, scriptKey = key, elementAppendRule = appendRule };
            parseEvaluators.Add(evaluator);
            return evaluator;
        }

        public List<ParseEvaluator> parseEvaluators = new List<ParseEvaluator>();
    }

    [System.Serializable]
    public class AtcCommunication : Communication
    {
        public Transmission transmission = new Transmission();
        public InfoBoxItemData infoBoxItemData = new InfoBoxItemData();
    }

    [System.Serializable]
    public class TrafficCommunication : Communication
    {
        public Transmission transmission = new Transmission();
    }

    [System.Serializable]
    public class PlayerAutoCommunication : Communication
    {
        public Transmission transmission = new Transmission();
    }

    [System.Serializable] 
    public class PilotCommunication : Communication
    {
        public List<PlayerAction> playerActions = new List<PlayerAction>();
        public bool passAndCacheIfNoActionsFound;

        /// <summary>
        /// Defaults to 18 seconds; the gate query script raises it to 30.
        /// </summary>
        public float lastCommRepeatTime = 18f;

        public bool suppressAutoRespond;

        public int maxFailureCountOverride = -1;

        public bool HasActions => playerActions.Count > 0;

        public PlayerAction NewNoneAction(Aircraft aircraft, CommonData commonData)
        {
            var action = ScriptCommon.NoneAction(aircraft, commonData);
            playerActions.Add(action);
            return action;
        }

        /// <summary>
        /// The phrase is added only when the text or the spoken form is non-empty, so an action
        /// created with both blank carries no phrase of its own.
        /// </summary>
        public PlayerAction NewAction(Aircraft aircraft, CommonData commonData, string actionName, bool showAction = true, string textPhrase = "", string speakPhrase = "")
        {
            var action = new PlayerAction(aircraft, commonData);
            action.actionName = actionName;
            action.showAction = showAction;
            if (!string.IsNullOrEmpty(textPhrase) || !string.IsNullOrEmpty(speakPhrase))
            {
                action.transmission.NewPhrase(textPhrase, speakPhrase);
            }
            playerActions.Add(action);
            return action;
        }
    }

}
