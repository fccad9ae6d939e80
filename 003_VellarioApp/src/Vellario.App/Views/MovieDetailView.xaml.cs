/*
 * WPF user control with no logic beyond loading its XAML markup.
 */
using System.Windows.Controls;

namespace Vellario.App.Views;

public partial class MovieDetailView : UserControl
{
    public MovieDetailView()
    {
        // Builds the control's visual elements from its paired XAML file.
        InitializeComponent();
    }
}
