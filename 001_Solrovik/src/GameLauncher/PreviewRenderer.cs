/*
 * Renders the launcher's main window offscreen for every pairing of three sizes and seven preview
 * states, checking the layout before saving each as a PNG. Each pass builds a fresh simulated view
 * model and window, then lays out the window's content at a fixed size without showing the window.
 * Any failed check throws and stops the run, so report.json is written only after every pairing
 * passes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GameLauncher;

internal static class PreviewRenderer
{
    internal static void Render(string directory)
    {
        var output = Path.GetFullPath(directory);
        // Refusing an existing path keeps this run's screenshots apart from earlier ones;
        // CreateNew on each PNG also fails on a name collision.
        if (Directory.Exists(output) || File.Exists(output)) throw new IOException("Preview output must be a new directory.");
        Directory.CreateDirectory(output);
        var records = new List<object>();
        var sizes = new[] { (1120, 720), (900, 630), (760, 440) };
        var states = new[] { "install", "update", "downloading", "ready", "error", "running", "verifying" };
        foreach (var size in sizes)
        foreach (var state in states)
        {
            using var model = new LauncherViewModel(preview: true);
            model.SetPreview(state);
            var window = new MainWindow { DataContext = model };
            // The icon must have decoded into a bitmap frame with nonzero pixel width, or the run
            // aborts.
            if (window.Icon is not BitmapFrame { PixelWidth: > 0 }) throw new InvalidDataException("The window icon did not load.");
            var root = (FrameworkElement)window.Content;
            // Detaching the content lets it be measured and arranged as a standalone root, and
            // because it no longer inherits the window's context, the model is set on it directly.
            window.Content = null;
            root.DataContext = model;
            root.Width = size.Item1;
            root.Height = size.Item2;
            root.Measure(new Size(size.Item1, size.Item2));
            root.Arrange(new Rect(0, 0, size.Item1, size.Item2));
            root.UpdateLayout();
            var buttons = Descendants(root).OfType<Button>().ToList();
            foreach (var button in buttons)
            {
                // Bounds are taken relative to the root, so a button counts as clipped when any
                // edge leaves 0 to width or 0 to height.
                var visible = button.TransformToAncestor(root).TransformBounds(new Rect(button.RenderSize));
                if (button.ActualHeight < 36 || button.ActualWidth < 40 || visible.Left < 0 || visible.Top < 0 || visible.Right > size.Item1 || visible.Bottom > size.Item2)
                    throw new InvalidDataException($"A launcher action is clipped or too small: {button.Content}");
            }
            var primary = buttons.Single(x => x.Name == "PrimaryAction");
            if (!Equals(primary.Content, model.ActionLabel)) throw new InvalidDataException("Primary action binding failed.");
            if (model.ShowProgress)
            {
                var details = Descendants(root).OfType<StackPanel>().Single(x => x.Name == "ProgressDetails");
                var visible = details.TransformToAncestor(root).TransformBounds(new Rect(details.RenderSize));
                var action = primary.TransformToAncestor(root).TransformBounds(new Rect(primary.RenderSize));
                // The details must end above the primary action's top, with 0.01 tolerance for
                // rounding: a details bottom of 500.005 against an action top of 500 passes.
                if (details.ActualHeight < 40 || visible.Height < 28 || visible.Bottom > action.Top + 0.01 || visible.Top < 0)
                    throw new InvalidDataException("Progress details are obscured.");
            }
            var bitmap = new RenderTargetBitmap(size.Item1, size.Item2, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new FileStream(Path.Combine(output, $"{state}-{size.Item1}x{size.Item2}.png"), FileMode.CreateNew)) encoder.Save(stream);
            // The flags are constants because this line is reached only after every check has
            // passed.
            records.Add(new { State = state, Width = size.Item1, Height = size.Item2, Action = primary.Content, Buttons = buttons.Count, AllButtonsWithinBounds = true, IconLoaded = true, ProgressObscured = false, Clipped = false });
        }
        File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new { Success = true, Screenshots = records }, new JsonSerializerOptions { WriteIndented = true }));
    }
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        // Walks the visual tree depth-first, yielding each child before its own descendants; the
        // starting element itself is not yielded.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var x in Descendants(child)) yield return x;
        }
    }
}
