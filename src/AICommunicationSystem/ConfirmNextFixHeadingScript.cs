/*
 * Starts with the pilot stating its callsign, then the controller states what the aircraft is
 * currently flying. If the aircraft is in a vector segment, or its current waypoint is flagged as
 * go-around, the current vector is repeated. If there is no current waypoint, the controller says
 * "unable". Otherwise the controller names the current waypoint, plus the one after it when that
 * one belongs to the flight plan. Each branch ends with a pilot acknowledgement. The vector branch
 * reuses the vector helper's evaluators; the other two add one empty evaluator with
 * passOnAnyResponse set.
 */
using System;
using System.Linq;

namespace AICommunicationSystem
{
    public class ConfirmNextFixHeadingScript : ScriptGenerator
    {
        public ConfirmNextFixHeadingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) 
            : base(targetAircraft, controllerAI, isProxy)
        {
        }
    
        public override Script GenerateScript()
        {
            //common data
            CommonData commonData = ControllerAI.CommonData;
    
            //script 
            Script script = new Script(OnScriptComplete);
            
            //references
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            bool isVectoring = flags.currentVectorInstruction.IsInVectorSegment;
            WaypointPath path = TargetAircraft.WaypointPath;

            //action
            pilotComm = script.NewPilotCommunication();
            // The opening pilot line is only the callsign. Its evaluator matches the callsign
            // number as an exact callsign, and a null number becomes an empty keyword.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, $"{callsignText}.", callsignSpoken);
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact);
            evaluator.atcResponse.NewPhrase($"Aircraft calling, say callsign.");
            
            //process vector
            if (isVectoring || path.CurrentWaypoint.isGoAround)
            {
                //get the vector
                ScriptCommon.TsVectorInstruction tsVector = ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI, flags.currentVectorInstruction, true);
                // A single call renders the current vector as a phrase, info box items and
                // evaluators, with true as the last argument; HeadingToFixScript passes false.
                TextSpeakPhrase tsInstruction = tsVector.instruction;

                //transmission
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, {tsInstruction.text}.",
                                               $"{callsignSpoken}, {tsInstruction.speak}.");

                // Copies each info box item from the vector helper into the controller
                // transmission unchanged.
                foreach (InfoBoxItemData.InfoBoxData itemData in tsVector.infoBoxItems.infoBoxItems)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(itemData.title, itemData.info);
                }

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
                
                action.transmission.NewPhrase($"{tsInstruction.text.CapitalizeFirstInSentence()}, {callsignText}.",
                                              $"{tsInstruction.speak.CapitalizeFirstInSentence()}, {callsignSpoken}.");
                
                // Replaces the parse entry's evaluators with a new list built from the helper's,
                // so the readback is judged by the vector's own keywords.
                action.parseEntry.parseEvaluators = tsVector.evaluators.ToList();
            }
            else if (path.CurrentWaypoint.Equals(Waypoint.invalidWaypoint))
            {
                // An invalid current waypoint reaches this branch only if its isGoAround flag is
                // false, because the first test reads that flag without a validity check.
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase($"{callsignText}, unable.", 
                                               $"{callsignSpoken}, unable.");

                pilotComm = script.NewPilotCommunication();
                // The generic acknowledgement is capitalized so it can open the sentence.
                string tsAcknowledge = ScriptCommon.ReturnGenericAcknowledge();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
                action.transmission.NewPhrase($"{tsAcknowledge.CapitalizeFirstInSentence()}, {callsignText}.", 
                                              $"{tsAcknowledge.CapitalizeFirstInSentence()}, {callsignSpoken}.");
                
                // Has no keywords; passOnAnyResponse is set on this otherwise empty evaluator.
                action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join).passOnAnyResponse = true;
            }
            else
            {
                //get the waypoint
                string nextWaypointName = path.CurrentWaypoint.nameId;
                string nextWaypointSpoken = path.CurrentWaypoint.nameSpoken;

                // If its strings are unset they add nothing to the phrases. It is filled only when
                // the next waypoint is valid and isInFlightPlan, giving for example ", then to"
                // followed by that waypoint's id.
                TextSpeakPhrase tsNextRoute = new TextSpeakPhrase();
                Waypoint nextWaypoint = path.NextWaypoint;
                if (!nextWaypoint.Equals(Waypoint.invalidWaypoint) && nextWaypoint.isInFlightPlan)
                {
                    tsNextRoute = new TextSpeakPhrase($", then to {nextWaypoint.nameId}", $", then to {nextWaypoint.nameSpoken}");
                }

                atcComm = script.NewAtcCommunication();
                // The written line uses waypoint ids and the spoken line uses spoken names.
                atcComm.transmission.NewPhrase($"{callsignText}, I show you going direct {nextWaypointName}{tsNextRoute.text}.", 
                                               $"{callsignSpoken},  I show you going direct {nextWaypointSpoken}{tsNextRoute.speak}.");

                pilotComm = script.NewPilotCommunication();
                string tsAcknowledge = ScriptCommon.ReturnGenericAcknowledge();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
                action.transmission.NewPhrase($"{tsAcknowledge.CapitalizeFirstInSentence()}, direct to {nextWaypointName}{tsNextRoute.text}, {callsignText}.", 
                                              $"{tsAcknowledge.CapitalizeFirstInSentence()}, direct to {nextWaypointSpoken}{tsNextRoute.speak}, {callsignSpoken}.");

                // As in the unable branch, any pilot response passes.
                action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join).passOnAnyResponse = true;
            }
            
            return script;
        }
    }
}
