/*
 * Asks the pilot for the icing intensity and offers four pilot actions (light, moderate, heavy and
 * severe), one for each level. Each action's reply is matched against its own intensity word
 * together with the callsign number. The controller then closes by thanking the pilot for the
 * PIREP.
 */
using UnityEngine;

namespace AICommunicationSystem
{
    public class IcingPirepSayIntensityScript : ScriptGenerator
    {
        public IcingPirepSayIntensityScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, say intensity.", $"{callsignSpoken}, say intensity.");

            pilotComm = script.NewPilotCommunication();
            // Each intensity is a separate action on the same pilot communication, so the pilot
            // picks one of them.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Light", true, "Light icing, " + callsignText + ".", "Light icing, " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator();

            // "light" is also accepted as "lite" or "while", and every keyword here is checked
            // with callsignNumber.
            evaluator.NewKeyword("light", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("lite", KeywordParseRule.Exact, callsignNumber);
            evaluator.NewKeyword("while", KeywordParseRule.Exact, callsignNumber);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Moderate", true, "Moderate icing, " + callsignText + ".", "Moderate icing, " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator();

            evaluator.NewKeyword("moderate", KeywordParseRule.Exact, callsignNumber);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Heavy", true, "Heavy icing, " + callsignText + ".", "Heavy icing, " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator();

            evaluator.NewKeyword("heavy", KeywordParseRule.Exact, callsignNumber);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Severe", true, "Severe icing, " + callsignText + ".", "Severe icing, " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator();

            evaluator.NewKeyword("severe", KeywordParseRule.Exact, callsignNumber);

            // The closing thanks is added after the pilot's choice of actions.
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, roger, thanks for the PIREP.", $"{callsignSpoken}, roger, thanks for the pirep.");

            return script;
        }
    }
}
