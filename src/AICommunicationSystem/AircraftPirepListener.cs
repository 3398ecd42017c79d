/*
 * Scans the controller's pending requests in list order. At the first turbulence or icing pilot
 * report it marks that request handled and returns a matching evaluator script together with the
 * reporting aircraft. Separately, it offers the player both report actions for an aircraft the
 * controller can handle, and null otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
	[CreateAssetMenu(menuName = "TorriLio/AITasks/General/Pirep Listener")]
	public class AircraftPirepListener : AITaskBase
	{
		public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
		{
			for (int i = 0; i < atcAI.PendingRequests.Count; i++)
			{
				AtcRequestBase pendingRequest = atcAI.PendingRequests[i];

				if (pendingRequest is TurbulencePirepReportRequest)
				{
					Aircraft aircraft = pendingRequest.Aircraft;

					// The request is handled before the script is built, and the method then
					// returns at once. Each call therefore consumes at most one pending report;
					// later reports wait for the next evaluation.
					atcAI.HandleRequest(pendingRequest);
					var script = new TurbulencePirepEvaluatorScript(aircraft, atcAI, isProxy);

					return (true, script, aircraft);
				}
				else if (pendingRequest is IcingPirepReportRequest)
				{
					Aircraft aircraft = pendingRequest.Aircraft;

					atcAI.HandleRequest(pendingRequest);
					var script = new IcingPirepEvaluatorScript(aircraft, atcAI, isProxy);

					return (true, script, aircraft);
				}
			}

			// No turbulence or icing request was pending, including when the list is empty.
			return (false, null, null);
		}

		public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
		{
			if (!atcAI.ReturnAircraftCanBeHandled(aircraft))
			{
				return null;
			}

			return new List<PlayerAction> { new TurbulencePirepAction(aircraft, commonData), new IcingPirepAction(aircraft, commonData) };
		}
	}
}
