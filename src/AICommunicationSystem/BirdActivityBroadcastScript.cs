/*
 * Builds a controller broadcast to all aircraft about bird activity near the airport, with no
 * callsign, and adds an info box entry.
 */
namespace AICommunicationSystem
{
  public class BirdActivityBroadcastScript : ScriptGenerator
  {
    public BirdActivityBroadcastScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
    { }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      var script = new Script(OnScriptComplete);

      atcComm = script.NewAtcCommunication(true);
      // These phrases pass a single string each, so no separate spoken form is given.
      atcComm.transmission.NewPhrase("All aircraft be advised, bird activity in vicinity of airport.");
      atcComm.transmission.NewPhrase("All aircraft be advised, bird activity in vicinity of airport. Exercise caution.");
      atcComm.infoBoxItemData.NewInfoBoxItem("Birds", "We got 'em");
      // The info box item is marked additive.
      atcComm.infoBoxItemData.additive = true;
      return script;
    }
  }
}
