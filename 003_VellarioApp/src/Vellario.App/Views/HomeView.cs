/*
 * WPF user control whose layout comes from its XAML markup.
 */
using System.Windows.Controls;

namespace Vellario.App.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            // Builds the markup-defined content; without it the control renders empty.
            InitializeComponent();
        }
    }
}
