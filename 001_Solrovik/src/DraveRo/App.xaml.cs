/*
 * Either renders previews headlessly, given exactly two arguments starting with
 * "--render-previews", and exits with code 0 or 1, or runs the launcher: a named mutex makes a
 * second copy show a notice and quit, dispatcher exceptions become warnings, and the model loads
 * its data once the window has loaded.
 */
using System.Windows;
using System.Windows.Threading;

namespace DraveRo;

public partial class App : Application
{
    private Mutex? instanceLock;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length == 2 && e.Args[0] == "--render-previews")
        {
            try
            {
                PreviewRenderer.Render(e.Args[1]);
                Shutdown();
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                Shutdown(1);
            }
            return;
        }
        // Held in a field until exit; created is false when another copy already owns the name.
        instanceLock = new Mutex(true, "Local\\DraveRo", out var created);
        if (!created)
        {
            MessageBox.Show("DraveRo is already open.", "Solrovik", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }
        DispatcherUnhandledException += (_, args) =>
        {
            // Marking it handled keeps the launcher running after the warning.
            args.Handled = true;
            MessageBox.Show("The launcher could not finish this operation. Your previous game installation has not been removed.\n\n" + args.Exception.Message, "DraveRo", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        var model = new LauncherViewModel(false);
        var window = new MainWindow { DataContext = model };
        MainWindow = window;
        window.Loaded += async (_, _) => await model.InitializeAsync();
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null in preview mode, which returns before the mutex is made.
        instanceLock?.Dispose();
        base.OnExit(e);
    }
}
