/*
 * Engine of the game updater. It verifies an RSA-signed catalog, downloads changed files into a
 * staging folder named by hash, and installs them under a journal with backups. An interrupted
 * install can then be rolled back. Data flows through shared folders under .solrovik: Download
 * leaves each file as staging/<sha256>, Apply copies those files into place and writes
 * transactions/<id>/journal.json, Recover undoes any journal not marked complete, and CleanupState
 * removes staging and the backups of complete transactions. Every file path from the catalog goes
 * through ValidateRelativePath and SafePath. Net.Fetch performs all HTTP requests and remembers
 * the route that last worked in static state shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Solrovik
{
    public static class Core
    {
        /// <summary>
        /// The folder holding the launcher assembly, which is treated as the game folder.
        /// </summary>
        public static string GameDirectory() { return Path.GetDirectoryName(Path.GetFullPath(typeof(Core).Assembly.Location)); }

        public static string ConfigPath() { return Path.Combine(GameDirectory(), "DraveRo.json"); }

        /// <summary>
        /// Returns the full path with no trailing separator, so SafePath can append exactly one.
        /// For example, "C:\Game\" becomes "C:\Game".
        /// </summary>
        public static string Root(string root) { return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); }

        /// <summary>
        /// All launcher state lives under .solrovik in the game folder. These paths are built
        /// through SafePath like any catalog path.
        /// </summary>
        public static string Transactions(string root) { return SafePath(root, ".solrovik/transactions"); }

        static string Staging(string root) { return SafePath(root, ".solrovik/staging"); }

        /// <summary>
        /// Raises the serializer's length limit to 64 MiB so large catalogs and journals can be
        /// read.
        /// </summary>
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }; }

        /// <summary>
        /// Catalog paths must use forward slashes, be relative, be at most 260 characters long, and
        /// contain no backslash, colon or control character. Each segment must be non-empty, not
        /// "." or "..", and must not end in a space or dot, which Windows would strip. So "data//x"
        /// and "data/../x" both fail.
        /// </summary>
        public static void ValidateRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 260 || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0 || path.StartsWith("/")
                || path.Any(char.IsControl) || path.Split('/').Any(part => part.Length == 0 || part == "." || part == ".." || part.EndsWith(" ") || part.EndsWith(".")))
                throw new InvalidDataException("Caminho inválido no catálogo: " + path);
        }

        /// <summary>
        /// Hashes must be exactly 64 lowercase hex digits. Uppercase is rejected because hashes are
        /// compared as plain strings with HashFile's lowercase output.
        /// </summary>
        public static void ValidateEntry(Entry e)
        {
            if (e == null || e.Size < 0 || e.Sha256 == null || e.Sha256.Length != 64 || e.Sha256.Any(c => !"0123456789abcdef".Contains(c)))
                throw new InvalidDataException("Entrada inválida no catálogo.");
            ValidateRelativePath(e.Path);
        }

        /// <summary>
        /// Resolves the path and requires it to lie strictly inside root, ignoring case. Appending
        /// the separator matters: without it, root "C:\Game" would also accept "C:\Game2\x".
        /// </summary>
        public static string SafePath(string root, string relative)
        {
            ValidateRelativePath(relative);
            string parent = Root(root);
            string path = Path.GetFullPath(Path.Combine(parent, relative));
            if (!path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Caminho fora da pasta do jogo: " + relative);
            return path;
        }

        /// <summary>
        /// Writes UTF-8 text to a uniquely named file beside the target and flushes it to disk. It
        /// then swaps the file in with File.Replace, or File.Move when no target exists yet, so
        /// readers see either the old whole file or the new one. CreateNew makes the write fail
        /// rather than overwrite an existing file.
        /// </summary>
        public static void AtomicText(string path, string text)
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        /// <summary>
        /// Appends a timestamped exception to .solrovik/launcher.log. Every failure is swallowed,
        /// so logging never throws.
        /// </summary>
        public static void Log(string root, Exception error)
        {
            try
            {
                Directory.CreateDirectory(SafePath(root, ".solrovik"));
                File.AppendAllText(SafePath(root, ".solrovik/launcher.log"), DateTimeOffset.Now.ToString("o") + " " + error + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the SHA-256 of the file as lowercase hex, reading through a 128 KiB buffer while
        /// allowing other readers.
        /// </summary>
        public static string HashFile(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024))
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Checks existence and length before hashing. Because &amp;&amp; short-circuits, a missing
        /// file or a size mismatch never triggers a hash.
        /// </summary>
        public static bool Matches(string path, Entry e)
        {
            FileInfo info = new FileInfo(path);
            return info.Exists && info.Length == e.Size && HashFile(path) == e.Sha256;
        }

        static Stream ResourceStream(string name)
        {
            Stream stream = typeof(Core).Assembly.GetManifestResourceStream(name);
            if (stream == null) throw new FileNotFoundException("Recurso ausente: " + name);
            return stream;
        }

        public static string Resource(string name)
        {
            using (StreamReader reader = new StreamReader(ResourceStream(name))) return reader.ReadToEnd().Trim();
        }

        /// <summary>
        /// CreateNew makes extraction fail if the target file already exists.
        /// </summary>
        public static void Extract(string name, string path)
        {
            using (Stream source = ResourceStream(name))
            using (FileStream target = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(target);
        }

        /// <summary>
        /// Accepts only absolute http or https addresses. Null is treated as empty and rejected.
        /// </summary>
        public static Uri FeedUri(string address)
        {
            Uri uri;
            if (!Uri.TryCreate((address ?? "").Trim(), UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new InvalidDataException("O endereço de atualizações é inválido.");
            return uri;
        }

        /// <summary>
        /// Buffers the whole response in memory. Copy throws if the body exceeds `maximum` bytes.
        /// </summary>
        public static byte[] GetBytes(Uri uri, long maximum, CancellationToken token)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                Net.Fetch(uri, token, response => Copy(response.GetResponseStream(), buffer, maximum, token, null));
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Reads in 80 KiB chunks and checks cancellation after each read. The size check runs
        /// before the write, so no more than `maximum` bytes ever reach the target. With maximum
        /// 1000 and two reads of 600 bytes, the second read throws and the target keeps 600 bytes.
        /// `progress` receives the running total.
        /// </summary>
        static void Copy(Stream source, Stream target, long maximum, CancellationToken token, Action<long> progress)
        {
            byte[] chunk = new byte[81920];
            long total = 0;
            int count;
            while ((count = source.Read(chunk, 0, chunk.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                total += count;
                if (total > maximum) throw new InvalidDataException("O servidor enviou mais dados do que o esperado.");
                target.Write(chunk, 0, count);
                if (progress != null) progress(total);
            }
        }

        /// <summary>
        /// The feed is a JSON envelope holding a base64 payload and its base64 signature. Any
        /// failure to parse it becomes a single "corrupted" error.
        /// </summary>
        public static Manifest ReadFeed(byte[] bytes, string publicKeyXml)
        {
            Envelope envelope;
            byte[] payload, signature;
            try
            {
                envelope = Json().Deserialize<Envelope>(Encoding.UTF8.GetString(bytes));
                payload = Convert.FromBase64String(envelope.Payload);
                signature = Convert.FromBase64String(envelope.Signature);
            }
            catch (Exception) { throw new InvalidDataException("O catálogo de atualizações está corrompido."); }
            // Checks an RSA signature over the raw payload bytes with SHA-256, using PKCS#1 v1.5
            // padding. The payload is deserialized only after this check passes.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Stops the imported public key from being saved in a machine key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKeyXml);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new CryptographicException("A assinatura do catálogo é inválida. Nada foi instalado.");
            }
            Manifest manifest = Json().Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
            if (manifest == null || manifest.Files == null) throw new InvalidDataException("O catálogo de atualizações está incompleto.");
            // The launcher entry is validated too, but it is kept out of the duplicate check
            // below.
            ValidateEntry(manifest.Launcher);
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry e in manifest.Files)
            {
                ValidateEntry(e);
                // Duplicate paths are rejected ignoring case, since Windows file names ignore
                // case. Paths under .solrovik/ are rejected so no catalog entry lands in the
                // launcher's own state folder.
                if (!paths.Add(e.Path) || e.Path.StartsWith(".solrovik/", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Entrada inválida no catálogo: " + e.Path);
            }
            return manifest;
        }

        /// <summary>
        /// Keeps one entry per distinct hash, in first-seen order, because staged files are named
        /// by hash. If a/x and b/y share a hash, the file is fetched once using a/x's path, and
        /// Apply copies the one staged file to both places.
        /// </summary>
        public static List<Entry> DownloadPlan(List<Entry> changed)
        {
            return changed.GroupBy(e => e.Sha256).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// A staged file that already matches is not downloaded again, so work already done is
        /// reused across runs.
        /// </summary>
        public static void Download(Uri feed, Entry e, string root, CancellationToken token, Action<long> done, Action<long> progress)
        {
            Directory.CreateDirectory(Staging(root));
            string staged = Path.Combine(Staging(root), e.Sha256);
            if (!Matches(staged, e))
            {
                string partial = staged + ".part";
                Uri address = new Uri(feed, string.Join("/", e.Path.Split('/').Select(Uri.EscapeDataString)));
                Net.Fetch(address, token, response =>
                {
                    // FileMode.Create truncates any earlier partial file. Copy caps the body at
                    // the catalog size.
                    using (FileStream target = new FileStream(partial, FileMode.Create, FileAccess.Write))
                        Copy(response.GetResponseStream(), target, e.Size, token, progress);
                });
                // The download is kept only if its size and hash both match. Otherwise the partial
                // file is deleted and the update stops.
                if (!Matches(partial, e))
                {
                    File.Delete(partial);
                    throw new InvalidDataException("O arquivo baixado não confere: " + e.Path);
                }
                // A stale file with this name failed the earlier match, so it is replaced.
                if (File.Exists(staged)) File.Delete(staged);
                File.Move(partial, staged);
            }
            // The full size is reported even for files that were already staged, so progress
            // totals include skipped files.
            if (progress != null) progress(e.Size);
            if (done != null) done(e.Size);
        }

        /// <summary>
        /// Each install gets its own transaction folder. The journal is written as "pending" before
        /// any game file is touched, and for each file it records whether the file already existed.
        /// Changes[i] lines up with changed[i] because both are built in the same order.
        /// </summary>
        public static void Apply(string root, List<Entry> changed, Action<int, string> progress)
        {
            string folder = Path.Combine(Transactions(root), DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Journal journal = new Journal { Status = "pending" };
            foreach (Entry e in changed) journal.Changes.Add(new Change { File = e, Existed = File.Exists(SafePath(root, e.Path)) });
            string journalPath = Path.Combine(folder, "journal.json");
            AtomicText(journalPath, Json().Serialize(journal));
            for (int i = 0; i < changed.Count; i++)
            {
                Entry e = changed[i];
                string target = SafePath(root, e.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // An existing file is moved into backup/<relative path> inside the transaction
                // folder rather than copied.
                if (journal.Changes[i].Existed)
                {
                    string backup = Path.Combine(folder, "backup", e.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Move(target, backup);
                }
                // The staged content is copied to a sibling file and then moved into place.
                // File.Move fails when the destination exists, which is why the original was moved
                // out first.
                string temporary = target + ".solrovik-new";
                File.Copy(Path.Combine(Staging(root), e.Sha256), temporary, true);
                File.Move(temporary, target);
                if (progress != null) progress(i + 1, e.Path);
            }
            // The journal says "complete" only after every file is in place. An interruption
            // before this point leaves "pending", and Recover rolls that transaction back.
            journal.Status = "complete";
            AtomicText(journalPath, Json().Serialize(journal));
        }

        /// <summary>
        /// Rolls back every transaction not marked complete, undoing its changes in reverse order,
        /// and then deletes its folder. A folder without a journal is simply deleted: Apply writes
        /// the journal before moving any file, so no game file was touched yet.
        /// </summary>
        public static void Recover(string root)
        {
            string transactions = Transactions(root);
            if (!Directory.Exists(transactions)) return;
            foreach (string folder in Directory.GetDirectories(transactions))
            {
                string journalPath = Path.Combine(folder, "journal.json");
                Journal journal = File.Exists(journalPath) ? Json().Deserialize<Journal>(File.ReadAllText(journalPath)) : null;
                if (journal != null && journal.Status == "complete") continue;
                if (journal != null)
                    foreach (Change change in Enumerable.Reverse(journal.Changes))
                    {
                        // Journal entries are read from disk, so they are validated again before
                        // being turned into paths.
                        ValidateEntry(change.File);
                        string target = SafePath(root, change.File.Path);
                        string backup = Path.Combine(folder, "backup", change.File.Path);
                        if (File.Exists(target + ".solrovik-new")) File.Delete(target + ".solrovik-new");
                        // A file that existed and has a backup gets the backup restored. A file
                        // that did not exist before is deleted. A file that existed but was never
                        // moved has no backup and is left as it is.
                        if (change.Existed && File.Exists(backup))
                        {
                            if (File.Exists(target)) File.Delete(target);
                            File.Move(backup, target);
                        }
                        else if (!change.Existed && File.Exists(target)) File.Delete(target);
                    }
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Deletes the staging folder. It also deletes backup folders, but only for complete
        /// transactions, keeping their journals so Recover keeps skipping them. Pending
        /// transactions keep their backups for Recover.
        /// </summary>
        public static void CleanupState(string root)
        {
            if (Directory.Exists(Staging(root))) Directory.Delete(Staging(root), true);
            if (!Directory.Exists(Transactions(root))) return;
            foreach (string folder in Directory.GetDirectories(Transactions(root)))
            {
                string backup = Path.Combine(folder, "backup");
                if (Directory.Exists(backup) && File.Exists(Path.Combine(folder, "journal.json"))
                    && Json().Deserialize<Journal>(File.ReadAllText(Path.Combine(folder, "journal.json"))).Status == "complete")
                    Directory.Delete(backup, true);
            }
        }

        /// <summary>
        /// A process counts as the game if it is named "main" and its main module is this folder's
        /// main.exe. Under Mono, it counts if its /proc command line, whose arguments are separated
        /// by NUL, contains that exact path. Any error while inspecting a process counts as not
        /// running. Unmatched processes are disposed here, and the caller must dispose the returned
        /// ones.
        /// </summary>
        public static List<Process> GameProcesses(string root)
        {
            string game = Path.Combine(Root(root), "main.exe");
            List<Process> found = new List<Process>();
            foreach (Process process in Process.GetProcesses())
            {
                bool runs = false;
                try
                {
                    if (process.ProcessName == "main") runs = string.Equals(Path.GetFullPath(process.MainModule.FileName), game, StringComparison.OrdinalIgnoreCase);
                    else if (process.ProcessName.StartsWith("mono") && File.Exists("/proc/" + process.Id + "/cmdline"))
                        runs = File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0').Contains(game);
                }
                catch (Exception) { }
                if (runs) found.Add(process);
                else process.Dispose();
            }
            return found;
        }

        public static void EnsureClosed(string root)
        {
            List<Process> running = GameProcesses(root);
            foreach (Process process in running) process.Dispose();
            if (running.Count > 0) throw new IOException("O jogo já está aberto. Feche o main.exe antes de continuar.");
        }

        /// <summary>
        /// Takes a machine-wide named mutex for this folder without waiting. The name comes from
        /// the first 12 bytes of the SHA-256 of the lowercased full path (24 hex digits), so
        /// different casings of one folder share a mutex. An abandoned mutex, left by an owner that
        /// died, counts as acquired. The caller owns the returned mutex.
        /// </summary>
        public static Mutex Lock(string root)
        {
            string name;
            using (SHA256 sha = SHA256.Create())
                name = "Solrovik-" + string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Root(root).ToLowerInvariant())).Take(12).Select(b => b.ToString("x2")));
            Mutex mutex = new Mutex(false, name);
            bool owned;
            try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
            if (owned) return mutex;
            mutex.Dispose();
            throw new IOException("Outro launcher já está atualizando esta pasta.");
        }
    }

    public static class Net
    {
        public sealed class Route { public string Name; public bool Direct; }
        public static readonly Route Normal = new Route { Name = "rota padrão" };
        public static readonly Route Bare = new Route { Name = "conexão direta", Direct = true };
        /// <summary>
        /// Shared by every Fetch call. It holds the route that last got a response, and later
        /// requests try that route first.
        /// </summary>
        public static Route Preferred = Normal;
        /// <summary>
        /// If set, receives the name of the next route just before a fallback attempt.
        /// </summary>
        public static Action<string> Trying;

        /// <summary>
        /// Tries the preferred route, then the other one, so at most two requests are made. The
        /// direct route clears the proxy.
        /// </summary>
        public static void Fetch(Uri uri, CancellationToken token, Action<HttpWebResponse> read)
        {
            Route[] routes = Preferred == Bare ? new[] { Bare, Normal } : new[] { Normal, Bare };
            for (int i = 0; ; i++)
            {
                token.ThrowIfCancellationRequested();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 20000;
                request.ReadWriteTimeout = 30000;
                if (routes[i].Direct) request.Proxy = null;
                HttpWebResponse response;
                // Cancelling the token aborts the request. The registration also covers the body
                // read inside `read`.
                using (token.Register(request.Abort))
                {
                    try { response = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException error)
                    {
                        // A request aborted by cancellation surfaces as OperationCanceledException
                        // instead of WebException.
                        token.ThrowIfCancellationRequested();
                        // A failure that came with an HTTP response means the server answered, so
                        // it is rethrown without trying the other route. Only connection-level
                        // failures fall back, and the last route always rethrows.
                        if (error.Response != null || i == routes.Length - 1) throw;
                        Action<string> trying = Trying;
                        if (trying != null) trying(routes[i + 1].Name);
                        continue;
                    }
                    Preferred = routes[i];
                    // The response is disposed after `read`. A WebException during reading that
                    // was caused by cancellation becomes OperationCanceledException.
                    try { using (response) read(response); }
                    catch (WebException) { token.ThrowIfCancellationRequested(); throw; }
                    return;
                }
            }
        }
    }
}
