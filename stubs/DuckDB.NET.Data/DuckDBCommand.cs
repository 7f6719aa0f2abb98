// Replacement of the DuckDB.NET.Data provider (stand-in written for this project): DuckDBCommand
// runs its text through the native libduckdb. The text may hold several statements; each is
// prepared and run in turn. Unnamed parameters fill each statement's placeholders (?, $1, $Name)
// by position, from the first value on; named parameters ("@name", "$name" or "name") fill the placeholder
// of that name ($name; DuckDB reads a bare @name as abs(name), so @name is taken as $name when a
// parameter of that name is given).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace DuckDB.NET.Data
{
    public class DuckDBCommand : DbCommand
    {
        private static readonly long UnixEpochTicks = new DateTime(1970, 1, 1).Ticks;
        private readonly DuckDBParameterCollection _parameters = new DuckDBParameterCollection();
        private string _commandText = "";

        public DuckDBCommand() { }

        public DuckDBCommand(string commandText, DuckDBConnection connection)
        {
            _commandText = commandText;
            Connection = connection;
        }

        public override string CommandText { get => _commandText; set => _commandText = value ?? ""; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new DuckDBConnection? Connection { get; set; }
        public new DuckDBParameterCollection Parameters => _parameters;

        protected override DbConnection? DbConnection
        {
            get => Connection;
            set => Connection = (DuckDBConnection?)value;
        }

        protected override DbParameterCollection DbParameterCollection => _parameters;
        protected override DbTransaction? DbTransaction { get; set; }

        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new DuckDBParameter();

        /// <summary>Runs every statement; returns the rows changed, summed over the statements.</summary>
        public override int ExecuteNonQuery()
        {
            long changed = 0;
            foreach (var result in Run()) changed += result.RowsChanged;
            return (int)changed;
        }

        /// <summary>Runs every statement; returns the first value of the first statement's result (null when it has no row).</summary>
        public override object? ExecuteScalar()
        {
            var first = Run()[0];
            return first.Rows.Count > 0 && first.Names.Length > 0 ? first.Rows[0][0] : null;
        }

        /// <summary>Runs every statement; the reader holds their results in order (NextResult moves on).</summary>
        public new DuckDBDataReader ExecuteReader() => (DuckDBDataReader)ExecuteDbDataReader(CommandBehavior.Default);

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new DuckDBDataReader(Run());

        private List<QueryResult> Run()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The command needs an open DuckDBConnection.");

            IntPtr connection = Connection.NativeConnection;
            var results = new List<QueryResult>();
            ulong count = NativeMethods.duckdb_extract_statements(connection, NativeMethods.ToUtf8(AtNamesAsDollar(_commandText)), out IntPtr extracted);
            try
            {
                if (count == 0)
                {
                    string? error = NativeMethods.FromUtf8(NativeMethods.duckdb_extract_statements_error(extracted));
                    if (error != null) throw new DuckDBException(error);
                    throw new DuckDBException("The command text holds no statement.");
                }

                for (ulong i = 0; i < count; i++)
                {
                    NativeMethods.duckdb_prepare_extracted_statement(connection, extracted, i, out IntPtr statement);
                    try
                    {
                        string? error = NativeMethods.FromUtf8(NativeMethods.duckdb_prepare_error(statement));
                        if (error != null) throw new DuckDBException(error);
                        Bind(statement);
                        results.Add(Execute(statement));
                    }
                    finally
                    {
                        NativeMethods.duckdb_destroy_prepare(ref statement);
                    }
                }
            }
            finally
            {
                NativeMethods.duckdb_destroy_extracted(ref extracted);
            }
            return results;
        }

        /// <summary>
        /// Turns each @name outside quotes and comments into $name where a parameter named "@name"
        /// is given, so DuckDB binds it as a named placeholder.
        /// </summary>
        private string AtNamesAsDollar(string text)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in _parameters.Items)
            {
                if (p.ParameterName.StartsWith("@")) names.Add(p.ParameterName.Substring(1));
            }
            if (names.Count == 0 || text.IndexOf('@') < 0) return text;

            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (c == '\'' || c == '"')
                {
                    int end = text.IndexOf(c, i + 1);
                    i = end < 0 ? chars.Length : end;
                }
                else if (c == '-' && i + 1 < chars.Length && chars[i + 1] == '-')
                {
                    int end = text.IndexOf('\n', i);
                    i = end < 0 ? chars.Length : end;
                }
                else if (c == '/' && i + 1 < chars.Length && chars[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? chars.Length : end + 1;
                }
                else if (c == '@')
                {
                    int start = i + 1, end = start;
                    while (end < chars.Length && (char.IsLetterOrDigit(chars[end]) || chars[end] == '_')) end++;
                    if (end > start && names.Contains(text.Substring(start, end - start))) chars[i] = '$';
                    i = end - 1;
                }
            }
            return new string(chars);
        }

        /// <summary>Binds one statement's placeholders; unnamed values in order from the first.</summary>
        private void Bind(IntPtr statement)
        {
            int position = 0;
            ulong count = NativeMethods.duckdb_nparams(statement);
            var items = _parameters.Items;
            bool byName = false;
            foreach (var p in items) byName |= p.ParameterName.Length > 0;

            for (ulong index = 1; index <= count; index++)
            {
                DuckDBParameter? parameter = null;
                if (byName)
                {
                    string name = NativeMethods.TakeUtf8(NativeMethods.duckdb_parameter_name(statement, index)) ?? "";
                    foreach (var p in items)
                    {
                        if (string.Equals(p.ParameterName.TrimStart('@', '$'), name, StringComparison.OrdinalIgnoreCase)) parameter = p;
                    }
                    if (parameter == null) throw new DuckDBException($"No value was given for the parameter {name}.");
                }
                else if (position < items.Count)
                {
                    parameter = items[position++];
                }
                else
                {
                    throw new DuckDBException($"The command has more placeholders than the {items.Count} values given.");
                }

                int state = BindValue(statement, index, parameter.Value);
                if (state != 0)
                {
                    throw new DuckDBException(NativeMethods.FromUtf8(NativeMethods.duckdb_prepare_error(statement))
                        ?? $"Could not bind parameter {index}.");
                }
            }
        }

        private static int BindValue(IntPtr statement, ulong index, object? value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return NativeMethods.duckdb_bind_null(statement, index);
                case int i:
                    return NativeMethods.duckdb_bind_int32(statement, index, i);
                case long l:
                    return NativeMethods.duckdb_bind_int64(statement, index, l);
                case double d:
                    return NativeMethods.duckdb_bind_double(statement, index, d);
                case DateTime t:
                    // TIMESTAMP counts microseconds from 1970-01-01; the DateTime's Kind is not converted.
                    return NativeMethods.duckdb_bind_timestamp(statement, index, (t.Ticks - UnixEpochTicks) / 10);
                case string s:
                    var bytes = NativeMethods.ToUtf8(s);
                    return NativeMethods.duckdb_bind_varchar_length(statement, index, bytes, (ulong)(bytes.Length - 1));
                case float[] vector:
                    return BindFloatList(statement, index, vector);
                default:
                    // Values of other types, such as bool or decimal, throw here, whereas the
                    // DuckDB.NET provider binds those types.
                    throw new NotSupportedException($"Values of type {value.GetType()} cannot be bound.");
            }
        }

        /// <summary>Binds a FLOAT[] list value built from the array's elements.</summary>
        private static int BindFloatList(IntPtr statement, ulong index, float[] vector)
        {
            IntPtr floatType = NativeMethods.duckdb_create_logical_type(NativeMethods.TypeFloat);
            var elements = new IntPtr[vector.Length];
            IntPtr list = IntPtr.Zero;
            try
            {
                for (int i = 0; i < vector.Length; i++) elements[i] = NativeMethods.duckdb_create_float(vector[i]);
                list = NativeMethods.duckdb_create_list_value(floatType, elements, (ulong)elements.Length);
                return NativeMethods.duckdb_bind_value(statement, index, list);
            }
            finally
            {
                if (list != IntPtr.Zero) NativeMethods.duckdb_destroy_value(ref list);
                for (int i = 0; i < elements.Length; i++)
                {
                    if (elements[i] != IntPtr.Zero) NativeMethods.duckdb_destroy_value(ref elements[i]);
                }
                NativeMethods.duckdb_destroy_logical_type(ref floatType);
            }
        }

        /// <summary>Runs a bound statement and copies its whole result into managed values.</summary>
        private static QueryResult Execute(IntPtr statement)
        {
            int state = NativeMethods.duckdb_execute_prepared(statement, out DuckDBResultStruct result);
            try
            {
                if (state != 0)
                {
                    throw new DuckDBException(NativeMethods.FromUtf8(NativeMethods.duckdb_result_error(ref result)) ?? "The statement failed.");
                }

                int columns = (int)NativeMethods.duckdb_column_count(ref result);
                ulong rows = NativeMethods.duckdb_row_count(ref result);
                var query = new QueryResult
                {
                    RowsChanged = (long)NativeMethods.duckdb_rows_changed(ref result),
                    Names = new string[columns],
                    Types = new Type[columns],
                };
                var duckTypes = new int[columns];
                for (int c = 0; c < columns; c++)
                {
                    query.Names[c] = NativeMethods.FromUtf8(NativeMethods.duckdb_column_name(ref result, (ulong)c)) ?? "";
                    duckTypes[c] = NativeMethods.duckdb_column_type(ref result, (ulong)c);
                    query.Types[c] = ClrType(duckTypes[c]);
                }

                for (ulong r = 0; r < rows; r++)
                {
                    var row = new object[columns];
                    for (int c = 0; c < columns; c++) row[c] = ReadValue(ref result, (ulong)c, r, duckTypes[c]);
                    query.Rows.Add(row);
                }
                return query;
            }
            finally
            {
                NativeMethods.duckdb_destroy_result(ref result);
            }
        }

        private static object ReadValue(ref DuckDBResultStruct result, ulong column, ulong row, int type)
        {
            if (NativeMethods.duckdb_value_is_null(ref result, column, row)) return DBNull.Value;
            switch (type)
            {
                case NativeMethods.TypeInteger: return NativeMethods.duckdb_value_int32(ref result, column, row);
                case NativeMethods.TypeBigInt: return NativeMethods.duckdb_value_int64(ref result, column, row);
                case NativeMethods.TypeFloat: return NativeMethods.duckdb_value_float(ref result, column, row);
                case NativeMethods.TypeDouble: return NativeMethods.duckdb_value_double(ref result, column, row);
                case NativeMethods.TypeTimestamp:
                    return new DateTime(UnixEpochTicks + NativeMethods.duckdb_value_timestamp(ref result, column, row) * 10);
                // The DuckDB.NET reader returns typed values for such columns, for example bool
                // for BOOLEAN and decimal for DECIMAL, where this stub returns strings.
                default:
                    // VARCHAR and every other type (lists, decimals, ...) are read as DuckDB's text form.
                    return NativeMethods.TakeUtf8(NativeMethods.duckdb_value_varchar(ref result, column, row)) ?? "";
            }
        }

        private static Type ClrType(int type)
        {
            switch (type)
            {
                case NativeMethods.TypeInteger: return typeof(int);
                case NativeMethods.TypeBigInt: return typeof(long);
                case NativeMethods.TypeFloat: return typeof(float);
                case NativeMethods.TypeDouble: return typeof(double);
                case NativeMethods.TypeTimestamp: return typeof(DateTime);
                default: return typeof(string);
            }
        }
    }

    /// <summary>One statement's result, copied out of DuckDB.</summary>
    internal sealed class QueryResult
    {
        public long RowsChanged;
        public string[] Names = new string[0];
        public Type[] Types = new Type[0];
        public List<object[]> Rows = new List<object[]>();
    }
}
