/*
 * Tells an aircraft on a STAR to leave the procedure's last waypoint on a set heading and to
 * expect radar vectors for its approach, then scripts the pilot's readback. The heading comes from
 * the aircraft's custom vector instruction. The approach named in the clearance depends on whether
 * a visual approach is flown and how the flight plan joins it. The readback is accepted when the
 * heading is heard.
 */
namespace AICommunicationSystem
{
	using System;
	using System.Linq;

	public class LeavingStarInstructionScript : ScriptGenerator
	{
		public LeavingStarInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{
		}

		public override Script GenerateScript()
		{
			Script script = new Script(OnScriptComplete);
			CommonData commonData = this.ControllerAI.CommonData;

			string leavingStarHeading = this.TargetAircraft.AircraftStateFlags.customVectorInstruction.VectorHeadingFormatted;
			Waypoint starLastWaypoint = this.TargetAircraft.FlightPlan.assignedStar.ReturnLastWaypointInProcedure();
			TextSpeakPhrase waypointNameData = new TextSpeakPhrase(starLastWaypoint.nameId, starLastWaypoint.nameSpoken);
			Phraseology region = this.ControllerAI.Region;

			// There two airports I need...
			Airport airportForRunways = this.ControllerAI.IsCenter ? TargetAircraft.ReturnDestAirport() : this.ControllerAI.Airport;
			Airport.ApproachType approachType = this.TargetAircraft.ReturnApproachType(airportForRunways);
			TextSpeakPhrase curRunway = ScriptCommon.ReturnTextSpeakRunway(this.TargetAircraft.AircraftStateFlags.assignedRunway, region);

			TextSpeakPhrase expectApproach;
			// A visual approach is named by runway unless the flight plan's last point is the
			// approach's first; in every other case the flight plan's approach name is used. For
			// example, a curRunway.text of "27" gives "visual approach runway 27".
			if (approachType == Airport.ApproachType.Visual && !TargetAircraft.FlightPlan.lastInFpIsFirstInApproach)
			{
				expectApproach = new TextSpeakPhrase($"visual approach runway {curRunway.text}", $"visual approach runway {curRunway.speak}");
			}
			else
			{
				expectApproach = this.TargetAircraft.FlightPlan.approachName;
			}

			// ATC Instruction
			atcComm = script.NewAtcCommunication();
			atcComm.transmission.NewPhrase($"{this.callsignText}, leave {waypointNameData.text} heading {leavingStarHeading}, expect radar vectors for {expectApproach.text}.",
				$"{this.callsignSpoken}, leave {waypointNameData.speak} heading {leavingStarHeading}, expect radar vectors for {expectApproach.speak}.");
			atcComm.infoBoxItemData.NewInfoBoxItem("Leave STAR Heading", leavingStarHeading);

			// Acknowledgement
			pilotComm = script.NewPilotCommunication();
			action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true, string.Empty, string.Empty);
			action.transmission.NewPhrase($"Leave {waypointNameData.text} heading {leavingStarHeading}, expect radar vectors for {expectApproach.text}, {callsignText}.",
				$"Leave {waypointNameData.speak} heading {leavingStarHeading}, expect radar vectors for {expectApproach.speak}, {callsignSpoken}.");

			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
			// The heading is matched both as formatted and with leading zeros removed, so "090"
			// also matches "90".
			evaluator.NewKeyword(leavingStarHeading, KeywordParseRule.NumericExact);
			evaluator.NewKeyword(leavingStarHeading.TrimStart('0'), KeywordParseRule.NumericExact);
			evaluator.atcResponse.NewPhrase(leavingStarHeading, leavingStarHeading);

			return script;
		}

		public override void OnScriptComplete()
		{
		}
	}
}
