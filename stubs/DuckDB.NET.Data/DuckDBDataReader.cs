// Replacement of the DuckDB.NET.Data provider (stand-in written for this project): the data reader
// over a command's results (one per statement), already copied out of DuckDB, with the schema table
// DataTable.Load reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace DuckDB.NET.Data
{
    public class DuckDBDataReader : DbDataReader
    {
        private readonly List<QueryResult> _results;
        private QueryResult _result;
        private int _row = -1;
        private bool _closed;

        internal DuckDBDataReader(List<QueryResult> results)
        {
            _results = results;
            _result = results[0];
        }

        public override int Depth => 0;
        public override int FieldCount => _result.Names.Length;
        public override bool HasRows => _result.Rows.Count > 0;
        public override bool IsClosed => _closed;
        public override int RecordsAffected { get { long sum = 0; foreach (var r in _results) sum += r.RowsChanged; return (int)sum; } }
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool Read()
        {
            if (_closed || _row + 1 >= _result.Rows.Count) return false;
            _row++;
            return true;
        }

        public override bool NextResult()
        {
            int next = _results.IndexOf(_result) + 1;
            if (_closed || next >= _results.Count) return false;
            _result = _results[next];
            _row = -1;
            return true;
        }
        public override void Close() => _closed = true;

        public override object GetValue(int ordinal)
        {
            if (_row < 0 || _row >= _result.Rows.Count) throw new InvalidOperationException("No current row.");
            return _result.Rows[_row][ordinal];
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++) values[i] = GetValue(i);
            return count;
        }

        public override bool IsDBNull(int ordinal) => GetValue(ordinal) is DBNull;
        public override string GetName(int ordinal) => _result.Names[ordinal];
        public override Type GetFieldType(int ordinal) => _result.Types[ordinal];
        public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal).Name;

        public override int GetOrdinal(string name)
        {
            int index = Array.FindIndex(_result.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw new IndexOutOfRangeException($"No column named {name}.");
            return index;
        }

        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));
        public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal));
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal));
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal));
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));
        public override Guid GetGuid(int ordinal) => Guid.Parse(GetString(ordinal));
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));
        public override string GetString(int ordinal) => (string)GetValue(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        /// <summary>One row per column: name, ordinal, CLR type and nullability; no keys.</summary>
        public override DataTable GetSchemaTable()
        {
            var schema = new DataTable("SchemaTable");
            schema.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
            schema.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
            schema.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
            schema.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsLong, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsReadOnly, typeof(bool));
            for (int i = 0; i < FieldCount; i++)
            {
                schema.Rows.Add(GetName(i), i, -1, GetFieldType(i), true, false, false, false, false, false);
            }
            return schema;
        }
    }
}
