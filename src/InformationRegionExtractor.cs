/*
 * Reads information-region boundaries from the FIR/UIR table, filtered by indicator letters
 * derived from region types. GetAllRegions streams rows sorted by identifier, address, indicator
 * and sequence number. It groups consecutive rows with the same triple into one InformationRegion
 * and attaches the stations whose FIR field equals the identifier. GetRegionIds returns the
 * distinct triples, and GetRegion returns a single region's points with no stations. ParseType and
 * GetIndicator map between types and letters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorriLio;

public static class InformationRegionExtractor
{
    private const string tableName = "tbl_fir_uir";
    private const string idColumn = "fir_uir_identifier";
    private const string addressColumn = "fir_uir_address";
    private const string indicatorColumn = "fir_uir_indicator";
    private const string latitudeColumn = "fir_uir_latitude";
    private const string longitudeColumn = "fir_uir_longitude";
    private const string sequenceColumn = "seqno";

    public static List<InformationRegion.Id> GetRegionIds(InformationRegion.RegionType[] type)
    {
        string indicators = GenerateQueryIndicators(type);
        // The IN list is built only from enum values, so no outside text enters this query.
        string queryLookup = "SELECT DISTINCT fir_uir_identifier, fir_uir_address, fir_uir_indicator FROM tbl_fir_uir WHERE fir_uir_indicator IN " + indicators;
        using DatabaseConnection connection = new DatabaseConnection();
        List<InformationRegion.Id> result = new List<InformationRegion.Id>();

        connection.ExecuteQuery(queryLookup, (record) =>
        {
            // Indicator letters other than F, U and B become Unknown.
            result.Add(new InformationRegion.Id((string)record[0], (string)record[1], ParseType((string)record[2])));
        });

        return result;
    }

    public static InformationRegion GetRegion(InformationRegion.Id id, float radius = 11132f)
    {
        // Unknown gives an empty indicator, so only rows with an empty indicator would match.
        string indicator = GetIndicator(id.Type);
        List<WorldCoordinate> bounds = new List<WorldCoordinate>();
        using DatabaseConnection connection = new DatabaseConnection();
        // Identifier and address are quoted through EscapeLiteral. Rows come back in seqno order,
        // so the boundary keeps its stored point order.
        string queryLookup = "SELECT fir_uir_latitude, fir_uir_longitude FROM tbl_fir_uir WHERE fir_uir_identifier = '" + EscapeLiteral(id.Identifier) + "' " +
                                                                                    "AND fir_uir_address = '" + EscapeLiteral(id.Address) + "' " +
                                                                                    "AND fir_uir_indicator = '" + indicator + "' " +
                                                                                    "ORDER BY seqno";
        connection.ExecuteQuery(queryLookup, (record) =>
        {
            WorldCoordinate coordinate = new WorldCoordinate()
            {
                latitude = (double)record[0],
                longitude = (double)record[1]
            };
            bounds.Add(coordinate);
        });

        return new InformationRegion(id, bounds, new FrequencyCenter[0]);
    }

    public static List<InformationRegion> GetAllRegions(InformationRegion.RegionType[] type, List<FrequencyCenter> centers)
    {
        // Looking up a missing key in an ILookup yields an empty sequence rather than throwing,
        // which the final flush below relies on.
        ILookup<string, FrequencyCenter> frequencyCenters = centers.ToLookup(fc => fc.FIR);
        string indicators = GenerateQueryIndicators(type);
        List<WorldCoordinate> bounds = new List<WorldCoordinate>();
        string queryLookup = @"SELECT fir_uir_identifier, fir_uir_address, fir_uir_indicator, fir_uir_latitude, fir_uir_longitude 
                        FROM tbl_fir_uir
                        WHERE fir_uir_indicator IN " + indicators +
                        @"
                        ORDER BY fir_uir_identifier, fir_uir_address, fir_uir_indicator, seqno";
        using DatabaseConnection connection = new DatabaseConnection();
        // Starting from empty strings, the first row differs from the current triple unless all
        // three of its columns are empty.
        string currentID = "";
        string currentAddress = "";
        string currentIndicator = "";

        List<InformationRegion> regions = new List<InformationRegion>();

        connection.ExecuteQuery(queryLookup, (record) =>
        {
            string id = (string)record[0];
            string address = (string)record[1];
            string indicator = (string)record[2];
            if (currentIndicator != indicator
            || currentAddress != address
            || currentID != id)
            {
                // No region is built while bounds is empty, which skips the flush before the first
                // group.
                if (bounds.Count > 0)
                {
                    InformationRegion.Id informationRegionId = new InformationRegion.Id(currentID, currentAddress, ParseType(currentIndicator));
                    // Stations are matched to a region by identifier only, so every region with
                    // that identifier gets the same stations, whatever its address or indicator.
                    if (frequencyCenters.Contains(informationRegionId.Identifier))
                    {
                        regions.Add(new InformationRegion(informationRegionId, bounds, frequencyCenters[informationRegionId.Identifier]));
                    }
                    else
                    {
                        regions.Add(new InformationRegion(informationRegionId, bounds, new FrequencyCenter[0]));
                    }


                    bounds.Clear();
                }
                currentID = id;
                currentAddress = address;
                currentIndicator = indicator;
            }
            WorldCoordinate coordinate = new WorldCoordinate()
            {
                latitude = (double)record[3],
                longitude = (double)record[4]
            };
            bounds.Add(coordinate);
        });
        // The last group is flushed after the query. With no rows, this still adds one region with
        // empty identifier and address, Unknown type and no points.
        InformationRegion.Id infoRegionId = new InformationRegion.Id(currentID, currentAddress, ParseType(currentIndicator));
        IEnumerable<FrequencyCenter> fs = frequencyCenters[infoRegionId.Identifier];
        regions.Add(new InformationRegion(infoRegionId, bounds, fs));

        return regions;
    }

    private static string EscapeLiteral(string value)
    {
        // Doubles single quotes as SQL string literals require. Null passes through and
        // concatenates as an empty string.
        return value?.Replace("'", "''");
    }

    private static string GenerateQueryIndicators(InformationRegion.RegionType[] types)
    {
        // For example, FIR and Both give ('F','B').
        return "(" + string.Join(",", types.Select(t => "'" + GetIndicator(t) + "'")) + ")";
    }

    /// <summary>
    /// The inverse of GetIndicator for F, U and B; an empty or any other letter gives Unknown.
    /// </summary>
    private static InformationRegion.RegionType ParseType(string indicator)
    {
        switch (indicator)
        {
            case "F":
                return InformationRegion.RegionType.FIR;
            case "U":
                return InformationRegion.RegionType.UIR;
            case "B":
                return InformationRegion.RegionType.Both;
            default:
                return InformationRegion.RegionType.Unknown;
        }
    }

    private static string GetIndicator(InformationRegion.RegionType type)
    {
        switch (type)
        {
            case InformationRegion.RegionType.FIR:
                return "F";
            case InformationRegion.RegionType.UIR:
                return "U";
            case InformationRegion.RegionType.Both:
                return "B";
            default:
                return "";
        }
    }
}
