/*
 * Runs SQL text and stored procedures against SQL Server and returns row counts, integer ids or
 * result tables. When running a command fails, the error is caught, its text goes into
 * sResultMessage and the exception into exReturn, and the method returns 0 or null instead of
 * throwing. Most methods open a fresh SqlConnection from the stored connection string, build a
 * SqlCommand, add each key/value pair as an "@"-prefixed parameter, and dispose everything before
 * returning. Overloads that take a SqlConnection, and optionally a SqlTransaction, run on the
 * caller's objects instead, so several calls can share one unit of work. Text commands use string
 * keys and stored procedures use object keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace DAL_SQLServer
{
    /// <summary>
    /// Implements IDataManager&lt;T&gt;, but T is used only by the record methods at the end; every
    /// query method works on untyped SQL text and returns an int or a DataTable.
    /// </summary>
    public class SqlServerDataManagerNEW<T> : IDataManager<T>
    {


        /// <summary>
        /// Each call that does not receive a SqlConnection builds its own connection from this
        /// string, so no connection outlives a single method call.
        /// </summary>
        private readonly string _sConnectionString;

        /// <summary>
        /// The string is stored as given; a malformed value is first noticed when a method
        /// constructs a SqlConnection from it.
        /// </summary>
        public SqlServerDataManagerNEW(string sConnectionString)
        {
            _sConnectionString = sConnectionString;
        }

        #region Main functions
        /// <summary>
        /// Runs sSQL as plain text with no parameters and no transaction. The result is the
        /// driver's affected-row count, which is -1 for statements other than INSERT, UPDATE or
        /// DELETE. On any failure it is 0 and the out-values carry the error.
        /// </summary>
        public int ExecuteNonQuery(string sSQL, out string sResultMessage, out Exception exReturn)
        {

            sResultMessage = string.Empty;
            exReturn = null;
            int iRetValue = 0;

            // Create and open a connection to the database
            using (SqlConnection con = new SqlConnection(_sConnectionString))
            {
                // The try sits inside the using so that a failure in Open is also reported through
                // the out-values, while the using still disposes the connection.
                try
                {
                    // Open the connection to the database
                    con.Open();

                    // Execute the SQL statement and get the number of records affected

                    // Create a SqlCommand object

                    using (SqlCommand cmd = new SqlCommand(sSQL, con))
                    {
                        // Execute the SqlCommand and get the number of rows affected
                        iRetValue = cmd.ExecuteNonQuery();
                    }

                }
                catch (Exception err)
                {
                    sResultMessage = err.Message;
                    exReturn = err;

                    iRetValue = 0;


                }

            }


            return iRetValue;
        }

        /// <summary>
        /// Runs parameterised text inside its own transaction with the same steps as the
        /// ExecuteNonQuery overload that takes a parameter array: rollback on failure, an error
        /// message with the parameter list, and 0 as the result.
        /// </summary>
        public int ExecuteNonQueryOLD4(
    string sSQL,
    out string sResultMessage,
    out Exception exReturn,
    params KeyValuePair<string, object>[] parameters)
        {
            sResultMessage = "";
            exReturn = null;

            int? iRetValue = null;

            try
            {
                using (SqlConnection con = new SqlConnection(_sConnectionString))
                {
                    con.Open();

                    // Start a database transaction
                    using (SqlTransaction transaction = con.BeginTransaction())
                    {
                        try
                        {
                            using (SqlCommand cmd = new SqlCommand(sSQL, con, transaction))
                            {
                                cmd.CommandType = CommandType.Text;

                                if (parameters != null)
                                {
                                    foreach (var param in parameters)
                                    {
                                        cmd.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                                    }
                                }

                                iRetValue = cmd.ExecuteNonQuery();

                                // Commit the transaction if the command is successful
                                transaction.Commit();
                            }
                        }
                        catch (Exception)
                        {
                            // Rollback the transaction and rethrow the exception to handle it in the outer catch block
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception err)
            {

                System.Text.StringBuilder str = new System.Text.StringBuilder();
                str.AppendLine();

                if (parameters != null)
                {
                    foreach (var param in parameters)
                    {
                        str.Append("@" + param.Key);
                        str.Append(param.Value ?? DBNull.Value);
                        str.AppendLine();

                    }
                }


                sResultMessage = err.Message + " " + str.ToString();
                exReturn = err;
                iRetValue = 0;
            }

            return iRetValue.GetValueOrDefault();
        }


        public int ExecuteNonQuery(
    string sSQL,
    out string sResultMessage,
    out Exception exReturn,
    params KeyValuePair<string, object>[] parameters)
        {
            sResultMessage = "";
            exReturn = null;

            // Left null until a count is produced; GetValueOrDefault turns the unset case into 0.
            int? iRetValue = null;

            try
            {
                using (SqlConnection con = new SqlConnection(_sConnectionString))
                {
                    con.Open();

                    // Start a database transaction
                    using (SqlTransaction transaction = con.BeginTransaction())
                    {
                        // The inner catch rolls back before rethrowing, so a failed statement
                        // leaves no partial changes. The outer catch then only builds the report.
                        try
                        {
                            using (SqlCommand cmd = new SqlCommand(sSQL, con, transaction))
                            {
                                cmd.CommandType = CommandType.Text;

                                if (parameters != null)
                                {
                                    foreach (var param in parameters)
                                    {
                                        // AddWithValue infers the SQL type from the CLR value, so
                                        // a C# string is sent as nvarchar and an int as int.
                                        cmd.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                                    }
                                }

                                // Commit runs only after this returns, so the count refers to
                                // changes that are then made permanent together.
                                iRetValue = cmd.ExecuteNonQuery();

                                // Commit the transaction if the command is successful
                                transaction.Commit();
                            }
                        }
                        catch (Exception)
                        {
                            // Rollback the transaction and rethrow the exception to handle it in the outer catch block
                            transaction.Rollback();
                            // A bare throw keeps the original stack trace on the exception that
                            // ends up in exReturn.
                            throw;
                        }
                    }
                }
            }
            catch (Exception err)
            {

                // Builds the parameter list appended to the error text. Each line is "@" + key
                // followed directly by the value with no separator: key "Id" with value 5 gives
                // "@Id5", and a null value prints as "@Id" because DBNull renders as an empty
                // string.
                System.Text.StringBuilder str = new System.Text.StringBuilder();
                str.AppendLine();

                if (parameters != null)
                {
                    foreach (var param in parameters)
                    {
                        str.Append("@" + param.Key);
                        str.Append(param.Value ?? DBNull.Value);
                        str.AppendLine();

                    }
                }


                // The message is the driver's text, then a space, then the list, which itself
                // starts with a line break.
                sResultMessage = err.Message + " " + str.ToString();
                exReturn = err;
                iRetValue = 0;
            }

            return iRetValue.GetValueOrDefault();
        }

        /// <summary>
        /// Uses a connection the caller owns. It must already be open, since BeginTransaction needs
        /// an open connection, and it must have no active transaction, because SqlConnection does
        /// not allow a second one. The method commits or rolls back its own transaction but never
        /// closes or disposes conn.
        /// </summary>
        public int ExecuteNonQuery(
    SqlConnection conn,
    string sSQL,
    out string sResultMessage,
    out Exception exReturn,
    params KeyValuePair<string, object>[] parameters)
        {
            sResultMessage = "";
            exReturn = null;

            int? iRetValue = null;

            try
            {
                // Created for this call only; after the rollback in the inner catch, conn has no
                // pending transaction and can be reused by the caller.
                using (SqlTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        using (SqlCommand cmd = new SqlCommand(sSQL, conn, transaction))
                        {
                            cmd.CommandType = CommandType.Text;

                            if (parameters != null)
                            {
                                foreach (var param in parameters)
                                {
                                    cmd.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                                }
                            }

                            iRetValue = cmd.ExecuteNonQuery();

                            // Commit the transaction if the command is successful
                            transaction.Commit();
                        }
                    }
                    catch (Exception)
                    {
                        // Rollback the transaction and rethrow the exception to handle it in the outer catch block
                        transaction.Rollback();
                        throw;
                    }
                }

                // Returning here skips the catch, so the final return is reached only after a
                // failure, when iRetValue has been set to 0.
                return iRetValue.GetValueOrDefault();
            }
            catch (Exception err)
            {

                System.Text.StringBuilder str = new System.Text.StringBuilder();
                str.AppendLine();

                if (parameters != null)
                {
                    foreach (var param in parameters)
                    {
                        str.Append("@" + param.Key);
                        str.Append(param.Value ?? DBNull.Value);
                        str.AppendLine();

                    }
                }


                sResultMessage = err.Message + " " + str.ToString();
                exReturn = err;
                iRetValue = 0;


            }

            return iRetValue.GetValueOrDefault();
        }


        /// <summary>
        /// Runs the statement inside the caller's transaction and neither commits nor rolls back,
        /// so several calls can be grouped and finished by the caller. The transaction must belong
        /// to conn. After a failure the caller sees only the out-values and decides whether to roll
        /// back.
        /// </summary>
        public int ExecuteNonQuery(
    SqlConnection conn,
    SqlTransaction transaction,
    string sSQL,
    out string sResultMessage,
    out Exception exReturn,
    params KeyValuePair<string, object>[] parameters)
        {
            sResultMessage = "";
            exReturn = null;

            int? iRetValue = null;

            try
            {
                using (SqlCommand cmd = new SqlCommand(sSQL, conn, transaction))
                {
                    cmd.CommandType = CommandType.Text;

                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            cmd.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                        }
                    }

                    iRetValue = cmd.ExecuteNonQuery();
                }

                return iRetValue.GetValueOrDefault();
            }
            catch (Exception err)
            {

                System.Text.StringBuilder str = new System.Text.StringBuilder();
                str.AppendLine();

                if (parameters != null)
                {
                    foreach (var param in parameters)
                    {
                        str.Append("@" + param.Key);
                        str.Append(param.Value ?? DBNull.Value);
                        str.AppendLine();

                    }
                }


                sResultMessage = err.Message + " " + str.ToString();
                exReturn = err;
                iRetValue = 0;


            }

            return iRetValue.GetValueOrDefault();
        }


        /// <summary>
        /// Runs parameterised text without a transaction and returns the first column of the first
        /// row as an int.
        /// </summary>
        public int INSERT_ExecuteScalar(string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair<string, object>[] parameters)
        {

            sResultMessage = "";
            exReturn = null;


            int iRetValue = 0;

            try
            {
                // Create and open a connection to the database
                using (SqlConnection con = new SqlConnection(_sConnectionString))
                {
                    // Open the connection to the database
                    con.Open();

                    // Execute the SQL statement and get the value it returns

                    // Create a SqlCommand object
                    using (SqlCommand cmd = new SqlCommand(sSQL, con))

                    {
                        cmd.CommandType = CommandType.Text;

                        if (parameters != null)
                        {
                            foreach (var param in parameters)
                            {
                                cmd.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                            }
                        }
                        // Execute the SqlCommand and get the scalar result
                        object scalarResult = cmd.ExecuteScalar();

                        // Convert.ToInt32 takes any numeric type, such as the decimal that
                        // SCOPE_IDENTITY() and @@IDENTITY return. A DBNull, or a null when no row
                        // comes back, leaves newId empty, and .Value then throws; control then
                        // goes to the catch and the method returns 0.
                        int? newId = scalarResult != DBNull.Value && scalarResult != null ? Convert.ToInt32(scalarResult) : null;

                        iRetValue = newId.Value;
                    }


                }
            }
            catch (Exception err)
            {

                System.Text.StringBuilder str = new System.Text.StringBuilder();

                str.AppendLine();

                if (parameters != null)
                foreach (var item in parameters)
                {
                    str.Append("@" + item.Key);
                    str.Append(item.Value ?? DBNull.Value);
                    str.AppendLine();
                }

                sResultMessage = err.Message + " " + str;

                exReturn = err;
                iRetValue = 0;

            }

            // Return the scalar result
            return iRetValue;
        }


        /// <summary>
        /// Fills a DataSet from parameterised text on a new connection and returns its first table,
        /// or null with the error in the out-values.
        /// </summary>
        public DataTable GetDataTable(string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair<string, object>[] parameters)
        {

            DataSet dsReturn = new DataSet();
            exReturn = null;


            try
            {
                SqlDataAdapter dataAdapter;

                // SqlConnection preparation
                using (SqlConnection cnn = new SqlConnection(_sConnectionString))
                {
                    using (cnn)
                    {
                        // SqlCommand preparation
                        using (SqlCommand cmd = new SqlCommand(sSQL, cnn))
                        {
                            using (cmd)
                            {

                                cmd.CommandType = CommandType.Text;

                                // DataAdapter preparation
                                dataAdapter = new SqlDataAdapter(cmd);

                                if (parameters != null)
                                foreach (var param in parameters)
                                {

                                    // Both null and any value whose ToString is empty are sent as
                                    // DBNull, so an empty string parameter reaches SQL as NULL,
                                    // not as ''.
                                    if (param.Value == null || param.Value.ToString().Length == 0)
                                    {
                                        dataAdapter.SelectCommand.Parameters.AddWithValue("@" + param.Key, DBNull.Value);
                                    }
                                    else
                                    {
                                        dataAdapter.SelectCommand.Parameters.AddWithValue("@" + param.Key, param.Value);

                                    }
                                }

                                // Because the connection is already open, Fill leaves it open, and
                                // the using blocks close it.
                                cnn.Open();

                                cmd.CommandText = sSQL;
                                dataAdapter.Fill(dsReturn);
                                sResultMessage = "";

                                // A batch with several SELECTs fills several tables, but only the
                                // first is returned. A statement that returns no result set makes
                                // this index throw, so the catch returns null.
                                return dsReturn.Tables[0];

                            }
                        }

                    }

                }
            }
            catch (Exception err)
            {
                sResultMessage = err.Message;
                exReturn = err;

                return null;

            }

        }

        /// <summary>
        /// Runs the stored procedure named sQueryName and returns its first result table. A null
        /// parameter value is sent as DBNull, as in the text methods.
        /// </summary>
        public DataTable GetDataTable_SP_KeyValuePair(string sQueryName, out string sResultMessage, out Exception exReturn, params KeyValuePair<string, object>[] parameters)
        {

            DataSet ds = new DataSet();

            sResultMessage = "";

            exReturn = null;



            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(_sConnectionString))
                {
                    using (SqlCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        // CommandTimeout is in seconds; 240 replaces the default of 30 for this
                        // command only.
                        sqlCommand.CommandTimeout = 240;
                        sqlCommand.CommandText = sQueryName;
                        sqlCommand.CommandType = CommandType.StoredProcedure;

                        if (parameters != null)
                        {
                            foreach (var parameter in parameters)
                            {
                                sqlCommand.Parameters.AddWithValue("@" + parameter.Key, parameter.Value ?? DBNull.Value);
                            }
                        }

                        // The connection is never opened explicitly; Fill opens it for the call
                        // and closes it again because it found it closed.
                        SqlDataAdapter sqlDataAdapter = new(sqlCommand);
                        sqlDataAdapter.Fill(ds);

                        { sqlDataAdapter.Dispose(); };
                    }
                }

                // A procedure that returns no result set makes this index throw, so the catch
                // returns null.
                return ds.Tables[0];
            }
            catch (Exception err)
            {
                sResultMessage = err.Message;
                exReturn = err;

                return null;

            }

        }

        /// <summary>
        /// Runs a stored procedure and converts the first column of the first row with
        /// Convert.ToInt32. A null result from an empty result set becomes 0, while a DBNull or
        /// non-numeric value throws and is reported through the out-values with 0 returned.
        /// </summary>
        public int ExecuteScalar_SPold(string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair<Object, Object>[] parameters)
        {
            int iResult = 0;
            sResultMessage = "";
            exReturn = null;


            SqlConnection con = new(_sConnectionString);
            try
            {

                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = sSQL;

                    cmd.CommandType = CommandType.StoredProcedure;

                    foreach (var param in parameters)
                    {
                        // Keys are objects and become names through ToString, so any key type
                        // works as long as its text is the parameter name without the @.
                        cmd.Parameters.AddWithValue("@" + param.Key?.ToString(), param.Value ?? DBNull.Value);
                    }

                    SqlDataAdapter da = new SqlDataAdapter(cmd);

                    con.Open();

                    iResult = Convert.ToInt32(cmd.ExecuteScalar());


                    con.Close();
                }
                return iResult;
            }
            catch (Exception err)
            {
                con.Close();
                sResultMessage = err.Message;
                exReturn = err;
                return iResult;

            }
            finally
            {
                // Runs on every path, including after the return in the try; calling Close on an
                // already closed connection does nothing.
                con.Close();
                con.Dispose();
            }


        }


        public int ExecuteScalar_SP(string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair<Object, Object>[] parameters)
        {
            int iResult = 0;
            sResultMessage = "";
            exReturn = null;

            try
            {
                using (SqlConnection con = new(_sConnectionString))
                {
                    con.Open();

                    using (SqlCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = sSQL;

                        cmd.CommandType = CommandType.StoredProcedure;

                        // Stays false when no key starts with "OUT", and the method then runs the
                        // procedure and returns 0 even on success.
                        bool bolFound = false;
                        if (parameters != null)
                        {
                            foreach (var param in parameters)
                            {
                                SqlParameter p = cmd.Parameters.AddWithValue("@" + param.Key?.ToString(), param.Value ?? DBNull.Value);
                                // The value given for an output key is also what AddWithValue
                                // infers the SQL type from, so an int placeholder such as 0 makes
                                // the parameter an int.
                                if (param.Key.ToString().StartsWith("OUT"))
                                {

                                    p.Direction = ParameterDirection.Output;
                                    bolFound = true;
                                }

                            }
                        }
                        // ExecuteNonQuery is used because output values are available once the
                        // command has finished; any rows the procedure selects are discarded.
                        cmd.ExecuteNonQuery();
                        if (bolFound)
                        {
                            // If a key starts with "OUT" but none is named exactly "OUTPUT_ID",
                            // this lookup throws, the catch records the error and 0 is returned. A
                            // DBNull output makes Convert.ToInt32 throw InvalidCastException and
                            // is handled the same way.
                            iResult = Convert.ToInt32(cmd.Parameters["@OUTPUT_ID"].Value);
                        }
                    }
                }

            }
            catch (Exception err)
            {
                sResultMessage = err.Message;

                exReturn = err;

            }

            return iResult;


        }

        /// <summary>
        /// Same output-parameter handling as the overload above, but it runs on the caller's open
        /// connection inside the caller's transaction. It does not commit, roll back or close
        /// either, so the caller finishes the unit of work.
        /// </summary>
        public int ExecuteScalar_SP(SqlConnection conn, SqlTransaction transaction, string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair<Object, Object>[] parameters)
        {
            int iResult = 0;
            sResultMessage = "";
            exReturn = null;

            try
            {

                using (SqlCommand cmd = new SqlCommand(sSQL, conn, transaction))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    bool bolFound = false;
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            SqlParameter p = cmd.Parameters.AddWithValue("@" + param.Key?.ToString(), param.Value ?? DBNull.Value);
                            if (param.Key.ToString().StartsWith("OUT"))
                            {

                                p.Direction = ParameterDirection.Output;
                                bolFound = true;
                            }

                        }
                    }
                    cmd.ExecuteNonQuery();
                    if (bolFound)
                    {
                        iResult = Convert.ToInt32(cmd.Parameters["@OUTPUT_ID"].Value);
                    }
                }


            }
            catch (Exception err)
            {
                sResultMessage = err.Message;

                exReturn = err;

            }

            return iResult;


        }

        /// <summary>
        /// Same output-parameter rules as ExecuteScalar_SP. Here the connection is opened only
        /// after the parameters are built, and it is closed and disposed in the finally on every
        /// path.
        /// </summary>
        public int ExecuteScalar_SPold2(string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair<Object, Object>[] parameters)
        {
            int iResult = 0;
            sResultMessage = "";
            exReturn = null;


            SqlConnection con = new(_sConnectionString);
            try
            {

                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = sSQL;

                    cmd.CommandType = CommandType.StoredProcedure;

                    bool bolFound = false;
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            SqlParameter p = cmd.Parameters.AddWithValue("@" + param.Key?.ToString(), param.Value ?? DBNull.Value);
                            if (param.Key.ToString().StartsWith("OUT"))
                            {

                                p.Direction = ParameterDirection.Output;
                                bolFound = true;
                            }

                        }
                    }

                    con.Open();


                    cmd.ExecuteNonQuery();
                    if (bolFound)
                    {
                        iResult = Convert.ToInt32(cmd.Parameters["@OUTPUT_ID"].Value);
                    }


                    con.Close();
                }
                return iResult;
            }
            catch (Exception err)
            {
                con.Close();
                sResultMessage = err.Message;
                exReturn = err;
                return iResult;

            }
            finally
            {
                con.Close();
                con.Dispose();
            }


        }


        #endregion

        #region other functions
        /// <summary>
        /// Runs a stored procedure for its side effects and returns the affected-row count, with 0
        /// on failure and the error text in sResultMessage. Parameter names come from the object
        /// keys' ToString with "@" prefixed.
        /// </summary>
        public int ExecuteNonQuery_SP(string sQuery, out string sResultMessage,
                out Exception exReturn, params KeyValuePair<Object, Object>[] parameters)
        {
            exReturn = null;
            int iResult = 0;
            sResultMessage = "";
            SqlConnection con = new(_sConnectionString);
            try
            {

                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = sQuery;

                    cmd.CommandType = CommandType.StoredProcedure;

                    foreach (var param in parameters)
                    {
                        cmd.Parameters.AddWithValue("@" + param.Key?.ToString(), param.Value ?? DBNull.Value);
                    }

                    SqlDataAdapter da = new SqlDataAdapter(cmd);

                    con.Open();

                    iResult = cmd.ExecuteNonQuery();


                    con.Close();
                }

                return iResult;
            }
            catch (Exception err)
            {
                con.Close();
                sResultMessage = err.Message;
                exReturn = err;
                return iResult;

            }
            finally
            {
                // Releases the connection on every path; the earlier Close calls make this one a
                // no-op, which Close allows.
                con.Close();
                con.Dispose();

            }


        }

        /// <summary>
        /// Parses the connectionString argument, not the stored one, and returns the database file
        /// name from AttachDBFilename without its folder or extension. Example: "C:\db\Store.mdf"
        /// gives startIndex 6 after the last backslash and endIndex 11 at ".mdf", so Substring(6,
        /// 5) returns "Store".
        /// </summary>
        public string GetFileNameFromConnectionString(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            string filePath = builder.AttachDBFilename;
            int startIndex = filePath.LastIndexOf("\\") + 1;
            // The path must contain ".mdf" after its last backslash; otherwise endIndex is -1 or
            // below startIndex and Substring throws ArgumentOutOfRangeException to the caller. A
            // path with no backslash starts at index 0.
            int endIndex = filePath.LastIndexOf(".mdf");
            return filePath.Substring(startIndex, endIndex - startIndex);
        }

        #endregion
        /// <summary>
        /// Updates the row of the table named after T whose Id column equals the record's Id,
        /// writing every other public property of T to the column of the same name. Failures are
        /// not reported, as the method returns nothing.
        /// </summary>
        public void UpdateRecord(T newRecord)
        {
            var properties = typeof(T).GetProperties();
            string sSQL = "UPDATE [" + typeof(T).Name + "] SET " +
                string.Join(", ", properties.Where(p => p.Name != "Id").Select(p => "[" + p.Name + "] = @" + p.Name)) +
                " WHERE [Id] = @Id";
            ExecuteNonQuery(sSQL, out _, out _, properties.Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(newRecord))).ToArray());
        }

        /// <summary>
        /// Runs unparameterised text and returns the first result table. It returns null either
        /// when the statement yields no result set or when it fails, and only a failure sets the
        /// out-values.
        /// </summary>
        public DataTable GetDataTable(string sSQL, out string sResultMessage, out Exception exReturn)
        {


            sResultMessage = string.Empty;
            exReturn = null;


            DataSet dsReturn = new DataSet();


            // Create and open a connection to the database
            using (SqlConnection objConnection = new SqlConnection(_sConnectionString))
            {
                try
                {
                    // Open the connection to the database
                    objConnection.Open();

                    // The adapter uses the connection that is already open, so Fill leaves it open
                    // and the finally closes it.
                    SqlDataAdapter dataAdapter = new SqlDataAdapter(sSQL, objConnection);

                    dataAdapter.Fill(dsReturn);

                    return dsReturn.Tables.Count > 0 ? dsReturn.Tables[0] : null;

                }
                catch (Exception err)
                {
                    sResultMessage = err.Message;
                    exReturn = err;
                    return null;
                }
                finally
                {
                    // Close the connection to the database if it is open
                    if (objConnection.State == ConnectionState.Open)
                    {
                        objConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads every row of the table named after T into a list of T, columns matched to
        /// properties by name as ClsDataSetUtility.ConvertDataTableToList does; null on failure.
        /// </summary>
        public List<T> GetAllRecords()
        {
            return ClsDataSetUtility.ConvertDataTableToList<T>(GetDataTable("SELECT * FROM [" + typeof(T).Name + "]", out _, out _));
        }

        /// <summary>
        /// Reads the row whose Id column equals id, or default when there is none or the read fails.
        /// </summary>
        public T GetSingleRecord(int id)
        {
            DataTable dt = GetDataTable("SELECT * FROM [" + typeof(T).Name + "] WHERE [Id] = @Id", out _, out _, new KeyValuePair<string, object>("Id", id));
            List<T> records = ClsDataSetUtility.ConvertDataTableToList<T>(dt);
            return records == null ? default : records.FirstOrDefault();
        }

        /// <summary>
        /// The same update as UpdateRecord.
        /// </summary>
        public void ModifyRecord(T record)
        {
            UpdateRecord(record);
        }

        /// <summary>
        /// Deletes the row whose Id column equals id.
        /// </summary>
        public void DeleteRecord(int id)
        {
            ExecuteNonQuery("DELETE FROM [" + typeof(T).Name + "] WHERE [Id] = @Id", out _, out _, new KeyValuePair<string, object>("Id", id));
        }
    }
}
