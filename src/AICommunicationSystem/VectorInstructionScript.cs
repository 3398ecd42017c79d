/*
 * Turns the aircraft's current vector instruction into a controller transmission and a pilot
 * readback. ScriptCommon supplies the instruction phrase, a follow-on addition, the info box items
 * and the readback evaluators. This class adds an optional "vectors for" reason and assembles the
 * script. Each reason is spoken once, tracked by flags on the aircraft state.
 */
using System.Linq;
using UnityEngine;
using static AircraftStateFlags;


namespace AICommunicationSystem
{
    public class VectorInstructionScript : ScriptGenerator
    {
        /// <summary>
        /// When set, the transmission may include why the aircraft is being vectored.
        /// </summary>
        bool queryVectorReason;
        bool forceAltQuery;
        bool forceSpeedQuery;
        /// <summary>
        /// Forces a transmission even when ScriptCommon reports no instruction.
        /// </summary>
        bool forceSpeakInstruction;
        public VectorInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool queryVectorReason, bool forceAltQuery, bool forceSpeedQuery, bool forceSpeakInstruction = false)
        : base(targetAircraft, controllerAI, isProxy)
        {
            this.queryVectorReason = queryVectorReason;
            this.forceAltQuery = forceAltQuery;
            this.forceSpeedQuery = forceSpeedQuery;
            this.forceSpeakInstruction = forceSpeakInstruction;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;

            ScriptCommon.TsVectorInstruction tsVectorInstruction = ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI, 
                stateFlags.currentVectorInstruction, forceAltQuery, forceSpeedQuery, forceSpeakInstruction, false, false);
            TextSpeakPhrase instructionPh = tsVectorInstruction.instruction;
            // dont't say an instruction we don't have one and we don't have to
            if (!tsVectorInstruction.hasInstruction && !forceSpeakInstruction)
            {
                // Returns null rather than an empty script, so callers must handle a missing
                // script.
                return null;
            }
            // VECTORS FOR
            TextSpeakPhrase vectorPurposePh = new TextSpeakPhrase(string.Empty);
            if (queryVectorReason)
            {
                // The approach reason takes priority when a descent instruction exists. The
                // destination reason needs cruise reached and no descent. For example, the first
                // vector call at cruise adds ", vectors for" plus the destination name, and the
                // flag set here leaves the reason empty on later calls.
                if (stateFlags.hasDescentInstruction && (!stateFlags.hasSpokenVectorsForApproach))
                {
                    vectorPurposePh = new TextSpeakPhrase($", vectors for the approach");
                    stateFlags.hasSpokenVectorsForApproach = true;
                }
                else if (stateFlags.hasReachedCruise && !stateFlags.hasDescentInstruction && !stateFlags.hasSpokenVectorsAirport)
                {
                    string icao = TargetAircraft.FlightPlan.planDestinationIcao;
                    // The flight plan's destination ICAO is looked up in the airport data to get a
                    // formatted name.
                    string airportName = WordConverter.FormatAirportName(ControllerAI.CommonData.AirportData.AirportsByIcao[icao].name);
                    vectorPurposePh = new TextSpeakPhrase($", vectors for {airportName}");
                    stateFlags.hasSpokenVectorsAirport = true;
                }
            }

            atcComm = result.NewAtcCommunication();
            // The reason phrase starts with its own comma, so an empty reason leaves the sentence
            // intact.
            atcComm.transmission.NewPhrase($"{callsignText}, {instructionPh.text}{vectorPurposePh.text}{tsVectorInstruction.nextInstructionAddition.text}.",
                $"{callsignSpoken}, {instructionPh.speak}{vectorPurposePh.speak}{tsVectorInstruction.nextInstructionAddition.speak}.");
            foreach (InfoBoxItemData.InfoBoxData infoBoxItem in tsVectorInstruction.infoBoxItems.infoBoxItems)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(infoBoxItem.title, infoBoxItem.info);
            }

            pilotComm = result.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase($"{StringUtilities.CapitalizeFirstInSentence(instructionPh.text)}, {callsignText}.",
                $"{StringUtilities.CapitalizeFirstInSentence(instructionPh.speak)}, {callsignSpoken}.");
            // The readback evaluators are replaced by a new list holding those supplied with the
            // instruction.
            action.parseEntry.parseEvaluators = tsVectorInstruction.evaluators.ToList(); ;
            return result;
        }
    }
}
