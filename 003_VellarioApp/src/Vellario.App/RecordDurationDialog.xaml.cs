/*
 * Modal dialog that offers recording lengths from 30 minutes to 8 hours in half-hour steps and
 * preselects the saved default. The caller reads DurationMinutes only after ShowDialog returns
 * true.
 */
using System.Windows;
using Vellario.Core.Models;

namespace Vellario.App;

/// <summary>Asks how long to record a program or channel for.</summary>
public partial class RecordDurationDialog : Window
{
    public int DurationMinutes { get; private set; }

    private record DurationChoice(int Minutes, string Label);

    public RecordDurationDialog(Channel channel)
    {
        InitializeComponent();
        ChannelText.Text = channel.Name;

        // i runs from 1 to 16, giving 30, 60, and so on up to 480 minutes.
        var choices = Enumerable.Range(1, 16)
            .Select(i => new DurationChoice(i * 30, Format(i * 30)))
            .ToList();
        DurationBox.ItemsSource = choices;

        int def = RecordingSettings.Load().DefaultDurationMinutes;
        // A saved default that is not on the list, such as 45, falls back to 60.
        DurationBox.SelectedValue = choices.Any(x => x.Minutes == def) ? def : 60;
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the dialog stays open.
        if (DurationBox.SelectedValue is int minutes)
        {
            DurationMinutes = minutes;
            DialogResult = true;
        }
    }

    /// <summary>
    /// 30 gives "30 minutes", 60 gives "1 hour", 90 gives "1½ hours" and 120 gives "2 hours".
    /// </summary>
    private static string Format(int m) => m >= 60
        ? (m % 60 == 0 ? $"{m / 60} hour{(m == 60 ? "" : "s")}" : $"{m / 60}½ hours")
        : $"{m} minutes";
}
