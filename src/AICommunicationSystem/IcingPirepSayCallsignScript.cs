/*
 * Asks an unidentified PIREP sender for their callsign and accepts only the exact callsign number.
 * It then rechecks the icing type and intensity and pushes the matching follow-up script for
 * anything still missing, before thanking the pilot. Each check here has its own evaluator
 * communication, while IcingPirepEvaluatorScript puts all three in one.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class IcingPirepSayCallsignScript : ScriptGenerator
    {
        public IcingPirepSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"Aircraft reporting PIREP say callsign.", $"Aircraft reporting PIREP say callsign.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);

            evaluator = action.parseEntry.NewEvaluator();

            evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);

            // If the callsign is not matched, the controller repeats the callsign request.
            evaluator.atcResponse.NewPhrase("Aircraft reporting PIREP say callsign.");

            // Type words are checked again here; if none matches, the type script is pushed.
            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
            evaluator = evalComm.NewEvaluator();
            evaluator.NewKeyword("rime");
            evaluator.NewKeyword("rhyme");
            evaluator.NewKeyword("clear");
            evaluator.NewKeyword("mixed");
            evaluator.pushScriptOnFailure = new IcingPirepSayTypeScript(TargetAircraft, ControllerAI, false);

            evalComm = script.NewEvaluatorCommunication(true);
            evaluator = evalComm.NewEvaluator();
            evaluator.NewKeyword("light");
            evaluator.NewKeyword("moderate");
            evaluator.NewKeyword("heavy");
            evaluator.NewKeyword("severe");
            // This intensity list also accepts "extreme".
            evaluator.NewKeyword("extreme");
            evaluator.pushScriptOnFailure = new IcingPirepSayIntensityScript(TargetAircraft, ControllerAI, false);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, roger, thanks for the PIREP.", $"{callsignSpoken}, roger, thanks for the pirep.");

            return script;
        }
    }
}
