/*
 * Code-behind for a WPF user control whose constructor only builds the layout defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Vellario.Core.Enums;
using Vellario.Core.Models;

namespace Vellario.App.Views;

public partial class ParentalControlsView : UserControl
{
    public ParentalControlsView() { InitializeComponent(); }
}
