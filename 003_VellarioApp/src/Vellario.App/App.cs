/*
 * Builds the database path in a Lame-O folder under local application data, then initializes the
 * database. The main window is shown only if initialization succeeds; otherwise the error is
 * reported and the application shuts down.
 */
using System.IO;
using System.Windows;
using Vellario.Data.Database;

namespace Vellario.App;

public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnStartup, before any window exists.
    /// </summary>
    public static VellarioDatabase Database { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lame-O");
        var path = Path.Combine(folder, "vellario.db");
        Database = new VellarioDatabase(path);
        try
        {
            await Database.InitializeAsync();
            new MainWindow().Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Database initialization failed:\n" + ex.Message, "Lame-O", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }
}
