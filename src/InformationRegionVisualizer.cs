/*
 * Draws one region's boundary with a LineRenderer, either on a sphere of the given radius or
 * flattened onto the region's plane, and highlights it when selected. LoadRegion must run first.
 * It sizes the renderer, stores the region and radius, records the width and color that Deselect
 * restores, and shows the spherical outline.
 */
using System.Linq;
using UnityEngine;

public class InformationRegionVisualizer : MonoBehaviour
{

    [SerializeField] private LineRenderer lineRenderer;

    private float radius;
    private IRegion region;
    private float originalWidth;
    private Color originalColor;

    public IRegion Region { get => region;}

    public void LoadRegion(IRegion region, float radius)
    {
        lineRenderer.positionCount = region.Coords.Count;
        name = region.Name;
        this.radius = radius;
        this.region = region;
        // Only the start width and color are recorded; Select and Deselect then write both ends
        // from these values.
        originalWidth = lineRenderer.startWidth;
        originalColor = lineRenderer.startColor;
        ShowSpherical();
    }

    [ContextMenu("ShowPlanar")]
    public void ShowPlanar()
    {
        // Flattens around the mean of the region's own points, in the same way as
        // CoordinateUtilities.GetPlanar.
        var v3s = CoordinateUtilities.ProjectOnPlane(CoordinateUtilities.FromSphericalTo3D(region.Coords, radius));
        lineRenderer.SetPositions(v3s.ToArray());
    }

    [ContextMenu("ShowSpherical")]
    public void ShowSpherical()
    {
        lineRenderer.SetPositions(CoordinateUtilities.FromSphericalTo3D(region.Coords, radius).ToArray());
    }

    public void Select()
    {
        lineRenderer.startColor = Color.yellow;
        lineRenderer.endColor = Color.yellow;
        // A selected outline is four times its original width.
        lineRenderer.startWidth = lineRenderer.endWidth = originalWidth * 4f;
    }

    public void Deselect()
    {
        lineRenderer.startColor = originalColor;
        lineRenderer.endColor = originalColor;
        lineRenderer.startWidth = lineRenderer.endWidth = originalWidth;
    }

    private void OnDrawGizmos()
    {
        // Only AirspaceRegion instances draw station gizmos.
        if (region is AirspaceRegion info)
        {
            if (info.FrequencyCenters.Count > 0)
            {
                foreach (var pos in info.FrequencyCenters.Select(c => c.Coords))
                {
                    var v3pos = TransformUtilities.TransformSphericalToCart(pos, radius);
                    Gizmos.color = Color.white;
                    Gizmos.DrawSphere(v3pos, 0.1f);
                }
            }
            else
            {
                // With no attached stations, this asks for the closest center to a blank
                // coordinate at the region's own frequency and marks its position.
                var pos = TransformUtilities.TransformSphericalToCart(info.FindClosestCenter(new WorldCoordinate(), info.Frequency).Coords, radius);
                Gizmos.color = Color.white;
                Gizmos.DrawSphere(pos, 0.1f);
            }

        }
    }
}
