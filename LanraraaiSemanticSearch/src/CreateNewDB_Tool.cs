/*
 * Builds a SQL Server database on first run, which is detected by the given data file being
 * absent. It creates the database with a case-sensitive collation, then runs CreateTables.sql and
 * then CreateProcs.sql, both read from the SQL folder under the application's base directory. The
 * one-argument constructor only stores the connection string and skips this setup.
 */
using DAL_SQLServer;
using Microsoft.Extensions.Configuration;
using ChatGPTInterface;
using SemanticSearch;
using System.Threading.Channels;
using System.Windows.Forms;
using DAL_DuckDB;

namespace Lanrara.ai.SemanticSearch
{
    public class CreateNewDB_Tool : SqlServerDataManager
    {
        private readonly IConfiguration _configuration;
        private readonly IChatGPT _chatGpt;
        private string? _MY_OPEN_AI_API_KEY;
        private string? _EmbeddingsURL;
        private string? _embeddingsModel;
        private ChatGPTInterface.KnowledgeRecordManager _recordManager;

        /// <summary>
        /// Stores the connection string and then runs the first-run setup against the given data
        /// file path.
        /// </summary>
        public CreateNewDB_Tool( string dataDirectoryAndFile, string defaultConnection)
        {
            base.sConnectionString = defaultConnection;
            CreateDatabaseIfFirstRun(dataDirectoryAndFile);
        }

        public CreateNewDB_Tool(string connectionString)
        {
            base.sConnectionString = connectionString;
        }

        private void CreateDatabaseIfFirstRun(string dataDirectoryAndFile)
        {
            string sError = "";
            System.Exception? ex = null;
            // The existence of the data file is the only first-run test, so when the file exists
            // nothing is created or run.
            if (!System.IO.File.Exists(dataDirectoryAndFile))
            {
                sError = "";
                // CS_AS makes the database's text comparisons case- and accent-sensitive.
                if (CreateDatabase(dataDirectoryAndFile, $"COLLATE SQL_Latin1_General_CP1_CS_AS", ref sError) == 0)
                {
                    throw new System.Exception(sError);
                }
                // Load and execute the SQL script to create the tables...

                try
                {
                    // Get the base path to the current execution directory
                    string basePath = AppDomain.CurrentDomain.BaseDirectory;
                    string sfe = "CreateTables.sql";
                    // Combine the base path with the relative path to your SQL script
                    string sqlScript = System.IO.File.ReadAllText(Path.Combine(basePath, "SQL", sfe));


                    ExecuteNonQuery(sqlScript, out sError, out ex);
                    if (ex != null)
                    {
                        throw new System.Exception("Failed to create tables!");
                    }

                    // Procedures are created only after the table script has run.
                    sfe = "CreateProcs.sql";
                    sqlScript = System.IO.File.ReadAllText(Path.Combine(basePath, "SQL", sfe));
                    // A failure of the procedure script (ExecuteNonQuery then hands back its
                    // exception; a successful CREATE gives -1) becomes an exception, which the
                    // catch below handles.
                    ExecuteNonQuery(sqlScript, out sError, out ex);
                    if (ex != null)
                    {
                        throw new System.Exception("Failed to create procedures!");
                    }

                }
                catch (System.Exception ex1)
                {
                    // Script read or execution failures are written to the console and rethrown,
                    // so no caller goes on with a database that lacks its tables or procedures.
                    Console.WriteLine($"Error: {ex1.Message}");
                    throw;
                }
            }
        }

        public void ModifyRecord(KnowledgeRecord record)
        {
        }


        public void DeleteRecord(int id)
        {
        }
    }
}
