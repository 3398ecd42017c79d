/*
 * Polygonal region built from spherical world coordinates: the constructor converts them once to
 * 3D Cartesian points, then derives a planar polygon, a center and a range from them.
 * FindClosestCenter searches its frequency centers by straight-line Cartesian distance, optionally
 * filtered by frequency.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;


public class Region: IRegion
{
    private readonly List<FrequencyCenter> frequencyCenters = new List<FrequencyCenter>();
    private readonly List<WorldCoordinate> coordinates;
    private readonly Vector2[] polygon;

    public virtual string Name { get; }

    public Vector3 Center { get; }
    public float Range { get; }

    public IReadOnlyList<WorldCoordinate> Coords => coordinates;
    public IReadOnlyList<FrequencyCenter> FrequencyCenters => frequencyCenters;
    /// <summary>
    /// Polygon exposes the array itself, so callers can change its points.
    /// </summary>
    public Vector2[] Polygon => polygon;


    public Region(IEnumerable<WorldCoordinate> coordinates, IEnumerable<FrequencyCenter> centers)
    {
        frequencyCenters.AddRange(centers);
        this.coordinates = new List<WorldCoordinate>(coordinates);

        var carts = CoordinateUtilities.FromSphericalTo3D(coordinates);
        polygon = CoordinateUtilities.GetPlanar(carts).ToArray();
        Center = CoordinateUtilities.GetCenter(carts);
        Range = CoordinateUtilities.GetRange(carts, Center);
    }


    public virtual FrequencyCenter FindClosestCenter(WorldCoordinate coordinate, double frequency)
    {
        IEnumerable<FrequencyCenter> selectedCenters = frequencyCenters;

        // A frequency of 0 or less selects every center; otherwise centers match within
        // Mathf.Approximately.
        if (frequency > 0) selectedCenters = frequencyCenters.Where(c => Mathf.Approximately(c.Frequency, (float)frequency));

        var cartCoord = coordinate.TransformSphericalToCart();
        var minDistance = float.MaxValue;
        // An empty selection returns FirstOrDefault's default, and the strict comparison below
        // keeps the earlier center on a tie.
        var closestCenter = selectedCenters.FirstOrDefault();

        foreach (var center in selectedCenters)
        {
            var centerCartCoords = center.Coords.TransformSphericalToCart();
            var candidateDistance = Vector3.Distance(cartCoord, centerCartCoords);

            if (minDistance > candidateDistance)
            {
                minDistance = candidateDistance;
                closestCenter = center;
            }
        }

        return closestCenter;
    }



    /// <summary>
    /// Added centers join the search, but Center and Range stay as computed from the bounds.
    /// </summary>
    public void AddFrequencyCenter(FrequencyCenter center)
    {
        frequencyCenters.Add(center);
    }
}
