/*
 * Opens a SQLite connection to Constants.databaseFile as soon as the object is constructed. Text
 * queries stream each result row to a callback, and Dispose closes the connection.
 */
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace TorriLio
{
    public class DatabaseConnection : IDisposable
    {
        private bool disposedValue;
        public IDbConnection conn;
        private bool isInitialized;

        public DatabaseConnection()
        {
            string connectionString = "URI=file:" + Constants.databaseFile;

            conn = new SqliteConnection(connectionString);
            conn.Open();
            isInitialized = true;
        }

        /// <summary>
        /// Rows reach the callback one at a time while the reader is open. The record is only
        /// meaningful inside that call, because the next Read moves it to another row and the
        /// reader is disposed when the loop ends.
        /// </summary>
        public void ExecuteQuery(string query, Action<IDataRecord> action)
        {
            IDbCommand cmd = conn.CreateCommand();
            cmd.CommandText = query;

            using IDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                action.Invoke(reader);
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposedValue guard means repeated calls close the connection at most once.
        /// isInitialized is set only after Open has returned.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (isInitialized)
                    {
                        conn.Close();
                    }
                }

                disposedValue = true;
            }
        }
    }
}
