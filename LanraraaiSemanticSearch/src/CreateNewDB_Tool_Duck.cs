/*
 * Prepares an embedded DuckDB store when the constructor runs. A probe query against
 * FileInformation decides whether setup is needed. If the probe fails, it creates the database
 * named by the connection string's Data Source and then runs the table and view definitions in
 * dependency order. The definitions cover indexed files, text chunks with embedding vectors, AI
 * completion data and two summary views. Each failing step is logged, and _result keeps the most
 * recent failure for callers to inspect.
 */
using DAL_SQLServer;
using Microsoft.Extensions.Configuration;
using ChatGPTInterface;
using SemanticSearch;
using Serilog;
using System.Data.Common;
using DAL_DuckDB;

namespace Lanrara.ai.SemanticSearch
{
    public class CreateNewDB_Tool_Duck : DAL_DuckDB.DuckDBDataManager<object>
    {
        private readonly IConfiguration _configuration;
        private readonly IChatGPT _chatGpt;
        private string? _MY_OPEN_AI_API_KEY;
        private string? _EmbeddingsURL;
        private string? _embeddingsModel;
        private ChatGPTInterface.KnowledgeRecordManager _recordManager;
        private readonly string _defaultConnection;
        private readonly string _appName;
        /// <summary>
        /// Starts each setup run holding Result 0 and is replaced by the result of any step that
        /// reports an exception, so after construction it holds the last failure or the initial
        /// zero result.
        /// </summary>
        public DAL_DuckDB.ResultOrException<int>? _result;

        /// <summary>
        /// Each file row takes its FileId from its own sequence and defaults IndexedTimeUtc to the
        /// insert time and NrTries to 0. The unique constraint rejects a second row with the same
        /// FilePath and FileName pair.
        /// </summary>
        private string FileInformation_DEFINITION = @"
            CREATE SEQUENCE FileInformationSeq START 1;

            CREATE TABLE FileInformation (
                FileId BIGINT PRIMARY KEY DEFAULT nextval('FileInformationSeq'),
                FilePath VARCHAR(260) NOT NULL,
                FileName VARCHAR(260) NOT NULL,
                LastWriteTimeUtc TIMESTAMP NOT NULL,
                IndexedTimeUtc TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
                Author VARCHAR(255),
                Title VARCHAR(255),
                Note VARCHAR(255),
                NrTries INTEGER NOT NULL DEFAULT 0,
                IndexingStatus VARCHAR(2),
                CONSTRAINT fileinfo_unique UNIQUE (FilePath, FileName)
            );

        ";

        /// <summary>
        /// Each text chunk belongs to one FileInformation row through FileId, which is indexed for
        /// lookups by file. The embedding is held as a FLOAT list in the row itself.
        /// </summary>
        private string KnowledgeRecords_DEFINITION = @"
            CREATE SEQUENCE KnowledgeRecordsSeq START 1;

CREATE TABLE KnowledgeRecords (
    KnowledgeRecordId BIGINT PRIMARY KEY DEFAULT nextval('KnowledgeRecordsSeq'),
    FileId BIGINT NOT NULL,
    Title TEXT NOT NULL,
    Content TEXT NOT NULL,
    Tokens INTEGER,
    --EmbeddingVector LIST(DOUBLE),  -- ✅ Store directly as a proper array
EmbeddingVector FLOAT[],
    CONSTRAINT FK_KnowledgeRecords_FileInformation_FileId FOREIGN KEY (FileId) REFERENCES FileInformation(FileId)
);


            CREATE INDEX IX_KnowledgeRecords_FileId ON KnowledgeRecords (FileId);

        ";

        /// <summary>
        /// Index is quoted because it is an SQL keyword.
        /// </summary>
        private string CompletionChoices_DEFINITION = @" 
            CREATE SEQUENCE CompletionChoicesSeq START 1;

            CREATE TABLE CompletionChoices (
                Id BIGINT PRIMARY KEY DEFAULT nextval('CompletionChoicesSeq'),
                Text TEXT,
                ""Index"" INTEGER,
                LogProbs INTEGER,
                FinishReason TEXT
            );
            ";

