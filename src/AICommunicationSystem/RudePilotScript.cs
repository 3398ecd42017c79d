/*
 * Controller-only reply to an offensive pilot transmission. It adds a single ATC communication
 * carrying four rebuke phrasings and no pilot action, so no readback is expected.
 */
using UnityEngine;
using UnityEngine.Events;

namespace AICommunicationSystem
{
	public class RudePilotScript : ScriptGenerator
	{
		public RudePilotScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
		{

		}

		public override Script GenerateScript()
		{
			CommonData commonData = ControllerAI.CommonData;

			Script script = new Script(OnScriptComplete);

			atcComm = script.NewAtcCommunication(true);
			atcComm.transmission.NewPhrase(callsignText + ", that's....not very nice.", callsignSpoken + ", that's....not very nice.");
			atcComm.transmission.NewPhrase(callsignText + ", same to you buddy.", callsignSpoken + ", same to you buddy.");
			atcComm.transmission.NewPhrase(callsignText + ", that's not appropriate. Clear the radio please.", callsignSpoken + ", that's not appropriate. Clear the radio please.");
			// The spoken half spells the letters "A T C" so speech output says them individually,
			// while the displayed text keeps "ATC".
			atcComm.transmission.NewPhrase(callsignText + ", please don't swear at the ATC.", callsignSpoken + ", please don't swear at the A T C.");

			return script;
		}
	}
}
