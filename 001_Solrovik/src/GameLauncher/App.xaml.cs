/*
 * Starts either a command-line preview-rendering mode or the single-copy launcher window. A named
 * mutex is held until exit to turn away a second copy. The window gets a view model that receives
 * unhandled UI-thread errors and is initialized once the window has loaded.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace GameLauncher;

public partial class App : System.Windows.Application
{
    Mutex? instanceLock;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Preview mode needs exactly two arguments with the flag first; exit code 1 signals a
        // failed render.
        if (e.Args.Length == 2 && e.Args[0] == "--render-previews")
        {
            try { PreviewRenderer.Render(e.Args[1]); Shutdown(); }
            catch (Exception error) { Console.Error.WriteLine(error); Shutdown(1); }
            return;
        }
        // The Local\ prefix limits the name to the current session; owned is false when it already
        // exists.
        instanceLock = new Mutex(true, @"Local\SolrovikOnlineLauncher", out bool owned);
        if (!owned) { System.Windows.MessageBox.Show("DraveRo is already open.", "Solrovik", MessageBoxButton.OK, MessageBoxImage.Information); Shutdown(); return; }
        LauncherViewModel model = new(false);
        MainWindow window = new() { DataContext = model };
        MainWindow = window;
        // Marking the error handled keeps the app running after the model reports it.
        DispatcherUnhandledException += (_, args) => { args.Handled = true; model.ReportUnexpectedError(args.Exception); };
        window.Loaded += async (_, _) => await model.InitializeAsync();
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        instanceLock?.Dispose();
        base.OnExit(e);
    }
}
