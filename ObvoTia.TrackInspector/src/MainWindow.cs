/*
 * Lets the user pick a track file, reads it through an Inspector, and shows its info rows and
 * screenshot. The Layout and Dependencies buttons then open windows over that same Inspector. The
 * inspector field is set only after both the Inspector and its screenshot load. Both buttons start
 * disabled, so their handlers run only after a track has opened.
 */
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

            Image screenshot;
            try
            {
                Inspector opened = new Inspector(openFileDialog.FileName);
                // The stream must live as long as the image, so it is not disposed here.
                screenshot = Image.FromStream(new MemoryStream(opened.Screenshot));
                // This assignment comes after the image decodes, so a failed open never replaces
                // the current inspector.
                inspector = opened;
            }
            catch (Exception exception)
            {
                // The previous track, if any, stays shown.
                MessageBox.Show(this, "Could not read " + openFileDialog.FileName + ":\n" + exception.Message, "Track Inspector", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The rows are rebuilt from scratch. The hand-made "_SEP" entry gives the file rows a
            // bold "File" heading.
            infoListView.Items.Clear();
            AddInfos(new List<(string, object)> { ("_SEP", "File") });
            AddInfos(inspector.fileInfos);
            AddInfos(inspector.trackInfos);

            // Disposes the previous track's image before showing the new one. Nothing is disposed
            // on the first open.
            screenshotPictureBox.Image?.Dispose();
            screenshotPictureBox.Image = screenshot;

            layoutButton.Enabled = true;
            dependenciesButton.Enabled = inspector.containsCustomTrackParts;
            Text = "Track Inspector - " + Path.GetFileName(openFileDialog.FileName);
        }

        /// <summary>
        /// A "_SEP" key's value becomes a bold heading row.
        /// </summary>
        private void AddInfos(List<(string, object)> infos)
        {
            foreach ((string key, object value) in infos)
            {
                if (key == "_SEP")
                    infoListView.Items.Add(value.ToString()).Font = new Font(infoListView.Font, FontStyle.Bold);
                else
                    infoListView.Items.Add(new ListViewItem(new[] { key, Convert.ToString(value) }));
            }
        }

        private void layoutButton_Click(object sender, EventArgs e)
        {
            // The window is modal and disposed when it closes, so each click builds a fresh one.
            using (TrackLayoutWindow window = new TrackLayoutWindow())
            {
                window.LoadLayouts(inspector);
                window.ShowDialog(this);
            }
        }

        private void dependenciesButton_Click(object sender, EventArgs e)
        {
            DependencyListWindow window = new DependencyListWindow();
            // Flattens the three-level grid into one sequence of its cells.
            window.RefreshList(inspector.customTrackGrid.SelectMany(o => o).SelectMany(o => o));
            // The window is non-modal and not disposed here, so each click opens another one.
            window.Show(this);
        }
    }
}
