/*
 * Limits the window to the screen's work area and, while the view model is busy, turns a close
 * request into a cancel request instead of closing.
 */
using System.ComponentModel;
using System.Windows;

namespace DraveRo;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		InitializeComponent();
		// Defensive ceiling only; the measured work area prevents the initial open
		// from growing off-screen.
		MaxWidth = SystemParameters.WorkArea.Width;
		MaxHeight = SystemParameters.WorkArea.Height;
		Closing += OnClosing;
		Closed += delegate
		{
			(DataContext as LauncherViewModel)?.Dispose();
		};
	}

	private void OnClosing(object? sender, CancelEventArgs e)
	{
		if (DataContext is LauncherViewModel { IsBusy: true } viewModel)
		{
			viewModel.Cancel();
			// Stops this close and hands Close to the view model as CloseWhenIdle, so it can
			// finish the close later.
			e.Cancel = true;
			viewModel.CloseWhenIdle = Close;
		}
	}
}
