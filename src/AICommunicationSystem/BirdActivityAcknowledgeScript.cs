/*
 * Builds a one-step controller reply acknowledging a pilot's bird activity report, addressed to
 * the reporting aircraft by its callsign.
 */
namespace AICommunicationSystem
{
  public class BirdActivityAcknowledgeScript : ScriptGenerator
  {
    public BirdActivityAcknowledgeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
    { }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      var script = new Script(OnScriptComplete);
      atcComm = script.NewAtcCommunication(true);
      // Three phrases go into the same transmission. Each pairs a written form built on
      // callsignText with a spoken form built on callsignSpoken.
      atcComm.transmission.NewPhrase(callsignText + ", roger bird activity. Thanks for letting us know.", callsignSpoken + ", roger bird activity. Thanks for letting us know.");
      atcComm.transmission.NewPhrase(callsignText + ", roger bird activity. Thanks.", callsignSpoken + ", roger bird activity. Thanks.");
      atcComm.transmission.NewPhrase(callsignText + ", roger that bird activity. We'll get someone out to have a look.", callsignSpoken + ", roger that bird activity. We'll get someone out to have a look.");
      return script;
    }
  }
}
