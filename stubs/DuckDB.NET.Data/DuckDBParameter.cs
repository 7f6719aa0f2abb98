// Replacement of the DuckDB.NET.Data provider (stand-in written for this project): DuckDBParameter
// (a value, optionally with a name) and the command's parameter collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace DuckDB.NET.Data
{
    public class DuckDBParameter : DbParameter
    {
        private string _name = "";

        public DuckDBParameter() { }

        public DuckDBParameter(string name, object? value)
        {
            _name = name ?? "";
            Value = value;
        }

        public override DbType DbType { get; set; } = DbType.Object;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; } = true;
        public override string ParameterName { get => _name; set => _name = value ?? ""; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override int Size { get; set; }
        public override object? Value { get; set; }
        public override void ResetDbType() => DbType = DbType.Object;
    }

    public class DuckDBParameterCollection : DbParameterCollection
    {
        private readonly List<DuckDBParameter> _items = new List<DuckDBParameter>();

        internal IReadOnlyList<DuckDBParameter> Items => _items;

        public override int Count => _items.Count;
        public override object SyncRoot => ((ICollection)_items).SyncRoot;

        public DuckDBParameter Add(DuckDBParameter parameter)
        {
            _items.Add(parameter);
            return parameter;
        }

        public override int Add(object value)
        {
            _items.Add((DuckDBParameter)value);
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var value in values) Add(value);
        }

        public override void Clear() => _items.Clear();
        public override bool Contains(object value) => value is DuckDBParameter p && _items.Contains(p);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();
        public override int IndexOf(object value) => _items.IndexOf((DuckDBParameter)value);
        public override int IndexOf(string parameterName) =>
            _items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => _items.Insert(index, (DuckDBParameter)value);
        public override void Remove(object value) => _items.Remove((DuckDBParameter)value);
        public override void RemoveAt(int index) => _items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => _items[index];
        protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => _items[index] = (DuckDBParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (DuckDBParameter)value;
    }
}
