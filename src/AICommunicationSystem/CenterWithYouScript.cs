/*
 * Builds the controller's reply to an aircraft on this frequency: the facility name, radar contact
 * or an acknowledgment, and, when ReturnVectorInstruction supplies one, an instruction with
 * info-box items and a pilot readback. Without a descent instruction, the assigned altitude may
 * first be raised to the departure or cruise altitude and the vector instruction re-queried.
 * OnScriptComplete, handed to the Script constructor, records the current vector instruction as
 * the last one.
 */
using System;
using System.Linq;
using UnityEngine;
using AICommunicationSystem;

namespace AICommunicationSystem
{
    public class CenterWithYouScript : ScriptGenerator
    {
        public CenterWithYouScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : 
            base(targetAircraft, controllerAI, isProxy) 
        { }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new(OnScriptComplete);
            // Stays -1 when a descent instruction exists, so isRemainingAtAlt below is then false
            // unless assignedAltitude is also -1.
            int departureAlt = -1;
            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;
            if(!stateFlags.hasDescentInstruction)
            {
                departureAlt = stateFlags.assignedAltitude;
                int targetAlt = TargetAircraft.FlightPlan.planDepartureAltFeet;
                int assignedAlt = stateFlags.HasAssignedAlt ? stateFlags.assignedAltitude : targetAlt;

                // When the rounded current altitude passes the ReturnAboveAltitude check against
                // the assigned altitude with 3100, the assignment jumps to the cruise level;
                // int.Parse throws if planCruiseLevelFeet is not an integer string.
                if (AltitudeUtilities.ReturnAboveAltitude(Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude), assignedAlt, 3100))
                {
                    stateFlags.assignedAltitude = int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet);
                }
                else if (assignedAlt <= targetAlt)
                {
                    // An assignment at or below the departure altitude, e.g. 4000 against 5000, is
                    // raised to 5000; 7000 would be kept.
                    stateFlags.assignedAltitude = targetAlt;
                }

                // Re-queries altitude and speed on the current vector instruction after the
                // assignment may have changed.
                stateFlags.currentVectorInstruction.QueryAltInstruction();
                stateFlags.currentVectorInstruction.QuerySpeedInstruction();
            }
            Phraseology phraseology = ControllerAI.Region;
            int transAlt = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
            string ctrName = ControllerAI.CommDetails.commName ?? "";
            string continueInstruction = string.Empty;
            string signoff = ScriptCommon.Greeting(commonData);
            // True when the step above left the earlier assignment unchanged; passed to
            // ReturnVectorInstruction as its last flag.
            bool isRemainingAtAlt = departureAlt == stateFlags.assignedAltitude;

            // For FAA, a descending aircraft on a STAR with altitude restrictions whose current
            // waypoint belongs to the STAR gets only the acknowledgment branch, even if a vector
            // instruction exists.
            bool isDescendingUnderStar = stateFlags.hasDescentInstruction && phraseology == Phraseology.FAA &&
                TargetAircraft.FlightPlan.planHasStar && TargetAircraft.FlightPlan.assignedStar.HasAltitudeRestrictions &&
                TargetAircraft.WaypointPath.CurrentWaypoint.isStar;
            ScriptCommon.TsVectorInstruction vectorAppend = ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI,
                stateFlags.currentVectorInstruction, true, true, false, 
                false, isRemainingAtAlt);
            TextSpeakPhrase finalInstruction = vectorAppend.instruction;
            if (!isDescendingUnderStar && vectorAppend.hasInstruction)
            {
                // Altitude-only instructions leave wasInVectorInstruction untouched.
                if (!vectorAppend.onlyAltInstruction)
                {
                    stateFlags.wasInVectorInstruction = true;
                }
                // FAA speaks radar contact once, guarded by hasSpokenRadarContact; ICAO adds it on
                // every call, randomly as identified or radar contact.
                if (!stateFlags.hasSpokenRadarContact || phraseology == Phraseology.ICAO)
                {
                    stateFlags.hasSpokenRadarContact = true;
                    continueInstruction = phraseology == Phraseology.FAA ? "radar contact, " :
                        (ReturnRadarContactIdentified() + ", ");
                }
                atcComm = script.NewAtcCommunication();
                // A non-empty greeting is joined straight after the comma; when it is empty, one
                // space goes before the continue text, or before the instruction if both are
                // empty, giving ctrName, a comma, a space, then the instruction.
                string continueString = string.IsNullOrEmpty(signoff) && !string.IsNullOrEmpty(continueInstruction) ? " " : string.Empty;
                string finalString = string.IsNullOrEmpty(signoff) && string.IsNullOrEmpty(continueInstruction) ? " " : string.Empty;
                atcComm.transmission.NewPhrase(callsignText + ", " + ctrName + "," + signoff + continueString + continueInstruction + 
                    finalString + finalInstruction.text + ".",
                    callsignSpoken + ", " + ctrName + "," + signoff + continueString + continueInstruction + 
                    finalString + finalInstruction.speak + ".");

                foreach (InfoBoxItemData.InfoBoxData item in vectorAppend.infoBoxItems.infoBoxItems)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(item.title, item.info);
                }

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
                action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(finalInstruction.text) + ", " + callsignText + ".",
                    StringUtilities.CapitalizeFirstInSentence(finalInstruction.speak) + ", " + callsignSpoken + ".");
                // The readback is judged by the evaluators ReturnVectorInstruction built for this
                // instruction, copied into a new list.
                action.parseEntry.parseEvaluators = vectorAppend.evaluators.ToList();
            }
            else
            {
                // No instruction to send: the controller only names itself plus radar contact or
                // an acknowledgment.
                if (!stateFlags.hasSpokenRadarContact || phraseology == Phraseology.ICAO)
                {
                    stateFlags.hasSpokenRadarContact = true;
                    continueInstruction = phraseology == Phraseology.FAA ? "radar contact" : ReturnRadarContactIdentified() ?? "";
                }
                else
                {
                    // The int form of Random.Range excludes its upper bound, so each of the four
                    // entries, including the greeting and the empty string, has a one-in-four
                    // chance.
                    string[] continueInstructions = { "roger", "copy", signoff, string.Empty};
                    continueInstruction = continueInstructions[UnityEngine.Random.Range(0, continueInstructions.Length)];
                }
                atcComm = script.NewAtcCommunication();
                // An empty choice, or an empty greeting picked above, drops the trailing comma and
                // text.
                if (string.IsNullOrEmpty(continueInstruction))
                {
                    atcComm.transmission.NewPhrase(callsignText + ", " + ctrName + ".", 
                        callsignSpoken + ", " + ctrName + ".");
                }
                else
                {
                    atcComm.transmission.NewPhrase(callsignText + ", " + ctrName + ", " + continueInstruction + ".",
                        callsignSpoken + ", " + ctrName + ", " + continueInstruction + ".");
                }

            }

            return script;
        }

        public override void OnScriptComplete()
        {
            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;
            // Saves the current vector instruction as the last one only while it is still in a
            // vector segment.
            if (stateFlags.currentVectorInstruction.IsInVectorSegment)
            {
                stateFlags.wasInVectorInstruction = true;
                stateFlags.lastVectorInstruction.CopyInstruction(stateFlags.currentVectorInstruction);
            }
        }

        /// <summary>
        /// Random.Range(0, 2) yields 0 or 1 with equal odds: 1 gives identified, 0 gives radar
        /// contact.
        /// </summary>
        string ReturnRadarContactIdentified()
        {
            return (UnityEngine.Random.Range(0, 2) != 0) ? "identified" : "radar contact";
        }
    }
}
