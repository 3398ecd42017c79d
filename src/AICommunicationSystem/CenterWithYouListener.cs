/*
 * Answers the first pending GenericWithYou request, and marks the request handled in both cases.
 * Without a flight plan it replies with a no-flight-plan script. Otherwise it announces the
 * aircraft and returns a script that verifies callsign and altitude.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
	[CreateAssetMenu(menuName = "TorriLio/AITasks/Center/Center With You")]
	public class CenterWithYouListener : AITaskBase
	{
		public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
		{
			for (int i = 0; i < atcAI.PendingRequests.Count; i++)
			{
				AtcRequestBase request = atcAI.PendingRequests[i];

				if (request is not GenericWithYou)
				{
					continue;
				}

				Aircraft aircraft = request.Aircraft;
				AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;

				if (!stateFlags.hasFlightPlan)
				{
					NoFlightPlanScript noFlightPlanScript = new NoFlightPlanScript(aircraft, atcAI, isProxy);
					atcAI.HandleRequest(request);
					return (true, noFlightPlanScript, request.Aircraft);
				}

				// Announcing the aircraft makes ReturnRequestActions stop offering the with-you
				// action and lets CenterRadarContact act on it.
				atcAI.AnnounceAircraft(aircraft);
				atcAI.HandleRequest(request);

				VerifyCallsignAltitudeScript verifyCallsignAltitudeScript = new VerifyCallsignAltitudeScript(aircraft, atcAI, isProxy);
				return (true, verifyCallsignAltitudeScript, aircraft);
			}
			return (false, null, null);
		}

		/// <summary>
		/// The with-you action is offered only to airborne, unannounced aircraft, and not to those
		/// on an approach that TRACON handles.
		/// </summary>
		public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
		{
			if (atcAI.ReturnAircraftAnnounced(aircraft))
			{
				return null;
			}

			AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
			if (aircraft.AircraftData.IsOnGround)
			{
				return null;
			}

			if (stateFlags.isOnApproach && stateFlags.traconHandlesApproach)
			{
				return null;
			}

			return new List<PlayerAction>()
			{
				new GenericWithYouAction(aircraft, commonData, false, string.Empty)
			};
		}
	}
}
