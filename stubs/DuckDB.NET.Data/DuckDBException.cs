// Replacement of the DuckDB.NET.Data provider (stand-in written for this project): the exception
// thrown when DuckDB reports an error; its Message is DuckDB's own error text.
using System.Data.Common;

namespace DuckDB.NET.Data
{
    public class DuckDBException : DbException
    {
        public DuckDBException(string message) : base(message) { }
    }
}