        private string CompletionUsage_DEFINITION = @"
        CREATE SEQUENCE CompletionUsageSeq START 1;

        CREATE TABLE CompletionUsage
        (
            Id BIGINT PRIMARY KEY DEFAULT nextval('CompletionUsageSeq'),
            Tokens INTEGER,
            CompletionTokens INTEGER,
            TotalTokens INTEGER
            -- Add other columns or constraints as needed
        );

        ";

        /// <summary>
        /// Rows refer to one CompletionChoices row and one CompletionUsage row, so those two tables
        /// must exist before this definition runs.
        /// </summary>
        private string CompletionResponse_DEFINITION = @"

        CREATE SEQUENCE CompletionResponseSeq START 1;

        CREATE TABLE CompletionResponse
        (
            Id BIGINT PRIMARY KEY DEFAULT nextval('CompletionResponseSeq'),
            ObjectType TEXT,
            Created INTEGER,
            -- Assuming CompletionChoices and CompletionUsage have their own properties
            -- You might need to adjust this part based on the actual structure of these classes
            ChoicesId BIGINT,  -- Use BIGINT for the foreign key reference
            UsageId BIGINT,  -- Use BIGINT for the foreign key reference
            FOREIGN KEY (ChoicesId) REFERENCES CompletionChoices(Id),  -- Foreign key to CompletionChoices
            FOREIGN KEY (UsageId) REFERENCES CompletionUsage(Id)  -- Foreign key to CompletionUsage
        );
        ";

        private string view_GetAllIndexedFiles_DEFINITION = @"
        CREATE OR REPLACE VIEW view_GetAllIndexedFiles AS
        SELECT 
            FileId, FilePath, FileName, LastWriteTimeUtc, IndexedTimeUtc, 
            Author, Title, Note, NrTries, IndexingStatus
        FROM FileInformation;
        ";

        /// <summary>
        /// The LEFT JOIN keeps files with no chunks, and the IS NULL filter counts only those
        /// files. For example, with 3 files where one has 2 chunks and another has 1, the view
        /// returns FilesCount 3, FilesWithoutDataItems 1 and KnowledgeRecordsCount 3.
        /// </summary>
        private string view_CountExistingData_DEFINITION = @"
        CREATE OR REPLACE VIEW view_CountExistingData AS
        SELECT 
            (SELECT COUNT(*) FROM FileInformation) AS FilesCount,
            (SELECT COUNT(*) 
             FROM FileInformation fi
             LEFT JOIN KnowledgeRecords kr ON kr.FileId = fi.FileId
             WHERE kr.KnowledgeRecordId IS NULL) AS FilesWithoutDataItems,
            (SELECT COUNT(*) FROM KnowledgeRecords) AS KnowledgeRecordsCount;
        ";

        /// <summary>
        /// The base class receives the connection string. The same string is kept so the database
        /// name can be read from it during setup, which runs before the constructor returns.
        /// </summary>
        public CreateNewDB_Tool_Duck(string sConnectionString, string appName) : base(sConnectionString)
        {
            this._defaultConnection = sConnectionString;
            this._appName = appName;
            CreateDatabaseIfFirstRun();

        }

