using System.Collections.Generic;
using System.Linq;
using Pathing;
using UnityEngine;

/// <summary>
/// Keeps the player's taxi route reserved at the current player airport, rerouting when off path
/// and holding for conflicting traffic.
/// </summary>
public class PlayerTaxiReservationManager : MonoBehaviour
{
	[SerializeField]
	private PlayerAircraft aircraft;

	[SerializeField]
	private CommonData commonData;

	private TaxiReservationSystem reservationSystem;

	private Airport currentAirport;

	private bool hasReservation;

	private bool triedSwapReservations;

	private Aircraft lastReservationSwapAircraftTarget;

	private const float dutyCycle = 0.5f;

	private float updateTimeStart;

	/// <summary>
	/// Cached closest airport; cleared when airborne or when the departure runway is unknown, so it
	/// is looked up again.
	/// </summary>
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
		// Once airborne, the reservation is released and the airport forgotten.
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
			// Parked releases the reservation but carries on this tick; the next tick returns
			// early since taxi instructions are cleared.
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
			// The first tick with a path only registers the reservation; tracking starts on the
			// next tick.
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
			bool flag = true;
			Vector3 vector = Vector3.zero;
			Vector3 vector2 = Vector3.zero;
			if (taxiPointPath.Count > 1)
			{
				Vector3 position = taxiPointPath[0].Position;
				vector = taxiPointPath[1].Position;
				// Projects the aircraft onto the first path segment to measure how far off route
				// it is.
				vector2 = TransformUtilities.PointAlongPath(position, vector, aircraft.WorldPosition.Position);
			}
			else if (taxiPointPath.Count == 1)
			{
				vector = taxiPointPath[0].Position;
				vector2 = vector;
			}
			else
			{
				flag = false;
			}
			// More than 10 units off path triggers release and a fresh taxi readback to the gate
			// or departure runway.
			if (!flag || Vector3.Distance(vector2, aircraft.WorldPosition.Position) > 10f)
			{
				reservationSystem.ReleaseReservation(aircraft);
				AirportPathing pathing = CurrentAirport.airportInstance.Pathing;
				string text = string.Empty;
				Vector3 position2 = aircraft.transform.position;
				Vector3 targeTaxiPointPosition;
				TaxiDirection direction;
				if (aircraftStateFlags.hasDescentInstruction)
				{
					// Incoming taxi waits for a gate before rerouting.
					if (!aircraftStateFlags.gateAssignmentComplete)
					{
						return;
					}
					targeTaxiPointPosition = aircraftStateFlags.assignedGate.Position;
					direction = TaxiDirection.Incoming;
				}
				else
				{
					text = aircraft.FlightPlan.planDepartRunway;
					if (!CurrentAirport.runwaysById.ContainsKey(text))
					{
						currentAirport = null;
					}
					targeTaxiPointPosition = CurrentAirport.airportInstance.Pathing.ReturnRunwayPathById(text).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(text, position2);
					direction = TaxiDirection.Outgoing;
				}
				TaxiReadback taxiReadback2 = pathing.PathCalculator.ReturnTaxiReadback(position2, targeTaxiPointPosition, text, aircraft.RunwayIdCrossingsIssued.ToList(), direction, aircraft.transform.forward, true, false, false, true, TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
				hasReservation = false;
				aircraft.SetTaxiReadback(taxiReadback2, true);
				return;
			}
			float num = Vector3.Distance(aircraft.WorldPosition.Position, vector);
			// Within 5 units of the next point, that point is consumed and the reservation
			// shortened.
			if (flag && num < 5f)
			{
				ClearSwapValues();
				taxiPointPath.RemoveAt(0);
				reservationSystem.UpdateReservationPath(aircraft, taxiPointPath.ToList());
				aircraft.SetTaxiReadback(taxiReadback, true);
			}
			var (aircraft2, vector3, taxiPoint) = reservationSystem.ReturnNextHoldPoint(aircraft);
			if (taxiPoint != null && aircraft2 != null)
			{
				if (lastReservationSwapAircraftTarget != aircraft2)
				{
					ClearSwapValues();
				}
				// Within 5 units of a hold point, one swap is tried per target aircraft; a
				// different target resets the attempt.
				if (Vector3.Distance(aircraft.transform.position, vector3) < 5f)
				{
					bool flag2 = false;
					if (!triedSwapReservations)
					{
						flag2 = reservationSystem.TrySwapReservationWithTargetAircraft(aircraft, aircraft2);
						triedSwapReservations = true;
						lastReservationSwapAircraftTarget = aircraft2;
					}
					if (!flag2)
					{
						Vector3 lhs = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
						Vector3 vector4 = PositionUtilities.ReturnVectorFromHeading(aircraft2.AircraftData.HeadingTrue);
						// Holds only when headings differ by more than 60 degrees (dot below 0.5).
						if (Vector3.Dot(lhs, vector4) < 0.5f)
						{
							aircraftStateFlags.isWaitingForTaxiAircraft = true;
							aircraftStateFlags.holdingForTaxiAircraft = aircraft2;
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
		// OnTick runs at most every 0.5 seconds.
		if (!(Time.time - updateTimeStart < 0.5f))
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
