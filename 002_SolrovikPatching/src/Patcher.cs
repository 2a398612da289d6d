/*
 * Pairs a release manifest with the installed release, if any, plus signed envelope bytes, and
 * reports whether an update applies.
 */
namespace Solrovik.Patching;

public sealed class UpdateCheck
{
    internal UpdateCheck(ReleaseManifest manifest, InstalledRelease? installed, byte[] envelope) => (Manifest, Installed, SignedEnvelope) = (manifest, installed, envelope);
    public ReleaseManifest Manifest { get; }
    public InstalledRelease? Installed { get; }
    /// <summary>
    /// Nothing installed counts as an update; otherwise only a strictly higher sequence does, so 5
    /// against 5 gives false.
    /// </summary>
    public bool UpdateAvailable => Installed is null || Manifest.Sequence > Installed.Sequence;
    internal byte[] SignedEnvelope { get; }
}
