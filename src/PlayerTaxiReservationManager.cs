/*
 * Keeps the player's taxi reservation at the nearest player airport in step with the taxi path,
 * checking twice a second. On the ground with taxi instructions, it registers the readback path,
 * drops points as they are reached, recomputes a path when the aircraft strays, and flags a wait
 * when another aircraft holds the way ahead. Leaving the ground releases the reservation and
 * clears the cached airport.
 */
using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;

public class PlayerTaxiReservationManager : MonoBehaviour
{
	[SerializeField]
	private PlayerAircraft aircraft;

	[SerializeField]
	private CommonData commonData;

	private TaxiReservationSystem reservationSystem;

	/// <summary>
	/// Cached by CurrentAirport; setting it to null forces a new nearest-airport lookup on the next
	/// read.
	/// </summary>
	private Airport currentAirport;

	private bool hasReservation;

	private bool triedSwapReservations;

	private Aircraft lastReservationSwapAircraftTarget;

	/// <summary>
	/// Seconds between ticks.
	/// </summary>
	private const float dutyCycle = 0.5f;

	private float updateTimeStart;

	public Airport CurrentAirport
	{
		get
		{
			if (currentAirport == null)
			{
				currentAirport = aircraft.ReturnClosestAirport();
			}
			return currentAirport;
		}
	}

