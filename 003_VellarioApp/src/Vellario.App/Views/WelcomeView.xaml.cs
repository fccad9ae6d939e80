/*
 * WPF view code-behind that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Vellario.App.Views;

public partial class WelcomeView
{
    public WelcomeView()
    {
        // Builds the markup-declared controls; without it the view stays empty.
        InitializeComponent();
    }
}
