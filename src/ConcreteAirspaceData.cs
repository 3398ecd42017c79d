/*
 * Holds a list of regions and finds the one that contains a world coordinate. Candidates are the
 * regions whose center lies within their range of the point's Cartesian position, tried nearest
 * first with a 2D point-in-polygon test on each region's plane. If no polygon contains the point,
 * the nearest candidate is returned, or null when none is in range.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;


public class ConcreteAirspaceData
{
    private List<IRegion> regions = new List<IRegion>();

    public ConcreteAirspaceData(IEnumerable<IRegion> regions)
    {
        this.regions.AddRange(regions);
    }

    public IRegion GetRegion(WorldCoordinate coordinate)
    {
        if (regions.Count == 0)
        {
            return null;
        }
        Vector3 point = TransformUtilities.TransformSphericalToCart(coordinate, TransformUtilities.worldScale);
        // The query is lazy, so FirstOrDefault below filters and sorts it again.
        var regionsIncludingPoint = regions.Where(region => Vector3.Distance(region.Center, point) < region.Range).OrderBy(region=>Vector3.Distance(region.Center, point));
        foreach (var region in regionsIncludingPoint)
        {
            Vector2[] poly = region.Polygon;
            // The point is flattened into the same frame as the candidate region's center before
            // the polygon test.
            if (PointInPolygon.Check(CoordinateUtilities.ProjectIn2D(point, region.Center), poly))
            {
                return region;
            }
        }
        EventLogger.Log($"Could not find matching region for {coordinate.latitude}, {coordinate.longitude} - returning closest one", false);
        // This is null when no region's range covers the point.
        return regionsIncludingPoint.FirstOrDefault();
    }

    public FrequencyCenter GetFrequencyCenter(WorldCoordinate coordinate, double frequency=0d)
    {
        IRegion region = GetRegion(coordinate);
        // An empty center when GetRegion returns null.
        return region?.FindClosestCenter(coordinate, frequency) ?? default;
    }
    
}
