/*
 * End-to-end tests of UpdateEngine against feeds published by Workspace. They cover first install,
 * a delta update, verify and repair, import, resuming after cancellation, refusal of bad
 * signatures, damaged blobs and non-loopback http, and the install-folder and storage rules.
 * space.BlobRequests() is read and dropped before an apply, so the count asserted afterwards
 * concerns that apply.
 */
using System.Security.Cryptography;
using Solrovik.Patching;
using Xunit;

namespace Solrovik.Patching.Tests;

public sealed class UpdateEngineTests
{
	/// <summary>
	/// This reads a file of whichever release is installed now, so it follows each update.
	/// </summary>
	private static string Text(UpdateEngine engine, string relative) =>
		File.ReadAllText(Path.Combine(engine.GetInstalledRelease()!.DirectoryPath, relative));

	[Fact]
	public async Task InstallsUpdatesWithPatchesVerifiesAndRepairs()
	{
		using var space = new Workspace();
		var first = space.Client("v1", 1, ("notes.txt", "one"));
		await space.Publish(first, 1);
		using var engine = space.Engine();

		var check = await engine.CheckAsync(default);
		Assert.True(check.UpdateAvailable);
		var phases = new List<string>();
		var installed = await engine.ApplyAsync(check, null, new SyncProgress(p => phases.Add(p.Phase)), default);
		Assert.Equal(1, installed.Sequence);
		Assert.Equal("one", Text(engine, "notes.txt"));
		// The final report comes after every file and carries the "Ready to play" phase.
		Assert.Equal("Ready to play", phases[^1]);
		Assert.False((await engine.CheckAsync(default)).UpdateAvailable);

		var second = space.Client("v2", 2, ("notes.txt", "two"), ("Content/new.txt", "added"));
		// Passing first as the previous client lets the publisher attach a delta for
		// Content/data.pak.
		var published = await space.Publish(second, 2, first);
		Assert.NotNull(published.Files.Single(f => f.Path == "Content/data.pak").Delta);
		space.BlobRequests();
		var updated = await engine.ApplyAsync(await engine.CheckAsync(default), null, null, default);
		Assert.Equal(2, updated.Sequence);
		Assert.Equal("added", Text(engine, "Content/new.txt"));
		Assert.Equal(File.ReadAllBytes(Path.Combine(second, "Content/data.pak")), File.ReadAllBytes(Path.Combine(updated.DirectoryPath, "Content/data.pak")));
		// The v1 folder is deleted once v2 is in place.
		Assert.False(Directory.Exists(installed.DirectoryPath));
		// Unchanged files are copied by hash from the installed release, so only the blobs for
		// changed or new files are fetched.
		Assert.Equal(3, space.BlobRequests());
		Assert.True(await engine.VerifyInstalledAsync(default));

		File.WriteAllText(Path.Combine(updated.DirectoryPath, "notes.txt"), "tampered");
		Assert.False(await engine.VerifyInstalledAsync(default));
		// In this repair the installed folder is the target. The tampered notes.txt has no other
		// local copy, and its path carries no delta, so exactly one complete blob is fetched.
		await engine.ApplyAsync(await engine.CheckAsync(default), null, null, default);
		Assert.Equal("two", Text(engine, "notes.txt"));
		Assert.Equal(1, space.BlobRequests());
		Assert.True(await engine.VerifyInstalledAsync(default));
	}

	[Fact]
	public async Task ImportCopiesMatchingFilesAndLeavesTheSource()
	{
		using var space = new Workspace();
		var client = space.Client("v1", 1, ("notes.txt", "one"));
		await space.Publish(client, 1);
		// The edit makes notes.txt fail its hash, so that one file is downloaded and every other
		// file is copied from the import folder.
		File.WriteAllText(Path.Combine(client, "notes.txt"), "local edit");
		using var engine = space.Engine();
		await engine.ApplyAsync(await engine.CheckAsync(default), client, null, default);
		Assert.Equal("one", Text(engine, "notes.txt"));
		Assert.Equal(1, space.BlobRequests());
		// The import source stays as it was, including the locally edited file.
		Assert.Equal("local edit", File.ReadAllText(Path.Combine(client, "notes.txt")));
		Assert.True(File.Exists(Path.Combine(client, Workspace.Executable)));
	}

