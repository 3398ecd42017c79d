/*
 * Builds a clearance direct to a fix followed by "resume own navigation". When excludeSayingFix is
 * set, only the resume-own-navigation instruction is given. The same flag picks the controller
 * line, the pilot readback and the correction phrase, so the three stay consistent. The fix still
 * fills the info box in both cases.
 */
using Unity.Mathematics;

namespace AICommunicationSystem
{
    public class ClearedDirectScript : ScriptGenerator
    {
        private TextSpeakPhrase tsFix;
        /// <summary>
        /// When true, the fix name is left out of every spoken and written phrase, but it still
        /// appears in the "Cleared Direct" info box item.
        /// </summary>
        private bool excludeSayingFix;
        
        public ClearedDirectScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, TextSpeakPhrase tsFix, bool excludeSayingFix) 
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.tsFix = tsFix;
            this.excludeSayingFix = excludeSayingFix;
        }

        public override Script GenerateScript()
        {
            //common data
            CommonData commonData = ControllerAI.CommonData;

            //script 
            Script script = new Script(OnScriptComplete);
            
            //enter the transmission
            atcComm = script.NewAtcCommunication();
            
            //text
            if (excludeSayingFix)
            {
                // The short form has no fix, so nothing here depends on tsFix.
                atcComm.transmission.NewPhrase($"{callsignText}, resume own navigation.",
                                               $"{callsignSpoken}, resume own navigation.");
            }
            else
            {
                atcComm.transmission.NewPhrase($"{callsignText}, cleared direct {tsFix.text}. Resume own navigation.",
                                               $"{callsignSpoken}, cleared direct {tsFix.speak}. Resume own navigation.");
            }
            // Added outside the flag check, so the info box names the fix even when the
            // transmission does not.
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", tsFix.text);
            
            //action
            pilotComm = script.NewPilotCommunication();
            // This action passes an extra true argument to NewAction.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
            
            //action
            if (excludeSayingFix)
            {
                action.transmission.NewPhrase($"Roger, resume own navigation, {callsignText}.",
                                              $"Roger, resume own navigation, {callsignSpoken}.");
            }
            else
            {
                action.transmission.NewPhrase($"Cleared direct {tsFix.text}. Resume own navigation, {callsignText}.",
                                              $"Cleared direct {tsFix.speak}. Resume own navigation, {callsignSpoken}.");
            }
            
            //action evaluator
            evaluator = action.parseEntry.NewEvaluator();
            // These three plain keywords have no parse rule and are added whichever branch was
            // taken. The fix name itself is never a keyword.
            evaluator.NewKeyword("cleared");
            evaluator.NewKeyword("direct");
            evaluator.NewKeyword("resume");
            if (excludeSayingFix)
            {
                // The text and speech forms are identical because no fix name is involved.
                evaluator.atcResponse.NewPhrase("Negative, resume own navigation.",
                                                "Negative, resume own navigation.");
            }
            else
            {
                // The correction names only the fix, not the resume-own-navigation part.
                evaluator.atcResponse.NewPhrase($"Negative, cleared direct {tsFix.text}.",
                                                $"Negative, cleared direct {tsFix.speak}.");
            }
            
            //return
            return script;
        }
    }
}
