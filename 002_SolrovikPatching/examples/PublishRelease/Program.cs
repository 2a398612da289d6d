/*
 * Publishes one signed release with ReleasePublisher:
 * PublishRelease SOURCE OUTPUT KEY.pem RELEASE-ID SEQUENCE [PREVIOUS]
 */
using Solrovik.Patching;

// Accepts five or six arguments. Anything else prints the usage to standard error and exits with
// code 2.
if (args.Length is < 5 or > 6)
{
	Console.Error.WriteLine("usage: PublishRelease SOURCE OUTPUT KEY.pem RELEASE-ID SEQUENCE [PREVIOUS]");
	return 2;
}
// SEQUENCE must parse as a long. PREVIOUS is null when omitted. Each progress step prints its
// phase and path.
var manifest = await ReleasePublisher.PublishAsync(new PublishRequest
{
	SourceDirectory = args[0],
	OutputDirectory = args[1],
	PrivateKeyPem = File.ReadAllText(args[2]),
	ReleaseId = args[3],
	Sequence = long.Parse(args[4]),
	PreviousDirectory = args.Length == 6 ? args[5] : null
}, new Progress<PatchProgress>(step => Console.WriteLine(step.Phase + " " + step.Path)));
// Counts files that carry a delta as patches.
Console.WriteLine($"Published {manifest.ReleaseId} ({manifest.Files.Count} files, {manifest.Files.Count(file => file.Delta != null)} patches).");
return 0;
