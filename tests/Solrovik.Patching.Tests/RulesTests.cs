/*
 * Tests for the manifest signature, unsafe paths, delta building and validation, and publishing
 * refusals, plus GameRuntime's launch and running-game checks. Most of them use the Workspace
 * helper for keys, client folders and publishing, while the delta test works in its own temporary
 * folder.
 */
using System.Security.Cryptography;
using GameLauncherCore;
using Solrovik.Patching;
using Xunit;

namespace Solrovik.Patching.Tests;

public sealed class RulesTests
{
	/// <summary>
	/// Hashes made of one repeated hex digit satisfy the 64-character lowercase pattern, which is
	/// enough for validation and signing.
	/// </summary>
	private static ReleaseManifest Manifest(string path) => new()
	{
		ReleaseId = "r1", Sequence = 1,
		Files = [new ReleaseFile { Path = path, Length = 1, Sha256 = new string('a', 64), Full = new BlobInfo { Sha256 = new string('b', 64), Length = 1 } }]
	};

	[Fact]
	public void SignedManifestVerifiesAndTamperingIsRefused()
	{
		var signed = ManifestSecurity.Sign(Manifest("a.txt"), Workspace.PrivateKey);
		Assert.Equal("a.txt", ManifestSecurity.Verify(signed, Workspace.PublicKey).Files[0].Path);

		var envelope = Wire.Read<SignedEnvelope>(signed);
		// The payload is replaced with another manifest but the old signature is kept, so Verify
		// must reject it.
		var forged = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope with { Payload = Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(Manifest("b.txt"), Wire.Json)) }, Wire.Json);
		Assert.Throws<CryptographicException>(() => ManifestSecurity.Verify(forged, Workspace.PublicKey));
		// Per this assertion, Sign refuses a freshly generated key with InvalidDataException.
		Assert.Throws<InvalidDataException>(() => ManifestSecurity.Sign(Manifest("a.txt"), RSA.Create(2048).ExportPkcs8PrivateKeyPem()));
	}

	[Theory]
	[InlineData("../escape.txt")]
	[InlineData("dir\\file.txt")]
	public void UnsafeManifestPathsAreRefused(string path)
	{
		// The same path is refused when signing a manifest and when it is resolved under a root;
		// "/tmp" serves only as that root.
		Assert.Throws<InvalidDataException>(() => ManifestSecurity.Sign(Manifest(path), Workspace.PrivateKey));
		Assert.Throws<InvalidDataException>(() => Safety.Child("/tmp", path));
	}

	[Fact]
	public void DeltaRebuildsTheFileAndADamagedDeltaIsRefused()
	{
		var folder = Directory.CreateTempSubdirectory().FullName;
		string At(string name) => Path.Combine(folder, name);
		var basis = new byte[100_000];
		// The fixed seed makes the bytes repeatable between runs.
		new Random(3).NextBytes(basis);
		// This keeps 40,000 basis bytes, inserts 777 zero bytes, and keeps the basis from 50,000
		// on, giving 90,777 bytes.
		var changed = basis[..40_000].Concat(new byte[777]).Concat(basis[50_000..]).ToArray();
		File.WriteAllBytes(At("basis"), basis);
		File.WriteAllBytes(At("new"), changed);
		OctoUtils.CalculateDelta(At("basis"), At("new"), At("delta"));
		// A delta of at most 20,000 bytes shows that unchanged ranges became copy records and were
		// not stored inline.
		Assert.InRange(new FileInfo(At("delta")).Length, 1, 20_000);
		UpdateEngine.ValidateDelta(At("delta"), basis.Length, changed.Length);
		OctoUtils.ApplyDelta(At("basis"), At("out"), At("delta"));
		Assert.Equal(changed, File.ReadAllBytes(At("out")));

		// A basis length that differs from the header must be refused.
		Assert.Throws<InvalidDataException>(() => UpdateEngine.ValidateDelta(At("delta"), basis.Length + 1, changed.Length));
		var bytes = File.ReadAllBytes(At("delta"));
		// Cutting the last 10 bytes must be refused, either as truncated or as the wrong length.
		File.WriteAllBytes(At("delta"), bytes[..^10]);
		Assert.Throws<InvalidDataException>(() => UpdateEngine.ValidateDelta(At("delta"), basis.Length, changed.Length));
		Directory.Delete(folder, true);
	}

	[Fact]
	public async Task PublisherRefusesAnIncompleteClientPrivateFilesAndAnOldSequence()
	{
		using var space = new Workspace();
		var client = space.Client("v1", 1);
		await space.Publish(client, 2);
		// Publishing sequence 2 a second time is refused.
		await Assert.ThrowsAsync<InvalidDataException>(() => space.Publish(client, 2));
		using var cancel = new CancellationTokenSource();
		// Cancelling when the "Packing complete file" phase starts checks that out/.work is left
		// empty afterwards.
		var packing = new SyncProgress(p => { if (p.Phase == "Packing complete file") cancel.Cancel(); });
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => space.Publish(space.Client("v2", 2), 3, null, packing, cancel.Token));
		Assert.Empty(Directory.EnumerateFileSystemEntries(space.At("out/.work")));
		Directory.CreateDirectory(Path.Combine(client, "Saved"));
		File.WriteAllText(Path.Combine(client, "Saved", "game.sav"), "x");
		// A file under Saved makes publishing fail with a message that mentions "private".
		Assert.Contains("private", (await Assert.ThrowsAsync<InvalidDataException>(() => space.Publish(client, 3))).Message);
		File.Delete(Path.Combine(client, Workspace.Executable));
		// Without the executable, the client folder is refused.
		await Assert.ThrowsAsync<InvalidDataException>(() => space.Publish(client, 4));
	}
}

