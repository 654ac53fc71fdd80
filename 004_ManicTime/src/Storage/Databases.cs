/*
 * Wraps SQLite behind an async transaction interface. SqliteDatabaseProvider reads the connection
 * string from the app settings on every call and opens a new connection. Database gives each
 * BeginTransactionAsync its own connection, wrapped in a SqliteDatabaseTransaction that begins the
 * SQLite transaction as soon as it is built. Every command runs synchronously on that connection
 * and returns an already completed task. Changes are kept only if Commit is called before Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Mono.Data.Sqlite;
using Shared.Storage.Sqlite;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// A named value for a query; the name is given without the "@" prefix, which Command adds when
    /// binding.
    /// </summary>
    public class DbQueryParameter
    {
        public string Name { get; }
        public object Value { get; }

        /// <summary>
        /// Private, so Create is the only way to build one.
        /// </summary>
        DbQueryParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public static DbQueryParameter Create(string name, object value) => new DbQueryParameter(name, value);
    }

    /// <summary>The values of one table row, in the table's column order.</summary>
    public class DbRow
    {
        public object[] Values { get; }

        /// <summary>
        /// Stores the passed array itself, so later changes to that array show in the row.
        /// </summary>
        public DbRow(params object[] values)
        {
            Values = values;
        }
    }

    public interface IDatabaseTransaction : IDisposable
    {
        Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
        Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
        Task<object[][]> QueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
        Task InsertAsync(string table, DbRow[] rows, CancellationToken cancellationToken);
        void Commit();
    }

    public interface ISqlDatabase
    {
        Task<IDatabaseTransaction> BeginTransactionAsync(CancellationToken cancellationToken);
    }

    public class DatabaseConnectionInfo
    {
        public static DatabaseConnectionInfo Create(string deviceId, string sourcePath, string password) => new DatabaseConnectionInfo();
    }

    /// <summary>The target SQLite database: each transaction runs on its own connection.</summary>
    public class Database : ISqlDatabase
    {
        private readonly ISqliteDatabaseProvider _provider;

        Database(ISqliteDatabaseProvider provider)
        {
            _provider = provider;
        }

        /// <summary>The target that the provider opens; the connection info names the device and source, which SQLite does not need.</summary>
        public static ISqlDatabase Create(ISqliteDatabaseProvider provider, DatabaseConnectionInfo connectionInfo) =>
            new Database(provider);

        /// <summary>
        /// Cancellation is checked once, before the connection opens. The returned transaction owns
        /// that connection and disposes it.
        /// </summary>
        public Task<IDatabaseTransaction> BeginTransactionAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult<IDatabaseTransaction>(new SqliteDatabaseTransaction(_provider.OpenConnection()));
        }
    }

    public class SqliteDatabaseTransaction : IDatabaseTransaction
    {
        private readonly SqliteConnection _connection;
        private readonly SqliteTransaction _transaction;
        /// <summary>
        /// Serializes command execution, so that calls overlapping on one transaction never use the
        /// connection at the same time.
        /// </summary>
        private readonly object _lock = new object();

        public SqliteDatabaseTransaction(SqliteConnection connection)
        {
            _connection = connection;
            _transaction = connection.BeginTransaction();
        }

        SqliteCommand Command(string sql, DbQueryParameter[] parameters)
        {
            var command = new SqliteCommand(sql, _connection, _transaction);
            foreach (var parameter in parameters ?? new DbQueryParameter[0])
                command.Parameters.Add(new SqliteParameter("@" + parameter.Name, parameter.Value ?? DBNull.Value));
            return command;
        }

        public Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            lock (_lock)
                using (var command = Command(sql, parameters))
                    return Task.FromResult(command.ExecuteNonQuery());
        }

        public Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            lock (_lock)
                using (var command = Command(sql, parameters))
                {
                    var value = command.ExecuteScalar();
                    // DBNull becomes null, so callers test a single null for both a NULL column
                    // and the empty result that ExecuteScalar gives when there is no row.
                    return Task.FromResult(value == DBNull.Value ? null : value);
                }
        }

        /// <summary>
        /// Reads every row under the lock before returning. Each row is an array in column order,
        /// with DBNull turned into null. With no matching rows the result is an empty array.
        /// </summary>
        public Task<object[][]> QueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            var rows = new List<object[]>();
            lock (_lock)
                using (var command = Command(sql, parameters))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row.Select(v => v == DBNull.Value ? null : v).ToArray());
                    }
            return Task.FromResult(rows.ToArray());
        }

        public async Task InsertAsync(string table, DbRow[] rows, CancellationToken cancellationToken)
        {
            foreach (var row in rows)
            {
                var names = row.Values.Select((_, i) => "p" + i).ToArray();
                await ExecuteNonQueryAsync($"INSERT INTO {table} VALUES ({string.Join(", ", names.Select(n => "@" + n))})",
                    names.Select((n, i) => DbQueryParameter.Create(n, row.Values[i])).ToArray(), cancellationToken).ConfigureAwait(false);
            }
        }

        public void Commit() => _transaction.Commit();

        /// <summary>
        /// The transaction is disposed before the connection it runs on.
        /// </summary>
        public void Dispose()
        {
            _transaction.Dispose();
            _connection.Dispose();
        }
    }
}

namespace Shared.Storage.Sqlite
{
    public interface ISqliteConnectionStringFactory
    {
        string Create(string databaseFilePath, string password, bool createIfMissing);
    }

    public class SqliteConnectionStringFactory : ISqliteConnectionStringFactory
    {
        /// <summary>
        /// FailIfMissing is the inverse of createIfMissing. A password is set only when it is
        /// non-empty, so an empty one adds no password to the string.
        /// </summary>
        public string Create(string databaseFilePath, string password, bool createIfMissing)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = databaseFilePath, FailIfMissing = !createIfMissing };
            if (!string.IsNullOrEmpty(password))
                builder.Password = password;
            return builder.ToString();
        }
    }

    public interface ISqliteDatabaseProvider
    {
        SqliteConnection OpenConnection();
    }

    /// <summary>Opens connections to the target database that the app settings name.</summary>
    public class SqliteDatabaseProvider : ISqliteDatabaseProvider
    {
        private readonly GlobalAppSettings _appSettings;

        public SqliteDatabaseProvider(GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        /// <summary>
        /// The connection string is looked up again on every call, so a changed setting takes
        /// effect at the next connection. An empty or missing value throws before any connection is
        /// made. The caller owns the opened connection.
        /// </summary>
        public SqliteConnection OpenConnection()
        {
            var connectionString = _appSettings.Snapshot.GetValueOrNull(GlobalAppSettingKey.ConnectionString.Key)?.ToString();
            if (string.IsNullOrEmpty(connectionString))
                throw new InvalidOperationException("The storage is not configured.");
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
