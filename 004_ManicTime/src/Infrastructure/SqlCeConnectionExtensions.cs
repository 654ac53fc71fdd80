/*
 * Runs SQL on a SQL Server Compact connection. The text passed in is first replaced by what
 * SourceDatabaseReaderConstants.GetSql returns for it. Parameters come either as named pairs bound
 * as @name, or as an object whose property values fill the ? placeholders in order. Results come
 * back as typed rows, raw object arrays with database nulls turned into null, or one converted
 * scalar. The query methods are iterators, so nothing runs until enumeration starts, and the
 * connection must stay open until then.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;

namespace Finkit.ManicTime.Shared.Database
{
    /// <summary>Runs SQL on the source database; a query name of the reader stands for its SQL.</summary>
    public static class SqlCeConnectionExtensions
    {
        static SqlCeCommand CreateCommand(SqlCeConnection connection, string sql, KeyValuePair<string, object>[] parameters)
        {
            var command = (SqlCeCommand)connection.CreateCommand();
            command.CommandText = SourceDatabaseReaderConstants.GetSql(sql);
            // A null pairs array binds no parameters.
            foreach (var parameter in parameters ?? new KeyValuePair<string, object>[0])
                AddParameter(command, parameter.Key, parameter.Value);
            return command;
        }

        static void AddParameter(SqlCeCommand command, string name, object value)
        {
            var dbParameter = command.CreateParameter();
            dbParameter.ParameterName = "@" + name;
            // A null value becomes DBNull.Value, because an ADO.NET parameter whose Value is null
            // counts as not supplied.
            dbParameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(dbParameter);
        }

        /// <summary>
        /// A command whose placeholders (<c>?</c>) take the values of <paramref name="parameters"/>' members in order;
        /// a list stands for a parenthesised list of its items.
        /// </summary>
        static SqlCeCommand CreateCommand(SqlCeConnection connection, string sql, object parameters)
        {
            var command = CreateCommand(connection, sql, (KeyValuePair<string, object>[])null);
            // Values are taken in the order GetProperties returns them. With null parameters there
            // are no values, and any ? in the text then throws IndexOutOfRangeException.
            var values = parameters?.GetType().GetProperties().Select(property => property.GetValue(parameters)).ToArray() ?? new object[0];
            var index = 0;
            // Each ? is numbered in turn. For "ID IN ? AND X = ?" with new { ids = new[] { 4, 5 },
            // x = 1 }, the text becomes "ID IN (@p0_0, @p0_1) AND X = @p1".
            command.CommandText = Regex.Replace(command.CommandText, @"\?", match =>
            {
                var name = "p" + index;
                var value = values[index++];
                if (!(value is Array items))
                {
                    AddParameter(command, name, value);
                    return "@" + name;
                }
                var names = items.Cast<object>().Select((item, i) => { AddParameter(command, name + "_" + i, item); return "@" + name + "_" + i; }).ToArray();
                // An empty array becomes "(NULL)", so "IN (NULL)" matches no rows instead of
                // producing the invalid "()".
                return "(" + (names.Length == 0 ? "NULL" : string.Join(", ", names)) + ")";
            });
            return command;
        }

        public static IDataReader ExecuteReader(this SqlCeConnection connection, string sql, object parameters = null) =>
            CreateCommand(connection, sql, parameters).ExecuteReader();

        /// <summary>The rows as <typeparamref name="T"/>: built from the row where the type takes one, else mapped by column name.</summary>
        public static IEnumerable<T> Query<T>(this SqlCeConnection connection, string sql, object parameters = null)
        {
            // A type with a constructor taking IDataRecord is built from each row. Otherwise
            // Dapper's row parser maps columns to members by name.
            var fromRecord = typeof(T).GetConstructor(new[] { typeof(IDataRecord) });
            using (var reader = connection.ExecuteReader(sql, parameters))
            {
                var parse = fromRecord == null ? reader.GetRowParser<T>() : record => (T)fromRecord.Invoke(new object[] { record });
                while (reader.Read())
                    yield return parse(reader);
            }
        }

        /// <summary>
        /// Each row is copied into a new array, with DBNull replaced by null. The command and
        /// reader are disposed when enumeration ends.
        /// </summary>
        public static IEnumerable<object[]> Query(this SqlCeConnection connection, string sql, params KeyValuePair<string, object>[] parameters)
        {
            using (var command = CreateCommand(connection, sql, parameters))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    yield return row.Select(value => value == DBNull.Value ? null : value).ToArray();
                }
        }

        public static T ExecuteScalar<T>(this SqlCeConnection connection, string sql, params KeyValuePair<string, object>[] parameters)
        {
            using (var command = CreateCommand(connection, sql, parameters))
            {
                // ExecuteScalar returns null for no rows and DBNull for a database null. Both give
                // default(T).
                var value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                    return default(T);
                // For a nullable T the conversion targets the underlying type. For example, T =
                // int? with a stored long 5 converts to int 5, which then unboxes to int?.
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(value, type);
            }
        }
    }
}
