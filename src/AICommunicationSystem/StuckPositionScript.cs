/*
 * Controller-only acknowledgement telling the aircraft that assistance is on the way. It adds one
 * ATC communication with three phrasings and no pilot action, so no readback is evaluated.
 */
using UnityEngine;
using UnityEngine.Events;

namespace AICommunicationSystem
{
	public class StuckPositionScript : ScriptGenerator
	{
		public StuckPositionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{

		}

		public override Script GenerateScript()
		{
			CommonData commonData = ControllerAI.CommonData;

			Script script = new Script(OnScriptComplete);

			atcComm = script.NewAtcCommunication(true);
			// Text and spoken halves are identical here, since no callsign number or runway needs
			// a separate spoken form beyond the callsign fields.
			atcComm.transmission.NewPhrase(callsignText + ", roger. Assistance is on the way. Stand by.", callsignSpoken + ", roger. Assistance is on the way. Stand by.");
			atcComm.transmission.NewPhrase(callsignText + ", roger that. Assistance is on the way. I'd tell you to stay put, but, well, you know.", callsignSpoken + ", roger that. Assistance is on the way. I'd tell you to stay put, but, well, you know.");
			atcComm.transmission.NewPhrase(callsignText + ", roger, assistance is enroute, stand by.", callsignSpoken + ", roger, assistance is enroute, stand by.");

			return script;
		}
	}
}
