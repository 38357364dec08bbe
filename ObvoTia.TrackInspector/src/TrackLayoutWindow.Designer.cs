namespace ObvoTia.TrackInspector
{
    partial class TrackLayoutWindow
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
            this.layersTabControl = new System.Windows.Forms.TabControl();
            this.groundLayerTabPage = new System.Windows.Forms.TabPage();
            this.layer1TabPage = new System.Windows.Forms.TabPage();
            this.layer2TabPage = new System.Windows.Forms.TabPage();
            this.layer3TabPage = new System.Windows.Forms.TabPage();
            this.closeButton = new System.Windows.Forms.Button();
            System.Windows.Forms.Label legendLabel = new System.Windows.Forms.Label();
            this.layersTabControl.SuspendLayout();
            this.SuspendLayout();
            // 
            // layersTabControl
            // 
            this.layersTabControl.Controls.Add(this.groundLayerTabPage);
            this.layersTabControl.Controls.Add(this.layer1TabPage);
            this.layersTabControl.Controls.Add(this.layer2TabPage);
            this.layersTabControl.Controls.Add(this.layer3TabPage);
            this.layersTabControl.Location = new System.Drawing.Point(12, 12);
            this.layersTabControl.Name = "layersTabControl";
            this.layersTabControl.SelectedIndex = 0;
            this.layersTabControl.Size = new System.Drawing.Size(426, 443);
            this.layersTabControl.TabIndex = 0;
            // 
            // groundLayerTabPage
            // 
            this.groundLayerTabPage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.groundLayerTabPage.Font = new System.Drawing.Font("Lucida Sans Unicode", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groundLayerTabPage.Location = new System.Drawing.Point(4, 25);
            this.groundLayerTabPage.Name = "groundLayerTabPage";
            this.groundLayerTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.groundLayerTabPage.Size = new System.Drawing.Size(418, 414);
            this.groundLayerTabPage.TabIndex = 0;
            this.groundLayerTabPage.Text = "Ground Layer";
            this.groundLayerTabPage.UseVisualStyleBackColor = true;
            // 
            // layer1TabPage
            // 
            this.layer1TabPage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.layer1TabPage.Font = new System.Drawing.Font("Lucida Sans Unicode", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.layer1TabPage.Location = new System.Drawing.Point(4, 25);
            this.layer1TabPage.Name = "layer1TabPage";
            this.layer1TabPage.Padding = new System.Windows.Forms.Padding(3);
            this.layer1TabPage.Size = new System.Drawing.Size(418, 414);
            this.layer1TabPage.TabIndex = 1;
            this.layer1TabPage.Text = "Layer 1";
            this.layer1TabPage.UseVisualStyleBackColor = true;
            // 
            // layer2TabPage
            // 
            this.layer2TabPage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.layer2TabPage.Font = new System.Drawing.Font("Lucida Sans Unicode", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.layer2TabPage.Location = new System.Drawing.Point(4, 25);
            this.layer2TabPage.Name = "layer2TabPage";
            this.layer2TabPage.Size = new System.Drawing.Size(418, 414);
            this.layer2TabPage.TabIndex = 2;
            this.layer2TabPage.Text = "Layer 2";
            this.layer2TabPage.UseVisualStyleBackColor = true;
            // 
            // layer3TabPage
            // 
            this.layer3TabPage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.layer3TabPage.Font = new System.Drawing.Font("Lucida Sans Unicode", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.layer3TabPage.Location = new System.Drawing.Point(4, 25);
            this.layer3TabPage.Name = "layer3TabPage";
            this.layer3TabPage.Size = new System.Drawing.Size(418, 414);
            this.layer3TabPage.TabIndex = 3;
            this.layer3TabPage.Text = "Layer 3";
            this.layer3TabPage.UseVisualStyleBackColor = true;
            // 
            // closeButton
            // 
            this.closeButton.Location = new System.Drawing.Point(444, 420);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(167, 35);
            this.closeButton.TabIndex = 1;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // legendLabel
            // 
            legendLabel.Location = new System.Drawing.Point(444, 37);
            legendLabel.Name = "label1";
            legendLabel.Size = new System.Drawing.Size(167, 380);
            legendLabel.TabIndex = 2;
            legendLabel.Text = "White cell = empty cell\r\nBlue cell = standard trackpart\r\nPurple cell = custom trackpart\r\n\r\nTop-left is 0;0 coordinates, and bottom right is 15;15.\r\n";
            // 
            // TrackLayoutWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(623, 467);
            this.ControlBox = false;
            this.Controls.Add(legendLabel);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.layersTabControl);
            this.MaximizeBox = false;
            this.Name = "TrackLayoutWindow";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Track Layout";
            this.layersTabControl.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TabControl layersTabControl;
        private System.Windows.Forms.TabPage groundLayerTabPage;
        private System.Windows.Forms.TabPage layer1TabPage;
        private System.Windows.Forms.TabPage layer2TabPage;
        private System.Windows.Forms.TabPage layer3TabPage;
        private System.Windows.Forms.Button closeButton;
    }
}
