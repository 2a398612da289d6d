/*
 * Main window that limits its size to the screen work area and scales its content down to fit.
 * Closing is cancelled while the view model is busy or has a launch pending. Close is then stored
 * in CloseWhenIdle so the window can be closed later, and the model is disposed after the window
 * closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GameLauncher;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Rect workArea = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, workArea.Width);
        MinHeight = Math.Min(MinHeight, workArea.Height);
        MaxWidth = workArea.Width; MaxHeight = workArea.Height;
        Width = Math.Min(Width, MaxWidth); Height = Math.Min(Height, MaxHeight);
        ShellHost.SizeChanged += (_, args) =>
        {
            // Example: a 450x630 host gives min(1, 0.5, 1) = 0.5. Content never scales above its
            // 900x630 design size.
            double scale = Math.Min(1, Math.Min(args.NewSize.Width / 900, args.NewSize.Height / 630));
            // A zero size, for example a collapsed host, would give a zero transform, so it is
            // skipped.
            if (scale > 0) ShellRoot.LayoutTransform = new ScaleTransform(scale, scale);
        };
        Closing += OnClosing;
        Closed += (_, _) => (DataContext as LauncherViewModel)?.Dispose();
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        if (DataContext is not LauncherViewModel model) return;
        if (model.IsBusy)
        {
            model.Cancel();
            e.Cancel = true;
            model.CloseWhenIdle = Close;
        }
        else if (model.IsLaunchPending)
        {
            model.WaitForLaunch();
            e.Cancel = true;
            model.CloseWhenIdle = Close;
        }
    }
}
