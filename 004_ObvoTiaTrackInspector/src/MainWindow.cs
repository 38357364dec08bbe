using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ObvoTia.TrackInspector
{
    public partial class MainWindow : Form
    {
        private Inspector inspector;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void openButton_Click(object sender, EventArgs e)
        {
            if (openFileDialog.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                inspector = new Inspector(openFileDialog.FileName);
            }
            catch (Exception exception)
            {
                // The previous track, if any, stays shown.
                MessageBox.Show(this, "Could not read " + openFileDialog.FileName + ":\n" + exception.Message, "Track Inspector", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            infoListView.Items.Clear();
            infoListView.Groups.Clear();
            AddInfos("File", inspector.fileInfos);
            AddInfos("Track", inspector.trackInfos);

            Image oldScreenshot = screenshotPictureBox.Image;
            // The stream must live as long as the image, so it is not disposed here.
            screenshotPictureBox.Image = Image.FromStream(new MemoryStream(inspector.Screenshot));
            oldScreenshot?.Dispose();

            layoutButton.Enabled = true;
            dependenciesButton.Enabled = inspector.containsCustomTrackParts;
            Text = "Track Inspector - " + Path.GetFileName(openFileDialog.FileName);
        }

        /// <summary>
        /// A "_SEP" key starts a new group headed by its value.
        /// </summary>
        private void AddInfos(string heading, List<(string, object)> infos)
        {
            ListViewGroup group = infoListView.Groups.Add(heading, heading);
            foreach ((string key, object value) in infos)
            {
                if (key == "_SEP")
                {
                    group = infoListView.Groups.Add(value.ToString(), value.ToString());
                    continue;
                }
                infoListView.Items.Add(new ListViewItem(new[] { key, Convert.ToString(value) }, group));
            }
        }

        private void layoutButton_Click(object sender, EventArgs e)
        {
            using (TrackLayoutWindow window = new TrackLayoutWindow())
            {
                window.LoadLayouts(inspector);
                window.ShowDialog(this);
            }
        }

        private void dependenciesButton_Click(object sender, EventArgs e)
        {
            DependencyListWindow window = new DependencyListWindow();
            window.RefreshList(inspector.customTrackGrid.SelectMany(o => o).SelectMany(o => o));
            window.Show(this);
        }
    }
}
