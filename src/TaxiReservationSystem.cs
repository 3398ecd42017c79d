/*
 * Queues aircraft for taxi in the order they registered their paths and uses that order to decide
 * who waits where paths cross. taxiReservations holds each aircraft's current path and
 * orderedReservations holds its queue position. Both are added to and removed from together, so an
 * aircraft is in one exactly when it is in the other. ReturnNextHoldPoint finds where an aircraft
 * must wait for someone ahead, and the swap methods move an aircraft forward when the paths allow
 * it. lockSwaps records each target swap in both directions so the pair cannot swap back, and
 * releasing an aircraft clears its entries.
 */
using System.Collections.Generic;
using Pathing;
using UnityEngine;

public class TaxiReservationSystem : MonoBehaviour
{
    [SerializeField] private AirportInstance airportInstance;


    /// <summary>
    /// An ordered list of reservations.
    /// </summary>
    private List<Aircraft> orderedReservations = new List<Aircraft>();
    /// <summary>
    /// Holds each aircraft's current path; priority comes from orderedReservations, where a lower
    /// index goes first.
    /// </summary>
    private Dictionary<Aircraft, TaxiReservation> taxiReservations = new Dictionary<Aircraft, TaxiReservation>();

    /// <summary>
    /// Maps an aircraft to another aircraft.
    /// 
    /// Purpose is to force one aircraft immediately after an aircraft.
    /// 
    /// This is mainly a hacky way to provide "aircraft stacking!"
    /// </summary>
    private Dictionary<Aircraft, List<Aircraft>> lockSwaps = new Dictionary<Aircraft, List<Aircraft>>();
    
    private List<TaxiPoint> debugDrawnPoints = new List<TaxiPoint>();
    public class TaxiReservation
    {
        public Aircraft aircraft;
        public List<TaxiPoint> taxiPath = new List<TaxiPoint>();
        
        public TaxiReservation(Aircraft aircraft, List<TaxiPoint> taxiPath)
        {
            this.aircraft = aircraft;
            this.taxiPath = taxiPath;
        }
    }

    public bool HasReservation(Aircraft aircraft)
    {
        return taxiReservations.ContainsKey(aircraft);
    }

    /// <summary>
    /// A repeat registration is ignored and keeps the old path and queue place. A new aircraft
    /// joins the back of the queue.
    /// </summary>
    public void RegisterNewReservation(Aircraft aircraft, List<TaxiPoint> taxiPath)
    {
        if (taxiReservations.ContainsKey(aircraft)) {
            return;
        }

        var reservation = new TaxiReservation(aircraft, taxiPath);
        taxiReservations.Add(aircraft, reservation);
        orderedReservations.Add(aircraft);
    }

    /// <summary>
    /// Removing the aircraft moves everyone behind it one place forward.
    /// </summary>
    public void ReleaseReservation(Aircraft aircraft)
    {
        if (!taxiReservations.ContainsKey(aircraft)) {
            return;
        }

        taxiReservations.Remove(aircraft);
        orderedReservations.Remove(aircraft);

        // Try to clear previous lock swaps so that other aircrafts can re-use them
        TryClearLockSwapsForAircraft(aircraft);
    }
    
    /// <summary>
    /// Replaces the path but keeps the queue position; unknown aircraft are ignored.
    /// </summary>
    public void UpdateReservationPath(Aircraft aircraft, List<TaxiPoint> updatedPath)
    {
        if (!taxiReservations.ContainsKey(aircraft)) {
            return;
        }
        
        taxiReservations[aircraft].taxiPath = updatedPath;
    }

    /// <summary>
    /// Returns the aircraft with the shorter path. It returns null if either aircraft has no
    /// reservation or if both lengths are exactly equal.
    /// </summary>
    public Aircraft ReturnShortestOfTwoReservations(Aircraft a1, Aircraft a2)
    {
        if (!taxiReservations.ContainsKey(a1)) {
            return null;
        }

        if (!taxiReservations.ContainsKey(a2)) {
            return null;
        }
        
        float a1Reservation = ReturnDistanceOfReservation(a1);
        float a2Reservation = ReturnDistanceOfReservation(a2);

        if (a1Reservation == a2Reservation) {
            return null;
        }

        return a1Reservation < a2Reservation ? a1 : a2;
    }

