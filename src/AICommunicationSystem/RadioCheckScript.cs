/*
 * Answers a radio check with a readability report worded for the aircraft's phraseology region.
 * RadioCheckScript first adds an evaluator for the exact callsign number. On failure it pushes
 * RadioCheckNoCallsignScript, which gives the same report addressed to "Aircraft calling for radio
 * check". Both classes build two candidate phrases for FAA or ICAO and pick one at random.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    public class RadioCheckScript : ScriptGenerator
    {
        public RadioCheckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            // The aircraft's region picks the wording, not the controller's.
            Phraseology aircraftRegion = TargetAircraft.AircraftData.Region;

            evaluator = result.NewEvaluatorCommunication().NewEvaluator(appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact);
            // The fallback is built as non-proxy regardless of this script's isProxy.
            evaluator.pushScriptOnFailure = new RadioCheckNoCallsignScript(TargetAircraft, ControllerAI, false);

            List<TextSpeakPhrase> tsPhQueryLoud = new();
            // FAA wording says "5 by 5" and ICAO wording says "readability 5"; both regions also
            // offer "loud and clear".
            switch (aircraftRegion)
            {
                case Phraseology.FAA:
                    tsPhQueryLoud.Add(new TextSpeakPhrase($"{callsignText}, 5 by 5.", $"{callsignSpoken}, 5 by 5."));
                    tsPhQueryLoud.Add(new TextSpeakPhrase($"{callsignText}, reading you loud and clear.", $"{callsignSpoken}, reading you loud and clear."));
                    break;
                case Phraseology.ICAO:
                    tsPhQueryLoud.Add(new TextSpeakPhrase($"{callsignText}, readability 5.", $"{callsignSpoken}, readability 5."));
                    tsPhQueryLoud.Add(new TextSpeakPhrase($"{callsignText}, reading you loud and clear.", $"{callsignSpoken}, reading you loud and clear."));
                    break;
            }
            // Unity's integer Random.Range excludes its upper bound, so with two phrases the index
            // is 0 or 1.
            int index = UnityEngine.Random.Range(0, tsPhQueryLoud.Count);
            TextSpeakPhrase randPh = tsPhQueryLoud[index];

            atcComm = result.NewAtcCommunication(true);
            // Only the chosen phrase is added, unlike scripts that add several wordings.
            atcComm.transmission.NewPhrase(randPh);
            return result;
        }
    }

    public class RadioCheckNoCallsignScript : ScriptGenerator
    {
        public RadioCheckNoCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            Phraseology aircraftRegion = TargetAircraft.AircraftData.Region;

            List<TextSpeakPhrase> tsPhQueryLoud = new();
            switch (aircraftRegion)
            {
                case Phraseology.FAA:
                    // Each phrase carries a single string, since there is no callsign to render
                    // separately for text and speech.
                    tsPhQueryLoud.Add(new TextSpeakPhrase($"Aircraft calling for radio check, 5 by 5."));
                    tsPhQueryLoud.Add(new TextSpeakPhrase($"Aircraft calling for radio check reading you loud and clear."));
                    break;
                case Phraseology.ICAO:
                    tsPhQueryLoud.Add(new TextSpeakPhrase($"Aircraft calling for radio check, readability 5."));
                    tsPhQueryLoud.Add(new TextSpeakPhrase($"Aircraft calling for radio check reading you loud and clear."));
                    break;
            }
            // The same pick as above: with two phrases the index is 0 or 1.
            int index = UnityEngine.Random.Range(0, tsPhQueryLoud.Count);
            TextSpeakPhrase randPh = tsPhQueryLoud[index];

            atcComm = result.NewAtcCommunication(true);
            atcComm.transmission.NewPhrase(randPh);
            return result;
        }
    }    
}
