/*
 * Hands an aircraft off when the centre that owns its current position is a different controller.
 * It returns at most one handoff script per evaluation and clears centre radar contact on the
 * handed-off aircraft.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
	[CreateAssetMenu(menuName = "TorriLio/AITasks/Center/Center Handoff")]
	public class CenterHandoff : AITaskBase
	{
		public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
		{
			for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
			{
				bool DropInvaildAircraft(Aircraft sAircraft)
				{
					// The pending-request and microphone checks do not depend on the aircraft, so
					// while either holds, every aircraft is skipped and nothing is handed off.
					return
						!atcAI.ReturnAircraftCanBeHandled(sAircraft) ||
						atcAI.PendingRequests.Count > 0 ||
						atcAI.CommonData.SpeechState.State != Speech.SpeechInputState.MicReady;
				}

				Aircraft aircraft = atcAI.ControlledAircraft[i];
				if (DropInvaildAircraft(aircraft))
				{
					continue;
				}

				WorldCoordinate position = aircraft.WorldPosition.worldCoord;
				// A null result or this same controller means the aircraft stays here.
				ControllerAI nextCenter = atcAI.CommonData.OnReturnCenterByCoord.Invoke(aircraft, position);
				if (nextCenter == null || nextCenter == atcAI)
				{
					continue;
				}

				atcAI.HandoffAircraft(aircraft);
				aircraft.AircraftStateFlags.centerRadarContact = false;

				CenterHandoffScript centerHandoff = new CenterHandoffScript(aircraft, atcAI, isProxy);
				return (true, centerHandoff, aircraft);
			}
			return (false, null, null);
		}

		public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
		{
			return null;
		}
	}
}
