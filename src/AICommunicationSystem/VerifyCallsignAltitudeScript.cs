/*
 * Builds the pilot's answer when asked to state callsign and altitude. The readback reports the
 * aircraft's current altitude, rounded and formatted for the region. The reply is checked first
 * for the callsign and then for an altitude in numeric or spoken form. Each check carries an ATC
 * response asking for the missing item.
 */
namespace AICommunicationSystem
{
	using UnityEngine;

	public class VerifyCallsignAltitudeScript : ScriptGenerator
	{
		public VerifyCallsignAltitudeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{
		}

		public override Script GenerateScript()
		{
			CommonData commonData = this.ControllerAI.CommonData;
			Script curIfrScript = new Script(OnScriptComplete);

			// Pilot communication
			pilotComm = curIfrScript.NewPilotCommunication();

			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Say Callsign/Altitude", true, $"{this.callsignText}.", this.callsignSpoken);

			// Round to the nearest hundred
			float currentAlt = Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude).RoundToNearestHundred();
			// Altitude has a floor of 1000: a rounded value of 600, for example, is reported as
			// 1000.
			if (currentAlt < 1000f)
				currentAlt = 1000f;

			// Plan transition layer would/should be set!
			int curTransitionAlt = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
			Phraseology region = this.ControllerAI.Region;
			// The transition altitude and the controller's region decide how the altitude is
			// phrased; the out flag is discarded.
			TextSpeakPhrase curAlt = StringUtilities.ReturnAltitudeDynamic((int)currentAlt, curTransitionAlt, region, out bool _);
			action.transmission.NewPhrase($"{this.callsignText}, {curAlt.text}.", $"{this.callsignSpoken}, {curAlt.speak}.");

			// In case I did not catch the callsign correctly... try to recover
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword(this.callsignNumber, KeywordParseRule.CallsignExact);
			evaluator.atcResponse.NewPhrase("Aircraft calling, say callsign.");

			// Grab the aircraft altitude
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("XXX", KeywordParseRule.NumericFormat, this.callsignNumber);
			evaluator.NewKeyword("XXXX", KeywordParseRule.NumericFormat, this.callsignNumber);
			evaluator.NewKeyword("XXXXX", KeywordParseRule.NumericFormat, this.callsignNumber);
			evaluator.NewKeyword("flight level", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("FL", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("thousand", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("hundred", KeywordParseRule.Exact, string.Empty);
			evaluator.atcResponse.NewPhrase($"{this.callsignText}, say altitude.", $"{this.callsignSpoken}, say altitude.");

			return curIfrScript;
		}
	}
}
