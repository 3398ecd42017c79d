/*
 * Answers a mayday call with one transmission that tells the pilot, by callsign, that emergency
 * calls are not yet supported; the script holds no pilot action or evaluator.
 */
namespace AICommunicationSystem
{
  public class MaydayScript : ScriptGenerator
  {
    public MaydayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
    { }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      var script = new Script(OnScriptComplete);
      atcComm = script.NewAtcCommunication(true);
      atcComm.transmission.NewPhrase(callsignText + ", emergency calls are not currently supported and are coming in a future update. Check the roadmap for more information.", callsignSpoken + ", emergency calls are not currently supported and are coming in a future update. Check the roadmap for more information.");
      return script;
    }
  }
}
