using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using Screenshot.App.Text;
using SkiaSharp;
using TalteNor.Mac.OcrHost.Text;
using TalteNor.Mac.Text;

namespace TalteNor.Mac.OcrHost;

internal static class Program
{
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static int Main(string[] args) => args.Length == 1
        ? Run(args[0], Console.Out)
        : Write(Console.Out, OcrRecognitionResult.Failure("用法：TalteNor <像素文件>"), 2);

    // Reads a pixel file written by MacOcrPixelTransfer.WriteAsync, prints the result as JSON and
    // returns the exit code: 0, or 1 for a file that cannot be opened or whose header Decode rejects.
    internal static int Run(string path, TextWriter output, CancellationToken token = default)
    {
        FileStream file;
        try
        {
            file = File.OpenRead(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Write(output, OcrRecognitionResult.Failure($"无法打开像素文件：{error.Message}"), 1);
        }
        using var stream = file;
        var header = new byte[MacOcrPixelTransfer.HeaderBytes];
        var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        (int Width, int Height, int Stride) size;
        try
        {
            size = MacOcrPixelTransfer.Decode(header.AsSpan(0, read), stream.Length - read);
        }
        catch (InvalidDataException error)
        {
            return Write(output, OcrRecognitionResult.Failure(error.Message), 1);
        }
        using var bitmap = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        var row = new byte[size.Stride];
        for (var y = 0; y < size.Height; y++)
        {
            stream.ReadExactly(row);
            Marshal.Copy(row, 0, bitmap.GetPixels() + y * bitmap.RowBytes, size.Width * 4);
        }
        using var runner = new OcrRunner();
        return Write(output, runner.Recognize(bitmap, token), 0);
    }

    private static int Write(TextWriter output, OcrRecognitionResult result, int exitCode)
    {
        output.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
        return exitCode;
    }
}
