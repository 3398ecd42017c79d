/*
 * Keeps circular taxi blockers that aircraft place on the airport surface and answers whether a
 * position falls inside one owned by another aircraft. Each blocker sits in a flat list, which
 * collision queries scan, and in a per-aircraft list, which lets queries skip an aircraft's own
 * blockers and lets ClearTaxiBlockers drop them. Blockers locked to the player follow the player
 * aircraft, refreshed every updateDutyCycleSeconds, and are removed once the player is no longer
 * at the airport.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

public class AirportTaxiManager : MonoBehaviour
{
    // ── Inner type ────────────────────────────────────────────────────────────

    public class TaxiBlocker
    {
        public Aircraft      blockingAircraft;
        public WorldPosition blockerPos;
        public float         blockerRadius;
        public bool          lockBlockerToPlayer;

        public TaxiBlocker(Aircraft blockingAircraft, WorldPosition blockerPos, bool lockBlockerToPlayer, float blockerRadius)
        {
            this.blockingAircraft      = blockingAircraft;
            this.blockerPos            = blockerPos;
            this.blockerRadius         = blockerRadius;
            this.lockBlockerToPlayer   = lockBlockerToPlayer;
        }

        /// <summary>
        /// Strict comparison: with radius 5, a point 4.9 away is blocked and one exactly 5 away is
        /// not.
        /// </summary>
        public bool ReturnPositionBlocked(Vector3 queryPos)
        {
            return Vector3.Distance(queryPos, blockerPos.Position) < blockerRadius;
        }
    }

    [SerializeField] private bool            drawTaxiBlockers       = true;
    [SerializeField] private AirportInstance airportInstance;
    [SerializeField] private CommonData      commonData;
    [SerializeField] private float           updateDutyCycleSeconds = 1f;

    private List<TaxiBlocker>    taxiBlockers   = new List<TaxiBlocker>();
    private Dictionary<Aircraft, List<TaxiBlocker>> blockersByAircraft = new Dictionary<Aircraft, List<TaxiBlocker>>();

    private float updateCycleStartTime;

    // ── Public API ────────────────────────────────────────────────────────────

    public ReadOnlyCollection<TaxiBlocker> TaxiBlockers =>
        new ReadOnlyCollection<TaxiBlocker>(taxiBlockers);

    public void AddTaxiBlocker(Aircraft blockingAircraft, Vector3 blockerPos, bool lockToPlayer, float blockerRadius = 5f)
    {
        // Wraps the Vector3 in a WorldPosition built with the player data, then hands off to the
        // WorldPosition overload.
        WorldPosition worldPos = new WorldPosition(blockerPos, commonData.PlayerData);
        AddTaxiBlocker(blockingAircraft, worldPos, lockToPlayer, blockerRadius);
    }

    public void AddTaxiBlocker(Aircraft blockingAircraft, WorldPosition blockerPos, bool lockToPlayer, float blockerRadius = 5f)
    {
        TaxiBlocker tb = new TaxiBlocker(blockingAircraft, blockerPos, lockToPlayer, blockerRadius);
        taxiBlockers.Add(tb);

        // Registers the blocker under its owner so DetectCollision can skip it for that aircraft.
        if (blockersByAircraft.ContainsKey(blockingAircraft))
            blockersByAircraft[blockingAircraft].Add(tb);
        else
            blockersByAircraft.Add(blockingAircraft, new List<TaxiBlocker> { tb });
    }

    /// <summary>Returns (true, blocker) if <paramref name="queryPos"/> is inside the radius of any blocker not owned by <paramref name="aircraft"/>.</summary>
    public (bool, TaxiBlocker) DetectCollision(Aircraft aircraft, Vector3 queryPos)
    {
        // Scans in insertion order and returns the first hit, so among overlapping blockers the
        // earliest added wins.
        foreach (TaxiBlocker blocker in taxiBlockers)
        {
            if (blockersByAircraft.ContainsKey(aircraft) && blockersByAircraft[aircraft].Contains(blocker))
                continue;

            if (blocker.ReturnPositionBlocked(queryPos))
                return (true, blocker);
        }
        return (false, null);
    }

    public bool DetectCollisionSingleBlocker(Vector3 queryPos, TaxiBlocker queryBlocker)
    {
        // A blocker already removed reports no collision, so a caller holding an old reference is
        // no longer stopped by it.
        if (!taxiBlockers.Contains(queryBlocker)) return false;
        return queryBlocker.ReturnPositionBlocked(queryPos);
    }

    public bool ReturnBlockerExists(TaxiBlocker queryBlocker) => taxiBlockers.Contains(queryBlocker);

    public void ClearTaxiBlockers(Aircraft targetAircraft)
    {
        if (!blockersByAircraft.ContainsKey(targetAircraft)) return;

        // Blockers locked to the player stay in the flat list; only the owner mapping is dropped,
        // so afterwards they also block their former owner until Update removes them.
        foreach (TaxiBlocker tb in blockersByAircraft[targetAircraft])
            if (!tb.lockBlockerToPlayer)
                taxiBlockers.Remove(tb);

        blockersByAircraft.Remove(targetAircraft);
    }

    // ── Unity lifecycle ───────────────────────────────────────────────────────

    private void Start()
    {
        updateCycleStartTime = Time.time;
    }

    private void Update()
    {
        if (Time.time - updateCycleStartTime < updateDutyCycleSeconds) return;
        updateCycleStartTime = Time.time;

        // Iterates backwards because entries are removed inside the loop.
        for (int i = taxiBlockers.Count - 1; i >= 0; i--)
        {
            TaxiBlocker tb = taxiBlockers[i];
            if (!tb.lockBlockerToPlayer) continue;

            if (!airportInstance.PlayerAtAirport)
            {
                taxiBlockers.Remove(tb);
                continue;
            }

            // Moves the blocker to the player aircraft's current WorldPosition.
            tb.blockerPos = airportInstance.PlayerAircraftRef.WorldPosition;
        }
    }
}
