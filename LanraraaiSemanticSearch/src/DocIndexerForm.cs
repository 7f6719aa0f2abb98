/*
 * Indexes Word, PDF and text files into a DuckDB database and shows what is stored. The Start
 * button reads a path from the path box, which is typed, picked with a folder dialog or dropped. A
 * folder is walked, optionally with its subfolders, while a single file is handled directly. For
 * each file, InsertFileIntoDatabaseAsync extracts the text and looks up the file's fileinformation
 * row. It then skips the file, re-indexes it or inserts it, passes the text to the
 * knowledge-record manager for embeddings, and marks the row OK. After a run the grid and the
 * count labels are reloaded from database views. btnExit's text holds the run state: "Exit" means
 * idle and "Cancel" means a run is active; ResetInterfaceOnUIThread puts "Exit" back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using ChatGPTInterface;

using DAL_DuckDB;

using Lanrara.ai.SemanticSearch.Properties;

using Microsoft.Extensions.Configuration;

using PdfSharp.Pdf.Content.Objects;

using Serilog;

using SharedLibraryCS;

using SharedSolutionLibrary;

using Toxy;

using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;


namespace Lanrara.ai.SemanticSearch
{
    public partial class DocIndexerForm : Form
    {
        /// <summary>
        /// Receives the extracted text with a fileId; it is the only place embeddings are created
        /// from here.
        /// </summary>
        private readonly IKnowledgeRecordManager _knowledgeRecordManager;
        /// <summary>
        /// Tray icon built in the constructor; its menu offers Open and Exit, and it stays
        /// reachable while the form is hidden by OnFormClosing.
        /// </summary>
        private NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenuStrip;
        /// <summary>
        /// Built by dataGridView1_Initialize_ContextMenu in the constructor, then attached to the
        /// grid in DocIndexer_Load, so it must exist before Load runs.
        /// </summary>
        private ContextMenuStrip dataGridView1ContextMenuStrip;

        private string searchTerm;
        private int selectedId;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Connection string used to build _duckDBDataManager and passed on when the tray menu
        /// recreates a disposed form.
        /// </summary>
        private readonly string _defaultConnection;
        private BackgroundWorker fileIndexerWorker;
        private object indexedFilesLock = new object();
        private List<string> indexedFiles;
        private Toxy.ParserContext _parserContext;

        /// <summary>
        /// A new source is created for each run started from the Start button. Its token is checked
        /// only between files and between folders, so a file already being processed always
        /// finishes before cancellation takes effect.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Shared status updater instance whose StatusUpdated event is routed to
        /// UpdateStatusOnForm; other forms may raise it too, so the handler filters by source form.
        /// </summary>
        private ChatGPT.ChatGPTStatusUpdater chatGPTStatusUpdater = ChatGPT.ChatGPTStatusUpdater.Instance;

        /// <summary>
        /// Fraction of overlap, parsed from settings with the invariant culture so "0.1" reads as
        /// 0.1 on any locale. The knowledge-record manager receives it, and the PDF branch also
        /// uses it to carry the tail of the previous page into the next.
        /// </summary>
        private readonly double _embeddingsOverlapPercentage;
        /// <summary>
        /// Token limit handed unchanged to the knowledge-record manager with each text.
        /// </summary>
        private readonly int _embeddingsMaxTokenLength;

        private readonly IChatGPT _chatGPT;

        /// <summary>
        /// Every SQL statement in this form goes through this manager. Its results carry either an
        /// Exception or a Result, and the callers check Exception instead of catching.
        /// </summary>
        private readonly DuckDBDataManager<object> _duckDBDataManager;

        /// <summary>
        /// Filled by GetAllIndexedFiles with the table it binds to the grid.
        /// </summary>
        private DataTable indexedFilesDT;
        /// <summary>
        /// Read by IndexedFilesListBox_DrawItem, which guards its index against this list's count.
        /// </summary>
        private BindingList<DataRowView> indexedFilesFiltered;

        /// <summary>
        /// Finds the row for one file by directory and bare file name. The LEFT JOIN keeps a file
        /// that has no knowledge records, giving it a count of 0. GROUP BY folds the joined rows
        /// into one row per file, and LIMIT 1 caps the result. $FilePath and $FileName are bound by
        /// the key names of the KeyValuePairs the callers pass.
        /// </summary>
        string fn_fileInformationExists = @"
        SELECT 
            fi.fileid, 
            fi.NrTries, 
            fi.LastWriteTimeUtc, 
            fi.indexingstatus,
            COUNT(kr.KnowledgeRecordId) AS KnowledgeRecordCount
        FROM fileinformation AS fi
        LEFT JOIN KnowledgeRecords AS kr ON kr.fileid = fi.fileid
        WHERE fi.FilePath = $FilePath 
          AND fi.FileName = $FileName
        GROUP BY fi.fileid, fi.NrTries, fi.LastWriteTimeUtc, fi.indexingstatus
        LIMIT 1;
        ";

        /// <summary>
        /// Inserts a file row with status "up". If a row with the same FilePath and FileName
        /// already exists, ON CONFLICT updates that row instead, and RETURNING yields its FileId in
        /// both cases. NrTries is not among the columns written here.
        /// </summary>
        string fn_FileInformationInsert = @"
        INSERT INTO fileinformation (FilePath, FileName, LastWriteTimeUtc, Author, Title, Note, IndexingStatus)
        VALUES ($FilePath, $FileName, $LastWriteTimeUtc, $Author, $Title, $Note, $IndexingStatus)
        ON CONFLICT (FilePath, FileName)
        DO UPDATE SET
            LastWriteTimeUtc = excluded.LastWriteTimeUtc,
            Author = excluded.Author,
            Title = excluded.Title,
            Note = excluded.Note,
            IndexingStatus = excluded.IndexingStatus
        RETURNING FileId;
        ";

        /// <summary>
        /// Rewrites a known file's row when the file changed or its last indexing did not finish
        /// with OK. Callers pass NULL for Author, Title and Note, the already-incremented NrTries,
        /// and status "up".
        /// </summary>
        string fn_FileInformationUpdate = @"
        UPDATE FileInformation
        SET LastWriteTimeUtc = $LastWriteTimeUtc,
            Author = $Author,
            Title = $Title,
            Note = $Note,
            NrTries = $NrTries,
            IndexingStatus = $IndexingStatus
        WHERE FileId = $fileId;
        ";

        /// <summary>
        /// Removes every knowledge record of one file so that re-indexing replaces its chunks
        /// instead of adding a second set.
        /// </summary>
        string fn_KnowledgeRecordsDelete = @"
        DELETE FROM KnowledgeRecords
        WHERE FileId = $fileId;
        ";


        /// <summary>
        /// _defaultConnection is assigned twice, and the parameter value, assigned last, is the one
        /// the data manager and a recreated form receive. InitializeComponent must run before the
        /// gradients, drag handlers and grid events touch designer controls.
        /// </summary>
        public DocIndexerForm(IKnowledgeRecordManager knowledgeRecordManager, IChatGPT chatGPT, string defaultConnection)
        {
            _knowledgeRecordManager = knowledgeRecordManager;

            _defaultConnection = SharedClass.DefaultConnection;

            _chatGPT = chatGPT;
            _chatGPT.InitializeForm(this);

            _defaultConnection = defaultConnection;

            InitializeComponent();

            // Paints gradient backgrounds on the form, the drop area and the Start button.
            ClsGradients.PaintControl(this, Color.CornflowerBlue, Color.White);
            ClsGradients.PaintControl(groupBoxDragAndDropArea, Color.LightGreen, Color.AliceBlue);
            ClsGradients.PaintControl(buttonStartFromDragAndDrop, Color.FromArgb(185, 206, 247), Color.White);

            // Enable drag-and-drop on groupBoxDragAndDropArea
            groupBoxDragAndDropArea.AllowDrop = true;
            // Only the group box accepts drops; the handlers copy the dropped path into the path
            // box, and indexing starts only when Start is pressed.
            groupBoxDragAndDropArea.DragEnter += GroupBoxDragAndDropArea_DragEnter;
            groupBoxDragAndDropArea.DragDrop += GroupBoxDragAndDropArea_DragDrop;

            indexedFiles = new List<string>();
            // This handler saves the path box. It still runs when OnFormClosing cancels a user
            // close, because the override calls the base method, which raises FormClosing.
            this.FormClosing += DocIndexer_FormClosing;

            dataGridView1.MouseDoubleClick += dataGridView1_MouseDoubleClick;
            // Right-click handling selects the row under the pointer before the context menu
            // opens; whole rows are selected, since Mono then selects the clicked cell alone.
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.MouseDown += dataGridView1_MouseDown;

            // Must run before DocIndexer_Load assigns dataGridView1ContextMenuStrip to the grid.
            dataGridView1_Initialize_ContextMenu();


            // Create NotifyIcon and ContextMenuStrip
            notifyIcon = new NotifyIcon();
            // Icon and tooltip shown in the notification area.
            notifyIcon.Icon = Resources.Spirograph16x16;
            notifyIcon.Text = "Lanrara.ai.DocIndexer";
            notifyIcon.Visible = true;
            // Removed from the tray while the program ends, before the display connection closes.
            Application.ApplicationExit += (s, e) => notifyIcon.Dispose();

            contextMenuStrip = new ContextMenuStrip();
            // Open restores or recreates the form; Exit ends the application.
            contextMenuStrip.Items.Add("Open", null, DocIndexerForm_OpenMenuItem_Click);
            contextMenuStrip.Items.Add("Exit", null, DocIndexerForm_ExitMenuItem_Click);

            this.Resize += DocIndexerForm_Resize;
            notifyIcon.ContextMenuStrip = contextMenuStrip;

            // Subscribe to the StatusUpdated event
            chatGPTStatusUpdater.StatusUpdated += UpdateStatusOnForm;

            // A non-numeric setting makes double.Parse throw here, so the form is never
            // constructed. int.Parse on the next line uses the current culture.
            _embeddingsOverlapPercentage =
                double.Parse(SharedClass.EmbeddingsOverlapPercentage, CultureInfo.InvariantCulture);
            _embeddingsMaxTokenLength = int.Parse(SharedClass.EmbeddingsMaxTokenLength);

            // Built only after _defaultConnection holds its final value.
            _duckDBDataManager = new DuckDBDataManager<object>(_defaultConnection);


            // ADD FILTER TEXT BOX
            var txtBox = new TextBox();
            // Docked to the top of the form's own control collection; grid filtering is wired to
            // filterFilesTextBox inside GetAllIndexedFilesOnUIThread instead.
            txtBox.Dock = DockStyle.Top;
            txtBox.TextChanged += FilterTextBox_TextChanged;
            this.Controls.Add(txtBox);


            // Clicking the path box opens a folder picker; single files reach the box only by
            // dropping or typing.
            this.textBoxFromDragAndDrop.Click += textBoxFromDragAndDrop_Click;
        }

        /// <summary>
        /// Only an OK result overwrites the path box; cancelling the dialog keeps the previous
        /// path. The dialog starts at the computer root and lets the user create a folder.
        /// </summary>
        private void textBoxFromDragAndDrop_Click(object sender, EventArgs e)
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.Description = "Select a folder";
                folderBrowserDialog.ShowNewFolderButton = true;
                folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;

                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    textBoxFromDragAndDrop.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Restores the last path and attaches the grid menu. It starts the count query without
        /// awaiting it, reloads the grid and enables the controls. GetAllIndexedFilesOnUIThread is
        /// called here without await, so it runs up to its first await on the UI thread and
        /// finishes later.
        /// </summary>
        private void DocIndexer_Load(object sender, EventArgs e)
        {
            this.filterFilesTextBox.Focus();

            textBoxFromDragAndDrop.Text = DocIndexerFormSettings.Default.textBoxFromDragAndDrop;

            dataGridView1.ContextMenuStrip = dataGridView1ContextMenuStrip;

            _ = CountExistingData();
            GetAllIndexedFilesOnUIThread();
            EnableInterfaceOnUIThread();

        }

        /// <summary>
        /// Persists the path box for the next start. A failed save only writes a line to the
        /// console and never blocks closing.
        /// </summary>
        private void DocIndexer_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Save settings before closing
                DocIndexerFormSettings.Default.textBoxFromDragAndDrop = textBoxFromDragAndDrop.Text;
                DocIndexerFormSettings.Default.Save();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts only file-system drops, showing the copy cursor; anything else, such as dragged
        /// text, is refused.
        /// </summary>
        private void GroupBoxDragAndDropArea_DragEnter(object sender, DragEventArgs e)
        {
            // Check if the data being dragged is a file
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Set the drag effect to copy
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                // Reject the drag operation if it's not a file
                e.Effect = DragDropEffects.None;
            }
        }
        /// <summary>
        /// Each dropped path overwrites the previous one, so only the last survives. For example,
        /// dropping a.pdf and b.docx together leaves b.docx in the box, and only that file is
        /// indexed.
        /// </summary>
        private void GroupBoxDragAndDropArea_DragDrop(object sender, DragEventArgs e)
        {
            // Get the dropped file paths
            string[] filePaths = e.Data.GetData(DataFormats.FileDrop) as string[];

            // Check if any files were dropped
            if (filePaths != null && filePaths.Length > 0)
            {
                // Process the dropped files
                foreach (var filePath in filePaths)
                {
                    textBoxFromDragAndDrop.Text = filePath;
                }
            }
        }

        /// <summary>
        /// The updater is shared, so messages meant for other forms are ignored. When called from a
        /// worker thread, it re-invokes itself through the status strip's owner, which blocks until
        /// the label is set on the UI thread.
        /// </summary>
        private void UpdateStatusOnForm(string statusMessage, Control sourceForm)
        {
            // Check if the update is for the current form
            if (sourceForm == this)
            {
                // Update the status on the form using Invoke for thread safety
                if (this.toolStripStatusLabel1.Owner.InvokeRequired)
                {
                    this.toolStripStatusLabel1.Owner.Invoke(new Action<string, Control>(UpdateStatusOnForm), statusMessage, sourceForm);
                }
                else
                {
                    this.toolStripStatusLabel1.Text = statusMessage;
                }
            }
        }

        /// <summary>
        /// One button serves both purposes, chosen by btnExit's text. "Exit" starts a run, and any
        /// other text cancels the active one. After the run it reloads the grid, awaits the counts,
        /// then enables the controls and resets the status. ResetInterfaceOnUIThread must come last
        /// because it writes "Exit" back and so re-arms the start branch.
        /// </summary>
        private async void buttonStartFromDragAndDrop_Click(object sender, EventArgs e)
        {
            Serilog.Log.Information("DocIndexer Start Indexing");

            if (this.btnExit.Text == "Exit")
            {
                DisableInterface();

                // DisableInterface disables every top-level Button, including btnExit, so it is
                // re-enabled here to act as the cancel button during the run.
                this.btnExit.Enabled = true;
                this.btnExit.Text = "Cancel";

                // Initialize cancellation token source
                cancellationTokenSource = new CancellationTokenSource();

                // The path box may hold a folder or a single file; both checks below read the file
                // system at press time.
                string baseFolderPath = textBoxFromDragAndDrop.Text;
                var includeSubfolders = checkBoxIncludeSubfolders.Checked;
                var updateRegardlessOfLastWriteTime = checkBoxUpdateRegardlessOfLastWriteTime.Checked;

                // Check if the selected path is a directory or a file
                if (Directory.Exists(baseFolderPath))
                {
                    // Index folder asynchronously
                    await IndexFolderAsync(baseFolderPath, includeSubfolders, updateRegardlessOfLastWriteTime, cancellationTokenSource.Token);
                }
                else if (File.Exists(baseFolderPath))
                {
                    // Index single file asynchronously                    
                    await InsertFileIntoDatabaseAsync(baseFolderPath, updateRegardlessOfLastWriteTime);
                }

                GetAllIndexedFilesOnUIThread();
                await CountExistingData();
                EnableInterfaceOnUIThread();
                ResetInterfaceOnUIThread();

                // Reached for an empty box or a path that no longer exists; set after the reset so
                // the error stays on screen.
                if (!Directory.Exists(baseFolderPath) && !File.Exists(baseFolderPath))
                    UpdateStatusOnForm("Error! The specified base directory does not exist.", this);
            }
            else
            {
                // While a run is active, pressing the button cancels it.
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                }
            }
        }

        /// <summary>
        /// Starts one Task.Run per matching file in the folder and awaits them all together, so the
        /// files of a folder are processed concurrently. Subfolders are then handled in parallel
        /// through IndexFolderAsync. A cancellation or any other exception surfaces from
        /// Task.WhenAll into the catch, which logs it.
        /// </summary>
        private async Task IndexFolderAsyncOLD2(string folderPath, bool includeSubfolders, bool updateRegardlessOfLastWriteTime, CancellationToken cancellationToken)
        {
            try
            {
                string[] allowedExtensions = { ".txt", ".pdf", ".doc", ".docx" }; // Add more if needed
                await Task.WhenAll(Directory.GetFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(file => allowedExtensions.Any(ext => file.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    .ToArray()
                    .Select(file => Task.Run(async () =>
                    {
                        // Break out if cancellation is requested
                        cancellationToken.ThrowIfCancellationRequested();

                        // Index file content
                        await InsertFileIntoDatabaseAsync(file, updateRegardlessOfLastWriteTime);
                    })));

                await Task.Run(() => GetAllIndexedFilesOnUIThread());

                if (includeSubfolders)
                {
                    await Task.WhenAll(Directory.GetDirectories(folderPath)
                        .Select(subdirectory => Task.Run(async () =>
                        {
                            // Check if the operation has been canceled
                            cancellationToken.ThrowIfCancellationRequested();

                            // Index subdirectory recursively
                            await IndexFolderAsync(subdirectory, includeSubfolders, updateRegardlessOfLastWriteTime, cancellationToken);
                        })));
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in IndexFolderAsync");
            }
        }
        /// <summary>
        /// Walks a folder depth-first and one file at a time. First come the folder's own files
        /// with a supported extension, then each subfolder recursively when includeSubfolders is
        /// set. InsertFileIntoDatabaseAsync catches its own errors, so one bad file never stops the
        /// loop. On cancellation, ThrowIfCancellationRequested throws into this level's catch,
        /// which logs it and returns. The parent then checks the token again before its next
        /// subfolder and throws too, so the whole walk unwinds level by level.
        /// </summary>
        private async Task IndexFolderAsync(
            string folderPath,
            bool includeSubfolders,
            bool updateRegardlessOfLastWriteTime,
            CancellationToken cancellationToken)
        {
            try
            {

                // The extension test uses EndsWith without regard to case, so REPORT.PDF matches
                // while notes.rtf is dropped before any work is done.
                string[] allowedExtensions = { ".txt", ".pdf", ".doc", ".docx" }; // Add more if needed
                string[] files = Directory.GetFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(file => allowedExtensions.Any(ext => file.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();

                foreach (var file in files)
                {
                    // Checked before each file, so a file in progress is never interrupted.
                    cancellationToken.ThrowIfCancellationRequested();
                    await InsertFileIntoDatabaseAsync(file, updateRegardlessOfLastWriteTime);
                }

                if (includeSubfolders)
                {
                    // An unreadable folder makes GetFiles or GetDirectories throw into the catch.
                    // That folder and its subtree are skipped, while sibling folders in the
                    // caller's loop still run.
                    string[] subdirectories = Directory.GetDirectories(folderPath);

                    foreach (var subdirectory in subdirectories)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await IndexFolderAsync(subdirectory, includeSubfolders, updateRegardlessOfLastWriteTime, cancellationToken);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in IndexFolderAsync");
            }
        }

        private async Task InvokeAsync(Action action)
        {
            await Task.Run(() => Invoke(action));
        }

        /// <summary>
        /// Indexes one file on a pool thread. It extracts the text by extension, then decides on
        /// the fileinformation row. With no row, it inserts one. With a row whose timestamp changed
        /// or whose status is not OK, it updates the row and deletes the old records. With an
        /// unchanged OK row that has records and no forced update, it skips. Otherwise it deletes
        /// the records and re-embeds. Embeddings are then added, and the row is marked OK only
        /// after they succeed. A row left "up" is retried on the next run, with NrTries increased
        /// by one.
        /// </summary>
        private async Task InsertFileIntoDatabaseAsync(string filePathAndName, bool updateRegardlessOfLastWriteTime)
        {
            try
            {
                // Read before any extraction. A missing file throws here and lands in the outer
                // catch, so nothing is written.
                DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(filePathAndName);
                string fileExtension = Path.GetExtension(filePathAndName);
                // fileId is 0 while no row is known, a positive id once found or inserted, and -1
                // when the file is skipped. Only a positive value leads to embeddings.
                int fileId = 0;
                int nrTries = 0;
                int knowledgeRecordCount = 0;
                string indexingStatus_fromDB;


                // Every rewritten or inserted row carries "up" until the embeddings succeed and
                // the separate update sets OK.
                string newIndexingStatus = "up";

                // Shows the file name in the status bar before the long work begins.
                UpdateStatusOnForm("Indexing " + filePathAndName, this);

                // Moves parsing and database calls off the UI thread. The Invoke calls inside
                // block this worker until the form has repainted.
                await Task.Run(async () =>
                {
                    // Lower-casing lets DOCX, Pdf and TXT take the same branches as their
                    // lower-case forms.
                    switch (fileExtension.ToLower())
                    {
                        case ".doc":
                        case ".docx":
                            Invoke(new Action(() => { this.Refresh(); }));

                            // Only IOException is retried: up to three attempts, one second apart.
                            // A file locked for about 1.5 s succeeds on the third attempt, while
                            // one locked for 2.5 s fails all three and is logged as failed. Any
                            // other exception ends the loop at once. The retry wraps the whole
                            // body, including the database steps.
                            const int maxRetries = 3;
                            int retryCount = 0;
                            while (retryCount < maxRetries)
                            {
                                try
                                {
                                    var wordTextExtractor = new WordDocumentTextExtractor();
                                    wordTextExtractor.ExtractText(filePathAndName);
                                    string text = wordTextExtractor.GetWholeDocumentText();

                                    // Empty or null text skips the database completely, so such a
                                    // file gets no fileinformation row and shows neither in the
                                    // grid nor in the counts.
                                    if (!string.IsNullOrEmpty(text))
                                    {
                                        // The lookup key is the directory plus the bare name, the
                                        // same pair the insert writes, so a file moved to another
                                        // folder is treated as a new file.
                                        var FileInformations = await this._duckDBDataManager.GetDataTable_FN_KeyValuePairAsync(
                                            fn_fileInformationExists,
                                            new KeyValuePair<string, object>("FilePath", Path.GetDirectoryName(filePathAndName)),
                                            new KeyValuePair<string, object>("FileName", Path.GetFileName(filePathAndName)));

                                        // A failed lookup leaves fileId at 0, so nothing is
                                        // inserted or embedded for this file.
                                        if (FileInformations.Exception != null)
                                        {
                                            Serilog.Log.Error(FileInformations.Exception, "-");
                                        }
                                        else
                                        {
                                            DataTable FileInformationsDataTable = FileInformations.Result;

                                            if (FileInformationsDataTable.Rows.Count > 0)
                                            {
                                                // Values are read through their text form and
                                                // parsed, so these columns must hold integer text.
                                                nrTries = int.Parse(FileInformationsDataTable.Rows[0]["NrTries"].ToString());
                                                knowledgeRecordCount = int.Parse(FileInformationsDataTable.Rows[0]["KnowledgeRecordCount"].ToString());
                                                indexingStatus_fromDB = FileInformationsDataTable.Rows[0]["indexingstatus"].ToString();
                                                fileId = int.Parse(FileInformationsDataTable.Rows[0]["fileid"].ToString());

                                                DateTime lastWriteUtc_fromDB = Convert.ToDateTime(FileInformationsDataTable.Rows[0]["LastWriteTimeUtc"]);

                                                // Any status other than OK counts as one more try.
                                                // For example, a row left at "up" with NrTries 2 is
                                                // written back with 3.
                                                if (indexingStatus_fromDB != "OK")
                                                {
                                                    nrTries = nrTries + 1;
                                                }

                                                // Both timestamps are compared as text to the
                                                // millisecond, so differences below one millisecond
                                                // are ignored. For example, 10:15:30.1234567 and
                                                // 10:15:30.123 count as equal. A status other than
                                                // OK forces this branch even when the time matches.
                                                if (lastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff") != lastWriteUtc_fromDB.ToString("yyyy-MM-dd HH:mm:ss.fff")
                                                || indexingStatus_fromDB != "OK")
                                                {
                                                    // update the LastWriteTimeUtc for specified fileId
                                                    newIndexingStatus = "up";

                                                    // Writes the new timestamp and resets the status to
                                                    // "up" before the old records are deleted. If
                                                    // embedding later fails, the row still says "up" and
                                                    // the next run takes this branch again.
                                                    var result_updateFileInformation = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_FileInformationUpdate,
                                                    new KeyValuePair<string, object>("LastWriteTimeUtc", lastWriteTimeUtc),
                                                    new KeyValuePair<string, object>("Author", DBNull.Value),
                                                    new KeyValuePair<string, object>("Title", DBNull.Value),
                                                    new KeyValuePair<string, object>("Note", DBNull.Value),
                                                    new KeyValuePair<string, object>("NrTries", nrTries),
                                                    new KeyValuePair<string, object>("IndexingStatus", newIndexingStatus),
                                                    new KeyValuePair<string, object>("FileId", fileId)
                                                    );

                                                    if (result_updateFileInformation.Exception != null)
                                                    {
                                                        Serilog.Log.Error(result_updateFileInformation.Exception, "-");
                                                    }

                                                    // Clears the previous chunks so that the new
                                                    // embeddings replace them.
                                                    var result_delete_KnowledgeRecordsByFileId = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_KnowledgeRecordsDelete, new KeyValuePair<string, object>("FileId", fileId));
                                                    if (result_delete_KnowledgeRecordsByFileId.Exception != null)
                                                    {
                                                        Serilog.Log.Error(result_delete_KnowledgeRecordsByFileId.Exception, "-");
                                                    }
                                                }
                                                else
                                                {
                                                    // Skipping needs all three: existing records, an
                                                    // identical timestamp and no forced update. The row
                                                    // is OK here, since the branch above handles every
                                                    // other status.
                                                    if (knowledgeRecordCount > 0
                                                        && lastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff") == lastWriteUtc_fromDB.ToString("yyyy-MM-dd HH:mm:ss.fff")
                                                        && !updateRegardlessOfLastWriteTime)
                                                    {
                                                        // The row stays as it is; only the embedding step
                                                        // below is bypassed.
                                                        fileId = -1; // SKIP ADDING EMBEDDINGS
                                                    }
                                                    else
                                                    {
                                                        // The row is OK with the same timestamp but either
                                                        // has no records or the update is forced, so the
                                                        // records are cleared and rebuilt.
                                                        var result_delete_KnowledgeRecordsByFileId = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_KnowledgeRecordsDelete, new KeyValuePair<string, object>("FileId", fileId));
                                                        if (result_delete_KnowledgeRecordsByFileId.Exception != null)
                                                        {
                                                            Serilog.Log.Error(result_delete_KnowledgeRecordsByFileId.Exception, "-");
                                                        }
                                                    }
                                                }


                                            }
                                            else // If FileId does not exist, insert a new row
                                            {
                                                // No row was found, so one is created with status
                                                // "up". RETURNING gives the FileId used for the
                                                // embeddings.
                                                var result_FileInformation = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_FileInformationInsert,
                                                    new KeyValuePair<string, object>("FilePath", Path.GetDirectoryName(filePathAndName)),
                                                    new KeyValuePair<string, object>("FileName", Path.GetFileName(filePathAndName)),
                                                    new KeyValuePair<string, object>("LastWriteTimeUtc", lastWriteTimeUtc),
                                                    new KeyValuePair<string, object>("Author", DBNull.Value),
                                                    new KeyValuePair<string, object>("Title", DBNull.Value),
                                                    new KeyValuePair<string, object>("Note", DBNull.Value),
                                                    new KeyValuePair<string, object>("IndexingStatus", "up")
                                                );

                                                // If the insert fails, fileId stays 0 and no
                                                // embeddings are attempted.
                                                if (result_FileInformation.Exception != null)
                                                {
                                                    Serilog.Log.Error(result_FileInformation.Exception, "-");
                                                }
                                                else
                                                {
                                                    fileId = result_FileInformation.Result;
                                                }
                                            }
                                        }

                                        // True for inserted and updated rows; false for the skip
                                        // marker -1 and for 0 after a failed lookup or insert.
                                        if (fileId > 0)
                                        {
                                            // ---------- ADD EMBEDDINGS
                                            var embeddings = await _knowledgeRecordManager.AddRecordAndEmbeddingOnly(fileId,
                                                                text,
                                                                _embeddingsOverlapPercentage,
                                                                _embeddingsMaxTokenLength);
                                            if (embeddings.Exception != null)
                                            {
                                                Serilog.Log.Error(embeddings.Exception, "-");
                                                // Leaves the worker lambda. The status stays "up",
                                                // so the file is retried on the next run.
                                                return;
                                            }
                                            else
                                            {
                                                // Marks the file finished only after its embeddings
                                                // were stored.
                                                string updateIndexingStatus = "UPDATE FileInformation SET IndexingStatus = 'OK' WHERE FileId = @fileId";

                                                var updateFileIndexingStatusResult = await this._duckDBDataManager.ExecuteNonQueryAsync(updateIndexingStatus,
                                                    new KeyValuePair<string, object>("FileId", fileId));

                                                if (updateFileIndexingStatusResult.Exception != null)
                                                {
                                                    Serilog.Log.Error(updateFileIndexingStatusResult.Exception, "-");
                                                }
                                            }
                                        }
                                        // A completed pass leaves the retry loop, whether the file
                                        // was embedded or skipped.
                                        break;
                                    }
                                    else
                                    {
                                        Serilog.Log.Information("Body is null for: " + filePathAndName);
                                        break;
                                    }
                                }
                                catch (IOException ex)
                                {
                                    // Covers files that are locked or briefly unreadable; the
                                    // thread sleeps before the next attempt.
                                    Serilog.Log.Error(ex, "Error accessing file: " + filePathAndName);
                                    System.Threading.Thread.Sleep(1000); // Wait for 1 second before retrying
                                    retryCount = retryCount + 1; // Increment retry count
                                }
                                catch (Exception ex)
                                {
                                    Serilog.Log.Error(ex, "Error opening file: " + filePathAndName);
                                    break;
                                }
                            }
                            // Reached only when all three attempts ended with an IOException.
                            if (retryCount == maxRetries)
                            {
                                Serilog.Log.Information($"Failed to access the file after {maxRetries} retries: " + filePathAndName);
                            }
                            break;

                        // PDF files get no retry loop. An exception from opening or parsing goes
                        // straight to the outer catch.
                        case ".pdf":
                            Invoke(new Action(() => { this.Refresh(); }));

                            using (var pdfDoc = UglyToad.PdfPig.PdfDocument.Open(filePathAndName))
                            {
                                if (pdfDoc != null)
                                {
                                    // CHECK IF FileInformation EXISTS
                                    // NEEDED TO CHECK IF fileId IS INSIDE FileInformationsDataTable
                                    var FileInformations = await this._duckDBDataManager.GetDataTable_FN_KeyValuePairAsync(
                                        fn_fileInformationExists,
                                        new KeyValuePair<string, object>("FilePath", Path.GetDirectoryName(filePathAndName)),
                                        new KeyValuePair<string, object>("FileName", Path.GetFileName(filePathAndName)));

                                    if (FileInformations.Exception != null)
                                    {
                                        Serilog.Log.Error(FileInformations.Exception, "-");
                                    }
                                    else
                                    {
                                        DataTable FileInformationsDataTable = FileInformations.Result;

                                        if (FileInformationsDataTable.Rows.Count > 0)
                                        {
                                            nrTries = int.Parse(FileInformationsDataTable.Rows[0]["NrTries"].ToString());
                                            knowledgeRecordCount = int.Parse(FileInformationsDataTable.Rows[0]["KnowledgeRecordCount"].ToString());
                                            indexingStatus_fromDB = FileInformationsDataTable.Rows[0]["indexingstatus"].ToString();
                                            fileId = int.Parse(FileInformationsDataTable.Rows[0]["fileid"].ToString());

                                            DateTime lastWriteUtc_fromDB = Convert.ToDateTime(FileInformationsDataTable.Rows[0]["LastWriteTimeUtc"]);

                                            // As in the Word branch, an unfinished previous
                                            // attempt increases NrTries by one.
                                            if (indexingStatus_fromDB != "OK")
                                            {
                                                nrTries = nrTries + 1;
                                            }

                                            if (lastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff") != lastWriteUtc_fromDB.ToString("yyyy-MM-dd HH:mm:ss.fff")
                                            || indexingStatus_fromDB != "OK")
                                            {
                                                // UPDATE Date Modified for specified fileId
                                                newIndexingStatus = "up";

                                                var result_updateFileInformation = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_FileInformationUpdate,
                                                new KeyValuePair<string, object>("LastWriteTimeUtc", lastWriteTimeUtc),
                                                new KeyValuePair<string, object>("Author", DBNull.Value),
                                                new KeyValuePair<string, object>("Title", DBNull.Value),
                                                new KeyValuePair<string, object>("Note", DBNull.Value),
                                                new KeyValuePair<string, object>("NrTries", nrTries),
                                                new KeyValuePair<string, object>("IndexingStatus", newIndexingStatus),
                                                new KeyValuePair<string, object>("FileId", fileId)
                                                );

                                                if (result_updateFileInformation.Exception != null)
                                                {
                                                    Serilog.Log.Error(result_updateFileInformation.Exception, "-");
                                                }

                                                var result_delete_KnowledgeRecordsByFileId = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_KnowledgeRecordsDelete, new KeyValuePair<string, object>("FileId", fileId));
                                                if (result_delete_KnowledgeRecordsByFileId.Exception != null)
                                                {
                                                    Serilog.Log.Error(result_delete_KnowledgeRecordsByFileId.Exception, "-");
                                                }
                                            }
                                            else
                                            {
                                                if (knowledgeRecordCount > 0
                                                && lastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff") == lastWriteUtc_fromDB.ToString("yyyy-MM-dd HH:mm:ss.fff")
                                                && !updateRegardlessOfLastWriteTime)
                                                {
                                                    // Unchanged and already embedded, so the per-page
                                                    // loop below is skipped.
                                                    fileId = -1; // SKIP ADDING EMBEDDINGS
                                                }
                                                else
                                                {
                                                    var result_delete_KnowledgeRecordsByFileId = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_KnowledgeRecordsDelete, new KeyValuePair<string, object>("FileId", fileId));
                                                    if (result_delete_KnowledgeRecordsByFileId.Exception != null)
                                                    {
                                                        Serilog.Log.Error(result_delete_KnowledgeRecordsByFileId.Exception, "-");
                                                    }
                                                }
                                            }
                                        }
                                        else // If FileId does not exist, insert a new row
                                        {
                                            var result_FileInformation = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_FileInformationInsert,
                                                new KeyValuePair<string, object>("FilePath", Path.GetDirectoryName(filePathAndName)),
                                                new KeyValuePair<string, object>("FileName", Path.GetFileName(filePathAndName)),
                                                new KeyValuePair<string, object>("LastWriteTimeUtc", lastWriteTimeUtc),
                                                new KeyValuePair<string, object>("Author", DBNull.Value),
                                                new KeyValuePair<string, object>("Title", DBNull.Value),
                                                new KeyValuePair<string, object>("Note", DBNull.Value),
                                                new KeyValuePair<string, object>("IndexingStatus", "up")
                                            );

                                            if (result_FileInformation.Exception != null)
                                            {
                                                Serilog.Log.Error(result_FileInformation.Exception, "-");
                                            }
                                            else
                                            {
                                                fileId = result_FileInformation.Result;
                                            }
                                        }
                                    }


                                    // Holds the full text of the previous page, for the overlap.
                                    var text = "";
                                    if (fileId > 0)
                                    {
                                        // ---------- ADD EMBEDDINGS
                                        int i = 0;
                                        // Each page becomes its own call to the knowledge-record
                                        // manager, so records are created page by page.
                                        foreach (var page in pdfDoc.GetPages())
                                        {
                                            i++;
                                            // Either extract based on order in the underlying document with newlines and spaces.
                                            string pageText = ContentOrderTextExtractor.GetText(page);
                                            // The overlap is a fraction of the previous page's
                                            // length, rounded down by the int cast. With a
                                            // 2,000-character previous page and 0.1, the last 200
                                            // characters, a newline and the current page are sent.
                                            // On the first page text is empty, so nothing is
                                            // prefixed.
                                            int overlapCount = (int)(text.Length * _embeddingsOverlapPercentage);
                                            string concatenatedText = (overlapCount > 0 ? text.Substring(text.Length - overlapCount) + "\n" : "") + pageText;

                                            var embeddings = await _knowledgeRecordManager.AddRecordAndEmbeddingOnly(fileId,
                                                                concatenatedText,
                                                                _embeddingsOverlapPercentage,
                                                                _embeddingsMaxTokenLength);

                                            if (embeddings.Exception != null)
                                            {
                                                Serilog.Log.Error(embeddings.Exception, filePathAndName);
                                                // Stops at the first failure and leaves the lambda
                                                // with the row still at "up", so the next run
                                                // retries the file.
                                                return;
                                            }
                                            else
                                            {
                                                // Keeps the full current page, not the concatenated
                                                // text, so each overlap comes from one page only.
                                                text = pageText;
                                                pageText = null;
                                            }
                                        }

                                        // Runs after the page loop once every page is embedded.
                                        var updateFileIndexingStatusResult = await this._duckDBDataManager.ExecuteNonQueryAsync("UPDATE FileInformation SET IndexingStatus = 'OK' WHERE FileId = @fileId", new KeyValuePair<string, object>("FileId", fileId));
                                        if (updateFileIndexingStatusResult.Exception != null)
                                        {
                                            Serilog.Log.Error(updateFileIndexingStatusResult.Exception, "-");
                                        }
                                    }
                                }
                                else
                                {
                                    Serilog.Log.Information("PDF body is null for: " + filePathAndName);
                                }
                            }
                            break;

                        // Plain-text files are read through the Toxy text parser before the
                        // database is touched. There is no retry, so a locked file fails into the
                        // outer catch.
                        case ".txt":
                            ITextParser txtParser = Toxy.ParserFactory.CreateText(new ParserContext(filePathAndName));
                            string content = txtParser.Parse();

                            Invoke(new Action(() => { this.Refresh(); }));

                            // Empty content logs "No data found" and creates no row.
                            if (!string.IsNullOrEmpty(content))
                            {
                                // CHECK IF FileInformation EXISTS
                                // NEEDED TO CHECK IF fileId IS INSIDE FileInformationsDataTable
                                var FileInformations = await this._duckDBDataManager.GetDataTable_FN_KeyValuePairAsync(
                                    fn_fileInformationExists,
                                    new KeyValuePair<string, object>("FilePath", Path.GetDirectoryName(filePathAndName)),
                                    new KeyValuePair<string, object>("FileName", Path.GetFileName(filePathAndName)));

                                if (FileInformations.Exception != null)
                                {
                                    Serilog.Log.Error(FileInformations.Exception, "-");
                                }
                                else
                                {
                                    DataTable FileInformationsDataTable = FileInformations.Result;

                                    if (FileInformationsDataTable.Rows.Count > 0)
                                    {
                                        nrTries = int.Parse(FileInformationsDataTable.Rows[0]["NrTries"].ToString());
                                        knowledgeRecordCount = int.Parse(FileInformationsDataTable.Rows[0]["KnowledgeRecordCount"].ToString());
                                        indexingStatus_fromDB = FileInformationsDataTable.Rows[0]["indexingstatus"].ToString();
                                        fileId = int.Parse(FileInformationsDataTable.Rows[0]["fileid"].ToString());

                                        DateTime lastWriteUtc_fromDB = Convert.ToDateTime(FileInformationsDataTable.Rows[0]["LastWriteTimeUtc"]);

                                        if (indexingStatus_fromDB != "OK")
                                        {
                                            nrTries = nrTries + 1;
                                        }

                                        if (lastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff") != lastWriteUtc_fromDB.ToString("yyyy-MM-dd HH:mm:ss.fff")
                                            || indexingStatus_fromDB != "OK")
                                        {
                                            // update the LastWriteTimeUtc for specified fileId
                                            newIndexingStatus = "up";

                                            var result_updateFileInformation = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_FileInformationUpdate,
                                            new KeyValuePair<string, object>("LastWriteTimeUtc", lastWriteTimeUtc),
                                            new KeyValuePair<string, object>("Author", DBNull.Value),
                                            new KeyValuePair<string, object>("Title", DBNull.Value),
                                            new KeyValuePair<string, object>("Note", DBNull.Value),
                                            new KeyValuePair<string, object>("NrTries", nrTries),
                                            new KeyValuePair<string, object>("IndexingStatus", newIndexingStatus),
                                            new KeyValuePair<string, object>("FileId", fileId)
                                            );

                                            if (result_updateFileInformation.Exception != null)
                                            {
                                                Serilog.Log.Error(result_updateFileInformation.Exception, "-");
                                            }

                                            var result_delete_KnowledgeRecordsByFileId = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_KnowledgeRecordsDelete, new KeyValuePair<string, object>("FileId", fileId));
                                            if (result_delete_KnowledgeRecordsByFileId.Exception != null)
                                            {
                                                Serilog.Log.Error(result_delete_KnowledgeRecordsByFileId.Exception, "-");
                                            }
                                        }
                                        else
                                        {
                                            if (knowledgeRecordCount > 0
                                                && lastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff") == lastWriteUtc_fromDB.ToString("yyyy-MM-dd HH:mm:ss.fff")
                                                && !updateRegardlessOfLastWriteTime)
                                            {
                                                fileId = -1; // SKIP ADDING EMBEDDINGS
                                            }
                                            else
                                            {
                                                var result_delete_KnowledgeRecordsByFileId = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_KnowledgeRecordsDelete, new KeyValuePair<string, object>("FileId", fileId));
                                                if (result_delete_KnowledgeRecordsByFileId.Exception != null)
                                                {
                                                    Serilog.Log.Error(result_delete_KnowledgeRecordsByFileId.Exception, "-");
                                                }
                                            }

                                        }
                                    }
                                    else // If FileId does not exist, insert a new row
                                    {
                                        var result_FileInformation = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_FileInformationInsert,
                                            new KeyValuePair<string, object>("FilePath", Path.GetDirectoryName(filePathAndName)),
                                            new KeyValuePair<string, object>("FileName", Path.GetFileName(filePathAndName)),
                                            new KeyValuePair<string, object>("LastWriteTimeUtc", lastWriteTimeUtc),
                                            new KeyValuePair<string, object>("Author", DBNull.Value),
                                            new KeyValuePair<string, object>("Title", DBNull.Value),
                                            new KeyValuePair<string, object>("Note", DBNull.Value),
                                            new KeyValuePair<string, object>("IndexingStatus", "up")
                                        );

                                        if (result_FileInformation.Exception != null)
                                        {
                                            Serilog.Log.Error(result_FileInformation.Exception, "-");
                                        }
                                        else
                                        {
                                            fileId = result_FileInformation.Result;
                                        }
                                    }



                                    // ---------- ADD EMBEDDINGS
                                    if (fileId > 0)
                                    {
                                        // Parse string using regex
                                        var content2 = SharedLibraryCS.ClsUtil.RemoveNonPrintableCharacters(content);
                                        var content3 = SharedLibraryCS.ClsUtil.ReplaceMmultipleSpacesWithSingleSpace(content2);


                                        // The whole file goes in one call, along with the overlap
                                        // and token settings.
                                        var embeddings = await _knowledgeRecordManager.AddRecordAndEmbeddingOnly(fileId,
                                                                    content3,
                                                                    _embeddingsOverlapPercentage,
                                                                    _embeddingsMaxTokenLength);

                                        if (embeddings.Exception != null)
                                        {
                                            Serilog.Log.Error(embeddings.Exception, "-");
                                            // Leaves the lambda with the row still at "up", so the
                                            // next run retries the file.
                                            return;
                                        }
                                        else
                                        {
                                            var updateFileIndexingStatusResult =
                                                await this._duckDBDataManager.ExecuteNonQueryAsync(
                                                    "UPDATE FileInformation SET IndexingStatus = 'OK' WHERE FileId = @fileId",
                                                    new KeyValuePair<string, object>("FileId", fileId));
                                            if (updateFileIndexingStatusResult.Exception != null)
                                            {
                                                Serilog.Log.Error(updateFileIndexingStatusResult.Exception, "-");
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Serilog.Log.Information("No data found in: " + filePathAndName);
                            }

                            content = null;
                            break;

                        // Folder walks never reach this case because of the extension filter, but
                        // a single typed or dropped file such as notes.rtf does.
                        default:
                            Serilog.Log.Information("Unknown file type: " + filePathAndName);
                            break;
                    }
                });

                // Repaints once after the worker finishes, whatever the branch.
                Invoke(new Action(() => { this.Refresh(); }));
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside Task.Run resurface at the await and end here, for
                // example a missing file or an unreadable PDF. Nothing is rethrown, so a folder
                // walk continues with the next file.
                Serilog.Log.Error(ex, "Error processing file: " + filePathAndName);
            }
        }

        /// <summary>
        /// Collects the string operands of PDF text-showing operators from a parsed content stream.
        /// A Tj or TJ operator passes its operands down. A sequence, such as a TJ array, passes
        /// each element down. A string yields its value, and everything else yields nothing. For
        /// example, a TJ array of "Hel", a spacing number and "lo" returns ["Hel", "lo"], and the
        /// number is dropped.
        /// </summary>
        public IEnumerable<string> ExtractText(CObject cObject)
        {
            var list = new List<string>();

            if (cObject is COperator)
            {
                var cOperator = cObject as COperator;
                if (cOperator.OpCode.Name == OpCodeName.Tj.ToString() ||
                    cOperator.OpCode.Name == OpCodeName.TJ.ToString())
                {
                    foreach (var cOperand in cOperator.Operands)
                        list.AddRange(ExtractText(cOperand));
                }
            }
            else if (cObject is CSequence)
            {
                var cSequence = cObject as CSequence;
                foreach (var element in cSequence)
                    list.AddRange(ExtractText(element));
            }
            else if (cObject is CString)
            {
                var cString = cObject as CString;
                list.Add(cString.Value);
            }

            return list;
        }

        private void IndexedFilesListBox_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            // Fixed row height for owner-drawn list items.
            e.ItemHeight = 20; // Adjust the item height as needed
        }

        /// <summary>
        /// Draws each item as "path - name", for example "C:\Docs - a.pdf". Indexes outside
        /// indexedFilesFiltered are ignored, so no item is drawn from a list that has no matching
        /// row.
        /// </summary>
        private void IndexedFilesListBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= indexedFilesFiltered.Count)
                return;

            // Get the DataRow from the BindingList
            DataRow row = indexedFilesFiltered[e.Index].Row;


            // Combine path and name for display
            string displayText = $"{row["FilePath"]} - {row["FileName"]}";


            // Draw the item using e.Graphics and other necessary parameters
            e.DrawBackground();
            e.Graphics.DrawString(displayText, e.Font, Brushes.Black, e.Bounds);
            e.DrawFocusRectangle();
        }

        private void IndexedFilesListBox_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        // Event handler for the text changed event of the text box
        private void FilterTextBox_TextChanged(object sender, EventArgs e)
        {
            string searchTerm = ((TextBox)sender).Text;
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            if (this.btnExit.Text == "Exit")
            {
                this.Close();
                notifyIcon.Visible = false;
                this.WindowState = FormWindowState.Minimized;
                this.Hide();
            }
            else
            {
                UpdateStatusOnForm("Canceling, please wait!", this);
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                }
            }
        }

        /// <summary>
        /// Marks the busy state with a red "Please wait!" label. It then disables the top-level
        /// controls; a disabled GroupBox also disables the controls it contains, such as the Start
        /// button. Refresh paints the change at once, before the caller starts its work.
        /// </summary>
        private void DisableInterface()
        {
            this.btnExit.Text = "Cancel";

            this.toolStripStatusLabel1.Text = "Please wait!";
            this.toolStripStatusLabel1.ForeColor = Color.White;
            this.toolStripStatusLabel1.BackColor = Color.Red;
            this.Refresh();

            foreach (Control control in this.Controls)
            {
                if (
                    control is Button || control is ListBox || control is TextBox || control is CheckBox || control is DataGridView || control is GroupBox ||
                    (control is TabControl && control.Name == "tabFilesSelection_BatchResults") ||
                    (control is TabControl && control.Name == "tabAction")
                )
                { control.Enabled = false; }
            }
            Cursor.Current = Cursors.WaitCursor;
        }
        /// <summary>
        /// Re-enters through Invoke when called off the UI thread. It enables every top-level
        /// control without exception. btnExit's text is not restored here, so
        /// ResetInterfaceOnUIThread has to follow, as every caller does.
        /// </summary>
        private void EnableInterfaceOnUIThread()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(EnableInterfaceOnUIThread));
                return;
            }

            this.btnExit.Tag = "Exit";

            foreach (Control control in this.Controls)
            {
                control.Enabled = true;
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Restores the green "Ready" status and the "Exit" caption, which puts the Start button
        /// back into start mode.
        /// </summary>
        private void ResetInterfaceOnUIThread()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(ResetInterfaceOnUIThread));
                return;
            }

            toolStripStatusLabel1.ForeColor = System.Drawing.Color.FromName(Control.DefaultForeColor.Name);
            toolStripStatusLabel1.BackColor = Color.LightGreen;
            this.Cursor = Cursors.Default;
            toolStripStatusLabel1.Text = "Ready";

            this.btnExit.Text = "Exit";

            this.Refresh();
        }
        /// <summary>
        /// Binds the rows returned by fn_GetAllIndexedFiles() straight to the grid as a read-only
        /// table with readable headers. The returned table must contain FilePath and FileName
        /// columns, or the header lines throw.
        /// </summary>
        private async Task GetAllIndexedFiles()
        {
            var result = await _duckDBDataManager.GetDataTable_FN_KeyValuePairAsync("SELECT * FROM fn_GetAllIndexedFiles()", null);

            if (result.Exception != null)
            {
                Serilog.Log.Error(result.Exception, "-");
            }
            else
            {
                var dataTable = result.Result;
                indexedFilesDT = dataTable;

                // Set the DataTable as the DataSource for the DataGridView
                dataGridView1.DataSource = dataTable;

                // Set custom header texts
                dataGridView1.Columns["FilePath"].HeaderText = "File Path";
                dataGridView1.Columns["FileName"].HeaderText = "File Name";

                // Make the DataGridView read-only
                dataGridView1.ReadOnly = true;

            }
        }

        /// <summary>
        /// Sets grid properties directly without Invoke, so it must start on the UI thread, where
        /// the awaited query resumes. The steps are: load the view, add a local-time column, bind
        /// through a BindingSource, and hide the technical columns. The filter box then filters by
        /// path or name. Any error after the query, such as a missing column name, is caught and
        /// logged.
        /// </summary>
        private async Task GetAllIndexedFilesOnUIThread()
        {
            var result = await _duckDBDataManager.GetDataTableAsync("SELECT * FROM view_GetAllIndexedFiles");

            try
            {
                if (result.Exception != null)
                {
                    Serilog.Log.Error(result.Exception, "-");
                }
                else
                {
                    DataTable dataTable = result.Result;
                    // Adds a display column with the stored UTC time converted to the machine's
                    // zone. For example, 08:00 UTC shows as 10:00 on a UTC+2 machine. Rows with a
                    // NULL time keep this column empty.
                    var columnLastWriteTimeLocal = new DataColumn("LastWriteTimeLocal", typeof(DateTime));
                    dataTable.Columns.Add(columnLastWriteTimeLocal);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        // Convert the stored UTC time to local time
                        if (dataRow["LastWriteTimeUtc"] != System.DBNull.Value)
                        {
                            DateTime LastWriteTimeUtc = (DateTime)dataRow["LastWriteTimeUtc"];
                            DateTime LastWriteTimeLocal = LastWriteTimeUtc.ToLocalTime();
                            dataRow["LastWriteTimeLocal"] = LastWriteTimeLocal;
                        }
                    }

                    // Bound through a BindingSource before the columns are set up, as rebinding
                    // regenerates the columns under Mono.
                    BindingSource bindingSource = new BindingSource();
                    bindingSource.DataSource = dataTable;
                    this.dataGridView1.DataSource = bindingSource;
                    (dataGridView1.Columns["FilePath"]).Visible = true;
                    (dataGridView1.Columns["FileName"]).Visible = true;
                    (dataGridView1.Columns["FileId"]).Visible = false;
                    (dataGridView1.Columns["LastWriteTimeUtc"]).Visible = false;
                    (dataGridView1.Columns["IndexedTimeUtc"]).Visible = false;
                    (dataGridView1.Columns["Author"]).Visible = false;
                    (dataGridView1.Columns["Title"]).Visible = false;
                    (dataGridView1.Columns["Note"]).Visible = false;
                    (dataGridView1.Columns["NrTries"]).Visible = false;
                    (dataGridView1.Columns["IndexingStatus"]).Visible = false;


                    // Set custom header texts
                    dataGridView1.Columns["FilePath"].HeaderText = "File Path";
                    dataGridView1.Columns["FileName"].HeaderText = "File Name";
                    dataGridView1.Columns["LastWriteTimeLocal"].HeaderText = "Date Modified";


                    // Every column fills the width, except the date, which is sized to its
                    // displayed cells.
                    foreach (DataGridViewColumn column in dataGridView1.Columns)
                    {
                        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    }
                    dataGridView1.Columns["LastWriteTimeLocal"].AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;

                    // Connect the filter TextBox to the BindingSource
                    this.filterFilesTextBox.TextChanged += (sender, e) =>
                    {
                        // The typed text is escaped, then matched as a substring of either the
                        // path or the name. For example, typing 50% gives FilePath LIKE '%50[%]%',
                        // which matches a literal "50%" instead of treating % as a wildcard.
                        string searchText = EscapeFilterValue(this.filterFilesTextBox.Text);
                        bindingSource.Filter = $"FilePath LIKE '%{searchText}%' OR FileName LIKE '%{searchText}%'";
                    };

                    // Initially clear the filter
                    bindingSource.Filter = "";
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "-");
            }
        }

        /// <summary>
        /// Makes text literal inside a DataColumn LIKE expression. The wildcards * and %, and the
        /// brackets themselves, are wrapped in brackets, and a single quote is doubled to stay
        /// inside the quoted string. For example, it's [draft]* becomes it''s [[]draft[]][*]. Null
        /// is treated as empty.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            var escaped = new StringBuilder();
            foreach (char c in value ?? "")
            {
                if (c == '*' || c == '%' || c == '[' || c == ']')
                    escaped.Append('[').Append(c).Append(']');
                else if (c == '\'')
                    escaped.Append("''");
                else
                    escaped.Append(c);
            }
            return escaped.ToString();
        }

        private async Task GetAllIndexedFilesOnUIThread_OLD_FOR_LISTBOX()
        {

        }

        /// <summary>
        /// Acts only on real cells: a negative row or column index means a header or empty area and
        /// is ignored. A double-click in the column named "filepath" opens Explorer at that
        /// directory. Any other column opens the file with its associated application through shell
        /// execute. Failures turn the status red and are logged.
        /// </summary>
        private void dataGridView1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Perform a hit test based on the mouse coordinates
            DataGridView.HitTestInfo hitTest = this.dataGridView1.HitTest(e.X, e.Y);

            if (hitTest.RowIndex >= 0 && hitTest.ColumnIndex >= 0)
            {
                // Get the DataGridViewRow corresponding to the hit test result
                DataGridViewRow selectedRow = this.dataGridView1.Rows[hitTest.RowIndex];

                int cellIndex = hitTest.ColumnIndex;
                string cellName = this.dataGridView1.Columns[cellIndex].Name;

                // Retrieve the selected file's path and name from the DataGridViewRow
                string directoryName = selectedRow.Cells["filepath"].Value.ToString();


                try
                {
                    if (cellName.ToLower() == "filepath")
                    {
                        Process.Start("explorer.exe", directoryName);
                    }
                    else
                    {
                        string fileName = selectedRow.Cells["FileName"].Value.ToString();
                        string filePathAndName = Path.Combine(directoryName, fileName);

                        // Open the file with its associated application
                        ProcessStartInfo psi = new ProcessStartInfo
                        {
                            FileName = filePathAndName,
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                    }

                }
                catch (Exception ex)
                {
                    UpdateStatusOnForm("Could not open the file!", this);
                    this.toolStripStatusLabel1.ForeColor = Color.White;
                    this.toolStripStatusLabel1.BackColor = Color.Red;
                    this.Refresh();

                    Log.Error(ex, $"Could not open the file: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The three row actions available from a right-click on the grid.
        /// </summary>
        private void dataGridView1_Initialize_ContextMenu()
        {
            // Initialize the ContextMenuStrip
            dataGridView1ContextMenuStrip = new ContextMenuStrip();

            dataGridView1ContextMenuStrip.Items.Add("Open Folder", null, OpenFolderFromFilePath);
            dataGridView1ContextMenuStrip.Items.Add("Update file metadata and embeddings", null, UpdateFileMetadataAndEmbeddings);
            dataGridView1ContextMenuStrip.Items.Add("Remove file from list", null, RemoveFileMetadataAndEmbeddings);
        }

        // Event handler for opening folder from the context menu
        private void OpenFolderFromFilePath(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0)
            {
                DataGridViewRow selectedRow = dataGridView1.SelectedRows[0];
                string filePathAndName = Path.Combine(selectedRow.Cells["FilePath"].Value.ToString(), selectedRow.Cells["FileName"].Value.ToString());
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePathAndName}\"");
            }
        }
        /// <summary>
        /// Re-indexes the first selected file with the forced flag set. With that flag, an
        /// unchanged file that already has records is not skipped; its records are deleted and
        /// rebuilt.
        /// </summary>
        private async void UpdateFileMetadataAndEmbeddings(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0)
            {
                DisableInterface();

                DataGridViewRow selectedRow = dataGridView1.SelectedRows[0];
                string filePathAndName = Path.Combine(selectedRow.Cells["FilePath"].Value.ToString(), selectedRow.Cells["FileName"].Value.ToString());

                var updateRegardlessOfLastWriteTime = true;
                await InsertFileIntoDatabaseAsync(filePathAndName, updateRegardlessOfLastWriteTime);

                CountExistingData();
                EnableInterfaceOnUIThread();
                ResetInterfaceOnUIThread();
            }
        }
        /// <summary>
        /// Removes the first selected file's knowledge records and then its fileinformation row,
        /// and reloads the counts and the grid.
        /// </summary>
        private async void RemoveFileMetadataAndEmbeddings(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0)
            {
                DisableInterface();

                object fileId = dataGridView1.SelectedRows[0].Cells["FileId"].Value;

                var result = await this._duckDBDataManager.ExecuteScalar_SP_Async(fn_KnowledgeRecordsDelete, new KeyValuePair<string, object>("FileId", fileId));
                if (result.Exception == null)
                {
                    result = await this._duckDBDataManager.ExecuteScalar_SP_Async("DELETE FROM FileInformation WHERE FileId = $fileId;", new KeyValuePair<string, object>("FileId", fileId));
                }
                if (result.Exception != null)
                {
                    Serilog.Log.Error(result.Exception, "-");
                }

                await CountExistingData();
                await GetAllIndexedFilesOnUIThread();
                EnableInterfaceOnUIThread();
                ResetInterfaceOnUIThread();
            }
        }

        /// <summary>
        /// A right-click on a data row selects that row. The menu then opens at the pointer, in
        /// coordinates relative to the grid. Clicks on headers or empty space show no menu.
        /// </summary>
        private void dataGridView1_MouseDown(object sender, MouseEventArgs e)
        {
            // Check if the right mouse button was clicked
            if (e.Button == MouseButtons.Right)
            {
                // Perform a hit test based on the mouse coordinates
                DataGridView.HitTestInfo hitTest = this.dataGridView1.HitTest(e.X, e.Y);

                // Check if a valid cell was clicked
                if (hitTest.RowIndex >= 0)
                {
                    // Select the corresponding row
                    this.dataGridView1.Rows[hitTest.RowIndex].Selected = true;

                    // Show the context menu at the mouse cursor position
                    dataGridView1ContextMenuStrip.Show(this.dataGridView1, new Point(e.X, e.Y));
                }
            }
        }

        /// <summary>
        /// Shows the folder of a file in Explorer. Doubled backslashes are collapsed first; the C#
        /// literal "\\\\" is two backslash characters. For example, C:\\Docs\\a.pdf becomes
        /// C:\Docs\a.pdf, and C:\Docs is opened. A missing folder or any exception turns the status
        /// red.
        /// </summary>
        private async Task OpenFileLocation(string filePathAndName)
        {
            // Check if the directory exists
            try
            {
                if (Directory.Exists(Path.GetDirectoryName(filePathAndName).Replace("\\\\", "\\")))
                {
                    Process.Start("explorer.exe", Path.GetDirectoryName(Path.GetFullPath(filePathAndName).Replace("\\\\", "\\")));
                }
                else
                {
                    UpdateStatusOnForm("Folder does not exist!", this);
                    this.toolStripStatusLabel1.ForeColor = Color.White;
                    this.toolStripStatusLabel1.BackColor = Color.Red;
                    this.Refresh();
                }
            }
            catch (Exception ex)
            {
                UpdateStatusOnForm("Could not open the folder!", this);
                this.toolStripStatusLabel1.ForeColor = Color.White;
                this.toolStripStatusLabel1.BackColor = Color.Red;
                this.Refresh();

                Log.Error(ex, $"Could not open the folder: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the first row of view_CountExistingData and writes the three totals to the labels.
        /// The labels are set through Invoke, so callers on any thread can use it. An empty result
        /// leaves the labels unchanged, and a NULL total shows as an empty number.
        /// </summary>
        private async Task CountExistingData()
        {
            var result = await _duckDBDataManager.GetDataTableAsync("SELECT * FROM view_CountExistingData");


            try
            {
                if (result.Exception != null)
                {
                    Serilog.Log.Error(result.Exception, "-");
                }
                else
                {
                    DataTable dataTable = result.Result;
                    if (dataTable.Rows.Count > 0)
                    {
                        object FilesCount = dataTable.Rows[0]["FilesCount"];
                        object FilesWithoutDataItems = dataTable.Rows[0]["FilesWithoutDataItems"];
                        object KnowledgeRecordsCount = dataTable.Rows[0]["KnowledgeRecordsCount"];

                        this.Invoke((Action)(() =>
                        {
                            labelTotalIndexedFiles.Text = $"Indexed Files: {FilesCount}";
                            labelFilesWithoutDataItems.Text = $"Files Without Data Items: {FilesWithoutDataItems}";
                            labelTotalPages.Text = $"Data Items: {KnowledgeRecordsCount}";
                            this.Refresh();
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in CountExistingData");
            }
        }

        /// <summary>
        /// Reads the same totals from fn_CountExistingData() but sets the labels directly. It must
        /// therefore run on the UI thread; only Refresh is invoked.
        /// </summary>
        private async void CountExistingDataOLD1()
        {
            var result = await _duckDBDataManager.GetDataTable_FN_KeyValuePairAsync("SELECT * FROM fn_CountExistingData()", null);
            try
            {
                if (result.Exception != null)
                {
                    Serilog.Log.Error(result.Exception, "-");
                }
                else
                {
                    DataTable dataTable = result.Result;
                    if (dataTable.Rows.Count > 0)
                    {
                        object FilesCount = dataTable.Rows[0]["FilesCount"];
                        object FilesWithoutDataItems = dataTable.Rows[0]["FilesWithoutDataItems"];
                        object KnowledgeRecordsCount = dataTable.Rows[0]["KnowledgeRecordsCount"];
                        labelTotalIndexedFiles.Text = $"Indexed Files: {FilesCount}";
                        labelFilesWithoutDataItems.Text = $"Files Without Data Items: {FilesWithoutDataItems}";
                        labelTotalPages.Text = $"Data Items: {KnowledgeRecordsCount}";

                        Invoke(new Action(() => { this.Refresh(); }));
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in IndexFolderAsync");
            }

        }

        /// <summary>
        /// Calls the data manager's DeleteKnowledgeRecordsAsync, and a failure is only logged. File
        /// rows and their OK status are left in place. If the knowledge records are gone, the next
        /// run finds a count of 0 with an unchanged timestamp and re-embeds every file.
        /// </summary>
        private async void buttonDeleteVectors_Click(object sender, EventArgs e)
        {
            DisableInterface();

            // Execute the SQL delete statement
            var result = await this._duckDBDataManager.DeleteKnowledgeRecordsAsync();
            if (result.Exception != null)
            {
                Serilog.Log.Error(result.Exception, "-");
            }

            CountExistingData();
            EnableInterfaceOnUIThread();
            ResetInterfaceOnUIThread();
        }

        /// <summary>
        /// Deletes knowledge records first, then file rows, so no record is left pointing at a
        /// removed file. Each click removes at most 100,000 records and 10,000 file rows, of the
        /// files that have no record left. With
        /// 250,000 records, for example, three clicks are needed before everything is gone. Both
        /// statements are sent in one call with no parameters, and the grid and counts are reloaded
        /// afterwards.
        /// </summary>
        private async void buttonDeleteData_Click(object sender, EventArgs e)
        {
            DisableInterface();

            // Execute the SQL delete statements
            string query = @"
DELETE FROM KnowledgeRecords
WHERE KnowledgeRecordId IN (
    SELECT KnowledgeRecordId
    FROM KnowledgeRecords
    LIMIT 100000
);

DELETE FROM FileInformation
WHERE FileId IN (
    SELECT FileId
    FROM FileInformation
    WHERE FileId NOT IN (SELECT FileId FROM KnowledgeRecords)
    LIMIT 10000
);
        ";

            var result = await this._duckDBDataManager.ExecuteScalar_SP_Async(query, new KeyValuePair<string, object>[] { });
            if (result.Exception != null)
            {
                Serilog.Log.Error(result.Exception, "-");
            }

            CountExistingData();
            GetAllIndexedFilesOnUIThread();
            EnableInterfaceOnUIThread();
            ResetInterfaceOnUIThread();
        }



        /// <summary>
        /// A disposed form cannot be shown again, so a new one is built with the same manager,
        /// interface and connection. Otherwise the hidden form is shown and restored from
        /// minimized.
        /// </summary>
        private void DocIndexerForm_OpenMenuItem_Click(object sender, EventArgs e)
        {
            // Check if the form has been closed and recreate it if necessary
            if (this.IsDisposed || this.Disposing)
            {
                var formNew = new DocIndexerForm(_knowledgeRecordManager, _chatGPT, _defaultConnection);
                formNew.Show();
            }
            else
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
            }
        }

        private void DocIndexerForm_ExitMenuItem_Click(object sender, EventArgs e)
        {
            // Application.Exit closes the forms with a reason other than UserClosing, so
            // OnFormClosing lets them close instead of hiding them.
            Application.Exit();
        }
        private void DocIndexerForm_Resize(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// A close by the user, such as the title-bar X, is cancelled, and the form is hidden and
        /// minimized so that it lives on in the tray. Other reasons, such as Application.Exit or a
        /// system shutdown, close normally. The base call comes last, so FormClosing subscribers
        /// still run and save settings even when the close is cancelled.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; // Cancel the form closing event
                this.Hide();
                this.WindowState = FormWindowState.Minimized;
            }

            base.OnFormClosing(e);
        }
    }
}
