/*
 * Checks the per-user settings folder and the game folder, then builds a hidden cmd.exe command
 * that runs the launcher script with every stream redirected. Launches still starting are kept in
 * a shared dictionary keyed by folder, which IsStarting reads under the Gate lock after pruning
 * finished entries. AssertStopped refuses updates while IsRunning reports the given root in use.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Solrovik.Patching;

public static class GameRuntime
{
	public static readonly string[] ProcessNames = ["SolrovikACFBaseline"];
	private static readonly object Gate = new();
	/// <summary>
	/// Keys are launch folders compared case-insensitively, as Windows paths are.
	/// </summary>
	private static readonly Dictionary<string, PendingLaunch> Starting = new(StringComparer.OrdinalIgnoreCase);
	private sealed class PendingLaunch(Process process)
	{
		public Process Process { get; } = process;
		public bool Retained { get; set; }
	}
	public static string UserDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solrovik", "Online", "User");
	/// <summary>
	/// Removes only entries that are both Retained and exited, and disposes their Process; an
	/// exited entry that isn't Retained stays listed. It loops over a ToArray copy because removing
	/// from a Dictionary while enumerating it would throw, and it is called under Gate.
	/// </summary>
	private static void PruneCompletedLaunches()
	{
		foreach (var entry in Starting.ToArray())
		{
			if (!entry.Value.Retained || !entry.Value.Process.HasExited)
				continue;
			Starting.Remove(entry.Key);
			entry.Value.Process.Dispose();
		}
	}
	public static ProcessStartInfo CreateLaunchInfo(InstalledRelease release, string userDirectory)
	{
		// Only the one fixed per-user settings path is accepted.
		if (!Safety.FullRoot(userDirectory).Equals(Safety.FullRoot(UserDirectory), StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("Solrovik uses its existing per-user Online settings folder.");
		var root = Safety.FullRoot(release.DirectoryPath);
		// Percent signs and quotes could change how cmd.exe reads the command line, so they are
		// refused along with control characters and UNC paths.
		if (root.Contains('%') || root.Contains('"') || root.Any(char.IsControl) || root.StartsWith(@"\\", StringComparison.Ordinal))
			throw new InvalidDataException("Choose a local game folder without percent signs or control characters.");
		foreach (var relative in new[] { "Start Solrovik.cmd", "Launcher/Launch-SolrovikOnline.ps1", "Payload/SolrovikACFBaseline/Binaries/Win64/SolrovikACFBaseline.exe" })
			if (!File.Exists(Safety.Child(root, relative)))
				throw new FileNotFoundException("The verified portable launcher is incomplete. Repair the installation.");
		// /d skips AutoRun commands, /v:off turns off delayed expansion, and /s /c strips only the
		// outer quote pair.
		return new(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
		{
			// Two quote layers are intentional: the outer quotes survive cmd.exe
			// stripping, while the inner quotes keep Windows spaces inside a single
			// Solrovik.cmd argument.
			Arguments = "/d /v:off /s /c \"\"" + Path.Combine(root, "Start Solrovik.cmd") + "\"\"",
			WorkingDirectory = root,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};
	}
	public static bool IsStarting(string managedRoot)
	{
		// A separator is added to both sides so that C:\Game doesn't match C:\Games, because
		// "C:\Games\" does not start with "C:\Game\".
		var root = Safety.FullRoot(managedRoot) + Path.DirectorySeparatorChar;
		lock (Gate)
		{
			PruneCompletedLaunches();
			return Starting.Any(entry =>
				!entry.Value.Process.HasExited &&
				(entry.Key + Path.DirectorySeparatorChar).StartsWith(
					root,
					StringComparison.OrdinalIgnoreCase));
		}
	}
	/// <summary>
	/// True while a launch from the folder is starting, or a process named in ProcessNames runs
	/// from inside it.
	/// </summary>
	public static bool IsRunning(string managedRoot)
	{
		if (IsStarting(managedRoot))
			return true;
		// The trailing separator makes the prefix test match only paths inside the managed folder.
		var root = Safety.FullRoot(managedRoot) + Path.DirectorySeparatorChar;
		foreach (var name in ProcessNames)
		{
			foreach (var process in Process.GetProcessesByName(name))
			{
				using (process)
				{
					string? location;
					// Reading another process's main module can fail on access or exit; a process
					// that has exited is skipped, otherwise the update is refused rather than
					// guessed.
					try { location = process.MainModule?.FileName; }
					catch (Exception exception) when (exception is Win32Exception or InvalidOperationException) { if (process.HasExited) continue; throw new IOException("Close the game before updating; its running path could not be verified."); }
					if (location != null && Path.GetFullPath(location).StartsWith(root, StringComparison.OrdinalIgnoreCase))
						return true;
				}
			}
		}
		return false;
	}
	/// <summary>
	/// Starts the verified launcher script and keeps it listed as starting under its folder; the
	/// returned handle, once disposed, lets the entry be pruned after the process exits.
	/// </summary>
	public static async Task<IDisposable> LaunchAsync(InstalledRelease release, string userDirectory, CancellationToken token)
	{
		var info = CreateLaunchInfo(release, userDirectory);
		var process = await Task.Run(() => Process.Start(info), token) ?? throw new IOException("Solrovik could not be started.");
		process.StandardInput.Close();
		_ = DrainAsync(process.StandardOutput);
		_ = DrainAsync(process.StandardError);
		var pending = new PendingLaunch(process);
		lock (Gate)
		{
			PruneCompletedLaunches();
			Starting[Safety.FullRoot(release.DirectoryPath)] = pending;
		}
		return new Retainer(pending);
	}
	private sealed class Retainer(PendingLaunch pending) : IDisposable
	{
		public void Dispose() { lock (Gate) pending.Retained = true; }
	}
	public static void AssertStopped(string managedRoot)
	{
		if (IsRunning(managedRoot))
			throw new IOException("Close Solrovik before updating. Its game or verified launcher is still running.");
	}
	/// <summary>
	/// Reads the stream to its end and drops the text, so a child writing to a full pipe isn't
	/// blocked; a failed or disposed stream ends it quietly.
	/// </summary>
	private static async Task DrainAsync(StreamReader reader)
	{
		var buffer = new char[4096];
		try
		{
			while (await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false) != 0)
			{
			}
		}
		catch (Exception ex) when (ex is IOException or ObjectDisposedException)
		{ }
	}
}
