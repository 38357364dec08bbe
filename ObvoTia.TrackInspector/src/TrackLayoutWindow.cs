/*
 * Draws each of four track layers as a 16 by 16 grid of cells, one layer per tab page, and colors
 * each cell by whether the loaded inspector holds a standard part, a custom part or nothing there.
 * Each tab page's Paint handler passes its fixed layer index (0 to 3) to PaintLayer, which reads
 * the inspector's trackGrid and customTrackGrid. LoadLayouts must supply the inspector first;
 * until then every page paints nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace ObvoTia.TrackInspector
{
    public partial class TrackLayoutWindow : Form
    {
        /// <summary>
        /// Stays null until LoadLayouts is called, and PaintLayer returns early while it is null.
        /// </summary>
        private Inspector inspector;
        private Color emptyColor = Color.AntiqueWhite;
        private Color standardTrackPartColor = Color.LightBlue;
        private Color customTrackPartColor = Color.Lavender;

        /// <summary>
        /// Small fixed font so that the two-digit hex id fits inside a cell.
        /// </summary>
        private Font font = new Font("Lucida Console", 6);

        public TrackLayoutWindow()
        {
            InitializeComponent();

            groundLayerTabPage.Paint += GroundLayerTabPage_Paint;
            layer1TabPage.Paint += Layer1TabPage_Paint;
            layer2TabPage.Paint += Layer2TabPage_Paint;
            layer3TabPage.Paint += Layer3TabPage_Paint;
        }

        private void GroundLayerTabPage_Paint(object sender, PaintEventArgs e)
        {
            PaintLayer(0, sender, e);
        }
        private void Layer1TabPage_Paint(object sender, PaintEventArgs e)
        {
            PaintLayer(1, sender, e);
        }
        private void Layer2TabPage_Paint(object sender, PaintEventArgs e)
        {
            PaintLayer(2, sender, e);
        }

        private void Layer3TabPage_Paint(object sender, PaintEventArgs e)
        {
            PaintLayer(3, sender, e);
        }

        void PaintLayer(int layerIndex, object sender, PaintEventArgs e)
        {
            if (inspector == null) return;

            // The cell size comes from the page width less a 20 pixel margin: a client width of
            // 418 gives (418 - 20) / 16 = 24.875, rounded to 25.
            int partSize = (int)Math.Round((((Control)sender).ClientSize.Width - 20) / 16.0f);

            // Pens are cached per color so at most one pen is made for each of the three cell
            // colors on each paint, instead of one per cell.
            Dictionary<Color, Pen> colorPens = new Dictionary<Color, Pen>();
            using (Pen blackPen = new Pen(Color.Black))
            {
                for (int column = 0; column < 16; column++)
                {
                    for (int row = 0; row < 16; row++)
                    {
                        Color color = emptyColor;
                        // Grids are indexed [layer][column][row], so column is x and row is z; a
                        // standard part wins over a custom one in the same cell.
                        if (inspector.trackGrid[layerIndex][column][row] != null)
                            color = standardTrackPartColor;
                        else if (inspector.customTrackGrid[layerIndex][column][row] != null)
                            color = customTrackPartColor;

                        Pen pen;
                        if (!colorPens.TryGetValue(color, out pen))
                            colorPens.Add(color, pen = new Pen(color));

                        Rectangle rectangle = new Rectangle(column * partSize, row * partSize, partSize, partSize);
                        e.Graphics.FillRectangle(pen.Brush, rectangle);
                        e.Graphics.DrawRectangle(blackPen, rectangle);

                        // Only standard parts get a label; their id is written in hex, padded to
                        // at least two digits.
                        if (inspector.trackGrid[layerIndex][column][row] is Shared.TrackElement trackPart)
                        {
                            e.Graphics.DrawString(trackPart.id.ToString("X2"), font, blackPen.Brush, rectangle.X, rectangle.Y + partSize / 2f);
                        }
                    }
                }
            }

            // The cached pens belong to this call only and are disposed once every cell is drawn.
            foreach (Pen pen in colorPens.Values)
                pen.Dispose();
        }

        /// <summary>
        /// Stores the reference and does not redraw, so the grids show up on the next Paint of a
        /// tab page.
        /// </summary>
        public void LoadLayouts(Inspector inspector)
        {
            this.inspector = inspector;
        }

        private void closeButton_Click(object sender, EventArgs e) => Close();
    }
}
