/*
 * Installs and keeps up to date the release that ReleasePublisher writes: the signed feed
 * release.json and blobs/<hash>.br beside it. Under the install folder each release lives in
 * releases/<sequence>-<id>, the signed envelope of the installed one in installed-release.json,
 * and verified blobs in .downloads until an apply finishes, so a cancelled apply keeps them. Each
 * file is taken, in this order, from the installed release, the import folder, a binary patch
 * against the installed file, or its complete blob, and is checked against the manifest before it
 * is put in place.
 */
using System.IO.Compression;
using GameLauncherCore;

namespace Solrovik.Patching;

/// <summary>
/// CheckAsync fetches the feed envelope and verifies it with the configured public key. The
/// resulting UpdateCheck carries the manifest, the installed release and the raw signed bytes, and
/// EstimateStorage and ApplyAsync both work from it. Nothing about the installation is cached in
/// memory: every call that needs it rereads installed-release.json through ReadInstalled and
/// verifies it again. ApplyAsync builds a new release in a .partial folder, or repairs an existing
/// target in place. Only after every file has been verified and the folder is in place does it swap
/// the envelope, remove the old folder and remove the .downloads cache.
/// </summary>
public sealed record PatchProgress(string Phase, string? Path, int CompletedFiles, int TotalFiles, long DownloadedBytes, long TotalBytes);
public sealed record InstalledRelease(string ReleaseId, long Sequence, int Protocol, string DirectoryPath);
public sealed record StorageEstimate(long RequiredFreeBytes, long AvailableFreeBytes, long ReserveBytes);