    /// <summary>
    /// Sums the straight-line distances between consecutive points. Example: points at (0,0,0),
    /// (3,4,0) and (3,4,12) give 5 + 12 = 17. A missing reservation or a path of 0 or 1 points
    /// gives 0.
    /// </summary>
    public float ReturnDistanceOfReservation(Aircraft aircraft)
    {
        if (!taxiReservations.ContainsKey(aircraft)) {
            return 0;
        }

        var taxiPath = taxiReservations[aircraft].taxiPath;

        if (taxiPath.Count <= 1) {
            return 0;
        }

        float totalDistance = 0;

        for (int i=1; i<taxiPath.Count; i++)
        {
            var previousTaxiPoint = taxiPath[i - 1];
            var currentTaxiPoint = taxiPath[i];

            float distance = Vector3.Distance(previousTaxiPoint.Position, currentTaxiPoint.Position);
            totalDistance += distance;
        }

        return totalDistance;
    }


    /// <summary>
    /// Acts only when the aircraft is a key. It removes the aircraft's own list and then removes
    /// the aircraft from every other list. Editing the value lists while looping over Keys is
    /// allowed, because the dictionary's keys do not change.
    /// </summary>
    public void TryClearLockSwapsForAircraft(Aircraft aircraft)
    {
        // Check if this aircraft was a swapper aircraft
        if (!lockSwaps.ContainsKey(aircraft)) {
            return;
        }

        lockSwaps.Remove(aircraft);

        // Check for key/value pairs where value contains an aircraft...
        foreach (var myAircraft in lockSwaps.Keys)
        {
            if (lockSwaps[myAircraft].Contains(aircraft)) {
                lockSwaps[myAircraft].Remove(aircraft);
            }
        }
        
    }

    /// <summary>
    /// Finds the earliest point on this aircraft's path that any aircraft ahead in the queue also
    /// uses, and returns that aircraft with the point. Example: with my path P0..P3, where #0 ahead
    /// shares P3 and #1 shares P1, the result is #1 at P1. Ties go to the earlier-queued aircraft,
    /// because only a strictly smaller index replaces the best. With no shared point, or when first
    /// in the queue, the result is null, zero and null.
    /// </summary>
    public (Aircraft, Vector3, TaxiPoint) ReturnNextHoldPoint(Aircraft aircraft)
    {
        if (!taxiReservations.ContainsKey(aircraft)) {
            return (null, Vector3.zero, null);
        }

        int selfIndexInReservation = orderedReservations.IndexOf(aircraft);
        
        // We want to make sure that this aircraft is not the first in the reservation queue - then we want to
        // find the next hold point of the prior reservation...
        if (selfIndexInReservation == 0) {
            return (null, Vector3.zero, null);
        }

        var myTaxiPath = taxiReservations[aircraft].taxiPath;
        int firstCommonPointIndex = int.MaxValue;
        Aircraft affectedAircraft = null;
        Vector3 desiredHoldPointPosition = Vector3.zero;
        TaxiPoint desiredHoldPoint = null;
        
        for (int i=0; i<selfIndexInReservation; i++) {
            var checkAircraft = orderedReservations[i];
            var checkAircraftTaxiPath = taxiReservations[checkAircraft].taxiPath;

            int myTaxiPathIndex = -1;
            
            foreach (var myAircraftTaxiPoint in myTaxiPath) {
                myTaxiPathIndex++;

                if (!checkAircraftTaxiPath.Contains(myAircraftTaxiPoint)) {
                    continue;
                }

                // Points at or past the best index found so far cannot improve on it, so they are
                // skipped.
                if (myTaxiPathIndex >= firstCommonPointIndex) {
                    continue;
                }
                
                // Our paths contain the same point
                affectedAircraft = checkAircraft;
                desiredHoldPointPosition = myAircraftTaxiPoint.Position;
                desiredHoldPoint = myAircraftTaxiPoint;
                firstCommonPointIndex = myTaxiPathIndex;
                
                // Only the first shared point per aircraft ahead matters, because later ones lie
                // further along my path.
                break;
            }
        }
        
        return (affectedAircraft, desiredHoldPointPosition, desiredHoldPoint);
    }

