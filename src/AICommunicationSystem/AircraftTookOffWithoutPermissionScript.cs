/*
 * Builds a two-step radio exchange for an aircraft that is rolling without clearance. The tower
 * orders it to stop, and then the pilot acknowledges. No aircraft flag is changed here. The Script
 * is given the inherited OnScriptComplete, which this class does not override.
 */
using UnityEngine;
using static AircraftData;

namespace AICommunicationSystem
{
    public class AircraftTookOffWithoutPermissionScript : ScriptGenerator
    {

        public AircraftTookOffWithoutPermissionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy){}

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            //--------

            //Proword Play
            //--------

            //tower -> pilot: stop takeoff roll
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", IMMEDIATELY! IMMEDIATELY STOP your takeoff roll! You do not have takeoff clearance!", callsignSpoken + ", IMMEDIATELY! IMMEDIATELY STOP your takeoff roll! You do not have takeoff clearance!");

            //pilot -> tower: roger
            pilotComm = script.NewPilotCommunication();
            // The acknowledgement gets no keyword on its evaluator. passOnAnyResponse is set
            // instead, so the reply is not checked for a runway or callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
            action.transmission.NewPhrase("Umm, roger that, " + callsignText + ".", "Umm, roger that, " + callsignSpoken + ".");
            action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;


            //--------

            return script;
        }
    }
}
