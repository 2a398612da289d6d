/*
 * Builds one signed, cumulative release from a complete client folder, and signs or checks the
 * manifest that describes it. PublishAsync checks the folder layout and collects filtered relative
 * paths. For each file it either reuses a verified blob listed in the last signed release.json, or
 * Brotli-compresses a new content-addressed blob through CreateBlobAsync. It may also add a binary
 * patch against the previous client, which is applied once and compared with the source before it
 * is accepted. ManifestSecurity.Sign wraps the serialized manifest and an RSA-PSS SHA-256
 * signature in an envelope, and Verify reverses this. The publisher verifies its own signed
 * output, writes a per-sequence copy and only then replaces the feed, all while holding a
 * share-none lock file in the output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Solrovik.Patching;

/// <summary>
/// Inputs for one publication; PreviousDirectory turns on binary patches, WorkDirectory falls back
/// to the output folder, and Sequence must be higher than the one in the existing signed feed.
/// </summary>
public sealed record PublishRequest
{
    public required string SourceDirectory { get; init; }
    public string? PreviousDirectory { get; init; }
    public required string OutputDirectory { get; init; }
    public string? WorkDirectory { get; init; }
    public required string PrivateKeyPem { get; init; }
    public required string ReleaseId { get; init; }
    public long Sequence { get; init; }
    public int Protocol { get; init; } = 3;
    public string? Notes { get; init; } = "";
}

/// <summary>Creates one signed cumulative release generation.</summary>
public static class ReleasePublisher
{
    /// <summary>
    /// Compared byte-for-byte with the marker file's text, so changing this string makes every
    /// existing output folder fail the marker check.
    /// </summary>
    private const string PublisherMarker = "Solrovik ACF online publication output v1\n";

    public static async Task<ReleaseManifest> PublishAsync(
        PublishRequest request,
        IProgress<PatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The overlap checks compare these strings directly, so every root goes through
        // Safety.FullRoot first.
        string source = Safety.FullRoot(request.SourceDirectory);
        string? previous = request.PreviousDirectory == null ? null : Safety.FullRoot(request.PreviousDirectory);
        string output = Safety.FullRoot(request.OutputDirectory);
        if (Overlaps(source, output) ||
            (previous != null && Overlaps(previous, output)))
            throw new InvalidDataException("Publication output must be separate from all client source directories.");

        // The presence of this one executable is the only test that the selected folder is a
        // complete client.
        string gameExecutable = Safety.Child(source,
            "Payload/SolrovikACFBaseline/Binaries/Win64/SolrovikACFBaseline.exe");
        if (!File.Exists(gameExecutable))
            throw new InvalidDataException("Select the complete extracted Solrovik online client folder.");

        List<(string absolute, string relative)> files = new();
        foreach (string file in Safety.EnumerateFiles(source))
        {
            // Separators are normalised to '/' because the exclusion rules, the private-material
            // rules and the manifest paths all split on '/'.
            string relative = Path.GetRelativePath(source, file).Replace('\\', '/');
            Safety.ValidateRelativePath(relative);
            // Exclusion runs before RejectPrivateMaterial, so a file such as Logs/id_rsa is
            // silently skipped rather than stopping the run.
            if (Excluded(relative)) continue;
            RejectPrivateMaterial(relative);
            files.Add((file, relative));
        }
        // The ordinal sort makes the manifest order deterministic and matches the ordered re-scan
        // done before signing.
        files.Sort((a, b) => StringComparer.Ordinal.Compare(a.relative, b.relative));
        // An empty client, or one with more than 100000 files, is refused.
        if (files.Count is < 1 or > 100000)
            throw new InvalidDataException("Invalid publication file count.");
        if (previous != null)
        {
            foreach (string old in Safety.EnumerateFiles(previous))
            {
            }
        }

        using RSA key = RSA.Create();
        key.ImportFromPem(request.PrivateKeyPem.AsSpan());
        if (key.KeySize < 3072)
            throw new InvalidDataException("Use an RSA release key of at least 3072 bits.");
        // This public key checks both the existing feed and the new envelope, so a feed signed
        // with a different key fails verification and stops publication.
        string publicKey = key.ExportSubjectPublicKeyInfoPem();

        // An existing folder is accepted only if it holds the exact marker, or is completely
        // empty, in which case the marker is written first.
        if (Directory.Exists(output))
        {
            string marker = Safety.Child(output, ".solrovik-publisher");
            if (!File.Exists(marker))
            {
                if (Directory.EnumerateFileSystemEntries(output).Any())
                    throw new InvalidDataException("Publication output must be an empty or managed publication folder.");
                Safety.WriteDurableNew(
                    marker,
                    System.Text.Encoding.UTF8.GetBytes(PublisherMarker));
            }
            else if (File.ReadAllText(marker) != PublisherMarker)
                throw new InvalidDataException("Invalid publication output marker.");
        }
        else
        {
            Directory.CreateDirectory(output);
            Safety.WriteDurableNew(
                Safety.Child(output, ".solrovik-publisher"),
                System.Text.Encoding.UTF8.GetBytes(PublisherMarker));
        }

        using FileStream publicationLock = new(
            Safety.Child(output, ".publish.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);

        string feedPath = Safety.Child(output, "release.json");
        Dictionary<string, ReleaseFile> previousBlobs = new(StringComparer.Ordinal);
        if (File.Exists(feedPath))
        {
            // A feed that does not verify throws here, before any blob is written.
            ReleaseManifest old = ManifestSecurity.Verify(File.ReadAllBytes(feedPath), publicKey);
            if (request.Sequence <= old.Sequence)
                throw new InvalidDataException("Each publication requires a higher sequence number.");
            // Keyed by the uncompressed content hash; TryAdd keeps the first entry when several
            // paths share the same content.
            foreach (ReleaseFile item in old.Files) previousBlobs.TryAdd(item.Sha256, item);
        }

        // Without a WorkDirectory, temporary files go under the output folder's .work directory; a
        // fresh GUID keeps each run's folder separate.
        string scratch = request.WorkDirectory == null
            ? output
            : Safety.FullRoot(request.WorkDirectory);
        if (Overlaps(source, scratch) ||
            (previous != null && Overlaps(previous, scratch)))
            throw new InvalidDataException("Publisher scratch must stay separate from client input directories.");
        string work = Safety.Child(scratch, ".work/w-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            Directory.CreateDirectory(Safety.Child(output, "blobs"));

            List<ReleaseFile> entries = new();
            foreach ((string absolute, string relative) in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The limit is 16 GiB, that is 17179869184 bytes.
                long length = new FileInfo(absolute).Length;
                if (length > 16L * 1024 * 1024 * 1024)
                    throw new InvalidDataException("A client file exceeds the publication size limit.");
                // The hash of the uncompressed source is both the manifest Sha256 and the lookup key
                // into previousBlobs.
                string hash = Safety.HashFile(absolute, default);
                BlobInfo full;
                // Reuse needs a matching content hash and length, and the stored blob must exist; that
                // blob is named by the compressed data's hash, not the source hash.
                if (previousBlobs.TryGetValue(hash, out ReleaseFile? reusable) &&
                    reusable.Length == length &&
                    File.Exists(Safety.Child(output, "blobs/" + reusable.Full.Sha256 + ".br")))
                {
                    string reusablePath = Safety.Child(output, "blobs/" + reusable.Full.Sha256 + ".br");
                    // A damaged reusable blob aborts the run rather than being packed again.
                    if (!Safety.Matches(reusablePath, reusable.Full.Length, reusable.Full.Sha256, default))
                        throw new InvalidDataException("An existing signed content blob is damaged. Publication stopped.");
                    full = reusable.Full;
                    progress?.Report(new PatchProgress("Reusing verified blob", relative, entries.Count, files.Count, 0, 0));
                }
                else
                {
                    progress?.Report(new PatchProgress("Packing complete file", relative, entries.Count, files.Count, 0, 0));
                    full = await CreateBlobAsync(absolute, output, work, cancellationToken);
                }

                // Checked again after packing, because a source that changed during compression would
                // leave a blob that does not match the recorded hash.
                if (!Safety.Matches(absolute, length, hash, default))
                    throw new InvalidDataException("Source changed while publishing: " + relative);

                DeltaInfo? delta = null;
                // Patches are only tried when a previous client is given and the file is larger than
                // 1024 bytes.
                if (previous != null && length > 1024)
                {
                    string basis = Safety.Child(previous, relative);
                    if (File.Exists(basis))
                    {
                        long basisLength = new FileInfo(basis).Length;
                        string basisHash = Safety.HashFile(basis, default);
                        // No patch is made when the basis is identical, empty, or larger than the size
                        // OctoUtils supports.
                        if (basisHash != hash && basisLength > 0 &&
                            basisLength <= GameLauncherCore.OctoUtils.MaximumSupportedBasisBytes)
                        {
                            progress?.Report(new PatchProgress("Creating binary patch", relative, entries.Count, files.Count, 0, 0));
                            string deltaPath = Safety.Child(work, Guid.NewGuid().ToString("N") + ".delta");
                            await Task.Run(() => GameLauncherCore.OctoUtils.CalculateDelta(
                                basis, absolute, deltaPath, cancellationToken: cancellationToken), cancellationToken);
                            UpdateEngine.ValidateDelta(deltaPath, basisLength, length);
                            // Records the uncompressed delta size before the delta is compressed into
                            // a blob.
                            long expandedLength = new FileInfo(deltaPath).Length;
                            progress?.Report(new PatchProgress("Verifying binary reconstruction", relative,
                                entries.Count, files.Count, 0, 0));
                            // Reserves room for a full reconstruction of the file, plus the 5 GiB
                            // margin that RequireSpace always adds.
                            RequireSpace(work, length);
                            string reconstructed = Safety.Child(work, Guid.NewGuid().ToString("N") + ".verified");
                            try
                            {
                                await Task.Run(() => GameLauncherCore.OctoUtils.ApplyDelta(
                                    basis, reconstructed, deltaPath, cancellationToken: cancellationToken),
                                    cancellationToken);
                                // The patch is accepted only if applying it to the basis reproduces
                                // the exact source length and hash.
                                if (!Safety.Matches(reconstructed, length, hash, default))
                                    throw new InvalidDataException(
                                        "Binary patch reconstruction differs from the complete client: " + relative);
                            }
                            finally
                            {
                                // Runs on both success and failure, so no reconstructed copy stays in
                                // the work folder.
                                if (File.Exists(reconstructed))
                                {
                                    Safety.AssertNoLinks(reconstructed);
                                    File.Delete(reconstructed);
                                }
                            }
                            // The delta goes through the same content-addressed compression as
                            // complete files.
                            BlobInfo deltaBlob = await CreateBlobAsync(deltaPath, output, work, cancellationToken);
                            Safety.AssertNoLinks(deltaPath);
                            File.Delete(deltaPath);
                            // The basis is re-verified after every read of it, so a patch is never
                            // recorded against a basis that changed in the meantime.
                            if (!Safety.Matches(basis, basisLength, basisHash, default))
                                throw new InvalidDataException("Previous client changed while publishing.");
                            // A patch is kept only if its compressed blob is under 95% of the full
                            // blob. For example, with a 1000000-byte full blob the limit is 950000: a
                            // 940000-byte delta is kept, and a 960000-byte delta is dropped.
                            if (deltaBlob.Length < full.Length * 0.95)
                                delta = new DeltaInfo
                                {
                                    BaseSha256 = basisHash,
                                    BaseLength = basisLength,
                                    ExpandedLength = expandedLength,
                                    Blob = deltaBlob
                                };
                        }
                    }
                }
                entries.Add(new ReleaseFile { Path = relative, Length = length, Sha256 = hash, Full = full, Delta = delta });
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Refuse an unstable directory scan.
            if (!Safety.EnumerateFiles(source)
                    .Select(path => Path.GetRelativePath(source, path).Replace('\\', '/'))
                    .Where(path => !Excluded(path))
                    .Order(StringComparer.Ordinal)
                    .SequenceEqual(entries.Select(file => file.Path)))
                throw new InvalidDataException("Source inventory changed while publishing.");
            // A final full hash pass over every source file just before signing.
            foreach (ReleaseFile file in entries)
            {
                if (!Safety.Matches(Safety.Child(source, file.Path), file.Length, file.Sha256, default))
                    throw new InvalidDataException("Source changed before signing.");
            }

            ReleaseManifest manifest = new()
            {
                ReleaseId = request.ReleaseId,
                Sequence = request.Sequence,
                Protocol = request.Protocol,
                Notes = request.Notes,
                Files = entries
            };
            // Sign re-imports the same PEM, and the immediate Verify round-trips the exact bytes that
            // will be written to disk.
            byte[] signed = ManifestSecurity.Sign(manifest, request.PrivateKeyPem);
            ManifestSecurity.Verify(signed, publicKey);
            // Each sequence gets its own archive folder; an existing folder means that number was
            // already used, even if the feed's sequence is lower.
            string historical = Safety.Child(output, "releases/" + request.Sequence);
            if (Directory.Exists(historical))
                throw new InvalidDataException("This release sequence has already been published.");
            Directory.CreateDirectory(historical);
            // The archive copy is written before the feed is replaced, so a failure here leaves the
            // previous feed in place.
            Safety.WriteDurableNew(Safety.Child(historical, "release.json"), signed);
            Safety.ReplaceAtomically(feedPath, signed);
            progress?.Report(new PatchProgress("Publication ready", null, files.Count, files.Count, 0, 0));
            return manifest;
        }
        finally
        {
            // Work is only scratch space; leave no compressed client blobs in app storage.
            foreach (string tempFile in Safety.EnumerateFiles(work).ToArray())
            {
                Safety.AssertNoLinks(tempFile);
                File.Delete(tempFile);
            }
            Directory.Delete(work, false);
        }
    }

    /// <summary>
    /// Compresses a file into a temporary blob inside the work folder, hashes the compressed bytes,
    /// and moves it into blobs under that hash. The returned hash and length describe the
    /// compressed data.
    /// </summary>
    private static async Task<BlobInfo> CreateBlobAsync(
        string source,
        string output,
        string work,
        CancellationToken cancellationToken)
    {
        // Reserve the source length plus 1 MiB of additional headroom
        // before starting a long compression pass.
        RequireSpace(work, checked(new FileInfo(source).Length + 1024 * 1024));
        string temporary = Safety.Child(work, Guid.NewGuid().ToString("N") + ".br");
        Safety.AssertNoLinks(source);
        await using (FileStream input = new(
            source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true))
        await using (FileStream destination = new(
            temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
        {
            // leaveOpen keeps the destination stream usable, so Flush(true) can run after the
            // compressor has written its final block on dispose.
            await using (BrotliStream compressor = new(destination, CompressionLevel.Fastest, true))
            {
                byte[] buffer = new byte[128 * 1024];
                long bytesSinceSpaceCheck = 0;
                int count;
                while ((count = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    // Every 64 MiB of input read, it checks again that 64 MiB plus the 5 GiB
                    // margin is still free.
                    if (bytesSinceSpaceCheck >= 64 * 1024 * 1024)
                    {
                        RequireSpace(work, 64 * 1024 * 1024);
                        bytesSinceSpaceCheck = 0;
                    }
                    await compressor.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                    bytesSinceSpaceCheck += count;
                }
            }
            // Flush(true) pushes the data to disk before the blob is hashed and moved.
            destination.Flush(true);
        }
        string hash = Safety.HashFile(temporary, default);
        long length = new FileInfo(temporary).Length;
        string final = Safety.Child(output, "blobs/" + hash + ".br");
        // The same compressed content is already stored; it is verified, and the temporary copy is
        // discarded.
        if (File.Exists(final))
        {
            if (!Safety.Matches(final, length, hash, default))
                throw new InvalidDataException("An existing content-addressed blob is damaged.");
            File.Delete(temporary);
        }
        else
        {
            // No-overwrite move publishes only a fully verified immutable blob.
            if (!Path.GetPathRoot(temporary)!.Equals(Path.GetPathRoot(final), StringComparison.OrdinalIgnoreCase))
                RequireSpace(output, length);
            // File.Move without overwrite throws if a blob of the same name appeared in the
            // meantime.
            File.Move(temporary, final);
            if (!Safety.Matches(final, length, hash, default))
                throw new InvalidDataException("Published blob differs after moving to publication storage.");
        }
        return new BlobInfo { Sha256 = hash, Length = length };
    }

    /// <summary>
    /// Always demands writeBytes plus 5 GiB free on the drive's root; the checked addition throws
    /// OverflowException for extreme values.
    /// </summary>
    private static void RequireSpace(string directory, long writeBytes)
    {
        string root = Path.GetPathRoot(directory)!;
        if (new DriveInfo(root).AvailableFreeSpace < checked(writeBytes + 5L * 1024 * 1024 * 1024))
            throw new IOException("Publisher storage is too low to continue safely: " + root);
    }

    /// <summary>
    /// Skips any path with a segment equal to Logs or containing DoNotShip, or ending in .log or
    /// .log.N. For example, run.log.3 is skipped, while run.logger is kept.
    /// </summary>
    private static bool Excluded(string relative) =>
        relative.Split('/').Any(part => part.Equals("Logs", StringComparison.OrdinalIgnoreCase) ||
                                       part.Contains("DoNotShip", StringComparison.OrdinalIgnoreCase)) ||
        System.Text.RegularExpressions.Regex.IsMatch(
            relative, @"\.log(?:\.[0-9]+)?\z",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Throws on reserved folder names, key or database extensions, or credential-like file names,
    /// so such files stop the publication instead of shipping.
    /// </summary>
    private static void RejectPrivateMaterial(string relative)
    {
        string name = Path.GetFileName(relative);
        bool privatePath = relative.Split('/').Any(part =>
            part.Equals(".git", StringComparison.OrdinalIgnoreCase) ||
            part.Equals("Keys", StringComparison.OrdinalIgnoreCase) ||
            part.Equals("Saved", StringComparison.OrdinalIgnoreCase) ||
            part.Equals("UserData", StringComparison.OrdinalIgnoreCase) ||
            part.Equals("Accounts", StringComparison.OrdinalIgnoreCase));
        // Also matches SQLite side files, so save.db-wal and save.db-shm are rejected as well.
        bool secretExtension = System.Text.RegularExpressions.Regex.IsMatch(
            relative, @"\.(pem|pfx|p12|key|sqlite|sqlite3|db)(-wal|-shm)?\z",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        bool secretName = name.StartsWith(".env", StringComparison.OrdinalIgnoreCase) ||
                          name.Contains("credential", StringComparison.OrdinalIgnoreCase) ||
                          name.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
                          name.StartsWith("id_rsa", StringComparison.OrdinalIgnoreCase) ||
                          name.StartsWith("id_ed25519", StringComparison.OrdinalIgnoreCase) ||
                          name.Equals("auth.json", StringComparison.OrdinalIgnoreCase) ||
                          name.StartsWith("login-token", StringComparison.OrdinalIgnoreCase);
        if (privatePath || secretExtension || secretName)
            throw new InvalidDataException("Unexpected private/state material in client source: " + relative);
    }

    /// <summary>
    /// True when the paths are equal or one lies inside the other. Appending the separator keeps
    /// C:\Game and C:\Game2 from counting as overlapping.
    /// </summary>
    private static bool Overlaps(string first, string second)
    {
        return first.Equals(second, StringComparison.OrdinalIgnoreCase) ||
               first.StartsWith(second + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               second.StartsWith(first + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}

public static class ManifestSecurity
{
    /// <summary>
    /// The size cap is checked before any parsing.
    /// </summary>
    public const int MaximumEnvelopeBytes = 24 * 1024 * 1024;

    public static byte[] Sign(ReleaseManifest manifest, string privateKeyPem)
    {
        Safety.ValidateManifest(manifest);
        // These exact bytes are signed and stored as base64, so the verifier checks the signed
        // bytes rather than a re-serialization.
        byte[] payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(manifest, Wire.Json);
        using RSA signer = RSA.Create();
        signer.ImportFromPem(privateKeyPem.AsSpan());
        if (signer.KeySize < 3072) throw new InvalidDataException("Release keys must be at least 3072 bits.");
        byte[] signature = signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new SignedEnvelope(
            Convert.ToBase64String(payload), Convert.ToBase64String(signature)), Wire.Json);
    }

    public static ReleaseManifest Verify(ReadOnlySpan<byte> envelopeBytes, string publicKeyPem)
    {
        if (envelopeBytes.Length > MaximumEnvelopeBytes)
            throw new InvalidDataException("Release manifest is too large.");
        SignedEnvelope envelope = Wire.Read<SignedEnvelope>(envelopeBytes);
        if (string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
            throw new InvalidDataException("Missing release signature.");
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        byte[] signature = Convert.FromBase64String(envelope.Signature);
        using RSA verifier = RSA.Create();
        verifier.ImportFromPem(publicKeyPem.AsSpan());
        // A public key under 3072 bits is rejected the same way as a bad signature.
        if (verifier.KeySize < 3072 || !verifier.VerifyData(
                payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("The update signature is invalid. Nothing was installed.");
        // The manifest is only deserialized after the signature has verified, and it is then
        // validated again.
        ReleaseManifest manifest = Wire.Read<ReleaseManifest>(payload);
        Safety.ValidateManifest(manifest);
        return manifest;
    }
}
