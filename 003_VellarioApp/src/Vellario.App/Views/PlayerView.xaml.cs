/*
 * WPF user control code-behind that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Vellario.App.Views;

public partial class PlayerView : System.Windows.Controls.UserControl
{
    public PlayerView()
    {
        // Named XAML elements stay null until InitializeComponent has run.
        InitializeComponent();
    }
}
