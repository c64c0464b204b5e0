/*
 * Runs SQL with parameters against the database named by Global's connection string, so tests can
 * seed rows and check what the service wrote. Execute, Scalar, Count and Rows each open a new
 * connection and build their command through Command, and both are disposed before the call
 * returns. Arguments bind by position as @p0, @p1 and so on. WaitForExitCode is an extension on
 * Process that blocks until the process exits.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;

namespace elriDor.Tests
{
    /// <summary>Reads and writes the stand-in's database the way a user would, with plain SQL.</summary>
    internal static class Db
    {
        /// <summary>
        /// Read again from Global's instance on every call.
        /// </summary>
        private static string ConnectionString => Global.getInstance("").conString;

        public static int Execute(string sql, params object[] parameters)
        {
            using (var c = new SqlConnection(ConnectionString))
            using (var cmd = Command(c, sql, parameters))
            {
                c.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, params object[] parameters)
        {
            using (var c = new SqlConnection(ConnectionString))
            using (var cmd = Command(c, sql, parameters))
            {
                c.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// ExecuteScalar gives null when no row comes back, and Convert.ToInt32 turns null into 0,
        /// so a query with no match counts as 0. A NULL column value throws instead. With a query
        /// such as select IsExecuted, this returns the first row's value.
        /// </summary>
        public static int Count(string sql, params object[] parameters) => Convert.ToInt32(Scalar(sql, parameters));

        public static List<Dictionary<string, object>> Rows(string sql, params object[] parameters)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var c = new SqlConnection(ConnectionString))
            using (var cmd = Command(c, sql, parameters))
            {
                c.Open();
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // Column lookup ignores case, so so[0]["SOType"] finds the column whatever
                        // its case. A repeated column name keeps the last value.
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < r.FieldCount; i++)
                            row[r.GetName(i)] = r[i];
                        rows.Add(row);
                    }
            }
            return rows;
        }

        private static SqlCommand Command(SqlConnection c, string sql, object[] parameters)
        {
            var cmd = new SqlCommand(sql, c);
            // Each argument becomes @p plus its index. Null is sent as DBNull so it binds as SQL
            // NULL. The SQL may use one parameter name more than once.
            for (int i = 0; i < parameters.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
            return cmd;
        }

        public static int WaitForExitCode(this Process process)
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
