using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalteNor.Core.Backups;

namespace TalteNor.Tests;

public sealed class BackupTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("taltenor-backup-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string Write(string relative, string text)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private string Destination => Path.Combine(Directory.CreateDirectory(Path.Combine(root, "out")).FullName, "b" + BackupArchive.Extension);

    [Fact]
    public async Task ExportZipsPlannedFilesWithManifestSizesAndHashes()
    {
        var expected = new Dictionary<string, string> { ["settings/app.json"] = "{\"a\":1}", ["clip/one.txt"] = "hello", ["clip/sub/two.txt"] = "world!" };
        string settings = Write("src/settings.json", expected["settings/app.json"]);
        Write("src/clip/one.txt", "hello");
        Write("src/clip/sub/two.txt", "world!");
        Write("src/clip/skip.tmp", "incomplete");
        Write("src/clip/skip.bin", "filtered by extension");
        string other = Write("src/other.txt", "category not selected");
        var plan = new BackupExportPlan("linux", "1.0", [BackupCategory.Settings, BackupCategory.Clipboard],
            [new(BackupCategory.Settings, "settings\\app.json", settings), new(BackupCategory.AppData, "other.txt", other)],
            [new(BackupCategory.Clipboard, "clip/", Path.Combine(root, "src", "clip"), Recursive: true, Extensions: [".TXT"])]);
        string destination = Destination;

        BackupExportResult result = await BackupArchive.ExportAsync(destination, plan);

        Assert.Equal(3, result.Files);
        Assert.Equal(expected.Values.Sum(v => v.Length), result.SourceBytes);
        Assert.Equal([destination], Directory.GetFiles(Path.GetDirectoryName(destination)!));
        using ZipArchive zip = ZipFile.OpenRead(destination);
        Assert.Equal(["TalteNor-Backup.json", .. expected.Keys.Order(StringComparer.Ordinal)], zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        using JsonDocument manifest = JsonDocument.Parse(zip.GetEntry("TalteNor-Backup.json")!.Open());
        JsonElement[] files = manifest.RootElement.GetProperty("files").EnumerateArray().ToArray();
        Assert.Equal(expected.Count, files.Length);
        foreach (JsonElement file in files)
        {
            string path = file.GetProperty("path").GetString()!;
            byte[] bytes = Encoding.UTF8.GetBytes(expected[path]);
            using var content = new StreamReader(zip.GetEntry(path)!.Open());
            Assert.Equal(expected[path], content.ReadToEnd());
            Assert.Equal(bytes.Length, file.GetProperty("size").GetInt64());
            Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)), file.GetProperty("sha256").GetString());
        }
    }

    [Theory]
    [InlineData("no-category", BackupExportFailure.InvalidPlan)]
    [InlineData("../escape.txt", BackupExportFailure.InvalidPlan)]
    [InlineData("TalteNor-Backup.json", BackupExportFailure.InvalidPlan)]
    [InlineData("duplicate", BackupExportFailure.InvalidPlan)]
    [InlineData("symlink", BackupExportFailure.LinkedSource)]
    public async Task ExportRefusesBadPlansWithoutWritingOutput(string kind, BackupExportFailure failure)
    {
        string source = Write("src/a.txt", "a");
        var files = new List<BackupFile> { new(BackupCategory.Settings, kind is "../escape.txt" or "TalteNor-Backup.json" ? kind : "a.txt", source) };
        if (kind == "duplicate") files.Add(new(BackupCategory.Settings, "A.TXT", Write("src/b.txt", "b")));
        if (kind == "symlink") files[0] = files[0] with { SourcePath = File.CreateSymbolicLink(Path.Combine(root, "src", "link.txt"), source).FullName };
        var plan = new BackupExportPlan("linux", "1.0", kind == "no-category" ? [] : [BackupCategory.Settings], files, []);
        string destination = Destination;

        var error = await Assert.ThrowsAsync<BackupExportException>(() => BackupArchive.ExportAsync(destination, plan));

        Assert.Equal(failure, error.Reason);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(destination)!));
    }
}
