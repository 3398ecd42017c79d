// Stand-in for the Mono.Data.Sqlite package: a SqliteConnection over Microsoft.Data.Sqlite that takes Mono's "URI=file:PATH".
using System;
using System.Linq;

namespace Mono.Data.Sqlite
{
    public class SqliteConnection : Microsoft.Data.Sqlite.SqliteConnection
    {
        public SqliteConnection() { }
        public SqliteConnection(string connectionString) : base(connectionString) { }

        // The base constructor sets this property too, so every connection string passes through Translate.
        public override string ConnectionString
        {
            get => base.ConnectionString;
            set => base.ConnectionString = Translate(value);
        }

        // "URI=file:PATH" becomes "Data Source=PATH"; Mono's "Version=3" has no counterpart and is dropped.
        static string Translate(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString)) return connectionString;
            var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p =>
            {
                int eq = p.IndexOf('=');
                string key = eq < 0 ? p.Trim() : p.Substring(0, eq).Trim(), value = eq < 0 ? "" : p.Substring(eq + 1).Trim();
                if (key.Equals("URI", StringComparison.OrdinalIgnoreCase))
                    return "Data Source=" + (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? value.Substring(5) : value);
                return key.Equals("Version", StringComparison.OrdinalIgnoreCase) ? null : p;
            });
            return string.Join(";", parts.Where(p => p != null));
        }
    }
}
