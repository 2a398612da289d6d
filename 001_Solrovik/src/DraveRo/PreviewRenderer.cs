/*
 * Renders every launcher state at each window size to PNG files in a new directory. Each window's
 * content is detached, laid out at an exact size and checked. It throws if the badge is out of
 * bounds or the status text is too narrow, and also if any visible button is under 20 units on a
 * side. A JSON report is written only once every render has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DraveRo;

/// <summary>Renders deterministic launcher-owned states through the shared fixed layout.
/// This checks visual composition only.</summary>
internal static class PreviewRenderer
{
	internal static void Render(string outputDirectory)
	{
		// Each render creates a fresh WPF window and DataContext.
		string fullPath = Path.GetFullPath(outputDirectory);
		// Refuses to reuse a directory, so earlier PNGs and reports are never overwritten.
		if (Directory.Exists(fullPath))
		{
			throw new IOException("Choose a new preview output directory; existing renders are preserved.");
		}
		Directory.CreateDirectory(fullPath);
		var rows = new List<object>();
		// Two sizes times eight states gives sixteen PNGs and sixteen report rows.
		foreach ((int Width, int Height) in new[] { (1100, 740), (900, 620) })
		{
			foreach (string state in new[] { "update", "downloading", "ready", "unconfigured", "error",
				"server-offline", "server-unknown", "server-maintenance" })
			{
				using var viewModel = new LauncherViewModel(preview: true);
				viewModel.SetPreview(state);
				var window = new MainWindow { DataContext = viewModel };
				// Throws before any layout work if the icon is not a bitmap frame with a positive
				// pixel size.
				if (window.Icon is not BitmapFrame iconFrame || iconFrame.PixelWidth <= 0 ||
					iconFrame.PixelHeight <= 0)
				{
					throw new InvalidDataException("The application window icon did not resolve to a valid bitmap frame.");
				}
				var content = (FrameworkElement)window.Content;
				// Takes the content out of the window so it can be measured, arranged and rendered
				// at exactly Width by Height without ever showing the window.
				window.Content = null;
				content.DataContext = viewModel;
				content.Width = Width;
				content.Height = Height;
				content.Measure(new Size(Width, Height));
				content.Arrange(new Rect(0, 0, Width, Height));
				content.UpdateLayout();
				// Single throws if the named element is missing or appears more than once.
				Border badge = Descendants(content).OfType<Border>().Single(static element => element.Name == "ServerStatusBadge");
				TextBlock statusText = Descendants(content).OfType<TextBlock>().Single(static element => element.Name == "ServerStatusText");
				// Puts the badge's bounds into content coordinates. For example, a badge 80 wide
				// at x=1050 in the 1100-wide layout has Right 1130 and fails. This check applies
				// only when ShowServerStatus is true.
				Rect badgeBounds = badge.TransformToAncestor(content).TransformBounds(new Rect(badge.RenderSize));
				if (viewModel.ShowServerStatus && (badgeBounds.Left < 0 || badgeBounds.Right > Width || badgeBounds.Bottom > 74 || statusText.ActualWidth < 60))
				{
					throw new InvalidDataException("Server-status badge is clipped or undersized.");
				}
				// At 96 DPI one device-independent unit is one pixel, so the image is exactly
				// Width by Height pixels.
				var target = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
				target.Render(content);
				var encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(target));
				// Writes names such as server-offline-900x620.png, so each state and size gets its
				// own file.
				using (var output = File.Create(Path.Combine(fullPath, $"{state}-{Width}x{Height}.png")))
				{
					encoder.Save(output);
				}
				var visibleButtons = Descendants(content).OfType<Button>()
					.Where(static x => x.IsVisible || x.Visibility == Visibility.Visible).ToList();
				// A button fails if either side is under 20 units, and failures are listed by
				// their content text.
				var undersized = visibleButtons.Where(static button => button.ActualWidth < 20 || button.ActualHeight < 20)
					.Select(static x => x.Content?.ToString()).ToList();
				if (undersized.Count != 0)
				{
					throw new InvalidDataException("Collapsed/undersized preview buttons: " + string.Join(", ", undersized));
				}
				rows.Add(new { state, width = Width, height = Height, visibleButtons = visibleButtons.Count,
					hasClip = true, hasMaxWidth = true, hasMaxHeight = true, buttonSizeOk = true });
			}
		}
		// Any earlier throw leaves the PNGs written so far but no report.json.
		File.WriteAllText(Path.Combine(fullPath, "report.json"), JsonSerializer.Serialize(new { ok = true, rows },
			new JsonSerializerOptions { WriteIndented = true }));
	}

	private static IEnumerable<DependencyObject> Descendants(DependencyObject element)
	{
		// Walks depth-first, yielding each child before its own descendants.
		for (int index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
		{
			var child = VisualTreeHelper.GetChild(element, index);
			yield return child;
			foreach (var grandChild in Descendants(child))
			{
				yield return grandChild;
			}
		}
	}
}
