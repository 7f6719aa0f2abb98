/*
 * One test per feature of the program, through its windows as Program makes them.
 */
using System.Data;
using ChatGPTInterface;
using Lanrara.ai.SemanticSearch;

namespace ProgramTests
{
    public class FeatureTests : ProgramTestBase
    {
        /// <summary>
        /// The fixture is passed to the base class, which holds what the tests share.
        /// </summary>
        public FeatureTests(ProgramFixture fixture) : base(fixture) { }

        [Fact]
        public void Start_OpensTheMainWindow_CreatesTheStore_RestoresTheQuestion()
        {
            // Set before the program starts, since the main window reads this saved setting at
            // start.
            Form1Settings.Default.askChatGPTTextBox = "Which lens does the lamp use?";

            var main = StartProgram();

            Assert.Equal("Lanrara.ai Semantic Search ~ Ver. 1.4", Ui.Run(() => main.Text));
            Assert.Equal("Which lens does the lamp use?", Ui.Run(() => F<TextBox>(main, "askChatGPTTextBox").Text));
            Assert.Equal("Ready", Status(main));
            // Names are lower-cased so the check does not depend on how the store cases them.
            var names = Query("SELECT lower(table_name) AS name FROM information_schema.tables").Rows.Cast<DataRow>().Select(r => (string)r["name"]).ToList();
            // The three completion tables and the two views must exist after the first start,
            // before anything is indexed.
            foreach (string name in new[] { "fileinformation", "knowledgerecords", "completionchoices", "completionusage", "completionresponse", "view_getallindexedfiles", "view_countexistingdata" })
                Assert.Contains(name, names);
        }

        [Fact]
        public void Ask_AnswersFromTheMostSimilarRecords_AndBriefIsShorter()
        {
            WriteFourDocuments(Docs);
            var main = StartProgram();
            // Indexed before asking, so there are records to answer from.
            Index(OpenIndexer(main), Docs);

            Ask(main, "What lens does the lighthouse lamp use?");
            string detailed = Ui.Run(() => F<TextBox>(main, "chatGPTAnswerTextBox").Text);
            Assert.Contains("Fresnel lens", detailed);
            // Distinct because several records of one file can be listed; only the lighthouse file
            // may supply the answer.
            Assert.Equal(new[] { "lighthouse.txt" }, Sources(main).Select(s => s.FileName).Distinct());
            Assert.True(Ui.Run(() => F<Panel>(main, "contextPanel").Visible));
            Assert.Equal("Ready", Status(main));

            // The same question with low detail must still name the lens but in fewer characters.
            Ask(main, "What lens does the lighthouse lamp use?", lowDetail: true);
            string brief = Ui.Run(() => F<TextBox>(main, "chatGPTAnswerTextBox").Text);
            Assert.Contains("Fresnel lens", brief);
            Assert.True(brief.Length < detailed.Length, $"brief: {brief}\ndetailed: {detailed}");
        }

        [Fact]
        public void Sources_PickShowsTheRecord_OpenFolderOpensExplorerAtTheFile()
        {
            WriteFourDocuments(Docs);
            var main = StartProgram();
            Index(OpenIndexer(main), Docs);
            Ask(main, "Which bow does the violin use?");

            var source = Sources(main).First();
            // Selecting the first entry fills the detail box with that record's title, a newline,
            // then its content.
            Ui.Run(() => F<ListBox>(main, "FoundFiles_ListBox").SelectedIndex = 0);
            Assert.Equal(source.Title + Environment.NewLine + source.Content, Ui.Run(() => F<TextBox>(main, "contextDetailTextBox").Text));
            Assert.Contains("horsehair", source.Content);

            // The first item of the list's context menu opens the folder that holds the source
            // file.
            Ui.Run(() => F<ListBox>(main, "FoundFiles_ListBox").ContextMenuStrip.Items[0].PerformClick());
            Ui.WaitUntil(() => ExplorerCalls().Length > 0, "Explorer is started");
            // Explorer's "/select," switch followed by the full path opens the folder with that
            // file selected.
            Assert.Equal("/select," + Path.Combine(Docs, "violin.docx"), ExplorerCalls().Single());
        }

