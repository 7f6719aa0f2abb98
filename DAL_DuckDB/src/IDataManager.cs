/*
 * Declares asynchronous SQL calls that return wrapped integer outcomes; scalar-function arguments
 * arrive as named pairs, possibly none.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DAL_DuckDB;

public interface IDataManager<T>
{
    Task<ResultOrException<int>> ExecuteNonQueryAsync(string sSQL);
    Task<ResultOrException<int>> ExecuteScalarFunctionAsync(string functionName, params KeyValuePair<string, object>[] parameters);
}
