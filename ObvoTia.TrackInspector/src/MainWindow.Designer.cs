namespace ObvoTia.TrackInspector
{
    partial class MainWindow
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.openButton = new System.Windows.Forms.Button();
            this.layoutButton = new System.Windows.Forms.Button();
            this.dependenciesButton = new System.Windows.Forms.Button();
            this.infoListView = new System.Windows.Forms.ListView();
            this.keyColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.valueColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.screenshotPictureBox = new System.Windows.Forms.PictureBox();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            ((System.ComponentModel.ISupportInitialize)(this.screenshotPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // openButton
            // 
            this.openButton.Location = new System.Drawing.Point(12, 12);
            this.openButton.Name = "openButton";
            this.openButton.Size = new System.Drawing.Size(120, 30);
            this.openButton.TabIndex = 0;
            this.openButton.Text = "Open...";
            this.openButton.UseVisualStyleBackColor = true;
            this.openButton.Click += new System.EventHandler(this.openButton_Click);
            // 
            // layoutButton
            // 
            this.layoutButton.Enabled = false;
            this.layoutButton.Location = new System.Drawing.Point(138, 12);
            this.layoutButton.Name = "layoutButton";
            this.layoutButton.Size = new System.Drawing.Size(120, 30);
            this.layoutButton.TabIndex = 1;
            this.layoutButton.Text = "Layout";
            this.layoutButton.UseVisualStyleBackColor = true;
            this.layoutButton.Click += new System.EventHandler(this.layoutButton_Click);
            // 
            // dependenciesButton
            // 
            this.dependenciesButton.Enabled = false;
            this.dependenciesButton.Location = new System.Drawing.Point(264, 12);
            this.dependenciesButton.Name = "dependenciesButton";
            this.dependenciesButton.Size = new System.Drawing.Size(120, 30);
            this.dependenciesButton.TabIndex = 2;
            this.dependenciesButton.Text = "Dependencies";
            this.dependenciesButton.UseVisualStyleBackColor = true;
            this.dependenciesButton.Click += new System.EventHandler(this.dependenciesButton_Click);
            // 
            // infoListView
            // 
            this.infoListView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.infoListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.keyColumnHeader,
            this.valueColumnHeader});
            this.infoListView.FullRowSelect = true;
            this.infoListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.infoListView.Location = new System.Drawing.Point(12, 48);
            this.infoListView.Name = "infoListView";
            this.infoListView.Size = new System.Drawing.Size(420, 480);
            this.infoListView.TabIndex = 3;
            this.infoListView.UseCompatibleStateImageBehavior = false;
            this.infoListView.View = System.Windows.Forms.View.Details;
            // 
            // keyColumnHeader
            // 
            this.keyColumnHeader.Text = "Key";
            this.keyColumnHeader.Width = 150;
            // 
            // valueColumnHeader
            // 
            this.valueColumnHeader.Text = "Value";
            this.valueColumnHeader.Width = 250;
            // 
            // screenshotPictureBox
            // 
            this.screenshotPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.screenshotPictureBox.Location = new System.Drawing.Point(438, 48);
            this.screenshotPictureBox.Name = "screenshotPictureBox";
            this.screenshotPictureBox.Size = new System.Drawing.Size(258, 258);
            this.screenshotPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.screenshotPictureBox.TabIndex = 4;
            this.screenshotPictureBox.TabStop = false;
            // 
            // openFileDialog
            // 
            this.openFileDialog.Filter = "Track files (*.PNG)|*.PNG";
            this.openFileDialog.Title = "Open a track";
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(708, 540);
            this.Controls.Add(this.screenshotPictureBox);
            this.Controls.Add(this.infoListView);
            this.Controls.Add(this.dependenciesButton);
            this.Controls.Add(this.layoutButton);
            this.Controls.Add(this.openButton);
            this.Name = "MainWindow";
            this.Text = "Track Inspector";
            ((System.ComponentModel.ISupportInitialize)(this.screenshotPictureBox)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button openButton;
        private System.Windows.Forms.Button layoutButton;
        private System.Windows.Forms.Button dependenciesButton;
        private System.Windows.Forms.ListView infoListView;
        private System.Windows.Forms.ColumnHeader keyColumnHeader;
        private System.Windows.Forms.ColumnHeader valueColumnHeader;
        private System.Windows.Forms.PictureBox screenshotPictureBox;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
    }
}
