/*
 * Answers the first pending IFR clearance request, and every path marks the request handled. A
 * request with no flight plan gets a rejection script. So does one from an aircraft departing
 * another airport, when this controller is not a centre. Otherwise a centre issues the clearance
 * directly, while an airport controller uses an evaluator script carrying the current ATIS letter.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
	[CreateAssetMenu(menuName = "TorriLio/AITasks/Clearance/IFR Clearance Request Listener")]
	public class IfrCleranceRequestListener : AITaskBase
	{
		public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
		{
			for (int i = 0; i < atcAI.PendingRequests.Count; i++)
			{
				AtcRequestBase request = atcAI.PendingRequests[i];

				if (request is not IfrCleranceRequest)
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

				bool wrongAirport = false;
				if (!atcAI.IsCenter)
				{
					string departureIcao = aircraft.FlightPlan.planDepartureIcao;
					string atcAirportIcao = atcAI.Airport.icaoId;
					wrongAirport = departureIcao != atcAirportIcao;
				}

				// hasFlightPlan is always true at this point because of the earlier return.
				if (stateFlags.hasFlightPlan && !atcAI.IsCenter && wrongAirport)
				{
					WrongAirportScript wrongAirportScript = new WrongAirportScript(aircraft, atcAI, isProxy);
					atcAI.HandleRequest(request);
					return (true, wrongAirportScript, request.Aircraft);
				}

				ScriptGenerator script;
				if (atcAI.IsCenter)
				{
					script = new IfrClearanceScript(request.Aircraft, atcAI, isProxy);
				}
				else
				{
					string atcAiAtisLetterPhonetic = atcAI.Airport.atisInformationPhonetic;
					string atcAiAtisLetter = atcAI.Airport.atisInformationLetter;
					script = new IfrEvaluatorScript(request.Aircraft, atcAI, isProxy, atcAiAtisLetterPhonetic, atcAiAtisLetter);
				}
				// The flight-plan squawk becomes the assigned code, and hasIfrClearance is set
				// before the script runs, so ReturnRequestActions stops offering the clearance
				// request.
				aircraft.AircraftStateFlags.assignedSquawk = aircraft.FlightPlan.squawkCode;
				aircraft.AircraftStateFlags.hasIfrClearance = true;
				atcAI.HandleRequest(request);

				return (true, script, request.Aircraft);
			}
			return (false, null, null);
		}

		public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
		{
			// Airport controllers offer the request only for aircraft at their own airport, while
			// centres offer it anywhere.
			if (!atcAI.IsCenter && !atcAI.ReturnIsAircraftAtThisAirport(aircraft))
			{
				return null;
			}

			if (aircraft.AircraftStateFlags.hasIfrClearance)
			{
				return null;
			}

			return new List<PlayerAction>()
					{
						new IfrClearanceRequestAction(aircraft, commonData)
					};
		}
	}
}
