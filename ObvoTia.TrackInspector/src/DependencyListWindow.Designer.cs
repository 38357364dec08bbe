namespace ObvoTia.TrackInspector
{
    partial class DependencyListWindow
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
            this.dependencyList = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // dependencyList
            // 
            this.dependencyList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dependencyList.FormattingEnabled = true;
            this.dependencyList.Items.AddRange(new object[] {
            "a",
            "b",
            "c",
            "d"});
            this.dependencyList.Location = new System.Drawing.Point(10, 11);
            this.dependencyList.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.dependencyList.Name = "dependencyList";
            this.dependencyList.Size = new System.Drawing.Size(194, 433);
            this.dependencyList.TabIndex = 0;
            // 
            // DependencyListWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(212, 449);
            this.Controls.Add(this.dependencyList);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.Name = "DependencyListWindow";
            this.Text = "Dependencies";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ListBox dependencyList;
    }
}
