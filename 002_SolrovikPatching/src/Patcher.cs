using System.ComponentModel;
using System.Diagnostics;
using Solrovik.VendorCore;

namespace Solrovik.Patching;

public static class GameRuntime
{
    public static readonly string[] ProcessNames = { "Solrovik", "Emberveil", "Emberveil-Win64-Shipping", "Emberveil-Win64-Development" };

    public static ProcessStartInfo CreateLaunchInfo(InstalledRelease release, string userDirectory)
    {
        var userRoot = Safety.FullRoot(userDirectory);
        var gameRoot = Safety.FullRoot(release.DirectoryPath);
        // Rejects a settings folder equal to or nested inside the release folder, since that
        // folder is replaced on update. Appending the separator keeps a sibling like "Game2" from
        // matching "Game".
        if (userRoot.Equals(gameRoot, StringComparison.OrdinalIgnoreCase) || userRoot.StartsWith(gameRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Player settings must remain outside replaceable game releases.");
        return new ProcessStartInfo(release.ExecutablePath)
        {
            WorkingDirectory = gameRoot,
            UseShellExecute = false,
            ArgumentList = { "-UserDir=" + userRoot + Path.DirectorySeparatorChar }
        };
    }

    public static void AssertStopped(string managedRoot)
    {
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
                    if (location != null && Path.GetFullPath(location).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Close Solrovik before updating. Its game process is still running.");
                }
            }
        }
    }
}

public sealed class UpdateCheck
{
    internal UpdateCheck(ReleaseManifest manifest, InstalledRelease? installed, byte[] envelope) => (Manifest, Installed, SignedEnvelope) = (manifest, installed, envelope);
    public ReleaseManifest Manifest { get; }
    public InstalledRelease? Installed { get; }
    /// <summary>
    /// With nothing installed an update is always offered; otherwise only a strictly higher
    /// sequence counts.
    /// </summary>
    public bool UpdateAvailable => Installed is null || Manifest.Sequence > Installed.Sequence;
    internal byte[] SignedEnvelope { get; }
}
