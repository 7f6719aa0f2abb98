/*
 * Reads a required appsettings.json once, when the class is first used, and exposes its values as
 * static string properties looked up by colon-separated section paths. Each file-backed getter
 * reads its key on every access, so reload on change lets edits to the file show through. Two
 * settable properties hold values that callers supply instead.
 */
using System;
using Microsoft.Extensions.Configuration;

namespace SharedSolutionLibrary
{
    public static class SharedClass
    {
        private static IConfiguration _configuration;

        // Static constructor to set up configuration
        static SharedClass()
        {
            // If building fails, for example because the file is absent (it is not optional), the
            // error is only printed and _configuration stays null, so later reads of file-backed
            // properties throw NullReferenceException.
            try
            {
                _configuration = new ConfigurationBuilder()
                    .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                    .Build();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading configuration: {ex.Message}");
            }
        }


        /// <summary>
        /// A missing key returns null rather than throwing, and every value comes back as a raw
        /// string, numeric ones included, for callers to parse.
        /// </summary>
        public static string DataDirectoryAndFileDEV => _configuration["AppSettings:DataDirectoryAndFileDEV"];
        public static string DataDirectoryAndFilePROD => _configuration["AppSettings:DataDirectoryAndFilePROD"];
        /// <summary>
        /// Index 0 picks the first entry of the WriteTo array, so reordering the sinks in the file
        /// changes which path is returned.
        /// </summary>
        public static string LogFile => _configuration.GetSection("Serilog:WriteTo:0:Args")["path"];



        /// <summary>
        /// Starts null and changes only through the setter; nothing here copies the DEV or PROD
        /// value into it.
        /// </summary>
        private static string _dataDirectoryAndFile;
        public static string DataDirectoryAndFile
        {
            get => _dataDirectoryAndFile;
            set => _dataDirectoryAndFile = value;
        }
        public static string DefaultDatabaseNameDEV => _configuration["ConnectionStringsDuckDB:DefaultDatabaseNameDEV"];
        public static string DefaultDatabaseNamePROD => _configuration["ConnectionStringsDuckDB:DefaultDatabaseNamePROD"];


        // Property to get and set DefaultConnection
        private static string _defaultConnection;
        /// <summary>
        /// Like DataDirectoryAndFile, it is not read from the file and stays null until a caller
        /// assigns it.
        /// </summary>
        public static string DefaultConnection
        {
            get => _defaultConnection;
            set => _defaultConnection = value;
        }

        // Property to get MY_OPEN_AI_API_KEY
        public static string MY_OPEN_AI_API_KEY => _configuration["AppSettings:MY_OPEN_AI_API_KEY"];

        // Properties for embeddings and other settings
        public static string EmbeddingsURL => _configuration["Embeddings:URL"];
        public static string EmbeddingsModel => _configuration["Embeddings:Model"];
        public static string EmbeddingsOverlapPercentage => _configuration["Embeddings:OverlapPercentage"];
        public static string EmbeddingsMaxTokenLength => _configuration["Embeddings:MaxTokenLength"];

        // Properties for completions and other settings
        public static string CompletionsURL => _configuration["Completions:URL"];
        public static string CompletionsModel => _configuration["Completions:Model"];
        public static string CompletionsMaxTokens => _configuration["Completions:MaxTokens"];
        public static string CompletionsTemperature => _configuration["Completions:Temperature"];
        public static string CompletionsMaxSectionLen => _configuration["Completions:MaxSectionLen"];
        public static string PromptHeader => _configuration["Completions:PromptHeader"];
        public static string CompletionsMinSimilarityThreshold => _configuration["Completions:MinSimilarityThreshold"];

        // Property for similarity settings
        public static string SimilarityMaxResults => _configuration["Similarity:MaxResults"];

        public static string postgresHostServer => _configuration["AppSettings:postgresHostServer"];

        /// <summary>
        /// Reads the key postgresSuperuser, which differs from the property name.
        /// </summary>
        public static string postgreSuperuser => _configuration["AppSettings:postgresSuperuser"];

        public static string appName => _configuration["AppSettings:AppName"];
    }

}
