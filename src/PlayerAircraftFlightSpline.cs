/*
 * Keeps a flight spline for the player aircraft: every frame it projects the aircraft's position
 * onto the spline, and every updateInterval seconds it decides whether the spline should be in the
 * shared spline database. Without takeoff clearance the spline is removed; with clearance it is
 * rebuilt when stale or too far away, otherwise re-added if not yet registered.
 */
using UnityEngine;

public class PlayerAircraftFlightSpline : MonoBehaviour, IAircraftFlightSpline
{
    [SerializeField]
    private PlayerAircraft playerAircraft;
    
    [SerializeField]
    private float updateInterval;

    [SerializeField] 
    private bool showPlayerSplinePosition;

    private readonly FlightSpline flightSpline = new FlightSpline();
    
    private Vector3 playerSplinePos = Vector3.zero;
    
    private float updateTimer;

    private float distToSplinePoint;

    private bool splineRegistered;

    public FlightSpline FlightSpline
    {
        get
        {
            return flightSpline;
        }
    }
    
    private void Update()
    {
        if (!flightSpline.IsEmpty)
        {
            // Also records the distance to the nearest spline point, which the rebuild check below
            // uses.
            playerSplinePos = flightSpline.SetSplineTFromPosition(playerAircraft.transform.position, out distToSplinePoint);
        }
        
        updateTimer -= Time.deltaTime;
        
        if (updateTimer < 0)
        {
            updateTimer = updateInterval;

            // The spline's points are kept after removal, so the per-frame projection continues on
            // the old path.
            if (!playerAircraft.AircraftStateFlags.hasTakeoffClearance)
            {
                if (!flightSpline.IsEmpty)
                {
                    FlightSplineDB.main.RemoveSpline(flightSpline);
                    splineRegistered = false;
                }
            }
            else
            {
                // A distance over 200 from the nearest spline point, or a stale path, triggers a
                // full rebuild as an outgoing path.
                if (distToSplinePoint > 200 || FlightSplineGenerator.IsPathStale(flightSpline, playerAircraft))
                {
                    EventLogger.Log("Rebuilding Player Spline");
                    if (!flightSpline.IsEmpty)
                    {
                        FlightSplineDB.main.RemoveSpline(flightSpline);
                    }
                    
                    flightSpline.Initialize(FlightSplineGenerator.GenerateFlightSpline(
                        playerAircraft, 
                        Pathing.TaxiDirection.Outgoing));
                    FlightSplineDB.main.AddSpline(flightSpline);
                    splineRegistered = true;
                }
                else if (!flightSpline.IsEmpty && !splineRegistered)
                {
                    FlightSplineDB.main.AddSpline(flightSpline);
                    splineRegistered = true;
                }
            }
        }
    }
}
