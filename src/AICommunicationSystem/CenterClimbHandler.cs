/*
 * Scans the controller's aircraft and returns at most one altitude script per evaluation, for the
 * first aircraft that qualifies, updating that aircraft's state flags as it goes. Descent is
 * staged around the top of descent. ICAO regions get an initial descent call first and the actual
 * descent when the aircraft is near that point, while other regions get the descent at once.
 * Before descent, the flags record whether cruise was reached and can trigger a cruise correction
 * or a climb vector.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
	[CreateAssetMenu(menuName = "TorriLio/AITasks/Center/Center Altitude Handler")]
	public class CenterClimbHandler : AITaskBase
	{
		public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
		{
			for (int i = 0; i < atcAI.ControlledAircraft.Count; i++)
			{
				bool DropInvalidAircraft(Aircraft sAircraft)
				{
					return
						!atcAI.ReturnAircraftCanBeHandled(sAircraft);
				}

				Aircraft aircraft = atcAI.ControlledAircraft[i];
				if (DropInvalidAircraft(aircraft))
				{
					continue;
				}

				bool doNotTransferToCenter = aircraft.FlightPlan.doNotTransferToCenter;
				AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;
				if (!stateFlags.hasFlightPlan || !stateFlags.HasAssignedAlt)
				{
					continue;
				}

				// Centre controllers handle only flights meant for centre that already have centre
				// radar contact, and other controllers handle only flights flagged not to transfer
				// to centre. Aircraft on approach are skipped in either case.
				if (!(stateFlags.centerRadarContact || doNotTransferToCenter) ||
					stateFlags.isOnApproach ||
					(doNotTransferToCenter && atcAI.IsCenter) ||
					!(doNotTransferToCenter || atcAI.IsCenter)
				)
				{
					continue;
				}


				int aircaftAlt = (int)aircraft.AircraftData.Altitude;
				int assignedAlt = stateFlags.assignedAltitude;
				// int.Parse throws if the plan's cruise level is not plain integer text.
				int cruiseAlt = int.Parse(aircraft.FlightPlan.planCruiseLevelFeet);
				WorldPosition tod = aircraft.TopOfDescent;

				if (tod != null && !stateFlags.waitingCallReadyDescent)
				{
					bool tracon = atcAI.Region == Phraseology.ICAO;
					float todDistance = aircraft.ReturnTodDistance(atcAI.Region);
					float distanceToTod = TransformUtilities.WorldCoordDistanceMilesFloat(tod.worldCoord, aircraft.ReturnAircraftPointAlongPath());
					// Before cruise is reached the descent window is a fixed 5 miles, and
					// afterwards it is the region's distance. For example, with a region distance
					// of 20, an aircraft at cruise gets its descent 20 miles before the top of
					// descent.
					float distanceReached = stateFlags.hasReachedCruise ? todDistance : 5;
					if (distanceToTod < distanceReached)
					{
						if (tracon)
						{
							InitialDescentInstructionScript approachInitialDescent = new InitialDescentInstructionScript(aircraft, atcAI, isProxy);
							stateFlags.waitingCallReadyDescent = true;
							return (true, approachInitialDescent, aircraft);
						}
						DescentInstructionScript centerDescent = new DescentInstructionScript(aircraft, atcAI, isProxy, false);
						stateFlags.waitingCallReadyDescent = true;
						stateFlags.hasDescentInstruction = true;
						return (true, centerDescent, aircraft);
					}
				}

				// Second stage of the ICAO path: after the initial descent call, the descent
				// itself is issued once the aircraft's actual position is within 5 miles of the
				// top of descent.
				if (tod != null &&
					stateFlags.waitingCallReadyDescent &&
					!stateFlags.hasDescentInstruction &&
					TransformUtilities.WorldCoordDistanceMilesFloat(tod.worldCoord, aircraft.WorldPosition.worldCoord) < 5
				)
				{
					DescentInstructionScript centerDescent = new DescentInstructionScript(aircraft, atcAI, isProxy, false);
					stateFlags.hasDescentInstruction = true;
					return (true, centerDescent, aircraft);
				}

				if (!stateFlags.hasDescentInstruction && !stateFlags.waitingCallReadyDescent)
				{
					// In this branch hasReachedCruise acts as a latch. It is set on the first pass
					// within 800 ft of cruise, and it is cleared when a later pass finds the
					// aircraft more than 1000 ft off cruise, which issues a single correction.
					if (AltitudeUtilities.ReturnAboveAltitude(assignedAlt, cruiseAlt, 1000))
					{
						if (!stateFlags.hasReachedCruise && AltitudeUtilities.ReturnWithinAltitude(aircaftAlt, cruiseAlt, 800))
						{
							stateFlags.hasReachedCruise = true;
						}
						else if (stateFlags.hasReachedCruise && !AltitudeUtilities.ReturnWithinAltitude(aircaftAlt, cruiseAlt, 1000))
						{
							CruiseAltitudeCorrectScript cruiseAltitudeCorrect = new CruiseAltitudeCorrectScript(aircraft, atcAI, isProxy);
							stateFlags.hasReachedCruise = false;
							return (true, cruiseAltitudeCorrect, aircraft);
						}
					}
					else if (AltitudeUtilities.ReturnAboveAltitude(aircaftAlt, assignedAlt, 3000))
					{
						// The assigned altitude is moved to cruise before the vector script is
						// built, and the current vector instruction is saved as the last one.
						stateFlags.assignedAltitude = cruiseAlt;
						VectorInstructionScript vectorInstruction = new VectorInstructionScript(aircraft, atcAI, isProxy, false, true, true);
						stateFlags.lastVectorInstruction.CopyInstruction(stateFlags.currentVectorInstruction);
						return (true, vectorInstruction, aircraft);
					}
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
