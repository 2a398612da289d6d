/*
 * Describes a release: a header with project, channel, sequence and protocol, then a list of
 * files, each with its hash, its length, a full blob and an optional delta.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solrovik.Patching;

public sealed record ReleaseManifest
{
	/// <summary>
	/// Fields missing from the JSON keep these defaults, so an absent Schema reads as 1.
	/// </summary>
	public int Schema { get; init; } = 1;
	public string Project { get; init; } = "SolrovikACF";
	public string Channel { get; init; } = "windows-online";
	public required string ReleaseId { get; init; }
	public long Sequence { get; init; }
	public int Protocol { get; init; }
	/// <summary>
	/// This default is the time the record is built, so a manifest without CreatedUtc gets its load
	/// time.
	/// </summary>
	public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
	public string Notes { get; init; } = "";
	public required List<ReleaseFile> Files { get; init; }
}
public sealed record ReleaseFile
{
	public required string Path { get; init; }
	public long Length { get; init; }
	public required string Sha256 { get; init; }
	public required BlobInfo Full { get; init; }
	public DeltaInfo? Delta { get; init; }
}
public sealed record BlobInfo
{
	public required string Sha256 { get; init; }
	public long Length { get; init; }
}
public sealed record DeltaInfo
{
	public required string BaseSha256 { get; init; }
	public long BaseLength { get; init; }
	public long ExpandedLength { get; init; }
	public required BlobInfo Blob { get; init; }
}
