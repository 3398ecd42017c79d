/*
 * Builds a two-part exchange that clears an aircraft direct to a fix, tells it to cross that fix
 * at or above an altitude, and clears it for the approach. The controller transmission and its
 * info box come first, then the pilot readback, whose evaluator checks only the altitude. The fix
 * and altitude are stored at construction. The approach name, the transition altitude and the
 * phraseology region are read from the aircraft and controller when GenerateScript runs.
 * OnScriptComplete is passed to the Script as its callback and refreshes the controller's actions
 * for the aircraft.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class ClearedDirectIaf : ScriptGenerator
    {
        private Waypoint targetWaypoint;
        private TextSpeakPhrase tsFix;
        private int wpAlt;
        private bool isIls;
        
        public ClearedDirectIaf(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Waypoint targetWaypoint, int wpAlt, bool isIls)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.targetWaypoint = targetWaypoint;
            // The written id and the spoken name are captured together, so every phrase below has
            // matching text and speech forms for the fix.
            this.tsFix = new TextSpeakPhrase(targetWaypoint.nameId, targetWaypoint.nameSpoken);
            this.wpAlt = wpAlt;
            this.isIls = isIls;
        }

        public override Script GenerateScript()
        {
            //common data
            CommonData commonData = ControllerAI.CommonData;

            //script 
            Script script = new Script(OnScriptComplete);

            //get common data
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            Phraseology phraseology = ControllerAI.Region;
            TextSpeakPhrase tsApproach = TargetAircraft.FlightPlan.approachName;
            
            //remove the ILS
            if (!isIls)
            {
                // String.Replace is case-sensitive, so only an uppercase "ILS" is swapped for
                // "approach", in both the written and the spoken name.
                tsApproach.text = tsApproach.text.Replace("ILS", "approach");
                tsApproach.speak = tsApproach.speak.Replace("ILS", "approach");
            }
            
            //get the transition
            int speakTransition = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);
            // Converts wpAlt to words against the destination transition altitude parsed above;
            // int.Parse throws if that flight plan string is not a plain integer. The out value is
            // discarded.
            TextSpeakPhrase tsAlt = StringUtilities.ReturnAltitudeDynamic(wpAlt, speakTransition, phraseology, out _, false);

            //transmission            
            TransformUtilities.WorldCoordDistanceMilesFloat(TargetAircraft.WorldPosition.worldCoord, targetWaypoint.worldPos.worldCoord);
            
            atcComm = script.NewAtcCommunication();
            // The fix is named twice, once as the direct-to target and once as the crossing point.
            atcComm.transmission.NewPhrase($"{callsignText}, cleared direct {tsFix.text}, cross {tsFix.text} at or above {tsAlt.text}, cleared {tsApproach.text}.",
                $"{callsignSpoken}, cleared direct {tsFix.speak}, cross {tsFix.speak} at or above {tsAlt.speak}, cleared {tsApproach.speak}.");
            // The info box shows the altitude and the approach name but not the fix.
            atcComm.infoBoxItemData.NewInfoBoxItem("Maintain", tsAlt.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Approach", tsApproach.text);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"Cleared direct {tsFix.text}, cross {tsFix.text} at or above {tsAlt.text}, cleared {tsApproach.text}, {callsignText}.",
                                          $"Cleared direct {tsFix.speak}, cross {tsFix.speak} at or above {tsAlt.speak}, cleared {tsApproach.speak}, {callsignSpoken}.");

            evaluator = action.parseEntry.NewEvaluator();
            // The altitude text is the only keyword, matched as an exact number; a null text
            // becomes an empty keyword. A readback that fails this check gets the correction
            // phrase below.
            evaluator.NewKeyword(tsAlt.text ?? "", KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase($"Negative, cross {tsFix.text} at or above {tsAlt.text}.",
                                            $"Negative, cross {tsFix.speak} at or above {tsAlt.speak}.");
            
            
            //return
            return script;
        }
        
        public override void OnScriptComplete()
        {
            // Registered through the Script constructor, so the refresh happens through that
            // callback and not during GenerateScript.
            ControllerAI.TryRefreshActions(TargetAircraft); 
        }
    }
}
