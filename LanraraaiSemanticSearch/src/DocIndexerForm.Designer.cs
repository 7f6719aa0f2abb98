namespace Lanrara.ai.SemanticSearch
{
    partial class DocIndexerForm
    {
        private System.ComponentModel.IContainer components = null;


        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DocIndexerForm));
            this.groupBoxDragAndDropArea = new System.Windows.Forms.GroupBox();
            this.checkBoxUpdateRegardlessOfLastWriteTime = new System.Windows.Forms.CheckBox();
            this.checkBoxIncludeSubfolders = new System.Windows.Forms.CheckBox();
            this.buttonStartFromDragAndDrop = new System.Windows.Forms.Button();
            this.textBoxFromDragAndDrop = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.filterFilesTextBox = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.buttonDeleteData = new System.Windows.Forms.Button();
            this.buttonDeleteVectors = new System.Windows.Forms.Button();
            this.labelTotalPages = new System.Windows.Forms.Label();
            this.labelFilesWithoutDataItems = new System.Windows.Forms.Label();
            this.labelTotalIndexedFiles = new System.Windows.Forms.Label();
            this.btnExit = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.groupBoxDragAndDropArea.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxDragAndDropArea
            // 
            this.groupBoxDragAndDropArea.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxDragAndDropArea.Controls.Add(this.checkBoxUpdateRegardlessOfLastWriteTime);
            this.groupBoxDragAndDropArea.Controls.Add(this.checkBoxIncludeSubfolders);
            this.groupBoxDragAndDropArea.Controls.Add(this.buttonStartFromDragAndDrop);
            this.groupBoxDragAndDropArea.Controls.Add(this.textBoxFromDragAndDrop);
            this.groupBoxDragAndDropArea.Controls.Add(this.label3);
            this.groupBoxDragAndDropArea.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.groupBoxDragAndDropArea.Location = new System.Drawing.Point(12, 12);
            this.groupBoxDragAndDropArea.Name = "groupBoxDragAndDropArea";
            this.groupBoxDragAndDropArea.Size = new System.Drawing.Size(968, 100);
            this.groupBoxDragAndDropArea.TabIndex = 0;
            this.groupBoxDragAndDropArea.TabStop = false;
            this.groupBoxDragAndDropArea.Text = "Drag and Drop Files or Folders:";
            // 
            // checkBoxUpdateRegardlessOfLastWriteTime
            // 
            this.checkBoxUpdateRegardlessOfLastWriteTime.AutoSize = true;
            this.checkBoxUpdateRegardlessOfLastWriteTime.Location = new System.Drawing.Point(182, 66);
            this.checkBoxUpdateRegardlessOfLastWriteTime.Name = "checkBoxUpdateRegardlessOfLastWriteTime";
            this.checkBoxUpdateRegardlessOfLastWriteTime.Size = new System.Drawing.Size(267, 19);
            this.checkBoxUpdateRegardlessOfLastWriteTime.TabIndex = 3;
            this.checkBoxUpdateRegardlessOfLastWriteTime.Text = "Update all files regardless of last write time";
            this.checkBoxUpdateRegardlessOfLastWriteTime.UseVisualStyleBackColor = true;
            // 
            // checkBoxIncludeSubfolders
            // 
            this.checkBoxIncludeSubfolders.AutoSize = true;
            this.checkBoxIncludeSubfolders.Location = new System.Drawing.Point(13, 66);
            this.checkBoxIncludeSubfolders.Name = "checkBoxIncludeSubfolders";
            this.checkBoxIncludeSubfolders.Size = new System.Drawing.Size(131, 19);
            this.checkBoxIncludeSubfolders.TabIndex = 1;
            this.checkBoxIncludeSubfolders.Text = "Include SubFolders";
            this.checkBoxIncludeSubfolders.UseVisualStyleBackColor = true;
            // 
            // buttonStartFromDragAndDrop
            // 
            this.buttonStartFromDragAndDrop.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.buttonStartFromDragAndDrop.Location = new System.Drawing.Point(859, 29);
            this.buttonStartFromDragAndDrop.Name = "buttonStartFromDragAndDrop";
            this.buttonStartFromDragAndDrop.Size = new System.Drawing.Size(103, 23);
            this.buttonStartFromDragAndDrop.TabIndex = 1;
            this.buttonStartFromDragAndDrop.Text = "Start Indexing";
            this.buttonStartFromDragAndDrop.UseVisualStyleBackColor = true;
            this.buttonStartFromDragAndDrop.Click += new System.EventHandler(this.buttonStartFromDragAndDrop_Click);
            // 
            // textBoxFromDragAndDrop
            // 
            this.textBoxFromDragAndDrop.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxFromDragAndDrop.Location = new System.Drawing.Point(82, 30);
            this.textBoxFromDragAndDrop.Name = "textBoxFromDragAndDrop";
            this.textBoxFromDragAndDrop.Size = new System.Drawing.Size(761, 23);
            this.textBoxFromDragAndDrop.TabIndex = 2;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 33);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(75, 15);
            this.label3.TabIndex = 2;
            this.label3.Text = "File / Folder:";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.dataGridView1);
            this.groupBox1.Controls.Add(this.filterFilesTextBox);
            this.groupBox1.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.groupBox1.Location = new System.Drawing.Point(12, 118);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(968, 325);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Session Results";
            // 
            // dataGridView1
            // 
            this.dataGridView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Location = new System.Drawing.Point(6, 52);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(956, 267);
            this.dataGridView1.TabIndex = 11;
            this.dataGridView1.AllowUserToAddRows = false;
            // 
            // filterFilesTextBox
            // 
            this.filterFilesTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.filterFilesTextBox.Location = new System.Drawing.Point(6, 22);
            this.filterFilesTextBox.Name = "filterFilesTextBox";
            this.filterFilesTextBox.Size = new System.Drawing.Size(956, 23);
            this.filterFilesTextBox.TabIndex = 2;
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.buttonDeleteData);
            this.groupBox2.Controls.Add(this.buttonDeleteVectors);
            this.groupBox2.Controls.Add(this.labelTotalPages);
            this.groupBox2.Controls.Add(this.labelFilesWithoutDataItems);
            this.groupBox2.Controls.Add(this.labelTotalIndexedFiles);
            this.groupBox2.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.groupBox2.Location = new System.Drawing.Point(12, 449);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(968, 172);
            this.groupBox2.TabIndex = 2;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Current Data";
            // 
            // buttonDeleteData
            // 
            this.buttonDeleteData.Location = new System.Drawing.Point(6, 123);
            this.buttonDeleteData.Name = "buttonDeleteData";
            this.buttonDeleteData.Size = new System.Drawing.Size(103, 23);
            this.buttonDeleteData.TabIndex = 11;
            this.buttonDeleteData.Text = "Delete Data";
            this.buttonDeleteData.UseVisualStyleBackColor = true;
            this.buttonDeleteData.Click += new System.EventHandler(this.buttonDeleteData_Click);
            // 
            // buttonDeleteVectors
            // 
            this.buttonDeleteVectors.Location = new System.Drawing.Point(6, 90);
            this.buttonDeleteVectors.Name = "buttonDeleteVectors";
            this.buttonDeleteVectors.Size = new System.Drawing.Size(103, 23);
            this.buttonDeleteVectors.TabIndex = 10;
            this.buttonDeleteVectors.Text = "Delete Vectors";
            this.buttonDeleteVectors.UseVisualStyleBackColor = true;
            this.buttonDeleteVectors.Click += new System.EventHandler(this.buttonDeleteVectors_Click);
            // 
            // labelTotalPages
            // 
            this.labelTotalPages.AutoSize = true;
            this.labelTotalPages.Location = new System.Drawing.Point(6, 50);
            this.labelTotalPages.Name = "labelTotalPages";
            this.labelTotalPages.Size = new System.Drawing.Size(81, 15);
            this.labelTotalPages.TabIndex = 2;
            this.labelTotalPages.Text = "Data Items: 0";
            // 
            // labelFilesWithoutDataItems
            // 
            this.labelFilesWithoutDataItems.AutoSize = true;
            this.labelFilesWithoutDataItems.Location = new System.Drawing.Point(6, 35);
            this.labelFilesWithoutDataItems.Name = "labelFilesWithoutDataItems";
            this.labelFilesWithoutDataItems.Size = new System.Drawing.Size(157, 15);
            this.labelFilesWithoutDataItems.TabIndex = 1;
            this.labelFilesWithoutDataItems.Text = "Files Without Data Items: 0";
            // 
            // labelTotalIndexedFiles
            // 
            this.labelTotalIndexedFiles.AutoSize = true;
            this.labelTotalIndexedFiles.Location = new System.Drawing.Point(6, 20);
            this.labelTotalIndexedFiles.Name = "labelTotalIndexedFiles";
            this.labelTotalIndexedFiles.Size = new System.Drawing.Size(93, 15);
            this.labelTotalIndexedFiles.TabIndex = 0;
            this.labelTotalIndexedFiles.Text = "Indexed Files: 0";
            // 
            // btnExit
            // 
            this.btnExit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnExit.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.btnExit.Location = new System.Drawing.Point(905, 733);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(75, 23);
            this.btnExit.TabIndex = 9;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 759);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(992, 22);
            this.statusStrip1.TabIndex = 10;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(12, 17);
            this.toolStripStatusLabel1.Text = "-";
            // 
            // DocIndexerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(992, 781);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBoxDragAndDropArea);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(82, 30);
            this.MinimumSize = new System.Drawing.Size(1008, 820);
            this.Name = "DocIndexerForm";
            this.Text = "Lanrara.ai Document Indexer";
            this.Load += new System.EventHandler(this.DocIndexer_Load);
            this.groupBoxDragAndDropArea.ResumeLayout(false);
            this.groupBoxDragAndDropArea.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private System.Windows.Forms.GroupBox groupBoxDragAndDropArea;
        private System.Windows.Forms.Button buttonStartFromDragAndDrop;
        private System.Windows.Forms.TextBox textBoxFromDragAndDrop;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox checkBoxUpdateRegardlessOfLastWriteTime;
        private System.Windows.Forms.CheckBox checkBoxIncludeSubfolders;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label labelTotalPages;
        private System.Windows.Forms.Label labelFilesWithoutDataItems;
        private System.Windows.Forms.Label labelTotalIndexedFiles;
        private System.Windows.Forms.Button buttonDeleteData;
        private System.Windows.Forms.Button buttonDeleteVectors;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.TextBox filterFilesTextBox;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
    }
}
