/*
 * Drives the launcher core against a temporary GameFolder and its loopback feed. The tests cover
 * updating with the verified-file index, full verification, a cancelled download, rollback of a
 * half-applied install, refusal of bad feeds and paths, detection of a running game, and the
 * settings store. Each test that touches files builds its own GameFolder, so no test sees
 * another's files. The settings test uses a fresh registry subkey instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Solrovik;
using Xunit;

namespace Solrovik.Tests
{
    public sealed class CoreTests
    {
        [Fact]
        public void UpdateInstallsChangedFilesOnceAndTheIndexSkipsHashingNextRun()
        {
            using (GameFolder game = new GameFolder())
            {
                GameFolder.Write(Path.Combine(game.Root, "Data/a.txt"), "old");
                GameFolder.Write(Path.Combine(game.Updates, "Data/a.txt"), "new content");
                GameFolder.Write(Path.Combine(game.Updates, "Data/copy.txt"), "new content");
                GameFolder.Write(Path.Combine(game.Updates, "main.exe"), "game");
                CheckStats first = new CheckStats();
                List<Entry> changed = game.Update(false, first);
                Assert.Equal(3, changed.Count);
                // Both Data entries hold the same text, so the download plan keeps only one of
                // them. The copy is still installed, as the next line checks.
                Assert.Single(Core.DownloadPlan(changed.Where(e => e.Path.StartsWith("Data/")).ToList()));
                Assert.Equal("new content", File.ReadAllText(Path.Combine(game.Root, "Data/copy.txt")));
                // The update steps end with state cleanup, so no staging folder is left after a
                // successful run.
                Assert.False(Directory.Exists(Path.Combine(game.Root, ".solrovik/staging")));

                CheckStats second = new CheckStats();
                Assert.Empty(game.Update(false, second));
                // Nothing changed, so all three files are taken from the index without being
                // hashed.
                Assert.Equal(0, second.HashedFiles);
                Assert.Equal(3, second.CachedFiles);
            }
        }

        [Fact]
        public void FullVerificationHashesEveryFileAndRestoresADamagedOne()
        {
            using (GameFolder game = new GameFolder())
            {
                GameFolder.Write(Path.Combine(game.Updates, "main.exe"), "game");
                GameFolder.Write(Path.Combine(game.Updates, "Data/a.txt"), "abcdef");
                game.Update(false, new CheckStats());
                string file = Path.Combine(game.Root, "Data/a.txt");
                DateTime stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // A fixed write time lets the file be tampered with later while keeping the
                // timestamp the index recorded.
                File.SetLastWriteTimeUtc(file, stamp);
                game.Update(false, new CheckStats());
                File.WriteAllText(file, "abcdeX");
                // The size and timestamp now match the index, so a normal check trusts the index
                // and misses the changed last byte.
                File.SetLastWriteTimeUtc(file, stamp);

                Assert.Empty(game.Update(false, new CheckStats()));
                CheckStats stats = new CheckStats();
                // A full check hashes both files, finds the changed one and installs the feed's
                // content again.
                Assert.Equal("Data/a.txt", game.Update(true, stats).Single().Path);
                Assert.Equal(2, stats.HashedFiles);
                Assert.Equal("abcdef", File.ReadAllText(file));
            }
        }

        [Fact]
        public void CancelStopsADownloadAndInstallsNothing()
        {
            using (GameFolder game = new GameFolder())
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                // 4 << 20 is 4,194,304 zero bytes, large enough that the download reports progress
                // before finishing.
                File.WriteAllBytes(Path.Combine(game.Updates, "big.bin"), new byte[4 << 20]);
                Entry big = GameFolder.EntryOf(game.Updates, "big.bin");
                // The final callback cancels the token the first time it runs, so the download is
                // stopped partway through.
                Assert.ThrowsAny<OperationCanceledException>(() => Core.Download(game.Feed, big, game.Root, cancel.Token, null, n => cancel.Cancel()));
                // The cancelled download leaves no staged blob under its hash, and nothing is
                // installed.
                Assert.False(File.Exists(Path.Combine(game.Root, ".solrovik/staging", big.Sha256)));
                Assert.False(File.Exists(Path.Combine(game.Root, "big.bin")));
            }
        }

        [Fact]
        public void AnInstallCutOffHalfWayIsRolledBackOnTheNextRun()
        {
            using (GameFolder game = new GameFolder())
            {
                GameFolder.Write(Path.Combine(game.Root, "a.txt"), "old a");
                GameFolder.Write(Path.Combine(game.Updates, "a.txt"), "new a");
                GameFolder.Write(Path.Combine(game.Updates, "b.txt"), "new b");
                GameFolder.Write(Path.Combine(game.Updates, "c.txt"), "new c");
                List<Entry> files = game.Manifest().Files;
                // All three files are staged first, so the failure can only come from Apply.
                foreach (Entry e in files) Core.Download(game.Feed, e, game.Root, CancellationToken.None, null, null);
                // The callback throws when n is 2. By then b.txt is already in place, as the next
                // line checks.
                Assert.Throws<IOException>(() => Core.Apply(game.Root, files, (n, path) => { if (n == 2) throw new IOException("power cut"); }));
                Assert.Equal("new b", File.ReadAllText(Path.Combine(game.Root, "b.txt")));

                // Recover undoes the cut-off transaction: a.txt gets its old text back, b.txt (new
                // in this update) is removed, and no transaction folder remains.
                Core.Recover(game.Root);
                Assert.Equal("old a", File.ReadAllText(Path.Combine(game.Root, "a.txt")));
                Assert.False(File.Exists(Path.Combine(game.Root, "b.txt")));
                Assert.Empty(Directory.GetDirectories(Core.Transactions(game.Root)));
            }
        }

        [Fact]
        public void AFeedWithABadSignatureOrAnUnsafePathIsRefused()
        {
            using (GameFolder game = new GameFolder())
            {
                GameFolder.Write(Path.Combine(game.Updates, "a.txt"), "a");
                Manifest manifest = game.Manifest();
                // A feed signed with a different, freshly made key must fail the signature check.
                Assert.Throws<CryptographicException>(() => Core.ReadFeed(GameFolder.Sign(manifest, new RSACryptoServiceProvider(2048)), GameFolder.PublicKey));
                // Even with a valid signature, the feed is refused when an entry path leads out of
                // the install root.
                manifest.Files[0].Path = "../outside.txt";
                Assert.Throws<InvalidDataException>(() => Core.ReadFeed(GameFolder.Sign(manifest, GameFolder.Key), GameFolder.PublicKey));
                // Bytes that are not an envelope at all are rejected as invalid data.
                Assert.Throws<InvalidDataException>(() => Core.ReadFeed(new byte[] { 1, 2, 3 }, GameFolder.PublicKey));
                Assert.Throws<InvalidDataException>(() => Core.SafePath(game.Root, "Data/../../x"));
                Assert.Throws<InvalidDataException>(() => Core.FeedUri("ftp://127.0.0.1/feed.json"));
            }
        }

        [Fact]
        public void ARunningGameIsFoundAndKeepsPlayFromStartingAgain()
        {
            using (GameFolder game = new GameFolder())
            {
                string main = Path.Combine(game.Root, "main.exe");
                File.Copy(Path.Combine(GameFolder.Bin, "main.exe"), main);
                // With no game running yet, EnsureClosed must pass.
                Core.EnsureClosed(game.Root);
                // The copied game is started under mono by its full path and polled for up to ten
                // seconds until GameProcesses reports it.
                using (Process running = GameFolder.Mono("\"" + main + "\"", game.Root))
                {
                    try
                    {
                        GameFolder.WaitFor(() => Core.GameProcesses(game.Root).Count > 0, 10);
                        Assert.Throws<IOException>(() => Core.EnsureClosed(game.Root));
                    }
                    finally { running.Kill(); running.WaitForExit(); }
                }
            }
        }

        [Fact]
        public void GameSettingsSaveToTheRegistryAndAnInvalidValueChangesNothing()
        {
            // A fresh subkey per run keeps each run from seeing settings saved by another.
            GameSettingsStore store = new GameSettingsStore(@"Software\SolrovikTests\" + Guid.NewGuid().ToString("N"));
            // A key with nothing saved yet loads resolution 1.
            Assert.Equal(1, store.Load().Resolution);
            store.Save(new GameOptions { Resolution = 8, WindowMode = 0, SoundOnOff = 0, MusicOnOff = 1, ColorDepth = 1 });
            GameOptions saved = store.Load();
            Assert.Equal(new[] { 8, 0, 0, 1, 1 }, new[] { saved.Resolution, saved.WindowMode, saved.SoundOnOff, saved.MusicOnOff, saved.ColorDepth });
            // Resolution 9 is rejected, and the values saved before stay in place.
            Assert.Throws<InvalidDataException>(() => store.Save(new GameOptions { Resolution = 9 }));
            Assert.Equal(8, store.Load().Resolution);
        }
    }
}
