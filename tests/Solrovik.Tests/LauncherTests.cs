/*
 * Runs the built launcher under mono as its own process, against the Python update-server stub and
 * the development key, then waits for the files it leaves behind. Run sets up the game and update
 * folders plus a config naming the stub's port, then starts the server and the launcher. It hands
 * the launcher's id to a check and always tears down the server, the launcher and any process
 * whose command line names the game folder. Two more tests run the swap helper and the preview
 * renderer directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Solrovik;
using Xunit;

namespace Solrovik.Tests
{
    /// <summary>The launcher run as a program, against the stub update server and the development key.</summary>
    public sealed class LauncherTests
    {
        /// <summary>
        /// Five levels above the test binaries is taken as the top folder holding stubs.
        /// </summary>
        static readonly string Top = Path.GetFullPath(Path.Combine(GameFolder.Bin, "../../../../.."));

        static Process Server(string folder, int port)
        {
            // The stub receives the folder to serve, the port and the development key file as
            // arguments.
            return Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2} \"{3}\"",
                Path.Combine(Top, "stubs/update-server.py"), folder, port, Path.Combine(Top, "stubs/dev-release-key.pem"))) { UseShellExecute = false });
        }

        static void Run(GameFolder game, Action<int> check)
        {
            File.Copy(Path.Combine(GameFolder.Bin, "main.exe"), Path.Combine(game.Root, "main.exe"));
            File.Copy(Path.Combine(GameFolder.Bin, "Solrovik.exe"), Path.Combine(game.Root, "Solrovik.exe"));
            // The updates folder gets the same main.exe, so the install differs only in
            // Data/map.bin and any launcher the test adds.
            File.Copy(Path.Combine(GameFolder.Bin, "main.exe"), Path.Combine(game.Updates, "main.exe"));
            GameFolder.Write(Path.Combine(game.Updates, "Data/map.bin"), new string('m', 300000));
            int port = GameFolder.FreePort();
            // The config points the feed at the port the stub will bind. The launcher later
            // rewrites this file, which the first test checks for GameDirectory.
            GameFolder.Write(Path.Combine(game.Root, "DraveRo.json"), "{\"FeedUrl\":\"http://127.0.0.1:" + port + "/feed.json\"}");
            using (Process server = Server(game.Updates, port))
            using (Process launcher = GameFolder.Mono("Solrovik.exe", game.Root))
            {
                // The finally block runs even when the check fails or times out, so no process
                // outlives the test.
                try { check(launcher.Id); }
                finally
                {
                    server.Kill();
                    if (!launcher.HasExited) launcher.Kill();
                    // Every launcher of this folder, also one that the swap started.
                    foreach (Process process in Process.GetProcesses())
                        try { if (File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(game.Root)) process.Kill(); } catch (Exception) { }
                }
            }
        }

        [Fact]
        public void TheLauncherInstallsTheFeedAndSavesIndexVersionAndConfig()
        {
            using (GameFolder game = new GameFolder())
            {
                File.Copy(Path.Combine(GameFolder.Bin, "Solrovik.exe"), Path.Combine(game.Updates, "Solrovik.exe"));
                // The launcher's update pass is waited on for up to 60 s, until version.json
                // appears.
                Run(game, id => GameFolder.WaitFor(() => File.Exists(Path.Combine(game.Root, ".solrovik/version.json")), 60));
                Assert.Equal(300000, new FileInfo(Path.Combine(game.Root, "Data/map.bin")).Length);
                Assert.True(File.Exists(Path.Combine(game.Root, ".solrovik/index.json")));
                Assert.Contains("GameDirectory", File.ReadAllText(Path.Combine(game.Root, "DraveRo.json")));
            }
        }

        [Fact]
        public void ANewLauncherInTheFeedReplacesTheRunningOneWhichGoesOnWithTheUpdate()
        {
            using (GameFolder game = new GameFolder())
            {
                // Appending 512 zero bytes gives a launcher whose size and hash differ from the
                // installed one, so the feed asks for a swap.
                byte[] other = File.ReadAllBytes(Path.Combine(GameFolder.Bin, "Solrovik.exe")).Concat(new byte[512]).ToArray();
                File.WriteAllBytes(Path.Combine(game.Updates, "Solrovik.exe"), other);
                string installed = Path.Combine(game.Root, "Solrovik.exe");
                Run(game, id =>
                {
                    GameFolder.WaitFor(() => File.Exists(Path.Combine(game.Root, ".solrovik/version.json")), 90);
                    // After the swap, the installed launcher must hold exactly the feed's bytes.
                    Assert.Equal(other, File.ReadAllBytes(installed));
                });
            }
        }

        [Fact]
        public void TheSwapKeepsTheOldLauncherWhenTheStagedOneDoesNotMatch()
        {
            using (GameFolder game = new GameFolder())
            {
                string launcher = Path.Combine(game.Root, "Solrovik.exe");
                File.WriteAllText(launcher, "old launcher");
                GameFolder.Write(Path.Combine(game.Updates, "Solrovik.exe"), "new launcher");
                GameFolder.Write(Path.Combine(game.Updates, "a.txt"), "a");
                Manifest manifest = game.Manifest();
                // The staged blob under the launcher's hash differs from the manifest's launcher
                // text in its last character.
                GameFolder.Write(Path.Combine(game.Root, ".solrovik/staging", manifest.Launcher.Sha256), "new launcheX");
                string stage = Path.Combine(game.Root, ".solrovik/self-test");
                Directory.CreateDirectory(stage);
                File.WriteAllBytes(Path.Combine(stage, "feed.json"), GameFolder.Sign(manifest, GameFolder.Key));
                Core.Extract("swap.exe", Path.Combine(stage, "SolrovikSwap.exe"));
                // The swap gets the game root and the signed feed naming the launcher hash the
                // staged file must match.
                using (Process swap = GameFolder.Mono(string.Format("SolrovikSwap.exe \"{0}\" 0 0 \"{1}\"", game.Root, Path.Combine(stage, "feed.json")), stage))
                {
                    swap.WaitForExit();
                    // Exit code 1 reports the refused swap, and the installed launcher keeps its
                    // old text.
                    Assert.Equal(1, swap.ExitCode);
                }
                Assert.Equal("old launcher", File.ReadAllText(launcher));
            }
        }

        [Fact]
        public void RenderPreviewsDrawsEachStateToANewFolder()
        {
            string output = Path.Combine(Path.GetTempPath(), "solrovik-previews-" + Guid.NewGuid().ToString("N"));
            // Run from the test binaries folder with --render-previews, the launcher must exit
            // with 0 after writing its images into the new folder.
            using (Process render = GameFolder.Mono("Solrovik.exe --render-previews \"" + output + "\"", GameFolder.Bin))
            {
                render.WaitForExit();
                Assert.Equal(0, render.ExitCode);
            }
            // Exactly four PNG files are expected, sorted so the check does not depend on
            // directory listing order.
            Assert.Equal(new[] { "download.png", "idle.png", "ready.png", "settings.png" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            Directory.Delete(output, true);
        }
    }
}
