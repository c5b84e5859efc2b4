/*
 * Tests for Updates, which installs releases from an HTTP feed into a root folder of version
 * directories named by current.txt. FakeFeed stands in for the network: each test fills it through
 * Publish, and Install runs Updates.Install against it with a fresh temporary root. The tests then
 * check the files on disk, the pointer file and the exact URLs requested. That shows which
 * downloads are skipped and which bad manifests or downloads are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own root and feed; Dispose
/// deletes the root.
/// </summary>
public sealed class UpdatesTests : IDisposable {
	// Answers the feed's URLs from bytes the test made and records every request.
	private sealed class FakeFeed : HttpMessageHandler {
		public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
		public readonly Dictionary<string, long> Lengths = new Dictionary<string, long>();
		public readonly List<string> Requested = new List<string>();
		/// <summary>
		/// An unknown URL gets 404; a known one returns its bytes, with the Content-Length header
		/// overridden when Lengths has an entry.
		/// </summary>
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
			string url = request.RequestUri.ToString();
			Requested.Add(url);
			byte[] body;
			if (!Files.TryGetValue(url, out body)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
			var content = new ByteArrayContent(body);
			long length;
			// The header can claim a size the body lacks, e.g. 3 for the 17-byte "treceMMO pack
			// 1.1".
			if (Lengths.TryGetValue(url, out length)) content.Headers.ContentLength = length;
			return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
		}
	}

	/// <summary>
	/// The "N" format gives 32 hex digits without hyphens, so parallel test instances never share a
	/// folder.
	/// </summary>
	private readonly string root = Path.Combine(Path.GetTempPath(), "treceMMO-tests-" + Guid.NewGuid().ToString("N"));
	private readonly FakeFeed feed = new FakeFeed();
	/// <summary>
	/// Every version publishes these same bytes, so an update finds the exe unchanged.
	/// </summary>
	private readonly byte[] exe = Encoding.ASCII.GetBytes("MZ game");

	public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

	/// <summary>
	/// Hex with hyphens removed and lower-cased, 64 characters, the form the manifest's sha256
	/// uses.
	/// </summary>
	private static string Sha(byte[] bytes) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

	// Publishes both files under releases/VERSION and a latest.json naming them; returns the manifest text.
	private string Publish(string version, string pack, string packSha = null) {
		var files = new Dictionary<string, byte[]> { { "treceMMO.exe", exe }, { "treceMMO.pck", Encoding.ASCII.GetBytes(pack) } };
		foreach (var f in files) feed.Files[Updates.Feed + "releases/" + version + "/" + f.Key] = f.Value;
		// Passing packSha publishes the correct size but a wrong hash for the pack only.
		string text = Updates.Json.Serialize(new Release { schema = 1, version = version, files = files.Select(f => new ReleaseFile { path = f.Key, size = f.Value.Length, sha256 = f.Key == "treceMMO.pck" && packSha != null ? packSha : Sha(f.Value) }).ToArray() });
		feed.Files[Updates.Feed + "latest.json"] = Encoding.UTF8.GetBytes(text);
		return text;
	}

	private Task<string> Install() {
		// The progress callback fails the test if any reported percentage falls outside 0 to 100.
		return Updates.Install(root, new HttpClient(feed), (text, p) => Assert.InRange(p, 0, 100), CancellationToken.None);
	}

	private string Pointer() { return File.ReadAllText(Path.Combine(root, "current.txt")); }

	[Fact]
	public async Task FreshInstallLandsInVersionsAndIsNotFetchedAgain() {
		string text = Publish("1.0", "treceMMO pack 1.0");
		string directory = await Install();
		Assert.Equal(Path.Combine(root, "versions", Pointer()), directory);
		Assert.Equal(exe, File.ReadAllBytes(Path.Combine(directory, "treceMMO.exe")));
		Assert.Equal("treceMMO pack 1.0", File.ReadAllText(Path.Combine(directory, "treceMMO.pck")));
		Assert.Equal(text, File.ReadAllText(Path.Combine(directory, "installed.json")));
		Assert.Equal(directory, Updates.VerifiedCurrent(root));
		feed.Requested.Clear();
		Assert.Equal(directory, await Install());
		// An installed, verified version needs only the manifest, with no file downloads.
		Assert.Equal(new[] { Updates.Feed + "latest.json" }, feed.Requested);
	}

	[Fact]
	public async Task UpdateCopiesTheUnchangedExeAndDownloadsThePack() {
		Publish("1.0", "treceMMO pack 1.0");
		string old = await Install();
		Publish("1.1", "treceMMO pack 1.1");
		feed.Requested.Clear();
		string directory = await Install();
		Assert.NotEqual(old, directory);
		Assert.Equal(Path.Combine(root, "versions", Pointer()), directory);
		// The exe's hash matches the installed copy, so only the pack is fetched.
		Assert.Equal(new[] { Updates.Feed + "latest.json", Updates.Feed + "releases/1.1/treceMMO.pck" }, feed.Requested);
		Assert.Equal(exe, File.ReadAllBytes(Path.Combine(directory, "treceMMO.exe")));
		Assert.Equal("treceMMO pack 1.1", File.ReadAllText(Path.Combine(directory, "treceMMO.pck")));
		// No next-* staging folder may remain after a successful update.
		Assert.Empty(Directory.GetFiles(root, "next-*"));
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public async Task ABadDownloadThrowsAndKeepsTheOldVersion(bool wrongLength) {
		Publish("1.0", "treceMMO pack 1.0");
		await Install();
		string old = Pointer();
		if (wrongLength) {
			Publish("1.1", "treceMMO pack 1.1");
			// A declared length of 3 against a 17-byte body.
			feed.Lengths[Updates.Feed + "releases/1.1/treceMMO.pck"] = 3;
		} else {
			Publish("1.1", "treceMMO pack 1.1", Sha(Encoding.ASCII.GetBytes("treceMMO pack 9.9")));
		}
		await Assert.ThrowsAsync<InvalidDataException>(() => Install());
		// A failed install must leave current.txt naming the old version.
		Assert.Equal(old, Pointer());
	}

	/// <summary>
	/// The rows start from schema 1, the exe and pack, a 64-character hash and size 1. Each row
	/// changes one thing: schema, the file set, a case-only duplicate, a reserved name, the hash,
	/// the size, or a path that climbs or has a segment ending in a dot.
	/// </summary>
	[Theory]
	[InlineData(2, "treceMMO.exe|treceMMO.pck", null, 1)]
	[InlineData(1, "treceMMO.exe", null, 1)]
	[InlineData(1, "treceMMO.exe|data.bin", null, 1)]
	[InlineData(1, "treceMMO.exe|treceMMO.pck|TRECEMMO.PCK", null, 1)]
	[InlineData(1, "treceMMO.exe|treceMMO.pck|installed.json", null, 1)]
	[InlineData(1, "treceMMO.exe|treceMMO.pck", "xyz", 1)]
	[InlineData(1, "treceMMO.exe|treceMMO.pck", null, 0)]
	[InlineData(1, "treceMMO.exe|treceMMO.pck|../x", null, 1)]
	[InlineData(1, "treceMMO.exe|treceMMO.pck|a/b./c", null, 1)]
	public void ParseRefusesBadManifests(int schema, string paths, string sha256, long size) {
		var release = new Release { schema = schema, version = "1.0", files = paths.Split('|').Select(p => new ReleaseFile { path = p, size = size, sha256 = sha256 ?? new string('a', 64) }).ToArray() };
		Assert.Throws<InvalidDataException>(() => Updates.Parse(Updates.Json.Serialize(release)));
	}

	[Fact]
	public void SafePathRefusesASiblingThatSharesTheRootsPrefix() {
		// The sibling folder's path starts with the root's own text, so the check must compare
		// whole path segments.
		Assert.Throws<InvalidDataException>(() => Updates.SafePath(root, "../" + Path.GetFileName(root) + "2/x"));
	}

	[Fact]
	public async Task AlteredOrEscapingInstallationsAreNotCurrent() {
		Publish("1.0", "treceMMO pack 1.0");
		// One appended byte changes the pack's hash, so the installation no longer verifies.
		File.AppendAllText(Path.Combine(await Install(), "treceMMO.pck"), "!");
		Assert.Null(Updates.VerifiedCurrent(root));
		File.WriteAllText(Path.Combine(root, "current.txt"), "../x");
		Assert.Null(Updates.Current(root));
	}

	[Fact]
	public async Task AnOversizedManifestIsRefused() {
		// Padding of MaxJsonLength spaces pushes the manifest past the JSON length limit.
		feed.Files[Updates.Feed + "latest.json"] = Encoding.UTF8.GetBytes(Publish("1.0", "treceMMO pack 1.0") + new string(' ', Updates.Json.MaxJsonLength));
		await Assert.ThrowsAsync<InvalidDataException>(() => Install());
	}
}
