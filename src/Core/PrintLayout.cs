namespace Norsavio.Core;

/// <summary>
/// Print-time layout maths, shared by the print render path and the in-app
/// paper preview.
///
/// All lengths are in PDF points (1/72") unless noted as device pixels.
/// dpiX/dpiY are the driver's horizontal/vertical resolution values.
/// </summary>
public static class PrintLayout
{
    /// <param name="pageW">page width, points</param>
    /// <param name="pageH">page height, points</param>
    /// <param name="pw">printable width, device px</param>
    /// <param name="ph">printable height, device px</param>
    /// <param name="dpiX">driver horizontal resolution value</param>
    /// <param name="dpiY">driver vertical resolution value</param>
    /// <param name="rasterDpi">raster resolution (render DPI); bitmap sizes
    /// are then page-size × min(rasterDpi, dpiX)/72 × scale.</param>
    /// <param name="autoRotate">false = never rotate. true (default) = rotate
    /// the page when its orientation differs from the printable area's.</param>
    public static Placement Fit(double pageW, double pageH, int pw, int ph,
        int dpiX, int dpiY, double rasterDpi = 300, bool autoRotate = true)
    {
        bool pageLand = pageW > pageH, printLand = pw > ph;
        // A square page counts as portrait, so it turns only on a landscape printable area.
        int rot = autoRotate && pageLand != printLand ? 1 : 0;
        double pw2 = rot == 1 ? pageH : pageW, ph2 = rot == 1 ? pageW : pageH;
        // scale: fit without enlargement
        double s = Math.Min(pw / (pw2 / 72.0 * dpiX), ph / (ph2 / 72.0 * dpiY));
        // A page smaller than the printable area stays at full size and is not enlarged.
        s = Math.Min(s, 1.0);
        // Example: a 612×792 pt page at 600 dpi needs 5100×6600 px. In a 4800×6400 px area, s =
        // min(0.941, 0.970) = 0.941, which gives 4800×6211 px centred at X 0, Y 94.
        int wpx = (int)(pw2 / 72.0 * dpiX * s), hpx = (int)(ph2 / 72.0 * dpiY * s);
        // bitmap: page size × min(rasterDpi, hardware) × same scale
        double renderDpi = Math.Min(rasterDpi, dpiX);
        int bw = (int)Math.Max(1, pw2 / 72.0 * renderDpi * s);
        int bh = (int)Math.Max(1, ph2 / 72.0 * renderDpi * s);
        return new Placement(rot, (pw - wpx) / 2, (ph - hpx) / 2, wpx, hpx, bw, bh, s);
    }

    /// <summary>Render a page placed on a sheet of paperW×paperH pixels, for
    /// the preview. Returns a 4-byte-per-pixel buffer filled white, with the
    /// page drawn at previewDpi inside the printable area.</summary>
    public static byte[] RenderSheet(PdfEngine e, int page, int paperW, int paperH,
        int offX, int offY, int printW, int printH, int previewDpi, bool autoRotate = true)
    {
        var sheet = new byte[paperW * paperH * 4];
        Array.Fill(sheet, (byte)255);
        var (pw, ph) = e.PageSize(page);
        var L = Fit(pw, ph, printW, printH, previewDpi, previewDpi, previewDpi, autoRotate);
        // Keeps the render size at least 1×1 even when the fit rounds down to zero.
        int W = Math.Max(1, L.W), H = Math.Max(1, L.H);
        var page300 = e.RenderRotated(page, W, H, L.Rot, gray: true);
        int dx = offX + L.X, dy = offY + L.Y;
        for (int row = 0; row < H; row++)
        {
            int py = dy + row;
            // Rows above or below the sheet are skipped, so an offset can push the page partly off
            // the paper.
            if (py < 0 || py >= paperH) continue;
            int srcStart = 0, dstX = dx, cnt = W;
            // Clips the left edge: skip the source pixels that fall left of the sheet and shorten
            // the row to match.
            if (dstX < 0) { srcStart = -dstX; cnt += dstX; dstX = 0; }
            // Clips the right edge so the copy never runs past the end of the sheet row.
            if (dstX + cnt > paperW) cnt = paperW - dstX;
            if (cnt <= 0) continue;
            Buffer.BlockCopy(page300, (row * W + srcStart) * 4,
                sheet, (py * paperW + dstX) * 4, cnt * 4);
        }
        return sheet;
    }

    public static string PaperName(double wMm, double hMm)
    {
        // Comparing short and long sides lets a sheet match its paper name in either orientation.
        double s = Math.Min(wMm, hMm), l = Math.Max(wMm, hMm);
        foreach (var (n, a, b) in new[] {
            ("A4", 210.0, 297.0), ("A3", 297, 420), ("A5", 148, 210),
            ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6) })
            if (Math.Abs(s - a) < 3 && Math.Abs(l - b) < 3) return n;
        // Sizes within 3 mm of none of the listed papers are shown as rounded millimetres.
        return $"{Math.Round(wMm)} × {Math.Round(hMm)} mm";
    }
    public readonly record struct Placement(int Rot, int X, int Y, int W, int H, int BW, int BH, double Scale);
}
