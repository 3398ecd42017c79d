/*
 * Builds the controller's follow-up to an icing report. ATC asks the aircraft for the icing type,
 * and the pilot answers rime, clear or mixed. The pilot's reply is then checked for an intensity
 * word, and ATC closes with thanks. Communications are appended to one Script in that sequence. A
 * reply with no intensity word is handed to IcingPirepSayIntensityScript.
 */
namespace AICommunicationSystem
{
	using System.Linq;
	using UnityEngine;

	public class IcingPirepSayTypeScript : ScriptGenerator
	{
		public IcingPirepSayTypeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{
		}

		public override Script GenerateScript()
		{
			CommonData commonData = this.ControllerAI.CommonData;
			Script script = new Script(OnScriptComplete);

			// ATC communication
			atcComm = script.NewAtcCommunication();
			atcComm.transmission.NewPhrase($"{this.callsignText}, say type.", $"{this.callsignSpoken}, say type.");

			// Pilot communication
			pilotComm = script.NewPilotCommunication();

			// Each pilot action carries its own standalone evaluator, so the keyword the pilot
			// says decides which option matches; 'rhyme' is accepted as the rime answer alongside
			// 'rime'.
			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Rime", true, $"Rime icing, {this.callsignText}.", $"Rime icing, {this.callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("rime", KeywordParseRule.Exact, this.callsignNumber);
			evaluator.NewKeyword("rhyme", KeywordParseRule.Exact, this.callsignNumber);

			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Clear", true, $"Clear icing, {this.callsignText}.", $"Clear icing, {this.callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("clear", KeywordParseRule.Exact, this.callsignNumber);

			action = pilotComm.NewAction(this.TargetAircraft, commonData, "Mixed", true, $"Mixed icing, {this.callsignText}.", $"Mixed icing, {this.callsignSpoken}.");
			evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
			evaluator.NewKeyword("mixed", KeywordParseRule.Exact, this.callsignNumber);

			// ATC communication
			EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication(true);
			// Only light, moderate, heavy and severe count as an intensity here, four words in
			// all. pushScriptOnFailure is set to IcingPirepSayIntensityScript for a reply that
			// contains none of them.
			evaluator = evaluatorComm.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
			evaluator.NewKeyword("light", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("moderate", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("heavy", KeywordParseRule.Exact, string.Empty);
			evaluator.NewKeyword("severe", KeywordParseRule.Exact, string.Empty);
			evaluator.pushScriptOnFailure = new IcingPirepSayIntensityScript(this.TargetAircraft, this.ControllerAI, false);

			// ATC communication
			atcComm = script.NewAtcCommunication();
			atcComm.transmission.NewPhrase($"{this.callsignText}, roger, thanks for the PIREP.",$"{this.callsignSpoken}, roger, thanks for the pirep.");

			return script;
		}
	}
}
