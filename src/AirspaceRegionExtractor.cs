/*
 * Reads every boundary point from the center-boundaries table and folds consecutive rows with the
 * same airspace name into one AirspaceRegion each. Rows arrive sorted by name and then rowid, so
 * the points keep their stored order. A region is emitted whenever the name changes, and once more
 * after the query for the last group.
 */
using System;
using System.Collections.Generic;
using TorriLio;

public static class AirspaceRegionExtractor
{
    private const string tableName = "tbl_center_boundaries";
    private const string nameColumn = "airspace_name";
    private const string callSignColumn = "callsign";
    private const string latitudeColumn = "latitude";
    private const string longitudeColumn = "longitude";
    private const string frequencyColumn = "frequency";

    public static List<AirspaceRegion> GetAllRegions()
    {
        const string queryLookUpTable = @"SELECT airspace_name, latitude, longitude, frequency, callsign
                        FROM tbl_center_boundaries
                        ORDER BY airspace_name, rowid";
        using DatabaseConnection connection = new DatabaseConnection();
        // An empty name means no group has started yet, so the first row never flushes anything.
        string currentName = "";
        float currentFrequency = 0f;
        string currentCallSign = "";
        List<WorldCoordinate> coords = new List<WorldCoordinate>();
        List<AirspaceRegion> result = new List<AirspaceRegion>();

        connection.ExecuteQuery(queryLookUpTable, (record) =>
        {
            string name = record[0] as string;
            if (currentName != name)
            {
                if (!string.IsNullOrEmpty(currentName))
                {
                    // The callsign and frequency passed here come from the previous group's last
                    // row, because both are overwritten on every row.
                    result.Add(new AirspaceRegion(currentName, currentCallSign, currentFrequency, coords));
                    coords.Clear();
                }
                currentName = name;
            }

            // The point is added after any flush, so the row that changed the name becomes the
            // first point of the new group.
            coords.Add(new WorldCoordinate
            {
                latitude = Convert.ToDouble(record[1]),
                longitude = Convert.ToDouble(record[2])
            });
            currentCallSign = record[4] as string;
            currentFrequency = Convert.ToSingle(record[3]);
        });

        // With no rows read, the name is still empty and nothing is added, so the result is an
        // empty list.
        if (!string.IsNullOrEmpty(currentName))
        {
            result.Add(new AirspaceRegion(currentName, currentCallSign, currentFrequency, coords));
        }

        return result;
    }
}
