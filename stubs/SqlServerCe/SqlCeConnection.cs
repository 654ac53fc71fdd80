/*
 * Stand-in for SQL Server Compact (System.Data.SqlServerCe), which does not run here: a connection,
 * command and exception that hand the work on to SQLite (Mono.Data.Sqlite). The given SQL runs as
 * written; only what SQLite lacks is translated: ISNULL(a, b) becomes IFNULL(a, b), and a
 * schema-qualified name [schema].[table] becomes the table [schema.table].
 * The database file is an SQLite file. A password-protected database keeps the SHA-256 of its
 * password (hex) in the one-row table [__sqlce_password]([hash]); opening it with another password,
 * or none, fails as SQL Server Compact does. A missing file is an error, not a new database.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : DbConnection
    {
        SqliteConnection _inner;
        string _connectionString;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => _connectionString;
            set => _connectionString = value;
        }

        public override string Database => "";
        public override string DataSource => Setting("Data Source");
        public override string ServerVersion => "4.0";
        public override ConnectionState State => _inner?.State ?? ConnectionState.Closed;

        public override void Open()
        {
            var file = DataSource;
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new SqlCeException($"The database file cannot be found. Check the path to the database. [ Data Source = {file} ]");
            _inner = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True");
            _inner.Open();
            CheckPassword(Setting("Password"));
        }

        void CheckPassword(string password)
        {
            string hash;
            using (var command = _inner.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = '__sqlce_password'";
                if (command.ExecuteScalar() == null)
                    return;
                command.CommandText = "SELECT hash FROM __sqlce_password";
                hash = command.ExecuteScalar() as string;
            }
            if (!string.Equals(hash, Hash(password ?? ""), StringComparison.OrdinalIgnoreCase))
            {
                Close();
                throw new SqlCeException($"The specified password does not match the database password. [ Data Source = {DataSource} ]");
            }
        }

        public static string Hash(string password)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")));
        }

        /// <summary>A connection-string value, quoted or not, as ADO.NET connection strings write it.</summary>
        string Setting(string name) =>
            new DbConnectionStringBuilder { ConnectionString = _connectionString ?? "" }.TryGetValue(name, out var value) ? value as string : null;

        public override void Close()
        {
            _inner?.Close();
            _inner = null;
        }

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => _inner.BeginTransaction();

        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };

        internal SqliteConnection Inner => _inner ?? throw new InvalidOperationException("The connection is not open.");

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }

    public class SqlCeCommand : DbCommand
    {
        readonly SqliteCommand _inner = new SqliteCommand();
        SqlCeConnection _connection;

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get => _connection;
            set => _connection = (SqlCeConnection)value;
        }

        protected override DbParameterCollection DbParameterCollection => _inner.Parameters;

        protected override DbTransaction DbTransaction
        {
            get => _inner.Transaction;
            set => _inner.Transaction = (SqliteTransaction)value;
        }

        public override void Cancel() => _inner.Cancel();

        protected override DbParameter CreateDbParameter() => _inner.CreateParameter();

        /// <summary>
        /// Prepare does nothing in this stub, while SQL Server Compact's SqlCeCommand.Prepare
        /// compiles the command on the data source before it runs; here each Execute call simply
        /// sends the translated text to SQLite.
        /// </summary>
        public override void Prepare()
        {
        }

        SqliteCommand Ready()
        {
            _inner.Connection = _connection.Inner;
            _inner.CommandText = Translate(CommandText);
            return _inner;
        }

        public override int ExecuteNonQuery() => Run(() => Ready().ExecuteNonQuery());

        public override object ExecuteScalar() => Run(() => Ready().ExecuteScalar());

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Run(() => Ready().ExecuteReader(behavior));

        static T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e.Message, e);
            }
        }

        static readonly Regex IsNull = new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex SchemaName = new Regex(@"\[(\w+)\]\.\[(\w+)\]");

        /// <summary>Translates only what SQLite lacks; everything else stays as written.</summary>
        public static string Translate(string sql) => SchemaName.Replace(IsNull.Replace(sql, "IFNULL("), "[$1.$2]");

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class SqlCeException : DbException
    {
        public SqlCeException(string message) : base(message)
        {
        }

        public SqlCeException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
