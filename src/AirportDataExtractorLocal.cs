/*
 * Looks up an airport name by identifier through a parameterised query against the local database,
 * opening and disposing its own connection on each call.
 */
using System.Data;
using TorriLio;

public class AirportDataExtractorLocal
{
    public static string ReturnAirportNameFromDb(string icao)
    {
        string airportName = string.Empty;

        string sqlCommand = "Select airport_name from tbl_airports where airport_identifier is @icao";

        using (DatabaseConnection databaseConnection = new())
        {
            using IDbCommand cmnd = databaseConnection.conn.CreateCommand();
            cmnd.CommandText = sqlCommand;
            IDbDataParameter icaoParameter = cmnd.CreateParameter();
            icaoParameter.ParameterName = "@icao";
            icaoParameter.Value = (object)icao ?? string.Empty;
            cmnd.Parameters.Add(icaoParameter);
            using IDataReader reader = cmnd.ExecuteReader();

            // With no match the empty string is returned; with several matches each row overwrites
            // the previous one, so the last row read wins.
            while (reader.Read())
            {
                airportName = reader[0].ToString();
            }

            reader.Close();
        }

        return airportName;
    }
}
