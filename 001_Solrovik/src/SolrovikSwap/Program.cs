/*
 * Standalone helper that replaces the launcher executable. It waits for the old launcher process
 * to exit, reads the launcher entry from the payload of a saved feed file, and checks the staged
 * copy's size and hash. It then swaps the file in through .new and .old names and starts the new
 * launcher. Arguments are the game folder, the old process id, its start time in UTC ticks, and
 * the feed file path. Any failure is appended to .solrovik/launcher.log and returns exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SolrovikSwap
{
    /// <summary>
    /// Minimal shapes of the feed JSON, holding only the fields this program reads.
    /// </summary>
    sealed class Entry { public string Path, Sha256; public long Size; }
    sealed class Manifest { public Entry Launcher; }
    sealed class Envelope { public string Payload; }

    static class Program
    {
        static int Main(string[] args)
        {
            string root = args[0];
            try
            {
                WaitForExit(int.Parse(args[1]), long.Parse(args[2]));
                JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
                string payload = Encoding.UTF8.GetString(Convert.FromBase64String(json.Deserialize<Envelope>(File.ReadAllText(args[3])).Payload));
                Entry launcher = json.Deserialize<Manifest>(payload).Launcher;
                // The launcher must be a plain file name directly in the game folder: no slash,
                // backslash or colon, and no leading dot.
                if (launcher == null || string.IsNullOrEmpty(launcher.Path) || launcher.Path.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || launcher.Path.StartsWith("."))
                    throw new InvalidDataException("The feed names no launcher.");
                string staged = Path.Combine(root, ".solrovik", "staging", launcher.Sha256);
                if (!Matches(staged, launcher)) throw new InvalidDataException("The staged launcher does not match the feed.");
                string target = Path.Combine(root, launcher.Path), fresh = target + ".new", old = target + ".old";
                // The staged file is copied rather than moved and then checked again, so a bad
                // copy never replaces the running launcher.
                File.Copy(staged, fresh, true);
                if (!Matches(fresh, launcher)) throw new InvalidDataException("The copied launcher does not match the feed.");
                // Removes any .old file left by an earlier run, then moves the current launcher
                // aside.
                if (File.Exists(old)) File.Delete(old);
                if (File.Exists(target)) File.Move(target, old);
                // If the new file cannot be moved in, the old launcher is put back when the target
                // is still missing, and the error is rethrown.
                try { File.Move(fresh, target); }
                catch { if (File.Exists(old) && !File.Exists(target)) File.Move(old, target); throw; }
                // Deleting .old can fail while that file is still in use. That is ignored, and the
                // next swap removes it at the step above.
                try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                Process.Start(new ProcessStartInfo(target) { WorkingDirectory = root, UseShellExecute = true });
                return 0;
            }
            catch (Exception error)
            {
                try { File.AppendAllText(Path.Combine(root, ".solrovik", "launcher.log"), DateTimeOffset.Now.ToString("o") + " swap: " + error + Environment.NewLine); } catch { }
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }

        /// <summary>
        /// Polls every 250 ms. It returns once the process is gone, has exited, or cannot be
        /// inspected, or when the id now belongs to a process whose start time differs from
        /// startTicks by more than a second (a reused id). After about two minutes, when `waited`
        /// passes 120000, it throws a timeout.
        /// </summary>
        static void WaitForExit(int id, long startTicks)
        {
            for (int waited = 0; ; waited += 250)
            {
                try
                {
                    using (Process process = Process.GetProcessById(id))
                        if (process.HasExited || Math.Abs(process.StartTime.ToUniversalTime().Ticks - startTicks) > TimeSpan.TicksPerSecond) return;
                }
                catch (ArgumentException) { return; }
                catch (InvalidOperationException) { return; }
                if (waited > 120000) throw new TimeoutException("The old launcher did not close.");
                System.Threading.Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Compares the length first, then the lowercase hex SHA-256, against the entry exactly.
        /// </summary>
        static bool Matches(string path, Entry e)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != e.Size) return false;
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2"))) == e.Sha256;
        }
    }
}
