/*
 * Declares the operations callers can reach through the interface: text non-queries with and
 * without parameters, an int scalar insert, and first-table reads for both text and stored
 * procedures.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace DAL_SQLServer
{
    /// <summary>
    /// T is not used by any member declared here.
    /// </summary>
    public interface IDataManager<T>
    {
        int ExecuteNonQuery(string sSQL, out string sResultMessage, out Exception exReturn);
        int ExecuteNonQuery(string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair<string, object>[] parameters);
        int INSERT_ExecuteScalar(string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair<string, object>[] parameters);
        DataTable GetDataTable(string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair<string, object>[] parameters);
        DataTable GetDataTable_SP_KeyValuePair(string sQueryName, out string sResultMessage, out Exception exReturn, params KeyValuePair<string, object>[] parameters);
    }
}
