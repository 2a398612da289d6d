/*
 * Sets up a throwaway patching environment: a temporary root, one shared RSA key, generated client
 * folders, a publisher that writes releases into Root/out, and a loopback HTTP listener that
 * serves those output files. Publish fills Root/out, Serve answers every request from there after
 * passing the bytes through Tamper, and each requested path is logged in Requests so BlobRequests
 * can count blob fetches. Dispose stops the listener before deleting the root.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Solrovik.Patching;

namespace Solrovik.Patching.Tests;

/// <summary>A temporary folder with client builders, a publisher and a loopback feed server.</summary>
public sealed class Workspace : IDisposable
{
	/// <summary>
	/// The key is shared by every Workspace in the process; PrivateKey and PublicKey give its two
	/// halves as PEM text, for the publisher and the engine.
	/// </summary>
	public static readonly RSA Key = RSA.Create(3072);
	public static string PrivateKey => Key.ExportPkcs8PrivateKeyPem();
	public static string PublicKey => Key.ExportSubjectPublicKeyInfoPem();
	public const string Executable = "Payload/SolrovikACFBaseline/Binaries/Win64/SolrovikACFBaseline.exe";
	public readonly string Root = Directory.CreateTempSubdirectory("solrovik-").FullName;
	public readonly List<string> Requests = new();
	/// <summary>
	/// Returns the bytes unchanged by default; a test can swap it to alter a named file as it is
	/// served, while the file on disk stays intact.
	/// </summary>
	public Func<string, byte[], byte[]> Tamper = (_, bytes) => bytes;
	private readonly HttpListener listener = new();
	public readonly Uri Feed;

	public Workspace()
	{
		// Binding port 0 lets the system pick a free loopback port, which is read back and
		// released so the HttpListener can claim it.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		Feed = new Uri($"http://127.0.0.1:{port}/release.json");
		_ = Task.Run(Serve);
	}

	private async Task Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext context;
			// Once the listener is stopped, the pending wait fails, and that failure ends the
			// serve loop.
			try { context = await listener.GetContextAsync(); } catch { return; }
			var name = context.Request.Url!.AbsolutePath.TrimStart('/');
			// BlobRequests reads and clears the same list from the test thread, so both sides lock
			// on it.
			lock (Requests) Requests.Add(name);
			var path = Path.Combine(Root, "out", name);
			if (File.Exists(path))
			{
				var bytes = Tamper(name, File.ReadAllBytes(path));
				context.Response.ContentLength64 = bytes.Length;
				await context.Response.OutputStream.WriteAsync(bytes);
			}
			else context.Response.StatusCode = 404;
			context.Response.Close();
		}
	}

	public string At(string relative) => Path.Combine(Root, relative);

	/// <summary>A client folder with the launcher files, a large data file and one file per extra entry.</summary>
	public string Client(string name, int seed, params (string path, string text)[] extra)
	{
		var folder = At(name);
		void Write(string relative, byte[] bytes) { var path = Path.Combine(folder, relative); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllBytes(path, bytes); }
		Write(Executable, "game"u8.ToArray());
		Write("Start Solrovik.cmd", "@echo off"u8.ToArray());
		Write("Launcher/Launch-SolrovikOnline.ps1", "exit 0"u8.ToArray());
		// Every client gets the same 300,000 bytes from seed 1. Only the 5,000 bytes from offset
		// 100,000 come from the caller's seed, so clients with different seeds differ in that one
		// window.
		var data = new byte[300_000];
		new Random(1).NextBytes(data);
		new Random(seed).NextBytes(data.AsSpan(100_000, 5000));
		Write("Content/data.pak", data);
		foreach (var (path, text) in extra) Write(path, System.Text.Encoding.UTF8.GetBytes(text));
		return folder;
	}

	public Task<ReleaseManifest> Publish(string source, long sequence, string? previous = null, IProgress<PatchProgress>? progress = null, CancellationToken cancellationToken = default) =>
		ReleasePublisher.PublishAsync(new PublishRequest
		{
			SourceDirectory = source, OutputDirectory = At("out"), PrivateKeyPem = PrivateKey,
			ReleaseId = "opening-2026121" + sequence + "-client-0000000" + sequence, Sequence = sequence, PreviousDirectory = previous
		}, progress, cancellationToken);

	public UpdateEngine Engine(string installRoot = "game") => new(new LauncherConfiguration
	{
		FeedUri = Feed, PublicKeyPem = PublicKey, InstallRoot = At(installRoot), AllowLoopbackHttp = true
	});

	/// <summary>
	/// Counts the requests under blobs/ since the last call, then clears the whole log, so each
	/// call measures one step.
	/// </summary>
	public int BlobRequests() { lock (Requests) { var count = Requests.Count(r => r.StartsWith("blobs/")); Requests.Clear(); return count; } }

	public void Dispose()
	{
		listener.Stop();
		Directory.Delete(Root, true);
	}
}
