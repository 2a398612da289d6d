/*
 * Holds the update feed address, the public key PEM, the install folder and whether loopback HTTP
 * is allowed.
 */
using System.Text.Json;

namespace Solrovik.Patching;

/// <summary>Public, signed-client trust anchor. Do not place the private key here.</summary>
public sealed record LauncherConfiguration
{
	public required Uri FeedUri { get; init; }
	public required string PublicKeyPem { get; init; }
	public required string InstallRoot { get; init; }
	public bool AllowLoopbackHttp { get; init; }
}
