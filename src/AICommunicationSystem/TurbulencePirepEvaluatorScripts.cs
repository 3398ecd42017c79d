/*
 * Scripts the controller's handling of a turbulence report as a chain of follow-up scripts. The
 * entry script checks the pilot's report for the callsign and for an intensity word. It branches
 * to a callsign request or an intensity request when either is missing, and to an
 * extreme-turbulence check when "extreme" is heard. The callsign and intensity scripts repeat the
 * later checks themselves and end on the same thanks. The extreme check asks whether help is
 * needed, and an affirmative answer leads to a final script holding a single ATC reply.
 */
namespace AICommunicationSystem
{
	using System.Linq;
	using UnityEngine;

	/// <summary>
	/// Entry point for a turbulence report: it evaluates the pilot's initial call rather than
	/// opening with an ATC transmission.
	/// </summary>
	public class TurbulencePirepEvaluatorScript : ScriptGenerator
	{
		public TurbulencePirepEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{
		}

		public override Script GenerateScript()
		{
			CommonData commonData = this.ControllerAI.CommonData;
			Script curIfrScript = new Script(OnScriptComplete);

			// ATC communication
			EvaluatorCommunication evaluatorComm = curIfrScript.NewEvaluatorCommunication(false);
			// Two evaluators share this communication. The inherited evaluator field is reassigned
			// for each, so each keyword list and failure script attaches to the evaluator just
			// created.
			evaluator = evaluatorComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
			// MISSING CALLSIGN
			evaluator.NewKeyword(this.callsignNumber, KeywordParseRule.CallsignExact);
			// A report whose callsign number is not matched leads into
			// TurbulencePirepSayCallsignScript.
			evaluator.pushScriptOnFailure = new TurbulencePirepSayCallsignScript(TargetAircraft, ControllerAI, false);

			// LIGHT, MODERATE, etc.
			evaluator = evaluatorComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
			evaluator.NewKeyword("light", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("moderate", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("heavy", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("severe", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("extreme", KeywordParseRule.Exact, string.Empty);
			evaluator.pushScriptOnFailure = new TurbulencePirepSayIntensityScript(TargetAircraft, ControllerAI, false);

			// ATC communication
			evaluatorComm = curIfrScript.NewEvaluatorCommunication(true);
			evaluator = evaluatorComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
			// EXTREME
			evaluator.NewKeyword("extreme", KeywordParseRule.Exact, string.Empty);
			evaluator.pushScriptOnSuccess = new TurbulencePirepExtremeScript(TargetAircraft, ControllerAI, false);

			// ATC communication
			atcComm = curIfrScript.NewAtcCommunication();
			// The entry, callsign and intensity scripts all end with this same acknowledgement.
			atcComm.transmission.NewPhrase($"{this.callsignText}, roger, thanks for the PIREP.",$"{this.callsignSpoken}, roger, thanks for the pirep.");

			return curIfrScript;
		}
	}

	/// <summary>
	/// Used when the report lacked the callsign. ATC asks any reporting aircraft to identify
	/// itself, then the same intensity and extreme checks as the entry script are applied.
	/// </summary>
	public class TurbulencePirepSayCallsignScript : ScriptGenerator
	{
		public TurbulencePirepSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{
		}

		public override Script GenerateScript()
		{
			CommonData commonData = this.ControllerAI.CommonData;
			Script curIfrScript = new Script(OnScriptComplete);

			// ATC communication
			atcComm = curIfrScript.NewAtcCommunication();
			// The request names no callsign because the callsign is what is missing.
			atcComm.transmission.NewPhrase("Aircraft reporting PIREP say callsign.", "Aircraft reporting PIREP say callsign.");

			// Pilot communication
			pilotComm = curIfrScript.NewPilotCommunication();

			// The pilot's answer is just the callsign; its evaluator matches the callsign number
			// with CallsignExact.
			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Say Callsign", true, $"{this.callsignText}.", this.callsignSpoken);
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword(this.callsignNumber, KeywordParseRule.CallsignExact);
			// This overload passes only the text, unlike the text-and-spoken pairs used elsewhere,
			// and it repeats the callsign request.
			evaluator.atcResponse.NewPhrase("Aircraft reporting PIREP say callsign.");

			// ATC communication
			EvaluatorCommunication evaluatorComm = curIfrScript.NewEvaluatorCommunication(true);
			// This is the same five-word intensity check as the entry script, with the same
			// fallback to the say-intensity script.
			evaluator = evaluatorComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
			evaluator.NewKeyword("light", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("moderate", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("heavy", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("severe", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("extreme", KeywordParseRule.Exact, string.Empty);
			evaluator.pushScriptOnFailure = new TurbulencePirepSayIntensityScript(TargetAircraft, ControllerAI, false);

			// ATC communication
			evaluatorComm = curIfrScript.NewEvaluatorCommunication(true);
			evaluator = evaluatorComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
			// EXTREME
			evaluator.NewKeyword("extreme", KeywordParseRule.Exact, string.Empty);
			evaluator.pushScriptOnSuccess = new TurbulencePirepExtremeScript(TargetAircraft, ControllerAI, false);

			// ATC communication
			atcComm = curIfrScript.NewAtcCommunication();
			atcComm.transmission.NewPhrase($"{this.callsignText}, roger, thanks for the PIREP.",$"{this.callsignSpoken}, roger, thanks for the pirep.");

			return curIfrScript;
		}
	}

	/// <summary>
	/// Used when no intensity word was heard: ATC asks for intensity and offers one pilot action
	/// per level, from light to extreme.
	/// </summary>
	public class TurbulencePirepSayIntensityScript : ScriptGenerator
	{
		public TurbulencePirepSayIntensityScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{
		}

		public override Script GenerateScript()
		{
			CommonData commonData = this.ControllerAI.CommonData;
			Script curIfrScript = new Script(OnScriptComplete);

			// ATC communication
			atcComm = curIfrScript.NewAtcCommunication();
			atcComm.transmission.NewPhrase($"{this.callsignText}, say intensity.", $"{this.callsignSpoken}, say intensity.");

			// Pilot communication
			pilotComm = curIfrScript.NewPilotCommunication();

			// "lite" and "while" are accepted as the light answer alongside "light".
			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Light", true, $"Light turbulence, {this.callsignText}.", $"Light turbulence, {this.callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("light", KeywordParseRule.Exact, this.callsignNumber);
			evaluator.NewKeyword("lite", KeywordParseRule.Exact, this.callsignNumber);
			evaluator.NewKeyword("while", KeywordParseRule.Exact, this.callsignNumber);

			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Moderate", true, $"Moderate turbulence, {this.callsignText}.", $"Moderate turbulence, {this.callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("moderate", KeywordParseRule.Exact, this.callsignNumber);

			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Heavy", true, $"Heavy turbulence, {this.callsignText}.", $"Heavy turbulence, {this.callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("heavy", KeywordParseRule.Exact, this.callsignNumber);

			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Severe", true, $"Severe turbulence, {this.callsignText}.", $"Severe turbulence, {this.callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("severe", KeywordParseRule.Exact, this.callsignNumber);

			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Extreme", true, $"Extreme turbulence, {this.callsignText}.", $"Extreme turbulence, {this.callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("extreme", KeywordParseRule.Exact, this.callsignNumber);
			// Only the extreme answer carries a follow-up script; the other four levels set none.
			action.pushScriptOnSuccess = new TurbulencePirepExtremeScript(TargetAircraft, ControllerAI, false);

			// ATC communication
			atcComm = curIfrScript.NewAtcCommunication();
			atcComm.transmission.NewPhrase($"{this.callsignText}, roger, thanks for the PIREP.",$"{this.callsignSpoken}, roger, thanks for the pirep.");

			return curIfrScript;
		}
	}

	/// <summary>
	/// Asks the pilot to confirm extreme turbulence and whether assistance is needed, offers
	/// affirmative and negative answers, then closes with an acknowledgement.
	/// </summary>
	public class TurbulencePirepExtremeScript : ScriptGenerator
	{
		public TurbulencePirepExtremeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{
		}

		public override Script GenerateScript()
		{
			CommonData commonData = this.ControllerAI.CommonData;
			Script curIfrScript = new Script(OnScriptComplete);

			// ATC communication
			atcComm = curIfrScript.NewAtcCommunication();
			atcComm.transmission.NewPhrase($"{this.callsignText}, verify extreme turbulence. Do you need assistance?", $"{this.callsignSpoken}, verify extreme turbulence. Do you need assistance?");

			// Pilot communication
			pilotComm = curIfrScript.NewPilotCommunication();

			// Each answer has its own standalone evaluator, so the word the pilot says selects the
			// action.
			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Affirmative", true, $"Affirmative, {this.callsignText}.", $"Affirmative, {this.callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			// Several spellings of affirm and "yes" count as affirmative; only this answer pushes
			// TurbulencePirepExtremeAffirmitiveScript.
			evaluator.NewKeyword("affirmative", KeywordParseRule.Exact, this.callsignNumber);
			evaluator.NewKeyword("affirm", KeywordParseRule.Exact, this.callsignNumber);
			evaluator.NewKeyword("afirm", KeywordParseRule.Exact, this.callsignNumber);
			evaluator.NewKeyword("yes", KeywordParseRule.Exact, this.callsignNumber);
			action.pushScriptOnSuccess = new TurbulencePirepExtremeAffirmitiveScript(TargetAircraft, ControllerAI, false);

			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Negative", true, $"Negative, {this.callsignText}.", $"Negative, {this.callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("negative", KeywordParseRule.Exact, this.callsignNumber);
			// "no" is accepted alongside "negative"; this answer sets no follow-up script.
			evaluator.NewKeyword("no", KeywordParseRule.Exact, this.callsignNumber);

			// ATC communication
			atcComm = curIfrScript.NewAtcCommunication();
			// The closing thanks here adds "Stay safe up there." to the standard PIREP
			// acknowledgement.
			atcComm.transmission.NewPhrase($"{this.callsignText}, roger, thanks for the PIREP. Stay safe up there.", $"{this.callsignSpoken}, roger, thanks for the pirep. Stay safe up there.");

			return curIfrScript;
		}
	}

	/// <summary>
	/// Ends the affirmative-assistance path with a single humorous ATC transmission and no pilot
	/// actions or evaluators.
	/// </summary>
	public class TurbulencePirepExtremeAffirmitiveScript : ScriptGenerator
	{
		public TurbulencePirepExtremeAffirmitiveScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{
		}

		public override Script GenerateScript()
		{
			CommonData commonData = this.ControllerAI.CommonData;
			Script curIfrScript = new Script(OnScriptComplete);

			// ATC communication
			atcComm = curIfrScript.NewAtcCommunication();
			// The text version is split across two concatenated literals, while the spoken version
			// is one literal with the same wording.
			atcComm.transmission.NewPhrase($"{this.callsignText}, you're seriously reporting EXTREME turbulence inside Microsoft Flight Simulator and asking a robot for assistance." +
				$" Ok let me just wave my magic airplane wand for you.",
				$"{this.callsignSpoken}, you're seriously reporting EXTREME turbulence inside Microsoft Flight Simulator and asking a robot for assistance. Ok let me just wave my magic airplane wand for you.");

			return curIfrScript;
		}
	}
}