public sealed class UpdateEngine : IDisposable
{
	/// <summary>
	/// Five GiB are kept free on top of the release's own needs. EstimateStorage reports this as
	/// ReserveBytes and adds it to the requirement.
	/// </summary>
	private const long Reserve = 5L * 1024 * 1024 * 1024;
	private const string InstalledFile = "installed-release.json";
	private readonly LauncherConfiguration configuration;
	private readonly string root;
	/// <summary>
	/// One client serves the feed and every blob download, and Dispose releases it.
	/// </summary>
	private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };

	public UpdateEngine(LauncherConfiguration configuration)
	{
		var feed = configuration.FeedUri;
		if (!feed.IsAbsoluteUri || !(feed.Scheme == Uri.UriSchemeHttps || (feed.Scheme == Uri.UriSchemeHttp && configuration.AllowLoopbackHttp && feed.IsLoopback)))
			throw new InvalidDataException("The release feed must use https.");
		this.configuration = configuration;
		// The root is normalised once here. Every path the engine builds goes through Safety.Child
		// against it.
		root = Safety.FullRoot(configuration.InstallRoot);
	}

	/// <summary>
	/// A fit install folder is new, empty, or an existing launcher installation, and lies apart
	/// from the player's settings folder and from a drive root.
	/// </summary>
	public static string ValidateInstallDestination(string path, string? userDataRoot)
	{
		var full = Safety.FullRoot(path);
		// FullRoot keeps the separator on a root ("/" or "C:\"), so either comparison catches a
		// whole drive. For example, "/" has the path root "/", which equals full.
		if (Path.GetPathRoot(full) == full || Path.GetPathRoot(full) == full + Path.DirectorySeparatorChar)
			throw new InvalidDataException("Choose a game folder, not a whole drive.");
		if (userDataRoot != null)
		{
			var user = Safety.FullRoot(userDataRoot);
			// This refuses three cases, ignoring case: the same folder, the game folder inside the
			// settings folder, and the settings folder inside the game folder.
			if (full.Equals(user, StringComparison.OrdinalIgnoreCase) || full.StartsWith(user + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
			    user.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Keep the game folder apart from the player settings folder.");
		}
		if (File.Exists(full)) throw new InvalidDataException("Choose a folder, not a file.");
		// A folder that is missing or empty passes. A non-empty one passes only if it already
		// holds installed-release.json or a releases folder, so a leftover .partial release still
		// qualifies.
		if (Directory.Exists(full) && !File.Exists(Path.Combine(full, InstalledFile)) && !Directory.Exists(Path.Combine(full, "releases")) && Directory.EnumerateFileSystemEntries(full).Any())
			throw new InvalidDataException("Choose a new empty game folder or an existing launcher installation.");
		return full;
	}

	/// <summary>
	/// This is null when nothing is installed or the installed release's folder has gone. A
	/// tampered envelope throws instead of returning null, because ReadInstalled verifies the
	/// signature.
	/// </summary>
	public InstalledRelease? GetInstalledRelease() => ReadInstalled()?.Release;

	public async Task<UpdateCheck> CheckAsync(CancellationToken cancellationToken)
	{
		var buffer = new MemoryStream();
		await DownloadAsync(configuration.FeedUri, ManifestSecurity.MaximumEnvelopeBytes, buffer, cancellationToken);
		// The exact signed bytes are kept so that ApplyAsync can store them unchanged as
		// installed-release.json, where ReadInstalled verifies them again.
		var envelope = buffer.ToArray();
		var manifest = ManifestSecurity.Verify(envelope, configuration.PublicKeyPem);
		return new UpdateCheck(manifest, GetInstalledRelease(), envelope);
	}

	public async Task<bool> VerifyInstalledAsync(CancellationToken cancellationToken)
	{
		var installed = ReadInstalled();
		if (installed is null) return false;
		// All stops at the first mismatch. A missing file counts as a mismatch because Matches
		// checks that it exists. Hashing runs on the thread pool.
		return await Task.Run(() => installed.Value.Manifest.Files.All(file =>
			Safety.Matches(Safety.Child(installed.Value.Release.DirectoryPath, file.Path), file.Length, file.Sha256, cancellationToken)), cancellationToken);
	}

	public StorageEstimate EstimateStorage(UpdateCheck check)
	{
		// Files are matched by content hash only, whatever their path. With nothing installed, the
		// set is empty and every blob counts.
		var present = ReadInstalled()?.Manifest.Files.Select(file => file.Sha256).ToHashSet() ?? new HashSet<string>();
		// Each file needs its expanded length, plus its complete blob unless the installed release
		// already has those contents. For example, a new 100-byte file with a 40-byte blob adds
		// 140 bytes. When every hash is already present, the total is the reserve plus the file
		// lengths.
		var required = Reserve + check.Manifest.Files.Sum(file => file.Length + (present.Contains(file.Sha256) ? 0 : file.Full.Length));
		var available = new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace;
		return new StorageEstimate(required, available, Reserve);
	}

	/// <summary>
	/// Installs, updates or repairs to the checked release and returns it. Files already right in
	/// the target folder are kept, so a repair fetches only what fails.
	/// </summary>
	public async Task<InstalledRelease> ApplyAsync(UpdateCheck check, string? importSource, IProgress<PatchProgress>? progress, CancellationToken cancellationToken)
	{
		// Files are not touched while the game runs; per the tests, AssertStopped throws
		// IOException then.
		GameRuntime.AssertStopped(root);
		var manifest = check.Manifest;
		var installed = ReadInstalled();
		var target = ReleaseFolder(manifest);
		// An existing target is repaired in place. Otherwise the release is built in a .partial
		// folder, so releases/<sequence>-<id> only appears once it is complete. A .partial folder
		// left by a cancelled run is reused, and its verified files are skipped.
		var work = Directory.Exists(target) ? target : target + ".partial";
		var downloads = Safety.Child(root, ".downloads");
		Directory.CreateDirectory(work);
		Directory.CreateDirectory(downloads);
		var reusable = new Dictionary<string, string>();
		// This maps the hash to an installed path so that unchanged contents are copied locally,
		// even from another path. TryAdd keeps the first path when contents repeat.
		if (installed is not null)
			foreach (var file in installed.Value.Manifest.Files)
				reusable.TryAdd(file.Sha256, Safety.Child(installed.Value.Release.DirectoryPath, file.Path));
		var import = importSource is null ? null : Safety.FullRoot(importSource);
		var files = manifest.Files;
		// totalBytes sums only the complete blobs. downloaded adds the size of whichever blob each
		// file actually uses, delta or complete, including blobs already in the cache.
		var totalBytes = files.Sum(file => file.Full.Length);
		long downloaded = 0;
		for (var index = 0; index < files.Count; index++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var file = files[index];
			var destination = Safety.Child(work, file.Path);
			// The report uses index as the completed count, so a report for file 2 means files 0
			// and 1 are done.
			void Report(string phase) => progress?.Report(new PatchProgress(phase, file.Path, index, files.Count, downloaded, totalBytes));
			Report("Verifying");
			// A file that already matches is skipped. This is what makes a repair or a resumed
			// apply fetch only what is missing or wrong.
			if (Safety.Matches(destination, file.Length, file.Sha256, cancellationToken)) continue;
			// The temporary file lives under root beside work, so the File.Move below stays within
			// one folder tree. If any step fails, the finally removes it; after a successful move
			// the delete finds nothing to remove.
			var temporary = Path.Combine(downloads, Guid.NewGuid().ToString("N") + ".tmp");
			try
			{
				var done = false;
				// In a repair, the installed folder is the work folder, so the local source can be
				// the destination itself, which just failed to match. Copying it would be
				// pointless.
				if (reusable.TryGetValue(file.Sha256, out var local) && local != destination)
				{
					Report("Reusing installed file");
					done = Copy(local, temporary, file, cancellationToken);
				}
				if (!done && import is not null)
				{
					Report("Copying from import folder");
					done = Copy(Safety.Child(import, file.Path), temporary, file, cancellationToken);
				}
				// The patch basis is the installed file at the same path, not a file chosen by
				// hash.
				var basis = installed is null ? null : Safety.Child(installed.Value.Release.DirectoryPath, file.Path);
				// The delta is tried only when that basis has exactly the length and hash the
				// delta was built from.
				if (!done && file.Delta is not null && basis is not null && Safety.Matches(basis, file.Delta.BaseLength, file.Delta.BaseSha256, cancellationToken))
				{
					Report("Applying binary patch");
					// This call sits outside the try below, so a damaged delta blob aborts the
					// whole apply instead of falling back to the complete blob.
					var blob = await DownloadBlobAsync(file.Delta.Blob, downloads, cancellationToken);
					downloaded += file.Delta.Blob.Length;
					var delta = temporary + ".delta";
					try
					{
						Expand(blob, delta, file.Delta.ExpandedLength, cancellationToken);
						// The delta is validated before it is applied, so a delta with bad bounds
						// fails as InvalidDataException.
						ValidateDelta(delta, file.Delta.BaseLength, file.Length);
						OctoUtils.ApplyDelta(basis, temporary, delta, cancellationToken);
						done = Safety.Matches(temporary, file.Length, file.Sha256, cancellationToken);
					}
					catch (InvalidDataException) { }
					finally { File.Delete(delta); }
					if (!done) File.Delete(temporary);
				}
				if (!done)
				{
					Report("Downloading");
					var blob = await DownloadBlobAsync(file.Full, downloads, cancellationToken);
					downloaded += file.Full.Length;
					// The expansion is capped at the signed length, then the result must match the
					// signed hash.
					Expand(blob, temporary, file.Length, cancellationToken);
					if (!Safety.Matches(temporary, file.Length, file.Sha256, cancellationToken))
						throw new InvalidDataException("A downloaded file failed verification: " + file.Path);
				}
				Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
				// This overwrites whatever failed verification at the destination.
				File.Move(temporary, destination, true);
			}
			finally { File.Delete(temporary); }
		}
		// The folder is renamed before the envelope is written. If the run stops in between, the
		// old envelope still names the old folder, which has not been deleted yet.
		if (work != target) Directory.Move(work, target);
		// The new release becomes the installed one only at this point.
		Safety.ReplaceAtomically(Safety.Child(root, InstalledFile), check.SignedEnvelope);
		// The old release is removed unless it was repaired in place, with paths compared ignoring
		// case.
		if (installed is not null && !installed.Value.Release.DirectoryPath.Equals(target, StringComparison.OrdinalIgnoreCase))
			Directory.Delete(installed.Value.Release.DirectoryPath, true);
		// The cache is dropped only after success. A cancelled or failed apply leaves its verified
		// blobs for the next try.
		Directory.Delete(downloads, true);
		progress?.Report(new PatchProgress("Ready to play", null, files.Count, files.Count, downloaded, totalBytes));
		// The result is read back from disk, so it reflects the envelope just written.
		return GetInstalledRelease()!;
	}

	/// <summary>Checks a delta's header and that its records rebuild exactly resultLength bytes from the basis.</summary>
	public static void ValidateDelta(string deltaPath, long basisLength, long resultLength)
	{
		using var reader = new BinaryReader(File.OpenRead(deltaPath));
		try
		{
			// The header is the magic bytes followed by the basis length and the result length as
			// Int64 values. Both lengths must equal what the signed manifest promises.
			if (!reader.ReadBytes(OctoUtils.Magic.Length).AsSpan().SequenceEqual(OctoUtils.Magic) || reader.ReadInt64() != basisLength || reader.ReadInt64() != resultLength)
				throw new InvalidDataException("The binary patch does not match its file.");
			long produced = 0;
			while (reader.BaseStream.Position < reader.BaseStream.Length)
			{
				var kind = reader.ReadByte();
				long length;
				if (kind == OctoUtils.CopyRecord)
				{
					var offset = reader.ReadInt64();
					length = reader.ReadInt64();
					// Writing the test as offset > basisLength - length avoids overflow in offset
					// + length. For example, with a 100-byte basis, offset 90 and length 20 is
					// refused because 90 > 80.
					if (offset < 0 || length <= 0 || offset > basisLength - length) throw new InvalidDataException("The binary patch reads outside its basis.");
				}
				else if (kind == OctoUtils.DataRecord)
				{
					// A data record carries an Int32 length and then that many inline bytes, which
					// are skipped here and not read.
					length = reader.ReadInt32();
					if (length <= 0 || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("The binary patch is truncated.");
					reader.BaseStream.Seek(length, SeekOrigin.Current);
				}
				else throw new InvalidDataException("The binary patch is damaged.");
				// Both kinds of record add their length to the output. For example, copying 40,000
				// bytes, then 777 inline bytes, then 50,000 bytes produces 90,777 bytes.
				produced += length;
				// The loop stops as soon as the output would be too long, without waiting for the
				// end.
				if (produced > resultLength) throw new InvalidDataException("The binary patch builds too much data.");
			}
			// An exact total is required, so a delta that stops short is refused as well.
			if (produced != resultLength) throw new InvalidDataException("The binary patch builds the wrong length.");
		}
		catch (EndOfStreamException) { throw new InvalidDataException("The binary patch is truncated."); }
	}

	public void Dispose() => http.Dispose();

	/// <summary>
	/// The release id becomes a folder name, and Child refuses any combination that would leave
	/// root.
	/// </summary>
	private string ReleaseFolder(ReleaseManifest manifest) => Safety.Child(root, "releases/" + manifest.Sequence + "-" + manifest.ReleaseId);

	/// <summary>The installed release, read back from its signed envelope; null when none is complete.</summary>
	private (InstalledRelease Release, ReleaseManifest Manifest)? ReadInstalled()
	{
		var path = Safety.Child(root, InstalledFile);
		if (!File.Exists(path)) return null;
		// The envelope's signature is checked on every read.
		var manifest = ManifestSecurity.Verify(File.ReadAllBytes(path), configuration.PublicKeyPem);
		var folder = ReleaseFolder(manifest);
		// A missing release folder reads as "not installed", so deleting it forces a fresh
		// install.
		return Directory.Exists(folder) ? (new InstalledRelease(manifest.ReleaseId, manifest.Sequence, manifest.Protocol, folder), manifest) : null;
	}

	private static bool Copy(string source, string temporary, ReleaseFile file, CancellationToken cancellationToken)
	{
		// The source is checked before the copy and the copy is checked after it, so a file that
		// changes in between is not accepted. The source itself is never modified.
		if (!Safety.Matches(source, file.Length, file.Sha256, cancellationToken)) return false;
		// This runs only after the source matched, so a linked file with the right contents still
		// throws.
		Safety.AssertNoLinks(source);
		File.Copy(source, temporary, true);
		if (Safety.Matches(temporary, file.Length, file.Sha256, cancellationToken)) return true;
		File.Delete(temporary);
		return false;
	}

	/// <summary>A verified blob from the cache, or fetched beside the feed and checked before it is kept.</summary>
	private async Task<string> DownloadBlobAsync(BlobInfo blob, string downloads, CancellationToken cancellationToken)
	{
		// Cached blobs are named by their hash, and a cached blob is used only if it still
		// matches.
		var path = Path.Combine(downloads, blob.Sha256 + ".br");
		if (Safety.Matches(path, blob.Length, blob.Sha256, cancellationToken)) return path;
		var partial = path + ".part";
		await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
			await DownloadAsync(new Uri(configuration.FeedUri, "blobs/" + blob.Sha256 + ".br"), blob.Length, output, cancellationToken);
		if (!Safety.Matches(partial, blob.Length, blob.Sha256, cancellationToken))
		{
			File.Delete(partial);
			throw new InvalidDataException("A downloaded update file is damaged. Nothing was installed; try again.");
		}
		// Only a verified blob takes the cache name, which is what the check at the top relies on.
		File.Move(partial, path, true);
		return path;
	}

	private static void Expand(string blob, string destination, long maximumLength, CancellationToken cancellationToken)
	{
		// Blobs are Brotli-compressed.
		using var input = new BrotliStream(File.OpenRead(blob), CompressionMode.Decompress);
		using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
		var buffer = new byte[128 * 1024];
		int count;
		while ((count = input.Read(buffer)) > 0)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// The limit is checked before each write, so an oversized stream stops as soon as it
			// would pass it.
			if (output.Length + count > maximumLength) throw new InvalidDataException("An update file expands beyond its signed size.");
			output.Write(buffer, 0, count);
		}
		// Flush(true) pushes the expanded file to disk before it is hashed and moved.
		output.Flush(true);
	}

	private async Task DownloadAsync(Uri uri, long maximumLength, Stream destination, CancellationToken cancellationToken)
	{
		// ResponseHeadersRead streams the body instead of buffering it whole.
		// EnsureSuccessStatusCode throws on any non-success status.
		using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
		response.EnsureSuccessStatusCode();
		await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
		var chunk = new byte[128 * 1024];
		int count;
		while ((count = await stream.ReadAsync(chunk, cancellationToken)) > 0)
		{
			// The limit counts the destination's length, which starts at zero for both callers. A
			// short response passes here and is caught later by the hash or signature check.
			if (destination.Length + count > maximumLength) throw new InvalidDataException("The server sent more data than the release allows.");
			await destination.WriteAsync(chunk.AsMemory(0, count), cancellationToken);
		}
	}
}
