namespace Lanrara.ai.SemanticSearch;

partial class Form1
{
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            label6 = new Label();
            askChatGPTTextBox = new TextBox();
            askChatGPTButton = new Button();
            chatGPTAnswerTextBox = new TextBox();
            lowDetailRadioButton = new RadioButton();
            lotsDetailRadioButton = new RadioButton();
            contextPanel = new Panel();
            contextDetailTextBox = new TextBox();
            FoundFiles_ListBox = new ListBox();
            textBox1 = new TextBox();
            btnManageData = new Button();
            statusStrip1 = new StatusStrip();
            toolStripStatusLabel1 = new ToolStripStatusLabel();
            btnExit = new Button();
            contextPanel.SuspendLayout();
            statusStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Font = new Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            label6.Location = new System.Drawing.Point(465, 9);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(168, 25);
            label6.TabIndex = 20;
            label6.Text = "Ask AI a Question";
            // 
            // askChatGPTTextBox
            // 
            askChatGPTTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            askChatGPTTextBox.Font = new System.Drawing.Font("Segoe UI", 12F);
            askChatGPTTextBox.Location = new System.Drawing.Point(12, 47);
            askChatGPTTextBox.Name = "askChatGPTTextBox";
            askChatGPTTextBox.Size = new System.Drawing.Size(703, 29);
            askChatGPTTextBox.TabIndex = 21;
            askChatGPTTextBox.TextChanged += askChatGPTTextBox_TextChanged;
            // 
            // askChatGPTButton
            // 
            askChatGPTButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            askChatGPTButton.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            askChatGPTButton.Location = new System.Drawing.Point(992, 46);
            askChatGPTButton.Name = "askChatGPTButton";
            askChatGPTButton.Size = new System.Drawing.Size(107, 30);
            askChatGPTButton.TabIndex = 22;
            askChatGPTButton.Text = "Ask AI";
            askChatGPTButton.UseVisualStyleBackColor = true;
            askChatGPTButton.Click += askChatGPTButton_Click;
            // 
            // chatGPTAnswerTextBox
            // 
            chatGPTAnswerTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            chatGPTAnswerTextBox.Font = new System.Drawing.Font("Segoe UI", 12F);
            chatGPTAnswerTextBox.Location = new System.Drawing.Point(12, 86);
            chatGPTAnswerTextBox.Multiline = true;
            chatGPTAnswerTextBox.Name = "chatGPTAnswerTextBox";
            chatGPTAnswerTextBox.ReadOnly = true;
            chatGPTAnswerTextBox.ScrollBars = ScrollBars.Vertical;
            chatGPTAnswerTextBox.Size = new System.Drawing.Size(1090, 169);
            chatGPTAnswerTextBox.TabIndex = 23;
            // 
            // lowDetailRadioButton
            // 
            lowDetailRadioButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lowDetailRadioButton.AutoSize = true;
            lowDetailRadioButton.Checked = true;
            lowDetailRadioButton.Font = new System.Drawing.Font("Segoe UI", 12F);
            lowDetailRadioButton.Location = new System.Drawing.Point(721, 49);
            lowDetailRadioButton.Name = "lowDetailRadioButton";
            lowDetailRadioButton.Size = new System.Drawing.Size(103, 25);
            lowDetailRadioButton.TabIndex = 24;
            lowDetailRadioButton.TabStop = true;
            lowDetailRadioButton.Text = "Brief Reply";
            lowDetailRadioButton.UseVisualStyleBackColor = true;
            lowDetailRadioButton.CheckedChanged += lowDetailRadioButton_CheckedChanged;
            // 
            // lotsDetailRadioButton
            // 
            lotsDetailRadioButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            lotsDetailRadioButton.AutoSize = true;
            lotsDetailRadioButton.Font = new System.Drawing.Font("Segoe UI", 12F);
            lotsDetailRadioButton.Location = new System.Drawing.Point(830, 49);
            lotsDetailRadioButton.Name = "lotsDetailRadioButton";
            lotsDetailRadioButton.Size = new System.Drawing.Size(85, 25);
            lotsDetailRadioButton.TabIndex = 25;
            lotsDetailRadioButton.Text = "Detailed";
            lotsDetailRadioButton.UseVisualStyleBackColor = true;
            lotsDetailRadioButton.CheckedChanged += lotsOfDetailRadioButton_CheckedChanged;
            // 
            // contextPanel
            // 
            contextPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            contextPanel.Controls.Add(contextDetailTextBox);
            contextPanel.Controls.Add(FoundFiles_ListBox);
            contextPanel.Controls.Add(textBox1);
            contextPanel.Location = new System.Drawing.Point(12, 261);
            contextPanel.Name = "contextPanel";
            contextPanel.Size = new System.Drawing.Size(1090, 327);
            contextPanel.TabIndex = 26;
            // 
            // contextDetailTextBox
            // 
            contextDetailTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            contextDetailTextBox.Enabled = false;
            contextDetailTextBox.Location = new System.Drawing.Point(3, 121);
            contextDetailTextBox.Multiline = true;
            contextDetailTextBox.Name = "contextDetailTextBox";
            contextDetailTextBox.ScrollBars = ScrollBars.Horizontal;
            contextDetailTextBox.Size = new System.Drawing.Size(1084, 203);
            contextDetailTextBox.TabIndex = 2;
            // 
            // FoundFiles_ListBox
            // 
            FoundFiles_ListBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            FoundFiles_ListBox.FormattingEnabled = true;
            FoundFiles_ListBox.ItemHeight = 15;
            FoundFiles_ListBox.Location = new System.Drawing.Point(3, 36);
            FoundFiles_ListBox.Name = "FoundFiles_ListBox";
            FoundFiles_ListBox.Size = new System.Drawing.Size(1084, 79);
            FoundFiles_ListBox.TabIndex = 1;
            FoundFiles_ListBox.SelectedIndexChanged += FoundFiles_ListBox_SelectedIndexChanged;
            // 
            // textBox1
            // 
            textBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBox1.Location = new System.Drawing.Point(3, 5);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.ReadOnly = true;
            textBox1.Size = new System.Drawing.Size(1084, 23);
            textBox1.TabIndex = 0;
            textBox1.Text = "Relevant files related to this question. Double click on the titles below to read related information.";
            // 
            // btnManageData
            // 
            btnManageData.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            btnManageData.Font = new System.Drawing.Font("Segoe UI", 9F);
            btnManageData.Location = new System.Drawing.Point(992, 594);
            btnManageData.Name = "btnManageData";
            btnManageData.Size = new System.Drawing.Size(110, 23);
            btnManageData.TabIndex = 22;
            btnManageData.Text = "Manage Data";
            btnManageData.UseVisualStyleBackColor = true;
            btnManageData.Click += btnManageData_Click;
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[] { toolStripStatusLabel1 });
            statusStrip1.Location = new System.Drawing.Point(0, 669);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new System.Drawing.Size(1114, 22);
            statusStrip1.TabIndex = 27;
            statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            toolStripStatusLabel1.Size = new System.Drawing.Size(12, 17);
            toolStripStatusLabel1.Text = "-";
            // 
            // btnExit
            // 
            btnExit.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            btnExit.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            btnExit.Location = new System.Drawing.Point(992, 643);
            btnExit.Name = "btnExit";
            btnExit.Size = new System.Drawing.Size(110, 23);
            btnExit.TabIndex = 28;
            btnExit.Text = "Exit";
            btnExit.UseVisualStyleBackColor = true;
            btnExit.Click += btnExit_Click;
            // 
            // Form1
            // 
            AcceptButton = askChatGPTButton;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1114, 691);
            Controls.Add(contextPanel);
            Controls.Add(btnExit);
            Controls.Add(statusStrip1);
            Controls.Add(lotsDetailRadioButton);
            Controls.Add(lowDetailRadioButton);
            Controls.Add(chatGPTAnswerTextBox);
            Controls.Add(btnManageData);
            Controls.Add(askChatGPTButton);
            Controls.Add(askChatGPTTextBox);
            Controls.Add(label6);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MinimumSize = new System.Drawing.Size(1130, 730);
            Name = "Form1";
            Text = "Lanrara.ai Semantic Search";
            Load += Form1_Load;
            contextPanel.ResumeLayout(false);
            contextPanel.PerformLayout();
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.TextBox askChatGPTTextBox;
    private System.Windows.Forms.Button askChatGPTButton;
    private System.Windows.Forms.TextBox chatGPTAnswerTextBox;
    private System.Windows.Forms.RadioButton lowDetailRadioButton;
    private System.Windows.Forms.RadioButton lotsDetailRadioButton;
    private System.Windows.Forms.Panel contextPanel;
    private System.Windows.Forms.TextBox contextDetailTextBox;
    private System.Windows.Forms.ListBox FoundFiles_ListBox;
    private System.Windows.Forms.TextBox textBox1;
    private Button btnManageData;
    private StatusStrip statusStrip1;
    private ToolStripStatusLabel toolStripStatusLabel1;
    private Button btnExit;
}
