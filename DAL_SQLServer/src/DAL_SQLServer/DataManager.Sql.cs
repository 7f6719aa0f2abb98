using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Text;
using System.Linq;

namespace DAL_SQLServer
{
    public class SqlServerDataManager
    {
        public string smtpServer { get; set; }
        public string mailFrom { get; set; }
        public string mailPassword { get; set; }
        public string mailFromDisplayName { get; set; }
        public string mailTo { get; set; }

        /// <summary>
        /// Every query, batch and stock method opens its connection from this field, and the public
        /// sConnectionString property reads and writes the same field, so changing it between calls
        /// redirects later calls without touching a call already under way.
        /// </summary>
        private string _sConnectionString;
        public string sConnectionString
        {
            get { return this._sConnectionString; }
            set { this._sConnectionString = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlServerDataManager"/> class.
        /// </summary>
        public SqlServerDataManager()
        {
            this._sConnectionString = sConnectionString;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlServerDataManager"/> class with the specified connection string.
        /// </summary>
        /// <param name="sConnectionString">The connection string.</param>
        public SqlServerDataManager(string sConnectionString)
        {
            this._sConnectionString = sConnectionString;
        }

        /// <summary>
        /// Wraps a name in square brackets for use as a T-SQL identifier and doubles any closing
        /// bracket inside it, so the name cannot end the brackets early; for example "Stock]Db"
        /// becomes "[Stock]]Db]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Builds a T-SQL string literal by doubling each single quote inside the value; for
        /// example "Main's Store" becomes "'Main''s Store'". CreateDatabaseOLD puts an N in front
        /// of the result to make it a Unicode literal.
        /// </summary>
        private static string QuoteString(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// creates the database.
        /// </summary>
        /// <param name="sPath">The s path.</param>
        /// <param name="sDbName">Name of the s database.</param>
        /// <param name="sResultMessage">The s result message.</param>
        /// <returns></returns>
        public int CreateDatabaseOLD(string sPath, string sDbName, ref string sResultMessage)
        {
            // Both file paths come from sPath and sDbName: with sPath D:\db and sDbName Stock,
            // index 0 holds the data file D:\db\Stock.mdf and index 1 the log file
            // D:\db\Stock.ldf, and the CREATE statements below rely on that order.
            string[] sFiles = new string[2];  // 0-mdf;1-ldf
            sFiles[0] = Path.Combine(sPath, sDbName + ".mdf");
            sFiles[1] = Path.Combine(sPath, sDbName + ".ldf");

            // Detaches any existing database of that name through the configured connection first,
            // so its files are released before creation; a failure here only sets sResultMessage
            // and is otherwise ignored, which lets the call go on when no such database exists.
            string sSQL = "EXEC MASTER.dbo.sp_detach_db @dbname = N" + QuoteString(sDbName);
            Exception exReturn;
            this.ExecuteNonQuery(sSQL, out sResultMessage, out exReturn);

            try
            {
                // Repeats the detach through a fixed connection to the local SQLExpress instance's
                // master database with Windows authentication, ignoring the configured string; any
                // error is caught and only recorded in sResultMessage, so the steps after it still
                // run.
                using SqlConnection myConn = new SqlConnection(@"Data Source=.\SQLExpress;database=Master;Integrated Security=True;");
                SqlCommand myCommand = new SqlCommand("", myConn);
                myCommand.CommandText = "sys.sp_detach_db " + QuoteString(sDbName);
                myConn.Open();
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();
                myConn.Dispose();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
            }

            try
            {
                using SqlConnection myConn = new SqlConnection(@"Data Source=.\SQLExpress;database=Master;Integrated Security=True;");
                SqlCommand myCommand = new SqlCommand("", myConn);
                // Creates the database on that same fixed instance with an 8 MB data file and an 8
                // MB log file, each allowed to grow by 10% up to 2 TB; logical names get the _data
                // and _log suffixes, and names and paths pass through QuoteName and QuoteString.
                // An error is caught and only recorded.
                myCommand.CommandText = "CREATE DATABASE " + QuoteName(sDbName) + " ON PRIMARY " +
                    "(NAME = " + QuoteName(sDbName + "_data") + ", " +
                    "FILENAME = " + QuoteString(sFiles[0]) + ", " +
                    "SIZE = 8MB, " +
                    "MAXSIZE = 2TB, " +
                    "FILEGROWTH = 10%) " +
                    "LOG ON " +
                    "(NAME = " + QuoteName(sDbName + "_log") + ", " +
                    "FILENAME = " + QuoteString(sFiles[1]) + ", " +
                    "SIZE = 8MB, MAXSIZE = 2TB," +
                    "FILEGROWTH = 10%);";
                myConn.Open();
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();
                myConn.Dispose();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
            }

            // Runs the same CREATE DATABASE through the configured connection; its count and
            // message are what the caller receives, replacing any message from the earlier steps.
            // On success the count is -1, since SqlCommand reports -1 for DDL, and on failure
            // ExecuteNonQuery returns 0, so callers must read sResultMessage to tell the outcomes
            // apart.
            sSQL = "CREATE DATABASE " + QuoteName(sDbName) + " ON PRIMARY " +
                "(NAME = " + QuoteName(sDbName + "_data") + ", " +
                "FILENAME = " + QuoteString(sFiles[0]) + ", " +
                "SIZE = 8MB, " +
                "MAXSIZE = 2TB, " +
                "FILEGROWTH = 10%) " +
                "LOG ON " +
                "(NAME = " + QuoteName(sDbName + "_log") + ", " +
                "FILENAME = " + QuoteString(sFiles[1]) + ", " +
                "SIZE = 8MB, MAXSIZE = 2TB," +
                "FILEGROWTH = 10%);";
            return ExecuteNonQuery(sSQL, out sResultMessage, out exReturn);
        }

        /// <summary>
        /// Creates a database whose primary data file is the given path and then detaches it,
        /// returning 1 on success and 0 on any failure with the error text in sResultMessage.
        /// </summary>
        public int CreateDatabase(string fileName, string collation_name, ref string sResultMessage)
        {
            try
            {
                sResultMessage = "";
                // The database name is the file name without folder or extension, so
                // D:\db\Stock.mdf gives Stock, and the same name is used for the logical data
                // file.
                string nameDB = Path.GetFileNameWithoutExtension(fileName);

                // Connects to the local SQL Express instance as a user instance against tempdb
                // with Windows authentication, whatever the instance connection string says; the
                // using blocks dispose the command and connection even when a statement throws.
                using (SqlConnection sqlConnection = new SqlConnection(@"Data Source=.\sqlexpress;Initial Catalog=tempdb; Integrated Security=true;User Instance=True;"))
                {
                    sqlConnection.Open();
                    using (SqlCommand command = sqlConnection.CreateCommand())
                    {
                        // collation_name is appended after the file clause as raw T-SQL without
                        // quoting or checking, so it must hold a complete clause such as COLLATE
                        // followed by a collation name; no LOG ON clause is given, so SQL Server
                        // places the log file itself.
                        command.CommandText = string.Format(
                            @"CREATE DATABASE {0} ON PRIMARY (NAME={0}, FILENAME={1}) " + collation_name, QuoteName(nameDB), QuoteString(fileName));
                        command.ExecuteNonQuery();

                        // Detach it to have a possibility to Atach it wherever you want.
                        command.CommandText = string.Format("EXEC sp_detach_db {0}, 'true'", QuoteString(nameDB));
                        // The second argument 'true' is sp_detach_db's skipchecks flag, so
                        // statistics are not updated before the database is detached.
                        command.ExecuteNonQuery();
                    }
                }
                // Reaching this line means both the create and the detach succeeded; an error from
                // opening, creating or detaching goes to the catch and returns 0, and a database
                // created before a failed detach stays attached.
                return 1;
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Deletes all non sys databases.
        /// </summary>
        /// <param name="sqlConnection">The SQL connection.</param>
        /// <param name="sResultMessage">The s result message.</param>
        /// <returns></returns>
        public int DeleteAllNonSysDatabases(string sqlConnection, ref string sResultMessage)
        {
            // iCount is raised before each database is processed, so the return counts databases
            // attempted, including one whose drop failed and stopped the loop.
            int iCount = 0;
            sResultMessage = "";
            SqlConnection myConn = new SqlConnection(sqlConnection);
            DataSet ds = new DataSet();
            // Lists every database except master, model, msdb, tempdb, the named report-server
            // temp database and any distribution database; the CASE folds the name test and the
            // is_distributor flag into one bit, and the WHERE keeps only rows where neither holds.
            string sSQL = @"
			SELECT dtb.name AS[Database_Name] FROM master.sys.databases AS dtb
			WHERE(CAST(case when dtb.name in ('master', 'model', 'msdb', 'tempdb', 'ReportServer$SQLEXPRESSTempDB') 
			THEN 1 else dtb.is_distributor end AS bit) <> 1)
			";
            try
            {
                SqlDataAdapter da = new SqlDataAdapter(sSQL, myConn);
                // Fill opens and closes the connection by itself when it is closed, so the
                // explicit Open that follows is still needed for the per-database commands in the
                // loop.
                da.Fill(ds);

                myConn.Open();
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    iCount++;
                    try
                    {
                        // Switching to single-user with ROLLBACK IMMEDIATE rolls back other
                        // sessions' open transactions and disconnects them, so the drop that
                        // follows is not blocked by existing connections; an error here is
                        // recorded and the loop goes on.
                        sSQL = @"ALTER DATABASE " + QuoteName(dr[0].ToString()) + @" SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                        SqlCommand myCommand = new SqlCommand(sSQL, myConn);
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        sResultMessage = ex.Message;
                    }

                    // An error from DROP DATABASE is not caught inside the loop, so it reaches the
                    // outer catch and ends processing of all remaining databases in the list.
                    sSQL = @"DROP DATABASE " + QuoteName(dr[0].ToString());
                    SqlCommand myCommand2 = new SqlCommand(sSQL, myConn);
                    myCommand2.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
            }
            finally
            {
                // The connection closes whether the loop finished or stopped early; sResultMessage
                // holds the last recorded error, if any, and earlier messages are lost.
                myConn.Close();
            }
            return iCount;
        }

        /// <summary>
        /// Deletes the database.
        /// </summary>
        /// <param name="sqlConnection">The SQL connection.</param>
        /// <param name="dbName">Name of the database.</param>
        /// <param name="sResultMessage">The s result message.</param>
        public void DeleteDatabase(string sqlConnection, string dbName, ref string sResultMessage)
        {
            sResultMessage = "";
            string sSQL = "";
            SqlConnection myConn = new SqlConnection(sqlConnection);
            // The given connection is opened before the try, so a bad connection string or an
            // unreachable server throws to the caller instead of being reported through
            // sResultMessage.
            myConn.Open();
            try
            {
                try
                {
                    // The name is bracket-quoted inline with each closing bracket doubled, the
                    // same rule as QuoteName; this step forces other sessions off the database,
                    // and its error only sets sResultMessage.
                    sSQL = @"ALTER DATABASE [" + dbName?.Replace("]", "]]") + @"] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                    SqlCommand myCommand = new SqlCommand(sSQL, myConn);
                    myCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    sResultMessage = ex.Message;
                }

                // A drop error is caught by the outer handler and replaces any earlier message; in
                // every case the connection is closed in finally.
                sSQL = @"DROP DATABASE [" + dbName?.Replace("]", "]]") + @"]";
                SqlCommand myCommand2 = new SqlCommand(sSQL, myConn);
                myCommand2.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
            }
            finally
            {
                myConn.Close();
            }
        }


        /// <summary>
        /// Execute Nonquery for Multi Line
        /// </summary>
        /// <param name="sSQL"></param>
        /// <param name="sResultMessage"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sSQL, DataTable dt, out string sResultMessage, out Exception exReturn)
        {
            // Runs sSQL once per row of dt inside one ReadCommitted transaction, binding every
            // column as a parameter named "@" plus the column name, so sSQL must use those names
            // and the column names must form valid parameter names.
            exReturn = null;
            SqlCommand myCommand = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            // The connection opens and the transaction begins before the try, so a failure at this
            // point propagates as an exception instead of coming back through sResultMessage.
            myConnection.Open();
            SqlTransaction myTrans = null;
            myTrans = myConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            myCommand.Connection = myConnection;
            myCommand.Transaction = myTrans;
            int iRowCount = 0;
            try
            {
                // An empty dt runs no statement, commits an empty transaction and returns 0 with
                // an empty message, the same result as a batch whose statements matched nothing.
                foreach (DataRow dr in dt.Rows)
                {
                    // A SqlDataAdapter built from myCommand uses it as its SelectCommand, so
                    // adapter.SelectCommand.Parameters is myCommand's own collection; clearing it
                    // for each row keeps the previous row's parameters from staying bound, which
                    // would send duplicate names and fail the command.
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    foreach (DataColumn dc in dt.Columns)
                    {
                        if (dr[dc.ColumnName] == null)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, dr[dc.ColumnName]);
                    }
                    myCommand.CommandText = sSQL;
                    // The return sums rows affected, not rows of dt: three rows whose statement
                    // each updates two records return 6.
                    iRowCount += myCommand.ExecuteNonQuery();
                }
                // Commit is reached only after every row has succeeded, so the batch is all or
                // nothing.
                myTrans.Commit();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                try
                {
                    // A rollback error, for example when the server has already ended the
                    // transaction, is swallowed so the original exception is the one reported.
                    myTrans.Rollback();
                }
                catch { }
                // The message ends with the rows-affected total reached before the failure, which
                // equals the zero-based index of the failing row only when each earlier row
                // affected exactly one record; exReturn carries the actual exception, and the
                // return is 0 after everything has been rolled back.
                sResultMessage = "Error occured at row: " + iRowCount.ToString();
                exReturn = ex;
                return 0;
            }
            finally
            {
                myConnection.Close();
            }
            sResultMessage = "";
            return iRowCount;
        }

        /// <summary>
        /// Execute Nonquery 
        /// </summary>
        /// <param name="sSQL"></param>
        /// <param name="sResultMessage"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sSQL, out string sResultMessage, List<KeyValuePair<object, object>> listKeyValuePair, out Exception exReturn)
        {
            // Executes one text command with parameters from listKeyValuePair, each named "@" plus
            // the key's ToString and a null value sent as DBNull; no transaction is used, and the
            // using blocks dispose the command and connection on every path.
            exReturn = null;
            try
            {
                int iRowsAffected;
                using (SqlConnection myConnection = new SqlConnection(this._sConnectionString))
                {
                    using (SqlCommand myCommand = new SqlCommand(sSQL, myConnection))
                    {
                        myCommand.CommandType = CommandType.Text;
                        // The adapter is used only to reach myCommand's parameter collection
                        // through SelectCommand; it never fills anything.
                        SqlDataAdapter adapter = new SqlDataAdapter(myCommand);
                        foreach (KeyValuePair<object, object> keyValue in listKeyValuePair)
                        {
                            if (keyValue.Value == null)
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key.ToString(), DBNull.Value);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key.ToString(), keyValue.Value);
                        }
                        myConnection.Open();
                        // The value returned is the rows-affected count from ExecuteNonQuery, not
                        // an identity value, and it is -1 for statements that report no row count.
                        iRowsAffected = myCommand.ExecuteNonQuery();
                    }
                }
                sResultMessage = "";
                return iRowsAffected;
            }
            catch (Exception ex)
            {
                // On failure the method returns 0, the same value as a statement that matched no
                // rows, so callers must check exReturn or sResultMessage to tell the two apart.
                sResultMessage = ex.Message;
                StringBuilder sbParams = new StringBuilder();
                sbParams.AppendLine();
                foreach (KeyValuePair<object, object> keyValue in listKeyValuePair)
                {
                    if (keyValue.Value == null)
                    {
                        sbParams.Append("@" + keyValue.Key.ToString());
                        sbParams.Append(DBNull.Value);
                    }
                    else
                    {
                        sbParams.Append("@" + keyValue.Key.ToString());
                        sbParams.Append(keyValue.Value);
                    }
                    sbParams.AppendLine();
                }
                exReturn = ex;
                return 0;
            }
        }
        /// <summary>
        /// Runs one plain text command with no parameters and no transaction, returning rows
        /// affected, or 0 with the message and exception on failure.
        /// </summary>
        public int ExecuteNonQuery(string sSQL, out string sResultMessage, out Exception exReturn)
        {
            // Any values in sSQL must already be written into the text by the caller, since
            // nothing is bound; CreateDatabaseOLD, for one, passes text built with QuoteName and
            // QuoteString.
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            exReturn = null;
            sResultMessage = "";
            try
            {
                myConnection.Open();
                SqlCommand cmd = myConnection.CreateCommand();
                cmd.CommandText = sSQL;
                // The count is -1 for DDL, or when the batch reports no count, so a successful
                // CREATE returns -1 while a failure returns 0.
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return 0;
            }
            finally
            {
                // Close runs in finally whether Open or the command succeeded or threw, so the
                // connection is released on every path.
                myConnection.Close();
            }
        }


        /// <summary>
        /// Executes the non query server.
        /// </summary>
        /// <param name="sSQLScript">The s SQL script.</param>
        /// <param name="sResultMessage">The s result message.</param>
        /// <param name="exReturn">The ex return.</param>
        /// <returns></returns>
        public int ExecuteNonQueryServer(string sSQLScript, out string sResultMessage, out Exception exReturn)
        {
            // Runs a script made of batches separated by GO lines, each batch as its own command,
            // because GO is not T-SQL and the server rejects it inside a command.
            sResultMessage = "";
            exReturn = null;
            int iRowsAffected = 0;
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            try
            {
                myConnection.Open();
                // The pattern matches a line holding only GO, in any letter case and with optional
                // surrounding whitespace, because Multiline makes ^ and $ match at line breaks;
                // "CREATE TABLE t (a int)\nGO\nINSERT t VALUES (1)\nGO" splits into two batches
                // and an empty tail, which the Trim check skips.
                foreach (string line in System.Text.RegularExpressions.Regex.Split(sSQLScript, "^\\s*GO\\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                {
                    if (line.Trim() != "")
                    {
                        using (SqlCommand myCommand = new SqlCommand(line, myConnection))
                        {
                            // iRowsAffected is overwritten by each batch, so the return is the
                            // count from the last non-empty batch only, -1 when that batch is DDL.
                            iRowsAffected = myCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure sResultMessage receives the whole script, not the error text, the
                // error itself is in exReturn, and batches that already ran stay applied because
                // no transaction wraps them.
                sResultMessage = sSQLScript;
                exReturn = ex;
                iRowsAffected = 0;
            }
            finally
            {
                myConnection.Close();
            }
            return iRowsAffected;
        }


        public int ExecuteNonQuery(string sSQL, string sUpdateDt, string sUserName, DataTable dt,
            ref string sResultMessage, ref int iLastID, string[] parameters, out Exception exReturn)
        {
            // Runs sSQL once per row of dt inside one ReadCommitted transaction but binds only the
            // names listed in parameters: UpdateDt and UpdtUser come from sUpdateDt and sUserName,
            // and every other name from the row column of that name, which must exist or the row
            // throws and the whole batch rolls back.
            exReturn = null;
            SqlCommand myCommand = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            myConnection.Open();
            SqlTransaction myTrans = null;
            myTrans = myConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            myCommand.Connection = myConnection;
            myCommand.Transaction = myTrans;
            int iRowCount = 0;
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // iRowCount counts rows of dt and is raised before the statement runs, so
                    // after a failure "Error occured at row: N" gives the one-based position of
                    // the failing row; a failure on the third row reports 3.
                    iRowCount++;
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    foreach (string Parameter in parameters)
                    {
                        // Names are compared exactly and case-sensitively, so a listed name such
                        // as updatedt is read from the row instead of from sUpdateDt.
                        if (Parameter == "UpdateDt")
                            adapter.SelectCommand.Parameters.AddWithValue("@" + Parameter, sUpdateDt);
                        else if (Parameter == "UpdtUser")
                            adapter.SelectCommand.Parameters.AddWithValue("@" + Parameter, sUserName);
                        else if (dr[Parameter] == null)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + Parameter, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + Parameter, dr[Parameter]);
                    }
                    myCommand.CommandText = sSQL;
                    myCommand.ExecuteNonQuery();
                }
                sSQL = "SELECT @@IDENTITY";
                using (SqlCommand myCommand2 = new SqlCommand(sSQL, myConnection, myTrans))
                {
                    myCommand2.CommandType = CommandType.Text;
                    iLastID = Convert.ToInt32(myCommand2.ExecuteScalar());
                }
                myTrans.Commit();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                try
                {
                    myTrans.Rollback();
                }
                catch { }
                exReturn = ex;
                sResultMessage = "Error occured at row: " + iRowCount.ToString();
                return 0;
            }
            finally
            {
                myConnection.Close();
            }
            // On success the return is the number of rows of dt processed, not the rows affected
            // by the statements.
            return iRowCount;
        }

        /// <summary>
        /// Execute Nonquery for Multi Line
        /// </summary>
        /// <param name="sSQL"></param>
        /// <param name="sResultMessage"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sSQL, string sUserName, DataTable dt, string[] parameters, out string sResultMessage, out Exception exReturn)
        {
            // Works like the batch overload that takes sUpdateDt, but stamps UpdateDt with the
            // current UTC time and uses a named transaction; the connection sits in a using block,
            // so it is disposed even when the rollback path runs.
            exReturn = null;
            sResultMessage = "";
            int iRowCount = 0;
            using (SqlConnection myConnection = new SqlConnection(this._sConnectionString))
            {
                myConnection.Open();
                SqlCommand myCommand = myConnection.CreateCommand();
                SqlTransaction myTrans = myConnection.BeginTransaction("SampleTransaction");

                myCommand.Connection = myConnection;
                myCommand.Transaction = myTrans;

                SqlDataAdapter adapter = new SqlDataAdapter();
                try
                {
                    // The command text is set once before the loop because only the parameter
                    // values change from row to row.
                    myCommand.CommandText = sSQL;
                    foreach (DataRow dr in dt.Rows)
                    {
                        iRowCount++;
                        adapter = new SqlDataAdapter(myCommand);
                        adapter.SelectCommand.Parameters.Clear();
                        foreach (string Parameter in parameters)
                        {
                            if (Parameter == "UpdateDt")
                                adapter.SelectCommand.Parameters.AddWithValue("@" + Parameter, DateTime.UtcNow);
                            else if (Parameter == "UpdtUser")
                                adapter.SelectCommand.Parameters.AddWithValue("@" + Parameter, sUserName);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + Parameter, dr[Parameter]);
                        }
                        // Row values are bound as they are, so a DBNull in a column reaches the
                        // server as NULL, and a name missing from dt throws and rolls back the
                        // batch.
                        myCommand.ExecuteNonQuery();
                    }
                    myTrans.Commit();
                }
                catch (Exception ex)
                {
                    // On failure the count is reset to 0 and the error is returned; a rollback
                    // error is written to the console so it does not replace the original
                    // exception.
                    sResultMessage = ex.Message;
                    exReturn = ex;
                    iRowCount = 0;
                    try
                    {
                        myTrans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                        Console.WriteLine("  Message: {0}", ex2.Message);
                    }
                }
            }
            return iRowCount;
        }

        /// <summary>
        /// Execute Nonquery 
        /// </summary>
        /// <param name="sSQL"></param>
        /// <param name="sResultMessage"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sSQL_SELECT, string sSQL_INSERT,
                DataTable dt, out string sResultMessage, out Exception exReturn)
        {
            // Inserts each row of dt only when sSQL_SELECT finds no match for it, all inside one
            // ReadCommitted transaction; rows that already exist are skipped, never updated.
            exReturn = null;
            sResultMessage = "";
            DataSet ds = new DataSet();
            SqlCommand myCommand = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            myConnection.Open();
            SqlTransaction myTrans = null;
            myTrans = myConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            myCommand.Connection = myConnection;
            myCommand.Transaction = myTrans;
            int iRowCount = 0;
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Each row starts from an empty parameter set, and the same myCommand serves
                    // the lookup through adapter.Fill and the insert through ExecuteNonQuery.
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    // Only columns whose "@" name occurs in sSQL_SELECT are bound for the lookup,
                    // so the select can test a key subset while dt carries every column the insert
                    // needs; a DBNull cell turns " = @Name" into " IS NULL " for this row only.
                    string sSQL_ROW = sSQL_SELECT;
                    foreach (DataColumn dc in dt.Columns)
                    {
                        if (sSQL_SELECT.Contains("@" + dc.ColumnName))
                        {
                            if (dr[dc.ColumnName] == DBNull.Value)
                                sSQL_ROW = sSQL_ROW.Replace(" = @" + dc.ColumnName, " IS NULL ");
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, dr[dc.ColumnName]);
                        }
                    }
                    myCommand.CommandText = sSQL_ROW;
                    ds = new DataSet();
                    // Fill runs the lookup on myCommand, which carries the transaction, so it sees
                    // rows inserted earlier in this same batch; a key that appears twice in dt is
                    // inserted once and skipped the second time.
                    adapter.Fill(ds);
                    // An empty result means the row is new; the parameters are then rebuilt from
                    // every column, with UpdateDt given the current UTC time, because the insert
                    // needs the full set and not the lookup subset.
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        adapter = new SqlDataAdapter(myCommand);
                        adapter.SelectCommand.Parameters.Clear();
                        foreach (DataColumn dc in dt.Columns)
                        {
                            if (dc.ColumnName == "UpdateDt")
                                adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, DateTime.UtcNow);
                            else if (dr[dc.ColumnName] == null)
                                adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, Convert.DBNull);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, dr[dc.ColumnName]);
                        }
                        myCommand.CommandText = sSQL_INSERT;
                        myCommand.ExecuteNonQuery();
                        // The count rises only for inserted rows: with five rows of which two
                        // already exist, the method returns 3 and sResultMessage reads "Item
                        // already exists!".
                        iRowCount++;
                    }
                    else
                    {
                        // The message is set for any skipped row and is not cleared by later
                        // inserts, so it only shows that at least one row was skipped.
                        sResultMessage = "Item already exists!";
                    }
                }
                myTrans.Commit();
            }
            catch (Exception ex)
            {
                // Any failure rolls back every insert made so far and returns 0; in this overload
                // sResultMessage keeps the exception text.
                sResultMessage = ex.Message;
                try
                {
                    myTrans.Rollback();
                }
                catch { }
                exReturn = ex;
                return 0;
            }
            finally
            {
                myConnection.Close();
            }
            return iRowCount;
        }

        /// <summary>
        /// Execute Nonquery 
        /// </summary>
        /// <param name="sSQL"></param>
        /// <param name="sResultMessage"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sSQL_SELECT, string sSQL_INSERT, string sSQL_UPDATE,
                DataTable dt, out string sResultMessage, out Exception exReturn)
        {
            // For each row of dt, looks the row up with sSQL_SELECT, then runs sSQL_INSERT when
            // nothing is found or sSQL_UPDATE otherwise, all in one ReadCommitted transaction;
            // every column is bound for all three statements.
            exReturn = null;
            sResultMessage = "";
            DataSet ds = new DataSet();
            SqlCommand myCommand = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            myConnection.Open();
            SqlTransaction myTrans = null;
            myTrans = myConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            myCommand.Connection = myConnection;
            myCommand.Transaction = myTrans;
            int iRowCount = 0;
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    foreach (DataColumn dc in dt.Columns)
                    {
                        if (dr[dc.ColumnName] == null)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, dr[dc.ColumnName]);
                    }
                    // The lookup is bound with the row's own UpdateDt value, while the write below
                    // is bound with the current UTC time in its place.
                    myCommand.CommandText = sSQL_SELECT;
                    ds = new DataSet();
                    // The lookup runs inside the transaction and sees this batch's own writes, so
                    // a key that appears twice in dt is inserted the first time and updated the
                    // second.
                    adapter.Fill(ds);

                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    foreach (DataColumn dc in dt.Columns)
                    {
                        if (dc.ColumnName == "UpdateDt")
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, DateTime.UtcNow);
                        else if (dr[dc.ColumnName] == null)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, dr[dc.ColumnName]);
                    }

                    // Only whether the lookup returned any row decides the statement; the returned
                    // values are never read.
                    if (ds.Tables[0].Rows.Count == 0)
                        myCommand.CommandText = sSQL_INSERT;
                    else
                        myCommand.CommandText = sSQL_UPDATE;
                    // The return sums the rows affected by inserts and updates, so an update that
                    // touches several records counts each of them.
                    iRowCount += myCommand.ExecuteNonQuery();
                }
                myTrans.Commit();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                try
                {
                    myTrans.Rollback();
                }
                catch { }
                exReturn = null;
                exReturn = ex;
                // The row number in the message is that running total, not the position of the
                // failing row; exReturn carries the real error, and all writes are rolled back.
                sResultMessage = "Error occured at row: " + iRowCount.ToString();
                return 0;
            }
            finally
            {
                myConnection.Close();
            }
            return iRowCount;
        }

        /// <summary>
        /// Execute Nonquery 
        /// </summary>
        /// <param name="sSQL"></param>
        /// <param name="sResultMessage"></param>
        /// <returns></returns>
        public int ExecuteNonQueryUpdateOrInsert(string sSQL_UPDATE, string sSQL_INSERT, out string sResultMessage,
            List<KeyValuePair<object, object>> listKeyValuePair, out Exception exReturn)
        {
            // Binds one parameter set from listKeyValuePair, giving any key named UpdateDt the
            // current UTC time and a null value DBNull, and uses it for both statements in one
            // ReadCommitted transaction.
            exReturn = null;
            sResultMessage = "";
            DataSet ds = new DataSet();
            SqlCommand myCommand = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            myConnection.Open();
            SqlTransaction myTrans = null;
            myTrans = myConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            myCommand.Connection = myConnection;
            myCommand.Transaction = myTrans;
            int iRowCount = 0;
            try
            {
                adapter = new SqlDataAdapter(myCommand);
                adapter.SelectCommand.Parameters.Clear();
                foreach (KeyValuePair<object, object> keyValue in listKeyValuePair)
                {
                    if (keyValue.Key.ToString() == "UpdateDt")
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key.ToString(), DateTime.UtcNow);
                    else if (keyValue.Value == null)
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key.ToString(), DBNull.Value);
                    else
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key.ToString(), keyValue.Value);
                }

                // The update runs first and the insert only when the update affects no record:
                // with no matching record the update gives 0, the insert gives 1 and the method
                // returns 1, while an update matching three records returns 3 and inserts nothing.
                myCommand.CommandText = sSQL_UPDATE;
                iRowCount += myCommand.ExecuteNonQuery();
                if (iRowCount == 0)
                {
                    myCommand.CommandText = sSQL_INSERT;
                    iRowCount += myCommand.ExecuteNonQuery();
                }
                myTrans.Commit();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                // The count in this message is always 0, since the update either failed or
                // affected nothing before the insert ran; both statements are rolled back and the
                // exception goes to exReturn.
                sResultMessage = "Error occured at row: " + iRowCount.ToString();
                try
                {
                    myTrans.Rollback();
                }
                catch { }
                exReturn = ex;
                return 0;
            }
            finally
            {
                myConnection.Close();
            }
            return iRowCount;
        }

        /// <summary>
        /// Execute Nonquery from 2 queries (not implemented, always returns 0).
        /// </summary>
        /// <param name="sSQL1"></param>
        /// <param name="sSQL2"></param>
        /// <param name="sResultMessage"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sSQL1, string sSQL2, ref string sResultMessage, string[] parameters1, string[] parameters2)
        {
            return 0;
        }

        /// <summary>
        /// Execute Nonquery 
        /// </summary>
        /// <param name="sSQL"></param>
        /// <param name="sResultMessage"></param>
        /// <returns></returns>
        public int ExecuteNonQuery_SP(string sQuery, out string sResultMessage, IDictionary<string, object> parameters, out Exception exReturn)
        {
            // Calls the stored procedure named by sQuery and binds each dictionary entry as "@"
            // plus its key, so the keys must match the procedure's parameter names without the @.
            exReturn = null;
            int iRowsAffected = 0;
            sResultMessage = "";
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            try
            {
                using (var myCommand = myConnection.CreateCommand())
                {
                    myCommand.CommandText = sQuery;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    foreach (var param in parameters)
                    {
                        myCommand.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                    }
                    myConnection.Open();
                    // The result is the rows-affected count the procedure reports, -1 when it sets
                    // NOCOUNT ON; on failure it stays 0 and sResultMessage holds the error text.
                    iRowsAffected = myCommand.ExecuteNonQuery();
                    myConnection.Close();
                }
            }
            catch (Exception ex)
            {
                myConnection.Close();
                sResultMessage = ex.Message;
                exReturn = ex;
                return iRowsAffected;
            }
            finally
            {
                // finally closes and disposes the connection on every path, including the early
                // return from the catch.
                myConnection.Close();
                myConnection.Dispose();
            }
            return iRowsAffected;
        }

        /// <summary>
        /// Execute Nonquery for Multi Line
        /// </summary>
        /// <param name="sSQL"></param>
        /// <param name="sResultMessage"></param>
        /// <returns></returns>
        public int ExecuteNonQuery_SP(string sSQL, string sUserName, DataTable dt, string[] parameters, out string sResultMessage, out Exception exReturn)
        {
            // Runs the stored procedure sSQL once per row of dt in one named transaction, binding
            // the listed names as the text overload does: UpdateDt gets the current UTC time,
            // UpdtUser gets sUserName, and every other name gets the row column of that name.
            int iRowCount = 0;
            sResultMessage = "";
            exReturn = null;
            using (SqlConnection myConnection = new SqlConnection(this._sConnectionString))
            {
                myConnection.Open();
                SqlCommand myCommand = myConnection.CreateCommand();
                myCommand.CommandType = CommandType.StoredProcedure;
                SqlTransaction myTrans = myConnection.BeginTransaction("SampleTransaction");

                myCommand.Connection = myConnection;
                myCommand.Transaction = myTrans;

                SqlDataAdapter adapter = new SqlDataAdapter();
                try
                {
                    myCommand.CommandText = sSQL;
                    foreach (DataRow dr in dt.Rows)
                    {
                        // The return is the number of rows of dt processed; a failure on any row
                        // rolls all of them back, resets the count and returns 0.
                        iRowCount++;
                        adapter = new SqlDataAdapter(myCommand);
                        adapter.SelectCommand.Parameters.Clear();
                        foreach (string Parameter in parameters)
                        {
                            if (Parameter == "UpdateDt")
                                adapter.SelectCommand.Parameters.AddWithValue("@" + Parameter, DateTime.UtcNow);
                            else if (Parameter == "UpdtUser")
                                adapter.SelectCommand.Parameters.AddWithValue("@" + Parameter, sUserName);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + Parameter, dr[Parameter]);
                        }
                        myCommand.ExecuteNonQuery();
                    }
                    myTrans.Commit();
                }
                catch (Exception ex)
                {
                    sResultMessage = ex.Message;
                    exReturn = ex;
                    iRowCount = 0;
                    try
                    {
                        myTrans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                        Console.WriteLine("  Message: {0}", ex2.Message);
                    }
                }
            }
            return iRowCount;
        }

        /// <summary>
        /// Execute Nonquery 
        /// </summary>
        /// <param name="sSQL"></param>
        /// <param name="sResultMessage"></param>
        /// <returns></returns>
        public int ExecuteNonQueryInsertAndUpdate(string sSQL_INSERT, string sSQL_UPDATE,
            DataTable dt, out string sResultMessage, out Exception exReturn)
        {
            // For every row of dt, runs sSQL_INSERT and then sSQL_UPDATE with the same parameters
            // in one ReadCommitted transaction, so the update sees the record the insert has just
            // added even though nothing is committed yet.
            exReturn = null;
            sResultMessage = "";
            SqlCommand myCommand = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            myConnection.Open();
            SqlTransaction myTrans = null;
            myTrans = myConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            myCommand.Connection = myConnection;
            myCommand.Transaction = myTrans;
            int iRowCount = 0;
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    //Insert first record
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    foreach (DataColumn dc in dt.Columns)
                    {
                        if (dc.ColumnName == "UpdateDt")
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, DateTime.UtcNow);
                        else if (dr[dc.ColumnName] == null)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, dr[dc.ColumnName]);
                    }
                    myCommand.CommandText = sSQL_INSERT;
                    iRowCount += myCommand.ExecuteNonQuery();

                    //Then run the update statement for the same row
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    // The parameters are rebuilt the same way before the update, so UpdateDt takes
                    // a fresh UTC time that can differ slightly from the one bound to the insert.
                    foreach (DataColumn dc in dt.Columns)
                    {
                        if (dc.ColumnName == "UpdateDt")
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, DateTime.UtcNow);
                        else if (dr[dc.ColumnName] == null)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + dc.ColumnName, dr[dc.ColumnName]);
                    }
                    myCommand.CommandText = sSQL_UPDATE;
                    // Both counts are added: two rows whose insert and update each affect one
                    // record return 4.
                    iRowCount += myCommand.ExecuteNonQuery();
                }
                myTrans.Commit();
            }
            catch (Exception ex)
            {
                // In this overload the message holds only the running total as the row number; the
                // exception text is only in exReturn.
                sResultMessage = "Error occured at row: " + iRowCount.ToString();
                try
                {
                    myTrans.Rollback();
                }
                catch { }
                exReturn = ex;
                return 0;
            }
            finally
            {
                myConnection.Close();
            }
            return iRowCount;
        }

        /// <summary>
        /// Execute Scalar.
        /// </summary>
        /// <param name="sSQL">The command.</param>
        /// <param name="sResultMessage">The result message.</param>
        /// <returns></returns>
        public long ExecuteScalar(string sSQL, out string sResultMessage, out Exception exReturn)
        {
            // Runs sSQL with no parameters and no transaction, returning the first column of the
            // first row as a long.
            exReturn = null;
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            try
            {
                myConnection.Open();
                var cmd = myConnection.CreateCommand();
                cmd.CommandText = sSQL;

                // A NULL value and an empty result both give 0, since the DBNull check catches the
                // first and Convert.ToInt64 of a null object gives 0; fractions are rounded to the
                // nearest even on a tie, so 2.5 gives 2.
                var obj = cmd.ExecuteScalar();
                if (!(obj is DBNull))
                {
                    var _scalarValue = Convert.ToInt64(obj);
                    sResultMessage = "";
                    return _scalarValue;
                }
                else
                {
                    sResultMessage = "";
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including text that cannot convert to a number, returns -1, which a
                // caller can tell from a real -1 result only through exReturn.
                sResultMessage = ex.Message;
                exReturn = ex;
                return -1;
            }
            finally
            {
                myConnection.Close();
            }
        }

        /// <summary>
        /// Gets the table data from Sql Server
        /// </summary>
        /// <param name="sQuery">The command.</param>
        /// <param name="sResultMessage">The result message.</param>
        /// <returns></returns>
        public DataTable GetDataTable(string sQuery, out string sResultMessage,
            IDictionary<string, object> parameters, out Exception exReturn)
        {
            // Fills a new DataTable from a text query with "@"-prefixed parameters from the
            // dictionary; the return is the filled table, possibly with no rows, or null on
            // failure with the error in sResultMessage and exReturn.
            exReturn = null;
            DataTable dataTable = new DataTable();
            sResultMessage = "";
            try
            {
                using (SqlConnection myConnection = new SqlConnection(this._sConnectionString))
                using (var myCommand = myConnection.CreateCommand())
                {
                    myCommand.CommandText = sQuery;
                    myCommand.CommandType = CommandType.Text;
                    // A null dictionary makes this loop throw, which the catch turns into a null
                    // return; GetDataTable_SP checks for null instead.
                    foreach (var param in parameters)
                    {
                        myCommand.Parameters.AddWithValue("@" + param.Key, param.Value);
                    }
                    SqlDataAdapter adapter = new SqlDataAdapter(myCommand);
                    myConnection.Open();
                    // Fill builds the columns from the result, so a query that returns no rows
                    // still yields an empty table with its schema, not null.
                    adapter.Fill(dataTable);
                    adapter.Dispose();
                    myConnection.Close();
                }
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return null;
            }
            return dataTable;
        }

        /// <summary>
        /// Execute Scalar Store Procedure
        /// </summary>
        /// <param name="sQuery">The command.</param>
        /// <param name="sResultMessage">The result message.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public int ExecuteScalar_SP(string sQuery, out string sResultMessage, IDictionary<string, object> parameters, out Exception exReturn)
        {
            // Calls the stored procedure and converts the first column of the first row to int; no
            // rows gives 0, while a NULL value or one that does not fit an int throws inside the
            // try and also comes back as 0, with the error text and exception set.
            int iIdentity = 0;
            sResultMessage = "";
            exReturn = null;
            // The connection string is read through the sConnectionString property, which returns
            // the same field the other methods use.
            SqlConnection myConnection = new SqlConnection(this.sConnectionString);
            try
            {
                using (var myCommand = myConnection.CreateCommand())
                {
                    myCommand.CommandText = sQuery;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    foreach (var param in parameters)
                    {
                        myCommand.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                    }
                    myConnection.Open();
                    iIdentity = Convert.ToInt32(myCommand.ExecuteScalar());
                    myConnection.Close();
                }
            }
            catch (Exception ex)
            {
                myConnection.Close();
                sResultMessage = ex.Message;
                exReturn = ex;
                return iIdentity;
            }
            finally
            {
                myConnection.Close();
                myConnection.Dispose();
            }
            return iIdentity;
        }

        /// <summary>
        /// Gets the datatable from the Procedure.
        /// </summary>
        /// <param name="sQuery">The command.</param>
        /// <param name="sResultMessage">The result message.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public DataTable GetDataTable_SP(string sQuery, out string sResultMessage,
            IDictionary<string, object> parameters, out Exception exReturn)
        {
            // Works like GetDataTable but calls a stored procedure and accepts a null dictionary,
            // in which case the procedure runs with no parameters.
            DataTable dataTable = new DataTable();
            sResultMessage = "";
            exReturn = null;
            try
            {
                using (SqlConnection myConnection = new SqlConnection(this._sConnectionString))
                using (var myCommand = myConnection.CreateCommand())
                {
                    myCommand.CommandText = sQuery;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            myCommand.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                        }
                    }
                    SqlDataAdapter adapter = new SqlDataAdapter(myCommand);
                    myConnection.Open();
                    adapter.Fill(dataTable);
                    adapter.Dispose();
                    myConnection.Close();
                }
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return null;
            }
            return dataTable;
        }

        /// <summary>
        /// Gets the schema tables.
        /// </summary>
        /// <param name="exReturn">The ex return.</param>
        /// <returns></returns>
        public System.Data.DataTable GetSchemaTables(out Exception exReturn)
        {
            // Returns the connection's Tables schema collection, one row per table or view with
            // its catalog, schema, name and type; only SqlException is caught, so other errors,
            // such as an empty connection string, reach the caller.
            SqlConnection Connection = new SqlConnection(_sConnectionString);
            exReturn = null;
            try
            {
                Connection.Open();
                System.Data.DataTable schemaTable = Connection.GetSchema("Tables");
                Connection.Close();
                return schemaTable;
            }
            catch (SqlException sqlEx)
            {
                Connection.Close();
                exReturn = sqlEx;
                return null;
            }
        }

        /// <summary>
        /// Execute Non Query Store Procedure
        /// </summary>
        /// <param name="sQueryName">The command.</param>
        /// <param name="sResultMessage">The result message.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public int ExecuteNonQuery_SP(string sQueryName, out string sResultMessage, out Exception exReturn, params KeyValuePair<object, object>[] parameters)
        {
            // Calls the stored procedure with the given pairs bound as "@" plus each key's text;
            // iRowsAffected starts at -1, so a failure before the call completes returns -1,
            // which is also what a procedure with NOCOUNT ON returns, and only exReturn tells the
            // two apart.
            int iRowsAffected = -1;
            sResultMessage = "";
            exReturn = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(this._sConnectionString))
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sQueryName;
                        command.CommandType = CommandType.StoredProcedure;
                        // An explicitly passed null array skips binding and runs the procedure
                        // without arguments.
                        if (parameters != null)
                            foreach (var param in parameters)
                            {
                                command.Parameters.AddWithValue("@" + param.Key?.ToString(), param.Value ?? DBNull.Value);
                            }
                        connection.Open();
                        iRowsAffected = command.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return iRowsAffected;
            }

            return iRowsAffected;
        }

        /// <summary>
        /// Execute Non Query with unknown params
        /// </summary>
        /// <param name="sSQL"></param>
        /// <param name="iLastId"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sSQL, ref int iLastId, ref string sResultMessage, params KeyValuePair<string, object>[] parameters)
        {
            // Binds each pair as "@" plus its key (null as DBNull), runs sSQL and reads
            // @@IDENTITY on the same connection into iLastId, left as it is when no identity was
            // produced; returns the rows affected, or 0 with the message on failure.
            try
            {
                using (SqlConnection myConnection = new SqlConnection(this._sConnectionString))
                using (SqlCommand myCommand = new SqlCommand(sSQL, myConnection))
                {
                    foreach (KeyValuePair<string, object> param in parameters)
                        myCommand.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                    myConnection.Open();
                    int iRowsAffected = myCommand.ExecuteNonQuery();
                    myCommand.Parameters.Clear();
                    myCommand.CommandText = "SELECT @@IDENTITY";
                    object oIdentity = myCommand.ExecuteScalar();
                    if (!(oIdentity is DBNull))
                        iLastId = Convert.ToInt32(oIdentity);
                    sResultMessage = "";
                    return iRowsAffected;
                }
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Gets the sequence.
        /// </summary>
        /// <param name="sField">The s field.</param>
        /// <param name="sResultMessage">The s result message.</param>
        /// <returns></returns>
        public int GetSequence(string sField, ref string sResultMessage)
        {
            // Increments tbSequence.<sField> and reads it back in one transaction, as
            // InsertInto_tbPartAllocationByPart does inline; -1 with the message on failure.
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            try
            {
                myConnection.Open();
                SqlTransaction myTrans = myConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                SqlCommand myCommand = new SqlCommand("UPDATE tbSequence SET " + sField + " = " + sField + " + 1", myConnection, myTrans);
                myCommand.ExecuteNonQuery();
                myCommand.CommandText = "SELECT " + sField + " FROM tbSequence ";
                int iSequence = Convert.ToInt32(myCommand.ExecuteScalar());
                myTrans.Commit();
                return iSequence;
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                return -1;
            }
            finally
            {
                myConnection.Close();
            }
        }

        /// <summary>
        /// Adds the part transaction.
        /// </summary>
        /// <param name="iTransactionType">Type of the i transaction.</param>
        /// <param name="sPartNo">The s part no.</param>
        /// <param name="txtReasonAddReceipt">The TXT reason add receipt.</param>
        /// <param name="txtNoteAddReceipt">The TXT note add receipt.</param>
        /// <param name="HiddenWarehouseNameAddReceipt">The hidden warehouse name add receipt.</param>
        /// <param name="HiddenLocationIdAddReceipt">The hidden location id add receipt.</param>
        /// <param name="txtReasonAddIssue">The TXT reason add issue.</param>
        /// <param name="txtNoteAddIssue">The TXT note add issue.</param>
        /// <param name="HiddenWarehouseNameAddIssue">The hidden warehouse name add issue.</param>
        /// <param name="HiddenLocationIdAddIssue">The hidden location id add issue.</param>
        /// <param name="txtQtyBeingMoved">The TXT qty being moved.</param>
        /// <param name="sUserName">Name of the s user.</param>
        /// <param name="sUpdateDt">The s update dt.</param>
        /// <param name="sResultMessage">The s result message.</param>
        /// <returns></returns>
        public int AddPartTransaction(
            int iTransactionType,
            string sPartNo,
            string txtReasonAddReceipt,
            string txtNoteAddReceipt,
            string HiddenWarehouseNameAddReceipt,
            string HiddenLocationIdAddReceipt,
            string txtReasonAddIssue,
            string txtNoteAddIssue,
            string HiddenWarehouseNameAddIssue,
            string HiddenLocationIdAddIssue,
            string txtQtyBeingMoved,
            string sUserName,
            string sUpdateDt,
            ref string sResultMessage
        )
        {
            return InsertInto_tbPartAllocationByPart(iTransactionType, sPartNo, txtReasonAddReceipt, txtNoteAddReceipt, HiddenWarehouseNameAddReceipt, HiddenLocationIdAddReceipt,
                txtReasonAddIssue, txtNoteAddIssue, HiddenWarehouseNameAddIssue, HiddenLocationIdAddIssue, txtQtyBeingMoved, Convert.ToInt32(sUserName), sUpdateDt, ref sResultMessage, out _);
        }

        /// <summary>
        /// Inserts the new wo header.
        /// </summary>
        /// <param name="sSuggestedWorkOrderName">Name of the s suggested work order.</param>
        /// <param name="sPartNo">The s part no.</param>
        /// <param name="sOrdDueDt">The s ord due dt.</param>
        /// <param name="sOrdStatus">The s ord status.</param>
        /// <param name="sUserName">Name of the s user.</param>
        /// <param name="sUpdateDt">The s update dt.</param>
        /// <param name="sResultMessage">The s result message.</param>
        /// <returns></returns>
        public int InsertNewWoHeader(string sSuggestedWorkOrderName, string sPartNo, string sOrdDueDt, string sOrdStatus,
            string sUserName, string sUpdateDt, ref string sResultMessage)
        {
            string sSQL = "INSERT INTO tbWoHeader ( WorkOrderName, PartNo, OrdDueDt, OrdStatus, UpdtUser, UpdateDt ) " +
                "VALUES ( @WorkOrderName, @PartNo, @OrdDueDt, @OrdStatus, @UpdtUser, @UpdateDt )";
            List<KeyValuePair<object, object>> listKeyValuePair = new List<KeyValuePair<object, object>>()
            {
                new KeyValuePair<object, object>("WorkOrderName", sSuggestedWorkOrderName),
                new KeyValuePair<object, object>("PartNo", sPartNo),
                new KeyValuePair<object, object>("OrdDueDt", sOrdDueDt),
                new KeyValuePair<object, object>("OrdStatus", sOrdStatus),
                new KeyValuePair<object, object>("UpdtUser", sUserName),
                new KeyValuePair<object, object>("UpdateDt", sUpdateDt)
            };
            return ExecuteNonQuery(sSQL, out sResultMessage, listKeyValuePair, out _);
        }

        /// <summary>
        /// Deletes from tb wo component.
        /// </summary>
        /// <param name="sWorkOrderName">Workorder Name</param>
        /// <param name="iLineNo">Index for each component to be delete</param>
        /// <param name="sPartNo">Partno for each component to be delete</param>
        /// <returns></returns>
        public int DeleteFrom_tbWoComponent(string sWorkOrderName, int iLineNo, string sPartNo, out string sResultMessage, out Exception exReturn)
        {
            // Removes one work-order component line, identified by order name, line number and
            // part number, together with its allocations, all in one ReadCommitted transaction,
            // but only when no quantity of it has been received.
            List<KeyValuePair<string, object>> listKeyValuePair = new List<KeyValuePair<string, object>>();
            string sSQL = "";
            exReturn = null;
            int iRowsAffected = -1;
            sResultMessage = "";
            SqlCommand myCommand = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            myConnection.Open();
            SqlTransaction myTrans = null;
            myTrans = myConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            myCommand.Connection = myConnection;
            myCommand.Transaction = myTrans;
            try
            {
                sSQL = " SELECT " +
                " ISNULL(tbWoComponent.QtyReceived, 0) AS QtyReceived " +
                " FROM " +
                " tbWoComponent " +
                " WHERE " +
                " WorkOrderName =@sWorkOrderName AND [LineNo] =@iLineNo AND PartNo =@sPartNo " +
                " ;";
                // The same three values bind all three statements; the keys are written without
                // the @, which is added when each parameter is created.
                listKeyValuePair = new List<KeyValuePair<string, object>>(){
                    new KeyValuePair<string, object>("sWorkOrderName", sWorkOrderName),
                    new KeyValuePair<string, object>("iLineNo", iLineNo),
                    new KeyValuePair<string, object>("sPartNo", sPartNo)};
                adapter = new SqlDataAdapter(myCommand);
                foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                {
                    // A value whose text has length zero is bound as DBNull, and since a
                    // comparison with NULL is never true, such a value matches no row.
                    if (keyValue.Value.ToString().Length == 0)
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                    else
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                }
                DataSet ds = new DataSet();
                myCommand.CommandText = sSQL;
                adapter.Fill(ds);

                // Exactly one matching component is required; a received quantity above zero
                // blocks the delete, and ISNULL counts a NULL quantity as 0.
                if (ds.Tables[0].Rows.Count == 1)
                {
                    if (Convert.ToDouble(ds.Tables[0].Rows[0]["QtyReceived"]) > 0)
                    {
                        sResultMessage = "Part cannot be removed because qty has already been received!";
                        return 0;
                    }
                }
                else
                {
                    // Zero matches also land here, so a missing component reports this message;
                    // both early returns come before any write, so the open transaction holds
                    // nothing to undo.
                    sResultMessage = "Error more than 1 row returned!";
                    return 0;
                }

                // Allocations are keyed to the same order line and part and are removed first; the
                // component is deleted after them in the same transaction, so either both go or
                // neither does.
                sSQL = " DELETE FROM " +
                " tbPartAllocation " +
                " WHERE " +
                " OrderName =@sWorkOrderName AND [LineNo] =@iLineNo AND PartNo =@sPartNo ";
                adapter = new SqlDataAdapter(myCommand);
                // The lookup's three parameters are still on myCommand, so they must be cleared
                // before the same names are bound again.
                adapter.SelectCommand.Parameters.Clear();
                foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                {
                    if (keyValue.Value.ToString().Length == 0)
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                    else
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                }
                myCommand.CommandText = sSQL;
                iRowsAffected = myCommand.ExecuteNonQuery();

                sSQL = " DELETE FROM " +
                " tbWoComponent " +
                " WHERE " +
                "  WorkOrderName =@sWorkOrderName AND [LineNo] =@iLineNo AND PartNo =@sPartNo ";
                adapter = new SqlDataAdapter(myCommand);
                adapter.SelectCommand.Parameters.Clear();
                foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                {
                    if (keyValue.Value.ToString().Length == 0)
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                    else
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                }
                myCommand.CommandText = sSQL;
                // The return is the number of component records deleted, normally 1; the
                // allocation delete count is overwritten by it.
                iRowsAffected = myCommand.ExecuteNonQuery();

                myTrans.Commit();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                try
                {
                    myTrans.Rollback();
                }
                catch { }
                exReturn = ex;
                return 0;
            }
            finally
            {
                myConnection.Close();
            }
            return iRowsAffected;
        }

        /// <summary>
        /// Inserts the into tb part allocation by order.
        /// </summary>
        /// <param name="sOrderType">Type of the s order.</param>
        /// <param name="sOrderName">Name of the s order.</param>
        /// <param name="sUpdateDt">The s update dt.</param>
        /// <param name="sUserName">Name of the s user.</param>
        /// <returns></returns>
        public int InsertInto_tbPartAllocationByOrder(string sOrderType, int sOrderName, string sUpdateDt,
            string sUserName, out string sResultMessage, out Exception exReturn)
        {
            // Rebuilds stock allocations for every line of an order: it cancels the line's open
            // allocations, works out what each location still has free after other open
            // allocations, and spreads the ordered quantity over those locations, all in one
            // ReadCommitted transaction under one new pick list number.
            List<KeyValuePair<string, object>> listKeyValuePair = new List<KeyValuePair<string, object>>();
            exReturn = null;
            sResultMessage = "";
            string sSQL = "";
            int iRowsAffected = 0;
            SqlCommand myCommand = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            myConnection.Open();
            SqlTransaction myTrans = null;
            myTrans = myConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            myCommand.Connection = myConnection;
            myCommand.Transaction = myTrans;
            try
            {
                DataSet ds = new DataSet();
                // The new pick list number is one above the highest in tbPartAllocation, or 1 when
                // the table is empty, because ISNULL turns the missing MAX into 0.
                sSQL = " SELECT " +
                " ISNULL(MAX(PickListNo), 0) as PickListNo " +
                " FROM " +
                " tbPartAllocation ";
                adapter = new SqlDataAdapter(sSQL, myConnection);
                // SqlClient rejects a command on a connection with a pending local transaction
                // unless its Transaction is set, so each adapter built with its own command is
                // given myTrans.
                adapter.SelectCommand.Transaction = myTrans;
                adapter.Fill(ds);
                int iPickListNo;
                if (ds.Tables[0].Rows.Count == 1)
                {
                    iPickListNo = Convert.ToInt32(ds.Tables[0].Rows[0]["PickListNo"]) + 1;
                }
                else
                {
                    sResultMessage = "Error InsertInto_tbPartAllocationByOrder, PickListNo!";
                    throw new Exception("Error InsertInto_tbPartAllocationByOrder, PickListNo!");
                }


                DataSet ds2 = new DataSet();
                // For WO the lines come from the work-order components joined to their part and
                // header, in line-number order, so allocation proceeds line by line; sOrderName is
                // an int and is bound as its text.
                if (sOrderType == "WO")
                {
                    sSQL = " SELECT " +
                    " tbWoComponent.[LineNo], " +
                    " tbPart.PartNo, " +
                    " tbPart.PartNo, " +
                    " tbWoComponent.QtyOrdered, " +
                    " tbPart.PartDesc, " +
                    " tbWoComponent.LineDueDt " +
                    " FROM " +
                    " tbPart, " +
                    " tbWoComponent, " +
                    " tbWoHeader " +
                    " WHERE " +
                    " tbPart.PartNo = tbWoComponent.PartNo " +
                    " AND tbWoComponent.WorkOrderName = tbWoHeader.WorkOrderName " +
                    " AND tbWoHeader.WorkOrderName = @WorkOrderName " +
                    " ORDER BY " +
                    " tbWoComponent.[LineNo] " +
                    " ;";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("WorkOrderName", sOrderName.ToString()));
                    adapter = new SqlDataAdapter(myCommand);
                    foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                    {
                        if (keyValue.Value.ToString().Length == 0)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                    }
                    myCommand.CommandText = sSQL;
                    adapter.Fill(ds2);
                }
                else if (sOrderType == "SO")
                {
                    sSQL = " FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE " +
                    " SELECT " +
                    " tbWoComponent.[LineNo], " +
                    " tbPart.PartNo, " +
                    " tbPart.PartNo, " +
                    " tbWoComponent.QtyOrdered, " +
                    " tbPart.PartDesc, " +
                    " tbWoComponent.LineDueDt " +
                    " FROM " +
                    " tbPart, " +
                    " tbWoComponent, " +
                    " tbWoHeader " +
                    " WHERE " +
                    " tbPart.PartNo = tbWoComponent.PartNo " +
                    " AND tbWoComponent.WorkOrderName = tbWoHeader.WorkOrderName " +
                    " AND tbWoHeader.WorkOrderName = @WorkOrderName " +
                    " ORDER BY " +
                    " tbWoComponent.[LineNo] " +
                    " ;";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("WorkOrderName", sOrderName.ToString()));
                    adapter = new SqlDataAdapter(myCommand);
                    foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                    {
                        if (keyValue.Value.ToString().Length == 0)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                    }
                    myCommand.CommandText = sSQL;
                    adapter.Fill(ds2);
                }
                else
                {
                    // Any other order type returns 0 with exReturn set and sResultMessage empty;
                    // only the pick-list read has run, so nothing has been written.
                    exReturn = new Exception("Incorrect Order Type: " + sOrderType);
                    return 0;
                }

                foreach (DataRow dr2 in ds2.Tables[0].Rows)
                {
                    // Before a line is reallocated, its open allocations are closed by recording
                    // as canceled whatever was allocated but not yet issued, with NULL counted as
                    // 0: allocated 10 and issued 4 gives QtyCanceled 6. Rows already canceled are
                    // left alone.
                    sSQL = " UPDATE " +
                    " tbPartAllocation " +
                    " SET " +
                    " QtyCanceled = ISNULL(QtyAllocated, 0) - ISNULL(QtyIssued, 0) , " +
                    " UpdateDt = @UpdateDt , " +
                    " UpdtUser = @UpdtUser " +
                    " WHERE " +
                    " OrderType = @OrderType " +
                    " AND OrderName = @OrderName " +
                    " AND [LineNo] = @LineNo " +
                    " AND PartNo = @PartNo " +
                    " AND QtyCanceled IS NULL ";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("OrderType", sOrderType));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("OrderName", sOrderName));
                    // LineNo and PartNo come from the component row as text; the order type and
                    // name come from the arguments.
                    listKeyValuePair.Add(new KeyValuePair<string, object>("LineNo", dr2["LineNo"].ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", dr2["PartNo"].ToString()));
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                    {
                        if (keyValue.Value.ToString().Length == 0)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                    }
                    myCommand.CommandText = sSQL;
                    myCommand.ExecuteNonQuery();

                    DataSet ds3 = new DataSet();
                    // Reads every location holding the part, smallest quantity first; that order
                    // decides which locations are drawn on first below.
                    sSQL = " SELECT " +
                    " LocationId, " +
                    " WarehouseName, " +
                    " Qty " +
                    " FROM " +
                    " tbPartLocation " +
                    " WHERE " +
                    " PartNo = @PartNo" + " ORDER BY " +
                    " Qty ";
                    adapter = new SqlDataAdapter(sSQL, myConnection);
                    adapter.SelectCommand.Transaction = myTrans;
                    adapter.SelectCommand.Parameters.AddWithValue("@PartNo", dr2["PartNo"].ToString());
                    adapter.Fill(ds3);
                    if (ds3.Tables[0].Rows.Count != 0)
                    {
                        //Subtract qty already allocated from the qty of each location
                        DataSet ds4 = new DataSet();
                        // Collects all still-open allocations of the part across all orders; the
                        // cancel step above has just closed this line's own, so they no longer
                        // count against free stock.
                        sSQL = " SELECT " +
                        " tbPartAllocation.OrderName, " +
                        " tbPartAllocation.[LineNo], " +
                        " tbPartAllocation.PartNo, " +
                        " tbPartAllocation.QtyAllocated, " +
                        " tbPartAllocation.LocationId, " +
                        " tbPartAllocation.WarehouseName " +
                        " FROM " +
                        " tbPartAllocation " +
                        " WHERE " +
                        " PartNo = @PartNo" +
                        " AND QtyCanceled IS NULL ";
                        adapter = new SqlDataAdapter(sSQL, myConnection);
                        adapter.SelectCommand.Transaction = myTrans;
                        // The part number again comes from the component line, so only allocations
                        // of the part being allocated are read.
                        adapter.SelectCommand.Parameters.AddWithValue("@PartNo", dr2["PartNo"].ToString());
                        adapter.Fill(ds4);
                        if (ds4.Tables[0].Rows.Count > 0)
                        {
                            foreach (DataRow dr4 in ds4.Tables[0].Rows)
                            {
                                DataRow[] dr6;
                                // Each open allocation is matched to its location row by
                                // LocationId and WarehouseName, and its quantity is taken off that
                                // row in memory only; an allocation whose location has no stock
                                // row is ignored.
                                dr6 = ds3.Tables[0].Select(" LocationId ='" + dr4["LocationId"].ToString() + "' AND WarehouseName ='" + dr4["WarehouseName"].ToString() + "'");
                                if (dr6.Length == 1)
                                {
                                    // A location left below zero, for example one holding 5 with 7
                                    // already allocated, aborts the whole order with an exception,
                                    // which the catch rolls back.
                                    dr6[0]["Qty"] = Convert.ToDouble(dr6[0]["Qty"]) - Convert.ToDouble(dr4["QtyAllocated"]);
                                    if (Convert.ToDouble(dr6[0]["Qty"]) < 0)
                                    {
                                        sResultMessage = "Error InsertInto_tbPartAllocationByOrder, Qty < 0 for PartNo =" + dr2["PartNo"].ToString();
                                        throw new Exception("Error InsertInto_tbPartAllocationByOrder, Qty < 0 for PartNo =" + dr2["PartNo"].ToString());
                                    }
                                }
                                else if (dr6.Length > 1)
                                {
                                    // Two stock rows for the same location and warehouse also
                                    // abort the whole order, so no line is allocated.
                                    sResultMessage = "Error InsertInto_tbPartAllocationByOrder, more than 1 identical locations for PartNo =" + dr2["PartNo"].ToString();
                                    throw new Exception("Error InsertInto_tbPartAllocationByOrder, more than 1 identical locations for PartNo =" + dr2["PartNo"].ToString());
                                }
                            }
                        }

                        // Walks the locations in the order read, taking from each its free
                        // quantity until the line is covered: ordering 10 against free quantities
                        // 3, 5 and 8 allocates 3, then 5, then 2 and stops, giving three
                        // allocation rows.
                        double QtyRequired = Convert.ToDouble(dr2["QtyOrdered"]);
                        //take QtyOrdered and move through the locations in this order allocating qty
                        double QtyAllocated = 0;
                        // The locations keep the order of their on-hand quantity as read, not of
                        // the free quantity left after subtraction.
                        foreach (DataRow dr3 in ds3.Tables[0].Rows)
                        {
                            if (QtyRequired <= Convert.ToDouble(dr3["Qty"]))
                            {
                                QtyAllocated = QtyRequired;
                                QtyRequired = 0;
                            }
                            else
                            {
                                QtyAllocated = Convert.ToDouble(dr3["Qty"]);
                                QtyRequired = QtyRequired - Convert.ToDouble(dr3["Qty"]);
                            }
                            // A location with nothing free yields a zero allocation and no row; if
                            // every location has been used and QtyRequired is still above zero,
                            // the line stays partly allocated without any error.
                            if (QtyAllocated > 0)
                            {
                                // Each allocation row records the order line, the location drawn
                                // on and the shared pick list number, with every value bound as
                                // text and a value of zero length bound as DBNull.
                                sSQL = " INSERT INTO " +
                                " tbPartAllocation " +
                                " ( " +
                                " OrderType, " +
                                " OrderName, " +
                                " [LineNo], " +
                                " PartNo, " +
                                " PickListNo, " +
                                " QtyAllocated, " +
                                " LocationId, " +
                                " WarehouseName, " +
                                " UpdateDt, UpdtUser " +
                                " ) VALUES ( " +
                                " @OrderType, " +
                                " @OrderName, " +
                                " @LineNo, " +
                                " @PartNo, " +
                                " @PickListNo, " +
                                " @QtyAllocated, " +
                                " @LocationId, " +
                                " @WarehouseName, " +
                                " @UpdateDt, @UpdtUser " +
                                " ) ";
                                listKeyValuePair = new List<KeyValuePair<string, object>>();
                                listKeyValuePair.Add(new KeyValuePair<string, object>("OrderType", sOrderType));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("OrderName", sOrderName));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("LineNo", dr2["LineNo"].ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", dr2["PartNo"].ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("PickListNo", iPickListNo.ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("QtyAllocated", QtyAllocated.ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", dr3["LocationId"].ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", dr3["WarehouseName"].ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                                adapter = new SqlDataAdapter(myCommand);
                                adapter.SelectCommand.Parameters.Clear();
                                foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                                {
                                    if (keyValue.Value.ToString().Length == 0)
                                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                                    else
                                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                                }
                                myCommand.CommandText = sSQL;
                                // The return counts allocation rows inserted across all lines; the
                                // cancel updates are not counted.
                                iRowsAffected += myCommand.ExecuteNonQuery();
                            }
                            if (QtyRequired == 0)
                                break;
                        }
                    }
                }
                myTrans.Commit();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
                try
                {
                    myTrans.Rollback();
                }
                catch { }
                exReturn = ex;
                return 0;
            }
            finally
            {
                myConnection.Close();
            }
            return iRowsAffected;
        }

        /// <summary>
        /// Inserts the into tb part allocation by part.
        /// </summary>
        /// <param name="iTransactionType">Type of the i transaction.</param>
        /// <param name="sPartNo">The s part no.</param>
        /// <param name="txtReasonAddReceipt">The TXT reason add receipt.</param>
        /// <param name="txtNoteAddReceipt">The TXT note add receipt.</param>
        /// <param name="HiddenWarehouseNameAddReceipt">The hidden warehouse name add receipt.</param>
        /// <param name="HiddenLocationIdAddReceipt">The hidden location id add receipt.</param>
        /// <param name="txtReasonAddIssue">The TXT reason add issue.</param>
        /// <param name="txtNoteAddIssue">The TXT note add issue.</param>
        /// <param name="HiddenWarehouseNameAddIssue">The hidden warehouse name add issue.</param>
        /// <param name="HiddenLocationIdAddIssue">The hidden location id add issue.</param>
        /// <param name="txtQtyBeingMoved">The TXT qty being moved.</param>
        /// <param name="sUserName">Name of the s user.</param>
        /// <param name="sUpdateDt">The s update dt.</param>
        /// <param name="sResultMessage">The s result message.</param>
        /// <returns></returns>
        public int InsertInto_tbPartAllocationByPart(
            int iTransactionType,
            string sPartNo,
            string txtReasonAddReceipt,
            string txtNoteAddReceipt,
            string HiddenWarehouseNameAddReceipt,
            string HiddenLocationIdAddReceipt,
            string txtReasonAddIssue,
            string txtNoteAddIssue,
            string HiddenWarehouseNameAddIssue,
            string HiddenLocationIdAddIssue,
            string txtQtyBeingMoved,
            int sUserName,
            string sUpdateDt,
            ref string sResultMessage,
            out Exception exReturn
        )
        {
            // Records a manual stock movement for one part and updates location quantities to
            // match, in one ReadCommitted transaction: type 1 receives into the receipt location,
            // types 2 and 3 issue from the issue location, and type 4 moves stock from the issue
            // location to the receipt location.
            List<KeyValuePair<string, object>> listKeyValuePair = new List<KeyValuePair<string, object>>();
            exReturn = null;
            string sSQL = "";
            int iRowsAffected = -1;
            SqlCommand myCommand = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection myConnection = new SqlConnection(this._sConnectionString);
            myConnection.Open();
            SqlTransaction myTrans = null;
            myTrans = myConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            myCommand.Connection = myConnection;
            myCommand.Transaction = myTrans;

            try
            {
                string sField = "PartTransId";
                adapter = new SqlDataAdapter(myCommand);
                // Takes the next transaction id by incrementing tbSequence.PartTransId and reading
                // it back inside the transaction; the update keeps its lock on the sequence until
                // commit or rollback, so another call making the same increment waits and two
                // calls cannot get the same id.
                myCommand.CommandText = "UPDATE tbSequence " +
                    " SET " + sField + " = " + sField + " + 1";
                // This first value is the update's rows-affected count and is replaced at once by
                // the id read back.
                Int32 iPartTranId = myCommand.ExecuteNonQuery();
                

                myCommand.CommandText = "SELECT " + sField + " FROM tbSequence ";
                myCommand.CommandType = CommandType.Text;
                iPartTranId = Convert.ToInt32(myCommand.ExecuteScalar());

                DataSet ds = new DataSet();
                // The before quantities are read first and used both to compute the new location
                // quantity and as BeforeQty in the history rows.
                double dQtyBeforeReceive = 0;
                DataSet ds2 = new DataSet();
                double dQtyBeforeIssue = 0;
                if (iTransactionType == 1)  //Add Receipt
                {
                    #region get qty before receive
                    sSQL = " SELECT " +
                    " tbPartLocation.Qty " +
                    " FROM " +
                    " tbPartLocation " +
                    " WHERE " +
                    " tbPartLocation.WarehouseName = @WarehouseName" +
                    " AND tbPartLocation.LocationId = @LocationId" +
                    " AND tbPartLocation.PartNo = @PartNo";
                    adapter = new SqlDataAdapter(sSQL, myConnection);
                    adapter.SelectCommand.Transaction = myTrans;
                    adapter.SelectCommand.Parameters.AddWithValue("@WarehouseName", HiddenWarehouseNameAddReceipt);
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", HiddenLocationIdAddReceipt);
                    adapter.SelectCommand.Parameters.AddWithValue("@PartNo", sPartNo);
                    adapter.Fill(ds);
                    // No stock row gives a before quantity of 0, and more than one row for the
                    // same warehouse, location and part aborts the transaction.
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        dQtyBeforeReceive = 0;
                    }
                    else if (ds.Tables[0].Rows.Count == 1)  //ExpectActlQty
                    {
                        dQtyBeforeReceive = Convert.ToDouble(ds.Tables[0].Rows[0]["Qty"]);
                    }
                    else
                    {
                        sResultMessage = "Error AddPartTransaction, more than 1 row returned!";
                        throw new Exception("Error AddPartTransaction, more than 1 row returned!");
                    }
                    #endregion
                }
                else if (iTransactionType == 2 || iTransactionType == 3)  //DEL Or CHG
                {
                    #region get qty before issue
                    // Types 2 and 3 read the issue location's quantity in the same way, using the
                    // issue-side warehouse and location.
                    sSQL = " SELECT " +
                    " tbPartLocation.Qty " +
                    " FROM " +
                    " tbPartLocation " +
                    " WHERE " +
                    " tbPartLocation.WarehouseName = @WarehouseName" +
                    " AND tbPartLocation.LocationId = @LocationId" +
                    " AND tbPartLocation.PartNo = @PartNo";
                    adapter = new SqlDataAdapter(sSQL, myConnection);
                    adapter.SelectCommand.Transaction = myTrans;
                    adapter.SelectCommand.Parameters.AddWithValue("@WarehouseName", HiddenWarehouseNameAddIssue);
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", HiddenLocationIdAddIssue);
                    adapter.SelectCommand.Parameters.AddWithValue("@PartNo", sPartNo);
                    adapter.Fill(ds2);
                    if (ds2.Tables[0].Rows.Count == 0)
                    {
                        dQtyBeforeIssue = 0;
                    }
                    else if (ds2.Tables[0].Rows.Count == 1) //ExpectActlQty
                    {
                        dQtyBeforeIssue = Convert.ToDouble(ds2.Tables[0].Rows[0]["Qty"]);
                    }
                    else
                    {
                        sResultMessage = "Error AddPartTransaction, more than 1 row returned!";
                        throw new Exception("Error AddPartTransaction, more than 1 row returned!");
                    }
                    #endregion
                }
                else if (iTransactionType == 4) //Change
                {
                    #region get qty before receive
                    // Type 4 reads both locations, the receipt side into ds and dQtyBeforeReceive
                    // and the issue side into ds2 and dQtyBeforeIssue.
                    sSQL = " SELECT " +
                    " tbPartLocation.Qty " +
                    " FROM " +
                    " tbPartLocation " +
                    " WHERE " +
                    " tbPartLocation.WarehouseName = @WarehouseName" +
                    " AND tbPartLocation.LocationId = @LocationId" +
                    " AND tbPartLocation.PartNo = @PartNo";
                    adapter = new SqlDataAdapter(sSQL, myConnection);
                    adapter.SelectCommand.Transaction = myTrans;
                    adapter.SelectCommand.Parameters.AddWithValue("@WarehouseName", HiddenWarehouseNameAddReceipt);
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", HiddenLocationIdAddReceipt);
                    adapter.SelectCommand.Parameters.AddWithValue("@PartNo", sPartNo);
                    adapter.Fill(ds);
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        dQtyBeforeReceive = 0;
                    }
                    else if (ds.Tables[0].Rows.Count == 1)  //ExpectActlQty
                    {
                        dQtyBeforeReceive = Convert.ToDouble(ds.Tables[0].Rows[0]["Qty"]);
                    }
                    else
                    {
                        sResultMessage = "Error AddPartTransaction, more than 1 row returned!";
                        throw new Exception("Error AddPartTransaction, more than 1 row returned!");
                    }
                    #endregion

                    #region get qty before issue
                    sSQL = " SELECT " +
                    " tbPartLocation.Qty " +
                    " FROM " +
                    " tbPartLocation " +
                    " WHERE " +
                    " tbPartLocation.WarehouseName = @WarehouseName" +
                    " AND tbPartLocation.LocationId = @LocationId" +
                    " AND tbPartLocation.PartNo = @PartNo";
                    adapter = new SqlDataAdapter(sSQL, myConnection);
                    adapter.SelectCommand.Transaction = myTrans;
                    adapter.SelectCommand.Parameters.AddWithValue("@WarehouseName", HiddenWarehouseNameAddIssue);
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", HiddenLocationIdAddIssue);
                    adapter.SelectCommand.Parameters.AddWithValue("@PartNo", sPartNo);
                    adapter.Fill(ds2);
                    if (ds2.Tables[0].Rows.Count == 0)
                    {
                        dQtyBeforeIssue = 0;
                    }
                    else if (ds2.Tables[0].Rows.Count == 1)
                    {
                        dQtyBeforeIssue = Convert.ToDouble(ds2.Tables[0].Rows[0]["Qty"]);
                    }
                    else
                    {
                        sResultMessage = "Error AddPartTransaction, more than 1 row returned!";
                        throw new Exception("Error AddPartTransaction, more than 1 row returned!");
                    }
                    #endregion
                }

                if (iTransactionType == 1)  //Add Receipt
                {
                    #region Update tbLocationWarehouse and tbPartLocation
                    // Receiving marks the target location active in tbLocationWarehouse; myCommand
                    // holds no parameters yet at this point, so no Clear is needed before binding.
                    sSQL = " UPDATE " +
                    " tbLocationWarehouse " +
                    " SET " +
                    " Active = 1 , " +
                    " UpdateDt = @UpdateDt , " +
                    " UpdtUser = @UpdtUser " +
                    " WHERE " +
                    " WarehouseName = @WarehouseName " +
                    " AND LocationId = @LocationId ";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    // sUserName is an int in this method and is bound as a number; its text is
                    // never empty, so it is never replaced by DBNull.
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt));
                    adapter = new SqlDataAdapter(myCommand);
                    foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                    {
                        if (keyValue.Value.ToString().Length == 0)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                    }
                    myCommand.CommandText = sSQL;
                    iRowsAffected = myCommand.ExecuteNonQuery();

                    // A before quantity of 0 takes the insert path and any other value the update
                    // path; both store before plus moved, so receiving 4 where 6 are held sets Qty
                    // to 10.
                    if (dQtyBeforeReceive == 0)
                    {
                        sSQL = " INSERT INTO " +
                        " tbPartLocation " +
                        " ( " +
                        " LocationId, WarehouseName, PartNo, Qty, UpdateDt, UpdtUser " +
                        " ) VALUES ( " +
                        " @LocationId, @WarehouseName, @PartNo, @Qty, @UpdateDt, @UpdtUser " +
                        " ) ";
                        listKeyValuePair = new List<KeyValuePair<string, object>>(){
                            new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt),
                            new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt),
                            new KeyValuePair<string, object>("PartNo", sPartNo.ToString())};
                        listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", (dQtyBeforeReceive + Convert.ToDouble(txtQtyBeingMoved)).ToString()));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                        adapter = new SqlDataAdapter(myCommand);
                        adapter.SelectCommand.Parameters.Clear();
                        foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                        {
                            if (keyValue.Value.ToString().Length == 0)
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                        }
                    }
                    else
                    {
                        sSQL = " UPDATE " +
                        " tbPartLocation " +
                        " SET " +
                        " Qty = @Qty , " +
                        " UpdateDt = @UpdateDt , " +
                        " UpdtUser = @UpdtUser " +
                        " WHERE " +
                        " WarehouseName = @WarehouseName " +
                        " AND LocationId = @LocationId " +
                        " AND PartNo = @PartNo";
                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", (dQtyBeforeReceive + Convert.ToDouble(txtQtyBeingMoved)).ToString()));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(myCommand);
                        adapter.SelectCommand.Parameters.Clear();
                        foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                        {
                            if (keyValue.Value.ToString().Length == 0)
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                        }
                    }
                    myCommand.CommandText = sSQL;
                    iRowsAffected = myCommand.ExecuteNonQuery();
                    #endregion

                    #region add receive record in tbPartTranReceive
                    // The receipt history row keeps the quantity before the move and the moved
                    // quantity, both as text, under the sequence id, with TransType MANUAL REC; a
                    // reason or note of zero length is stored as NULL.
                    sSQL = "INSERT INTO tbPartTranReceive ( " +
                    " PartTransId, PartNo, TransType, ReasonId, Note, ToWarehouseName, ToLocationId, BeforeQty, Qty, UpdtUser, UpdateDt ) VALUES ( " +
                    " @PartTransId, @PartNo, @TransType, @ReasonId, @Note, @ToWarehouseName, @ToLocationId, @BeforeQty, @Qty, @UpdtUser, @UpdateDt " +
                    " )";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartTransId", iPartTranId.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("TransType", "MANUAL REC"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ReasonId", txtReasonAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Note", txtNoteAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ToWarehouseName", HiddenWarehouseNameAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ToLocationId", HiddenLocationIdAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("BeforeQty", dQtyBeforeReceive.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", txtQtyBeingMoved.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                    {
                        if (keyValue.Value.ToString().Length == 0)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                    }
                    myCommand.CommandText = sSQL;
                    iRowsAffected = myCommand.ExecuteNonQuery();
                    #endregion
                    // Each handled type commits inside its own branch; any other type value
                    // commits nothing, so the sequence increment is rolled back when the
                    // connection closes, and the method returns -1.
                    myTrans.Commit();
                }
                else if (iTransactionType == 2 || iTransactionType == 3) //DEL Or CHG
                {
                    #region Update tbPartLocation
                    // Issuing the whole quantity deletes the location's stock row instead of
                    // leaving a zero; otherwise the row keeps the difference, so issuing 5 of 12
                    // leaves 7.
                    if (dQtyBeforeIssue - Convert.ToDouble(txtQtyBeingMoved) == 0)
                    {
                        sSQL = " DELETE " +
                        " FROM " +
                        " tbPartLocation " +
                        " WHERE " +
                        " WarehouseName = @WarehouseName " +
                        " AND LocationId = @LocationId " +
                        " AND PartNo = @PartNo";
                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(myCommand);
                        foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                        {
                            if (keyValue.Value.ToString().Length == 0)
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                        }
                    }
                    else
                    {
                        sSQL = " UPDATE " +
                        " tbPartLocation " +
                        " SET " +
                        " Qty = @Qty , " +
                        " UpdateDt = @UpdateDt , " +
                        " UpdtUser = @UpdtUser " +
                        " WHERE " +
                        " WarehouseName = @WarehouseName " +
                        " AND LocationId = @LocationId " +
                        " AND PartNo = @PartNo";
                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", (dQtyBeforeIssue - Convert.ToDouble(txtQtyBeingMoved)).ToString()));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(myCommand);
                        foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                        {
                            if (keyValue.Value.ToString().Length == 0)
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                        }
                    }
                    myCommand.CommandText = sSQL;
                    iRowsAffected = myCommand.ExecuteNonQuery();
                    #endregion

                    #region add issue record in tbPartTranIssue
                    // The issue history row records the source location, its quantity before the
                    // issue and the issued amount, with TransType MANUAL ISSUE and the caller's
                    // reason and note.
                    sSQL = "INSERT INTO tbPartTranIssue ( " +
                    " PartTransId, PartNo, TransType, ReasonId, Note, FromWarehouseName, FromLocationId, BeforeQty, Qty, UpdtUser, UpdateDt ) VALUES ( " +
                    " @PartTransId, @PartNo, @TransType, @ReasonId, @Note, @FromWarehouseName, @FromLocationId, @BeforeQty, @Qty, @UpdtUser, @UpdateDt " +
                    " )";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartTransId", iPartTranId.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("TransType", "MANUAL ISSUE"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ReasonId", txtReasonAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Note", txtNoteAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("FromWarehouseName", HiddenWarehouseNameAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("FromLocationId", HiddenLocationIdAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("BeforeQty", dQtyBeforeIssue.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", txtQtyBeingMoved.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                    {
                        if (keyValue.Value.ToString().Length == 0)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                    }
                    myCommand.CommandText = sSQL;
                    iRowsAffected = myCommand.ExecuteNonQuery();
                    #endregion
                    myTrans.Commit();
                }
                else if (iTransactionType == 4) //Change
                {
                    #region Update tbLocationWarehouse Receipt
                    // A move first marks the receipt location active, then takes the quantity off
                    // the issue location, then adds it to the receipt location, so moving 4 from A
                    // holding 10 to B holding 3 leaves A at 6 and B at 7.
                    sSQL = " UPDATE " +
                    " tbLocationWarehouse " +
                    " SET " +
                    " Active = 1 , " +
                    " UpdateDt = @UpdateDt , " +
                    " UpdtUser = @UpdtUser " +
                    " WHERE " +
                    " WarehouseName = @WarehouseName " +
                    " AND LocationId = @LocationId ";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt));
                    adapter = new SqlDataAdapter(myCommand);
                    foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                    {
                        if (keyValue.Value.ToString().Length == 0)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                    }
                    myCommand.CommandText = sSQL;
                    iRowsAffected = myCommand.ExecuteNonQuery();
                    #endregion

                    #region Update tbPartLocation Issue
                    // As with an issue, moving the whole quantity out deletes the source row
                    // instead of keeping a zero quantity.
                    if (dQtyBeforeIssue - Convert.ToDouble(txtQtyBeingMoved) == 0)
                    {
                        sSQL = " DELETE " +
                        " FROM " +
                        " tbPartLocation " +
                        " WHERE " +
                        " WarehouseName = @WarehouseName " +
                        " AND LocationId = @LocationId " +
                        " AND PartNo = @PartNo";
                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(myCommand);
                        adapter.SelectCommand.Parameters.Clear();
                        foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                        {
                            if (keyValue.Value.ToString().Length == 0)
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                        }
                    }
                    else
                    {
                        sSQL = " UPDATE " +
                        " tbPartLocation " +
                        " SET " +
                        " Qty = @Qty , " +
                        " UpdateDt = @UpdateDt , " +
                        " UpdtUser = @UpdtUser " +
                        " WHERE " +
                        " WarehouseName = @WarehouseName " +
                        " AND LocationId = @LocationId " +
                        " AND PartNo = @PartNo";
                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", (dQtyBeforeIssue - Convert.ToDouble(txtQtyBeingMoved)).ToString()));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(myCommand);
                        adapter.SelectCommand.Parameters.Clear();
                        foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                        {
                            if (keyValue.Value.ToString().Length == 0)
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                        }
                    }
                    myCommand.CommandText = sSQL;
                    iRowsAffected = myCommand.ExecuteNonQuery();
                    #endregion

                    #region Update tbPartLocation Receipt
                    // The receipt side follows the receipt rule: a before quantity of 0 inserts a
                    // new stock row, any other updates the existing one to before plus moved.
                    if (dQtyBeforeReceive == 0)
                    {
                        sSQL = " INSERT INTO " +
                        " tbPartLocation " +
                        " ( " +
                        " LocationId, WarehouseName, PartNo, Qty, UpdateDt, UpdtUser " +
                        " ) VALUES ( " +
                        " @LocationId, @WarehouseName, @PartNo, @Qty, @UpdateDt, @UpdtUser " +
                        " ) ";
                        listKeyValuePair = new List<KeyValuePair<string, object>>(){
                            new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt),
                            new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt),
                            new KeyValuePair<string, object>("PartNo", sPartNo.ToString())};
                        listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", (dQtyBeforeReceive + Convert.ToDouble(txtQtyBeingMoved)).ToString()));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                        adapter = new SqlDataAdapter(myCommand);
                        adapter.SelectCommand.Parameters.Clear();
                        foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                        {
                            if (keyValue.Value.ToString().Length == 0)
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                        }
                    }
                    else
                    {
                        sSQL = " UPDATE " +
                        " tbPartLocation " +
                        " SET " +
                        " Qty = @Qty , " +
                        " UpdateDt = @UpdateDt , " +
                        " UpdtUser = @UpdtUser " +
                        " WHERE " +
                        " WarehouseName = @WarehouseName " +
                        " AND LocationId = @LocationId " +
                        " AND PartNo = @PartNo";
                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", (dQtyBeforeReceive + Convert.ToDouble(txtQtyBeingMoved)).ToString()));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(myCommand);
                        adapter.SelectCommand.Parameters.Clear();
                        foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                        {
                            if (keyValue.Value.ToString().Length == 0)
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                            else
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                        }
                    }
                    myCommand.CommandText = sSQL;
                    iRowsAffected = myCommand.ExecuteNonQuery();
                    #endregion

                    #region add issue record in tbPartTranIssue
                    // A move writes an issue row with reason LOCATION OUT and a receipt row with
                    // reason LOCATION IN, both under the one sequence id and both using the
                    // receipt note; with the numbers above they record before 10 moved 4 and
                    // before 3 moved 4.
                    sSQL = "INSERT INTO tbPartTranIssue ( " +
                    " PartTransId, PartNo, TransType, ReasonId, Note, FromWarehouseName, FromLocationId, BeforeQty, Qty, UpdtUser, UpdateDt ) VALUES ( " +
                    " @PartTransId, @PartNo, @TransType, @ReasonId, @Note, @FromWarehouseName, @FromLocationId, @BeforeQty, @Qty, @UpdtUser, @UpdateDt " +
                    " )";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartTransId", iPartTranId.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("TransType", "MANUAL ISSUE"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ReasonId", "LOCATION OUT"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Note", txtNoteAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("FromWarehouseName", HiddenWarehouseNameAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("FromLocationId", HiddenLocationIdAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("BeforeQty", dQtyBeforeIssue.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", txtQtyBeingMoved.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                    {
                        if (keyValue.Value.ToString().Length == 0)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                    }
                    myCommand.CommandText = sSQL;
                    iRowsAffected = myCommand.ExecuteNonQuery();
                    #endregion

                    #region add receive record in tbPartTranReceive
                    sSQL = "INSERT INTO tbPartTranReceive ( " +
                    " PartTransId, PartNo, TransType, ReasonId, Note, ToWarehouseName, ToLocationId, BeforeQty, Qty, UpdtUser, UpdateDt ) VALUES ( " +
                    " @PartTransId, @PartNo, @TransType, @ReasonId, @Note, @ToWarehouseName, @ToLocationId, @BeforeQty, @Qty, @UpdtUser, @UpdateDt " +
                    " )";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartTransId", iPartTranId.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("TransType", "MANUAL REC"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ReasonId", "LOCATION IN"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Note", txtNoteAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ToWarehouseName", HiddenWarehouseNameAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ToLocationId", HiddenLocationIdAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("BeforeQty", dQtyBeforeReceive.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", txtQtyBeingMoved.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    adapter = new SqlDataAdapter(myCommand);
                    adapter.SelectCommand.Parameters.Clear();
                    foreach (KeyValuePair<string, object> keyValue in listKeyValuePair)
                    {
                        if (keyValue.Value.ToString().Length == 0)
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, DBNull.Value);
                        else
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
                    }
                    myCommand.CommandText = sSQL;
                    iRowsAffected = myCommand.ExecuteNonQuery();
                    #endregion
                    myTrans.Commit();
                }
            }
            catch (Exception ex)
            {
                // Any failure rolls back the sequence increment, quantity changes and history rows
                // together and returns 0 with the message and exception.
                sResultMessage = ex.Message;
                try
                {
                    myTrans.Rollback();
                }
                catch { }
                exReturn = ex;
                return 0;
            }
            finally
            {
                myConnection.Close();
            }

            // On success the return is the rows-affected count of the last history insert,
            // normally 1, not a total over the steps.
            return iRowsAffected;
        }



    }
}
