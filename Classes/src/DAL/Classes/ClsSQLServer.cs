/*
 * Wraps ADO.NET access to one SQL Server database whose connection string is set through
 * sConnectionString before any instance method runs. Generic helpers run text or stored-procedure
 * commands, fill DataTables and run a DataTable row by row inside one ReadCommitted transaction;
 * they report failure through a message string and an out exception, returning 0, -1 or null
 * instead of throwing. Server-level helpers check, create, detach and drop whole databases,
 * building names into statement text through QuoteName and QuoteLiteral. The inventory methods
 * chain several statements on one command and one transaction, so a failure at any step rolls back
 * every earlier step of the same call.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace DAL.Classes
{
    /// <summary>
    /// Every call builds its own SqlConnection, so an instance holds no open connection between
    /// calls. The only state shared across methods is the connection string field and the mail
    /// settings, and concurrent calls on one instance share nothing else.
    /// </summary>
    public class ClsSQLServer
    {
        //variables
        string _sConnectionString;

        public string smtpServer { get; set; } 

        public string mailFrom { get; set; }

        public string mailPassword { get; set; }

        public string mailFromDisplayName { get; set; }

        public string mailTo { get; set; }

        /// <summary>
        /// Setting this is a precondition for every method that opens new
        /// SqlConnection(_sConnectionString). With it unset, Open throws InvalidOperationException:
        /// methods that open inside their try block report it through the message and out
        /// exception, while those that open the connection and transaction before the try throw it
        /// to the caller.
        /// </summary>
        public string sConnectionString
        {
            get
            {
                return _sConnectionString;
            }
            set
            {
                _sConnectionString = value;
            }
        }

        /// <summary>
        /// The field is assigned from its own property, so a new instance still has no connection
        /// string; callers must set sConnectionString afterwards.
        /// </summary>
        public ClsSQLServer()
        {
            _sConnectionString = sConnectionString;
        }

        /// <summary>
        /// Bracket-quotes an identifier for statements that cannot take a parameter, such as
        /// database names in CREATE, ALTER and DROP. Each closing bracket is doubled so the name
        /// cannot end the quote early: a]b becomes [a]]b]. A null name throws
        /// NullReferenceException.
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Wraps a value as a T-SQL string literal, doubling embedded single quotes: it's becomes
        /// 'it''s'. Used for file paths, logical file names and procedure arguments that are joined
        /// into command text.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Uses the connection string passed in rather than the instance one, so it works before
        /// sConnectionString is set.
        /// </summary>
        public bool DatabaseExists(string dbName, string connectionString)
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // db_id is given the name as a parameter, so no quoting is needed for this
                    // lookup.
                    var command = new SqlCommand("SELECT db_id(@dbName)", connection);
                    command.Parameters.AddWithValue("@dbName", dbName);
                    // db_id returns NULL for an unknown name, which ExecuteScalar hands back as
                    // DBNull.Value, so the comparison yields false. A bad connection string, an
                    // unreachable server or a missing permission also ends in the catch and
                    // returns false, so false does not prove the database is absent.
                    return command.ExecuteScalar() != DBNull.Value;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs four steps, and an error in one never stops the next: a detach through
        /// ExecuteNonQuery on the instance connection, then a detach and a CREATE DATABASE on a
        /// fixed local SQLExpress master connection, then the same CREATE again through
        /// ExecuteNonQuery. Only that last call decides the returned count and the final message.
        /// </summary>
        public int CreateDatabaseOLD(string sPath, string sDbName, ref string sResultMessage)
        {
            // Both files go in sPath and are named after the database: for sDbName Stock they are
            // Stock.mdf and Stock.ldf.
            string[] fileNames = { System.IO.Path.Combine(sPath, sDbName + ".mdf"), System.IO.Path.Combine(sPath, sDbName + ".ldf") };
            string sSQL = "EXEC MASTER.dbo.sp_detach_db @dbname = N" + QuoteLiteral(sDbName);
            Exception exception;
            // The result of this first detach is not checked; its message stays in sResultMessage
            // only until a later step overwrites it.
            ExecuteNonQuery(sSQL, out sResultMessage, out exception);

            try
            {
                // This step and the CREATE after it use a fixed connection to the local SQLExpress
                // master database with Windows authentication, not _sConnectionString.
                using SqlConnection connection = new SqlConnection(@"Data Source=.\SQLExpress;database=Master;Integrated Security=True;");
                SqlCommand command = new SqlCommand("", connection);
                // sp_detach_db fails when no database of that name is attached; that error is
                // caught into sResultMessage and the create still runs.
                command.CommandText = "sys.sp_detach_db " + QuoteLiteral(sDbName);

                connection.Open();
                command.ExecuteNonQuery();//Warning: detaches DB first!!!

                command.Dispose();
                connection.Dispose();
            }
            catch (Exception e)
            {
                sResultMessage = e.Message;
            }

            try
            {
                // A second fixed connection runs the CREATE; if it fails, for example because
                // files of the same names already exist in sPath, its message replaces the detach
                // message.
                using SqlConnection connection2 = new SqlConnection(@"Data Source=.\SQLExpress;database=Master;Integrated Security=True;");
                SqlCommand command2 = new SqlCommand("", connection2);
                // Both files start at 8MB, grow by 10% at a time and are capped at 2TB.
                command2.CommandText = @"CREATE DATABASE " + QuoteName(sDbName) +
                    @" ON PRIMARY (NAME = " + QuoteName(sDbName + "_data") + ", FILENAME = " + QuoteLiteral(fileNames[0]) + ", SIZE = 8MB, MAXSIZE = 2TB, FILEGROWTH = 10%)" +
                    @" LOG ON (NAME = " + QuoteName(sDbName + "_log") + ", FILENAME = " + QuoteLiteral(fileNames[1]) + ", SIZE = 8MB, MAXSIZE = 2TB, FILEGROWTH = 10%);";

                connection2.Open();
                command2.ExecuteNonQuery();
                command2.Dispose();
                connection2.Dispose();
            }
            catch (Exception e)
            {
                sResultMessage = e.Message;
            }

            // The same CREATE text runs once more through ExecuteNonQuery on the instance
            // connection. That call resets sResultMessage to empty on success, so messages from
            // the earlier steps are visible only when this last call also fails.
            sSQL = @"CREATE DATABASE " + QuoteName(sDbName) +
                @" ON PRIMARY (NAME = " + QuoteName(sDbName + "_data") + ", FILENAME = " + QuoteLiteral(fileNames[0]) + ", SIZE = 8MB, MAXSIZE = 2TB, FILEGROWTH = 10%)" +
                @" LOG ON (NAME = " + QuoteName(sDbName + "_log") + ", FILENAME = " + QuoteLiteral(fileNames[1]) + ", SIZE = 8MB, MAXSIZE = 2TB, FILEGROWTH = 10%);";

            return ExecuteNonQuery(sSQL, out sResultMessage, out exception);
        }

        /// <summary>
        /// Connects with the caller's server and credentials but switches the catalog to tempdb,
        /// which keeps the session out of the database that may be dropped below. Returns 1 on
        /// success and 0 on any failure, with the exception text in sResultMessage. A database of
        /// the same name is dropped first, so its data is lost without a prompt.
        /// </summary>
        public int CreateDatabase(string connectionString, string filePath, string databaseName, string collationName, ref string sResultMessage)
        {
            try
            {
                sResultMessage = "";
                // Connect to the 'tempdb' database to create the new database
                var masterConnectionString = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = "tempdb"
                }.ConnectionString;

                // Check if the directory exists, and create it if it doesn't
                // The folder is created on the machine running this code, but SQL Server writes
                // the files itself, so the same path must also be reachable and writable by the
                // server process.
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                // The script to create the database
                using (var connection = new SqlConnection(masterConnectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // COLLATE cannot take a parameter, so the name is checked against the
                        // server's collation list before it is joined into the CREATE text.
                        command.CommandText = "SELECT COUNT(*) FROM sys.fn_helpcollations() WHERE name = @collationName";
                        // A null collation is sent as an empty string, matches no collation and
                        // ends in ArgumentException, reported as 'Unknown collation: ' with result
                        // 0.
                        command.Parameters.AddWithValue("@collationName", collationName ?? "");
                        if (Convert.ToInt32(command.ExecuteScalar()) == 0)
                        {
                            throw new ArgumentException("Unknown collation: " + collationName);
                        }
                        // The same command object runs every statement, so its parameters are
                        // cleared between statements to leave each one with only its own.
                        command.Parameters.Clear();

                        // DB_ID receives the raw name as a parameter, while DROP needs the
                        // bracket-quoted form because a database name cannot be a parameter in
                        // DROP DATABASE.
                        command.CommandText = "IF DB_ID(@databaseName) IS NOT NULL DROP DATABASE " + QuoteName(databaseName);
                        command.Parameters.AddWithValue("@databaseName", databaseName);
                        // When the database exists, dropping it also deletes its files, which
                        // frees the .mdf and .ldf names for the CREATE that follows.
                        command.ExecuteNonQuery();
                        command.Parameters.Clear();
                        // For filePath Data and databaseName Inv the files are Data\Inv.mdf and
                        // Data\Inv_log.ldf, and the logical names are Inv and Inv_log.
                        string dataFilePath = Path.Combine(filePath, databaseName + ".mdf");
                        string logFilePath = Path.Combine(filePath, databaseName + "_log.ldf");
                        // The data file starts at 10MB and grows 10% at a time up to 100MB; the
                        // log starts at 5MB and grows 5% at a time up to 50MB, so writes fail once
                        // either cap is reached.
                        command.CommandText = $@"
    CREATE DATABASE {QuoteName(databaseName)} 
    ON PRIMARY (
        NAME = {QuoteLiteral(databaseName)}, 
        FILENAME = {QuoteLiteral(dataFilePath)},  -- Use .mdf extension
        SIZE = 10MB, 
        MAXSIZE = 100MB, 
        FILEGROWTH = 10%
    ) 
    LOG ON (
        NAME = {QuoteLiteral(databaseName + "_log")}, 
        FILENAME = {QuoteLiteral(logFilePath)},  -- Use _log.ldf extension
        SIZE = 5MB, 
        MAXSIZE = 50MB, 
        FILEGROWTH = 5%
    )
    COLLATE " + collationName;
                        command.ExecuteNonQuery();
                    }
                }

                return 1;
            }
            catch (Exception exception)
            {
                // Any failure, whether folder creation, the collation check, the drop or the
                // create, ends here with result 0; a drop that already ran is not undone.
                sResultMessage = exception.Message;
                return 0;
            }
        }


        /// <summary>
        /// Derives the database name from the file name, so Stock.mdf gives Stock, drops any
        /// database of that name, then creates one whose primary file is fileName. It runs on a
        /// fixed local SQLExpress connection to tempdb rather than _sConnectionString.
        /// collation_name is appended as given after the file clause. Returns 1, or 0 with the
        /// error text.
        /// </summary>
        public int CreateDatabaseOLD2(string fileName, string collation_name, ref string sResultMessage)
        {
            try
            {
                sResultMessage = "";
                var databaseName = System.IO.Path.GetFileNameWithoutExtension(fileName);

                // User Instance=True asks SQLExpress to start a separate instance that runs for
                // the calling Windows user.
                using (var connection = new SqlConnection(@"Data Source=.\sqlexpress;Initial Catalog=tempdb; Integrated Security=true;User Instance=True;"))
                {
                    connection.Open();

                    using (var command = connection.CreateCommand())
                    {
                        // The IF DB_ID test makes a missing database a no-op instead of a DROP
                        // error.
                        command.CommandText = string.Format("IF DB_ID({0}) IS NOT NULL DROP DATABASE {1}", QuoteLiteral(databaseName), QuoteName(databaseName));
                        command.ExecuteNonQuery();
                        // The logical file name reuses the bracketed database name, and the
                        // physical file is fileName exactly as given.
                        command.CommandText = string.Format("CREATE DATABASE {0} ON PRIMARY " +
                            "(NAME={0}, FILENAME={1}) " + collation_name, QuoteName(databaseName), QuoteLiteral(fileName));
                        command.ExecuteNonQuery();
                    }
                }

                return 1;
            }
            catch (Exception exception)
            {
                sResultMessage = exception.Message;
                return 0;
            }
        }

        /// <summary>
        /// Drops every database except master, model, msdb, tempdb, the named report-server temp
        /// database and any distribution database. Returns how many databases the loop reached.
        /// Each database is forced to single-user with ROLLBACK IMMEDIATE, which ends other
        /// sessions and rolls back their open work, then dropped.
        /// </summary>
        public int DeleteAllNonSysDatabases(string sqlConnection, ref string sResultMessage)
        {
            int iLineCounter = 0;
            sResultMessage = "";
            SqlConnection MasterConnection = new SqlConnection(sqlConnection);
            DataSet DsDatabaseNames = new System.Data.DataSet();
            // The CASE yields 1 for the named system databases and the is_distributor flag for the
            // rest, so only rows that yield 0 are listed.
            string QueryString = @"
			SELECT dtb.name AS[Database_Name] FROM master.sys.databases AS dtb
			WHERE(CAST(case when dtb.name in ('master', 'model', 'msdb', 'tempdb', 'ReportServer$SQLEXPRESSTempDB') 
			THEN 1 else dtb.is_distributor end AS bit) <> 1)
			";
            try
            {
                // Fill opens and closes the connection by itself; the explicit Open that follows
                // serves the commands in the loop.
                new SqlDataAdapter(QueryString, MasterConnection).Fill(DsDatabaseNames);
                MasterConnection.Open();

                // Names come from the server's own catalog, but they are still quoted because they
                // are joined into statement text.
                foreach ( DataRow dataRow in DsDatabaseNames.Tables[0].Rows )
                {
                    // Counted before the statements run, so a database whose DROP fails is still
                    // included in the returned number.
                    iLineCounter++;

                    try
                    {
                        // A failure of the single-user switch is only recorded in sResultMessage,
                        // and the loop goes on to the drop.
                        QueryString = "ALTER DATABASE " + QuoteName(dataRow[0].ToString()) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                        new SqlCommand(QueryString, MasterConnection).ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        sResultMessage = ex.Message;
                    }

                    // DROP has no inner catch, so its failure jumps to the outer catch, ends the
                    // loop and leaves the remaining databases in place.
                    QueryString = "DROP DATABASE " + QuoteName(dataRow[0].ToString());
                    new SqlCommand(QueryString, MasterConnection).ExecuteNonQuery();
                }

            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
            }
            finally
            {
                // finally closes the shared connection on every path, including a failure in the
                // first Fill.
                MasterConnection.Close();
            }

            return iLineCounter;
        }

        /// <summary>
        /// Runs the same single-user and drop sequence as DeleteAllNonSysDatabases for one
        /// database. A failure of the first step is recorded and passed over, and a DROP
        /// failure lands in the outer catch.
        /// </summary>
        public void DeleteDatabase(string sqlConnection, string dbName, ref string sResultMessage)
        {
            sResultMessage = "";
            string QueryString = "";
            SqlConnection MasterConnection = new SqlConnection(sqlConnection);
            // The connection opens before the try block, so a bad connection string or an
            // unreachable server throws to the caller instead of filling sResultMessage.
            MasterConnection.Open();

            try
            {
                try
                {
                    QueryString = "ALTER DATABASE " + QuoteName(dbName) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                    new SqlCommand(QueryString, MasterConnection).ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    sResultMessage = ex.Message;
                }

                QueryString = "DROP DATABASE " + QuoteName(dbName);
                new SqlCommand(QueryString, MasterConnection).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sResultMessage = ex.Message;
            }
            finally
            {
                MasterConnection.Close();
            }
        }


        public int ExecuteNonQuery(string sSQL, DataTable dt, out string sResultMessage, out Exception exReturn)
        {
            exReturn = null;
            SqlCommand command = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection database = new SqlConnection(_sConnectionString);

            // The connection and transaction open before the try, so failing to connect throws to
            // the caller rather than returning 0.
            database.Open();
            SqlTransaction trans = null;
            // Row locks taken by the writes are held until the commit at the end, so other
            // sessions reading at ReadCommitted do not see this batch's uncommitted rows.
            trans = database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            command.Connection = database;
            command.Transaction = trans;
            int iLineCounter = 0;

            try
            {
                // An empty dt runs nothing, commits an empty transaction and returns 0, the same
                // value a failure returns; sResultMessage and exReturn tell the two apart.
                foreach (DataRow dr in dt.Rows)
                {
                    // A SqlDataAdapter built on command exposes that same command as
                    // SelectCommand, so clearing and adding through it changes command's own
                    // parameters. The clear keeps a second row from adding a second parameter of
                    // the same name.
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    // Every column of dt becomes @ColumnName, so sSQL may use any column name;
                    // parameters that the SQL does not mention are still sent with the command.
                    foreach (DataColumn col in dt.Columns)
                    {
                        if (dr[col.ColumnName] == null)
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, dr[col.ColumnName]);
                        }
                    }

                    command.CommandText = sSQL;

                    iLineCounter += command.ExecuteNonQuery();
                }

                trans.Commit();
                sResultMessage = "";

                return iLineCounter;
            }
            catch ( Exception ex )
            {
                // The raw error text is set first and then replaced by the row message a few lines
                // below; the original exception still goes out through exReturn.
                sResultMessage = ex.Message;

                try
                {
                    // Rollback can itself throw, for example when the server has already ended the
                    // transaction after a severe error; that error is swallowed so the original
                    // one is the one reported.
                    trans.Rollback();
                }
                catch { }

                // Here iLineCounter is the running sum of rows affected before the failing
                // statement, not a row position: after two one-row statements it reads 2.
                sResultMessage = "Error occured at row: " + iLineCounter.ToString();
                exReturn = ex;
                return 0;
            }
            finally
            {
                database.Close();
            }
        }

        public int ExecuteNonQuery(string sSQL, out string sResultMessage, List<KeyValuePair<object, object>> listKeyValuePair, out Exception exReturn)
        {
            exReturn = null;

            try
            {
                using ( SqlConnection database = new SqlConnection(_sConnectionString) )
                {
                    using ( SqlCommand command = new SqlCommand(sSQL, database) )
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        // The adapter is only a handle: its SelectCommand is command, so the
                        // parameters added through it belong to command.
                        SqlDataAdapter adapter = new SqlDataAdapter(command);

                        foreach ( var keyValuePair in listKeyValuePair )
                        {
                            if ( keyValuePair.Value == null )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key.ToString(), DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key.ToString(), keyValuePair.Value);
                            }
                        }

                        // The connection is opened only after all parameters are bound and is
                        // closed by the using block on every path.
                        database.Open();
                        int iLineCounter = command.ExecuteNonQuery();
                        sResultMessage = "";

                        return iLineCounter;
                    }
                }
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;

                System.Text.StringBuilder sbParams = new System.Text.StringBuilder();

                sbParams.AppendLine();

                foreach ( var keyValuePair in listKeyValuePair )
                {
                    if ( keyValuePair.Value == null )
                    {
                        sbParams.Append("@" + keyValuePair.Key.ToString());
                        sbParams.Append(DBNull.Value);
                    }
                    else
                    {
                        sbParams.Append("@" + keyValuePair.Key.ToString());
                        sbParams.Append(keyValuePair.Value);
                    }

                    sbParams.AppendLine();
                }

                exReturn = ex;
                return 0;
            }
        }

        /// <summary>
        /// Like the list overload, but a value whose ToString is empty becomes NULL: an empty
        /// string is sent as NULL, while "0" is sent as is. Every pair must carry a non-null value,
        /// since its ToString is called.
        /// </summary>
        public int ExecuteNonQuery(string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair<object, object>[] parameters)
        {
            exReturn = null;

            try
            {
                using ( SqlConnection database = new SqlConnection(_sConnectionString) )
                {
                    using ( SqlCommand command = new SqlCommand(sSQL, database) )
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        SqlDataAdapter adapter = new SqlDataAdapter(command);

                        foreach ( var keyValuePair in parameters )
                        {
                            // The empty-text test applies to any value type, so a value whose text
                            // form is empty is sent as NULL as well.
                            if ( keyValuePair.Value.ToString().Length == 0 )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key.ToString(), DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key.ToString(), keyValuePair.Value);
                            }
                        }

                        database.Open();
                        int iLineCounter = command.ExecuteNonQuery();
                        sResultMessage = "";

                        return iLineCounter;
                    }
                }
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;

                System.Text.StringBuilder sbParams = new System.Text.StringBuilder();

                sbParams.AppendLine();

                foreach ( var keyValuePair in parameters )
                {
                    if ( keyValuePair.Value.ToString().Length == 0 )
                    {
                        sbParams.Append("@" + keyValuePair.Key.ToString());
                        sbParams.Append(DBNull.Value);
                    }
                    else
                    {
                        sbParams.Append("@" + keyValuePair.Key.ToString());
                        sbParams.Append(keyValuePair.Value);
                    }

                    sbParams.AppendLine();
                }

                exReturn = ex;
                return 0;
            }
        }

        /// <summary>
        /// Runs sSQL as one text batch on a fresh connection without parameters and returns rows
        /// affected, which is -1 for statements that report no count such as DDL. Any failure
        /// returns 0 with the message and exception.
        /// </summary>
        public int ExecuteNonQuery(string sSQL, out string sResultMessage, out Exception exReturn)
        {
            SqlConnection database = new SqlConnection(_sConnectionString);
            exReturn = null;
            sResultMessage = "";

            try
            {
                using ( database )
                {
                    database.Open();

                    using ( var command = database.CreateCommand() )
                    {
                        command.CommandText = sSQL;
                        return command.ExecuteNonQuery();
                    }
                }
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return 0;
            }
            finally
            {
                database.Close();
            }
        }

        //  This method parses per commands that is per scripts
        public int ExecuteNonQueryServer(string sSQLScript, out string sResultMessage, out Exception exReturn)
        {
            // Splits the script at lines holding only GO, in any case and with surrounding spaces
            // allowed, and runs each non-empty batch in order on one connection. There is no
            // transaction, so batches that succeeded before a failure stay applied.
            sResultMessage = "";
            exReturn = null;
            int iRowsAffected = 0;
            SqlConnection database = new SqlConnection(_sConnectionString);

            try
            {
                using ( database )
                {
                    database.Open();

                    // Multiline makes ^ and $ match at each line break, so GO splits only when it
                    // stands alone on its line; GOTO, a column named GO inside other text, or GO 5
                    // is left in the batch text.
                    foreach ( string commandText in System.Text.RegularExpressions.Regex.Split(sSQLScript, "^\\s*GO\\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase) )
                    {
                        // Text between two adjacent GO lines, or before a leading GO, is blank
                        // after Trim and is skipped rather than sent.
                        if ( commandText.Trim() != "" )
                        {
                            using ( var command = new SqlCommand(commandText, database) )
                            {
                                // Each batch overwrites the count, so the method returns the rows
                                // affected by the last non-empty batch: batches affecting 3 and
                                // then 5 rows return 5.
                                iRowsAffected = command.ExecuteNonQuery();
                            }
                        }
                    }

                    return iRowsAffected;
                }
            }
            catch ( Exception ex )
            {
                // On failure sResultMessage carries the whole script rather than the error text;
                // the error itself is in exReturn.
                sResultMessage = sSQLScript;
                exReturn = ex;
                return 0;
            }
            finally
            {
                database.Close();
            }
        }

        public int ExecuteNonQuery(string sSQL, string sUpdateDt, string sUserName, DataTable dt, ref string sResultMessage, ref int iLastID, string[] parameters, out Exception exReturn)
        {
            exReturn = null;
            SqlCommand command = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection database = new SqlConnection(_sConnectionString);

            // The connection and transaction open before the try, so failing to connect throws to
            // the caller.
            database.Open();
            SqlTransaction trans = null;
            trans = database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            command.Connection = database;
            command.Transaction = trans;
            int iLineCounter = 0;

            try
            {
                foreach ( DataRow dr in dt.Rows )
                {
                    // Incremented before the row runs, so on failure the row message gives the
                    // failing row's position counting from 1: a failure on the third row reports
                    // 3.
                    iLineCounter++;
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    // Parameter names come from the array, so dt may hold extra columns that are
                    // never sent.
                    foreach ( string parameter in parameters )
                    {
                        if ( parameter == "UpdateDt" )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + parameter, sUpdateDt);
                        }
                        else if ( parameter == "UpdtUser" )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + parameter, sUserName);
                        }
                        else
                        {
                            // A listed name with no matching column in dt makes the indexer throw,
                            // which rolls back the whole batch.
                            if ( dr[parameter] == null )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + parameter, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + parameter, dr[parameter]);
                            }
                        }
                    }

                    command.CommandText = sSQL;

                    command.ExecuteNonQuery();
                }

                //  Get the identify or autonumber 
                sSQL = "SELECT @@IDENTITY";

                // The command must carry trans, because a SqlConnection with a pending local
                // transaction rejects commands that are not enlisted in it.
                using ( SqlCommand command2 = new SqlCommand(sSQL, database, trans) )
                {
                    command2.CommandType = System.Data.CommandType.Text;
                    // @@IDENTITY is the last identity value produced on this connection in any
                    // scope, including triggers. It is NULL when none was produced, for example
                    // when dt is empty; Convert.ToInt32 of DBNull then throws InvalidCastException
                    // and the whole batch rolls back.
                    iLastID = Convert.ToInt32(command2.ExecuteScalar());
                }

                trans.Commit();
                sResultMessage = "";

                return iLineCounter;
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;

                try
                {
                    trans.Rollback();
                }
                catch { }

                exReturn = ex;
                // The exception text is replaced by the row message, while the original exception
                // stays in exReturn.
                sResultMessage = "Error occured at row: " + iLineCounter.ToString();

                return 0;
            }
            finally
            {
                database.Close();
            }
        }

        /// <summary>
        /// Runs sSQL per row in one named local transaction, binding UpdateDt to the current UTC
        /// time, UpdtUser to sUserName and other names to the row's cells. Returns the number of
        /// rows run, or 0 after a rollback. Unlike the overload above it reads no identity and
        /// leaves sResultMessage as the raw error text.
        /// </summary>
        public int ExecuteNonQuery(string sSQL, string sUserName, DataTable dt, string[] parameters, out string sResultMessage, out Exception exReturn)
        {
            exReturn = null;
            sResultMessage = "";
            int iLineCounter = 0;

            using ( SqlConnection connection = new SqlConnection(_sConnectionString) )
            {
                connection.Open();
                SqlCommand command = connection.CreateCommand();
                // The name given to BeginTransaction only labels the transaction; no isolation
                // level is passed, so the connection's current level applies.
                SqlTransaction transaction = connection.BeginTransaction("SampleTransaction");
                command.Connection = connection;
                command.Transaction = transaction;

                // Must assign both transaction object and connection 
                // to Command object for a pending local transaction
                SqlDataAdapter adapter = new SqlDataAdapter();

                try
                {
                    // CommandText is set once before the loop; only the parameters change from row
                    // to row.
                    command.CommandText = sSQL;

                    foreach ( DataRow dr in dt.Rows )
                    {
                        // Rows are counted before they run, so a returned 3 means three rows ran,
                        // whatever each statement affected.
                        iLineCounter++;
                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();

                        foreach ( string parameter in parameters )
                        {
                            if ( parameter == "UpdateDt" )
                            {
                                // DateTime.UtcNow is read per row, so the rows of one batch can
                                // carry slightly different timestamps.
                                adapter.SelectCommand.Parameters.AddWithValue("@" + parameter, DateTime.UtcNow);
                            }
                            else if ( parameter == "UpdtUser" )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + parameter, sUserName);
                            }
                            else
                            {
                                // The cell is passed unchanged, so DBNull cells reach the server
                                // as NULL; a listed name with no matching column throws and rolls
                                // back.
                                adapter.SelectCommand.Parameters.AddWithValue("@" + parameter, dr[parameter]);
                            }
                        }

                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    return iLineCounter;
                }
                catch ( Exception ex )
                {
                    sResultMessage = ex.Message;
                    exReturn = ex;

                    try
                    {
                        transaction.Rollback();
                    }
                    catch ( Exception exRollback )
                    {
                        // A failed rollback is only written to the console, and the method still
                        // returns 0 with the original error.
                        Console.WriteLine("Rollback Exception Type: {0}", exRollback.GetType());
                        Console.WriteLine("  Message: {0}", exRollback.Message);
                    }

                    return 0;
                }
            }
        }

        /// <summary>
        /// Inserts each row only if absent, inside one transaction: sSQL_SELECT looks for the row,
        /// and sSQL_INSERT runs only when that lookup returns nothing. Returns the number of
        /// inserted rows. If any row already existed, sResultMessage is left as 'Item already
        /// exists!' even though the other rows were inserted and committed; three rows of which one
        /// exists return 2 with that message.
        /// </summary>
        public int ExecuteNonQuery(string sSQL_SELECT, string sSQL_INSERT, DataTable dt, out string sResultMessage, out Exception exReturn)
        {
            exReturn = null;
            sResultMessage = "";
            DataSet ds = new System.Data.DataSet();
            SqlCommand command = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection database = new SqlConnection(_sConnectionString);

            database.Open();
            SqlTransaction trans = null;
            trans = database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            command.Connection = database;
            command.Transaction = trans;
            int iLineCounter = 0;

            try
            {
                foreach ( DataRow dr in dt.Rows )
                {
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();
                    string sSQL_ROW = sSQL_SELECT;

                    foreach ( DataColumn col in dt.Columns )
                    {
                        // Only columns that sSQL_SELECT mentions as @Name are bound for the
                        // lookup, so the select can test a subset of the row's columns, such as
                        // its key.
                        if ( sSQL_SELECT.Contains("@" + col.ColumnName) )
                        {
                            if ( dr[col.ColumnName] == DBNull.Value )
                            {
                                // For a null cell the text ' = @Name' is rewritten to ' IS NULL ',
                                // for this row only, because an equality test against NULL matches
                                // no row; the rewrite depends on that exact spacing in sSQL_SELECT.
                                sSQL_ROW = sSQL_ROW.Replace(" = @" + col.ColumnName, " IS NULL ");
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, dr[col.ColumnName]);
                            }
                        }
                    }

                    command.CommandText = sSQL_ROW;
                    // A fresh DataSet per row keeps an earlier row's lookup result from counting
                    // as a match for this one.
                    ds = new System.Data.DataSet();
                    adapter.Fill(ds);

                    // Zero rows from the lookup is the only case that inserts.
                    if ( ds.Tables[0].Rows.Count == 0 )
                    {
                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();

                        // The insert binds every column of dt, with UpdateDt replaced by the
                        // current UTC time, so sSQL_INSERT may use any column name.
                        foreach ( DataColumn col in dt.Columns )
                        {
                            if ( col.ColumnName == "UpdateDt" )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, DateTime.UtcNow);
                            }
                            else
                            {
                                if ( dr[col.ColumnName] == null )
                                {
                                    adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, Convert.DBNull);
                                }
                                else
                                {
                                    adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, dr[col.ColumnName]);
                                }
                            }
                        }

                        command.CommandText = sSQL_INSERT;

                        command.ExecuteNonQuery();
                        iLineCounter += 1;
                    }
                    else
                    {
                        // An existing row is not an error: it is skipped, the loop continues, and
                        // the message stays set even if later rows insert.
                        sResultMessage = "Item already exists!";
                    }
                }

                trans.Commit();
                return iLineCounter;
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;

                try
                {
                    trans.Rollback();
                }
                catch { }

                exReturn = ex;
                return 0;
            }
            finally
            {
                database.Close();
            }
        }

        /// <summary>
        /// Upserts row by row inside one transaction. Each row binds all its columns and fills ds
        /// with sSQL_SELECT; sSQL_INSERT then runs when ds.Tables[0] holds no rows, and
        /// sSQL_UPDATE otherwise. Returns the sum of rows affected; any failure rolls everything
        /// back and returns 0.
        /// </summary>
        public int ExecuteNonQuery(string sSQL_SELECT, string sSQL_INSERT, string sSQL_UPDATE, DataTable dt, out string sResultMessage, out Exception exReturn)
        {
            exReturn = null;
            sResultMessage = "";
            DataSet ds = new System.Data.DataSet();
            SqlCommand command = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection database = new SqlConnection(_sConnectionString);

            database.Open();
            SqlTransaction trans = null;
            trans = database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            command.Connection = database;
            command.Transaction = trans;
            int iLineCounter = 0;

            try
            {
                foreach ( DataRow dr in dt.Rows )
                {
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    // The lookup binds every column, so sSQL_SELECT may refer to any of them; null
                    // cells are not rewritten into IS NULL tests here.
                    foreach ( DataColumn col in dt.Columns )
                    {
                        if ( dr[col.ColumnName] == null )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, dr[col.ColumnName]);
                        }
                    }

                    command.CommandText = sSQL_SELECT;
                    // A fresh DataSet per row, so the choice below looks at this row's lookup only.
                    ds = new System.Data.DataSet();
                    adapter.Fill(ds);

                    // The parameters are rebuilt for the write with UpdateDt set to the current
                    // UTC time; the same values serve whichever of INSERT and UPDATE runs.
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( DataColumn col in dt.Columns )
                    {
                        if ( col.ColumnName == "UpdateDt" )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, DateTime.UtcNow);
                        }
                        else
                        {
                            if ( dr[col.ColumnName] == null )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, dr[col.ColumnName]);
                            }
                        }
                    }

                    if ( ds.Tables[0].Rows.Count == 0 )
                    {
                        command.CommandText = sSQL_INSERT;
                    }
                    else
                    {
                        command.CommandText = sSQL_UPDATE;
                    }

                    // Counts the rows affected by whichever statement ran, so the total can exceed
                    // dt's row count when an update matches several rows.
                    iLineCounter += command.ExecuteNonQuery();
                }

                trans.Commit();
                return iLineCounter;
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;

                try
                {
                    trans.Rollback();
                }
                catch { }

                exReturn = null;
                exReturn = ex;
                // iLineCounter is the sum of rows affected before the failure, not a row position.
                sResultMessage = "Error occured at row: " + iLineCounter.ToString();
                return 0;
            }
            finally
            {
                database.Close();
            }
        }

        /// <summary>
        /// Runs sSQL_UPDATE and, only when it changes no rows, sSQL_INSERT with the same
        /// parameters, both in one transaction. An update matching no row runs the insert and
        /// returns 1; an update matching two rows returns 2 and inserts nothing. A pair keyed
        /// UpdateDt is bound to the current UTC time whatever its value, and null values become
        /// DBNull.
        /// </summary>
        public int ExecuteNonQueryUpdateOrInsert(string sSQL_UPDATE, string sSQL_INSERT, out string sResultMessage, List<KeyValuePair<object, object>> listKeyValuePair, out Exception exReturn)
        {
            exReturn = null;
            sResultMessage = "";
            DataSet ds = new System.Data.DataSet();
            SqlCommand command = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection database = new SqlConnection(_sConnectionString);

            database.Open();
            SqlTransaction trans = null;
            trans = database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            command.Connection = database;
            command.Transaction = trans;
            int iLineCounter = 0;

            try
            {
                // All pairs are bound once before either statement and are shared by both.
                adapter = new SqlDataAdapter(command);
                adapter.SelectCommand.Parameters.Clear();

                foreach ( var keyValuePair in listKeyValuePair )
                {
                    if ( keyValuePair.Key.ToString() == "UpdateDt" )
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key.ToString(), DateTime.UtcNow);
                    }
                    else
                    {
                        if ( keyValuePair.Value == null )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key.ToString(), DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key.ToString(), keyValuePair.Value);
                        }
                    }
                }

                command.CommandText = sSQL_UPDATE;

                iLineCounter += command.ExecuteNonQuery();

                // Zero affected rows is the only signal that the record is missing. With SET
                // NOCOUNT ON inside sSQL_UPDATE the count comes back as -1, and the insert is
                // skipped.
                if ( iLineCounter == 0 )
                {
                    command.CommandText = sSQL_INSERT;
                    iLineCounter += command.ExecuteNonQuery();
                }

                trans.Commit();
                return iLineCounter;
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                sResultMessage = "Error occured at row: " + iLineCounter.ToString();

                try
                {
                    trans.Rollback();
                }
                catch { }

                exReturn = ex;
                return 0;
            }
            finally
            {
                database.Close();
            }
        }

        public int ExecuteNonQuery(string sSQL1, string sSQL2, ref string sResultMessage, string[] parameters1, string[] parameters2)
        {
            return 0;
        }

        public int ExecuteNonQuery_SP(string sQuery, out string sResultMessage, IDictionary<string, object> parameters, out Exception exReturn)
        {
            exReturn = null;
            int iLineCounter = 0;
            sResultMessage = "";
            SqlConnection sqlConnection = new SqlConnection(_sConnectionString);

            try
            {
                using ( var command = sqlConnection.CreateCommand() )
                {
                    command.CommandText = sQuery;
                    command.CommandType = System.Data.CommandType.StoredProcedure;

                    // Values are bound unchanged but null, sent as DBNull; no empty-to-NULL conversion
                    // is made here.
                    foreach ( KeyValuePair<string, object> parameter in parameters )
                        command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value ?? DBNull.Value);

                    sqlConnection.Open();
                    iLineCounter = command.ExecuteNonQuery();
                    sqlConnection.Close();
                }
            }
            catch ( Exception ex )
            {
                sqlConnection.Close();
                sResultMessage = ex.Message;
                exReturn = ex;
                return iLineCounter;
            }
            finally
            {
                sqlConnection.Close();
                sqlConnection.Dispose();
            }

            return iLineCounter;
        }

        /// <summary>
        /// Stored-procedure form of the per-row batch: the procedure runs once per row in one named
        /// transaction. UpdateDt is bound to the current UTC time, UpdtUser to sUserName, and other
        /// names come from the row. Returns the number of calls made; a failure rolls back every
        /// earlier call of the batch and returns 0.
        /// </summary>
        public int ExecuteNonQuery_SP(string sSQL, string sUserName, DataTable dt, string[] parameters, out string sResultMessage, out Exception exReturn)
        {
            int iLineCounter = 0;
            sResultMessage = "";
            exReturn = null;

            using ( SqlConnection connection = new SqlConnection(_sConnectionString) )
            {
                connection.Open();
                SqlCommand command = connection.CreateCommand();
                // CommandType is set once on the shared command, so every row's call treats sSQL
                // as a procedure name, not as text.
                command.CommandType = System.Data.CommandType.StoredProcedure;
                SqlTransaction transaction = connection.BeginTransaction("SampleTransaction");
                command.Connection = connection;
                command.Transaction = transaction;

                //  Must assign both transaction object and connection 
                //  to Command object for a pending local transaction
                SqlDataAdapter adapter = new SqlDataAdapter();

                try
                {
                    command.CommandText = sSQL;

                    foreach ( DataRow dr in dt.Rows )
                    {
                        // Counted before the call, so the returned count is the number of
                        // procedure calls made.
                        iLineCounter++;
                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();

                        foreach ( string parameter in parameters )
                        {
                            if ( parameter == "UpdateDt" )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + parameter, DateTime.UtcNow);
                            }
                            else if ( parameter == "UpdtUser" )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + parameter, sUserName);
                            }
                            else
                            {
                                // The cell is passed unchanged; a listed name with no matching
                                // column in dt throws and rolls back the batch.
                                adapter.SelectCommand.Parameters.AddWithValue("@" + parameter, dr[parameter]);
                            }
                        }

                        // The procedure's own row count is not used; only the loop count is
                        // returned.
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    return iLineCounter;
                }
                catch ( Exception ex )
                {
                    sResultMessage = ex.Message;
                    exReturn = ex;

                    try
                    {
                        transaction.Rollback();
                    }
                    catch ( Exception exRollback )
                    {
                        Console.WriteLine("Rollback Exception Type: {0}", exRollback.GetType());
                        Console.WriteLine("  Message: {0}", exRollback.Message);
                    }

                    return 0;
                }
            }
        }

        /// <summary>
        /// Runs sSQL_INSERT and then sSQL_UPDATE for every row inside one transaction, binding all
        /// columns with UpdateDt as the current UTC time. Returns the total rows affected by both
        /// statements: two rows where each insert and update affect one row return 4.
        /// sResultMessage gets only the row message, never the error text, which is in exReturn.
        /// </summary>
        public int ExecuteNonQueryInsertAndUpdate(string sSQL_INSERT, string sSQL_UPDATE, DataTable dt, out string sResultMessage, out Exception exReturn)
        {
            exReturn = null;
            sResultMessage = "";
            SqlCommand command = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection database = new SqlConnection(_sConnectionString);

            database.Open();
            SqlTransaction trans = null;
            trans = database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            command.Connection = database;
            command.Transaction = trans;

            int iLineCounter = 0;

            try
            {
                foreach ( DataRow dr in dt.Rows )
                {
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( DataColumn col in dt.Columns )
                    {
                        if ( col.ColumnName == "UpdateDt" )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, DateTime.UtcNow);
                        }
                        else
                        {
                            if ( dr[col.ColumnName] == null )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, dr[col.ColumnName]);
                            }
                        }
                    }

                    // The insert runs before the update for the same row, so the update runs after
                    // the row just inserted is already in place.
                    command.CommandText = sSQL_INSERT;
                    iLineCounter += command.ExecuteNonQuery();

                    // The parameter set is rebuilt with a fresh UTC time, so UpdateDt on the
                    // update can be slightly later than on the insert.
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( DataColumn col in dt.Columns )
                    {
                        if ( col.ColumnName == "UpdateDt" )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, DateTime.UtcNow);
                        }
                        else
                        {
                            if ( dr[col.ColumnName] == null )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + col.ColumnName, dr[col.ColumnName]);
                            }
                        }
                    }

                    command.CommandText = sSQL_UPDATE;

                    iLineCounter += command.ExecuteNonQuery();
                }

                trans.Commit();
                return iLineCounter;
            }
            catch ( Exception ex )
            {
                // iLineCounter is the sum of rows affected so far: with one-row statements, a
                // failure in the second row's update reports 3.
                sResultMessage = "Error occured at row: " + iLineCounter.ToString();

                try
                {
                    trans.Rollback();
                }
                catch { }

                exReturn = ex;
                return 0;
            }
            finally
            {
                database.Close();
            }
        }

        /// <summary>
        /// Returns the first column of the first row as a long. DBNull gives 0, and no row gives 0
        /// as well, since Convert.ToInt64 of null is 0; SELECT MAX(Id) over an empty table
        /// therefore returns 0. Numeric text such as "42" converts to 42, while non-numeric text
        /// fails the conversion and returns -1 like any other failure.
        /// </summary>
        public long ExecuteScalar(string sSQL, out string sResultMessage, out Exception exReturn)
        {
            exReturn = null;
            long lMaxId;
            SqlConnection database = new SqlConnection(_sConnectionString);

            try
            {
                using ( database )
                {
                    database.Open();

                    using ( var command = database.CreateCommand() )
                    {
                        command.CommandText = sSQL;
                        Object returnValue = command.ExecuteScalar();

                        // DBNull is tested first because Convert.ToInt64 throws on DBNull, though
                        // not on null.
                        if ( returnValue is DBNull )
                            lMaxId = 0;
                        else
                            lMaxId = Convert.ToInt64(returnValue);
                    }
                }
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return -1;
            }
            finally
            {
                database.Close();
            }

            // sResultMessage is assigned only here on success, because the catch path returns
            // before reaching it.
            sResultMessage = "";
            return lMaxId;
        }

        /// <summary>
        /// Runs text sQuery with dictionary parameters and returns the first result set, or null
        /// with the message on failure. Values are passed as given, with no empty-to-NULL
        /// conversion. A null dictionary fails in the foreach and also returns null.
        /// </summary>
        public DataTable GetDataTable(string sQuery, out string sResultMessage, System.Collections.Generic.IDictionary<string, object> parameters, out Exception exReturn)
        {
            exReturn = null;
            DataTable dataTable = new DataTable();
            sResultMessage = "";

            try
            {
                using SqlConnection sqlConnection = new SqlConnection(_sConnectionString);

                using ( var command = sqlConnection.CreateCommand() )
                {
                    command.CommandText = sQuery;
                    command.CommandType = System.Data.CommandType.Text;

                    foreach ( KeyValuePair<string, object> parameter in parameters )
                        command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value);

                    SqlDataAdapter adapter = new SqlDataAdapter(command);
                    sqlConnection.Open();
                    // Fill(DataTable) loads only the first result set; any later result sets are
                    // not read.
                    adapter.Fill(dataTable);
                    adapter.Dispose();
                    sqlConnection.Close();
                }
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return null;
            }

            return dataTable;
        }

        /// <summary>
        /// Runs sSQL without parameters and returns the first table of the DataSet, with Fill
        /// opening and closing the connection. A statement that returns no result set leaves the
        /// DataSet without tables, so Tables[0] throws and the method returns null with the
        /// message.
        /// </summary>
        public DataTable GetDataTable(string sSQL, out string sResultMessage, out Exception exReturn)
        {
            exReturn = null;
            sResultMessage = "";
            SqlConnection database = new SqlConnection(_sConnectionString);
            DataSet ds = new DataSet();

            try
            {
                new SqlDataAdapter(sSQL, database).Fill(ds);
                return ds.Tables[0];
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return null;
            }
            finally
            {
                database.Close();
            }
        }

        public DataTable GetDataTable(string sSQL, out string sResultMessage, out Exception exReturn, params KeyValuePair < string, object>[] parameters)
        {
            DataSet ds = new DataSet();
            exReturn = null;

            try
            {
                using ( SqlConnection database = new SqlConnection(_sConnectionString) )
                {
                    using ( SqlCommand command = new SqlCommand(sSQL, database) )
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        SqlDataAdapter adapter = new SqlDataAdapter(command);

                        foreach ( var keyValuePair in parameters )
                        {
                            if ( keyValuePair.Value.ToString().Length == 0 )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                            }
                        }

                        // The connection is opened explicitly, so Fill leaves it open and the
                        // using block closes it.
                        database.Open();
                        command.CommandText = sSQL;
                        adapter.Fill(ds);
                        sResultMessage = "";

                        return ds.Tables[0];
                    }
                }
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return null;
            }
        }

        /// <summary>
        /// Calls stored procedure sQuery and returns its first result set, or null with the message
        /// on failure. A null parameters dictionary is allowed and calls the procedure with no
        /// arguments.
        /// </summary>
        public DataTable GetDataTable_SP(string sQuery, out string sResultMessage, IDictionary<string, object> parameters, out Exception exReturn)
        {
            DataTable dataTable = new DataTable();
            sResultMessage = "";
            exReturn = null;

            try
            {
                using SqlConnection sqlConnection = new SqlConnection(_sConnectionString);

                using ( var command = sqlConnection.CreateCommand() )
                {

                    command.CommandText = sQuery;
                    command.CommandType = System.Data.CommandType.StoredProcedure;

                    // The null check here lets procedures without arguments be called without
                    // building an empty dictionary.
                    if ( parameters != null )
                    {
                        foreach ( KeyValuePair<string, object> parameter in parameters )
                            command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value ?? DBNull.Value);
                    }

                    SqlDataAdapter adapter = new SqlDataAdapter(command);
                    sqlConnection.Open();
                    // Only the procedure's first result set lands in dataTable.
                    adapter.Fill(dataTable);
                    adapter.Dispose();
                    sqlConnection.Close();
                }
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return null;
            }

            return dataTable;
        }

        /// <summary>
        /// Same as GetDataTable_SP, but takes params pairs and fills a DataSet, returning its first
        /// table.
        /// </summary>
        public DataTable GetDataTable_SP_KeyValuePair(string sQueryName, out string sResultMessage, out Exception exReturn, params KeyValuePair<string, object>[] parameters)
        {
            DataSet ds = new DataSet();
            sResultMessage = "";
            exReturn = null;

            try
            {
                using ( SqlConnection sqlConnection = new SqlConnection(_sConnectionString) )
                {
                    using ( var command = sqlConnection.CreateCommand() )
                    {
                        command.CommandText = sQueryName;
                        command.CommandType = System.Data.CommandType.StoredProcedure;

                        if ( parameters != null )
                        {
                            foreach ( KeyValuePair<string, object> parameter in parameters )
                                command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value ?? DBNull.Value);
                        }

                        SqlDataAdapter adapter = new SqlDataAdapter(command);
                        // The connection is still closed at this point; Fill opens it for the call
                        // and closes it again afterwards.
                        sqlConnection.Close();
                        adapter.Fill(ds);
                        adapter.Dispose();
                        sqlConnection.Close();
                    }
                }

                // A procedure that returns no result set leaves the DataSet without tables, so
                // this read throws and the catch returns null.
                return ds.Tables[0];
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return null;
            }
        }

        /// <summary>
        /// Returns the schema collection Tables for the connected database, one row per table or
        /// view with TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME and TABLE_TYPE columns. Only
        /// SqlException is caught, so an InvalidOperationException from a missing connection string
        /// propagates to the caller.
        /// </summary>
        public DataTable GetSchemaTables(out Exception exReturn)
        {
            SqlConnection sqlConnection = new SqlConnection(_sConnectionString);
            exReturn = null;

            try
            {
                sqlConnection.Open();
                DataTable schema = sqlConnection.GetSchema("Tables");
                sqlConnection.Close();
                return schema;
            }
            catch ( SqlException ex )
            {
                sqlConnection.Close();
                exReturn = ex;
                return null;
            }
        }

        /// <summary>
        /// Calls procedure sQueryName with params pairs and returns the reported row count. On
        /// failure it returns -1 with message and exception, where the dictionary overload returns
        /// 0. A null parameters array is allowed.
        /// </summary>
        public int ExecuteNonQuery_SP(string sQueryName, out string sResultMessage, out Exception exReturn, params KeyValuePair<object, object>[] parameters)
        {
            int iLineCounter = -1;
            sResultMessage = "";
            exReturn = null;

            try
            {
                using ( SqlConnection sqlConnection = new SqlConnection(_sConnectionString) )
                {
                    using ( var command = sqlConnection.CreateCommand() )
                    {
                        command.CommandText = sQueryName;
                        command.CommandType = System.Data.CommandType.StoredProcedure;

                        if ( parameters != null )
                        {
                            // Keys are object and become names through concatenation with @;
                            // values are bound unchanged but null, sent as DBNull.
                            foreach ( var parameter in parameters )
                                command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value ?? DBNull.Value);
                        }

                        sqlConnection.Open();
                        iLineCounter = command.ExecuteNonQuery();
                        sqlConnection.Close();
                    }
                }
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                exReturn = ex;
                return iLineCounter;
            }

            return iLineCounter;
        }

        /// <summary>
        /// Binds each pair as "@" plus its key (null as DBNull), runs sSQL and reads @@IDENTITY on
        /// the same connection into iLastId, left as it is when no identity was produced. Returns
        /// the rows affected, or 0 with the message on failure.
        /// </summary>
        public int ExecuteNonQuery(string sSQL, ref int iLastId, ref string sResultMessage, params KeyValuePair<string, object>[] parameters)
        {
            try
            {
                using ( SqlConnection database = new SqlConnection(_sConnectionString) )
                using ( SqlCommand command = new SqlCommand(sSQL, database) )
                {
                    foreach ( var keyValuePair in parameters )
                        command.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value ?? DBNull.Value);

                    database.Open();
                    int iLineCounter = command.ExecuteNonQuery();
                    command.Parameters.Clear();
                    command.CommandText = "SELECT @@IDENTITY";
                    object identity = command.ExecuteScalar();

                    if ( !(identity is DBNull) )
                        iLastId = Convert.ToInt32(identity);

                    sResultMessage = "";
                    return iLineCounter;
                }
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                return 0;
            }
        }

        public int GetSequence(string sField, ref string sResultMessage)
        {
            // Increments tbSequence.<sField> and reads it back in one transaction, as
            // InsertInto_tbPartAllocationByPart does inline; -1 with the message on failure.
            SqlConnection database = new SqlConnection(_sConnectionString);

            try
            {
                database.Open();
                SqlTransaction trans = database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                SqlCommand command = new SqlCommand("UPDATE tbSequence  SET " + sField + " = " + sField + " + 1", database, trans);
                command.ExecuteNonQuery();
                command.CommandText = "SELECT " + sField + " FROM tbSequence ";
                int iSequence = Convert.ToInt32(command.ExecuteScalar());
                trans.Commit();
                return iSequence;
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;
                return -1;
            }
            finally
            {
                database.Close();
            }
        }

        public int AddPartTransaction(int iTransactionType, string sPartNo, string txtReasonAddReceipt, string txtNoteAddReceipt, string
            HiddenWarehouseNameAddReceipt, string HiddenLocationIdAddReceipt, string txtReasonAddIssue, string txtNoteAddIssue, string
            HiddenWarehouseNameAddIssue, string HiddenLocationIdAddIssue, string txtQtyBeingMoved, string sUserName, string sUpdateDt,
            ref string sResultMessage)
        {
            return InsertInto_tbPartAllocationByPart(iTransactionType, sPartNo, txtReasonAddReceipt, txtNoteAddReceipt, HiddenWarehouseNameAddReceipt, HiddenLocationIdAddReceipt,
                txtReasonAddIssue, txtNoteAddIssue, HiddenWarehouseNameAddIssue, HiddenLocationIdAddIssue, txtQtyBeingMoved, Convert.ToInt32(sUserName), sUpdateDt, ref sResultMessage, out _);
        }

        public int InsertNewWoHeader(string sSuggestedWorkOrderName, string sPartNo, string sOrdDueDt, string sOrdStatus, string sUserName, string sUpdateDt, ref string sResultMessage)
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
        /// Removes one work-order component line and its part allocations in one transaction, but
        /// only when the line's QtyReceived, with NULL counted as 0, is not above 0. Returns the
        /// rows deleted from tbWoComponent; it returns 0 with a message when the line is blocked or
        /// not found, and 0 with the exception after a rollback.
        /// </summary>
        public int DeleteFrom_tbWoComponent(string sWorkOrderName, int iLineNo, string sPartNo, out string sResultMessage, out Exception exReturn)
        {
            List<KeyValuePair<string, object>> listKeyValuePair = new List<KeyValuePair<string, object>>();
            string sSQL = "";
            exReturn = null;
            int iLineCounter = -1;
            sResultMessage = "";
            SqlCommand command = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection database = new SqlConnection(_sConnectionString);

            // The connection and transaction open before the try, so a connection failure is
            // thrown to the caller.
            database.Open();
            SqlTransaction trans = null;
            trans = database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            command.Connection = database;
            command.Transaction = trans;

            try
            {
                //  Check if part has already been received before proceeding
                sSQL = @" SELECT 
				ISNULL(tbWoComponent.QtyReceived, 0) AS QtyReceived 
				FROM 
				tbWoComponent 
				WHERE 
				WorkOrderName =@sWorkOrderName 
				AND [LineNo] =@iLineNo 
				AND PartNo =@sPartNo 
				;";

                listKeyValuePair = new List<KeyValuePair<string, object>>()
                {
                    new KeyValuePair<string, object>("sWorkOrderName", sWorkOrderName),
                    new KeyValuePair<string, object>("iLineNo", iLineNo),
                    new KeyValuePair<string, object>("sPartNo", sPartNo)
                };

                // All three statements reuse this command and its transaction. The first binding
                // fills the still-empty parameter collection, and the two deletes clear it and
                // rebind the same three values.
                adapter = new SqlDataAdapter(command);

                foreach ( var keyValuePair in listKeyValuePair )
                {
                    // iLineNo is an int and its text is never empty; an empty sWorkOrderName or
                    // sPartNo is bound as NULL, which an = comparison never matches.
                    if ( keyValuePair.Value.ToString().Length == 0 )
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                    }
                    else
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                    }
                }

                DataSet ds = new DataSet();
                command.CommandText = sSQL;
                adapter.Fill(ds);

                // Any row count other than exactly one, none included, returns 0 with that message
                // and nothing deleted.
                if ( ds.Tables[0].Rows.Count == 1 )
                {
                    // ISNULL turns a missing receipt into 0; any value above 0, even 0.5, blocks
                    // the removal.
                    if ( Convert.ToDouble(ds.Tables[0].Rows[0]["QtyReceived"]) > 0 )
                    {
                        sResultMessage = "Part cannot be removed because qty has already been received!";
                        // These early returns skip both Commit and Rollback; closing the
                        // connection in finally rolls back the still-open transaction, which has
                        // changed nothing yet.
                        return 0;
                    }
                }
                else
                {
                    sResultMessage = "Error more than 1 row returned!";
                    return 0;
                }

                //  tbPartAllocation
                sSQL = @" DELETE FROM 
				tbPartAllocation 
				WHERE 
				OrderName =@sWorkOrderName 
				AND [LineNo] =@iLineNo 
				AND PartNo =@sPartNo ";

                // Allocations for the line are deleted first; both deletes share the transaction,
                // so a failure in the second also undoes the first.
                adapter = new SqlDataAdapter(command);
                adapter.SelectCommand.Parameters.Clear();

                foreach ( var keyValuePair in listKeyValuePair )
                {
                    if ( keyValuePair.Value.ToString().Length == 0 )
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                    }
                    else
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                    }
                }

                command.CommandText = sSQL;

                // This count is overwritten by the next delete, so the return value reports only
                // tbWoComponent rows.
                iLineCounter = command.ExecuteNonQuery();

                //  tbWoComponent
                sSQL = @" DELETE FROM 
				tbWoComponent 
				WHERE 
				WorkOrderName =@sWorkOrderName 
				AND [LineNo] =@iLineNo 
				AND PartNo =@sPartNo ";

                adapter = new SqlDataAdapter(command);
                adapter.SelectCommand.Parameters.Clear();

                foreach ( var keyValuePair in listKeyValuePair )
                {
                    if ( keyValuePair.Value.ToString().Length == 0 )
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                    }
                    else
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                    }
                }

                command.CommandText = sSQL;
                iLineCounter = command.ExecuteNonQuery();
                trans.Commit();
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;

                try
                {
                    trans.Rollback();
                }
                catch { }

                exReturn = ex;
                return 0;
            }
            finally
            {
                database.Close();
            }

            return iLineCounter;
        }

        /// <summary>
        /// Reallocates stock for every component line of one order under a new pick-list number, in
        /// one transaction. For each line it cancels the open allocation, works out what each
        /// location of the part still has free, and allocates the ordered quantity from the
        /// locations with the smallest stock first. Returns the number of allocation rows inserted;
        /// on failure everything rolls back and 0 is returned. A line is only partly allocated,
        /// with no error, when free stock falls short.
        /// </summary>
        public int InsertInto_tbPartAllocationByOrder(string sOrderType, int sOrderName, string sUpdateDt, string sUserName, out string sResultMessage, out Exception exReturn)
        {
            List<KeyValuePair<string, object>> listKeyValuePair = new List<KeyValuePair<string, object>>();
            exReturn = null;
            sResultMessage = "";
            string sSQL = "";
            int iLineCounter = 0;
            SqlCommand command = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection database = new SqlConnection(_sConnectionString);

            // The connection and transaction open before the try, so a connection failure is
            // thrown to the caller.
            database.Open();
            SqlTransaction trans = null;
            trans = database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            command.Connection = database;
            command.Transaction = trans;

            try
            {
                DataSet dsPickList = new DataSet();
                sSQL = " SELECT "
                + " ISNULL(MAX(PickListNo), 0) as PickListNo "
                + " FROM "
                + " tbPartAllocation ";

                // The pick-list number is one above the highest in tbPartAllocation: a highest of
                // 41 gives 42, and an empty table, where ISNULL turns NULL into 0, gives 1. Every
                // row inserted by this call shares it.
                adapter = new SqlDataAdapter(command);
                adapter.SelectCommand.Parameters.Clear();
                command.CommandText = sSQL;
                adapter.Fill(dsPickList);

                int iPickListNo;

                if ( dsPickList.Tables[0].Rows.Count == 1 )
                {
                    iPickListNo = Convert.ToInt32(dsPickList.Tables[0].Rows[0]["PickListNo"]) + 1;
                }
                else
                {
                    sResultMessage = "Error InsertInto_tbPartAllocationByOrder, PickListNo!";
                    throw new Exception("Error InsertInto_tbPartAllocationByOrder, PickListNo!");
                }

                //  Check if order type is correct
                DataSet ds = new DataSet();

                // For WO the order is matched by the text of sOrderName, and the select lists each
                // component line with its part, ordered quantity and due date, in line order.
                if ( sOrderType == "WO" )
                {
                    //  Get parts to be allocated
                    sSQL = " SELECT "
                    + " tbWoComponent.[LineNo], "
                    + " tbPart.PartNo, "
                    + " tbPart.PartNo, "
                    + " tbWoComponent.QtyOrdered, "
                    + " tbPart.PartDesc, "
                    + " tbWoComponent.LineDueDt "
                    + " FROM "
                    + " tbPart, "
                    + " tbWoComponent, "
                    + " tbWoHeader "
                    + " WHERE "
                    + " tbPart.PartNo = tbWoComponent.PartNo "
                    + " AND tbWoComponent.WorkOrderName = tbWoHeader.WorkOrderName "
                    + " AND tbWoHeader.WorkOrderName = @WorkOrderName "
                    + " ORDER BY "
                    + " tbWoComponent.[LineNo] "
                    + " ;";

                    List<KeyValuePair<string, object>> listKeyValuePair2 = new List<KeyValuePair<string, object>>();
                    // sOrderName is an int, so its text is never empty and is always bound as a
                    // value.
                    listKeyValuePair2.Add(new KeyValuePair<string, object>("WorkOrderName", sOrderName.ToString()));
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( var keyValuePair in listKeyValuePair2 )
                    {
                        if ( keyValuePair.Value.ToString().Length == 0 )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                        }
                    }

                    command.CommandText = sSQL;
                    adapter.Fill(ds);
                }
                else if ( sOrderType == "SO" )
                {
                    //  Get parts to be allocated
                    sSQL = @" FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE FUTURE 
                    SELECT
                    tbWoComponent.[LineNo],
                    tbPart.PartNo,
                    tbPart.PartNo,
                    tbWoComponent.QtyOrdered,
                    tbPart.PartDesc,
                    tbWoComponent.LineDueDt
                    FROM
                    tbPart,
                    tbWoComponent,
                    tbWoHeader
                    WHERE
                    tbPart.PartNo = tbWoComponent.PartNo
                    AND tbWoComponent.WorkOrderName = tbWoHeader.WorkOrderName
                    AND tbWoHeader.WorkOrderName = @WorkOrderName
                    ORDER BY
                    tbWoComponent.[LineNo]
                    ;";

                    List<KeyValuePair<string, object>> listKeyValuePair2 = new List<KeyValuePair<string, object>>();
                    listKeyValuePair2.Add(new KeyValuePair<string, object>("WorkOrderName", sOrderName.ToString()));
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( var keyValuePair in listKeyValuePair2 )
                    {
                        if ( keyValuePair.Value.ToString().Length == 0 )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                        }
                    }

                    command.CommandText = sSQL;
                    adapter.Fill(ds);
                }
                else
                {
                    // Any type other than WO or SO returns 0 with the reason in exReturn and an
                    // empty sResultMessage; no commit runs, and closing the connection in finally
                    // rolls back the transaction.
                    exReturn = new Exception("Incorrect Order Type: " + sOrderType);
                    return 0;
                }

                // Lines are handled in turn on the same command and transaction, so when a part
                // appears on two lines, the second line sees the allocations just written for the
                // first.
                foreach ( DataRow dr in ds.Tables[0].Rows )
                {
                    // 1. CANCEL ALLOCATION

                    sSQL = @" UPDATE 
					tbPartAllocation 
					SET 
					QtyCanceled = ISNULL(QtyAllocated, 0) - ISNULL(QtyIssued, 0) 
					, UpdateDt = @UpdateDt 
					, UpdtUser = @UpdtUser 
					WHERE 
					OrderType = @OrderType 
					AND OrderName = @OrderName 
					AND [LineNo] = @LineNo 
					AND PartNo = @PartNo 
					AND QtyCanceled IS NULL ";

                    // Cancels the line's open allocation by recording what was allocated but not
                    // yet issued: QtyAllocated 10 and QtyIssued 4 give QtyCanceled 6. Rows already
                    // canceled are left alone. Both sides pass through ISNULL, so the result is
                    // never NULL and the canceled rows drop out of the open-allocation query
                    // below.
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("OrderType", sOrderType));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("OrderName", sOrderName));
                    // LineNo and PartNo are sent as text taken from the component row, and the
                    // server converts them to the column types.
                    listKeyValuePair.Add(new KeyValuePair<string, object>("LineNo", dr["LineNo"].ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", dr["PartNo"].ToString()));
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( var keyValuePair in listKeyValuePair )
                    {
                        if ( keyValuePair.Value.ToString().Length == 0 )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                        }
                    }

                    command.CommandText = sSQL;
                    command.ExecuteNonQuery();

                    // 2. ALLOCATE PARTS

                    //  Get part locations
                    DataSet ds2 = new DataSet();
                    sSQL = " SELECT "
                    + " LocationId, "
                    + " WarehouseName, "
                    + " Qty "
                    + " FROM "
                    + " tbPartLocation "
                    + " WHERE "
                    + " PartNo = @PartNo "
                    + " ORDER BY "
                    + " Qty ";

                    // Reads every location holding the part in ascending Qty order, so the
                    // allocation loop below drains the smallest stocks first.
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();
                    adapter.SelectCommand.Parameters.AddWithValue("@PartNo", dr["PartNo"].ToString());
                    command.CommandText = sSQL;
                    adapter.Fill(ds2);

                    // A part with no location rows gets no allocation and no error; its line is
                    // left unallocated.
                    if ( ds2.Tables[0].Rows.Count > 0 )
                    {
                        // deduct existing allocated from remaining qty to allocate
                        DataSet ds3 = new DataSet();
                        sSQL = " SELECT "
                        + " tbPartAllocation.OrderName, "
                        + " tbPartAllocation.[LineNo], "
                        + " tbPartAllocation.PartNo, "
                        + " tbPartAllocation.QtyAllocated, "
                        + " tbPartAllocation.LocationId, "
                        + " tbPartAllocation.WarehouseName "
                        + " FROM "
                        + " tbPartAllocation "
                        + " WHERE "
                        + " PartNo = @PartNo "
                        + " AND QtyCanceled IS NULL ";

                        // Reads open allocations of this part across all orders, that is rows with
                        // QtyCanceled IS NULL. This order's own rows were canceled just above in
                        // the same transaction, so they are not counted.
                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();
                        adapter.SelectCommand.Parameters.AddWithValue("@PartNo", dr["PartNo"].ToString());
                        command.CommandText = sSQL;
                        adapter.Fill(ds3);

                        if ( ds3.Tables[0].Rows.Count > 0 )
                        {
                            foreach ( DataRow dr3 in ds3.Tables[0].Rows )
                            {
                                DataRow[] Rows;
                                // Finds the in-memory location row with the allocation's location
                                // and warehouse; an allocation whose location has no match is
                                // passed over.
                                Rows = ds2.Tables[0].Select(" LocationId ='" + dr3["LocationId"].ToString() + "' AND WarehouseName ='" + dr3["WarehouseName"].ToString() + "'");

                                if ( Rows.Length == 1 )
                                {
                                    // Free stock is reduced in the DataTable only and never
                                    // written back: a location with Qty 20 and open allocations of
                                    // 5 and 8 is treated as having 7 free.
                                    Rows[0]["Qty"] = Convert.ToDouble(Rows[0]["Qty"]) - Convert.ToDouble(dr3["QtyAllocated"]);

                                    if ( Convert.ToDouble(Rows[0]["Qty"]) < 0 )
                                    {
                                        // Free stock below zero means open allocations exceed what
                                        // the location holds; the throw rolls back the
                                        // cancellations and every allocation made so far in this
                                        // call.
                                        sResultMessage = "Error InsertInto_tbPartAllocationByOrder, Qty < 0 for PartNo =" + dr["PartNo"].ToString();
                                        throw new Exception("Error InsertInto_tbPartAllocationByOrder, Qty < 0 for PartNo =" + dr["PartNo"].ToString());
                                    }
                                }
                                else if ( Rows.Length > 1 )
                                {
                                    // Two matching rows mean duplicate location entries for the
                                    // part, which also aborts the whole call.
                                    sResultMessage = "Error InsertInto_tbPartAllocationByOrder, more than 1 identical locations for PartNo =" + dr["PartNo"].ToString();
                                    throw new Exception("Error InsertInto_tbPartAllocationByOrder, more than 1 identical locations for PartNo =" + dr["PartNo"].ToString());
                                }
                            }
                        }

                        // The full ordered quantity is allocated again, since the line's previous
                        // open allocation was canceled above.
                        Double dQtyToAllocate = Convert.ToDouble(dr["QtyOrdered"]);

                        //  Allocate parts
                        Double dQtyAllocated = 0;

                        foreach ( DataRow dr2 in ds2.Tables[0].Rows )
                        {
                            // Greedy fill in location order: QtyOrdered 15 with free quantities 4,
                            // 6 and 20 gives allocations of 4 (11 left), 6 (5 left) and 5 from the
                            // 20 (0 left), and then the loop stops.
                            if ( dQtyToAllocate <= Convert.ToDouble(dr2["Qty"]) )
                            {
                                dQtyAllocated = dQtyToAllocate;
                                dQtyToAllocate = 0;
                            }
                            else
                            {
                                dQtyAllocated = Convert.ToDouble(dr2["Qty"]);
                                dQtyToAllocate = dQtyToAllocate - Convert.ToDouble(dr2["Qty"]);
                            }

                            // A location with no free stock yields 0 and gets no allocation row.
                            if ( dQtyAllocated > 0 )
                            {
                                sSQL = " INSERT INTO "
                                + " tbPartAllocation "
                                + " ( "

                                + " OrderType, "
                                + " OrderName, "
                                + " [LineNo], "
                                + " PartNo, "
                                + " PickListNo, "

                                + " QtyAllocated, "
                                + " LocationId, "
                                + " WarehouseName, "

                                + " UpdateDt, "
                                + " UpdtUser"

                                + " ) "
                                + " VALUES "
                                + " ( "

                                + " @OrderType, "
                                + " @OrderName, "
                                + " @LineNo, "
                                + " @PartNo, "
                                + " @PickListNo, "

                                + " @QtyAllocated, "
                                + " @LocationId, "
                                + " @WarehouseName, "

                                + " @UpdateDt, "
                                + " @UpdtUser"

                                + " ) ";

                                // Each allocation row records the order, line, part, shared
                                // pick-list number, quantity and source location, stamped with
                                // sUpdateDt and sUserName.
                                listKeyValuePair = new List<KeyValuePair<string, object>>();
                                listKeyValuePair.Add(new KeyValuePair<string, object>("OrderType", sOrderType));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("OrderName", sOrderName));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("LineNo", dr["LineNo"].ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", dr["PartNo"].ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("PickListNo", iPickListNo.ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("QtyAllocated", dQtyAllocated.ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", dr2["LocationId"].ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", dr2["WarehouseName"].ToString()));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                                listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                                adapter = new SqlDataAdapter(command);
                                adapter.SelectCommand.Parameters.Clear();

                                foreach ( var keyValuePair in listKeyValuePair )
                                {
                                    if ( keyValuePair.Value.ToString().Length == 0 )
                                    {
                                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                                    }
                                    else
                                    {
                                        adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                                    }
                                }

                                command.CommandText = sSQL;
                                // Only inserted allocation rows are counted; the cancellations
                                // above are not.
                                iLineCounter += command.ExecuteNonQuery();
                            }

                            // Only the first branch sets dQtyToAllocate to 0; when stock runs out
                            // first, the loop ends with the remainder unallocated.
                            if ( dQtyToAllocate == 0 )
                            {
                                break;
                            }
                        }
                    }
                }

                // One commit covers all cancellations and all new allocation rows under the new
                // pick-list number.
                trans.Commit();
            }
            catch ( Exception ex )
            {
                sResultMessage = ex.Message;

                try
                {
                    trans.Rollback();
                }
                catch { }

                exReturn = ex;
                return 0;
            }
            finally
            {
                database.Close();
            }

            return iLineCounter;
        }
        
        /// <summary>
        /// Posts one stock transaction for a part in a ReadCommitted transaction: type 1 receives
        /// into the receipt location, types 2 and 3 issue from the issue location, and type 4 moves
        /// stock from the issue location to the receipt location. Each type takes a new PartTransId
        /// from tbSequence, reads the before quantities, rewrites tbPartLocation and writes receipt
        /// or issue records with that id. Returns rows affected by the last statement, 0 on failure
        /// after rollback, or -1 for an unknown type.
        /// </summary>
        public int InsertInto_tbPartAllocationByPart(int iTransactionType, string sPartNo, string txtReasonAddReceipt, string txtNoteAddReceipt, string
            HiddenWarehouseNameAddReceipt, string HiddenLocationIdAddReceipt, string txtReasonAddIssue, string txtNoteAddIssue, string
            HiddenWarehouseNameAddIssue, string HiddenLocationIdAddIssue, string txtQtyBeingMoved, int sUserName, string sUpdateDt,
            ref string sResultMessage, out Exception exReturn)
        {
            List<KeyValuePair<string, object>> listKeyValuePair = new List<KeyValuePair<string, object>>();
            exReturn = null;
            string sSQL = "";
            int iLineCounter = -1;
            SqlCommand command = new SqlCommand();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection database = new SqlConnection(_sConnectionString);

            // The connection and transaction open before the try, so a connection failure is
            // thrown to the caller.
            database.Open();
            SqlTransaction trans = null;
            trans = database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            command.Connection = database;
            command.Transaction = trans;

            try
            {
                // First, get the PartTransId sequence
                // Second, UPDATE tbPartLocation
                // Third, INSERT tbPartTransReceive or INSERT tbPartTransIssue

                string strFieldName = "PartTransId";                
                adapter = new SqlDataAdapter(command);
                // The increment runs before the read in the same transaction, so its row lock
                // holds other callers back until commit and each call reads its own new value: a
                // stored 100 becomes 101, and 101 is used. The UPDATE has no WHERE, so every row
                // of tbSequence is incremented, and ExecuteScalar reads the first row returned.
                command.CommandText = "UPDATE tbSequence  SET " + strFieldName + " = " + strFieldName + " + 1";
                int iPartTransId = command.ExecuteNonQuery();
                command.CommandText = "SELECT " + strFieldName + " FROM tbSequence ";
                command.CommandType = System.Data.CommandType.Text;
                iPartTransId = Convert.ToInt32(command.ExecuteScalar());

                // Get the part location qty needed for update
                DataSet dsPartlocation = new DataSet();
                // dBeforeQty holds the receipt location's quantity and dBeforeQty2 the issue
                // location's; a missing location row counts as 0.
                double dBeforeQty = 0;
                DataSet dsPartlocation2 = new DataSet();
                double dBeforeQty2 = 0;

                // Each type reads only the locations it touches: type 1 the receipt side, types 2
                // and 3 the issue side, and type 4 both. The other pair of location arguments is
                // ignored for that type.
                if ( iTransactionType == 1 )
                {
                    sSQL = " SELECT "
                    + " tbPartLocation.Qty "
                    + " FROM "
                    + " tbPartLocation "
                    + " WHERE "
                    + " tbPartLocation.WarehouseName = @WarehouseName "
                    + " AND tbPartLocation.LocationId = @LocationId "
                    + " AND tbPartLocation.PartNo = @PartNo ";

                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();
                    // Location identifiers are bound as given, including empty strings, so an
                    // empty receipt location finds no row and yields a before quantity of 0.
                    adapter.SelectCommand.Parameters.AddWithValue("@WarehouseName", HiddenWarehouseNameAddReceipt);
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", HiddenLocationIdAddReceipt);
                    adapter.SelectCommand.Parameters.AddWithValue("@PartNo", sPartNo);
                    command.CommandText = sSQL;
                    adapter.Fill(dsPartlocation);

                    if ( dsPartlocation.Tables[0].Rows.Count == 0 )
                    {
                        dBeforeQty = 0;
                    }
                    else if ( dsPartlocation.Tables[0].Rows.Count == 1 )
                    {
                        dBeforeQty = Convert.ToDouble(dsPartlocation.Tables[0].Rows[0]["Qty"]);
                    }
                    else
                    {
                        // More than one row for the same warehouse, location and part aborts
                        // before any stock change, and the rollback undoes the sequence increment.
                        sResultMessage = "Error AddPartTransaction, more than 1 row returned!";
                        throw new Exception("Error AddPartTransaction, more than 1 row returned!");
                    }
                }
                else if ( iTransactionType == 2 || iTransactionType == 3 )
                {
                    sSQL = " SELECT "
                    + " tbPartLocation.Qty "
                    + " FROM "
                    + " tbPartLocation "
                    + " WHERE "
                    + " tbPartLocation.WarehouseName = @WarehouseName "
                    + " AND tbPartLocation.LocationId = @LocationId "
                    + " AND tbPartLocation.PartNo = @PartNo ";

                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();
                    adapter.SelectCommand.Parameters.AddWithValue("@WarehouseName", HiddenWarehouseNameAddIssue);
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", HiddenLocationIdAddIssue);
                    adapter.SelectCommand.Parameters.AddWithValue("@PartNo", sPartNo);
                    command.CommandText = sSQL;
                    adapter.Fill(dsPartlocation2);

                    if ( dsPartlocation2.Tables[0].Rows.Count == 0 )
                    {
                        dBeforeQty2 = 0;
                    }
                    else if ( dsPartlocation2.Tables[0].Rows.Count == 1 )
                    {
                        dBeforeQty2 = Convert.ToDouble(dsPartlocation2.Tables[0].Rows[0]["Qty"]);
                    }
                    else
                    {
                        sResultMessage = "Error AddPartTransaction, more than 1 row returned!";
                        throw new Exception("Error AddPartTransaction, more than 1 row returned!");
                    }
                }
                else if ( iTransactionType == 4 )
                {
                    sSQL = " SELECT "
                    + " tbPartLocation.Qty "
                    + " FROM "
                    + " tbPartLocation "
                    + " WHERE "
                    + " tbPartLocation.WarehouseName = @WarehouseName "
                    + " AND tbPartLocation.LocationId = @LocationId "
                    + " AND tbPartLocation.PartNo = @PartNo ";

                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();
                    adapter.SelectCommand.Parameters.AddWithValue("@WarehouseName", HiddenWarehouseNameAddReceipt);
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", HiddenLocationIdAddReceipt);
                    adapter.SelectCommand.Parameters.AddWithValue("@PartNo", sPartNo);
                    command.CommandText = sSQL;
                    adapter.Fill(dsPartlocation);

                    if ( dsPartlocation.Tables[0].Rows.Count == 0 )
                    {
                        dBeforeQty = 0;
                    }
                    else if ( dsPartlocation.Tables[0].Rows.Count == 1 )
                    {
                        dBeforeQty = Convert.ToDouble(dsPartlocation.Tables[0].Rows[0]["Qty"]);
                    }
                    else
                    {
                        sResultMessage = "Error AddPartTransaction, more than 1 row returned!";
                        throw new Exception("Error AddPartTransaction, more than 1 row returned!");
                    }

                    sSQL = " SELECT "
                    + " tbPartLocation.Qty "
                    + " FROM "
                    + " tbPartLocation "
                    + " WHERE "
                    + " tbPartLocation.WarehouseName = @WarehouseName "
                    + " AND tbPartLocation.LocationId = @LocationId "
                    + " AND tbPartLocation.PartNo = @PartNo ";

                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();
                    adapter.SelectCommand.Parameters.AddWithValue("@WarehouseName", HiddenWarehouseNameAddIssue);
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", HiddenLocationIdAddIssue);
                    adapter.SelectCommand.Parameters.AddWithValue("@PartNo", sPartNo);
                    command.CommandText = sSQL;
                    adapter.Fill(dsPartlocation2);

                    if ( dsPartlocation2.Tables[0].Rows.Count == 0 )
                    {
                        dBeforeQty2 = 0;
                    }
                    else if ( dsPartlocation2.Tables[0].Rows.Count == 1 )
                    {
                        dBeforeQty2 = Convert.ToDouble(dsPartlocation2.Tables[0].Rows[0]["Qty"]);
                    }
                    else
                    {
                        sResultMessage = "Error AddPartTransaction, more than 1 row returned!";
                        throw new Exception("Error AddPartTransaction, more than 1 row returned!");
                    }
                }

                //  Activate location
                if ( iTransactionType == 1 )
                {
                    // Receiving into a location marks it Active in tbLocationWarehouse, whether or
                    // not the part already had stock there.
                    sSQL = " UPDATE "
                    + " tbLocationWarehouse "
                    + " SET "
                    + " Active = 1 "
                    + " , UpdateDt = @UpdateDt "
                    + " , UpdtUser = @UpdtUser "
                    + " WHERE "
                    + " WarehouseName = @WarehouseName "
                    + " AND LocationId = @LocationId ";

                    // sUserName is an int in this method; its text is bound for UpdtUser.
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt));
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( var keyValuePair in listKeyValuePair )
                    {
                        if ( keyValuePair.Value.ToString().Length == 0 )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                        }
                    }

                    command.CommandText = sSQL;
                    iLineCounter = command.ExecuteNonQuery();

                    // Update existing part location
                    if ( dBeforeQty == 0 )
                    {
                        // A before quantity of 0 is taken to mean that no row exists, so a new
                        // tbPartLocation row is inserted with the received quantity. Otherwise the
                        // row is updated to before plus received: 12 on hand and txtQtyBeingMoved
                        // 5 give 17.
                        sSQL = " INSERT INTO "
                        + " tbPartLocation "
                        + " ( "
                        + " LocationId, "
                        + " WarehouseName, "
                        + " PartNo, "
                        + " Qty, "
                        + " UpdateDt, "
                        + " UpdtUser "
                        + " ) "
                        + " VALUES "
                        + " ( "
                        + " @LocationId, "
                        + " @WarehouseName, "
                        + " @PartNo, "
                        + " @Qty, "
                        + " @UpdateDt, "
                        + " @UpdtUser "
                        + " ) ";

                        listKeyValuePair = new List<KeyValuePair<string, object>>()
                        {
                            new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt),
                            new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt),
                            new KeyValuePair<string, object>("PartNo", sPartNo.ToString()),
                            new KeyValuePair<string, object>("Qty", (dBeforeQty + Convert.ToDouble(txtQtyBeingMoved)).ToString()),
                            new KeyValuePair<string, object>("UpdateDt", sUpdateDt),
                            new KeyValuePair<string, object>("UpdtUser", sUserName)
                        };

                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();

                        foreach ( var keyValuePair in listKeyValuePair )
                        {
                            if ( keyValuePair.Value.ToString().Length == 0 )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                            }
                        }
                    }
                    else
                    {
                        sSQL = " UPDATE "
                        + " tbPartLocation "
                        + " SET "
                        + " Qty = @Qty "
                        + " , UpdateDt = @UpdateDt "
                        + " , UpdtUser = @UpdtUser "
                        + " WHERE "
                        + " WarehouseName = @WarehouseName "
                        + " AND LocationId = @LocationId "
                        + " AND PartNo = @PartNo";

                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", (dBeforeQty + Convert.ToDouble(txtQtyBeingMoved)).ToString()));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();

                        foreach ( var keyValuePair in listKeyValuePair )
                        {
                            if ( keyValuePair.Value.ToString().Length == 0 )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                            }
                        }
                    }

                    //  Insert in receipt table
                    command.CommandText = sSQL;
                    // Either branch only sets the statement and its parameters; the chosen
                    // statement runs here.
                    iLineCounter = command.ExecuteNonQuery();

                    // The receipt record stores the quantity before the change and the received
                    // quantity as typed, under TransType MANUAL REC and this call's PartTransId.
                    sSQL = "INSERT INTO tbPartTranReceive ( PartTransId, PartNo, TransType, ReasonId, Note, ToWarehouseName, ToLocationId, BeforeQty, Qty, UpdtUser, UpdateDt ) " +
                        "VALUES (  @PartTransId, @PartNo, @TransType, @ReasonId, @Note, @ToWarehouseName, @ToLocationId, @BeforeQty, @Qty, @UpdtUser, @UpdateDt )";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartTransId", iPartTransId.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("TransType", "MANUAL REC"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ReasonId", txtReasonAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Note", txtNoteAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ToWarehouseName", HiddenWarehouseNameAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ToLocationId", HiddenLocationIdAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("BeforeQty", dBeforeQty.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", txtQtyBeingMoved.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( var keyValuePair in listKeyValuePair )
                    {
                        if ( keyValuePair.Value.ToString().Length == 0 )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                        }
                    }

                    command.CommandText = sSQL;
                    iLineCounter = command.ExecuteNonQuery();
                    // Commit sits inside each type's branch, so an unmatched type never commits.
                    trans.Commit();
                }
                else if ( iTransactionType == 2 || iTransactionType == 3 )
                {
                    // Issuing the whole quantity removes the location row instead of leaving a
                    // zero: 8 on hand with 8 issued deletes it, while 3 issued updates it to 5.
                    if ( dBeforeQty2 - Convert.ToDouble(txtQtyBeingMoved) == 0 )
                    {
                        sSQL = " DELETE "
                        + " FROM "
                        + " tbPartLocation "
                        + " WHERE "
                        + " WarehouseName = @WarehouseName "
                        + " AND LocationId = @LocationId "
                        + " AND PartNo = @PartNo";

                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();

                        foreach ( var keyValuePair in listKeyValuePair )
                        {
                            if ( keyValuePair.Value.ToString().Length == 0 )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                            }
                        }
                    }
                    else
                    {
                        sSQL = " UPDATE "
                        + " tbPartLocation "
                        + " SET "
                        + " Qty = @Qty "
                        + " , UpdateDt = @UpdateDt "
                        + " , UpdtUser = @UpdtUser "
                        + " WHERE "
                        + " WarehouseName = @WarehouseName "
                        + " AND LocationId = @LocationId "
                        + " AND PartNo = @PartNo";

                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        // The new quantity is the before quantity minus the issued quantity, both
                        // parsed as double.
                        listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", (dBeforeQty2 - Convert.ToDouble(txtQtyBeingMoved)).ToString()));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();

                        foreach ( var keyValuePair in listKeyValuePair )
                        {
                            if ( keyValuePair.Value.ToString().Length == 0 )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                            }
                        }
                    }

                    // As in the receipt path, the chosen DELETE or UPDATE runs here.
                    command.CommandText = sSQL;
                    command.ExecuteNonQuery();

                    //  Insert in Issue table
                    sSQL = "INSERT INTO tbPartTranIssue ( PartTransId, PartNo, TransType, ReasonId, Note, FromWarehouseName, FromLocationId, BeforeQty, Qty, UpdtUser, UpdateDt ) " +
                        "VALUES (  @PartTransId, @PartNo, @TransType, @ReasonId, @Note, @FromWarehouseName, @FromLocationId, @BeforeQty, @Qty, @UpdtUser, @UpdateDt )";
                    // The issue record stores the issue location's before quantity and the issued
                    // quantity, with reason and note from the issue fields and TransType MANUAL
                    // ISSUE.
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartTransId", iPartTransId.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("TransType", "MANUAL ISSUE"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ReasonId", txtReasonAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Note", txtNoteAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("FromWarehouseName", HiddenWarehouseNameAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("FromLocationId", HiddenLocationIdAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("BeforeQty", dBeforeQty2.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", txtQtyBeingMoved.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( var keyValuePair in listKeyValuePair )
                    {
                        if ( keyValuePair.Value.ToString().Length == 0 )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                        }
                    }

                    command.CommandText = sSQL;
                    iLineCounter = command.ExecuteNonQuery();
                    trans.Commit();
                }
                else if ( iTransactionType == 4 )
                {
                    //  Activate location
                    sSQL = " UPDATE "
                    + " tbLocationWarehouse "
                    + " SET "
                    + " Active = 1 "
                    + " , UpdateDt = @UpdateDt " 
                    + " , UpdtUser = @UpdtUser "
                    + " WHERE "
                    + " WarehouseName = @WarehouseName "
                    + " AND LocationId = @LocationId ";

                    // A move activates only the destination location, which is the receipt side.
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt));
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( var keyValuePair in listKeyValuePair )
                    {
                        if ( keyValuePair.Value.ToString().Length == 0 )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                        }
                    }

                    command.CommandText = sSQL;
                    iLineCounter = command.ExecuteNonQuery();

                    // The source side is handled first with the issue rule: an emptied row is
                    // deleted, anything else is reduced. Moving 6 from a location holding 10
                    // leaves 4.
                    if ( dBeforeQty2 - Convert.ToDouble(txtQtyBeingMoved) == 0 )
                    {
                        sSQL = " DELETE "
                        + " FROM "
                        + " tbPartLocation "
                        + " WHERE "
                        + " WarehouseName = @WarehouseName "
                        + " AND LocationId = @LocationId "
                        + " AND PartNo = @PartNo";

                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();

                        foreach ( var keyValuePair in listKeyValuePair )
                        {
                            if ( keyValuePair.Value.ToString().Length == 0 )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                            }
                        }
                    }
                    else
                    {
                        sSQL = " UPDATE "
                        + " tbPartLocation "
                        + " SET "
                        + " Qty = @Qty "
                        + " , UpdateDt = @UpdateDt "
                        + " , UpdtUser = @UpdtUser "
                        + " WHERE "
                        + " WarehouseName = @WarehouseName "
                        + " AND LocationId = @LocationId "
                        + " AND PartNo = @PartNo";

                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", (dBeforeQty2 - Convert.ToDouble(txtQtyBeingMoved)).ToString()));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddIssue));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();
                        foreach ( var keyValuePair in listKeyValuePair )
                        {
                            if ( keyValuePair.Value.ToString().Length == 0 )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                            }
                        }
                    }

                    command.CommandText = sSQL;
                    command.ExecuteNonQuery();

                    // Update existing part location
                    if ( dBeforeQty == 0 )
                    {
                        // The destination side follows with the receipt rule: holding 4 and
                        // receiving the 6 moved gives 10, or a new row of 6 when it held nothing.
                        // Both before quantities were read before either write.
                        sSQL = " INSERT INTO "
                        + " tbPartLocation "
                        + " ( "
                        + " LocationId, "
                        + " WarehouseName, "
                        + " PartNo, "
                        + " Qty, "
                        + " UpdateDt, "
                        + " UpdtUser "
                        + " ) "
                        + " VALUES "
                        + " ( "
                        + " @LocationId, "
                        + " @WarehouseName, "
                        + " @PartNo, "
                        + " @Qty, "
                        + " @UpdateDt, "
                        + " @UpdtUser "
                        + " ) ";

                        listKeyValuePair = new List<KeyValuePair<string, object>>()
                        {
                            new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt),
                            new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt),
                            new KeyValuePair<string, object>("PartNo", sPartNo.ToString()),
                            new KeyValuePair<string, object>("Qty", (dBeforeQty + Convert.ToDouble(txtQtyBeingMoved)).ToString()),
                            new KeyValuePair<string, object>("UpdateDt", sUpdateDt),
                            new KeyValuePair<string, object>("UpdtUser", sUserName)
                        };

                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();

                        foreach ( var keyValuePair in listKeyValuePair )
                        {
                            if ( keyValuePair.Value.ToString().Length == 0 )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                            }
                        }
                    }
                    else
                    {
                        sSQL = " UPDATE "
                        + " tbPartLocation "
                        + " SET "
                        + " Qty = @Qty "
                        + " , UpdateDt = @UpdateDt "
                        + " , UpdtUser = @UpdtUser "
                        + " WHERE "
                        + " WarehouseName = @WarehouseName "
                        + " AND LocationId = @LocationId "
                        + " AND PartNo = @PartNo";

                        listKeyValuePair = new List<KeyValuePair<string, object>>();
                        listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", (dBeforeQty + Convert.ToDouble(txtQtyBeingMoved)).ToString()));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("WarehouseName", HiddenWarehouseNameAddReceipt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("LocationId", HiddenLocationIdAddReceipt));
                        listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                        adapter = new SqlDataAdapter(command);
                        adapter.SelectCommand.Parameters.Clear();

                        foreach ( var keyValuePair in listKeyValuePair )
                        {
                            if ( keyValuePair.Value.ToString().Length == 0 )
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                            }
                            else
                            {
                                adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                            }
                        }
                    }

                    command.CommandText = sSQL;
                    command.ExecuteNonQuery();

                    //  Insert in Issue table
                    sSQL = "INSERT INTO tbPartTranIssue ( PartTransId, PartNo, TransType, ReasonId, Note, FromWarehouseName, FromLocationId, BeforeQty, Qty, UpdtUser, UpdateDt ) " +
                        "VALUES (  @PartTransId, @PartNo, @TransType, @ReasonId, @Note, @FromWarehouseName, @FromLocationId, @BeforeQty, @Qty, @UpdtUser, @UpdateDt )";
                    // A move writes two records under one PartTransId: an issue with reason
                    // LOCATION OUT from the source and a receipt with reason LOCATION IN to the
                    // destination, both with the receipt note.
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartTransId", iPartTransId.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("TransType", "MANUAL ISSUE"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ReasonId", "LOCATION OUT"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Note", txtNoteAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("FromWarehouseName", HiddenWarehouseNameAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("FromLocationId", HiddenLocationIdAddIssue));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("BeforeQty", dBeforeQty2.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", txtQtyBeingMoved.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( var keyValuePair in listKeyValuePair )
                    {
                        if ( keyValuePair.Value.ToString().Length == 0 )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                        }
                    }

                    command.CommandText = sSQL;
                    // This insert's count is overwritten by the receipt insert below.
                    iLineCounter = command.ExecuteNonQuery();

                    //  Insert in receipt table
                    sSQL = "INSERT INTO tbPartTranReceive ( PartTransId, PartNo, TransType, ReasonId, Note, ToWarehouseName, ToLocationId, BeforeQty, Qty, UpdtUser, UpdateDt ) " +
                        "VALUES (  @PartTransId, @PartNo, @TransType, @ReasonId, @Note, @ToWarehouseName, @ToLocationId, @BeforeQty, @Qty, @UpdtUser, @UpdateDt )";
                    listKeyValuePair = new List<KeyValuePair<string, object>>();
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartTransId", iPartTransId.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("PartNo", sPartNo.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("TransType", "MANUAL REC"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ReasonId", "LOCATION IN"));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Note", txtNoteAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ToWarehouseName", HiddenWarehouseNameAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("ToLocationId", HiddenLocationIdAddReceipt));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("BeforeQty", dBeforeQty.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("Qty", txtQtyBeingMoved.ToString()));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdtUser", sUserName));
                    listKeyValuePair.Add(new KeyValuePair<string, object>("UpdateDt", sUpdateDt));
                    adapter = new SqlDataAdapter(command);
                    adapter.SelectCommand.Parameters.Clear();

                    foreach ( var keyValuePair in listKeyValuePair )
                    {
                        if ( keyValuePair.Value.ToString().Length == 0 )
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, DBNull.Value);
                        }
                        else
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@" + keyValuePair.Key, keyValuePair.Value);
                        }
                    }

                    command.CommandText = sSQL;
                    iLineCounter = command.ExecuteNonQuery();
                    // The returned count is the receipt insert's, normally 1.
                    trans.Commit();
                }
            }
            catch ( Exception ex )
            {
                // A failure at any step, including a parse error in txtQtyBeingMoved or a
                // duplicate location row, undoes the sequence increment and every stock change of
                // this call.
                sResultMessage = ex.Message;

                try
                {
                    // A failed rollback is swallowed so that the original error is the one
                    // reported.
                    trans.Rollback();
                }
                catch { }

                exReturn = ex;
                return 0;
            }
            finally
            {
                database.Close();
            }

            // Reached after a commit, or with -1 for an unmatched type, whose open transaction was
            // rolled back when finally closed the connection.
            return iLineCounter;
        }
    }
}
