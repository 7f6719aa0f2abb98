/*
 * Entry point: starts the file log, points the connection at the DEV (Debug build) or PROD data
 * file from appsettings.json (relative paths are taken from the program's folder), builds the
 * ChatGPT and knowledge-record services from the settings and runs the main window.
 */
using ChatGPTInterface;
using Serilog;
using SharedSolutionLibrary;

namespace Lanrara.ai.SemanticSearch
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(CreateMainForm());
            Log.CloseAndFlush();
        }

        public static Form CreateMainForm()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(baseDirectory, SharedClass.LogFile))
                .CreateLogger();

#if DEBUG
            SharedClass.DataDirectoryAndFile = Path.Combine(baseDirectory, SharedClass.DataDirectoryAndFileDEV);
#else
            SharedClass.DataDirectoryAndFile = Path.Combine(baseDirectory, SharedClass.DataDirectoryAndFilePROD);
#endif
            SharedClass.DefaultConnection = "Data Source=" + SharedClass.DataDirectoryAndFile;

            var chatGPT = new ChatGPT(SharedClass.MY_OPEN_AI_API_KEY, SharedClass.EmbeddingsURL, SharedClass.EmbeddingsModel,
                SharedClass.DefaultConnection, SharedClass.CompletionsURL, SharedClass.CompletionsModel,
                SharedClass.CompletionsMaxTokens, SharedClass.CompletionsTemperature, SharedClass.CompletionsMaxSectionLen,
                SharedClass.CompletionsMinSimilarityThreshold, SharedClass.SimilarityMaxResults);
            var knowledgeRecordManager = new KnowledgeRecordManager(SharedClass.MY_OPEN_AI_API_KEY, SharedClass.EmbeddingsURL,
                SharedClass.EmbeddingsModel, SharedClass.DefaultConnection);

            return new Form1(knowledgeRecordManager, chatGPT, SharedClass.DefaultConnection, SharedClass.PromptHeader);
        }
    }
}
