/*
 * Base for script generators: it stores the target aircraft, the controller and a proxy flag, and
 * exposes the aircraft's callsign forms. Subclasses override GenerateScript to build a Script and
 * OnScriptComplete to act once it finishes. The base versions return null and do nothing.
 */
using System.Collections.Generic;

namespace AICommunicationSystem
{
    // Base class for script generation. Intended to be used for scripts that link together
    // transmission pairs into a coherent sequential list of responses.
    public abstract class ScriptGenerator : IScriptGenerator
    {
        /// <summary>
        /// Working fields that subclasses reassign as they build each communication, so each
        /// NewAction or NewEvaluator result replaces the previous one.
        /// </summary>
        protected PilotCommunication pilotComm;
        protected AtcCommunication atcComm;
        protected TrafficCommunication trafficComm;
        protected PlayerAutoCommunication playerAutoComm;

        protected PlayerAction action;
        protected ParseEvaluator evaluator;

        protected string phrase;

        public List<ScriptGenerator> LinkedScripts { get; protected set; } = new List<ScriptGenerator>();
        public ControllerAI ControllerAI { get; protected set; }
        public Aircraft TargetAircraft { get; protected set; }
        public bool IsProxy { get; protected set; }

        /// <summary>
        /// Read from the aircraft data on every access.
        /// </summary>
        protected string callsignText { get => TargetAircraft.AircraftData.CallsignText; }
        protected string callsignSpoken { get => TargetAircraft.AircraftData.CallsignSpoken; }
        protected string callsignNumber { get => TargetAircraft.AircraftData.FlightNumber; }

        public ScriptGenerator(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
        {
            this.TargetAircraft = targetAircraft;
            this.ControllerAI = controllerAI;
            this.IsProxy = isProxy;
        }

        public virtual Script GenerateScript()
        {
            return null;
        }

        public virtual void OnScriptComplete()
        { }
    }
}