        private DAL_DuckDB.ResultOrException<int> CreateDatabaseIfFirstRun()
        {
            _result = new DAL_DuckDB.ResultOrException<int>() { Result = 0 };

            // Any exception from this probe is taken to mean the store has not been set up yet.
            var stepResult = base.ExecuteNonQuery("SELECT 1 FROM FileInformation");
            // To basically test if the database exists...
            // If not create a new database and necessary tables
            if (stepResult.Exception != null)
            {
                Log.Error(stepResult.Exception, "-");
                // Creates the database named by the Data Source value of the stored connection
                // string.
                stepResult = CreateDatabase(GetDatabaseNameFromConnectionString(_defaultConnection));

                if (stepResult.Exception != null)
                {
                    _result = stepResult;
                    Log.Error(stepResult.Exception, "-");
                }

                {
                    // The definitions use plain CREATE SEQUENCE and CREATE TABLE, which fail if
                    // the objects already exist, so they run only on the path where the probe
                    // failed. FileInformation is created before KnowledgeRecords, and the choice
                    // and usage tables before CompletionResponse, because of the foreign keys. The
                    // views, which use CREATE OR REPLACE, come last because they select from these
                    // tables. A failing step is logged and the remaining steps still run.
                    stepResult = base.ExecuteNonQuery(FileInformation_DEFINITION);
                    if (stepResult.Exception != null)
                    {
                        _result = stepResult;
                        Log.Error(stepResult.Exception, "-");
                    }
                    stepResult = base.ExecuteNonQuery(KnowledgeRecords_DEFINITION);
                    if (stepResult.Exception != null)
                    {
                        _result = stepResult;
                        Log.Error(stepResult.Exception, "-");
                    }

                    stepResult = base.ExecuteNonQuery(CompletionChoices_DEFINITION);
                    if (stepResult.Exception != null)
                    {
                        _result = stepResult;
                        Log.Error(stepResult.Exception, "-");
                    }

                    stepResult = base.ExecuteNonQuery(CompletionUsage_DEFINITION);
                    if (stepResult.Exception != null)
                    {
                        _result = stepResult;
                        Log.Error(stepResult.Exception, "-");
                    }

                    stepResult = base.ExecuteNonQuery(CompletionResponse_DEFINITION);
                    if (stepResult.Exception != null)
                    {
                        _result = stepResult;
                        Log.Error(stepResult.Exception, "-");
                    }

                    stepResult = base.ExecuteNonQuery(view_GetAllIndexedFiles_DEFINITION);
                    if (stepResult.Exception != null)
                    {
                        _result = stepResult;
                        Log.Error(stepResult.Exception, "-");
                    }

                    stepResult = base.ExecuteNonQuery(view_CountExistingData_DEFINITION);
                    if (stepResult.Exception != null)
                    {
                        _result = stepResult;
                        Log.Error(stepResult.Exception, "-");
                    }

                }
            }
            // Returns the result of the last step executed, which is the probe itself when the
            // store already exists. The latest failure is kept separately in _result.
            return stepResult;
        }


        /// <summary>
        /// Returns the value of the DataSource key, matched without regard to case, or an empty
        /// string if it is absent. For example, "DataSource=index.db" gives "index.db".
        /// </summary>
        private static string GetDatabasePathFromConnectionString(string connectionString)
        {
            // Connection string contains multiple key-value pairs separated by semicolons

            // Parse the connection string into a dictionary of key-value pairs
            var keyValuePairs = ParseConnectionString(connectionString);

            // Get the value of the "DataSource" key
            if (keyValuePairs.TryGetValue("DataSource", out string dataSource))
            {
                return dataSource;
            }
            else
            {
                // Handle the case where the "DataSource" key is not found
                return string.Empty;
            }
        }

        private static Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            var keyValuePairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Each piece between semicolons is treated as one key=value pair.
            var pairs = connectionString.Split(';');

            foreach (var pair in pairs)
            {
                var keyValue = pair.Split('=');
                // A piece that does not split into exactly two parts is skipped, including any
                // value that itself contains an equals sign. Keys are trimmed and compared
                // case-insensitively, and a later duplicate key overwrites an earlier one.
                if (keyValue.Length == 2)
                {
                    keyValuePairs[keyValue[0].Trim()] = keyValue[1].Trim();
                }
            }

            return keyValuePairs;
        }

        /// <summary>
        /// Uses the framework's connection string parser, which looks up keys without regard to
        /// case, so "data source=store.db" gives "store.db". Returns an empty string when no Data
        /// Source key is present.
        /// </summary>
        private static string GetDatabaseNameFromConnectionString(string connectionString)
        {
            var connectionBuilder = new DbConnectionStringBuilder();
            connectionBuilder.ConnectionString = connectionString;

            if (!connectionBuilder.ContainsKey("Data Source"))
            {
                return string.Empty;
            }

            return connectionBuilder["Data Source"].ToString();
        }

        public void ModifyRecord(KnowledgeRecord record)
        {
        }


        public void DeleteRecord(int id)
        {
        }
    }
}
