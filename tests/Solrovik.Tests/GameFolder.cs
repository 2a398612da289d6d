/*
 * Provides the fixture behind the core tests: a Top folder holding game and updates, a background
 * thread serving updates over loopback HTTP, and helpers that build, sign and apply manifests.
 * feed.json is rebuilt from the updates folder on every request, so files a test adds between runs
 * show up in the next fetch. Update follows a fixed order: verify the feed, recover, compare
 * against the index, download, apply, record, save and clean up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Solrovik;

namespace Solrovik.Tests
{
    /// <summary>
    /// A game folder and an update folder in a temporary place, the update folder served on
    /// loopback with a feed signed by a key made for the test, and helpers that run launcher steps.
    /// </summary>
    public sealed class GameFolder : IDisposable
    {
        /// <summary>
        /// One 2048-bit key signs every served feed in the process; PublicKey is its public half in
        /// XML form.
        /// </summary>
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        public static string PublicKey { get { return Key.ToXmlString(false); } }
        /// <summary>
        /// The test assembly's folder, where the tests look for the main.exe and Solrovik.exe they
        /// copy.
        /// </summary>
        public static string Bin { get { return Path.GetDirectoryName(typeof(GameFolder).Assembly.Location); } }
        public readonly string Top = Path.Combine(Path.GetTempPath(), "solrovik-" + Guid.NewGuid().ToString("N"));
        public string Root { get { return Path.Combine(Top, "game"); } }
        public string Updates { get { return Path.Combine(Top, "updates"); } }
        public readonly Uri Feed;
        readonly HttpListener listener = new HttpListener();

        public GameFolder()
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Updates);
            int port = FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Feed = new Uri("http://127.0.0.1:" + port + "/feed.json");
            // A background thread, so a blocked GetContext does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext fails once Dispose closes the listener, and that ends the thread.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                // Unescaping maps request paths with spaces or other escaped characters back to
                // file names.
                string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
                // feed.json is signed fresh from the current updates folder. Any other name is
                // read from updates, and a missing file gets a 404.
                byte[] body = name == "feed.json" ? SignedFeed() : File.Exists(Path.Combine(Updates, name)) ? File.ReadAllBytes(Path.Combine(Updates, name)) : null;
                // Write errors are swallowed, so a client that drops the connection does not stop
                // the server.
                try
                {
                    if (body == null) context.Response.StatusCode = 404;
                    else { context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); }
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static Entry EntryOf(string folder, string relative)
        {
            string path = Path.Combine(folder, relative);
            // The entry keeps the relative path as the caller wrote it, with the file's size and
            // SHA-256.
            return new Entry { Path = relative, Size = new FileInfo(path).Length, Sha256 = Core.HashFile(path) };
        }

        /// <summary>The update folder as a manifest: Solrovik.exe is the launcher, every other file a game file.</summary>
        public Manifest Manifest()
        {
            // Paths are made relative with forward slashes and sorted ordinally, so the manifest
            // is the same on every platform. Solrovik.exe is kept out of Files.
            List<Entry> files = Directory.GetFiles(Updates, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(Updates.Length + 1).Replace('\\', '/')).Where(f => f != "Solrovik.exe").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => EntryOf(Updates, f)).ToList();
            // Launcher is the Solrovik.exe entry when one exists, otherwise the first entry of
            // Files, so the updates folder needs at least one file.
            return new Manifest { Schema = 1, Version = "test", Launcher = File.Exists(Path.Combine(Updates, "Solrovik.exe")) ? EntryOf(Updates, "Solrovik.exe") : files[0], Files = files };
        }

        public static byte[] Sign(Manifest manifest, RSACryptoServiceProvider key)
        {
            byte[] payload = Encoding.UTF8.GetBytes(Core.Json().Serialize(manifest));
            // The signature covers the exact UTF-8 payload bytes. They travel base64-encoded in
            // the envelope, so the verifier checks the same bytes it decodes.
            return Encoding.UTF8.GetBytes(Core.Json().Serialize(new Envelope { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(key.SignData(payload, "SHA256")) }));
        }

        public byte[] SignedFeed() { return Sign(Manifest(), Key); }

        /// <summary>The steps of one launcher run up to the installed index, as RunUpdate takes them.</summary>
        public List<Entry> Update(bool full, CheckStats stats, CancellationToken token = default(CancellationToken))
        {
            Manifest m = Core.ReadFeed(Core.GetBytes(Feed, 1 << 24, token), PublicKey);
            // Recovery runs after the feed is verified and before the index is read, so changes
            // are measured against a folder already rolled back from any cut-off install.
            Core.Recover(Root);
            Dictionary<string, IndexEntry> index = VerifiedFiles.Load(Root);
            List<Entry> changed = VerifiedFiles.FindChanges(Root, m.Files, index, full, token, null, stats);
            // Only the plan is fetched, one download per distinct content, while Apply still gets
            // every changed entry.
            foreach (Entry e in Core.DownloadPlan(changed)) Core.Download(Feed, e, Root, token, null, null);
            if (changed.Count > 0) Core.Apply(Root, changed, null);
            // Files are recorded only after Apply returns, so an apply that throws leaves the
            // index untouched.
            foreach (Entry file in changed) VerifiedFiles.Remember(Root, file, index);
            VerifiedFiles.Save(Root, index);
            Core.CleanupState(Root);
            return changed;
        }

        public static Process Mono(string arguments, string directory)
        {
            // Starting mono directly with UseShellExecute off gives the tests a real process id
            // and exit code.
            return Process.Start(new ProcessStartInfo("mono", arguments) { WorkingDirectory = directory, UseShellExecute = false });
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Polls every 200 ms and throws TimeoutException once more than the given number of
            // seconds has passed.
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Condition not met in " + seconds + " s.");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            listener.Close();
            // Delete errors are ignored, for example when a process still holds a file open.
            try { Directory.Delete(Top, true); } catch (IOException) { }
        }
    }
}
