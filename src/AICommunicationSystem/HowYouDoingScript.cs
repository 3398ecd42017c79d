/*
 * Builds the controller's answer to a pilot asking how they are doing: one transmission holding
 * five replies, ranging from a polite answer to telling the pilot to clear the frequency.
 */
using static Phraseology;

namespace AICommunicationSystem
{
  public class HowYouDoingScript : ScriptGenerator
  {
    public HowYouDoingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
    { }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      var script = new Script(OnScriptComplete);
      atcComm = script.NewAtcCommunication(true);
      // Every phrase opens with the callsign, in written form for the text and spoken form for
      // speech, so each reply stays addressed to the aircraft that asked.
      atcComm.transmission.NewPhrase(callsignText + ", just fine thanks.", callsignSpoken + ", just fine thanks.");
      atcComm.transmission.NewPhrase(callsignText + ", clear the radio, this isn't the place for casual conversation.", callsignSpoken + ", clear the radio, this isn't the place for casual conversation.");
      atcComm.transmission.NewPhrase(callsignText + ", fine, thanks.", callsignSpoken + ", fine, thanks.");
      atcComm.transmission.NewPhrase(callsignText + ", doing great. We got lots of donuts up in the tower.", callsignSpoken + ", doing great. We got lots of donuts up in the tower.");
      atcComm.transmission.NewPhrase(callsignText + ", a-ok. Now clear the comms.", callsignSpoken + ", a-ok. Now clear the comms.");

      return script;
    }
  }
}