	[Fact]
	public async Task CancelledApplyKeepsVerifiedProgress()
	{
		using var space = new Workspace();
		await space.Publish(space.Client("v1", 1), 1);
		using var engine = space.Engine();
		var check = await engine.CheckAsync(default);
		using var cancel = new CancellationTokenSource();
		// CompletedFiles reaches 2 when the third file starts. Its blob download then sees the
		// cancelled token, leaving two verified files in the .partial folder.
		var progress = new SyncProgress(p => { if (p.CompletedFiles == 2) cancel.Cancel(); });
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.ApplyAsync(check, null, progress, cancel.Token));
		Assert.Null(engine.GetInstalledRelease());
		// The folder is still accepted because the cancelled apply left a releases folder in it.
		UpdateEngine.ValidateInstallDestination(space.At("game"), null);
		space.BlobRequests();
		using var resumed = space.Engine();
		await resumed.ApplyAsync(check, null, null, default);
		// The resumed apply skips the two files already verified and fetches one blob for each of
		// the others.
		Assert.Equal(check.Manifest.Files.Count - 2, space.BlobRequests());
	}

	[Fact]
	public async Task RefusesABadSignatureADamagedBlobAndPlainHttp()
	{
		using var space = new Workspace();
		await space.Publish(space.Client("v1", 1), 1);
		using var engine = space.Engine();
		// Re-signing with a fresh key keeps the manifest intact but breaks the signature check.
		space.Tamper = (name, bytes) => name == "release.json" ? ManifestSecurity.Sign(Wire.Read<ReleaseManifest>(Convert.FromBase64String(Wire.Read<SignedEnvelope>(bytes).Payload)), RSA.Create(3072).ExportPkcs8PrivateKeyPem()) : bytes;
		var signature = await Assert.ThrowsAsync<CryptographicException>(() => engine.CheckAsync(default));
		Assert.Contains("signature is invalid", signature.Message);

		// Reversed blob bytes fail the blob hash, so the apply stops and nothing becomes
		// installed.
		space.Tamper = (name, bytes) => name.StartsWith("blobs/") ? bytes.Reverse().ToArray() : bytes;
		var check = await engine.CheckAsync(default);
		var damaged = await Assert.ThrowsAsync<InvalidDataException>(() => engine.ApplyAsync(check, null, null, default));
		Assert.Contains("damaged", damaged.Message);
		Assert.Null(engine.GetInstalledRelease());

		Assert.Throws<InvalidDataException>(() => new UpdateEngine(new LauncherConfiguration { FeedUri = new Uri("http://updates.example/release.json"), PublicKeyPem = Workspace.PublicKey, InstallRoot = space.At("g"), AllowLoopbackHttp = true }));
	}

	[Fact]
	public async Task InstallFolderRuleAndStorageEstimate()
	{
		using var space = new Workspace();
		Directory.CreateDirectory(space.At("full"));
		File.WriteAllText(space.At("full/other.txt"), "x");
		// A non-empty folder without any launcher files is refused with a message that mentions
		// "empty".
		Assert.Contains("empty", Assert.Throws<InvalidDataException>(() => UpdateEngine.ValidateInstallDestination(space.At("full"), null)).Message);
		Assert.Throws<InvalidDataException>(() => UpdateEngine.ValidateInstallDestination(space.At("user/Game"), space.At("user")));
		// A drive root is refused.
		Assert.Throws<InvalidDataException>(() => UpdateEngine.ValidateInstallDestination(Path.GetPathRoot(space.Root)!, null));
		Assert.Equal(space.At("new"), UpdateEngine.ValidateInstallDestination(space.At("new"), space.At("user")));

		await space.Publish(space.Client("v1", 1), 1);
		using var engine = space.Engine();
		var check = await engine.CheckAsync(default);
		await engine.ApplyAsync(check, null, null, default);
		// A folder holding an installation is accepted again.
		Assert.Equal(space.At("game"), UpdateEngine.ValidateInstallDestination(space.At("game"), null));
		var estimate = engine.EstimateStorage(check);
		// The installed release shares every hash with the check, so no blob is added: the
		// requirement is the reserve plus the file lengths.
		Assert.Equal(estimate.ReserveBytes + check.Manifest.Files.Sum(f => f.Length), estimate.RequiredFreeBytes);
	}
}

/// <summary>Reports on the calling thread, so a test sees each step in order.</summary>
public sealed class SyncProgress(Action<PatchProgress> report) : IProgress<PatchProgress>
{
	/// <summary>
	/// Unlike Progress&lt;T&gt;, this calls the action directly, so tests can cancel from inside a
	/// report.
	/// </summary>
	public void Report(PatchProgress value) => report(value);
}
