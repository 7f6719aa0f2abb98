/*
 * What the program's tests share: a UI thread with a running message loop that the tests send
 * their actions to; the OpenAI stand-in (started once, on the port of the program's
 * appsettings.json); a recording explorer.exe put first on PATH; the program's windows made as
 * Program makes them, on a new database; and test documents of each indexed type.
 */
using System.Data;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using ChatGPTInterface;
using DAL_DuckDB;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Lanrara.ai.SemanticSearch;
using OpenMcdf;
using SharedSolutionLibrary;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProgramTests
{
    /// <summary>
    /// One thread runs Application.Run, again after Application.Exit ends it (Mono's
    /// WindowsFormsSynchronizationContext stays bound to the first UI thread); Run sends work to
    /// it and waits for the result.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// The one thread that runs the message loop; it is made again only if it has died, and it
        /// is a background thread so it does not keep the test process alive.
        /// </summary>
        private static Thread _thread;
        /// <summary>
        /// Made on the UI thread, so InvokeRequired and BeginInvoke on it reach that thread from
        /// any other.
        /// </summary>
        private static Control _invoker;

        private static Control Invoker
        {
            get
            {
                // The first call, or any call after the thread has died, starts a new UI thread
                // and blocks until its invoker control exists.
                if (_thread == null || !_thread.IsAlive)
                {
                    var ready = new ManualResetEventSlim();
                    _thread = new Thread(() =>
                    {
                        _invoker = new Control();
                        // Reading Handle creates the window handle on this thread, which binds the
                        // control to it; BeginInvoke needs a handle, so without this line calls
                        // from test threads could not be sent.
                        _ = _invoker.Handle;
                        // Set before Application.Run, but messages posted to the handle wait in
                        // the queue until the loop starts, so callers can send work at once.
                        ready.Set();
                        // Application.Exit ends Run; the loop then counts the exit and starts Run
                        // again on the same thread, so later tests still have a loop to send work
                        // to.
                        while (true)
                        {
                            // Awaits in the windows' handlers resume on this thread through it.
                            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                            Application.Run();
                            Exits++;
                        }
                    }) { IsBackground = true };
                    // Windows Forms controls need a single-threaded apartment thread.
                    _thread.SetApartmentState(ApartmentState.STA);
                    _thread.Start();
                    ready.Wait();
                }
                return _invoker;
            }
        }

        /// <summary>
        /// Runs func on the UI thread and returns its result to the calling thread.
        /// </summary>
        public static T Run<T>(Func<T> func)
        {
            // On the UI thread already, func runs directly; waiting on our own BeginInvoke here
            // would deadlock, because the queued call could not run until this one returned.
            if (!Invoker.InvokeRequired)
                return func();
            var call = Invoker.BeginInvoke(func);
            // Gives the UI thread one minute, so a hung loop makes the test fail instead of
            // blocking it forever.
            if (!call.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60)))
                throw new TimeoutException("The UI thread did not answer within a minute");
            return (T)Invoker.EndInvoke(call);
        }

        /// <summary>
        /// Wraps the action in a func that returns true, so both overloads share one path.
        /// </summary>
        public static void Run(Action action) => Run(() => { action(); return true; });

        /// <summary>
        /// Polls condition on the UI thread every 100 ms and throws a TimeoutException naming what
        /// was awaited once more than seconds have passed; one poll can itself take up to a minute
        /// in Run, so the wait can run longer than seconds.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!Run(condition))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Timed out waiting until " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>How many times Application.Exit ended the message loop.</summary>
        public static volatile int Exits;
    }

    /// <summary>
    /// Starts the OpenAI stand-in (built from stubs/OpenAIStandIn when its build is missing)
    /// unless something already listens on the settings' port, and puts a recording explorer.exe
    /// first on PATH.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Set only when this fixture started the server; it stays null when something already
        /// listened on the port.
        /// </summary>
        private readonly Process _standIn;
        /// <summary>
        /// The file the recording explorer.exe appends its arguments to, one line per call.
        /// </summary>
        public readonly string ExplorerLog;

        public ProgramFixture()
        {
            // Walks up from the test output folder to the folder holding SemanticSearch.sln; the
            // stubs project is found relative to it.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "SemanticSearch.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));

            // The port comes from the program's embeddings URL, so the server answers where the
            // program will call.
            var url = new Uri(SharedClass.EmbeddingsURL);
            if (!IsListening(url.Port))
            {
                string project = Path.Combine(root, "stubs", "OpenAIStandIn");
                string dll = Path.Combine(project, "bin", "Debug", "net10.0", "OpenAIStandIn.dll");
                // A missing build is made first; an existing one is reused as it is, without a
                // rebuild.
                if (!File.Exists(dll))
                    RunToEnd("dotnet", $"build \"{Path.Combine(project, "OpenAIStandIn.csproj")}\"");
                // The server gets the port as its only argument; its output is redirected so the
                // fixture can read it.
                _standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {url.Port}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // Blocks until the server writes its first line of output, so no test calls it
                // before that.
                _standIn.StandardOutput.ReadLine();
            }

            // A new folder per fixture, so the log path holds only this run's calls.
            string explorerDir = Path.Combine(Path.GetTempPath(), "ProgramTests-explorer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(explorerDir);
            ExplorerLog = Path.Combine(explorerDir, "calls.log");
            string explorer = Path.Combine(explorerDir, "explorer.exe");
            // A shell script that appends all of its arguments as one line to the log; it needs
            // /bin/sh, so this setup works only where a Unix shell runs it.
            File.WriteAllText(explorer, "#!/bin/sh\nprintf '%s\\n' \"$*\" >> '" + ExplorerLog + "'\n");
            // Without the execute bit the program could not start the script.
            RunToEnd("chmod", $"+x \"{explorer}\"");
            // Put first on PATH for this process and the processes it starts, so a launch of
            // explorer.exe by name finds the script before any other.
            Environment.SetEnvironmentVariable("PATH", explorerDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        private static bool IsListening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the process without a shell and blocks until it exits; the exit code is not
        /// checked.
        /// </summary>
        private static void RunToEnd(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }

        /// <summary>
        /// Kills only the server this fixture started, and only while it still runs.
        /// </summary>
        public void Dispose()
        {
            if (_standIn != null && !_standIn.HasExited)
                _standIn.Kill();
        }
    }

    /// <summary>
    /// Every test class in the Program collection shares one ProgramFixture; with parallelization
    /// disabled for the assembly, tests run one at a time, sharing the UI thread, PATH and the
    /// database file.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>
    /// Each test starts with no open window, no database file and an empty documents folder.
    /// </summary>
    [Collection("Program")]
    public abstract class ProgramTestBase : IDisposable
    {
        protected readonly ProgramFixture Fixture;
        protected readonly string Docs;

        protected ProgramTestBase(ProgramFixture fixture)
        {
            Fixture = fixture;
            // A window left by the last test would otherwise be found by Application.OpenForms
            // lookups such as OpenIndexer's Single.
            CloseAllWindows();
            // ExplorerCalls then sees only this test's calls; File.Delete does not throw when the
            // file is missing.
            File.Delete(Fixture.ExplorerLog);
            string database = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SharedClass.DataDirectoryAndFileDEV);
            // The database and its .wal file are both removed, so the program creates a new, empty
            // database.
            foreach (string file in new[] { database, database + ".wal" })
                if (File.Exists(file))
                    File.Delete(file);
            // A unique folder per test, deleted with its contents in Dispose.
            Docs = Path.Combine(Path.GetTempPath(), "ProgramTests-docs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Docs);
        }

        public void Dispose()
        {
            CloseAllWindows();
            Directory.Delete(Docs, true);
        }

        private static void CloseAllWindows()
        {
            Ui.Run(() =>
            {
                // ToList copies the list first, because disposing a form removes it from OpenForms
                // while the loop runs.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    form.Dispose();
            });
        }

        // ---- reading and pressing the windows' controls

        protected static T F<T>(object owner, string field)
        {
            // GetField does not return private fields declared on a base type, so each type up the
            // chain is searched in turn.
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (info != null)
                    return (T)info.GetValue(owner);
            }
            // Thrown when no type in the chain declares the field, for example after a control is
            // renamed in the designer.
            throw new MissingFieldException(owner.GetType().Name, field);
        }

        /// <summary>
        /// The status bar text of a window, read on the UI thread.
        /// </summary>
        protected static string Status(Form form) => Ui.Run(() => F<ToolStripStatusLabel>(form, "toolStripStatusLabel1").Text);

        protected static void Click(Form form, string button) => Ui.Run(() => F<Button>(form, button).PerformClick());

        /// <summary>The main window, made and shown as Program.Main does.</summary>
        protected static Form1 StartProgram()
        {
            return Ui.Run(() =>
            {
                // Uses the program's own factory, so the window gets the same services and
                // settings it gets in Program.Main.
                var form = (Form1)Program.CreateMainForm();
                form.Show();
                return form;
            });
        }

        /// <summary>Manage Data on the main window, then the indexer window it opened.</summary>
        protected static DocIndexerForm OpenIndexer(Form1 main)
        {
            Click(main, "btnManageData");
            // Single throws unless exactly one indexer window is open.
            var indexer = Ui.Run(() => Application.OpenForms.OfType<DocIndexerForm>().Single());
            // The grid's DataSource becomes a BindingSource once its data has loaded; the tests
            // wait for that before using it.
            Ui.WaitUntil(() => F<DataGridView>(indexer, "dataGridView1").DataSource is BindingSource, "the grid is loaded");
            return indexer;
        }

        /// <summary>Types the path, sets the two boxes, presses Start Indexing and waits for the run's end.</summary>
        protected static void Index(DocIndexerForm indexer, string path, bool includeSubfolders = false, bool updateAll = false)
        {
            // All four steps run in one UI call, so the run starts with these exact box values.
            Ui.Run(() =>
            {
                F<TextBox>(indexer, "textBoxFromDragAndDrop").Text = path;
                F<CheckBox>(indexer, "checkBoxIncludeSubfolders").Checked = includeSubfolders;
                F<CheckBox>(indexer, "checkBoxUpdateRegardlessOfLastWriteTime").Checked = updateAll;
                F<Button>(indexer, "buttonStartFromDragAndDrop").PerformClick();
            });
            WaitIdle(indexer);
        }

        /// <summary>Waits for the end of a run, and for the grid (reloaded without await) to show every file row.</summary>
        protected static void WaitIdle(DocIndexerForm indexer)
        {
            // A run counts as ended when btnExit reads Exit again and the delete button is
            // enabled; up to two minutes are allowed.
            Ui.WaitUntil(() => F<Button>(indexer, "btnExit").Text == "Exit" && F<Button>(indexer, "buttonDeleteData").Enabled, "the indexer is idle", 120);
            // The file count from the database is the number of rows the grid must reach, since
            // the grid reloads after the run has ended.
            long files = Convert.ToInt64(Query("SELECT count(*) AS n FROM FileInformation").Rows[0]["n"]);
            Ui.WaitUntil(() => F<DataGridView>(indexer, "dataGridView1").Rows.Count == files, "the grid shows every file");
        }

        protected static List<string> GridFileNames(DocIndexerForm indexer)
        {
            // Sorted by name so tests can compare the list without regard to grid order; an empty
            // cell gives null.
            return Ui.Run(() => F<DataGridView>(indexer, "dataGridView1").Rows.Cast<DataGridViewRow>()
                .Select(row => row.Cells["FileName"].Value?.ToString()).OrderBy(n => n).ToList());
        }

        /// <summary>Types the question, picks the detail level, presses Ask and waits for the answer.</summary>
        protected static void Ask(Form1 main, string question, bool lowDetail = false)
        {
            Ui.Run(() =>
            {
                // Question, detail level and the click all go in one UI call.
                F<TextBox>(main, "askChatGPTTextBox").Text = question;
                F<RadioButton>(main, lowDetail ? "lowDetailRadioButton" : "lotsDetailRadioButton").Checked = true;
                F<Button>(main, "askChatGPTButton").PerformClick();
            });
            // The answer has arrived when the Ask button is enabled again and the answer box is
            // not empty.
            Ui.WaitUntil(() => F<Button>(main, "askChatGPTButton").Enabled && F<TextBox>(main, "chatGPTAnswerTextBox").Text != "", "the answer arrives");
        }

        protected static List<KnowledgeRecordBasicContent> Sources(Form1 main)
        {
            // The sources list holds KnowledgeRecordBasicContent items; the cast throws if any
            // item is of another type.
            return Ui.Run(() => F<ListBox>(main, "FoundFiles_ListBox").Items.Cast<KnowledgeRecordBasicContent>().ToList());
        }

        // ---- the database file

        protected static DataTable Query(string sql)
        {
            // Opens its own manager on the program's connection and blocks on the task; a failure
            // wrapped in the result is thrown here.
            var result = new DuckDBDataManager<object>(SharedClass.DefaultConnection).GetDataTableAsync(sql).Result;
            if (result.Exception != null)
                throw result.Exception;
            return result.Result;
        }

        /// <summary>File name to its knowledge record ids, in order.</summary>
        protected static Dictionary<string, string> RecordIdsByFile()
        {
            // Ids are joined with commas per file in ascending order; a re-created record gets a
            // different id, so a changed string shows that a file was indexed again. Files with no
            // records are left out.
            return Query("SELECT fi.FileName, kr.KnowledgeRecordId FROM FileInformation fi JOIN KnowledgeRecords kr ON kr.FileId = fi.FileId ORDER BY kr.KnowledgeRecordId")
                .Rows.Cast<DataRow>()
                .GroupBy(r => r["FileName"].ToString())
                .ToDictionary(g => g.Key, g => string.Join(",", g.Select(r => r["KnowledgeRecordId"].ToString())));
        }

        /// <summary>
        /// An empty array when no call has been logged since the test began.
        /// </summary>
        protected string[] ExplorerCalls() => File.Exists(Fixture.ExplorerLog) ? File.ReadAllLines(Fixture.ExplorerLog) : new string[0];

        // ---- test documents

        public const string LighthouseText =
            "The lighthouse keeper Marta repaints the lighthouse tower every spring. " +
            "The lighthouse lamp uses a Fresnel lens made of brass and glass. " +
            "Ships see the lighthouse beam from twenty miles away. " +
            "The lighthouse stands on a granite rock near the harbour. " +
            "Storms shake the lighthouse windows in winter. " +
            "Visitors climb the lighthouse stairs on Sundays.";
        /// <summary>
        /// Each text is on its own topic, so a question about one should match only that file.
        /// </summary>
        public const string BreadText = "Sourdough bread needs a starter culture of flour and water. Bake the sourdough loaf at 230 degrees for forty minutes.";
        public const string ViolinText = "The violin has four strings tuned in fifths. The violin bow is strung with horsehair and rosin.";
        public const string BeesText = "Honeybees communicate through a waggle dance. The queen bee lays up to two thousand eggs a day.";

        /// <summary>lighthouse.txt, bread.pdf, violin.docx and bees.doc in the folder.</summary>
        protected void WriteFourDocuments(string folder)
        {
            // One file per indexed type: plain text, PDF, Word 2007 and Word 97-2003.
            File.WriteAllText(Path.Combine(folder, "lighthouse.txt"), LighthouseText);
            WritePdf(Path.Combine(folder, "bread.pdf"), BreadText);
            WriteDocx(Path.Combine(folder, "violin.docx"), ViolinText);
            WriteDoc(Path.Combine(folder, "bees.doc"), BeesText);
        }

        protected static void WritePdf(string path, string text)
        {
            // One A4 page with the whole text on one line in 10-point Helvetica, placed at (25,
            // 700).
            var builder = new PdfDocumentBuilder();
            PdfPageBuilder page = builder.AddPage(PageSize.A4);
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            page.AddText(text, 10, new PdfPoint(25, 700), font);
            File.WriteAllBytes(path, builder.Build());
        }

        protected static void WriteDocx(string path, string text)
        {
            using (var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                // A body with one paragraph of one run that holds all the text.
                document.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text(text)))));
            }
        }

        /// <summary>
        /// A Word 97-2003 file holding the least the format asks for: a FIB whose fcClx/lcbClx
        /// point at a one-piece table (in 1Table) of 8-bit text in the WordDocument stream.
        /// </summary>
        protected static void WriteDoc(string path, string text)
        {
            // The text ends with a carriage return, which counts in ccpText and the piece length;
            // the bytes are 8-bit ASCII.
            byte[] chars = System.Text.Encoding.ASCII.GetBytes(text + "\r");
            const int textOffset = 1024;
            // The text starts 1024 bytes into the WordDocument stream, after the header fields set
            // below.
            var wordDocument = new byte[textOffset + chars.Length];
            BitConverter.GetBytes((ushort)0xA5EC).CopyTo(wordDocument, 0);
            BitConverter.GetBytes((ushort)0x0200).CopyTo(wordDocument, 0x0A);     // table stream 1Table
            BitConverter.GetBytes((ushort)14).CopyTo(wordDocument, 32);            // csw
            BitConverter.GetBytes((ushort)22).CopyTo(wordDocument, 62);            // cslw
            BitConverter.GetBytes(chars.Length).CopyTo(wordDocument, 64 + 12);     // ccpText
            BitConverter.GetBytes((ushort)93).CopyTo(wordDocument, 152);           // cbRgFcLcb
            // 154 + 33 * 8 = 418 is where fcClx goes, with lcbClx at 422; fcClx 0 puts the table
            // at the start of 1Table.
            BitConverter.GetBytes(0).CopyTo(wordDocument, 154 + 33 * 8);           // fcClx
            // 21 is the length of the table built below: 1 + 4 + 4 + 4 + 2 + 4 + 2 bytes.
            BitConverter.GetBytes(21).CopyTo(wordDocument, 154 + 33 * 8 + 4);      // lcbClx
            chars.CopyTo(wordDocument, textOffset);

            // The table's first byte, then an int of 16, the count of the bytes that follow it: 4
            // + 4 + 2 + 4 + 2.
            var table = new List<byte> { 0x02 };
            table.AddRange(BitConverter.GetBytes(16));
            // The piece's character positions: 0, then the text length.
            table.AddRange(BitConverter.GetBytes(0));
            table.AddRange(BitConverter.GetBytes(chars.Length));
            table.AddRange(new byte[2]);
            // The piece's file position, 1024 * 2 = 2048, with the 0x40000000 bit set as written.
            table.AddRange(BitConverter.GetBytes((uint)(textOffset * 2) | 0x40000000u));
            table.AddRange(new byte[2]);

            // Writes both streams into a compound file at the path.
            using (var root = RootStorage.Create(path))
            {
                using (var stream = root.CreateStream("WordDocument"))
                    stream.Write(wordDocument, 0, wordDocument.Length);
                using (var stream = root.CreateStream("1Table"))
                    stream.Write(table.ToArray(), 0, table.Count);
            }
        }
    }
}
