/*
 * The rules the features rest on: re-indexing only what changed (or everything when forced), the
 * chunk overlap, the similarity threshold and its WARNING, the empty question, cancelling a run.
 */
using System.Data;
using ChatGPTInterface;
using DAL_DuckDB;
using Lanrara.ai.SemanticSearch;
using SharedSolutionLibrary;

namespace ProgramTests
{
    public class RuleTests : ProgramTestBase
    {
        public RuleTests(ProgramFixture fixture) : base(fixture) { }

        [Fact]
        public void Reindexing_SkipsUnchangedFiles_RedoesChangedOnes_AndAllWhenForced()
        {
            // The first run creates a record for every file.
            WriteFourDocuments(Docs);
            var indexer = OpenIndexer(StartProgram());
            Index(indexer, Docs);
            var first = RecordIdsByFile();

            // A second run over unchanged files must leave every id as it was.
            Index(indexer, Docs);
            Assert.Equal(first, RecordIdsByFile());

            string lighthouse = Path.Combine(Docs, "lighthouse.txt");
            File.WriteAllText(lighthouse, "The lighthouse was painted red and white in May.");
            // The write time is pushed a minute ahead, so it surely differs from the time stored
            // by the first run.
            File.SetLastWriteTimeUtc(lighthouse, DateTime.UtcNow.AddMinutes(1));
            Index(indexer, Docs);
            var changed = RecordIdsByFile();
            // Only the changed file gets new records; bread.pdf keeps its ids.
            Assert.NotEqual(first["lighthouse.txt"], changed["lighthouse.txt"]);
            Assert.Equal(first["bread.pdf"], changed["bread.pdf"]);
            // The new short text fits in one record, so row 0 holds all of it.
            Assert.Equal("The lighthouse was painted red and white in May.",
                Query("SELECT kr.Content FROM KnowledgeRecords kr JOIN FileInformation fi ON fi.FileId = kr.FileId WHERE fi.FileName = 'lighthouse.txt'").Rows[0]["Content"]);

            // updateAll indexes every file again regardless of write time, so every id string
            // changes.
            Index(indexer, Docs, updateAll: true);
            var forced = RecordIdsByFile();
            Assert.All(forced.Keys, name => Assert.NotEqual(changed[name], forced[name]));
        }

        [Fact]
        public void Chunks_HoldAtMostMaxTokens_AndEachStartsWithTheEndOfThePreviousOne()
        {
            StartProgram();
            var manager = new KnowledgeRecordManager(SharedClass.MY_OPEN_AI_API_KEY, SharedClass.EmbeddingsURL, SharedClass.EmbeddingsModel, SharedClass.DefaultConnection);
            // Records belong to a file id, so a file row is made first.
            int fileId = new DuckDBDataManager<object>(SharedClass.DefaultConnection).UpsertFileInformation(Docs, "long.txt", DateTime.UtcNow);
            // "item1 item2 … item200" is far more than 40 tokens, so it must split into more than
            // two chunks.
            string text = string.Join(" ", Enumerable.Range(1, 200).Select(i => "item" + i));

            // 40 is the token cap that the range check below enforces.
            var result = manager.AddRecordAndEmbeddingOnly(fileId, text, 0.25, 40).Result;

            Assert.Null(result.Exception);
            var rows = Query("SELECT Content, Tokens FROM KnowledgeRecords ORDER BY KnowledgeRecordId").Rows.Cast<DataRow>().ToList();
            Assert.Equal(result.Result, rows.Count);
            Assert.True(rows.Count > 2);
            Assert.All(rows, row => Assert.InRange(Convert.ToInt32(row["Tokens"]), 1, 40));
            for (int i = 1; i < rows.Count; i++)
            {
                string previous = (string)rows[i - 1]["Content"], current = (string)rows[i]["Content"];
                // The longest start of the current chunk that is also the end of the previous one;
                // if previous ends "item37 item38" and current starts "item37 item38 item39", the
                // overlap is 13.
                int overlap = Enumerable.Range(1, current.Length).Where(n => previous.EndsWith(current.Substring(0, n))).DefaultIfEmpty(0).Max();
                Assert.InRange(overlap, 10, previous.Length / 2);
            }
            // The trailing space means only item1 itself matches, not item10 or later.
            Assert.Contains("item1 ", (string)rows[0]["Content"]);
            Assert.EndsWith("item200", (string)rows[rows.Count - 1]["Content"]);
        }

