/*
 * Answers a pilot's medical emergency report with one controller transmission that acknowledges it
 * by callsign and says assistance is coming.
 */
namespace AICommunicationSystem
{
  public class MedicalEmergencyScript : ScriptGenerator
  {
    public MedicalEmergencyScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
    { }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      var script = new Script(OnScriptComplete);
      atcComm = script.NewAtcCommunication(true);
      // The three phrases are alternatives in the same transmission. Each pairs written text using
      // callsignText with spoken text using callsignSpoken.
      atcComm.transmission.NewPhrase(callsignText + ", roger medical emergency, we're sending assistance, please stand by.", callsignSpoken + ", roger medical emergency, we're sending assistance, please stand by.");
      atcComm.transmission.NewPhrase(callsignText + ", copy your medical emergency. Assistance is on the way. Stand by.", callsignSpoken + ", copy your medical emergency. Assistance is on the way. Stand by.");
      atcComm.transmission.NewPhrase(callsignText + ", roger medical emergency, assistance is enroute, stand by.", callsignSpoken + ", roger medical emergency, assistance is enroute, stand by.");
      return script;
    }
  }
}
