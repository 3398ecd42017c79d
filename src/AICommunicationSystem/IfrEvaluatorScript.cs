/*
 * Picks which IFR clearance script follows the pilot's request by checking whether the current
 * ATIS was acknowledged. With no ATIS letter, any response leads to a clearance without ATIS
 * details. Otherwise the reply is matched against ATIS phrases, and success or failure picks the
 * clearance variant.
 */
namespace AICommunicationSystem
{
	using System;
	using System.Linq;

	public class IfrEvaluatorScript : ScriptGenerator
	{
		// String Cache
		private string atisPhonetic, atisLetter;

		public IfrEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string atisPhonetic, string atisLetter) : base(targetAircraft, controllerAI, isProxy)
		{
			this.atisPhonetic = atisPhonetic;
			this.atisLetter = atisLetter;
		}

		public override Script GenerateScript()
		{
			CommonData commonData = this.ControllerAI.CommonData;
			Script curIfrScript = new Script(OnScriptComplete);

			// Pilot communication
			EvaluatorCommunication evaluatorComm = curIfrScript.NewEvaluatorCommunication(false);

			// Test if no ATIS is active
			if (string.IsNullOrEmpty(this.atisLetter))
			{
				// No keywords are added, and passOnAnyResponse makes whatever the pilot says count
				// as a pass. The early return skips the ATIS checks below.
				evaluator = evaluatorComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
				evaluator.pushScriptOnSuccess = new IfrClearanceScript(TargetAircraft, ControllerAI, IsProxy, gaveAtisIndex: false, string.Empty, string.Empty);
				evaluator.passOnAnyResponse = true;
				return curIfrScript;
			}

			// Most phrases are built from the phonetic name: atisPhonetic "Bravo" gives "with
			// information Bravo", "information Bravo", "with Bravo" and bare "Bravo". "with the
			// numbers" is accepted whatever the current ATIS is.
			evaluator = evaluatorComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
			evaluator.NewKeyword($"with information {this.atisPhonetic}", KeywordParseRule.Exact);
			evaluator.NewKeyword($"information {this.atisPhonetic}", KeywordParseRule.Exact);
			evaluator.NewKeyword($"with {this.atisPhonetic}", KeywordParseRule.Exact);
			evaluator.NewKeyword($"with the numbers", KeywordParseRule.Exact);
			evaluator.NewKeyword(this.atisPhonetic, KeywordParseRule.Exact);
			// Both outcomes lead to IfrClearanceScript. Only success passes gaveAtisIndex true
			// with the phonetic and letter; failure passes empty strings.
			evaluator.pushScriptOnFailure = new IfrClearanceScript(TargetAircraft, ControllerAI, IsProxy, false, string.Empty, string.Empty);
			evaluator.pushScriptOnSuccess = new IfrClearanceScript(TargetAircraft, ControllerAI, IsProxy, gaveAtisIndex: true, atisPhonetic, this.atisLetter);

			return curIfrScript;
		}
	}
}
