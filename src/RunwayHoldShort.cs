/*
 * Describes one runway hold-short point on a taxi route: the runway and taxi path identifiers, its
 * position and distance along the path, the runway path it guards and the taxi connections leading
 * to it.
 */
using System.Collections.Generic;
using UnityEngine;

public struct RunwayHoldShort
{
    public string RunwayIdentifier      { get; private set; }
    public string TaxiPathIdentifier    { get; private set; }
    public Vector3 HoldShortPos         { get; private set; }
    public float DistAlongPath          { get; private set; }
    public Pathing.RunwayPath RunwayPathTarget { get; private set; }
    public List<Pathing.TaxiPathCalculator.TaxiPointConnection> PathToRunway { get; private set; }

    public RunwayHoldShort(
        string runwayIdentifier,
        string taxiPathIdentifier,
        Vector3 holdShortPosition,
        float distAlongPath,
        List<Pathing.TaxiPathCalculator.TaxiPointConnection> pathToRunway,
        Pathing.RunwayPath runwayPathTarget)
    {
        RunwayIdentifier   = runwayIdentifier;
        TaxiPathIdentifier = taxiPathIdentifier;
        HoldShortPos       = holdShortPosition;
        DistAlongPath      = distAlongPath;
        // Keeps the caller's list reference, so later changes to that list are visible through
        // PathToRunway.
        PathToRunway       = pathToRunway;
        RunwayPathTarget   = runwayPathTarget;
    }
}
