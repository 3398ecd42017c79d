/*
 * Checks a pilot's icing PIREP in one evaluator communication with three checks in order: the
 * callsign, the icing type and the intensity. Each failing check pushes a follow-up script that
 * asks for only the missing item. The controller then thanks the pilot for the report.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class IcingPirepEvaluatorScript : ScriptGenerator
    {
        public IcingPirepEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            EvaluatorCommunication evalComm = script.NewEvaluatorCommunication();
                
            evaluator = evalComm.NewEvaluator();
            evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);

            // If the callsign number is not heard exactly, IcingPirepSayCallsignScript is pushed
            // to ask for it.
            evaluator.pushScriptOnFailure = new IcingPirepSayCallsignScript(TargetAircraft, ControllerAI, false);

            evaluator = evalComm.NewEvaluator();
            evaluator.NewKeyword("rime");
            // "rhyme" is accepted alongside "rime" as a match for the icing type.
            evaluator.NewKeyword("rhyme");
            evaluator.NewKeyword("clear");
            evaluator.NewKeyword("mixed");
            // If no type word matches, IcingPirepSayTypeScript asks the pilot for the type.
            evaluator.pushScriptOnFailure = new IcingPirepSayTypeScript(TargetAircraft, ControllerAI, false);

            evaluator = evalComm.NewEvaluator();
            evaluator.NewKeyword("light");
            evaluator.NewKeyword("moderate");
            evaluator.NewKeyword("heavy");
            evaluator.NewKeyword("severe");
            // If no intensity word matches, IcingPirepSayIntensityScript asks the pilot for the
            // intensity.
            evaluator.pushScriptOnFailure = new IcingPirepSayIntensityScript(TargetAircraft, ControllerAI, false);


            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, roger, thanks for the PIREP.", $"{callsignSpoken}, roger, thanks for the pirep.");

            return script;
        }
    }
}
