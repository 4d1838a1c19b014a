/*
 * Applies the shared theme to the report window and then loads its markup.
 */
using LorroFen.Themes;
using LorroFen.ViewModels.BIM;

namespace LorroFen.Views.BIM
{
    public partial class LinkReportView : System.Windows.Window
    {
        public LinkReportView()
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
        }
    }
}
