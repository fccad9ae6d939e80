using System.Windows.Controls;
namespace Vellario.App.Views;
public partial class SeriesDetailView:UserControl{public SeriesDetailView(){InitializeComponent();}}
