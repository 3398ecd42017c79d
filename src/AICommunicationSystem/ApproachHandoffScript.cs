/*
 * Builds the handoff that sends an aircraft to its airport's approach or departure frequency,
 * chosen by whether the aircraft already has a descent instruction. The frequency phrase, facility
 * name and info box title are derived first. One of two exchanges is then built: an FAA IFR form
 * where the frequency is optional and any pilot reply passes, or a general form where the readback
 * must contain the exact frequency. The frequency is kept in a field for OnScriptComplete, which
 * relies on GenerateScript having run first.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem
{
    public class ApproachHandoffScript : ScriptGenerator
    {
        Airport targetAirport;
        /// <summary>
        /// Controls whether the FAA IFR transmission includes the frequency; the other branch
        /// always includes it.
        /// </summary>
        bool includeComm;
        TextSpeakPhrase approachComm;
        public ApproachHandoffScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, Airport targetAirport, bool includeComm) : base(targetAircraft, controllerAI, isProxy)
        {
            this.targetAirport = targetAirport;
            this.includeComm = includeComm;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            // With a descent instruction the approach frequency type is used, otherwise the
            // departure type; the same test chooses the name suffix below.
            Frequency freqType = TargetAircraft.AircraftStateFlags.hasDescentInstruction ? targetAirport.GetApproachFrequencyType() : targetAirport.GetDepartureFrequencyType();
            approachComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(targetAirport.icaoId, freqType, ControllerAI.Region, commonData, TargetAircraft.AircraftStateFlags.assignedRunway);
            CommDetails commDetails = targetAirport.ReturnCommDetailsByFrequency(freqType, TargetAircraft.AircraftStateFlags.assignedRunway);

            // The suffix after the facility name is empty when the airport has a specific
            // frequency of that kind, else " approach" or " departure". For example, no descent
            // and no specific departure frequency gives " departure" and the title "Departure
            // Frequency".
            string freqRegionName = TargetAircraft.AircraftStateFlags.hasDescentInstruction ? targetAirport.hasSpecificApproachFrequency ? $"" : $" approach" : targetAirport.hasSpecificDepartureFrequency ? "" : " departure";
            string infoBoxTitle = StringUtilities.CapitalizeFirstInSentence(freqRegionName.Trim()) + " Frequency";
            string atcRegionFreq = WordConverter.ConvertFrequencyName(commDetails.commName, targetAirport, commDetails, targetAirport.region, false) + freqRegionName;

            Script result =  new(OnScriptComplete);
            string atcSignoff = ScriptCommon.Signoff(ControllerAI.Region, commonData, true);
            string pilotSignoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false);

            if (ControllerAI.Region == Phraseology.FAA && TargetAircraft.AircraftStateFlags.hasIfrClearance)
            {
                // The leading space keeps the spacing right when the frequency is inserted; the
                // parameterless phrase drops it when includeComm is false.
                TextSpeakPhrase approachCommAddition = new(" " + approachComm.text, " " + approachComm.speak);
                if (!includeComm)
                {
                    approachCommAddition = new();
                }
                atcComm = result.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase($"{callsignText}, contact {atcRegionFreq}{approachCommAddition.text}{atcSignoff}.",
                    $"{callsignSpoken}, contact {atcRegionFreq}{approachCommAddition.speak}{atcSignoff}.");
                atcComm.infoBoxItemData.NewInfoBoxItem(infoBoxTitle, approachComm.text);

                pilotComm = result.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);
                action.transmission.NewPhrase($"Contact {atcRegionFreq}, {callsignText}{pilotSignoff}.", $"Contact {atcRegionFreq}, {callsignSpoken}{pilotSignoff}.");
                ParseEvaluator evaluator = action.parseEntry.NewEvaluator();
                // The pilot readback here names only the facility, so no frequency keyword is
                // required.
                evaluator.passOnAnyResponse = true;
            }
            else
            {
                atcComm = result.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase($"{callsignText}, contact {atcRegionFreq} {approachComm.text}.", $"{callsignSpoken}, contact {atcRegionFreq} {approachComm.speak}.");
                atcComm.infoBoxItemData.NewInfoBoxItem(infoBoxTitle, approachComm.text);

                pilotComm = result.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff);
                action.transmission.NewPhrase($"Contact {atcRegionFreq} {approachComm.text}, {callsignText}.", $"Contact {atcRegionFreq} {approachComm.speak}, {callsignSpoken}.");
                evaluator = action.parseEntry.NewEvaluator();
                // The readback must contain the exact frequency text, and the attached ATC
                // response restates the facility and frequency.
                evaluator.NewKeyword(approachComm.text ?? "", KeywordParseRule.RadioExact);
                evaluator.atcResponse.NewPhrase($"{atcRegionFreq} on {approachComm.text}", $"{atcRegionFreq} on {approachComm.speak}");
            }
            return result;
        }

        public override void OnScriptComplete()
        {
            // Tunes to the frequency text stored by GenerateScript.
            ControllerAI.TryAutoTuneRadio(TargetAircraft, approachComm.text);
        }
    }
}
