/*
 * A scene component for inspecting region data. It builds both region sets, attaches each station
 * to the boundary region found for it, spawns one line visualizer per region, and highlights the
 * regions found for a test coordinate. DrawMap runs at Start and from the context menu. CheckPoint
 * runs from the context menu and on every inspector change, and does nothing until DrawMap has
 * built the data. Gizmos mark the test point, its projection for the selected boundary region, and
 * a line to that region's closest station.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public class InformationRegionExperiment : MonoBehaviour
{
    [SerializeField] private double frequency;
    [SerializeField] private float radius;
    [SerializeField] private InformationRegionVisualizer infoVizPrefab;
    [SerializeField] private InformationRegionVisualizer airVizPrefab;
    [SerializeField] private InformationRegion.RegionType[] types;
    [SerializeField] private WorldCoordinate testPoint;

    /// <summary>
    /// These lists map a found region back to its visualizer and are emptied on each redraw.
    /// </summary>
    private readonly List<InformationRegionVisualizer> infoViz = new List<InformationRegionVisualizer>();
    private readonly List<InformationRegionVisualizer> airViz = new List<InformationRegionVisualizer>();
    private InformationRegionVisualizer selectedInfoViz;
    private InformationRegionVisualizer selectedAirViz;
    private ConcreteAirspaceData airspaceRegions;
    private ConcreteAirspaceData infoRegions;

    void Start()
    {
        DrawMap();
    }

    [ContextMenu("DrawMap")]
    private void DrawMap()
    {
        Clear();
        var centers = FrequencyCenterExtractor.GetFrequencyCenters();
        var regions = AirspaceRegionExtractor.GetAllRegions();

        airspaceRegions = new ConcreteAirspaceData(regions);

        foreach (FrequencyCenter frequencyCenter in centers)
        {
            // GetRegion falls back to the nearest in-range region, so a station outside every
            // polygon can still be attached. A station outside every range stays unattached.
            AirspaceRegion region = (AirspaceRegion)airspaceRegions.GetRegion(frequencyCenter.Coords);
            if (region != null)
            {
                region.AddFrequencyCenter(frequencyCenter);
            }
        }

        foreach (AirspaceRegion region in regions)
        {
            InformationRegionVisualizer viz = Instantiate(airVizPrefab, transform);
            viz.LoadRegion(region, radius);
            airViz.Add(viz);
        }

        // Unlike AirspaceData, this takes the region types from the inspector and reuses the
        // station list already loaded.
        var infoRegion = InformationRegionExtractor.GetAllRegions(types, centers);

        infoRegions = new ConcreteAirspaceData(infoRegion);

        foreach (InformationRegion region in infoRegion)
        {
            InformationRegionVisualizer viz = Instantiate(infoVizPrefab, transform);
            viz.LoadRegion(region, radius);
            infoViz.Add(viz);
        }
    }

    [ContextMenu("CheckPoint")]
    private void CheckPoint()
    {
        CheckPoint(infoRegions, infoViz, ref selectedInfoViz);
        CheckPoint(airspaceRegions, airViz, ref selectedAirViz);
    }

    private void CheckPoint(ConcreteAirspaceData data, List<InformationRegionVisualizer> list, ref InformationRegionVisualizer selected)
    {
        if (data == null)
        {
            return;
        }
        // A test point of 0,0 is treated as unset.
        if (testPoint.latitude == 0d && testPoint.longitude == 0d)
        {

            return;
        }
        IRegion region = data.GetRegion(testPoint);
        if (region != null)
        {
            // The visualizer is found by reference, because both it and the data set were built
            // from the same region objects.
            var viz = list.Find((InformationRegionVisualizer v) => v.Region == region);
            // Unity's bool conversion is false for a destroyed object, so a selection destroyed by
            // Clear is skipped here.
            if (selected)
            {
                selected.Deselect();
            }
            selected = viz;
            selected.Select();
        }
    }

    /// <summary>
    /// In the editor this reruns the selection whenever an inspector value such as testPoint
    /// changes.
    /// </summary>
    private void OnValidate()
    {
        CheckPoint();
    }

    private void Clear()
    {
        // Both information-region and control-centre visualizers are destroyed before a redraw.
        foreach (InformationRegionVisualizer viz in infoViz)
        {
            // Destroy takes effect at the end of the frame, but the lists are cleared at once so
            // stale entries are never matched.
            Destroy(viz.gameObject);
        }
        infoViz.Clear();
        foreach (InformationRegionVisualizer viz in airViz)
        {
            Destroy(viz.gameObject);
        }
        airViz.Clear();
    }

    private void OnDrawGizmos()
    {
        Vector3 point = TransformUtilities.TransformSphericalToCart(testPoint, radius);
        Gizmos.color = Color.green;
        Gizmos.DrawSphere(point, 0.1f);
        Gizmos.color = Color.white;
        if (selectedAirViz)
        {
            // The point is drawn in the region's flattened frame, with the planar y placed on the
            // z axis at height 0.
            Vector2 projectedPoint = CoordinateUtilities.ProjectIn2D(point, selectedAirViz.Region.Center);
            Gizmos.DrawSphere(new Vector3(projectedPoint.x, 0, projectedPoint.y), 0.5f);
            // Uses the inspector frequency to choose among the region's stations.
            FrequencyCenter closestCenter = selectedAirViz.Region.FindClosestCenter(testPoint, frequency);
            if (!closestCenter.IsEmpty)
            {
                Gizmos.color = Color.green;
                Gizmos.DrawLine(point, TransformUtilities.TransformSphericalToCart(closestCenter.Coords, radius));
                Gizmos.color = Color.white;
            }
        }
    }

}
