using Norsavio.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace Norsavio.Tests;

/// <summary>
/// Writes the small PDFs the tests need with PDFsharp, through the program's own font resolver.
/// All pages are A4 portrait (W × H pt). Text lines start at X; line i of a page has its baseline
/// at Baseline − i·LineGap in page space (PDF user space, y up), font "Arial" (sans) at Size pt.
/// </summary>
internal static class TestPdf
{
    public const double W = 595, H = 842;
    public const double X = 72, Baseline = 770, Size = 20, LineGap = 30;
    /// <summary>Where <see cref="Image"/> puts its picture, page space.</summary>
    public static readonly Rect ImageBox = new(100, 400, 300, 500);

    static TestPdf() => SystemFontResolver.Install();

    /// <summary>One page per entry; "\n" starts the next line.</summary>
    public static byte[] Text(params string[] pages) =>
        Build(pages.Length, (g, i) => DrawLines(g, pages[i]));

    /// <summary>One page with the text, its /Rotate set to <paramref name="rotate"/> degrees.</summary>
    public static byte[] Rotated(string text, int rotate = 90) =>
        Build(1, (g, _) => DrawLines(g, text), d => d.Pages[0].Rotate = rotate);

    /// <summary>The text and an opaque picture of px × py pixels of one colour filling ImageBox.</summary>
    public static byte[] Image(string text = "Bild", int px = 40, int py = 20, uint argb = 0xFFCC2020) =>
        Build(1, (g, _) =>
        {
            DrawLines(g, text);
            using var img = XImage.FromStream(new MemoryStream(Png(px, py, argb)));
            g.DrawImage(img, ImageBox.L, H - ImageBox.T, ImageBox.R - ImageBox.L, ImageBox.T - ImageBox.B);
        });

    /// <summary>The text, encrypted: opening needs <paramref name="user"/> (or the owner password).</summary>
    public static byte[] Protected(string text, string user, string owner = "owner") =>
        Build(1, (g, _) => DrawLines(g, text), d =>
        {
            d.SecuritySettings.UserPassword = user;
            d.SecuritySettings.OwnerPassword = owner;
        });

    /// <summary>A PNG of w × h pixels in one ARGB colour.</summary>
    public static byte[] Png(int w, int h, uint argb)
    {
        using var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        bmp.Erase(new SKColor(argb));
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Pages drawn by <paramref name="draw"/> (graphics, page index), top-left origin as in PDFsharp.</summary>
    public static byte[] Build(int pages, Action<XGraphics, int> draw, Action<PdfDocument>? setup = null)
    {
        using var doc = new PdfDocument();
        for (int i = 0; i < pages; i++)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(W);
            page.Height = XUnit.FromPoint(H);
            using var g = XGraphics.FromPdfPage(page);
            draw(g, i);
        }
        setup?.Invoke(doc);
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Draws the lines of <paramref name="text"/> at X, Baseline, LineGap (page space).</summary>
    public static void DrawLines(XGraphics g, string text)
    {
        var font = new XFont("Arial", Size);
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
            g.DrawString(lines[i], font, XBrushes.Black, X, H - (Baseline - i * LineGap));
    }
}