public sealed class GameRuntimeTests
{
	[Fact]
	public async Task LaunchGoesThroughTheStartScriptAndBlocksUpdatesUntilTheGameEnds()
	{
		using var space = new Workspace();
		var folder = space.Client("game", 1);
		// This release points straight at a client folder. Per the next assertion,
		// CreateLaunchInfo refuses it with a settings folder inside the workspace.
		var release = new InstalledRelease("r1", 1, 3, folder);
		Assert.Throws<InvalidDataException>(() => GameRuntime.CreateLaunchInfo(release, space.At("settings")));

		// cmd.exe stands in for the Windows shell here: it notes its arguments and runs briefly.
		Directory.CreateDirectory(space.At("bin"));
		File.WriteAllText(space.At("bin/cmd.exe"), "#!/bin/sh\necho \"$@\" > launched.txt\nsleep 1\n");
		File.SetUnixFileMode(space.At("bin/cmd.exe"), (UnixFileMode)0x1ed);
		// Putting bin first on PATH makes the name cmd.exe resolve to this script.
		Environment.SetEnvironmentVariable("PATH", space.At("bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
		using (await GameRuntime.LaunchAsync(release, GameRuntime.UserDirectory, default))
		{
			// While the launch handle is held, the game counts as starting and updates are
			// refused.
			Assert.True(GameRuntime.IsStarting(space.Root));
			Assert.Throws<IOException>(() => GameRuntime.AssertStopped(space.Root));
		}
		// The loop polls for up to 100 × 100 ms, which is 10 seconds, for the script to end.
		for (var i = 0; i < 100 && GameRuntime.IsRunning(space.Root); i++) await Task.Delay(100);
		GameRuntime.AssertStopped(space.Root);
		// The script wrote its arguments to launched.txt in the release folder.
		Assert.Contains("Start Solrovik.cmd", File.ReadAllText(Path.Combine(folder, "launched.txt")));

		var game = Path.Combine(folder, "SolrovikACFBaseline");
		File.Copy("/bin/sleep", game);
		File.SetUnixFileMode(game, (UnixFileMode)0x1ed);
		// A copy of /bin/sleep under this name runs for 30 seconds, and AssertStopped must throw
		// while it runs.
		using var running = System.Diagnostics.Process.Start(game, "30");
		try { Assert.Throws<IOException>(() => GameRuntime.AssertStopped(space.Root)); }
		finally { running.Kill(); running.WaitForExit(); }
		Assert.False(GameRuntime.IsRunning(space.Root));
	}
}
