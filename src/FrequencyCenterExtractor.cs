/*
 * Loads en-route stations of types ACC, UAC and RDO with frequency units 'V' from the
 * communication table, ordered by FIR identifier, into FrequencyCenter values. Rows with
 * frequencies outside [118, 137) are dropped. A row at the same position as the last kept row is
 * also skipped, so several consecutive frequencies at one site collapse to the first.
 */
using System;
using System.Collections.Generic;
using TorriLio;

public static class FrequencyCenterExtractor
{
    private const string tableName = "tbl_enroute_communication";
    private const string idColumn = "fir_rdo_ident";
    private const string callSignColumn = "callsign";
    private const string frequencyColumn = "communication_frequency";
    private const string latitudeColumn = "latitude";
    private const string longitudeColumn = "longitude";
    private const string areCodeColumn = "area_code";
    private const string frequencyUnitsColumn = "frequency_units";
    private const string communicationTypeColumn = "communication_type";
    private const string remoteNameColumn = "remote_name";

    public static List<FrequencyCenter> GetFrequencyCenters()
    {
        const string queryLookUpTable = @"SELECT fir_rdo_ident, callsign, remote_name, communication_frequency, area_code, latitude, longitude  
                        FROM  tbl_enroute_communication
                        WHERE communication_type IN ('ACC','UAC','RDO')
                        AND frequency_units IS 'V'
                        ORDER BY fir_rdo_ident";
        List<FrequencyCenter> centers = new List<FrequencyCenter>();
        // Both values start at 0, so a first row located exactly at 0,0 is skipped.
        double previousLat = 0d;
        double previousLon = 0d;
        using DatabaseConnection connection = new DatabaseConnection();

        connection.ExecuteQuery(queryLookUpTable, (record) =>
        {
            float frequency = Convert.ToSingle(record[3]);
            
            // The range is half-open: 118 is kept and 137 is dropped.
            if (frequency < 118d || frequency >= 137d)
            {
                return;
            }

            // Only adjacent rows are compared, since the ordering is by identifier and not
            // position. The unboxing casts need these columns to hold doubles.
            if (previousLat == (double)record[5] && previousLon == (double)record[6])
            {
                return;
            }
            centers.Add(new FrequencyCenter
            {
                FIR = (string)record[0],
                CallSign = record[1] as string,
                RemoteName = record[2] as string,
                Frequency = Convert.ToSingle(record[3]),
                AreaCode = record[4] as string,
                Coords = new WorldCoordinate
                {
                    latitude = (double)record[5],
                    longitude = (double)record[6]
                }
            });
            // The previous position is updated only for rows that are kept.
            previousLat = (double)record[5];
            previousLon = (double)record[6];
        });

        return centers;
    }
}
