/*
 * Answers location queries against two region sets built once: boundary regions read from the
 * center-boundaries table, and FIR or combined information regions that carry their frequency
 * centers. Frequency lookups try the boundary set first and fall back to the information-region
 * set.
 */
using UnityEngine;

public static class AirspaceData
{
    private static ConcreteAirspaceData airspaceData;
    private static ConcreteAirspaceData firData;
    /// <summary>
    /// Only FIR and combined regions are loaded; upper-only regions are left out of the fallback
    /// set.
    /// </summary>
    private static InformationRegion.RegionType[] regionTypes = { InformationRegion.RegionType.FIR, InformationRegion.RegionType.Both };

    /// <summary>
    /// Runs once, before the first use of any member, so both database reads happen on that first
    /// access.
    /// </summary>
    static AirspaceData()
    {
        airspaceData = new ConcreteAirspaceData(AirspaceRegionExtractor.GetAllRegions());
        firData = new ConcreteAirspaceData(InformationRegionExtractor.GetAllRegions(regionTypes, FrequencyCenterExtractor.GetFrequencyCenters()));
    }

    /// <summary>
    /// Will prepare the airspace
    /// </summary>
    public static void Initialize()
    {
    }

    public static IRegion GetInformationRegion(WorldCoordinate coordinate)
    {
        return firData.GetRegion(coordinate);
    }

    public static FrequencyCenter GetFrequencyCenter(WorldCoordinate coordinate, double frequency = 0d)
    {
        IRegion region = airspaceData.GetRegion(coordinate);
        if (region == null)
        {
            region = firData.GetRegion(coordinate);

        }
        // An empty center if no region is found in either set.
        return region?.FindClosestCenter(coordinate, frequency) ?? default;
    }
}
