/*
 * Keeps file entries and their text records in a DuckDB database through one generic manager class
 * that opens a fresh connection from a stored connection string for every call and disposes it
 * before returning, so no connection or transaction state is shared between calls. The expected
 * flow is that a caller runs UpsertFileInformation for a file, gets back its file id, and then
 * calls Insert_KnowledgeRecord once per record under that id. If the file has not changed, the
 * caller gets -1 and nothing needs to be re-added. The upsert also clears a file's old records
 * whenever it rewrites the file row. Most methods catch exceptions and return them inside
 * ResultOrException instead of throwing. The upsert, record insert, record read and combined
 * delete methods let exceptions propagate to the caller. CreateDatabase only makes the database
 * file, so the fileinformation and knowledgerecords tables must already exist before the other
 * methods run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

using DuckDB.NET.Data;
using ResultNS;



namespace DAL_DuckDB
{


    /// <summary>
    /// The type parameter T is not used by any member here. Every member builds its own
    /// DuckDBConnection from _connectionString, so instances can be shared between callers without
    /// sharing an open connection.
    /// </summary>
    public class DuckDBDataManager<T> : IDataManager<T>
    {
        

        /// <summary>
        /// Read by every instance method to open a new connection. Set once in the constructor and
        /// never changed.
        /// </summary>
        private readonly string _connectionString;

        public DuckDBDataManager(string connectionString)
        {
            _connectionString = connectionString;
        }




        /// <summary>
        /// A static method, so a database file can be made before any manager instance exists. It
        /// returns Result = 1 on success or the caught exception, and it creates no tables.
        /// </summary>
        public static ResultOrException<int> CreateDatabase(string databaseFilePath)
        {
            try
            {
                // For "data/index.db" this gives "data". A bare file name gives an empty string,
                // which skips directory creation and puts the file in the current directory.
                string? directory = Path.GetDirectoryName(databaseFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    // Creates every missing folder on the path and does nothing if the folder
                    // already exists, so the open below does not fail on a missing parent.
                    Directory.CreateDirectory(directory);
                }

                // Opening a DuckDB connection on a file path creates the file if it is absent. The
                // using disposes the connection as soon as the method returns.
                using var conn = new DuckDBConnection($"Data Source={databaseFilePath};");
                conn.Open();
                return new ResultOrException<int> { Result = 1 };
            }
            catch (Exception ex)
            {
                return new ResultOrException<int> { Exception = ex };
            }
        }



        /// UPSERT (Insert or Update) Record of File Information
        public int UpsertFileInformation(
            string filePath,
            string fileName,
            DateTime lastWriteTimeUtc,
            string? author = null,
            string? title = null,
            string? note = null,
            bool forceDelete = false)
        {
            // Stays -1 only when an unchanged, already indexed file is found. Every other path
            // overwrites it with a real id.
            int fileId = -1;

            using (var conn = new DuckDBConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new DuckDBCommand())
                {
                    cmd.Connection = conn;

                    // Retrieve existing record (if any)
                    cmd.CommandText = @"
                SELECT fileid, nrtries, indexingstatus, LastWriteTimeUtc 
                FROM fileinformation 
                WHERE FilePath = ? AND FileName = ? 
                LIMIT 1;
            ";

                    // Parameters bind to the ? placeholders by position, so path must come before
                    // name.
                    cmd.Parameters.Add(new DuckDBParameter { Value = filePath });
                    cmd.Parameters.Add(new DuckDBParameter { Value = fileName });

                    int? existingFileId = null;
                    // Starts at 1 but is only used by the update branches. There it becomes the
                    // stored count plus one: a stored 2 gives 3. The insert writes a literal 1
                    // instead.
                    int nrTries = 1;
                    string? indexingStatus = null;
                    DateTime? existingLastWriteTime = null;

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // The column order in the SELECT is fixed: id, tries, status, write
                            // time. The ordinals 0 to 3 depend on it.
                            existingFileId = reader.GetInt32(0);
                            nrTries = reader.GetInt32(1) + 1; // Increment Nr_Tries
                            indexingStatus = reader.GetString(2);
                            existingLastWriteTime = reader.GetDateTime(3);
                        }
                    }

                    // Three outcomes follow. A forced refresh of an existing row, a conditional
                    // refresh of an existing row, or an insert of a new row.
                    if (existingFileId.HasValue)
                    {
                        fileId = existingFileId.Value;

                        // Force delete and update
                        if (forceDelete)
                        {
                            // Two statements run in one command. The DELETE clears the file's old
                            // records so fresh ones can be inserted under the same id. Status is
                            // always set to 'ON' here, whatever it was before.
                            cmd.CommandText = @"
                        UPDATE fileinformation 
                        SET LastWriteTimeUtc = $2, IndexedTimeUtc = CURRENT_TIMESTAMP, Author = $3, 
                            Title = $4, Note = $5, NrTries = $6, IndexingStatus = 'ON' 
                        WHERE fileid = $1;
                        
                        DELETE FROM knowledgerecords WHERE fileid = $1;
                    ";

                            // The SELECT parameters must be removed first, or the two old values
                            // would shift every placeholder below by two positions.
                            cmd.Parameters.Clear();
                            // Each of the two statements binds the values from the first on, so
                            // fileId comes first and both statements read it as $1.
                            cmd.Parameters.Add(new DuckDBParameter { Value = fileId });
                            cmd.Parameters.Add(new DuckDBParameter { Value = lastWriteTimeUtc });
                            cmd.Parameters.Add(new DuckDBParameter { Value = (object?)author ?? DBNull.Value });
                            cmd.Parameters.Add(new DuckDBParameter { Value = (object?)title ?? DBNull.Value });
                            cmd.Parameters.Add(new DuckDBParameter { Value = (object?)note ?? DBNull.Value });
                            cmd.Parameters.Add(new DuckDBParameter { Value = nrTries });
                            cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            // Check if file has not been updated
                            if (existingLastWriteTime.HasValue && lastWriteTimeUtc == existingLastWriteTime.Value && indexingStatus == "OK")
                            {
                                // Callers see -1 as the signal that nothing was rewritten and no
                                // records were cleared.
                                fileId = -1; // Indicating no update needed
                            }
                            else
                            {
                                // A row already marked "OK" keeps "OK" even though its write time
                                // changed, and every other status becomes "ON". For example, "OK"
                                // with a newer time stays "OK", while "ERR" with the same time
                                // becomes "ON".
                                string newStatus = indexingStatus == "OK" ? "OK" : "ON"; // Update indexing status

                                cmd.CommandText = @"
                        UPDATE fileinformation 
                        SET LastWriteTimeUtc = $2, IndexedTimeUtc = CURRENT_TIMESTAMP, 
                            Author = $3, Title = $4, Note = $5, NrTries = $6, IndexingStatus = $7 
                        WHERE fileid = $1;
                        
                        DELETE FROM knowledgerecords WHERE fileid = $1;
                    ";

                                // As in the forced branch, the old parameters are cleared and
                                // fileId comes first, as $1 of both statements.
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add(new DuckDBParameter { Value = fileId });
                                cmd.Parameters.Add(new DuckDBParameter { Value = lastWriteTimeUtc });
                                cmd.Parameters.Add(new DuckDBParameter { Value = (object?)author ?? DBNull.Value });
                                cmd.Parameters.Add(new DuckDBParameter { Value = (object?)title ?? DBNull.Value });
                                cmd.Parameters.Add(new DuckDBParameter { Value = (object?)note ?? DBNull.Value });
                                cmd.Parameters.Add(new DuckDBParameter { Value = nrTries });
                                cmd.Parameters.Add(new DuckDBParameter { Value = newStatus });
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        // Insert new record
                        cmd.CommandText = @"
                    INSERT INTO fileinformation (FilePath, FileName, LastWriteTimeUtc, 
                                                Author, Title, Note, NrTries, IndexingStatus)
                    VALUES (?, ?, ?, ?, ?, ?, 1, 'ON') 
                    RETURNING fileid;
                ";

                        // Six values fill the six placeholders. NrTries and IndexingStatus are
                        // literals in the SQL, so a new file always starts at 1 try with status
                        // 'ON'.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(new DuckDBParameter { Value = filePath });
                        cmd.Parameters.Add(new DuckDBParameter { Value = fileName });
                        cmd.Parameters.Add(new DuckDBParameter { Value = lastWriteTimeUtc });
                        cmd.Parameters.Add(new DuckDBParameter { Value = (object?)author ?? DBNull.Value });
                        cmd.Parameters.Add(new DuckDBParameter { Value = (object?)title ?? DBNull.Value });
                        cmd.Parameters.Add(new DuckDBParameter { Value = (object?)note ?? DBNull.Value });

                        // RETURNING makes the insert yield the new row's fileid as a single value,
                        // which ExecuteScalar returns and Convert.ToInt32 turns into the method's
                        // result.
                        fileId = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }

            // This is the id of the inserted or updated row, or -1 for an unchanged indexed file.
            return fileId;
        }




        /// <summary>
        /// Inserts a new record into the KnowledgeRecords table and returns the last inserted KnowledgeRecordId.
        /// </summary>
        /// <param name="fileId">File ID (foreign key).</param>
        /// <param name="title">Title of the knowledge record.</param>
        /// <param name="content">Content of the knowledge record.</param>
        /// <param name="tokens">Number of tokens.</param>
        /// <param name="embeddingVector">Embedding Vector.</param>
        /// <returns>Inserted KnowledgeRecordId or -1 if insertion fails.</returns>
        public int Insert_KnowledgeRecord(
                         int fileId,
                         string title = "",
                         string content = "",
                         int? tokens = null,
                         float[]? embeddingVector = null)
        {
            // The method returns -1 unless the scalar result below parses as an int.
            int kr_id = -1;

            using (var conn = new DuckDBConnection(_connectionString))
            {
                conn.Open();

                // The $1 to $5 placeholders are numbered, so the five values added below must keep
                // this order. RETURNING makes the new KnowledgeRecordId the command's scalar result
                // (DuckDB has no last_insert_rowid()).
                using (var cmd = new DuckDBCommand(@"
                INSERT INTO KnowledgeRecords (FileId, Title, Content, Tokens, EmbeddingVector)
                VALUES ($1, $2, $3, $4, $5)
                RETURNING KnowledgeRecordId;", conn))
                {
                    // Parameter binding
                    cmd.Parameters.Add(new DuckDBParameter { Value = fileId });
                    // The parameter defaults are already empty strings. The ?? covers an explicit
                    // null passed by a caller.
                    cmd.Parameters.Add(new DuckDBParameter { Value = title ?? "" }); // Ensure empty string instead of null
                    cmd.Parameters.Add(new DuckDBParameter { Value = content ?? "" });
                    // A missing token count is stored as SQL NULL, not 0, so callers can tell "not
                    // counted" from an empty record.
                    cmd.Parameters.Add(new DuckDBParameter { Value = tokens.HasValue ? tokens.Value : DBNull.Value });
                    // A null vector is stored as an empty float array rather than NULL.
                    cmd.Parameters.Add(new DuckDBParameter { Value = embeddingVector ?? new float[0] });

                    // Execute and get last inserted ID
                    if (cmd.ExecuteScalar() is object scalarResult && int.TryParse(scalarResult.ToString(), out int lastInsertedId))
                    {
                        // The scalar result is turned into text and parsed, so any numeric type or
                        // numeric string is accepted. A null or non-numeric result leaves -1.
                        kr_id = lastInsertedId;
                    }
                }
            }

            return kr_id;
        }




        /// <summary>
        /// It returns an empty table rather than null when no row matches. The inner join also
        /// drops a record whose FileId has no matching FileInformation row. EmbeddingVector is not
        /// selected, so the table holds only text, tokens and file location.
        /// </summary>
        public DataTable GetKnowledgeRecordById(int knowledgeRecordId)
        {
            using (var conn = new DuckDBConnection(_connectionString))
            {
                conn.Open();

                using (var command = new DuckDBCommand(
                    @"
                SELECT 
                    KR.KnowledgeRecordId,
                    KR.FileId,
                    KR.Title,
                    KR.Content,
                    KR.Tokens,
                    FI.FilePath,
                    FI.FileName
                FROM KnowledgeRecords KR
                INNER JOIN FileInformation FI ON FI.FileId = KR.FileId
                WHERE KR.KnowledgeRecordId = $1;", conn))
                {
                    // Bind the parameter
                    command.Parameters.Add(new DuckDBParameter { Value = knowledgeRecordId });

                    // DataTable.Load reads every row before the reader, command and connection are
                    // disposed. The returned table is therefore detached and stays usable after
                    // the method exits.
                    using (var reader = command.ExecuteReader())
                    {
                        var dataTable = new DataTable();
                        dataTable.Load(reader);
                        return dataTable;
                    }
                }
            }
        }






        /// <summary>
        /// One call removes at most 100000 records, chosen by the inner SELECT. Result holds the
        /// number of rows removed, and 0 means the table was already empty.
        /// </summary>
        public async Task<ResultOrException<int>> DeleteKnowledgeRecordsAsync()
        {
            try
            {
                using (var conn = new DuckDBConnection(_connectionString))
                {
                    await conn.OpenAsync();

                    using (var cmd = new DuckDBCommand(
                        @"
                DELETE FROM KnowledgeRecords 
                WHERE KnowledgeRecordId IN (
                    SELECT KnowledgeRecordId FROM KnowledgeRecords LIMIT 100000
                );", conn))
                    {
                        int rowsAffected = await cmd.ExecuteNonQueryAsync();
                        return new ResultOrException<int> { Result = rowsAffected };
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultOrException<int> { Exception = ex };
            }
        }




        /// <summary>
        /// Records are deleted first and file rows second, so no record is left pointing at a
        /// removed file. Each call removes at most 100000 records and 10000 file rows, of the files
        /// that have no record left. Exceptions
        /// are not caught here and reach the caller.
        /// </summary>
        public async Task DeleteFileInformationAndKnowledgeRecordsAsync()
        {
            using (var conn = new DuckDBConnection(_connectionString))
            {
                await conn.OpenAsync();

                using (var cmd = new DuckDBCommand(
                    @"
                DELETE FROM KnowledgeRecords 
                WHERE KnowledgeRecordId IN (
                    SELECT KnowledgeRecordId FROM KnowledgeRecords LIMIT 100000
                );

                DELETE FROM FileInformation 
                WHERE FileId IN (
                    SELECT FileId FROM FileInformation
                    WHERE FileId NOT IN (SELECT FileId FROM KnowledgeRecords) LIMIT 10000
                );", conn))
                {
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }




        /// <summary>
        /// Runs the given SQL text without parameters. Any values must already be part of the
        /// string. On failure, Result stays at its default and Exception is set.
        /// </summary>
        public ResultOrException<int> ExecuteNonQuery(string sql)
        {
            try
            {
                using (var conn = new DuckDBConnection(_connectionString))
                {
                    conn.Open();

                    using (var command = new DuckDBCommand(sql, conn))
                    {
                        // Execute the command and get the number of affected rows
                        int rowsAffected = command.ExecuteNonQuery();

                        // Return the result wrapped in the ResultOrException structure
                        return new ResultOrException<int>
                        {
                            Result = rowsAffected
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle exceptions and return the error details in the result structure
                return new ResultOrException<int>
                {
                    Exception = ex
                };
            }
        }




        /// <summary>
        /// An async twin of ExecuteNonQuery with the same contract: rows affected on success, the
        /// exception otherwise.
        /// </summary>
        public async Task<ResultOrException<int>> ExecuteNonQueryAsync(string sSQL)
        {
            try
            {
                using (var connection = new DuckDBConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    using (var command = new DuckDBCommand(sSQL, connection))
                    {
                        // For a command with several statements, the returned count comes from
                        // DuckDB.NET's ExecuteNonQuery and is stored unchanged.
                        int result = await command.ExecuteNonQueryAsync();
                        return new ResultOrException<int>
                        {
                            Result = result
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultOrException<int>
                {
                    Exception = ex

                };
            }
        }





        /// <summary>
        /// The whole command text is functionName as given, with no SELECT or parentheses added.
        /// The caller must pass a full query whose placeholders match the parameters in count and
        /// order.
        /// </summary>
        public async Task<ResultOrException<DataTable>> GetDataTable_FN_KeyValuePairAsync(
                   string functionName,
                   params KeyValuePair<string, object>[] parameters)
        {
            // The table is created before the try block. On failure, the result carries null
            // instead of any partly loaded table.
            DataTable dataTable = new DataTable();

            try
            {
                using (DuckDBConnection conn = new DuckDBConnection(_connectionString))
                {
                    await conn.OpenAsync();
                    using (DuckDBCommand cmd = new DuckDBCommand(functionName, conn))
                    {
                        // Bind parameters by value only
                        foreach (var param in parameters)
                        {
                            // Only Value is used, so keys are ignored and binding is purely by
                            // position. Pair order decides which placeholder each value fills.
                            cmd.Parameters.Add(new DuckDBParameter { Value = param.Value });
                        }
                        using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            dataTable.Load(reader);
                        }
                    }
                }
                return new ResultOrException<DataTable> { Exception = null, Result = dataTable };
            }
            catch (Exception ex)
            {
                return new ResultOrException<DataTable> { Exception = ex, Result = null };
            }
        }

















        /// <summary>
        /// The command text is built from functionName plus one ? per parameter. Two pairs give
        /// "name(?, ?)" and none give "name()". No SELECT is added, unlike
        /// ExecuteScalarFunctionAsync.
        /// </summary>
        public async Task<ResultOrException<DataTable>> GetDataTable_FN_KeyValuePairAsyncOUT(
                  string functionName,
                  params KeyValuePair<string, object>[] parameters)
        {
            DataTable dataTable = new DataTable();

            try
            {
                using (DuckDBConnection conn = new DuckDBConnection(_connectionString))
                {
                    await conn.OpenAsync();

                    // Construct function call with positional parameters
                    string paramList = string.Join(", ", parameters.Select(p => "?"));
                    string query = $"{functionName}({paramList})";

                    using (DuckDBCommand cmd = new DuckDBCommand(query, conn))
                    {
                        foreach (var param in parameters)
                        {
                            // Every value is turned into its string form before binding. The
                            // number 5 is sent as "5", and a null value becomes an empty string.
                            cmd.Parameters.Add(new DuckDBParameter { Value = $"{param.Value}" });
                        }

                        using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            dataTable.Load(reader);
                        }
                    }
                }

                return new ResultOrException<DataTable> { Exception = null, Result = dataTable };
            }
            catch (Exception ex)
            {
                return new ResultOrException<DataTable> { Exception = ex, Result = null };
            }
        }
















        /// <summary>
        /// This takes a full SQL text with no parameters and returns all its rows, or the
        /// exception.
        /// </summary>
        public async Task<ResultOrException<DataTable>> GetDataTableAsync(string sql)
        {

            try
            {
                using (var conn = new DuckDBConnection(_connectionString))
                {
                    // The connection opens synchronously on the caller's thread. Only
                    // ExecuteReader is moved to the thread pool below.
                    conn.Open();
                    using (var cmd = new DuckDBCommand(sql, conn))
                    {
                        // Crucial: Use Task.Run to execute synchronous method asynchronously
                        using (var reader = await Task.Run(() => cmd.ExecuteReader()))
                        {
                            // Loading the rows happens after the await, on the continuation, and
                            // reads the whole result while the connection is still open.
                            var dataTable = new DataTable();
                            dataTable.Load(reader);
                            return new ResultOrException<DataTable> { Result = dataTable };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultOrException<DataTable> { Exception = ex };
            }


        }







        /// <summary>
        /// It builds "SELECT name(?, ?)" with one placeholder per pair and returns the single value
        /// as an int.
        /// </summary>
        public async Task<ResultOrException<int>> ExecuteScalarFunctionAsync(
                    string functionName,
                    params KeyValuePair<string, object>[] parameters)
        {
            try
            {
                using (var connection = new DuckDBConnection(_connectionString))
                {
                    await connection.OpenAsync();

                    // Create the SQL query string with function name and parameters
                    string sql = $"SELECT {functionName}({string.Join(", ", parameters.Select(p => "?"))})";

                    using (var command = new DuckDBCommand(sql, connection))
                    {
                        foreach (var param in parameters)
                        {
                            // Values are sent as their string forms, so the function receives text
                            // arguments, and a null value becomes an empty string.
                            command.Parameters.Add(new DuckDBParameter { Value = $"{param.Value}" });
                        }

                        // Execute the command
                        object? result = await command.ExecuteScalarAsync();

                        // Convert.ToInt32 turns a null result into 0, parses numeric strings, and
                        // throws on DBNull or non-numeric text. Any such exception is caught below
                        // and returned.
                        return new ResultOrException<int>
                        {
                            Result = Convert.ToInt32(result)
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultOrException<int>
                {
                    Exception = ex
                };
            }
        }







        public async Task<ResultOrException<int>> ExecuteNonQueryAsync(string sSQL, params KeyValuePair<string, object>[] parameters)
        {
            int rowsAffected = 0;
            try
            {
                using (var conn = new DuckDBConnection(_connectionString))
                {
                    await conn.OpenAsync().ConfigureAwait(false);

                    using (var cmd = new DuckDBCommand(sSQL, conn))
                    {
                        // A caller passing an explicit null array gets no parameters bound instead
                        // of an exception.
                        if (parameters != null)
                        {
                            foreach (var param in parameters)
                            {
                                var duckDbParam = new DuckDBParameter("@" + param.Key, param.Value);
                                cmd.Parameters.Add(duckDbParam);
                            }
                        }

                        rowsAffected = await cmd.ExecuteNonQueryAsync();

                        return new ResultOrException<int>
                        {
                            Result = rowsAffected
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultOrException<int> { Exception = ex };
            }
        }



        /// <summary>
        /// This runs the SQL with values bound by position, in pair order, and reports the
        /// connection state, rows affected or error message on the console instead of returning
        /// them.
        /// </summary>
        public void test3(string sql, params KeyValuePair<string, object>[] parameters)
        {
            try
            {
                using (var conn = new DuckDBConnection(_connectionString))
                {
                    conn.Open();
                    Console.WriteLine($"Connection State: {conn.State}");

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;



                        // Bind parameters by value only
                        foreach (var param in parameters)
                        {
                            cmd.Parameters.Add(new DuckDBParameter { Value = param.Value });
                        }

                        int rowsAffected = cmd.ExecuteNonQuery();
                        Console.WriteLine($"Rows affected: {rowsAffected}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }




        /// <summary>
        /// It inserts one fixed row into CompletionChoices with Id 1 and prints the row count or
        /// error. The column name Index is double-quoted, so it is read as a quoted identifier.
        /// </summary>
        public void test2()
        {
            try
            {
                using (var conn = new DuckDBConnection(_connectionString))
                {
                    conn.Open();

                    Console.WriteLine($"Connection State: {conn.State}");

                    string sql = @"
        INSERT INTO CompletionChoices (Id, Text, ""Index"", LogProbs, FinishReason)
        VALUES (?, ?, ?, ?, ?);
        ";

                    // Values bind by position to the five placeholders: Id, Text, Index, LogProbs,
                    // FinishReason.
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Parameters.Add(new DuckDBParameter { Value = 1 });
                        cmd.Parameters.Add(new DuckDBParameter { Value = "Sample Text" });
                        cmd.Parameters.Add(new DuckDBParameter { Value = 1 });
                        cmd.Parameters.Add(new DuckDBParameter { Value = 100 });
                        cmd.Parameters.Add(new DuckDBParameter { Value = "Completed" });

                        int rowsAffected = cmd.ExecuteNonQuery();
                        Console.WriteLine($"Rows inserted: {rowsAffected}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }






        /// <summary>
        /// It inserts one fixed row without an Id, leaving that column to the table's default, and
        /// prints the row count or error.
        /// </summary>
        public async Task test()
        {
            // The using declaration disposes the connection when the method ends, after the catch
            // has run.
            using var conn = new DuckDBConnection(_connectionString);
            try
            {
                await conn.OpenAsync();

                string sql = @"
            INSERT INTO CompletionChoices (Text, ""Index"", LogProbs, FinishReason)
            VALUES (?, ?, ?, ?);
        ";

                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;

                cmd.Parameters.Add(new DuckDBParameter { Value = "Sample Text" });
                cmd.Parameters.Add(new DuckDBParameter { Value = 1 });
                cmd.Parameters.Add(new DuckDBParameter { Value = 100 });
                cmd.Parameters.Add(new DuckDBParameter { Value = "Completed" });

                int rowsAffected = await cmd.ExecuteNonQueryAsync();
                Console.WriteLine($"Rows inserted: {rowsAffected}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }






        /// <summary>
        /// It runs the SQL as given with values bound by position, keys ignored, and returns the
        /// first column of the first row as an int.
        /// </summary>
        public async Task<ResultOrException<int>> ExecuteScalar_SP_Async(string sql, params KeyValuePair<string, object>[] parameters)
        {
            int result = 0;
            try
            {
                using (var conn = new DuckDBConnection(_connectionString))
                {
                    await conn.OpenAsync();

                    using (var cmd = new DuckDBCommand(sql, conn))
                    {
                        // Bind parameters by value only
                        foreach (var param in parameters)
                        {
                            cmd.Parameters.Add(new DuckDBParameter { Value = param.Value });
                        }

                        // Execute function and return result wrapped in ResultOrException
                        var executionResult = await cmd.ExecuteScalarAsync();
                        // A null or DBNull result leaves 0, so a caller cannot tell "no value"
                        // from a real 0.
                        if (executionResult != null && executionResult != DBNull.Value)
                        {
                            result = Convert.ToInt32(executionResult);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultOrException<int> { Exception = ex };
            }
            return new ResultOrException<int> { Result = result };
        }







        /// <summary>
        /// Same as ExecuteScalar_SP_Async except that values bind by the key as given, with no "@"
        /// added. A null value is sent as DBNull.
        /// </summary>
        public async Task<ResultOrException<int>> ExecuteScalar_SP_AsyncOLD(string functionName, params KeyValuePair<string, object>[] parameters)
        {
            int result = 0;
            try
            {
                using (var conn = new DuckDBConnection(_connectionString))
                {

                    await conn.OpenAsync();
                    using (var cmd = new DuckDBCommand(functionName, conn))
                    {
                        // Bind parameters by name to ensure correct binding
                        foreach (var param in parameters)
                        {
                            var duckDbParam = new DuckDBParameter(param.Key, param.Value ?? DBNull.Value);
                            cmd.Parameters.Add(duckDbParam);
                        }
                        // Execute function and return result wrapped in ResultOrException
                        var executionResult = await cmd.ExecuteScalarAsync();
                        if (executionResult != null && executionResult != DBNull.Value)
                        {
                            result = Convert.ToInt32(executionResult);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultOrException<int> { Exception = ex };
            }
            return new ResultOrException<int> { Result = result };
        }







        /// <summary>
        /// It builds "name(?,?)" with one placeholder per pair and no SELECT. It binds values by
        /// position with their original types, and nulls become DBNull, unlike the string
        /// conversion in ExecuteScalarFunctionAsync.
        /// </summary>
        public async Task<ResultOrException<int>> ExecuteScalar_SP_Async_VER2(string functionName, params KeyValuePair<string, object>[] parameters)
        {
            int result = 0;
            try
            {
                using (var conn = new DuckDBConnection(_connectionString))
                {
                    await conn.OpenAsync();

                    // Construct the SQL command with positional parameters
                    string command = $"{functionName}({string.Join(",", parameters.Select(p => "?"))})";

                    using (var cmd = new DuckDBCommand(command, conn))
                    {
                        // Add parameters without binding them with specific names
                        foreach (var param in parameters)
                        {
                            cmd.Parameters.Add(new DuckDBParameter { Value = param.Value ?? DBNull.Value });
                        }

                        // Execute function and return result wrapped in ResultOrException
                        var executionResult = await cmd.ExecuteScalarAsync();
                        // A null or DBNull result gives 0, and any other value must convert to int
                        // or the exception is returned.
                        if (executionResult != null && executionResult != DBNull.Value)
                        {
                            result = Convert.ToInt32(executionResult);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultOrException<int> { Exception = ex };
            }
            return new ResultOrException<int> { Result = result };
        }
    }
}
