// Replacement of the DuckDB.NET.Data provider (stand-in written for this project): the P/Invoke
// declarations of the DuckDB C API functions the replacement uses, loaded from the native
// libduckdb ("duckdb" resolves to libduckdb.so beside the program).
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DuckDB.NET.Data
{
    /// <summary>duckdb_result: three counts, three pointers; read only through the API calls below.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DuckDBResultStruct
    {
        public ulong ColumnCount;
        public ulong RowCount;
        public ulong RowsChanged;
        public IntPtr Columns;
        public IntPtr ErrorMessage;
        public IntPtr InternalData;
    }

    internal static class NativeMethods
    {
        private const string Lib = "duckdb";

        // duckdb_type values used by the reader and the list binding.
        internal const int TypeInteger = 4, TypeBigInt = 5, TypeFloat = 10, TypeDouble = 11, TypeTimestamp = 12;

        [DllImport(Lib)] internal static extern int duckdb_open_ext(byte[] path, out IntPtr database, IntPtr config, out IntPtr error);
        [DllImport(Lib)] internal static extern void duckdb_close(ref IntPtr database);
        [DllImport(Lib)] internal static extern int duckdb_connect(IntPtr database, out IntPtr connection);
        [DllImport(Lib)] internal static extern void duckdb_disconnect(ref IntPtr connection);
        [DllImport(Lib)] internal static extern void duckdb_free(IntPtr ptr);

        [DllImport(Lib)] internal static extern ulong duckdb_extract_statements(IntPtr connection, byte[] query, out IntPtr extracted);
        [DllImport(Lib)] internal static extern int duckdb_prepare_extracted_statement(IntPtr connection, IntPtr extracted, ulong index, out IntPtr statement);
        [DllImport(Lib)] internal static extern IntPtr duckdb_extract_statements_error(IntPtr extracted);
        [DllImport(Lib)] internal static extern void duckdb_destroy_extracted(ref IntPtr extracted);

        [DllImport(Lib)] internal static extern IntPtr duckdb_prepare_error(IntPtr statement);
        [DllImport(Lib)] internal static extern void duckdb_destroy_prepare(ref IntPtr statement);
        [DllImport(Lib)] internal static extern ulong duckdb_nparams(IntPtr statement);
        [DllImport(Lib)] internal static extern IntPtr duckdb_parameter_name(IntPtr statement, ulong index);

        [DllImport(Lib)] internal static extern int duckdb_bind_int32(IntPtr statement, ulong index, int value);
        [DllImport(Lib)] internal static extern int duckdb_bind_int64(IntPtr statement, ulong index, long value);
        [DllImport(Lib)] internal static extern int duckdb_bind_double(IntPtr statement, ulong index, double value);
        [DllImport(Lib)] internal static extern int duckdb_bind_timestamp(IntPtr statement, ulong index, long microsSinceEpoch);
        [DllImport(Lib)] internal static extern int duckdb_bind_varchar_length(IntPtr statement, ulong index, byte[] value, ulong length);
        [DllImport(Lib)] internal static extern int duckdb_bind_null(IntPtr statement, ulong index);
        [DllImport(Lib)] internal static extern int duckdb_bind_value(IntPtr statement, ulong index, IntPtr value);

        [DllImport(Lib)] internal static extern IntPtr duckdb_create_logical_type(int type);
        [DllImport(Lib)] internal static extern void duckdb_destroy_logical_type(ref IntPtr type);
        [DllImport(Lib)] internal static extern IntPtr duckdb_create_float(float value);
        [DllImport(Lib)] internal static extern IntPtr duckdb_create_list_value(IntPtr childType, IntPtr[] values, ulong count);
        [DllImport(Lib)] internal static extern void duckdb_destroy_value(ref IntPtr value);

        [DllImport(Lib)] internal static extern int duckdb_execute_prepared(IntPtr statement, out DuckDBResultStruct result);
        [DllImport(Lib)] internal static extern void duckdb_destroy_result(ref DuckDBResultStruct result);
        [DllImport(Lib)] internal static extern IntPtr duckdb_result_error(ref DuckDBResultStruct result);
        [DllImport(Lib)] internal static extern ulong duckdb_rows_changed(ref DuckDBResultStruct result);
        [DllImport(Lib)] internal static extern ulong duckdb_column_count(ref DuckDBResultStruct result);
        [DllImport(Lib)] internal static extern ulong duckdb_row_count(ref DuckDBResultStruct result);
        [DllImport(Lib)] internal static extern IntPtr duckdb_column_name(ref DuckDBResultStruct result, ulong column);
        [DllImport(Lib)] internal static extern int duckdb_column_type(ref DuckDBResultStruct result, ulong column);

        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool duckdb_value_is_null(ref DuckDBResultStruct result, ulong column, ulong row);
        [DllImport(Lib)] internal static extern int duckdb_value_int32(ref DuckDBResultStruct result, ulong column, ulong row);
        [DllImport(Lib)] internal static extern long duckdb_value_int64(ref DuckDBResultStruct result, ulong column, ulong row);
        [DllImport(Lib)] internal static extern float duckdb_value_float(ref DuckDBResultStruct result, ulong column, ulong row);
        [DllImport(Lib)] internal static extern double duckdb_value_double(ref DuckDBResultStruct result, ulong column, ulong row);
        [DllImport(Lib)] internal static extern long duckdb_value_timestamp(ref DuckDBResultStruct result, ulong column, ulong row);
        [DllImport(Lib)] internal static extern IntPtr duckdb_value_varchar(ref DuckDBResultStruct result, ulong column, ulong row);

        /// <summary>A .NET string as a NUL-terminated UTF-8 byte array.</summary>
        internal static byte[] ToUtf8(string text)
        {
            var bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
            Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
            return bytes;
        }

        /// <summary>A NUL-terminated UTF-8 string owned by DuckDB, read into a .NET string (null for a null pointer).</summary>
        internal static string? FromUtf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            int length = 0;
            while (Marshal.ReadByte(ptr, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>Reads and frees a string that the caller must release with duckdb_free.</summary>
        internal static string? TakeUtf8(IntPtr ptr)
        {
            string? text = FromUtf8(ptr);
            if (ptr != IntPtr.Zero) duckdb_free(ptr);
            return text;
        }
    }
}
