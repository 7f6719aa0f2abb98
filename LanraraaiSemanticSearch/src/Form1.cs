/*
 * Main window of the assistant: the constructor wires the services and event handlers, Load
 * prepares the database and restores the last question, and the Ask button sends the question to
 * _chatGPT and shows the answer with its source records. Picking a record shows its text; a
 * double-click opens the file and the context menu opens its folder. Manage Data opens at most one
 * indexer window, which gets its own ChatGPT built from the current settings. The status label's
 * text acts as shared state: while it contains "WARNING", status updates and the post-answer reset
 * leave it alone.
 */
using ChatGPTInterface;
using SharedLibraryCS;
using SharedSolutionLibrary;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using DAL_SQLServer;
using OpenAI_API;
using OpenAI_API.Chat;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Lanrara.ai.SemanticSearch
{
    public partial class Form1 : Form
    {
        private readonly IKnowledgeRecordManager _knowledgeRecordManager;
        private string _appVersion = "1.4";
        private readonly IConfiguration _configuration;
        private readonly IChatGPT _chatGPT;
        /// <summary>
        /// Shared singleton, so status messages from every form arrive here; UpdateStatusOnForm
        /// drops those not tagged with this form.
        /// </summary>
        ChatGPT.ChatGPTStatusUpdater chatGPTStatusUpdater = ChatGPT.ChatGPTStatusUpdater.Instance;
        private string _defaultConnection;
        private string _promptHeader;
        /// <summary>
        /// Holds the one open indexer window, or null; the FormClosed handler set in
        /// btnManageData_Click clears it so the next click builds a new window.
        /// </summary>
        private DocIndexerForm _docIndexerForm = null;

        public Form1(IKnowledgeRecordManager knowledgeRecordService, IChatGPT chatGPT, string defaultConnection, string promptHeader)
        {
            // Must run first, because every control used below is created here.
            InitializeComponent();

            // Setting the form style
            ClsGradients.PaintControl(this, Color.CornflowerBlue, Color.White);
            ClsGradients.PaintControl(this, Color.LightBlue, Color.White);

            _knowledgeRecordManager = knowledgeRecordService;
            _chatGPT = chatGPT;
            _chatGPT.InitializeForm(this);

            _defaultConnection = defaultConnection;
            _promptHeader = promptHeader;

            // Subscribe to the status updater event
            chatGPTStatusUpdater.StatusUpdated += UpdateStatusOnForm;

            contextPanel.Visible = false;
            // Hides the source panel until an answer comes back with files, and sets the status to
            // "Ready" on a green background.
            ResetInterface();

            // Initializing ListBox
            FoundFiles_ListBox.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.FoundFiles_ListBox_MouseDoubleClick);
            FoundFiles_ListBox_Initialize_ContextMenu();

            // Subscribe the FormClosing event to save settings before the application closes
            this.FormClosing += Form1_FormClosing;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            this.Text = Application.ProductName + " ~ Ver. " + _appVersion;
            askChatGPTTextBox.Focus();

            // The database check or creation runs inside this constructor, and its outcome is read
            // back from _result.Exception.
            CreateNewDB_Tool_Duck db = new CreateNewDB_Tool_Duck(_defaultConnection, SharedClass.appName);

            if (db._result.Exception != null)
            {
                MessageBox.Show("The database could not be created! " + db._result.Exception.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                toolStripStatusLabel1.Text = "Database error! Please finalize the setup or contact us to review it.";
                toolStripStatusLabel1.ForeColor = Color.White;
                toolStripStatusLabel1.BackColor = Color.Red;
                // Returning here skips restoring the saved question, so the red error status is
                // not reset by the TextChanged handler.
                return;
            }

            // Restore the saved value for askChatGPTTextBox
            askChatGPTTextBox.Text = Form1Settings.Default.askChatGPTTextBox;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A failed save is only written to the console, and closing still goes ahead.
            try
            {
                // Save askChatGPTTextBox contents when the form is closing
                Form1Settings.Default.askChatGPTTextBox = askChatGPTTextBox.Text;

                // Save the settings to ensure persistence
                Form1Settings.Default.Save();
            }
            catch (Exception ex)
            {
                // Log the error
                Console.WriteLine("Error saving settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies a status only when it is tagged with this form and the label does not already
        /// show a warning, so a warning stays visible. The check is case-insensitive through
        /// ToUpper. Calls from a worker thread re-enter this method on the UI thread through
        /// Invoke.
        /// </summary>
        private void UpdateStatusOnForm(string statusMessage, Control sourceForm)
        {
            if (sourceForm == this)
                if (!toolStripStatusLabel1.Text.ToUpper().Contains("WARNING"))
                {
                    if (InvokeRequired)
                    {
                        Invoke(new Action<string, Control>(UpdateStatusOnForm), statusMessage, sourceForm);
                    }
                    else
                    {
                        toolStripStatusLabel1.Text = statusMessage;
                        // Repaints at once so the new text shows even while the UI thread is busy.
                        Invoke((System.Windows.Forms.MethodInvoker)(() => this.Refresh()));
                    }
                }
        }

        private void SetGradientBackground()
        {
            LinearGradientBrush brush = new LinearGradientBrush(this.ClientRectangle,
                Color.FromArgb(255, 0, 0), // Red
                Color.FromArgb(0, 0, 255), // Blue
                LinearGradientMode.Horizontal);

            this.BackColor = Color.White; // Set a background color to keep the style consistent

            // Fill the form's background with the gradient
            this.BackgroundImage = new Bitmap(1, 1);
            using (Graphics g = Graphics.FromImage(this.BackgroundImage))
            {
                g.FillRectangle(brush, this.ClientRectangle);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // base.OnLoad raises Load, so Form1_Load has restored the saved question before the
            // button state is computed.
            base.OnLoad(e);
            RefreshControlState(); // Set initial state of webControlPanel controls
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        /// <summary>
        /// Ask is enabled only for non-empty text; the TextChanged handler applies the same rule.
        /// </summary>
        private void RefreshControlState()
        {
            if (!string.IsNullOrEmpty(askChatGPTTextBox.Text))
                askChatGPTButton.Enabled = true;
            else
                askChatGPTButton.Enabled = false;
        }

        private void askChatGPTTextBox_TextChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(askChatGPTTextBox.Text))
                askChatGPTButton.Enabled = true;
            else
                askChatGPTButton.Enabled = false;

            // Any edit clears a leftover red error or "Please wait!" status.
            ResetInterface();
        }

        /// <summary>
        /// Sends the fixed prompt "Hello!" rather than the typed question. A null CreatedUnixTime
        /// is treated as no reply. The list box gets no DataSource here, so it stays empty.
        /// </summary>
        private async void askChatGPTButton_Click_CreateChat(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            chatGPTAnswerTextBox.Text = "";
            contextPanel.Visible = false;
            contextDetailTextBox.Text = "";
            FoundFiles_ListBox.DataSource = null;

            try
            {
                // The parameterless constructor relies on the library's default authentication,
                // not on the settings held by _chatGPT.
                var api = new OpenAIAPI();
                var result = await api.Chat.CreateChatCompletionAsync("Hello!");

                if (result.CreatedUnixTime == null)
                {
                    contextPanel.Visible = false;

                }
                else
                {
                    contextPanel.Visible = true;

                    chatGPTAnswerTextBox.Invoke((MethodInvoker)delegate
                    {
                        chatGPTAnswerTextBox.Text = result.CreatedUnixTime != null ? result.Choices.First().Message.Content : "Error";
                    });

                    FoundFiles_ListBox.DisplayMember = "DisplayText";
                    FoundFiles_ListBox.SelectedIndex = -1;
                }
            }
            catch (Exception ex)
            {
                chatGPTAnswerTextBox.Text = "Could not get an answer from ChatGPT: " + ex.Message;
            }

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Clears the previous answer, the file list and the detail text first, so stale results
        /// never appear beside a new question.
        /// </summary>
        private async void askChatGPTButton_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            chatGPTAnswerTextBox.Text = "";
            contextPanel.Visible = false;
            contextDetailTextBox.Text = "";
            FoundFiles_ListBox.DataSource = null;

            // Shows a red "Please wait!" status and disables the input controls while the request
            // is awaited.
            DisableInterface();

            try
            {

                 (string text, List<KnowledgeRecordBasicContent> files) answer = await _chatGPT
                    .GetChatGPTAnswerForQuestionAsync(_promptHeader, askChatGPTTextBox.Text, lowDetailRadioButton.Checked);

                chatGPTAnswerTextBox.Text = answer.text;
                // Assumes the service returns a non-null list. The panel appears only when at
                // least one source record came back.
                if (answer.files.Count > 0)
                {
                    contextPanel.Visible = true;
                    // Binding selects the first item by default. Setting the index to -1 clears
                    // that selection, so the detail box stays empty until the user picks a record.
                    FoundFiles_ListBox.DataSource = answer.files;
                    FoundFiles_ListBox.DisplayMember = "DisplayText";
                    FoundFiles_ListBox.SelectedIndex = -1;
                }
                else
                {
                    contextPanel.Visible = false;
                }
            }
            catch (Exception ex)
            {
                chatGPTAnswerTextBox.Text = "Could not get an answer from ChatGPT: " + ex.Message;
                Log.Error(ex, "Could not get an answer from ChatGPT: " + ex.Message);

            }
            finally
            {
                // Re-enable controls in 'finally' to ensure that it runs however the try block exits.
                EnableInterface();
            }
            // A warning posted during the request stays on screen; otherwise the status goes back
            // to "Ready".
            if (!toolStripStatusLabel1.Text.ToUpper().Contains("WARNING"))
            {
                ResetInterface();
            }
        }

        private void lowDetailRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            // Each radio handler sets the other button to the opposite state. Setting Checked to
            // the value it already has raises no event, so the pair settles after one round.
            lotsDetailRadioButton.Checked = !lowDetailRadioButton.Checked;
        }

        private void lotsOfDetailRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            lowDetailRadioButton.Checked = !lotsDetailRadioButton.Checked;
        }

        private void FoundFiles_ListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Any item that is not a KnowledgeRecordBasicContent, including no selection (index
            // -1), empties the detail box.
            if (FoundFiles_ListBox.SelectedItem is KnowledgeRecordBasicContent selectedItem)
            {
                contextDetailTextBox.Text = selectedItem.Title + Environment.NewLine + selectedItem.Content;
            }
            else
            {
                contextDetailTextBox.Text = "";
            }
        }

        private void FoundFiles_ListBox_MouseDoubleClick(object? sender, MouseEventArgs e)
        {
            // Clears any earlier red error before trying again.
            ResetInterface();
            try
            {
                if (FoundFiles_ListBox.SelectedItem != null)
                {
                    // Open the file in the default application
                    KnowledgeRecordBasicContent selectedItem = (KnowledgeRecordBasicContent)FoundFiles_ListBox.SelectedItem;
                    // The path is joined from folder and name; for example, FilePath "C:\Docs" and
                    // FileName "a.pdf" give "C:\Docs\a.pdf". UseShellExecute makes Windows open
                    // the file with its associated application.
                    ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(selectedItem.FilePath, selectedItem.FileName))
                    {
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
            }
            catch (Exception ex)
            {
                //Alert the user that the file could not be opened and sending Log.Error.
                UpdateStatusOnForm("Could not open the file!", this);
                toolStripStatusLabel1.ForeColor = Color.White;
                toolStripStatusLabel1.BackColor = Color.Red;
                Refresh();
                Log.Error(ex, "Could not open the file: " + ex.Message);
            }
        }

        private void FoundFiles_ListBox_Initialize_ContextMenu()
        {
            // Adding the context menu
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            // The menu holds a single item whose handler is OpenFolderFromFilePath.
            contextMenu.Items.Add("Open Folder", null, OpenFolderFromFilePath);
            FoundFiles_ListBox.ContextMenuStrip = contextMenu;
        }

        private void OpenFolderFromFilePath(object? sender, EventArgs e)
        {
            ResetInterface();
            try
            {
                // Acts on the current selection; a right-click does not itself select an item in a
                // ListBox.
                if (FoundFiles_ListBox.SelectedItem != null)
                {
                    // Open the folder in the default file explorer
                    KnowledgeRecordBasicContent selectedItem = (KnowledgeRecordBasicContent)FoundFiles_ListBox.SelectedItem;
                    string selectedItemPath = Path.Combine(selectedItem.FilePath, selectedItem.FileName);
                    // The /select switch opens the containing folder with the file highlighted.
                    // The quotes keep paths with spaces intact.
                    Process.Start("explorer.exe", "/select,\"" + selectedItemPath + "\"");
                }
            }
            catch (Exception ex)
            {
                //Alert the user that the folder could not be opened and sending Log.Error.
                UpdateStatusOnForm("Could not open the folder!", this);
                toolStripStatusLabel1.ForeColor = Color.White;
                toolStripStatusLabel1.BackColor = Color.Red;
                Refresh();
                Log.Error(ex, "Could not open the folder: " + ex.Message);
            }
        }

        // Method to disable the interface
        private void DisableInterface()
        {
            // Refresh paints the waiting status before the awaited call begins.
            toolStripStatusLabel1.Text = "Please wait!";
            toolStripStatusLabel1.ForeColor = Color.White;
            toolStripStatusLabel1.BackColor = Color.Red;
            Refresh();

            // Only direct children of the form are visited, so controls inside contextPanel and
            // the radio buttons are left as they are. Because && binds tighter than ||, a
            // TabControl is disabled only when it has one of the two names.
            foreach (Control ctrl in Controls)
            {
                if (ctrl is Button ||
                    ctrl is ListBox ||
                    ctrl is TextBox ||
                    ctrl is CheckBox ||
                    ctrl is DataGridView ||
                    ctrl is GroupBox ||
                    ctrl is TabControl && ctrl.Name == "tabFilesSelection_BatchResults" ||
                    ctrl is TabControl && ctrl.Name == "tabAction")
                {
                    ctrl.Enabled = false;
                }
            }

            Cursor.Current = Cursors.WaitCursor;
        }

        // Method to enable the interface
        private void EnableInterface()
        {
            btnExit.Tag = "Exit";

            // Re-enables every direct child, including ones DisableInterface never touched.
            foreach (Control ctrl in Controls)
            {
                ctrl.Enabled = true;
            }
            Cursor.Current = Cursors.Default;
        }

        // Method to reset the interface
        private void ResetInterface()
        {
            //Restore original status colors
            toolStripStatusLabel1.BackColor = Color.LightGreen;
            // Restores the system default text colour by its known-colour name.
            toolStripStatusLabel1.ForeColor = Color.FromName(Control.DefaultForeColor.Name);

            //Restore the mouse cursor to the default
            Cursor = Cursors.Default;

            //Show "Ready!"
            toolStripStatusLabel1.Text = "Ready";
            btnExit.Text = "Exit";
            Refresh();
        }

        /// <summary>
        /// Gives the indexer window its own ChatGPT with every setting copied from the injected
        /// instance. The arguments are positional, so their order must match the ChatGPT
        /// constructor.
        /// </summary>
        public ChatGPT CreateNewInstance()
        {
            return new ChatGPT(_chatGPT.Get_MY_OPEN_AI_API_KEY(), _chatGPT.Get_embeddingsURL(),
               _chatGPT.Get_embeddingsModel(), _chatGPT.Get_defaultConnection(), _chatGPT.Get_completionsURL(),
               _chatGPT.Get_completionsModel(), _chatGPT.Get_completionsMaxTokens(),
               _chatGPT.Get_completionsTemperature(), _chatGPT.Get_completionsMaxSectionLen(),
               _chatGPT.Get_completionsMinSimilarityThreshold(), _chatGPT.Get_similarityMaxResults());
        }

        // Event handler for btnManageData click
        private void btnManageData_Click(object sender, EventArgs e)
        {
            // IsDisposed catches a window that has closed but whose reference is still held.
            if (_docIndexerForm == null || _docIndexerForm.IsDisposed)
            {
                // This local shadows the field; the field is not changed.
                var _chatGPT = CreateNewInstance();
                // Create an instance of the other form with parameters
                _docIndexerForm = new DocIndexerForm(_knowledgeRecordManager, _chatGPT, _defaultConnection);

                // Subscribe to the FormClosed event
                _docIndexerForm.FormClosed += (s, args) => _docIndexerForm = null;

                _docIndexerForm.Show(); // Shows the other form
            }
            else
            {
                // If the form is already open, simply bring it to the front
                if (_docIndexerForm.WindowState == FormWindowState.Minimized)
                {
                    _docIndexerForm.WindowState = FormWindowState.Normal;
                }
                _docIndexerForm.Activate();
                _docIndexerForm.Show();

            }
        }

        // Event handler for btnExit click
        private void btnExit_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, which saves the current question for the next session.
            Close(); // Closes the current form
        }
    }
}
