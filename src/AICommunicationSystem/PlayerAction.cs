using System;
using UnityEngine;

namespace AICommunicationSystem
{
    /// <summary>
    /// Represents a player action in the AI communication system.
    /// </summary>
    [Serializable]
    public class PlayerAction
    {
        /// <summary>
        /// These are set once by the constructor and read by the derived actions when they build
        /// phrases and requests.
        /// </summary>
        protected Aircraft aircraft;
        protected CommonData commonData;
        public string actionName;
        /// <summary>
        /// The default priority of 5 applies to any action that does not set its own.
        /// </summary>
        public int priority = 5;
        public bool showAction = true;
        public bool sayAgainAction;
        public bool autoRespondAnnounceAction;
        public bool cacheTranscription;
        public bool clearFailedEvaluators;
        /// <summary>
        /// This is false by default. Derived actions switch it on in their constructors.
        /// </summary>
        public bool passIfAnyEvaluatorsFound;
        public ScriptGenerator pushScriptOnSuccess;
        public ScriptGenerator pushScriptOnFailure;
        /// <summary>
        /// parseEntry is created once per action and kept across regenerations.
        /// </summary>
        public ParseEntry parseEntry = new ParseEntry();
        public Transmission transmission = new Transmission();

        /// <summary>
        /// Initializes a new instance of the <see cref="PlayerAction"/> class.
        /// </summary>
        /// <param name="aircraft">The aircraft associated with the action.</param>
        /// <param name="commonData">The common data associated with the action.</param>
        public PlayerAction(Aircraft aircraft, CommonData commonData)
        {
            this.aircraft = aircraft;
            this.commonData = commonData;
        }

        /// <summary>
        /// Returns the request associated with this action.
        /// </summary>
        /// <returns>The request object.</returns>
        public virtual AtcRequestBase ReturnRequest()
        {
            // The base action produces no request, so each derived action supplies its own.
            return null;
        }

        /// <summary>
        /// Regenerates the action's transmission and parse evaluators; derived actions override this.
        /// </summary>
        public virtual void RegenerateAction()
        {
        }

    }

}
