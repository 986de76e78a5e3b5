/*
 * Tests text-pixel editing in TalteNor.Core by drawing synthetic text onto 80×30 RGBA images and
 * checking what Erase, Obscure, recognition preparation and bound padding return. Text builds each
 * image from a background function. AssertErased runs Erase on that image and compares every
 * output pixel with the same function, so the function is both the input and the expected result.
 * Pixels are stored row by row, four bytes each, with alpha last, so a channel is found at
 * (y*80+x)*4+c.
 */
using TalteNor.Core;

namespace TalteNor.Tests;

public sealed class ImageEditTests
{
    /// <summary>
    /// Covers x 10..69 and y 5..24, and every ink pixel drawn by Text (x 15..44, y 8..21) falls
    /// inside it.
    /// </summary>
    private static readonly PixelRect TextBox = new(10, 5, 60, 20);

    // A background from the function, with dark "H E" strokes drawn inside TextBox.
    private static PixelImage Text(Func<int, int, int, int> background)
    {
        var image = new PixelImage(80, 30);
        for (int y = 0; y < 30; y++)
            for (int x = 0; x < 80; x++)
            {
                // Ink is six one-pixel columns paired at x 15-16, 25-26 and 35-36 over rows 8..21.
                // It adds a bar at rows 14-15 between x 17 and 24, and bars at rows 8-9, 14-15 and
                // 20-21 from x 37 to 44. For example, (20,14) is ink and (20,10) is not.
                bool ink = y >= 8 && y < 22 && (x is 15 or 16 or 25 or 26 or 35 or 36 || (y is 14 or 15 && x is > 16 and < 25) ||
                    (y is 8 or 9 or 14 or 15 or 20 or 21 && x is > 36 and < 45));
                // The cast wraps, so a background function must stay within 0..255 for the
                // expected values to match what is stored.
                for (int c = 0; c < 3; c++) image.Pixels[(y * 80 + x) * 4 + c] = (byte)(ink ? 20 : background(x, y, c));
                image.Pixels[(y * 80 + x) * 4 + 3] = 255;
            }
        return image;
    }

    private static void AssertErased(Func<int, int, int, int> background, int tolerance)
    {
        var source = Text(background);
        var original = source.Clone();
        // The second rectangle holds no ink, so only TextBox should count as a text region and the
        // mask at (2,2) must stay zero.
        var result = TextImageEdits.Process(source, [TextBox, new PixelRect(72, 2, 6, 6)], TextPixelEditKind.Erase);
        // Process must not modify its input, and the clone is the snapshot that proves it.
        Assert.Equal(original.Pixels, source.Pixels);
        Assert.Equal(1, result.TextRegionCount);
        Assert.Equal(result.Mask.Count(m => m != 0), result.ChangedPixelCount);
        // (15,15) lies on the first vertical stroke, so it has to be masked.
        Assert.True(result.Mask[15 * 80 + 15] != 0 && result.Mask[2 * 80 + 2] == 0);
        for (int y = 0; y < 30; y++)
            for (int x = 0; x < 80; x++)
            {
                // Every channel of every pixel, masked or not, must come back within tolerance of
                // the background, and alpha must stay opaque.
                for (int c = 0; c < 3; c++)
                    Assert.InRange(result.Image.Pixels[(y * 80 + x) * 4 + c], background(x, y, c) - tolerance, background(x, y, c) + tolerance);
                Assert.Equal(255, result.Image.Pixels[(y * 80 + x) * 4 + 3]);
            }
    }

    [Fact]
    public void EraseReplacesTextOnAFlatBackground() => AssertErased((_, _, c) => 200 - c * 20, 0);

    [Fact]
    public void EraseFollowsAGradientBackground() => AssertErased((x, y, c) => c == 0 ? 40 + 2 * x : c == 1 ? 90 + 3 * y : 150, 1);

    [Fact]
    public void EraseFillsNoisyBackgroundsFromTheOutsideIn()
    {
        var noise = new byte[80 * 30 * 3];
        // The fixed seed makes the noise repeatable, and each channel lies in 144..156, so a
        // tolerance of 12 accepts any fill taken from that range.
        new Random(3).NextBytes(noise);
        AssertErased((x, y, c) => 150 + noise[(y * 80 + x) * 3 + c] % 13 - 6, 12);
    }

