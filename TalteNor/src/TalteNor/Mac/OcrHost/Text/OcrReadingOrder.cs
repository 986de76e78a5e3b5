/*
 * Orders OCR regions for reading by grouping them into rows while scanning from top to bottom,
 * then left to right. Rows keep the order in which they were first opened, and each row is sorted
 * by X.
 */
using RapidOcrNet;

namespace TalteNor.Mac.OcrHost.Text;

internal static class OcrReadingOrder
{
    internal static OcrTextRegion[] Sort(IEnumerable<OcrTextRegion> regions)
    {
        var rows = new List<List<OcrTextRegion>>();
        foreach (var region in regions.OrderBy(r => r.Y).ThenBy(r => r.X))
        {
            // Wide regions join the first row of wide regions that each overlap them vertically by
            // half the shorter height. For heights 20 and 30, that means at least 10 px. Tall
            // regions (height over 1.8× width) join the first tall row with Y within half the
            // narrower width.
            var row = region.Height <= region.Width * 1.8
                ? rows.FirstOrDefault(items => items.All(other => other.Height <= other.Width * 1.8
                    && Math.Min(region.Y + region.Height, other.Y + other.Height) - Math.Max(region.Y, other.Y)
                        >= Math.Min(region.Height, other.Height) * 0.5))
                : rows.FirstOrDefault(items => items.All(other => other.Height > other.Width * 1.8
                    && Math.Abs(region.Y - other.Y) <= Math.Min(region.Width, other.Width) * 0.5));
            if (row is null)
                rows.Add([region]);
            else
                row.Add(region);
        }
        return rows.SelectMany(row => row.OrderBy(r => r.X)).ToArray();
    }
}
