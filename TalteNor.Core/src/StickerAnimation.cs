/*
 * Turns per-frame delays into a looping clock that maps a time to a frame and to the next frame
 * change. Schedule merges several such clocks into one list of (start, length) spans, each ending
 * at the earliest change of any clock, so one shared frame sequence can show all stickers.
 * FitSquare pads an image into a square through ImageSharp, and Read opens a reader for a single
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace TalteNor.Core;

public sealed class StickerAnimationTiming
{
    public int[] Delays { get; }

    public long DurationMilliseconds { get; }

    public int RepeatCount { get; }

    public StickerAnimationTiming(IEnumerable<int> delays, int repeatCount = 0)
    {
        // Delays are clamped to 10..600000 ms; an empty list becomes one 100 ms frame, so the
        // duration is never zero for the divisions below.
        Delays = delays.Select(delay => Math.Clamp(delay, 10, 600000)).ToArray();
        if (Delays.Length == 0) Delays = [100];
        DurationMilliseconds = Delays.Sum(delay => (long)delay);
        RepeatCount = Math.Max(0, repeatCount);
    }

    public int FrameAt(long milliseconds)
    {
        milliseconds = Math.Max(0L, milliseconds);
        // With a repeat limit, once that many full cycles have passed the last frame holds.
        // Example: delays [100,200], limit 2, at 650 ms: 650/300 = 2, so frame 1.
        if (RepeatCount > 0 && milliseconds / DurationMilliseconds >= RepeatCount)
            return Delays.Length - 1;
        // Example: delays [100,200] at 350 ms leaves 50, which falls in frame 0.
        var remaining = milliseconds % DurationMilliseconds;
        for (var index = 0; index < Delays.Length; index++)
        {
            if (remaining < Delays[index]) return index;
            remaining -= Delays[index];
        }
        return Delays.Length - 1;
    }

    public long NextBoundary(long milliseconds)
    {
        milliseconds = Math.Max(0L, milliseconds);
        if (RepeatCount > 0 && milliseconds / DurationMilliseconds >= RepeatCount)
            return long.MaxValue;
        var cycle = milliseconds / DurationMilliseconds;
        var offset = milliseconds % DurationMilliseconds;
        var elapsed = 0L;
        foreach (var delay in Delays)
        {
            elapsed += delay;
            // Example: delays [100,200] at 350 ms: cycle 1, offset 50; 100 > 50, so the boundary
            // is 400.
            if (elapsed > offset) return cycle * DurationMilliseconds + elapsed;
        }
        return (cycle + 1) * DurationMilliseconds;
    }

    public static IEnumerable<(long, int)> Schedule(IEnumerable<StickerAnimationTiming> timings, long duration)
    {
        var clocks = timings.ToArray();
        var time = 0L;
        while (time < duration)
        {
            // With no clocks, one span runs to the end.
            var next = Math.Min(duration, clocks.Select(clock => clock.NextBoundary(time)).DefaultIfEmpty(duration).Min());
            // Long gaps are split into spans of at most 655350 ms.
            next = Math.Min(next, time + 655350);
            // Guarantees progress: steps at least 10 ms, without passing duration.
            if (next <= time) next = Math.Min(duration, time + 10);
            yield return (time, checked((int)(next - time)));
            time = next;
        }
    }
}

public static class StickerAnimationFrames
{
    public static PixelImage FitSquare(PixelImage source, int side)
    {
        using var image = Image.LoadPixelData<Bgra32>(source.Pixels, source.Width, source.Height);
        // Pad keeps the aspect ratio and fills out to side by side; sides below 1 become 1.
        image.Mutate(context => context.Resize(new ResizeOptions
        {
            Size = new Size(Math.Max(1, side), Math.Max(1, side)),
            Mode = ResizeMode.Pad,
        }));
        var result = new PixelImage(image.Width, image.Height);
        image.CopyPixelDataTo(result.Pixels);
        return result;
    }

    public static PixelImage Read(string path, int frame, CancellationToken cancellation = default)
    {
        // The reader is disposed after this single read.
        using var reader = new StickerAnimationFrameReader();
        return reader.Read(path, frame, cancellation);
    }
}
