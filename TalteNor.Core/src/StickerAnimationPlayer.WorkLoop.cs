namespace TalteNor.Core;

public sealed partial class StickerAnimationPlayer
{
    private void WorkLoop()
    {
        while (true)
        {
            Asset? asset;
            StickerAnimationFrameReader reader;
            CancellationToken lifetime;
            int frame, side;
            lock (_sync)
            {
                // The least recently decoded asset goes first, so one busy animation cannot starve the rest.
                asset = _disposed ? null : _assets.Values.Where(static item => NeedsFrame(item) && !item.Decoding)
                    .MinBy(static item => item.LastDecode);
                if (asset == null) { _loading = null; return; }
                asset.Decoding = true;
                asset.LastDecode = ++_decodeSequence;
                reader = asset.Reader ??= new();
                lifetime = asset.Lifetime.Token;
                frame = asset.Wanted;
                side = asset.Side;
            }
            PixelImage? image = null;
            var failed = false;
            try
            {
                var decoded = reader.Read(asset.Lease.OriginalPath, frame, lifetime);
                var scale = Math.Min(1d, side / (double)Math.Max(decoded.Width, decoded.Height));
                int width = (int)Math.Ceiling(decoded.Width * scale), height = (int)Math.Ceiling(decoded.Height * scale);
                image = width == decoded.Width && height == decoded.Height ? decoded : decoded.DownscaleTo(width, height);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { failed = true; }
            EventHandler? ready = null;
            lock (_sync)
            {
                asset.Decoding = false;
                if (_disposed) { _loading = null; return; }
                if (_retiring.Remove(asset))
                {
                    asset.Reader?.Dispose(); asset.Reader = null; asset.Lifetime.Dispose();
                    continue;
                }
                if (failed)
                {
                    asset.Failed = true; asset.Frame = null; asset.Reader?.Dispose(); asset.Reader = null;
                    _version++; RebalanceFrames(); ready = Ready;
                }
                else if (asset.Suppressed) { asset.Reader?.Dispose(); asset.Reader = null; }
                else if (image != null)
                {
                    asset.Frame = image; asset.Loaded = frame; asset.LoadedSide = side;
                    _version++; RebalanceFrames(); ready = Ready;
                }
            }
            ready?.Invoke(this, EventArgs.Empty);
        }
    }
}