        [Fact]
        public void Ask_WithNoRecordSimilarEnough_ShowsTheWarning_AndNoSources_EmptyQuestionCannotBeAsked()
        {
            WriteFourDocuments(Docs);
            var main = StartProgram();
            Index(OpenIndexer(main), Docs);

            // The question touches none of the four texts.
            Ask(main, "Who won the football match yesterday?");

            Assert.StartsWith("WARNING", Status(main));
            Assert.Empty(Sources(main));
            Assert.False(Ui.Run(() => F<Panel>(main, "contextPanel").Visible));

            // With the question cleared, Ask must be disabled.
            Ui.Run(() => F<TextBox>(main, "askChatGPTTextBox").Text = "");
            Assert.False(Ui.Run(() => F<Button>(main, "askChatGPTButton").Enabled));
        }

        [Fact]
        public void WhenTheServiceCannotBeReached_AskShowsCouldNotGetAnAnswer_AndIndexedFilesStayUnfinished()
        {
            StartProgram();
            // Port 9 on the local machine, where nothing is expected to answer, so both endpoints
            // fail to connect.
            string closed = "http://127.0.0.1:9/v1/";
            var chatGPT = new ChatGPT(SharedClass.MY_OPEN_AI_API_KEY, closed + "embeddings", SharedClass.EmbeddingsModel,
                SharedClass.DefaultConnection, closed + "chat/completions", SharedClass.CompletionsModel, SharedClass.CompletionsMaxTokens,
                SharedClass.CompletionsTemperature, SharedClass.CompletionsMaxSectionLen, SharedClass.CompletionsMinSimilarityThreshold,
                SharedClass.SimilarityMaxResults);
            // The main window is built by hand here so it gets the unreachable endpoints, not
            // those from the settings.
            var main = Ui.Run(() =>
            {
                var form = new Form1(new KnowledgeRecordManager(SharedClass.MY_OPEN_AI_API_KEY, closed + "embeddings", SharedClass.EmbeddingsModel, SharedClass.DefaultConnection),
                    chatGPT, SharedClass.DefaultConnection, SharedClass.PromptHeader);
                form.Show();
                return form;
            });

            Ask(main, "What lens does the lighthouse lamp use?");

            Assert.StartsWith("Could not get an answer from ChatGPT: ", Ui.Run(() => F<TextBox>(main, "chatGPTAnswerTextBox").Text));
            // After the failure the status returns to Ready.
            Assert.Equal("Ready", Status(main));

            // a file whose embeddings fail keeps status "up", so the next run retries it
            WritePdf(Path.Combine(Docs, "bread.pdf"), BreadText);
            File.WriteAllText(Path.Combine(Docs, "lighthouse.txt"), LighthouseText);
            Index(OpenIndexer(main), Docs);
            // Two files, and both stay "up".
            Assert.Equal(new[] { "up", "up" }, Query("SELECT IndexingStatus FROM FileInformation").Rows.Cast<DataRow>().Select(r => r[0].ToString()));
        }

        [Fact]
        public void Cancel_StopsTheRunBetweenFiles()
        {
            // Twenty files, so the run is still going when Exit is pressed.
            for (int i = 0; i < 20; i++)
                File.WriteAllText(Path.Combine(Docs, $"note{i:00}.txt"), $"Note number {i} about the harbour.");
            var indexer = OpenIndexer(StartProgram());

            Ui.Run(() =>
            {
                F<TextBox>(indexer, "textBoxFromDragAndDrop").Text = Docs;
                F<Button>(indexer, "buttonStartFromDragAndDrop").PerformClick();
                // Pressed in the same UI call as Start, so the run is stopped after its first
                // file; the grid then shows one row.
                F<Button>(indexer, "btnExit").PerformClick();
            });
            WaitIdle(indexer);

            Assert.Single(GridFileNames(indexer));
        }
    }
}
