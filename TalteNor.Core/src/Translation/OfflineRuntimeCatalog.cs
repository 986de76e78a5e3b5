/*
 * Lists the fixed runtime packages offered for download, each pinned to a version, byte size,
 * SHA-256 digest, URL list, extraction size cap and required files. Two private factories build
 * the Bergamot and macOS llama packages from a runtime or architecture string, while the Windows
 * llama package is written out in full.
 */
namespace TalteNor.Core.Translation;

public static class OfflineRuntimeCatalog
{
    public const string DistributionTag = "translation-runtime-v1";

    /// <summary>
    /// The id, archive name and URLs all derive from runtime, so "win-x64" gives id
    /// bergamot-win-x64 and archive TalteNor-Bergamot-0.5.1-win-x64.zip.
    /// </summary>
    static OfflineRuntimePackage Bergamot(string runtime, long size, string hash, string library, bool gitee) {
        var file = $"TalteNor-Bergamot-0.5.1-{runtime}.zip";
        // Setting gitee, which only the Windows package does, adds a second URL after the GitHub
        // one.
        string[] urls = gitee
            ? [$"https://github.com/example-user/example-app/releases/download/{DistributionTag}/{file}", $"https://gitee.com/example-user/example-app/releases/download/{DistributionTag}/{file}"]
            : [$"https://github.com/example-user/example-app/releases/download/{DistributionTag}/{file}"];
        // 32L << 20 is 33,554,432 bytes (32 MiB), and the required files are the native library
        // plus the two notice files.
        return new("bergamot-" + runtime, "0.5.1", file, size, hash, urls, 32L << 20, [library, "LICENSE.txt", "THIRD-PARTY-NOTICES.txt"]);
    }

    /// <summary>
    /// Pins version b10809 with one GitHub URL, a 128 MiB cap and required files inside the
    /// llama-b10809 folder.
    /// </summary>
    static OfflineRuntimePackage Mac(string architecture, long size, string hash)
        => new(
            "llama-mac-" + architecture,
            "b10809",
            $"TalteNor-Llama-b10809-mac-{architecture}.zip",
            size,
            hash,
            [$"https://github.com/example-user/example-app/releases/download/{DistributionTag}/TalteNor-Llama-b10809-mac-{architecture}.zip"],
            128L << 20,
            ["llama-b10809/llama-server", "llama-b10809/libllama-server-impl.dylib", "llama-b10809/libllama.dylib", "llama-b10809/libggml.dylib"]);

    public static OfflineRuntimePackage WindowsBergamotX64 { get; } =
        Bergamot("win-x64", 5_799_303L, "769fb687272084e87abbb07ed7b9c1fd7e6e233e99ae1a283de9db510f91c652", "bergamot.dll", gitee: true);

    public static OfflineRuntimePackage MacBergamotX64 { get; } =
        Bergamot("mac-x64", 3_916_911L, "d60304654b1eb2a8ec28259a9f0c4bf4ae88f4e163f5a087efa095c321a27baa", "libbergamot.dylib", gitee: false);

    public static OfflineRuntimePackage MacBergamotArm64 { get; } =
        Bergamot("mac-arm64", 3_547_482L, "11cf68b984d39799a3222d8a47615ec0ca7df3f9c7109c791fa3d9ea18912e92", "libbergamot.dylib", gitee: false);

    /// <summary>
    /// Unlike the others, this archive comes from the upstream llama.cpp b10276 release rather than
    /// the DistributionTag one, and its required files sit at the archive root.
    /// </summary>
    public static OfflineRuntimePackage WindowsX64 { get; } = new(
        Id: "llama-win-x64",
        Version: "b10276",
        FileName: "llama-b10276-bin-win-vulkan-x64.zip",
        Size: 34_096_096L,
        Sha256: "e9f0f8cd772258a1bbc3c1f39bedbb63b2ce176ddfd1d2eecdd2be65406eba70",
        DownloadUrls:
        [
            "https://github.com/ggml-org/llama.cpp/releases/download/b10276/llama-b10276-bin-win-vulkan-x64.zip"
        ],
        MaximumExtractedBytes: 160L << 20,
        RequiredFiles:
        [
            "llama-server.exe",
            "llama-server-impl.dll",
            "ggml-base.dll",
            "ggml-cpu-x64.dll",
            "ggml-vulkan.dll"
        ]);

    public static OfflineRuntimePackage MacX64 { get; } =
        Mac("x64", 22_075_479L, "63347afad268b30ee36a33de99e16dd1f0ce7cb4259c7fb18eff77e32e705091");

    public static OfflineRuntimePackage MacArm64 { get; } =
        Mac("arm64", 21_522_766L, "ba9b5d67339a31dcffabd02b1e810c19bcad19eced3f6ccac2065b883634c472");
}
