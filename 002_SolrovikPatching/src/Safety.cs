/*
 * Path, hashing and durable-write rules shared by the publisher and the update engine, the JSON
 * settings of everything written to the feed, and the signed envelope that wraps a manifest.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Solrovik.Patching;

public sealed record SignedEnvelope(string Payload, string Signature);

public static class Wire
{
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	/// <summary>Malformed JSON or a missing required member reads as invalid data.</summary>
	public static T Read<T>(ReadOnlySpan<byte> utf8)
	{
		try { return JsonSerializer.Deserialize<T>(utf8, Json) ?? throw new InvalidDataException("Empty release data."); }
		catch (JsonException exception) { throw new InvalidDataException("Malformed release data.", exception); }
	}
}

public static class Safety
{
	private static readonly Regex Sha256Hex = new("^[0-9a-f]{64}$");
	private static readonly Regex ReleaseIdentity = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$");

	/// <summary>The absolute form of a folder, without a trailing separator unless it is a drive root.</summary>
	public static string FullRoot(string directory)
	{
		if (string.IsNullOrWhiteSpace(directory)) throw new InvalidDataException("A folder is required.");
		var full = Path.GetFullPath(directory);
		var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		return trimmed.Length == 0 || trimmed.EndsWith(':') ? full : trimmed;
	}

	/// <summary>A checked relative path resolved under root; it can never leave root.</summary>
	public static string Child(string root, string relative)
	{
		ValidateRelativePath(relative);
		var parent = FullRoot(root);
		var path = Path.GetFullPath(Path.Combine(parent, relative));
		if (!path.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
			throw new InvalidDataException("Path leaves its folder: " + relative);
		return path;
	}

	/// <summary>Every file below root; a linked file or folder stops the walk.</summary>
	public static IEnumerable<string> EnumerateFiles(string root)
	{
		var pending = new Stack<string>();
		pending.Push(FullRoot(root));
		while (pending.Count > 0)
		{
			var directory = pending.Pop();
			foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
			{
				if (entry.LinkTarget != null || entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
					throw new IOException("Links are not allowed in game folders: " + entry.FullName);
				if (entry is DirectoryInfo) pending.Push(entry.FullName);
				else yield return entry.FullName;
			}
		}
	}

	/// <summary>Forward-slash paths of plain named segments: no roots, drives, dots or control characters.</summary>
	public static void ValidateRelativePath(string relative)
	{
		if (string.IsNullOrEmpty(relative) || relative.Length > 400 || relative.Contains('\\') || relative.Contains(':') ||
		    relative.Any(char.IsControl) || relative.StartsWith('/') ||
		    relative.Split('/').Any(part => part.Length == 0 || part == "." || part == ".." || part.EndsWith(' ') || part.EndsWith('.')))
			throw new InvalidDataException("Unsafe path in release: " + relative);
	}

	public static void ValidateManifest(ReleaseManifest manifest)
	{
		if (manifest.Schema != 1) throw new InvalidDataException("Unsupported release schema.");
		if (!ReleaseIdentity.IsMatch(manifest.ReleaseId ?? "")) throw new InvalidDataException("Invalid release id.");
		if (manifest.Sequence < 1) throw new InvalidDataException("Invalid release sequence.");
		if (manifest.Files is null || manifest.Files.Count is < 1 or > 100000) throw new InvalidDataException("Invalid release file count.");
		var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var file in manifest.Files)
		{
			ValidateRelativePath(file.Path);
			if (!paths.Add(file.Path)) throw new InvalidDataException("Duplicate path in release: " + file.Path);
			if (file.Length < 0 || !Sha256Hex.IsMatch(file.Sha256 ?? "") || file.Full is null || !ValidBlob(file.Full) ||
			    (file.Delta is not null && (!ValidBlob(file.Delta.Blob) || !Sha256Hex.IsMatch(file.Delta.BaseSha256 ?? "") || file.Delta.BaseLength < 1)))
				throw new InvalidDataException("Invalid file entry in release: " + file.Path);
		}
	}

	private static bool ValidBlob(BlobInfo? blob) => blob is not null && blob.Length > 0 && Sha256Hex.IsMatch(blob.Sha256 ?? "");

	public static string HashFile(string path, CancellationToken cancellationToken)
	{
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024);
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		var buffer = new byte[128 * 1024];
		int count;
		while ((count = stream.Read(buffer)) > 0)
		{
			cancellationToken.ThrowIfCancellationRequested();
			hash.AppendData(buffer, 0, count);
		}
		return Convert.ToHexStringLower(hash.GetHashAndReset());
	}

	/// <summary>True when the file exists with exactly this length and SHA-256.</summary>
	public static bool Matches(string path, long length, string sha256, CancellationToken cancellationToken)
	{
		var info = new FileInfo(path);
		return info.Exists && info.Length == length && HashFile(path, cancellationToken) == sha256;
	}

	public static void AssertNoLinks(string path)
	{
		var info = new FileInfo(path);
		if (info.LinkTarget != null || (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
			throw new IOException("Links are not allowed: " + path);
	}

	/// <summary>Writes a file that must not exist yet and flushes it to disk.</summary>
	public static void WriteDurableNew(string path, byte[] bytes)
	{
		using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
		stream.Write(bytes);
		stream.Flush(true);
	}

	/// <summary>Writes beside the target, then moves over it, so readers see the old or the new file whole.</summary>
	public static void ReplaceAtomically(string path, byte[] bytes)
	{
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		WriteDurableNew(temporary, bytes);
		File.Move(temporary, path, true);
	}
}
