namespace VelleDex.Core;

/// <summary>
/// The rectangle one monitor's backdrop is captured over, and what to do with the strip of it that has no pixels behind it.
/// </summary>
public static class Backdrop
{
    /// <summary>
    /// The intersection of the two rectangles; when they do not overlap the result has zero or
    /// negative size, which ExtendEdges skips.
    /// </summary>
    public static PixelRect Visible(PixelRect area, PixelRect screen) => new(
        Math.Max(area.Left, screen.Left),
        Math.Max(area.Top, screen.Top),
        Math.Min(area.Right, screen.Right),
        Math.Min(area.Bottom, screen.Bottom));

    /// <summary>
    /// Fill the strip outside <paramref name="valid"/> with the nearest edge of it.
    /// </summary>
    /// <remarks>
    /// Replicating an edge lets a blur that reaches into the strip sample the backdrop's own edge colour
    /// rather than black.
    /// </remarks>
    public static void ExtendEdges(byte[] bgra, int width, int height, PixelRect valid)
    {
        // Without a valid area there is no edge to copy from, so the buffer is left as it is.
        if (valid.Width <= 0 || valid.Height <= 0) return;
        var stride = width * 4;

        for (var y = valid.Top; y < valid.Bottom; y++)
        {
            var row = y * stride;
            // Columns are filled first, on valid rows only, so the row copies below carry finished
            // left and right edges into the corners.
            for (var x = 0; x < valid.Left; x++) Buffer.BlockCopy(bgra, row + valid.Left * 4, bgra, row + x * 4, 4);
            for (var x = valid.Right; x < width; x++) Buffer.BlockCopy(bgra, row + (valid.Right - 1) * 4, bgra, row + x * 4, 4);
        }
        // Whole rows are copied, including the columns already filled, so corners take the corner
        // pixel of the valid area.
        for (var y = 0; y < valid.Top; y++) Buffer.BlockCopy(bgra, valid.Top * stride, bgra, y * stride, stride);
        for (var y = valid.Bottom; y < height; y++) Buffer.BlockCopy(bgra, (valid.Bottom - 1) * stride, bgra, y * stride, stride);
    }
}
