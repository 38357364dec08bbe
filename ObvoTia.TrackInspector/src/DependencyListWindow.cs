using System.Linq;
using System.Windows.Forms;

namespace ObvoTia.TrackInspector
{
    public partial class DependencyListWindow : Form
    {
        public DependencyListWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reset list to the distinct ids of the given elements
        /// </summary>
        public void RefreshList(System.Collections.Generic.IEnumerable<Shared.CustomTrackElement> elements)
        {
            // Also drops the designer's placeholder items.
            dependencyList.Items.Clear();
            // Skips null elements; each id appears once, in first-seen order.
            foreach (string id in elements.Where(o => o != null).Select(o => o.id).Distinct())
                dependencyList.Items.Add(id);
        }
    }
}
