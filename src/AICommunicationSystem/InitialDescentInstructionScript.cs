/*
 * Issues the initial descent instruction for an aircraft bound for its flight-plan destination and
 * scripts the pilot's answer. The instruction text, spoken text and flight-strip items all come
 * from ScriptCommon.ReturnInitialDescentInstruction, and the same builders are reused in the
 * readbacks and verify replies. A player aircraft gets an extra acknowledgement option to call
 * back later. Player and AI aircraft both get a ready-for-descent-now option, which leads into
 * DescentInstructionScript. When the script completes, the controller tries to refresh its actions
 * for the aircraft.
 */
namespace AICommunicationSystem
{
	using System.Collections.Generic;
	using System.Text;
	using UnityEngine;

	public class InitialDescentInstructionScript : ScriptGenerator
	{
		public InitialDescentInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{
		}

		public override Script GenerateScript()
		{
			CommonData commonData = this.ControllerAI.CommonData;
			Script script = new Script(OnScriptComplete);

			string planDest = this.TargetAircraft.FlightPlan.planDestinationIcao;
			// The destination ICAO from the flight plan must be a key in AirportsByIcao.
			Airport destAirport = commonData.AirportData.AirportsByIcao[planDest];
			Phraseology region = this.ControllerAI.Region;
			// Runs before planDestRunway is read on the next line, so any change it makes to that
			// field is reflected in the instruction.
			this.TargetAircraft.FlightPlan.GetAndValidateDestRunway(this.TargetAircraft, commonData);
			// The runway is formatted with the aircraft's own region, while the ready phrase below
			// follows the controller's region.
			TextSpeakPhrase planDestRunway = ScriptCommon.ReturnTextSpeakRunway(this.TargetAircraft.FlightPlan.planDestRunway, this.TargetAircraft.AircraftData.Region);

			(StringBuilder nameBuilder, StringBuilder nameBuilderSpoken, List<InfoBoxItemData.InfoBoxData> nameBuilderInfoBox) = ScriptCommon.ReturnInitialDescentInstruction(TargetAircraft, destAirport, planDestRunway);
	
			// FAA phraseology asks the pilot to "Call when ready for descent"; every other region
			// gets "Report ready for descent".
			string readReadyPhrase = region is Phraseology.FAA ? "Call when ready for descent." : "Report ready for descent.";

			// ATC communication
			atcComm = script.NewAtcCommunication();
			atcComm.transmission.NewPhrase($"{this.callsignText}, {nameBuilder} {readReadyPhrase}", $"{this.callsignSpoken}, {nameBuilderSpoken} {readReadyPhrase}");

			// Populate the flight strip with necessary information
			foreach (var item in nameBuilderInfoBox)
			{
				atcComm.infoBoxItemData.NewInfoBoxItem(item.title, item.info);
			}

			// Pilot communication
			pilotComm = script.NewPilotCommunication();

			// Only a player aircraft gets the call-back-later option; an AI aircraft is offered
			// just the ready-now action below.
			if (this.TargetAircraft.IsPlayer)
			{
				// Acknowledgement
				action = pilotComm.NewAction(this.TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, string.Empty, string.Empty);
				action.clearFailedEvaluators = true;
				action.transmission.NewPhrase($"{StringUtilities.CapitalizeFirstInSentence(nameBuilder.ToString())}, call when ready, {this.callsignText}.",
					$"{StringUtilities.CapitalizeFirstInSentence(nameBuilderSpoken.ToString())}, call when ready, {this.callsignSpoken}.");

				// If player aircraft, the player needs to manually call in ready for descent
				evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
				evaluator.NewKeyword("let you know", KeywordParseRule.Exact, string.Empty);
				evaluator.NewKeyword("call when ready", KeywordParseRule.Exact, string.Empty);
				evaluator.NewKeyword("call 1 ready", KeywordParseRule.Exact, string.Empty);
				// The bare "call" keyword is the broadest of the four and matches any reply
				// containing it.
				evaluator.NewKeyword("call", KeywordParseRule.Exact, string.Empty);
				// The evaluator's reply repeats the whole descent instruction and asks the pilot
				// to verify readiness.
				evaluator.atcResponse.NewPhrase(string.Format("{0}, {1} Verify ready for descent.", this.callsignText, nameBuilder),
					$"{this.callsignSpoken}, {nameBuilderSpoken} Verify ready for descent.");
			}

			// If AI aircraft, immediately call in
			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Ready for Descent Now", true, string.Empty, string.Empty);
			action.clearFailedEvaluators = true;
			action.transmission.NewPhrase($"{StringUtilities.CapitalizeFirstInSentence(nameBuilder.ToString())}, ready for descent, {this.callsignText}.",
				$"{StringUtilities.CapitalizeFirstInSentence(nameBuilderSpoken.ToString())}, ready for descent, {this.callsignSpoken}.");

			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("ready for descent", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("ready 4 descent", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("descent", KeywordParseRule.Exact, string.Empty);
			evaluator.atcResponse.NewPhrase(string.Format("{0}, {1} Verify ready for descent.", this.callsignText, nameBuilder),
				$"{this.callsignSpoken}, {nameBuilderSpoken} Verify ready for descent.");
			// Only the ready-now action continues into DescentInstructionScript; the
			// acknowledgement option sets no follow-up script.
			action.pushScriptOnSuccess = new DescentInstructionScript(TargetAircraft, ControllerAI, IsProxy, false);

			return script;
		}

		public override void OnScriptComplete()
		{
			// If still on this aircraft, refresh the available actions
			ControllerAI.TryRefreshActions(TargetAircraft);
		}
	}
}