        [Fact]
        public void ManageData_OpensOneIndexerWindow()
        {
            var main = StartProgram();
            var indexer = OpenIndexer(main);
            // Minimised first, so a restore to Normal shows the button reused this window instead
            // of opening a second.
            Ui.Run(() => indexer.WindowState = FormWindowState.Minimized);

            Click(main, "btnManageData");

            Assert.Same(indexer, Ui.Run(() => Application.OpenForms.OfType<DocIndexerForm>().Single()));
            Assert.Equal(FormWindowState.Normal, Ui.Run(() => indexer.WindowState));
        }

        [Fact]
        public void Index_FolderWithOrWithoutSubfolders_EachTypeGetsRecords_MissingPathShowsTheError()
        {
            WriteFourDocuments(Docs);
            // The .rtf file is left out of the grid below, so that type is not indexed.
            File.WriteAllText(Path.Combine(Docs, "notes.rtf"), "{\\rtf1 lighthouse}");
            Directory.CreateDirectory(Path.Combine(Docs, "sub"));
            // This file lies in a subfolder and only shows up once subfolders are included.
            File.WriteAllText(Path.Combine(Docs, "sub", "harbour.txt"), "The harbour has a long stone pier.");
            var indexer = OpenIndexer(StartProgram());

            Index(indexer, Docs);
            // Only the four supported types appear, in name order.
            Assert.Equal(new[] { "bees.doc", "bread.pdf", "lighthouse.txt", "violin.docx" }, GridFileNames(indexer));
            Assert.Equal("Ready", Status(indexer));
            // One row per file with its record count and joined content, ordered by name, so rows
            // 0 to 3 are bees, bread, lighthouse and violin.
            var files = Query("SELECT fi.FileName, fi.IndexingStatus, count(kr.KnowledgeRecordId) AS n, string_agg(kr.Content, ' ') AS text FROM FileInformation fi LEFT JOIN KnowledgeRecords kr ON kr.FileId = fi.FileId GROUP BY ALL ORDER BY fi.FileName");
            Assert.All(files.Rows.Cast<DataRow>(), row => Assert.Equal("OK", row["IndexingStatus"]));
            Assert.Contains("queen bee", files.Rows[0]["text"].ToString());
            Assert.Contains("Sourdough", files.Rows[1]["text"].ToString());
            Assert.Contains("Fresnel", files.Rows[2]["text"].ToString());
            Assert.Contains("horsehair", files.Rows[3]["text"].ToString());

            Index(indexer, Docs, includeSubfolders: true);
            Assert.Contains("harbour.txt", GridFileNames(indexer));

            // A path that does not exist leaves the error in the status text instead of throwing.
            Index(indexer, Path.Combine(Docs, "missing"));
            Assert.Equal("Error! The specified base directory does not exist.", Status(indexer));
        }

