/*
 * Exercises the offline runtime installer, the translation comparison cache, ink geometry
 * refinement and the thinking policy. Installers talk to an in-memory handler that serves bytes
 * from _served by exact URL, records every requested URL in _requests and answers 404 for anything
 * else. All files go under a fresh temporary root that Dispose deletes. Archives are built in
 * memory as zip or PAX tar.gz, and Package derives the size and SHA-256 hex from those exact
 * bytes, so any change to the served bytes must fail verification.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalteNor.Core.Translation;
using static TalteNor.Core.Translation.TranslationThinkingSupport;
using Phase = TalteNor.Core.Translation.OfflineRuntimeDownloadPhase;

namespace TalteNor.Tests;

public sealed class TranslationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own root and the cache
    /// and runtime paths never collide.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("taltenor-translation-").FullName;
    /// <summary>
    /// Holds URLs in request order; tests compare it with a package's URL list to prove which
    /// mirrors were tried and in what order.
    /// </summary>
    private readonly List<string> _requests = [];
    /// <summary>
    /// Keyed by the full URL string; a missing key makes the handler return 404, which the
    /// installer must treat as a failed mirror.
    /// </summary>
    private readonly Dictionary<string, byte[]> _served = [];
    private string Cache => Path.Combine(_root, "cache");
    private string Destination => Path.Combine(_root, "runtime");

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Answers synchronously through the given delegate and never passes the token to it, so
    /// cancellation can only come from the installer checking its own token.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(respond(request));
    }

    private sealed class Progress : IProgress<OfflineRuntimeDownloadProgress>
    {
        public readonly List<OfflineRuntimeDownloadProgress> Items = [];
        public void Report(OfflineRuntimeDownloadProgress value) => Items.Add(value);
        /// <summary>
        /// Keeps a report only when its phase differs from the previous report's, so Downloading,
        /// Downloading, Verifying, Ready becomes Downloading, Verifying, Ready and tests assert
        /// order without counting reports.
        /// </summary>
        public Phase[] Phases => Items.Select(item => item.Phase).Where((phase, i) => i == 0 || Items[i - 1].Phase != phase).ToArray();
    }

    /// <summary>
    /// onRequest runs after the URL is recorded but before the response is built, which lets the
    /// cancellation test cancel during the first download.
    /// </summary>
    private OfflineRuntimeInstaller Installer(Action? onRequest = null) => new(new HttpClient(new Handler(request =>
    {
        var url = request.RequestUri!.ToString();
        _requests.Add(url);
        onRequest?.Invoke();
        return _served.TryGetValue(url, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    })));

    private Task<string> Install(OfflineRuntimePackage package, Action? onRequest = null, CancellationToken token = default) =>
        Installer(onRequest).InstallAsync(package, Cache, Destination, null, token);

    /// <summary>
    /// The file name and archive kind both follow the tar flag, and bin/tool plus LICENSE.txt are
    /// listed as the files an install must contain.
    /// </summary>
    private static OfflineRuntimePackage Package(byte[] archive, bool tar, params string[] urls) =>
        new("test-runtime", "1.0", tar ? "runtime.tar.gz" : "runtime.zip", archive.Length, Convert.ToHexString(SHA256.HashData(archive)),
            urls, 1 << 20, ["bin/tool", "LICENSE.txt"], tar ? OfflineRuntimeArchiveKind.TarGz : OfflineRuntimeArchiveKind.Zip);

    /// <summary>
    /// Shifting the mode left by 16 puts it in the high half of ExternalAttributes, where zip
    /// stores Unix permission bits. The archive is opened with leaveOpen and disposed before
    /// ToArray so the central directory is written into the stream first.
    /// </summary>
    private static byte[] Zip(int mode, params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
            {
                var entry = zip.CreateEntry(name);
                entry.ExternalAttributes = mode << 16;
                using var stream = entry.Open();
                stream.Write(Encoding.UTF8.GetBytes(text));
            }
        return memory.ToArray();
    }

    /// <summary>
    /// Both writers are disposed before ToArray so the tar end marker and the gzip trailer are
    /// flushed into the buffer.
    /// </summary>
    private static byte[] TarGz(params PaxTarEntry[] entries)
    {
        using var memory = new MemoryStream();
        using (var gzip = new GZipStream(memory, CompressionLevel.Fastest, true))
        using (var tar = new TarWriter(gzip, TarEntryFormat.Pax, true))
            foreach (var entry in entries) tar.WriteEntry(entry);
        return memory.ToArray();
    }

    /// <summary>
    /// text is the file body for regular files and the link target for links; directories ignore
    /// it.
    /// </summary>
    private static PaxTarEntry Entry(TarEntryType type, string name, string text = "") => type == TarEntryType.RegularFile
        ? new(type, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) }
        : type == TarEntryType.Directory ? new(type, name) : new(type, name) { LinkName = text };

    /// <summary>
    /// Shared zip whose two entries get the same mode, the one the first test then expects to make
    /// bin/tool user-executable.
    /// </summary>
    private static readonly byte[] Runtime = Zip(0x81ED, ("bin/tool", "tool-binary"), ("LICENSE.txt", "license"));

    [Fact]
    public async Task Install_DownloadsVerifiesExtractsAndRecordsReceipt_ThenIsReadyAtOnce()
    {
        _served["https://m.test/r"] = Runtime;
        var package = Package(Runtime, false, "https://m.test/r");
        var installer = Installer();
        var progress = new Progress();
        // InstallAsync returns the destination path it filled.
        Assert.Equal(Destination, await installer.InstallAsync(package, Cache, Destination, progress, default));
        Assert.Equal([Phase.Downloading, Phase.Verifying, Phase.Extracting, Phase.Ready], progress.Phases);
        // The last Downloading report must carry the whole archive length, and every report
        // carries that same total.
        Assert.Equal(Runtime.Length, progress.Items.Last(item => item.Phase == Phase.Downloading).DownloadedBytes);
        Assert.All(progress.Items, item => Assert.Equal(Runtime.Length, item.TotalBytes));
        var tool = Path.Combine(Destination, "bin", "tool");
        Assert.Equal("tool-binary", File.ReadAllText(tool));
        Assert.True(File.GetUnixFileMode(tool).HasFlag(UnixFileMode.UserExecute));
        // The receipt records the archive hash, which ties the installed tree to one exact
        // download.
        var receipt = JsonDocument.Parse(File.ReadAllText(Path.Combine(Destination, ".taltenor-runtime.json"))).RootElement;
        Assert.Equal(package.Sha256, receipt.GetProperty("ArchiveHash").GetString());
        // IsInstalled only checks the receipt against the package, so a different Version makes it
        // false while content changes do not (see below); VerifyInstalledAsync checks the files.
        Assert.True(OfflineRuntimeInstaller.IsInstalled(package, Destination));
        Assert.True(await OfflineRuntimeInstaller.VerifyInstalledAsync(package, Destination, default));
        Assert.False(OfflineRuntimeInstaller.IsInstalled(package with { Version = "2.0" }, Destination));

        // A second install of an already verified runtime only verifies: no Downloading or
        // Extracting phase, and still just the first request.
        progress = new Progress();
        await installer.InstallAsync(package, Cache, Destination, progress, default);
        Assert.Equal([Phase.Verifying, Phase.Ready], progress.Phases);
        Assert.Single(_requests);

        // Changing a file leaves IsInstalled true but fails full verification, and installing
        // again restores the original bytes.
        File.WriteAllText(tool, "tool-BINARY");
        Assert.True(OfflineRuntimeInstaller.IsInstalled(package, Destination));
        Assert.False(await OfflineRuntimeInstaller.VerifyInstalledAsync(package, Destination, default));
        await Install(package);
        Assert.Equal("tool-binary", File.ReadAllText(tool));
        // An unlisted extra file also fails verification, so the installed tree must match the
        // archive exactly.
        File.WriteAllText(Path.Combine(Destination, "extra.dll"), "x");
        Assert.False(await OfflineRuntimeInstaller.VerifyInstalledAsync(package, Destination, default));
        // No staging or temporary directories may be left beside cache and runtime.
        Assert.Equal(["cache", "runtime"], Directory.GetDirectories(_root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Download_RejectsWrongOrOversizedBytes_AndTriesTheNextUrl()
    {
        // Flipping one bit of the last byte keeps the length but breaks the hash; c serves one
        // extra byte so its length is wrong, and b is not served so it answers 404.
        var wrong = (byte[])Runtime.Clone();
        wrong[^1] ^= 1;
        _served["https://a.test/r"] = wrong;
        _served["https://c.test/r"] = [.. Runtime, 0];
        _served["https://d.test/r"] = Runtime;
        var failing = Package(Runtime, false, "https://a.test/r", "https://b.test/r", "https://c.test/r");
        // With every mirror failing the install throws, and neither a rejected download in the
        // cache nor a runtime directory may remain.
        await Assert.ThrowsAsync<InvalidDataException>(() => Install(failing));
        Assert.Empty(Directory.GetFiles(Cache));
        Assert.False(Directory.Exists(Destination));

        _requests.Clear();
        // Appending a good mirror makes the same sequence succeed, and _requests shows all four
        // URLs tried in order with only the verified archive cached under the package file name.
        var package = failing with { DownloadUrls = [.. failing.DownloadUrls, "https://d.test/r"] };
        await Install(package);
        Assert.Equal(package.DownloadUrls, _requests);
        Assert.Equal(["runtime.zip"], Directory.GetFiles(Cache).Select(Path.GetFileName));
        Assert.True(await OfflineRuntimeInstaller.VerifyInstalledAsync(package, Destination, default));
    }

    [Fact]
    public async Task Download_CancellationPropagatesWithoutTryingOtherUrls()
    {
        _served["https://a.test/r"] = _served["https://b.test/r"] = Runtime;
        using var cancel = new CancellationTokenSource();
        var package = Package(Runtime, false, "https://a.test/r", "https://b.test/r");
        // The first request cancels the token, so the installer must rethrow cancellation instead
        // of moving on to b, and leave nothing in the cache.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Install(package, cancel.Cancel, cancel.Token));
        Assert.Single(_requests);
        Assert.Empty(Directory.GetFiles(Cache));
    }

    [Fact]
    public async Task Import_InstallsFromALocalArchiveWithoutNetwork_AndRejectsAChangedOne()
    {
        var source = Path.Combine(_root, "download.zip");
        File.WriteAllBytes(source, Runtime);
        var package = Package(Runtime, false, "https://m.test/r");
        var progress = new Progress();
        // Importing skips Downloading entirely and makes no requests; the local file is still
        // hashed before extraction.
        await Installer().ImportAsync(package, source, Cache, Destination, progress, default);
        Assert.Equal([Phase.Verifying, Phase.Extracting, Phase.Ready], progress.Phases);
        Assert.Empty(_requests);
        Assert.True(await OfflineRuntimeInstaller.VerifyInstalledAsync(package, Destination, default));

        // Same length with the last byte altered, so only the hash check can reject it.
        File.WriteAllBytes(source, [.. Runtime[..^1], (byte)(Runtime[^1] ^ 1)]);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Installer().ImportAsync(package, source, Cache, Destination, null, default));
    }

    [Fact]
    public async Task Install_TarGz_ExtractsFilesAndMaterialisesLinksAsCopies()
    {
        // The symbolic link target is relative to bin, so bin/alias points at bin/tool; the hard
        // link names bin/tool by its archive path, and lib has no directory entry of its own.
        var archive = TarGz(Entry(TarEntryType.Directory, "bin/"), Entry(TarEntryType.RegularFile, "bin/tool", "tool-binary"),
            Entry(TarEntryType.RegularFile, "LICENSE.txt", "license"), Entry(TarEntryType.SymbolicLink, "bin/alias", "tool"),
            Entry(TarEntryType.HardLink, "lib/copy", "bin/tool"));
        _served["https://m.test/r"] = archive;
        var package = Package(archive, true, "https://m.test/r");
        await Install(package);
        foreach (var name in new[] { "bin/alias", "lib/copy" })
        {
            var path = Path.Combine(Destination, name);
            Assert.Equal("tool-binary", File.ReadAllText(path));
            // LinkTarget is null, so both links must be written as plain copies of the tool bytes.
            Assert.Null(new FileInfo(path).LinkTarget);
        }
        Assert.True(await OfflineRuntimeInstaller.VerifyInstalledAsync(package, Destination, default));
    }

    [Theory]
    [InlineData("zip-parent")]
    [InlineData("zip-absolute")]
    [InlineData("zip-dot")]
    [InlineData("zip-duplicate")]
    [InlineData("zip-symlink")]
    [InlineData("zip-missing")]
    [InlineData("tar-escape")]
    [InlineData("tar-cycle")]
    [InlineData("tar-dangling")]
    [InlineData("tar-fifo")]
    public async Task Install_RefusesUnsafeArchives(string kind)
    {
        (string, string)[] required = [("bin/tool", "tool-binary"), ("LICENSE.txt", "license")];
        PaxTarEntry Link(string name, string target) => Entry(TarEntryType.SymbolicLink, name, target);
        // Each tar case adds one bad entry to an otherwise complete archive; zip-duplicate differs
        // from bin/tool only by case, zip-symlink changes the modes of a complete archive, and
        // zip-missing leaves out bin/tool.
        var archive = kind switch
        {
            "zip-parent" => Zip(0, [.. required, ("../evil", "x")]),
            "zip-absolute" => Zip(0, [.. required, ("/tmp/evil", "x")]),
            "zip-dot" => Zip(0, [.. required, ("bin/./evil", "x")]),
            "zip-duplicate" => Zip(0, [.. required, ("BIN/tool", "x")]),
            "zip-symlink" => Zip(0xA1FF, ("bin/tool", "/etc/passwd"), ("LICENSE.txt", "license")),
            "zip-missing" => Zip(0, ("LICENSE.txt", "license")),
            _ => TarGz([.. required.Select(file => Entry(TarEntryType.RegularFile, file.Item1, file.Item2)), .. kind switch
            {
                "tar-escape" => [Link("bin/evil", "../../outside")],
                "tar-cycle" => [Entry(TarEntryType.HardLink, "bin/a", "bin/b"), Entry(TarEntryType.HardLink, "bin/b", "bin/a")],
                "tar-dangling" => [Link("bin/evil", "missing")],
                _ => new PaxTarEntry[] { new(TarEntryType.Fifo, "bin/fifo") },
            }]),
        };
        _served["https://m.test/r"] = archive;
        // The case prefix picks the package format so the hash and kind match the bytes served.
        var package = Package(archive, kind.StartsWith("tar"), "https://m.test/r");
        await Assert.ThrowsAsync<InvalidDataException>(() => Install(package));
        // A refused archive must leave no runtime directory behind, only the cache.
        Assert.Equal(["cache"], Directory.GetDirectories(_root).Select(Path.GetFileName));
        Assert.Single(Directory.GetFiles(_root));
    }

    [Fact]
    public void ComparisonCache_HitsEvictsLeastRecentlyUsedAndInvalidates()
    {
        // Holds at most 2 entries and 10 characters; the last argument to Store is the entry's
        // character cost.
        using var cache = new TranslationComparisonCache<string>(maximumEntries: 2, maximumCharacters: 10);
        TranslationComparisonRequestKey Key(string text, string service = "s", string config = "c1") =>
            cache.CreateKey(service, config, "en", "zh", [text]);
        Assert.True(cache.Store(Key("a"), "A", 3));
        Assert.True(cache.TryGet(Key("a"), out var hit) && hit == "A");
        // Keys must keep text boundaries, so ["ab","c"] and ["a","bc"] differ although they join
        // to the same string.
        Assert.NotEqual(cache.CreateKey("s", "c1", "en", "zh", ["ab", "c"]), cache.CreateKey("s", "c1", "en", "zh", ["a", "bc"]));
        Assert.False(cache.TryGet(Key("b"), out _));

        // After storing b, reading a makes b the least recently used, so storing c as a third
        // entry evicts b.
        cache.Store(Key("b"), "B", 3);
        cache.TryGet(Key("a"), out _);
        cache.Store(Key("c"), "C", 3);
        Assert.True(cache.TryGet(Key("a"), out _));
        Assert.False(cache.TryGet(Key("b"), out _));
        // d costs 8, and 3 + 3 + 8 = 14 exceeds 10, so both a and c are evicted; E alone costs 11,
        // more than the limit, so Store refuses it.
        cache.Store(Key("d"), "D", 8);
        Assert.False(cache.TryGet(Key("a"), out _) || cache.TryGet(Key("c"), out _));
        Assert.False(cache.Store(Key("e"), "E", 11));
        Assert.True(cache.TryGet(Key("d"), out _));

        // After Invalidate, a key created earlier is refused even by Store, so a late result
        // cannot refill the cache.
        var stale = Key("d");
        cache.Invalidate("s");
        Assert.False(cache.TryGet(Key("d"), out _));
        Assert.False(cache.Store(stale, "D", 1));

        cache.Store(Key("x", "other"), "X", 1);
        cache.Store(Key("y"), "Y", 1);
        var old = Key("y");
        // Creating a key with a new config for service s drops that service's entries: both the
        // old key and a fresh c1 key miss, while the other service's entry stays.
        Key("y", config: "c2");
        Assert.False(cache.TryGet(old, out _));
        Assert.False(cache.TryGet(Key("y"), out _));
        Assert.True(cache.TryGet(Key("x", "other"), out _));
    }

    /// <summary>
    /// Builds a white RGBA buffer of 4 bytes per pixel and blacks out each half-open rectangle by
    /// clearing its RGB bytes; alpha stays 255.
    /// </summary>
    private static byte[] Page(int width, int height, params (int Left, int Top, int Right, int Bottom)[] ink)
    {
        var pixels = Enumerable.Repeat((byte)255, width * height * 4).ToArray();
        foreach (var (left, top, right, bottom) in ink)
            for (var y = top; y < bottom; y++)
                for (var x = left; x < right; x++)
                    pixels.AsSpan((y * width + x) * 4, 3).Clear();
        return pixels;
    }

    [Fact]
    public void InkGeometry_RefinesLineToItsInk_AndBridgesOnlyWhenTheTextNeedsTwoRows()
    {
        var line = Page(200, 60, (10, 20, 30, 36), (40, 22, 60, 36), (70, 20, 90, 36));
        // 800 is 200 pixels times 4 bytes, the Page row length. Ink spans rows 20 to 36, so the
        // region becomes Y 18 with Height 20, 2 pixels of margin on each side, and the font
        // estimate is the 16-pixel ink height times 1.1.
        var refined = TranslationInkGeometry.Refine(line, 800, 200, 60, new("Hello", 0, 10, 120, 40, 30));
        Assert.Equal(new TranslationInkRegion("Hello", 0, 18, 120, 20, 16 * 1.1), refined);

        var rows = Page(100, 60, (0, 10, 40, 22), (0, 28, 40, 40));
        var hint = new TranslationInkRegion("ab", 0, 4, 100, 40, 30);
        // Two ink rows, 10 to 22 and 28 to 40, lie inside the hint. Short text keeps only the
        // first row (Y 8, Height 16), while twelve characters span both (Y 8 to 42, Height 34);
        // the font still comes from the 12-pixel row.
        Assert.Equal(hint with { Y = 8, Height = 16, EstimatedFontSize = 12 * 1.1 }, TranslationInkGeometry.Refine(rows, 400, 100, 60, hint));
        hint = hint with { Text = "一二三四五六七八九十一二" };
        Assert.Equal(hint with { Y = 8, Height = 34, EstimatedFontSize = 12 * 1.1 }, TranslationInkGeometry.Refine(rows, 400, 100, 60, hint));
        // With no ink, or with a height of 61 that does not match the 60-row buffer, Refine
        // returns the hint unchanged.
        Assert.Equal(hint, TranslationInkGeometry.Refine(Page(100, 60), 400, 100, 60, hint));
        Assert.Equal(hint, TranslationInkGeometry.Refine(rows, 400, 100, 61, hint));
    }

    [Theory]
    [InlineData("https://api.deepseek.com", "deepseek-chat", true, Disabled, "thinking", "{\"type\":\"disabled\"}", true)]
    [InlineData("https://dashscope.aliyuncs.com", "qwen3-max", true, Disabled, "enable_thinking", "false", true)]
    [InlineData("https://dashscope.aliyuncs.com", "qwq-plus", true, Unsupported, null, null, true)]
    [InlineData("https://api.together.xyz", "Qwen/Qwen3-235B", true, Disabled, "reasoning", "{\"enabled\":false}", true)]
    [InlineData("https://api.groq.com", "openai/gpt-oss-20b", true, Reduced, "reasoning_effort", "\"low\"", true)]
    [InlineData("https://api.openai.com", "gpt-5.1", true, Disabled, "reasoning_effort", "\"none\"", false)]
    [InlineData("https://api.openai.com", "gpt-5-mini", true, Reduced, "reasoning_effort", "\"minimal\"", false)]
    [InlineData("https://api.openai.com", "gpt-5-mini", false, ProviderDefault, null, null, false)]
    [InlineData("https://api.openai.com", "gpt-4o", true, NotRequired, null, null, true)]
    [InlineData("https://generativelanguage.googleapis.com", "gemini-3-flash", true, Reduced, "reasoning_effort", "\"minimal\"", false)]
    [InlineData("https://api.anthropic.com", "claude-sonnet-4-5-20250929", true, Disabled, "thinking", "{\"type\":\"disabled\"}", true)]
    [InlineData("https://api.deepseek.com.example.net", "deepseek-chat", true, Unknown, null, null, true)]
    [InlineData("not a url", "deepseek-chat", true, Unknown, null, null, true)]
    public void ThinkingPolicy_DisablesThinkingPerProvider(string endpoint, string model, bool fast,
        TranslationThinkingSupport expected, string? key, string? json, bool temperature)
    {
        // The payload and Resolve must agree. Any key besides model, temperature and messages is
        // the thinking control, and at most one is expected.
        var body = TranslationThinkingPolicy.CreatePayload(endpoint, model, fast, "system", "text");
        Assert.Equal(expected, TranslationThinkingPolicy.Resolve(endpoint, model, fast));
        Assert.Equal(temperature, body.ContainsKey("temperature"));
        var extra = body.Keys.Except(["model", "temperature", "messages"]).ToArray();
        Assert.Equal(key is null ? [] : [key], extra);
        // The control value is compared as serialized JSON, so a string and an object with the
        // same meaning count as different.
        if (key is not null) Assert.Equal(json, JsonSerializer.Serialize(body[key]));
    }
}