    [Fact]
    public void ObscureTurnsTheTextIntoUniformCells()
    {
        var source = Text((_, _, c) => 200 - c * 20);
        var result = TextImageEdits.Process(source, [TextBox], TextPixelEditKind.Obscure, new TextPixelEditOptions(4));
        Assert.True(result.HasChanges);
        Assert.Equal(result.Mask.Count(m => m != 0), result.ChangedPixelCount);
        // Maps each cell index to the first colour seen in it, and every later masked pixel in
        // that cell must have the same colour.
        var cells = new Dictionary<(int, int), int>();
        for (int i = 0; i < result.Mask.Length; i++)
        {
            var pixel = result.Image.Pixels.AsSpan(i * 4, 4);
            if (result.Mask[i] == 0) { Assert.True(pixel.SequenceEqual(source.Pixels.AsSpan(i * 4, 4))); continue; }
            // Packing the four bytes into one int lets a single comparison check the whole RGBA
            // value.
            int x = i % 80, y = i / 80, colour = BitConverter.ToInt32(pixel);
            Assert.True(x >= TextBox.X && x < TextBox.X + TextBox.Width && y >= TextBox.Y && y < TextBox.Y + TextBox.Height);
            // The cell is at least 0.65 of the box height: 13 pixels here.
            Assert.Equal(colour, cells.TryAdd(((x - TextBox.X) / 13, (y - TextBox.Y) / 13), colour) ? colour : cells[((x - TextBox.X) / 13, (y - TextBox.Y) / 13)]);
        }
        // An undefined edit kind and an option value of 1 must both be rejected with
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => TextImageEdits.Process(source, [TextBox], (TextPixelEditKind)9));
        Assert.Throws<ArgumentOutOfRangeException>(() => TextImageEdits.Process(source, [TextBox], TextPixelEditKind.Obscure, new TextPixelEditOptions(1)));
    }

    [Theory]
    [InlineData(255, new byte[] { 255, 128, 0 })]
    [InlineData(0, new byte[] { 0, 127, 255 })]
    public void RecognitionImageFlattensAlphaOntoAContrastingBackdrop(byte shade, byte[] expected)
    {
        var opaque = new PixelImage(1, 1);
        opaque.Pixels[3] = 255;
        // An image that is already fully opaque comes back as the same instance, without a copy.
        Assert.Same(opaque, TextImageEdits.PrepareRecognitionImage(opaque));
        var image = new PixelImage(3, 1);
        byte[] alphas = [255, 128, 0];
        // White pixels with alpha 255, 128 and 0 flatten to 255, 128 and 0, which is white over
        // black (255×128/255 = 128). Black pixels flatten to 0, 127 and 255, which is black over
        // white (255×127/255 = 127).
        for (int x = 0; x < 3; x++) { image.Pixels.AsSpan(x * 4, 3).Fill(shade); image.Pixels[x * 4 + 3] = alphas[x]; }
        var prepared = TextImageEdits.PrepareRecognitionImage(image);
        for (int x = 0; x < 3; x++)
            Assert.Equal(new byte[] { expected[x], expected[x], expected[x], 255 }, prepared.Pixels.AsSpan(x * 4, 4).ToArray());
    }

    [Theory]
    [InlineData(50, 50, 100, 20, 400, 44, 44, 112, 32)]
    [InlineData(50, 50, 100, 100, 400, 38, 38, 124, 124)]
    [InlineData(2, 3, 10, 10, 15, 0, 0, 15, 15)]
    [InlineData(5, 5, -4, -4, 15, 0, 0, 11, 11)]
    public void RecognitionBoundsGetAThinClippedMargin(int x, int y, int width, int height, int canvas, int ex, int ey, int ew, int eh) =>
        Assert.Equal(new PixelRect(ex, ey, ew, eh), TextImageEdits.PadRecognitionBounds(new PixelRect(x, y, width, height), canvas, canvas));
}