    /// <summary>
    /// Moves myAircraft up to the target's place by adjacent swaps. Example: my index 3 and target
    /// index 1 need two swaps, which leave me at 1 and the target at 2. If a swap fails, the method
    /// returns false with the earlier swaps already applied.
    /// </summary>
    public bool TrySwapReservationWithTargetAircraft(Aircraft myAircraft, Aircraft targetAircraft)
    {
        if (!taxiReservations.ContainsKey(myAircraft)) {
            return false;
        }
        
        // Is aircraft already allowed to takeoff... ?
        if (targetAircraft.AircraftStateFlags.hasTakeoffClearance) {
            return false;
        }

        // Avoid swap loop
        if (lockSwaps.ContainsKey(targetAircraft)) {
            if (lockSwaps[targetAircraft].Contains(myAircraft)) {
                return false;
            }
        }

        int myIndex = orderedReservations.IndexOf(myAircraft);

        // Already at the front of reservation queue...
        if (myIndex == 0) {
            return false;
        }
        
        int targetIndex = orderedReservations.IndexOf(targetAircraft);

        // Target has no reservation, or our aircraft is behind the target aircraft...
        if (targetIndex < 0 || targetIndex > myIndex) {
            return false;
        }

        int indexDiff = myIndex - targetIndex;

        for (int i=0; i<indexDiff; i++) {
            if (!TrySwapReservationWithPrior(myAircraft)) {
                return false;
            }
        }

        // We can't be behind our target aircraft anymore...
        
        if (lockSwaps.ContainsKey(myAircraft)) {
            lockSwaps[myAircraft].Add(targetAircraft);
        } else {
            lockSwaps.Add(myAircraft, new List<Aircraft> { targetAircraft});
        }
        
        if (lockSwaps.ContainsKey(targetAircraft)) {
            lockSwaps[targetAircraft].Add(myAircraft);
        } else {
            lockSwaps.Add(targetAircraft, new List<Aircraft> { myAircraft});
        }

        return true;
    }
    
    /// <summary>
    /// Swaps with the aircraft directly ahead unless that aircraft's first path point is also on my
    /// path. Example: with a prior path [Q, R, S] and my path [T, R], the only common point is R,
    /// not Q, so the swap goes ahead.
    /// </summary>
    public bool TrySwapReservationWithPrior(Aircraft myAircraft)
    {
        if (!taxiReservations.ContainsKey(myAircraft)) {
            return false;
        }

        int myIndex = orderedReservations.IndexOf(myAircraft);

        if (myIndex <= 0) {
            return false;
        }

        var myAircraftTaxiPath = taxiReservations[myAircraft].taxiPath;
        var priorAircraft = orderedReservations[myIndex - 1];
        var priorAircraftTaxiPath = taxiReservations[priorAircraft].taxiPath;

        var commonTaxiPointsWithPrior = new List<TaxiPoint>();
        
        foreach (var taxiPoint in myAircraftTaxiPath) {
            if (!priorAircraftTaxiPath.Contains(taxiPoint)) {
                continue;
            }
            
            commonTaxiPointsWithPrior.Add(taxiPoint);
        }

        var priorAircraftFirstTaxiPoint = priorAircraftTaxiPath[0];
        
        // If there's a common taxi point that is the prior aircraft's first taxi point,
        // we cannot swap with that aircraft, because that means the prior aircraft already has a lock on our path...
        if (commonTaxiPointsWithPrior.Contains(priorAircraftFirstTaxiPoint)) {
            return false;
        }

        orderedReservations[myIndex - 1] = myAircraft;
        orderedReservations[myIndex] = priorAircraft;
        
        EventLogger.Log("A" + myAircraft.AircraftData.AIExternalId + " swapped with A" + priorAircraft.AircraftData.AIExternalId + "!", false);
        return true;
    }


    /// <summary>
    /// Logs each queued aircraft with its queue position, counting from 0.
    /// </summary>
    private void PrintReservationOrder()
    {
        int reservationOrderId = 0;

        foreach (var reservationAircraft in orderedReservations) {
            var aiController = reservationAircraft.AILogicController;
            
            EventLogger.Log($"Reservation #{reservationOrderId}: A{reservationAircraft.AircraftData.AIExternalId}", false);
            reservationOrderId++;
        }
    }
    
}