	private void OnTick()
	{
		if (!commonData.IsFlightplanDownloaded.Value)
		{
			return;
		}
		AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;
		bool isOnGround = aircraft.AircraftData.IsOnGround;
		if (!isOnGround)
		{
			currentAirport = null;
			hasReservation = false;
			if ((bool)reservationSystem)
			{
				reservationSystem.ReleaseReservation(aircraft);
				reservationSystem = null;
			}
		}
		else
		{
			if (CurrentAirport == null || !CurrentAirport.isPlayerAirport)
			{
				return;
			}
			if (aircraftStateFlags.hasTaxiInstructions && isOnGround && !reservationSystem)
			{
				reservationSystem = CurrentAirport.airportInstance.ReservationSystem;
			}
			if (!aircraftStateFlags.hasTaxiInstructions || !isOnGround || !reservationSystem)
			{
				return;
			}
			// Parking clears the taxi instruction flag and releases the reservation, but this tick
			// carries on; the next tick stops at the taxi-instruction check.
			if (aircraft.AircraftData.IsParked)
			{
				EventLogger.Log("Release Player Taxi Reservation - is parked");
				aircraftStateFlags.hasTaxiInstructions = false;
				reservationSystem.ReleaseReservation(aircraft);
			}
			TaxiReadback taxiReadback = aircraft.TaxiReadback;
			if (taxiReadback == null)
			{
				EventLogger.Log("Release Player Taxi Reservation - no readback");
				reservationSystem.ReleaseReservation(aircraft);
				hasReservation = false;
				return;
			}
			List<TaxiPoint> taxiPointPath = taxiReadback.taxiPointPath;
			if (taxiPointPath == null || taxiPointPath.Count == 0)
			{
				EventLogger.Log("Release Player Taxi Reservation - no path");
				reservationSystem.ReleaseReservation(aircraft);
				hasReservation = false;
				return;
			}
			// The first tick that has a path only registers a copy of it, and tracking starts on
			// the next tick.
			if (!hasReservation)
			{
				if (taxiPointPath.Count == 0)
				{
					return;
				}
				reservationSystem.RegisterNewReservation(aircraft, taxiReadback.taxiPointPath.ToList());
				hasReservation = true;
				return;
			}
			bool hasPathPoint = true;
			Vector3 nextPointPosition = Vector3.zero;
			Vector3 closestPathPosition = Vector3.zero;
			// Distance from the path is measured to the closest point on the first path segment;
			// with one point left, that point is used.
			if (taxiPointPath.Count > 1)
			{
				Vector3 segmentStart = taxiPointPath[0].Position;
				nextPointPosition = taxiPointPath[1].Position;
				closestPathPosition = TransformUtilities.PointAlongPath(segmentStart, nextPointPosition, aircraft.WorldPosition.Position);
			}
			else if (taxiPointPath.Count == 1)
			{
				nextPointPosition = taxiPointPath[0].Position;
				closestPathPosition = nextPointPosition;
			}
			else
			{
				hasPathPoint = false;
			}
			// Straying more than 10 units drops the reservation and builds a new readback: to the
			// assigned gate once a descent instruction exists, otherwise to the departure runway.
			// Resetting hasReservation makes the next tick register the new path.
			if (!hasPathPoint || Vector3.Distance(closestPathPosition, aircraft.WorldPosition.Position) > 10f)
			{
				reservationSystem.ReleaseReservation(aircraft);
				AirportPathing pathing = CurrentAirport.airportInstance.Pathing;
				string runwayId = string.Empty;
				Vector3 aircraftPosition = aircraft.transform.position;
				Vector3 targeTaxiPointPosition;
				TaxiDirection direction;
				if (aircraftStateFlags.hasDescentInstruction)
				{
					// Inbound rerouting waits for gate assignment to finish, with the reservation
					// already released.
					if (!aircraftStateFlags.gateAssignmentComplete)
					{
						return;
					}
					targeTaxiPointPosition = aircraftStateFlags.assignedGate.Position;
					direction = TaxiDirection.Incoming;
				}
				else
				{
					runwayId = aircraft.FlightPlan.planDepartRunway;
					// An unknown runway id clears the cached airport, so CurrentAirport looks up
					// the nearest airport again.
					if (!CurrentAirport.runwaysById.ContainsKey(runwayId))
					{
						currentAirport = null;
					}
					targeTaxiPointPosition = CurrentAirport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, aircraftPosition);
					direction = TaxiDirection.Outgoing;
				}
				TaxiReadback newTaxiReadback = pathing.PathCalculator.ReturnTaxiReadback(aircraftPosition, targeTaxiPointPosition, runwayId, aircraft.RunwayIdCrossingsIssued.ToList(), direction, aircraft.transform.forward, true, false, false, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
				hasReservation = false;
				aircraft.SetTaxiReadback(newTaxiReadback, true);
				return;
			}
			float distanceToNextPoint = Vector3.Distance(aircraft.WorldPosition.Position, nextPointPosition);
			// Within 5 units, the next point is removed and the shortened path goes to the
			// reservation system and back to the aircraft.
			if (hasPathPoint && distanceToNextPoint < 5f)
			{
				ClearSwapValues();
				taxiPointPath.RemoveAt(0);
				reservationSystem.UpdateReservationPath(aircraft, taxiPointPath.ToList());
				aircraft.SetTaxiReadback(taxiReadback, true);
			}
			var (holdAircraft, holdPosition, taxiPoint) = reservationSystem.ReturnNextHoldPoint(aircraft);
			if (taxiPoint != null && holdAircraft != null)
			{
				// A different holding aircraft resets the swap state, so a swap is tried again
				// with it.
				if (lastReservationSwapAircraftTarget != holdAircraft)
				{
					ClearSwapValues();
				}
				if (Vector3.Distance(aircraft.transform.position, holdPosition) < 5f)
				{
					bool swapSucceeded = false;
					// A swap is tried only once per holding aircraft; later ticks go straight to
					// the heading check.
					if (!triedSwapReservations)
					{
						swapSucceeded = reservationSystem.TrySwapReservationWithTargetAircraft(aircraft, holdAircraft);
						triedSwapReservations = true;
						lastReservationSwapAircraftTarget = holdAircraft;
					}
					if (!swapSucceeded)
					{
						Vector3 ownHeadingDir = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
						Vector3 holdAircraftHeadingDir = PositionUtilities.ReturnVectorFromHeading(holdAircraft.AircraftData.HeadingTrue);
						// A dot product under 0.5 means headings more than 60 degrees apart, such
						// as head-on traffic, and only then is the player flagged to wait.
						if (Vector3.Dot(ownHeadingDir, holdAircraftHeadingDir) < 0.5f)
						{
							aircraftStateFlags.isWaitingForTaxiAircraft = true;
							aircraftStateFlags.holdingForTaxiAircraft = holdAircraft;
						}
					}
				}
			}
			else
			{
				ClearSwapValues();
				aircraftStateFlags.isWaitingForTaxiAircraft = false;
				aircraftStateFlags.holdingForTaxiAircraft = null;
			}
		}
	}

	private void ClearSwapValues()
	{
		lastReservationSwapAircraftTarget = null;
		triedSwapReservations = false;
		if ((bool)reservationSystem)
		{
			reservationSystem.TryClearLockSwapsForAircraft(aircraft);
		}
	}

	private void Update()
	{
		// Runs OnTick once at least dutyCycle seconds have passed since the last tick, for example
		// at Time.time 10.0 and then 10.5.
		if (!(Time.time - updateTimeStart < dutyCycle))
		{
			updateTimeStart = Time.time;
			OnTick();
		}
	}

	private void Start()
	{
		updateTimeStart = Time.time;
	}
}
