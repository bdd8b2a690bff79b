/*
 * Reads the program's settings from Key=Value lines in Config.ini and runs stored procedures
 * against SQL Server. GetConfig parses the whole file once, in its constructor, into a dictionary,
 * and its properties look keys up on each read. DatabaseConnection turns four of those settings
 * into a connection string and opens a new connection on every call. Each call returns the
 * procedure's first result set as a DataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace EntegreDBC
{
    /// <summary>
    /// The program's settings: Key=Value lines of Config.ini beside the exe.
    /// </summary>
    public class GetConfig
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public GetConfig()
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.ini")))
            {
                int equals = line.IndexOf('=');
                // Splitting at the first '=' keeps any later '=' in the value, so "A = b=c" gives
                // key "A" and value "b=c". Lines with no '=' or a leading '=' are skipped, and a
                // repeated key keeps its last value.
                if (equals > 0)
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Each property throws KeyNotFoundException when its key is absent, and the match is
        /// case-sensitive.
        /// </summary>
        public string Server => values["Server"];
        public string Database => values["Database"];
        public string Username => values["Username"];
        public string Password => values["Password"];
        public string SerialPort => values["SerialPort"];
        public string CashierId => values["CashierId"];
        public string CashierPwd => values["CashierPwd"];
        public string ProcessId => values["ProcessId"];
    }

    /// <summary>
    /// Runs stored procedures on the shop's SQL Server; it connects on each call.
    /// </summary>
    public class DatabaseConnection
    {
        readonly string connectionString;

        public DatabaseConnection(string server, string database, string username, string password)
        {
            // The builder quotes each value, so a password containing ';' cannot split the string
            // into extra settings.
            connectionString = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, UserID = username, Password = password }.ConnectionString;
        }

        public DataTable ExecuteWithReturn(string procedure, params SqlParameter[] parameters)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(procedure, connection) { CommandType = CommandType.StoredProcedure })
            {
                command.Parameters.AddRange(parameters);
                var table = new DataTable();
                // Fill opens the closed connection itself and closes it afterwards; a procedure
                // that returns no rows still gives a table, with columns and no rows.
                new SqlDataAdapter(command).Fill(table);
                return table;
            }
        }
    }
}
