/*
 * Builds the ATC and pilot exchange for a departing aircraft's first check-in with a departure
 * controller. GenerateScript first resolves the altitude, frequency name, radar-contact phrase and
 * greeting into fields. It then branches on the SID type (vectors or no SID, hybrid, or other),
 * and each helper appends communications to the same script. The Script calls OnScriptComplete
 * when it finishes, which records vector state and marks takeoff clearance.
 */
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem
{
	public class TraconDepartureWithYouScript : ScriptGenerator
	{
		/// <summary>
		/// Departure altitude in text and spoken form, shared by the helpers.
		/// </summary>
		TextSpeakPhrase tsDepartureAlt;
		string commName;
		string greeting = string.Empty;

		/// <summary>
		/// Left null when radar contact was already spoken, so it adds nothing to the concatenated
		/// phrases.
		/// </summary>
		string radarIdentified;
		string climbPhrase;

		/// <summary>
		/// inVectoring is set only by the vectors path and read in OnScriptComplete, and isCallIn
		/// comes from the constructor.
		/// </summary>
		int departureAlt;
		bool inVectoring;
		bool isCallIn;

		CommonData commonData;

		public TraconDepartureWithYouScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isCallIn) : base(targetAircraft, controllerAI, isProxy)
		{
			this.isCallIn = isCallIn;
		}

		public override Script GenerateScript()
		{
			commonData = ControllerAI.CommonData;
			Script script = new(OnScriptComplete);

			// For a call-in, the script opens with a pilot action whose evaluator expects the
			// exact callsign number, and the ATC response asks the aircraft to say its callsign.
			if (isCallIn)
			{
				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
				evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact, "");
				evaluator.atcResponse.NewPhrase("Aircraft calling, say callsign.");
			}

			Phraseology usedRules = ControllerAI.Region;
			departureAlt = TargetAircraft.FlightPlan.planDepartureAltFeet;

			// int.Parse throws if the transition altitude is not integer text. The value is passed
			// in to shape the altitude phrase.
			int transAlt = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);

			bool metric;
			tsDepartureAlt = StringUtilities.ReturnAltitudeDynamic(departureAlt, transAlt, usedRules, out metric);
			// The controller's name is used as is on a departure frequency; otherwise " Departure"
			// is appended, so a name "Metro" on another frequency becomes "Metro Departure".
			commName = ControllerAI.CommDetails.frequency == Frequency.Departure ? ControllerAI.CommDetails.commName : ControllerAI.CommDetails.commName + " Departure";

			// Assigning the departure altitude is a side effect of generating the script, and it
			// happens before the climb phrase is derived from the aircraft.
			TargetAircraft.AircraftStateFlags.assignedAltitude = departureAlt;

			if (!TargetAircraft.AircraftStateFlags.hasSpokenRadarContact)
			{
				TargetAircraft.AircraftStateFlags.hasSpokenRadarContact = true;
				// Radar contact is announced only once per aircraft. FAA uses "radar contact, "
				// and other regions use "identified, ", with the trailing comma and space joining
				// it to the next instruction.
				radarIdentified = usedRules == Phraseology.FAA ? "radar contact, " : "identified, ";
			}
			climbPhrase = ScriptCommon.ReturnClimbDescendFromAssignedAlt(TargetAircraft, usedRules, false);

			greeting = ScriptCommon.Greeting(commonData);
			FlightPlan plan = TargetAircraft.FlightPlan;
			ProcedureRoute sid = TargetAircraft.FlightPlan.assignedSid;

			// Short-circuit evaluation keeps assignedSid from being read when the plan has no SID.
			if (!plan.planHasSid || plan.assignedSid.Type == ProcedureRoute.ProcedureType.Vectors)
			{
				inVectoring = true;
				VectorsOrNoSid(ref script);
			}
			else if (plan.assignedSid.Type == ProcedureRoute.ProcedureType.Hybrid)
			{
				HybridSid(ref script);
			}
			else
			{
				RNavSid(ref script);
			}

			return script;
		}

		/// <summary>
		/// The vector phrase is built from the aircraft's current vector instruction, and its
		/// hasInstruction decides between a plain acknowledgement and a vector clearance with a
		/// readback.
		/// </summary>
		void VectorsOrNoSid(ref Script script)
		{
			VectorInstructions.VectorInstruction vectorInstruction = TargetAircraft.AircraftStateFlags.currentVectorInstruction;
			ScriptCommon.TsVectorInstruction vector = ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI, vectorInstruction, true, true, false, false, false);
			TextSpeakPhrase tsVectorInstruction = vector.instruction;
			// With no vector to give, the call is a plain acknowledgement. On a repeat check-in
			// radarIdentified is empty, so it falls back to "roger", for example "callsign,
			// commName, roger."
			if (!vector.hasInstruction)
			{
				radarIdentified = string.IsNullOrEmpty(radarIdentified) ? "roger" : radarIdentified;
				atcComm = script.NewAtcCommunication(false);
				atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", " + radarIdentified + ".", callsignSpoken + ", " + commName + ", " + radarIdentified + ".");
				return;
			}

			atcComm = script.NewAtcCommunication(false);
			atcComm.transmission.NewPhrase(
				callsignText + ", " + commName + "," + greeting + " " + radarIdentified + tsVectorInstruction.text + ".",
				callsignSpoken + ", " + commName + "," + greeting + " " + radarIdentified + tsVectorInstruction.speak + "."
			);
			// Each info box from the vector instruction is copied onto the ATC transmission for
			// display.
			foreach (InfoBoxItemData.InfoBoxData infoBox in vector.infoBoxItems.infoBoxItems)
			{
				atcComm.infoBoxItemData.NewInfoBoxItem(infoBox.title, infoBox.info);
			}

			// The expected readback is the vector instruction with its first letter capitalised,
			// followed by the callsign.
			pilotComm = script.NewPilotCommunication(false);
			action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
			action.transmission.NewPhrase(
				StringUtilities.CapitalizeFirstInSentence(tsVectorInstruction.text) + ", " + callsignText + ".",
				StringUtilities.CapitalizeFirstInSentence(tsVectorInstruction.speak) + ", " + callsignSpoken + "."
			);

			// Parsing uses the vector instruction's own evaluators, replacing any list already on
			// the entry.
			action.parseEntry.parseEvaluators = vector.evaluators.ToList();
		}

		void HybridSid(ref Script script)
		{
			Waypoint nextWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;
			// An invalid current waypoint, or one outside the flight plan, falls back to the SID's
			// first waypoint.
			if (nextWaypoint.Equals(Waypoint.invalidWaypoint) || !nextWaypoint.isInFlightPlan)
			{
				nextWaypoint = TargetAircraft.FlightPlan.assignedSid.ReturnFirstWaypointInProcedure();
			}
			// The displayed text uses nameId and the spoken text uses nameSpoken.
			string waypointText = nextWaypoint.nameId;
			string waypointSpokenName = nextWaypoint.nameSpoken;

			TextSpeakPhrase tsSid = TargetAircraft.FlightPlan.assignedSid.ProcedureName;

			// When the departure climbs higher, the clearance adds a climb, a third info box and a
			// second evaluator for the altitude. Otherwise only the direct-to and the SID resume
			// are given.
			if (TargetAircraft.FlightPlan.planDepartureClimbsHigher)
			{
				atcComm = script.NewAtcCommunication(false);
				atcComm.transmission.NewPhrase(
					callsignText + ", " + commName + "," + greeting + " " + radarIdentified + "cleared direct " + waypointText + ", resume the " + tsSid.text + ". " + climbPhrase + " " + tsDepartureAlt.text + ".",
					callsignSpoken + ", " + commName + "," + greeting + " " + radarIdentified + "cleared direct " + waypointSpokenName + ", resume the " + tsSid.speak + ". " + climbPhrase + " " + tsDepartureAlt.speak + "."
				);
				atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", waypointText);
				atcComm.infoBoxItemData.NewInfoBoxItem("Resume SID", tsSid.text);
				atcComm.infoBoxItemData.NewInfoBoxItem(StringUtilities.CapitalizeFirstLetterInAllWords(climbPhrase), tsDepartureAlt.text);

				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
				action.transmission.NewPhrase(
					"Cleared direct " + waypointText + ", resume the " + tsSid.text + ". " + climbPhrase + " " + tsDepartureAlt.text + ", " + callsignText + ".",
					"Cleared direct " + waypointSpokenName + ", resume the " + tsSid.speak + ". " + climbPhrase + " " + tsDepartureAlt.speak + ", " + callsignSpoken + "."
				);

				// Each evaluator pairs its keywords with the ATC phrase in both text and spoken
				// form.
				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword("cleared", KeywordParseRule.Exact, "");
				evaluator.NewKeyword("direct", KeywordParseRule.Exact, "");
				evaluator.atcResponse.NewPhrase(
					"cleared direct " + waypointText,
					"cleared direct " + waypointSpokenName
				);

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword("climb " + tsDepartureAlt.speak, KeywordParseRule.Exact, "");
				// The text altitude is matched numerically, and the ?? "" guards against a null
				// text form.
				evaluator.NewKeyword(tsDepartureAlt.text ?? "", KeywordParseRule.NumericExact, "");
				evaluator.atcResponse.NewPhrase(
					climbPhrase + " " + tsDepartureAlt.text,
					climbPhrase + " " + tsDepartureAlt.speak
				);
			}
			else
			{
				atcComm = script.NewAtcCommunication(false);
				atcComm.transmission.NewPhrase(
					callsignText + ", " + commName + "," + greeting + " " + radarIdentified + "cleared direct " + waypointText + ", resume the " + tsSid.text + ".",
					callsignSpoken + ", " + commName + "," + greeting + " " + radarIdentified + "cleared direct " + waypointSpokenName + ", resume the " + tsSid.speak + "."
				);
				atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", waypointText);
				atcComm.infoBoxItemData.NewInfoBoxItem("Resume SID", tsSid.text);

				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
				action.transmission.NewPhrase(
					"Cleared direct " + waypointText + ", resume the " + tsSid.text + ". " + callsignText + ".",
					"Cleared direct " + waypointSpokenName + ", resume the " + tsSid.speak + ". " + callsignSpoken + "."
				);

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword("cleared", KeywordParseRule.Exact, "");
				evaluator.NewKeyword("direct", KeywordParseRule.Exact, "");
				evaluator.atcResponse.NewPhrase(
					"cleared direct " + waypointText,
					"cleared direct " + waypointSpokenName
				);
			}
		}

		/// <summary>
		/// Other procedures need no routing, only an optional climb. Without a climb, the call is
		/// just callsign, name, greeting and radar phrase, with no pilot readback.
		/// </summary>
		void RNavSid(ref Script script)
		{
			if (TargetAircraft.FlightPlan.planDepartureClimbsHigher)
			{
				atcComm = script.NewAtcCommunication(false);
				atcComm.transmission.NewPhrase(
					callsignText + ", " + commName + "," + greeting + " " + radarIdentified + climbPhrase + " " + tsDepartureAlt.text + ".",
					callsignSpoken + ", " + commName + "," + greeting + " " + radarIdentified + climbPhrase + " " + tsDepartureAlt.speak + "."
				);
				atcComm.infoBoxItemData.NewInfoBoxItem(climbPhrase, tsDepartureAlt.text);

				pilotComm = script.NewPilotCommunication(false);
				action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
				action.transmission.NewPhrase(
					StringUtilities.CapitalizeFirstInSentence(climbPhrase) + " " + tsDepartureAlt.text + ", " + callsignText + ".",
					StringUtilities.CapitalizeFirstInSentence(climbPhrase) + " " + tsDepartureAlt.speak + ", " + callsignSpoken + "."
				);

				evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword("climb " + tsDepartureAlt.speak, KeywordParseRule.Exact, "");
				evaluator.NewKeyword(tsDepartureAlt.text ?? "", KeywordParseRule.NumericExact, "");
				evaluator.atcResponse.NewPhrase(
					climbPhrase + " " + tsDepartureAlt.text,
					climbPhrase + " " + tsDepartureAlt.speak
				);
			}
			else
			{
				atcComm = script.NewAtcCommunication(false);
				atcComm.transmission.NewPhrase(
					callsignText + ", " + commName + "," + greeting + " " + radarIdentified + ".",
					callsignSpoken + ", " + commName + "," + greeting + " " + radarIdentified + "."
				);
			}
		}

		/// <summary>
		/// Runs after the script completes, through the callback given to the Script, and relies on
		/// the inVectoring value set during GenerateScript.
		/// </summary>
		public override void OnScriptComplete()
		{
			AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;
			if (inVectoring)
			{
				stateFlags.wasInVectorInstruction = true;
				stateFlags.lastVectorInstruction.CopyInstruction(stateFlags.currentVectorInstruction);
			}

			// Takeoff clearance is marked on every path, vectored or not.
			stateFlags.hasTakeoffClearance = true;
		}
	}
}