        [Fact]
        public void IndexedFiles_GridCountsFilterAndExplorerOnThePath()
        {
            WriteFourDocuments(Docs);
            var indexer = OpenIndexer(StartProgram());
            Index(indexer, Docs);
            // Counted first, so the label can be compared with the real number of records.
            long records = Convert.ToInt64(Query("SELECT count(*) AS n FROM KnowledgeRecords").Rows[0]["n"]);

            // The counts are filled after the grid, so the test waits for them.
            Ui.WaitUntil(() => F<Label>(indexer, "labelTotalIndexedFiles").Text == "Indexed Files: 4", "the counts show");
            Assert.Equal("Files Without Data Items: 0", Ui.Run(() => F<Label>(indexer, "labelFilesWithoutDataItems").Text));
            Assert.Equal($"Data Items: {records}", Ui.Run(() => F<Label>(indexer, "labelTotalPages").Text));
            var grid = F<DataGridView>(indexer, "dataGridView1");
            // The grid shows the file's last write time in local time; both sides are compared to
            // the second.
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(Docs, "bees.doc")).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                Ui.Run(() => ((DateTime)grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["FileName"].Value == "bees.doc").Cells["LastWriteTimeLocal"].Value).ToString("yyyy-MM-dd HH:mm:ss")));

            Assert.Equal(new[] { "File Path", "File Name", "Date Modified" },
                Ui.Run(() => grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.HeaderText).ToArray()));

            // The grid filters as the text changes, with no button press.
            Ui.Run(() => F<TextBox>(indexer, "filterFilesTextBox").Text = "violin");
            Assert.Equal(new[] { "violin.docx" }, GridFileNames(indexer));

            // A double-click on the path column opens Explorer at that folder.
            Ui.Run(() =>
            {
                // The handler is private, so it is invoked by reflection with a double click at
                // the centre of the first row's FilePath cell.
                var cell = grid.GetCellDisplayRectangle(grid.Columns["FilePath"].Index, 0, false);
                var handler = typeof(DocIndexerForm).GetMethod("dataGridView1_MouseDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                handler.Invoke(indexer, new object[] { grid, new MouseEventArgs(MouseButtons.Left, 2, cell.X + cell.Width / 2, cell.Y + cell.Height / 2, 0) });
            });
            Ui.WaitUntil(() => ExplorerCalls().Length > 0, "Explorer is started");
            // Here Explorer receives the folder alone, without the /select switch.
            Assert.Equal(Docs, ExplorerCalls().Single());
        }

        [Fact]
        public void DeleteVectorsThenDeleteData()
        {
            WriteFourDocuments(Docs);
            var indexer = OpenIndexer(StartProgram());
            Index(indexer, Docs);

            // Deleting the vectors removes every record but keeps the files, so the grid still
            // lists four.
            Click(indexer, "buttonDeleteVectors");
            Ui.WaitUntil(() => F<Label>(indexer, "labelTotalPages").Text == "Data Items: 0", "the records are gone");
            Assert.Equal("Files Without Data Items: 4", Ui.Run(() => F<Label>(indexer, "labelFilesWithoutDataItems").Text));
            Assert.Equal(4, GridFileNames(indexer).Count);

            // Deleting the data removes the files too, so both the count and the grid reach zero.
            Click(indexer, "buttonDeleteData");
            Ui.WaitUntil(() => F<Label>(indexer, "labelTotalIndexedFiles").Text == "Indexed Files: 0", "the files are gone");
            Ui.WaitUntil(() => GridFileNames(indexer).Count == 0, "the grid is empty");
            Assert.Equal(0L, Convert.ToInt64(Query("SELECT count(*) AS n FROM FileInformation").Rows[0]["n"]));
        }

        [Fact]
        public void RowMenu_OpenFolder_Update_Remove()
        {
            WriteFourDocuments(Docs);
            var indexer = OpenIndexer(StartProgram());
            Index(indexer, Docs);
            // Record Ids per file, kept so a reindex can be told apart from no change.
            var before = RecordIdsByFile();
            var grid = F<DataGridView>(indexer, "dataGridView1");
            // A right-click on the row's name, then the menu item.
            void Row(string name, int item) => Ui.Run(() =>
            {
                int row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["FileName"].Value == name).Index;
                var cell = grid.GetCellDisplayRectangle(grid.Columns["FileName"].Index, row, false);
                // OnMouseDown is protected, so it is invoked by reflection; the right click
                // selects the row under the point before the menu item runs.
                typeof(DataGridView).GetMethod("OnMouseDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(grid, new object[] { new MouseEventArgs(MouseButtons.Right, 1, cell.X + cell.Width / 2, cell.Y + cell.Height / 2, 0) });
                grid.ContextMenuStrip.Items[item].PerformClick();
                // Closing the menu leaves it shut for the next call.
                grid.ContextMenuStrip.Close();
            });

            Row("bread.pdf", 0);
            Ui.WaitUntil(() => ExplorerCalls().Length > 0, "Explorer is started");
            Assert.Equal("/select," + Path.Combine(Docs, "bread.pdf"), ExplorerCalls().Single());

            // Menu item 1 reindexes one file: violin gets new record Ids while bread keeps its
            // own.
            Row("violin.docx", 1);
            WaitIdle(indexer);
            var after = RecordIdsByFile();
            Assert.NotEqual(before["violin.docx"], after["violin.docx"]);
            Assert.Equal(before["bread.pdf"], after["bread.pdf"]);

            // Menu item 2 removes the file and its records from the store and from the grid.
            Row("bees.doc", 2);
            Ui.WaitUntil(() => !GridFileNames(indexer).Contains("bees.doc"), "the row is removed");
            Ui.WaitUntil(() => F<Label>(indexer, "labelTotalIndexedFiles").Text == "Indexed Files: 3", "the counts show");
            Assert.False(RecordIdsByFile().ContainsKey("bees.doc"));
            Assert.Equal(0L, Convert.ToInt64(Query("SELECT count(*) AS n FROM FileInformation WHERE FileName = 'bees.doc'").Rows[0]["n"]));
        }

        [Fact]
        public void Tray_CloseHides_OpenRestores_ExitEnds()
        {
            var main = StartProgram();
            var indexer = OpenIndexer(main);
            var tray = F<NotifyIcon>(indexer, "notifyIcon");
            bool trayRemoved = false;
            // The Disposed handler shows whether the tray icon is removed when the program ends.
            tray.Disposed += (s, e) => trayRemoved = true;

            // Closing only hides the window; it is not disposed.
            Ui.Run(() => indexer.Close());
            Assert.False(Ui.Run(() => indexer.Visible));
            Assert.False(indexer.IsDisposed);

            // The tray menu's first item shows the hidden window again.
            Ui.Run(() => tray.ContextMenuStrip.Items[0].PerformClick());
            Assert.True(Ui.Run(() => indexer.Visible));

            // The exit count is read first, so the wait below sees a new exit rather than an older
            // one.
            int exits = Ui.Exits;
            // The tray menu's second item ends the program and its message loop.
            Ui.Run(() => tray.ContextMenuStrip.Items[1].PerformClick());
            Ui.WaitUntil(() => Ui.Exits > exits, "the message loop ends");
            Assert.False(Ui.Run(() => main.Visible || indexer.Visible || Application.OpenForms.Count > 0));
            Assert.True(trayRemoved, "the tray icon is removed while the program ends");
        }

        [Fact]
        public void Exit_SavesTheQuestionAndThePath_ForTheNextStart()
        {
            // A new Guid makes the text unique, so a value saved by an earlier run cannot pass the
            // check.
            string question = "What is stored? " + Guid.NewGuid();
            var main = StartProgram();
            var indexer = OpenIndexer(main);
            Ui.Run(() => F<TextBox>(indexer, "textBoxFromDragAndDrop").Text = Docs);
            Ui.Run(() => indexer.Close());
            Ui.Run(() => F<TextBox>(main, "askChatGPTTextBox").Text = question);
            // The exit button saves the question and the indexer's path before the program ends.
            Click(main, "btnExit");
            Assert.True(main.IsDisposed || !Ui.Run(() => main.Visible));

            // The next start reads the saved settings back from disk.
            Form1Settings.Default.Reload();
            // Reloaded from disk so the check reads what was saved, not what is still in memory.
            DocIndexerFormSettings.Default.Reload();
            // The hidden indexer window is disposed so the next start opens a new one that reads
            // the saved path.
            Ui.Run(() => indexer.Dispose());
            var next = StartProgram();
            Assert.Equal(question, Ui.Run(() => F<TextBox>(next, "askChatGPTTextBox").Text));
            var nextIndexer = OpenIndexer(next);
            Assert.Equal(Docs, Ui.Run(() => F<TextBox>(nextIndexer, "textBoxFromDragAndDrop").Text));
        }
    }
}
