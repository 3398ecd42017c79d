/*
 * Establishes centre radar contact for announced aircraft that have not been handed off, one
 * aircraft per evaluation. It first makes sure the transponder shows the assigned squawk, then
 * acknowledges a go-around, and then issues the with-you call and registers a GenericWithYou
 * request.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
	[CreateAssetMenu(menuName = "TorriLio/AITasks/Center/Center Radar Contact")]
	public class CenterRadarContact : AITaskBase
	{
		public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
		{
			for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
			{
				bool DropInvalidCenterRequest(Aircraft sAircraft)
				{
					return
						!atcAI.ReturnAircraftAnnounced(sAircraft) ||
						atcAI.ReturnAircraftHandedOff(sAircraft);
				}

				Aircraft aircraft = atcAI.ControlledAircraft[i];
				if (DropInvalidCenterRequest(aircraft))
				{
					continue;
				}
				bool doNotTransferToCenter = aircraft.FlightPlan.doNotTransferToCenter;
				AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
				// Aircraft already in radar contact are skipped unless they are going around,
				// which reopens them for the go-around acknowledgement.
				if (stateFlags.centerRadarContact && !stateFlags.isGoingAround)
				{
					continue;
				}

				// Same ownership rule as the climb handler: centre takes flights that transfer to
				// centre, and other controllers take those flagged not to.
				if (
					(doNotTransferToCenter && atcAI.IsCenter) ||
					!(doNotTransferToCenter || atcAI.IsCenter)
				)
				{
					continue;
				}

				string assignedSquawk = aircraft.AircraftStateFlags.assignedSquawk;
				string flightPlanSquawk = aircraft.FlightPlan.squawkCode;

				// assignedSquawk was read above, before the overwrite below. A missing or
				// mismatched code triggers one squawk assignment, and squawkReminder then keeps
				// the aircraft skipped until its transponder matches.
				if (!aircraft.AircraftStateFlags.HasAssignedSquawk ||
					aircraft.AircraftData.TransponderValue != assignedSquawk)
				{
					if (!aircraft.AircraftStateFlags.squawkReminder)
					{
						aircraft.AircraftStateFlags.assignedSquawk = flightPlanSquawk;
						aircraft.AircraftStateFlags.squawkReminder = true;
						AssignSquawkCodeScript assignSquawkCodeScript = new AssignSquawkCodeScript(aircraft, atcAI, isProxy);
						return (true, assignSquawkCodeScript, aircraft);
					}
					continue;
				}

				if (stateFlags.isGoingAround &&
					!stateFlags.centerAcknowledgeGoAround &&
					!stateFlags.isGoingAroundFromVisual)
				{
					TraconGoAroundWithYouScript goAroundWithYouScript = new TraconGoAroundWithYouScript(aircraft, atcAI, isProxy);
					stateFlags.centerAcknowledgeGoAround = true;
					return (true, goAroundWithYouScript, aircraft);
				}

				// Flights flagged not to transfer never get the with-you call here, and setting
				// centerRadarContact stops this branch from repeating.
				if (!doNotTransferToCenter && !stateFlags.centerRadarContact)
				{
					CenterWithYouScript centerWithCenterScript = new CenterWithYouScript(aircraft, atcAI, isProxy);
					GenericWithYou genericWithYouRequestCenter = new GenericWithYou(aircraft);

					atcAI.SetCurrentRequest(genericWithYouRequestCenter);

					stateFlags.centerRadarContact = true;

					return (true, centerWithCenterScript, aircraft);
				}
			}
			return (false, null, null);
		}

		public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
		{

			return null;
		}

	}
}
