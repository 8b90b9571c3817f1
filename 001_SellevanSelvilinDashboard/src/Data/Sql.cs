/*
 * Wraps Mono.Data.Sqlite so callers pass a connection, an optional transaction, SQL text and a
 * name-to-value map. Each runner builds its command through Command, which binds every map entry
 * and turns null into DBNull; the Nullable readers reverse that when reading rows, and Args builds
 * the map from alternating names and values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;

namespace Sellevan.Selvilin.Dashboard.Data
{
    internal static class Sql
    {
        public static string ConnectionString(string path)
        {
            return "Data Source=" + path + ";Version=3;";
        }

        public static int Execute(SqliteConnection cnn, SqliteTransaction transaction, string sql, IDictionary<string, object> parameters = null)
        {
            using (var cmd = Command(cnn, transaction, sql, parameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(SqliteConnection cnn, SqliteTransaction transaction, string sql, IDictionary<string, object> parameters = null)
        {
            using (var cmd = Command(cnn, transaction, sql, parameters))
            {
                var value = cmd.ExecuteScalar();
                // A SQL NULL in the first cell comes back as plain null, not DBNull.
                return value == DBNull.Value ? null : value;
            }
        }

        /// <summary>
        /// Runs with no transaction. The callback gets the live reader once per row, so it must
        /// copy values out before the reader is disposed after the loop.
        /// </summary>
        public static void Query(SqliteConnection cnn, string sql, IDictionary<string, object> parameters, Action<IDataRecord> read)
        {
            using (var cmd = Command(cnn, null, sql, parameters))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read()) read(reader);
            }
        }

        public static long? NullableLong(IDataRecord row, int ordinal)
        {
            // A NULL column gives null instead of throwing; otherwise Convert turns whatever
            // numeric type the column holds into a long.
            return row.IsDBNull(ordinal) ? (long?)null : Convert.ToInt64(row.GetValue(ordinal));
        }

        public static int? NullableInt(IDataRecord row, int ordinal)
        {
            return row.IsDBNull(ordinal) ? (int?)null : Convert.ToInt32(row.GetValue(ordinal));
        }

        public static double? NullableDouble(IDataRecord row, int ordinal)
        {
            return row.IsDBNull(ordinal) ? (double?)null : Convert.ToDouble(row.GetValue(ordinal));
        }

        public static string NullableString(IDataRecord row, int ordinal)
        {
            return row.IsDBNull(ordinal) ? null : Convert.ToString(row.GetValue(ordinal));
        }

        public static object Value(object value)
        {
            return value ?? DBNull.Value;
        }

        public static IDictionary<string, object> Args(params object[] nameThenValue)
        {
            var parameters = new Dictionary<string, object>();
            // Pairs are read as name then value. A trailing name with no value is dropped, so
            // Args("@a", 1, "@b") holds only @a. A repeated name keeps its last value.
            for (int i = 0; i + 1 < nameThenValue.Length; i += 2) parameters[(string)nameThenValue[i]] = Value(nameThenValue[i + 1]);
            return parameters;
        }

        private static SqliteCommand Command(SqliteConnection cnn, SqliteTransaction transaction, string sql, IDictionary<string, object> parameters)
        {
            var cmd = new SqliteCommand(sql, cnn, transaction);
            if (parameters != null)
            {
                foreach (var entry in parameters) cmd.Parameters.AddWithValue(entry.Key, entry.Value ?? DBNull.Value);
            }
            return cmd;
        }
    }
}
