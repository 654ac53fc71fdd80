using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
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
            foreach (var parameter in parameters ?? new KeyValuePair<string, object>[0])
            {
                var dbParameter = command.CreateParameter();
                dbParameter.ParameterName = "@" + parameter.Key;
                dbParameter.Value = parameter.Value ?? DBNull.Value;
                command.Parameters.Add(dbParameter);
            }
            return command;
        }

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
                var value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                    return default(T);
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(value, type);
            }
        }
    }
}
