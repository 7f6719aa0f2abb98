// Replacement of the DuckDB.NET.Data provider (stand-in written for this project): DuckDBConnection
// opens the database file named by "Data Source=<file>" through the native libduckdb and holds one
// DuckDB connection to it. Connections to the same file in one process share one open database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;

namespace DuckDB.NET.Data
{
    public class DuckDBConnection : DbConnection
    {
        // A file can be opened only once per process, so every connection to it borrows the same
        // database handle; the handle is closed when its last connection closes.
        private static readonly Dictionary<string, (IntPtr Handle, int Users)> OpenDatabases = new Dictionary<string, (IntPtr, int)>();

        private string _connectionString = "";
        private string _databaseKey = "";
        private IntPtr _connection;
        private ConnectionState _state = ConnectionState.Closed;

        public DuckDBConnection(string connectionString)
        {
            _connectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => _connectionString;
            set => _connectionString = value ?? "";
        }

        public override string Database => "";

        /// <summary>The value of Data Source (or DataSource).</summary>
        public override string DataSource
        {
            get
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = _connectionString };
                foreach (var key in new[] { "Data Source", "DataSource" })
                {
                    if (builder.TryGetValue(key, out object? value)) return Convert.ToString(value) ?? "";
                }
                return "";
            }
        }

        public override string ServerVersion => "";

        public override ConnectionState State => _state;

        internal IntPtr NativeConnection => _connection;

        public override void Open()
        {
            if (_state == ConnectionState.Open) throw new InvalidOperationException("The connection is already open.");

            string path = DataSource;
            // Files are shared by their full path.
            string key = Path.GetFullPath(path);

            lock (OpenDatabases)
            {
                IntPtr database;
                if (OpenDatabases.TryGetValue(key, out var entry))
                {
                    database = entry.Handle;
                }
                else
                {
                    if (NativeMethods.duckdb_open_ext(NativeMethods.ToUtf8(path), out database, IntPtr.Zero, out IntPtr error) != 0)
                    {
                        string message = NativeMethods.TakeUtf8(error) ?? "Could not open the database " + path;
                        throw new DuckDBException(message);
                    }
                    entry = (database, 0);
                }

                if (NativeMethods.duckdb_connect(database, out _connection) != 0)
                {
                    if (entry.Users == 0) NativeMethods.duckdb_close(ref database);
                    throw new DuckDBException("Could not connect to the database " + path);
                }

                _databaseKey = key;
                OpenDatabases[key] = (database, entry.Users + 1);
            }
            _state = ConnectionState.Open;
        }

        public override void Close()
        {
            if (_state != ConnectionState.Open) return;

            lock (OpenDatabases)
            {
                NativeMethods.duckdb_disconnect(ref _connection);
                if (OpenDatabases.TryGetValue(_databaseKey, out var entry))
                {
                    if (entry.Users <= 1)
                    {
                        IntPtr database = entry.Handle;
                        NativeMethods.duckdb_close(ref database);
                        OpenDatabases.Remove(_databaseKey);
                    }
                    else
                    {
                        OpenDatabases[_databaseKey] = (entry.Handle, entry.Users - 1);
                    }
                }
            }
            _state = ConnectionState.Closed;
        }

        public new DuckDBCommand CreateCommand() => new DuckDBCommand { Connection = this };

        protected override DbCommand CreateDbCommand() => CreateCommand();

        /// <summary>
        /// Here BeginTransaction always throws, whereas DuckDB.NET returns a DuckDBTransaction that
        /// can be committed or rolled back.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            throw new NotSupportedException("Transactions are not part of this replacement; use BEGIN/COMMIT in the command text.");

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }
}
