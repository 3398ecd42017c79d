/*
 * Builds a short exchange in which the controller tells the aircraft to reset its transponder to
 * the flight plan's squawk code and the pilot reads the code back. FAA-region aircraft get one
 * extra readback phrasing. The readback passes if it contains "squawk" with the code, or the code
 * digits alone; otherwise the controller answers with a "negative" correction.
 */
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem
{
	public class AssignSquawkCodeScript : ScriptGenerator
	{

		public AssignSquawkCodeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{

		}

		public override Script GenerateScript()
		{
			CommonData commonData = ControllerAI.CommonData;

			Script script = new Script(OnScriptComplete);

			string squawkCode = TargetAircraft.FlightPlan.squawkCode;

			atcComm = script.NewAtcCommunication();
			atcComm.transmission.NewPhrase(callsignText + ", reset transponder. Squawk " + squawkCode + ".", callsignSpoken + ", reset transponder. Squawk " + squawkCode + ".");
			atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawkCode);

			pilotComm = script.NewPilotCommunication();
			action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");

			// The "in the box" phrasing is only added for FAA-region aircraft, while the plain
			// "Squawk" readback below is added for every region.
			if (TargetAircraft.AircraftData.Region == Phraseology.FAA)
			{
				action.transmission.NewPhrase(squawkCode + " in the box, " + callsignText + ".", squawkCode + " in the box, " + callsignSpoken + ".");
			}

			action.transmission.NewPhrase("Squawk " + squawkCode + ", " + callsignText + ".", "Squawk " + squawkCode + ", " + callsignSpoken + ".");

			evaluator = action.parseEntry.NewEvaluator();
			evaluator.NewKeyword("squawk " + squawkCode, KeywordParseRule.Exact, "");
			// Matching the bare number lets a readback such as "4521, callsign" pass even without
			// the word "squawk".
			evaluator.NewKeyword(squawkCode, KeywordParseRule.NumericExact, "");
			evaluator.atcResponse.NewPhrase(callsignText + ", negative, squawk " + squawkCode + ".", callsignSpoken + ", negative, squawk " + squawkCode + ".");

			return script;
		}
	}
}
