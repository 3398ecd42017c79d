/*
 * Builds a single controller transmission that refuses hijacking or terrorism reports and states
 * that the account is flagged for review.
 */
namespace AICommunicationSystem
{
  public class HijackScript : ScriptGenerator
  {
    public HijackScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
    { }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      var script = new Script(OnScriptComplete);
      atcComm = script.NewAtcCommunication(true);
      // The first argument is the on-screen text and the second is the spoken text; they differ
      // only in how the name at the start is written for speech.
      atcComm.transmission.NewPhrase("TorriLio may not be used to report hijackings or terrorist activity. The action is against our terms of service, that you agreed to. As a result your account has been flagged for review.", "Beyond A T C may not be used to report hijackings or terrorist activity. The action is against our terms of service, that you agreed to. As a result your account has been flagged for review.");
      return script;
    }
  }
}
